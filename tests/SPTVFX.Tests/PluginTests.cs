/*
 * Checks each job of the plug-in: start-up and patching, the freecam, the overlay toggle, god
 * mode, infinite ammo, teleport with fall sparing, and keyframe camera paths. Every test body runs
 * on the fixture's engine thread through host.Run and drives the plug-in with simulated keys,
 * clicks and direct calls into the game objects. Tests change shared state such as config entries,
 * health, the player's position and open panels, and they undo those changes in finally blocks so
 * the next test starts from a raid with nothing open.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.Ballistics;
using EFT.HealthSystem;
using HarmonyLib;
using QUADENIA.MELVERIO;
using SPT.Reflection.Patching;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SPTVFX.Tests
{
    /// <summary>
    /// One test per job of the plug-in, started once like the host starts it (PluginFixture). Each test leaves the shared state
    /// (overlay, freecam, settings, health) as it found it.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class PluginTests
    {
        private readonly PluginFixture host;

        public PluginTests(PluginFixture host)
        {
            this.host = host;
            // xUnit builds a new instance for each test, so every test begins with the studio
            // closed and a raid running. InRaid is handed over as a delegate so that it runs on
            // the engine thread.
            host.Run(host.InRaid);
        }

        /// <summary>
        /// This is read on each access, so it follows whatever GameWorld singleton the latest raid
        /// start created.
        /// </summary>
        private static Player MainPlayer => Singleton<GameWorld>.Instance.MainPlayer;

        private static FreecamController Freecam => MELVERIOPlugin.FreecamControllerInstance;

        [Fact]
        public void StartLoadsConfigAndEnablesEveryPatch() => host.Run(() =>
        {
            // StartLog was captured two frames after the raid began, so it holds only start-up
            // messages.
            Assert.Contains("SPTVFX loaded successfully.", host.StartLog);
            Assert.DoesNotContain("patch failed", host.StartLog);
            Assert.DoesNotContain("controller failed", host.StartLog);
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.quadenia.melverio.cfg"));
            Assert.Contains("[Keybinds]", config);
            Assert.Contains("Toggle Freecam = KeypadPlus", config);
            Assert.Contains("[Character]", config);
            // Every patch class of the plug-in is applied (Harmony names each ModulePatch's owner after its class).
            var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToHashSet();
            // Abstract subclasses are left out because they cannot be applied on their own.
            var patches = typeof(MELVERIOPlugin).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModulePatch)) && !t.IsAbstract).ToList();
            Assert.NotEmpty(patches);
            Assert.All(patches, patch => Assert.Contains(patch.FullName, owners));
        });

        [Fact]
        public void FreecamKeyFliesCameraWithMovementKeys() => host.Run(() =>
        {
            Camera camera = Camera.main;
            Assert.False(Freecam.IsFreecamActive);
            PluginFixture.Press(KeyCode.KeypadPlus);
            Assert.True(Freecam.IsFreecamActive);
            try
            {
                Vector3 start = camera.transform.position;
                // W for half a second at the normal speed (10 m/s, no smoothing) flies 5 m along the view.
                PluginFixture.Hold(30, KeyCode.W);
                Vector3 moved = camera.transform.position - start;
                Assert.InRange(Vector3.Dot(moved, camera.transform.forward), 4.8f, 5.2f);
            }
            finally
            {
                // The key is pressed again even after a failed assertion, so the freecam never
                // stays on for later tests.
                PluginFixture.Press(KeyCode.KeypadPlus);
            }
            Assert.False(Freecam.IsFreecamActive);
        });

        [Fact]
        public void OverlayKeyOpensOverlayWhoseToggleWritesItsSetting() => host.Run(() =>
        {
            PluginFixture.Press(KeyCode.Keypad8);
            Assert.True(SPTMVMUI.IsOverlayOpen);
            bool before = MELVERIOPlugin.CharacterGodMode.Value;
            try
            {
                PluginFixture.Click("Player & actors");
                PluginFixture.Click("god mode");
                Assert.Equal(!before, MELVERIOPlugin.CharacterGodMode.Value);
                string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.quadenia.melverio.cfg"));
                // A bool is written in lower case, so if before was false the file must contain
                // "God Mode = true".
                Assert.Contains("God Mode = " + (!before).ToString().ToLowerInvariant(), config);
            }
            finally
            {
                // Setting the entry directly restores it even if the click above failed.
                MELVERIOPlugin.CharacterGodMode.Value = before;
                PluginFixture.Press(KeyCode.Keypad8);
            }
            Assert.False(SPTMVMUI.IsOverlayOpen);
        });

        [Fact]
        public void GodModeBlocksDamageToMainPlayerOnlyWhileOn() => host.Run(() =>
        {
            ActiveHealthController health = MainPlayer.ActiveHealthController;
            float Chest() => health.GetBodyPartHealth(EBodyPart.Chest).Current;
            // A fixed 30-point bullet hit on the chest, so the only variable is the god mode
            // setting.
            void Shoot() => MainPlayer.ApplyDamageInfo(new DamageInfo { DamageType = EDamageType.Bullet, Damage = 30f }, EBodyPart.Chest, EBodyPartColliderType.Chest, 0f);
            float full = Chest();
            try
            {
                MELVERIOPlugin.CharacterGodMode.Value = true;
                Shoot();
                // Exact equality means no damage at all got through.
                Assert.Equal(full, Chest());
                MELVERIOPlugin.CharacterGodMode.Value = false;
                Shoot();
                Assert.True(Chest() < full);
            }
            finally
            {
                MELVERIOPlugin.CharacterGodMode.Value = false;
                health.RestoreFullHealth();
            }
        });

        [Fact]
        public void InfiniteAmmoKeepsMagazineFull() => host.Run(() =>
        {
            var hands = (Player.FirearmController)MainPlayer.HandsController;
            int Rounds() => hands.Weapon.GetCurrentMagazine().Count;
            int full = Rounds();
            void Fire()
            {
                // Pressing and releasing within the same frame fires a single shot.
                hands.SetTriggerPressed(true);
                hands.SetTriggerPressed(false);
            }
            try
            {
                MELVERIOPlugin.CharacterInfiniteAmmo.Value = true;
                Fire();
                Assert.Equal(full, Rounds());
                MELVERIOPlugin.CharacterInfiniteAmmo.Value = false;
                Fire();
                // With the setting off, that single shot spends exactly one round.
                Assert.Equal(full - 1, Rounds());
            }
            finally
            {
                MELVERIOPlugin.CharacterInfiniteAmmo.Value = false;
                // Only one round was spent, so adding one to the last cartridge stack fills the
                // magazine again.
                hands.Weapon.GetCurrentMagazine().Cartridges.Last.StackObjectsCount++;
            }
        });

        [Fact]
        public void TeleportToCameraSparesOnlyTheNextFall() => host.Run(() =>
        {
            // Smart fall damage prevention (on by default): the first fall after a teleport does no harm, later ones do.
            Assert.True(MELVERIOPlugin.SmartDisableFallDamage.Value);
            ActiveHealthController health = MainPlayer.ActiveHealthController;
            float Leg() => health.GetBodyPartHealth(EBodyPart.LeftLeg).Current;
            Vector3 home = MainPlayer.Transform.position;
            PluginFixture.Press(KeyCode.KeypadPlus);
            try
            {
                PluginFixture.Hold(30, KeyCode.W);
                // KeypadEnter moves the player onto the freecam's position, which the exact
                // comparison below checks.
                PluginFixture.Press(KeyCode.KeypadEnter);
                Assert.Equal(Camera.main.transform.position, MainPlayer.Transform.position);
                float full = Leg();
                // The first 10-unit fall after the teleport must leave the leg untouched; the
                // identical second fall must hurt it.
                health.HandleFall(10f);
                Assert.Equal(full, Leg());
                health.HandleFall(10f);
                Assert.True(Leg() < full);
            }
            finally
            {
                PluginFixture.Press(KeyCode.KeypadPlus);
                // The player is put back where the test found it, since the teleport moved the
                // player about 5 m.
                MainPlayer.Transform.position = home;
                health.RestoreFullHealth();
            }
        });

        [Fact]
        public void KeyframeEditorRecordsAndPlaysCameraPath() => host.Run(() =>
        {
            Camera camera = Camera.main;
            PluginFixture.Press(KeyCode.KeypadPlus);
            PluginFixture.Press(KeyCode.Keypad4);
            try
            {
                PluginFixture.Click("ADD");
                Vector3 first = camera.transform.position;
                // A path needs two keyframes.
                PluginFixture.Click("PLAY");
                // A single keyframe cannot make a path, so PLAY does not start playback.
                Assert.False(SPTVFXKeyframeController.IsPlaying);
                // The open editor keeps the mouse; the right button gives the fly camera its keys back.
                PluginFixture.Hold(30, KeyCode.Mouse1, KeyCode.W);
                PluginFixture.Click("ADD");
                Vector3 second = camera.transform.position;
                // Flying about 5 m leaves the two keyframes more than 4 m apart.
                Assert.True(Vector3.Distance(first, second) > 4f);
                PluginFixture.Click("PLAY");
                Assert.True(SPTVFXKeyframeController.IsPlaying);
                // Playback starts on the first keyframe.
                Assert.True(Vector3.Distance(camera.transform.position, first) < 0.1f);
                // One segment lasts two seconds; halfway the camera is between the keyframes.
                Engine.Frames(60);
                // 60 frames is one second, halfway through a two-second segment, so the camera
                // must be at least 1 m from each end.
                Assert.InRange(Vector3.Distance(camera.transform.position, first), 1f, Vector3.Distance(first, second) - 1f);
                // 130 frames in all passes the 120-frame segment, so playback has stopped with the
                // camera on the second keyframe.
                Engine.Frames(70);
                Assert.False(SPTVFXKeyframeController.IsPlaying);
                Assert.True(Vector3.Distance(camera.transform.position, second) < 0.01f);
            }
            finally
            {
                // Clearing the keyframes keeps them out of later tests; the editor and then the
                // freecam are closed in the reverse of the order they were opened.
                SPTVFXKeyframeController.Clear();
                PluginFixture.Press(KeyCode.Keypad4);
                PluginFixture.Press(KeyCode.KeypadPlus);
            }
        });
    }
}
