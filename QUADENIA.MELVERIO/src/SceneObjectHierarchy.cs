/*
 * Plain serializable records for folders, groups and members, each holding a name, lock and
 * collapse flags, and string links to their containing folder or group.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace QUADENIA.MELVERIO {
    [Serializable] internal sealed class SceneFolder { public string Id, Name, Parent; public bool Collapsed, Locked; }
    [Serializable] internal sealed class SceneGroup { public string Id, Name, Folder; public bool Collapsed, Locked; }
    [Serializable] internal sealed class SceneMember { public string Name, Folder, Group; public bool Locked; }
}
