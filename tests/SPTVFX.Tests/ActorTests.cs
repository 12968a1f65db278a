using System.Linq;
using QUADENIA.MELVERIO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;

namespace SPTVFX.Tests
{
    /// <summary>
    /// Actors in the studio: Add > Actor… spawns a player whose body the game's player model gives, Tools > Actor pose poses
    /// and keys its bones, the actor animator keys a clip on it and plays it back.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class ActorTests
    {
        private const string ActorName = "Usec operator";
        private readonly PluginFixture host;

        public ActorTests(PluginFixture host) => this.host = host;

        [Fact]
        public void ActorPoseRotatesBoneAndKeyHoldsIt() => host.Run(() =>
        {
            host.OpenStudio();
            try
            {
                Transform calf = Bone(SpawnAndPose(), "Base HumanLCalf");
                // Keys go to the timeline, not the base pose.
                PluginFixture.Click("Edit base");
                PluginFixture.Click("Left knee");
                Enter("Rotate X", "90");
                Engine.Frames(5);
                Assert.True(Quaternion.Angle(calf.localRotation, Quaternion.Euler(90f, 0f, 0f)) < 1f, "the knee did not turn: " + calf.localRotation.eulerAngles);
                PluginFixture.Click("Key pose");
                // Dropping the preview reloads the pose from the keys: the keyed knee stays turned.
                PluginFixture.Click("Discard preview");
                Engine.Frames(10);
                Assert.True(Quaternion.Angle(calf.localRotation, Quaternion.Euler(90f, 0f, 0f)) < 1f, "the keyed pose was lost: " + calf.localRotation.eulerAngles);
            }
            finally
            {
                LeaveStudio();
            }
        });

        [Fact]
        public void ActorAnimatorKeysRootMotionThatPlaysBack() => host.Run(() =>
        {
            host.OpenStudio();
            try
            {
                Transform actor = SpawnAndPose().transform;
                PluginFixture.Click("Animator");
                Engine.Frames(5);
                Vector3 start = actor.position;
                // Auto key: a value typed at the last frame keys the root there.
                PluginFixture.Click("End");
                Enter("Position X (m)", "1");
                Engine.Frames(2);
                Assert.Equal(start.x + 1f, actor.position.x, 2);
                PluginFixture.Click("Start");
                Engine.Frames(2);
                Assert.Equal(start.x, actor.position.x, 2);
                PluginFixture.Click("Play");
                Engine.Frames(45);
                float middle = actor.position.x - start.x;
                Assert.InRange(middle, 0.05f, 0.95f);
                Engine.Frames(30);
                Assert.True(actor.position.x - start.x > middle, "the clip did not go on playing");
            }
            finally
            {
                CloseAnimator();
                LeaveStudio();
            }
        });

        [Fact]
        public void NativePresetKeysTheGamesClipOnTheActor() => host.Run(() =>
        {
            host.OpenStudio();
            try
            {
                GameObject actor = SpawnAndPose();
                Transform calf = Bone(actor, "Base HumanLCalf"), rightCalf = Bone(actor, "Base HumanRCalf");
                // The game's knee bend turns the left calf 90° about X at its middle (0.5 s) and back to rest at its end.
                Quaternion bent = Quaternion.Euler(90f, 0f, 0f);
                PluginFixture.Click("Animator");
                PluginFixture.Click("Clips");
                PluginFixture.Click("Native presets");
                Assert.True(PluginFixture.Until(() => StandInPointer.FindByLabel("knee bend  ·  1 s") != null, 5), "the native presets list no knee bend");
                Assert.NotNull(StandInPointer.FindByLabel("spine turn  ·  2 s"));
                PluginFixture.Click("knee bend  ·  1 s");
                PluginFixture.Click("Insert at playhead");
                for (int i = 0; i < 15; i++) PluginFixture.Click("+1 f");
                Assert.True(Quaternion.Angle(calf.localRotation, bent) < 1f, "frame 15 of the inserted keys: " + calf.localRotation.eulerAngles);
                Assert.True(Quaternion.Angle(rightCalf.localRotation, Quaternion.identity) < 1f, "the right knee moved: " + rightCalf.localRotation.eulerAngles);
                PluginFixture.Click("Skeleton");
            }
            finally
            {
                CloseAnimator();
                LeaveStudio();
            }
        });

        /// <summary>Spawns a player from Add > Actor…, waits for its body and opens it in Tools > Actor pose.</summary>
        private static GameObject SpawnAndPose()
        {
            PluginFixture.ShowCommandBar();
            PluginFixture.Click("Add");
            PluginFixture.Click("Actor…");
            PluginFixture.Click(ActorName + " / USEC");
            GameObject visual = null;
            for (int i = 0; i < 120 && visual == null; i++)
            {
                Engine.Frame();
                visual = GameObject.Find("SPTVFX Visual Replay Actor " + ActorName);
            }
            Assert.True(visual != null, "the spawned actor got no body");
            Engine.Frames(10);
            PluginFixture.Click("Tools");
            PluginFixture.Click("Actor pose");
            Engine.Frames(10);
            PluginFixture.Click(ActorName);
            Engine.Frames(10);
            return visual;
        }

        private static Transform Bone(GameObject actor, string name)
            => actor.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

        /// <summary>Types a value into the number field on the row of the label and submits it.</summary>
        private static void Enter(string label, string value)
        {
            GameObject text = StandInPointer.FindByLabel(label);
            Assert.True(text != null, "no visible UI text reads \"" + label + "\"");
            float row = StandInPointer.CenterOf(text).y;
            TMP_InputField field = text.transform.parent.GetComponentsInChildren<TMP_InputField>()
                .OrderBy(f => Mathf.Abs(StandInPointer.CenterOf(f.gameObject).y - row)).First();
            StandInPointer.Click(field.gameObject);
            Assert.True(StandInPointer.Type(value + "\n"), "the field of \"" + label + "\" took no typing");
            Engine.Frame();
        }

        /// <summary>Leaves the actor animator, if it is open, dropping its clip.</summary>
        private static void CloseAnimator()
        {
            if (StandInPointer.FindByLabel("Back") == null) return;
            PluginFixture.Click("Back");
            if (StandInPointer.FindByLabel("Discard") != null) PluginFixture.Click("Discard");
        }

        /// <summary>Leaves the studio without saving, which drops the spawned actor; the next studio test reopens the project.</summary>
        private void LeaveStudio()
        {
            if (SPTVFXDemoController.IsOpen) host.InRaid();
        }
    }
}
