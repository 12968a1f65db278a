/*
 * Drives one SceneOrganization through folders, groups and locks. A folder name loses its spaces
 * and control characters, grouping pulls a member into its partner's folder, and locking one
 * member locks its whole group.
 */
using System.Linq;
using QUADENIA.MELVERIO;
using Xunit;

namespace SPTVFX.Tests
{
    public class SceneOrganizationTests
    {
        [Fact]
        public void GroupingFollowsFolderAndLocksWholeGroup()
        {
            var scene = new SceneOrganization();
            string folder = scene.CreateFolder("  Props\u0001 ", null, new[] { "a" });
            Assert.Equal("Props", scene.Folders.Single().Name);
            string group = scene.CreateGroup(null, new[] { "a", "b" });
            Assert.Equal("Group (1)", scene.Groups.Single().Name);
            Assert.Equal(folder, scene.FolderOf("b"));
            scene.SetLocked(new[] { "b" }, true);
            Assert.True(scene.IsLocked("a"));
            // A group is addressed as "group:" plus the id that CreateGroup returned.
            Assert.True(scene.IsLocked("group:" + group));
            Assert.False(scene.MoveFolder(folder, folder));
            // A single item makes no group: the call returns null.
            Assert.Null(scene.CreateGroup("solo", new[] { "camera" }));
        }
    }
}
