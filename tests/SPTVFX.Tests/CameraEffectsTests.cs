/*
 * Checks plug-in jobs against the raid camera's effect components, the sky and a culling volume,
 * with each test body run through the shared PluginFixture. The constructor enters a raid first,
 * so Camera.main and the sky provider belong to the raid scene. Each test takes the values it will
 * change (hit count, config entries, the culling switch) and puts them back in finally blocks, so
 * later tests in the collection find the settings as they were.
 */
using EFT.Weather;
using QUADENIA.MELVERIO;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SPTVFX.Tests
{
    /// <summary>The jobs that act on the raid's camera components and sky, and culling's hand-back after the freecam.</summary>
    [Collection(PluginCollection.Name)]
    public class CameraEffectsTests
    {
        private readonly PluginFixture host;

        public CameraEffectsTests(PluginFixture host)
        {
            this.host = host;
            // This runs in the constructor, and xunit builds one instance per test, so every test
            // of this class starts inside a raid.
            host.Run(host.InRaid);
        }

        [Fact]
        public void DirectorEffectsAndAtmosphereActOnRaidCameraAndSky() => host.Run(() =>
        {
            Camera camera = Camera.main;
            var blood = camera.GetComponent<BloodOnScreen>();
            var flash = camera.GetComponent<GrenadeFlashScreenEffect>();
            var thermal = camera.GetComponent<ThermalVision>();
            // The count is read before the overlay opens, so the assertion below checks exactly
            // one new hit whatever earlier tests left.
            int hits = blood.HitCount;
            PluginFixture.OpenOverlay();
            try
            {
                PluginFixture.Click("Effects");
                PluginFixture.Click("Director");
                // The flash takes the flash strength slider's value (3.5 unless moved).
                PluginFixture.Click("FLASH POP");
                Assert.Equal(3.5f, flash.Strength);
                Assert.True(flash.Active);
                // The hit comes from straight ahead of the camera.
                PluginFixture.Click("BLOOD HIT");
                Assert.Equal(hits + 1, blood.HitCount);
                Assert.Equal(-camera.transform.forward, blood.LastDirection);
                PluginFixture.Click("Thermal vision");
                Assert.True(thermal.On);
                // The second click toggles thermal vision off again, so it does not stay on for
                // later tests.
                PluginFixture.Click("Thermal vision");
                Assert.False(thermal.On);
            }
            finally
            {
                // Keypad8 toggles the overlay shut; doing it in finally means a failed assertion
                // does not leave the overlay open.
                PluginFixture.Press(KeyCode.Keypad8);
            }

            // The Atmosphere page's controls write these settings; while applied, the sky gets them every frame.
            ITODSky sky = TODSkyProvider.Instance;
            // These base values are read first because the settings scale them: a rayleigh of 2
            // doubles it and a mie of 0.5 halves it, while the day length is set outright to 90.
            float rayleigh = sky.Atmosphere.RayleighMultiplier, mie = sky.Atmosphere.MieMultiplier, day = sky.CurrentTime.DayLengthInMinutes;
            // The saved entries are restored in finally by index, in this order.
            float[] saved = { MELVERIOPlugin.EnvironmentSkyRayleigh.Value, MELVERIOPlugin.EnvironmentSkyMie.Value, MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value };
            try
            {
                MELVERIOPlugin.EnvironmentSkyRayleigh.Value = 2f;
                MELVERIOPlugin.EnvironmentSkyMie.Value = 0.5f;
                MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value = 90f;
                MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value = true;
                Engine.Frame();
                Assert.Equal(rayleigh * 2f, sky.Atmosphere.RayleighMultiplier);
                Assert.Equal(mie * 0.5f, sky.Atmosphere.MieMultiplier);
                Assert.Equal(90f, sky.CurrentTime.DayLengthInMinutes);
            }
            finally
            {
                // Apply is switched off before the entries are restored, and the frame that
                // follows lets the sky drop back to its base values.
                MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value = false;
                MELVERIOPlugin.EnvironmentSkyRayleigh.Value = saved[0];
                MELVERIOPlugin.EnvironmentSkyMie.Value = saved[1];
                MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value = saved[2];
                Engine.Frame();
            }
            // These checks show that turning apply off returns the sky to the values read before,
            // rather than leaving the scaled ones.
            Assert.Equal(rayleigh, sky.Atmosphere.RayleighMultiplier);
            Assert.Equal(day, sky.CurrentTime.DayLengthInMinutes);
        });

        [Fact]
        public void LeavingFreecamHandsCullingBackToTheVolume() => host.Run(() =>
        {
            // An empty culling volume of the raid scene: nobody inside, so its renderer is off.
            var volumeObject = new GameObject("Culling Volume", typeof(BoxCollider), typeof(MeshRenderer));
            // The collider and turn-off lists are filled by hand, and ForceUpdate makes the volume
            // act on them before the assertion.
            var volume = volumeObject.AddComponent<DisablerCullingObject>();
            volume._colliders.Add(volumeObject.GetComponent<BoxCollider>());
            var renderer = volumeObject.GetComponent<MeshRenderer>();
            volume.ComponentsToTurnOff.Add(renderer);
            volume.ForceUpdate();
            Assert.False(renderer.enabled);
            // The switch is saved because the test forces culling off, and finally restores it.
            bool disableCulling = MELVERIOPlugin.CameraDisableCulling.Value;
            try
            {
                // With culling disabled, entering freecam turns the volume's renderer on, and
                // leaving it must let the volume switch the renderer off again.
                MELVERIOPlugin.CameraDisableCulling.Value = true;
                PluginFixture.Press(KeyCode.KeypadPlus);
                Assert.True(MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive);
                Assert.True(renderer.enabled);
                PluginFixture.Press(KeyCode.KeypadPlus);
                Assert.False(MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive);
                Assert.False(renderer.enabled);
            }
            finally
            {
                // If an assertion failed while in freecam, freecam is left first; the final frame
                // lets the deferred Object.Destroy take effect.
                if (MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive) PluginFixture.Press(KeyCode.KeypadPlus);
                MELVERIOPlugin.CameraDisableCulling.Value = disableCulling;
                Object.Destroy(volumeObject);
                Engine.Frame();
            }
        });
    }
}
