/*
 * Drives the overlay's Player & actors tools by clicking labelled UI and checks the effect on the
 * main player and on a spawned bot. Each test enters a raid first and undoes its changes in
 * finally. The teleport test restores the position and the teleport flag, and the bot test
 * restarts the raid with manual bots switched off.
 */
using System.Linq;
using Comfort.Common;
using EFT;
using PluginHost;
using QUADENIA.MELVERIO;
using QUADENIA.MELVERIO.Patches;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;

namespace SPTVFX.Tests
{
    /// <summary>The overlay's gameplay tools (Player &amp; actors): hotspot teleport, and FREEZE and KILL on a bot spawned there.</summary>
    [Collection(PluginCollection.Name)]
    public class GameplayToolsTests
    {
        private readonly PluginFixture host;

        public GameplayToolsTests(PluginFixture host) => this.host = host;

        /// <summary>
        /// This is read on each use rather than cached, because the bot test restarts the raid.
        /// </summary>
        private static Player MainPlayer => Singleton<GameWorld>.Instance.MainPlayer;

        [Fact]
        public void HotspotTeleportMovesPlayerToChosenHotspot() => host.Run(() =>
        {
            host.InRaid();
            // The starting position is taken before the teleport, so finally can move the player
            // back.
            Vector3 home = MainPlayer.Transform.position;
            try
            {
                PluginFixture.OpenOverlaySection("Player & actors", "Map tools");
                PluginFixture.Click("CHOOSE LOCATION");
                PluginFixture.Click("Gate 3");
                PluginFixture.Click("TELEPORT");
                // The map's Gate 3 hotspot (factory4_day) lies at (54, 1, -20).
                Assert.Equal(new Vector3(54f, 1f, -20f), MainPlayer.Transform.position);
                // The overlay reports the teleport with the hotspot name in lower case.
                Assert.NotNull(StandInPointer.FindByLabel("teleported to gate 3"));
            }
            finally
            {
                MainPlayer.Transform.position = home;
                // The flag is cleared along with the position, so it does not carry into later
                // tests.
                FallDamagePatch.HasTeleported = false;
                if (SPTMVMUI.IsOverlayOpen) PluginFixture.Press(KeyCode.Keypad8);
            }
        });

        [Fact]
        public void FreezePinsSpawnedBotAndKillKillsIt() => host.Run(() =>
        {
            host.InRaid();
            // Manual bots apply at raid start (a new raid); a spawn takes one of the map's spawn points 10-500 m from the camera.
            MELVERIOPlugin.ManualBots.Value = true;
            // Leaving to the main menu means the next InRaid starts a new raid, one that has the
            // setting in effect.
            GameHost.MainMenu();
            try
            {
                host.InRaid();
                PluginFixture.OpenOverlaySection("Player & actors", "Map tools");
                PluginFixture.Click("SPAWN 1 SCAV");
                Engine.Frames(2);
                // Exactly one actor must be listed, so the fresh raid brings no bots besides this
                // spawn.
                Player bot = Assert.Single(SPTVFXGameplayToolsController.GetActors());
                Assert.Equal(EPlayerSide.Savage, bot.Side);

                PluginFixture.Click("Player list");
                PluginFixture.Click("SCAV");
                PluginFixture.Click("FREEZE");
                // The position is read after FREEZE, so it is the pinned spot.
                Vector3 pinned = bot.Transform.position;
                // Whatever moves the bot, each frame puts it back where it froze.
                for (int i = 0; i < 10; i++)
                {
                    // Move pushes the bot forward each frame, yet its position must match exactly
                    // after ten frames.
                    bot.Move(Vector2.up);
                    Engine.Frame();
                }
                Assert.Equal(pinned, bot.Transform.position);
                // Freezing also disables the bot's BotOwner, and the button switches to UNFREEZE.
                Assert.False(bot.AIData.BotOwner.enabled);
                Assert.NotNull(StandInPointer.FindByLabel("UNFREEZE"));

                // KILL acts on the same selected bot, and the list then marks it *DEAD*.
                PluginFixture.Click("KILL");
                Assert.False(bot.HealthController.IsAlive);
                Assert.NotNull(StandInPointer.FindByLabel("*DEAD*"));
            }
            finally
            {
                // The setting is switched off before the restart, so the raid entered at the end
                // runs without manual bots.
                MELVERIOPlugin.ManualBots.Value = false;
                if (SPTMVMUI.IsOverlayOpen) PluginFixture.Press(KeyCode.Keypad8);
                GameHost.MainMenu();
                host.InRaid();
            }
        });
    }
}
