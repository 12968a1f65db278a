using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Comfort.Common;
using EFT;
using Newtonsoft.Json.Linq;
using PluginHost;
using QUADENIA.MELVERIO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace SPTVFX.Tests
{
    /// <summary>
    /// The studio's jobs: the Library's project files, playback of a watched recording, camera paths, video export and render
    /// passes. Library and playback use one recording of a walking player; the others the shared project (host.OpenStudio()),
    /// left without saving afterwards so the next test finds it as it was.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class StudioJobTests
    {
        private const float WalkSpeed = 2f;
        private static JObject walk;
        private static float walkStartX, walkEndX;
        private readonly PluginFixture host;

        public StudioJobTests(PluginFixture host) => this.host = host;

        /// <summary>Walks the main player along +x while it moves.</summary>
        private sealed class Walker : MonoBehaviour
        {
            private void Update() => transform.position += Vector3.right * (WalkSpeed * Time.deltaTime);
        }

        /// <summary>Two seconds of raid recorded while the main player walks 2 m/s along x, made once.</summary>
        private JObject WalkRecording()
        {
            host.InRaid();
            if (walk != null) return walk;
            Player player = Singleton<GameWorld>.Instance.MainPlayer;
            Vector3 home = player.Transform.position;
            Walker walker = player.gameObject.AddComponent<Walker>();
            try
            {
                walkStartX = home.x;
                walk = PluginFixture.RecordDemo(120);
                walkEndX = player.Transform.position.x;
            }
            finally
            {
                Object.Destroy(walker);
                Engine.Frame();
                player.Transform.position = home;
            }
            return walk;
        }

        /// <summary>The recording's one actor: the recorded player's body, or a capsule where no body could be made.</summary>
        private static GameObject ReplayActor() => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
            .Single(g => g.name.StartsWith("SPTVFX Visual Replay Actor") || g.name.StartsWith("SPTVFX Replay Proxy"));

        private static string ProjectsFolder => Path.Combine(Paths.ConfigPath, "SPTVFX", "Projects");

        private static void Frames(Func<bool> until, double seconds) => PluginFixture.Until(until, seconds);

        /// <summary>Clicks a timescale step button of the transport (the minus has no text, only a bar).</summary>
        private static void ClickTimescaleStep(string symbol)
        {
            Transform transport = StandInPointer.FindByLabel("Timescale:").transform.parent;
            StandInPointer.Click(transport.Find(symbol).gameObject);
            Engine.Frame();
        }

        /// <summary>Pauses playback and seeks to the start (Shift+Left), then steps frames forward (Right).</summary>
        private static void SeekFrames(int frames)
        {
            if (SPTVFXDemoController.IsPlaying)
            {
                // The transport's label follows playback a tenth of a second later.
                for (int i = 0; i < 10 && StandInPointer.FindByLabel("Pause") == null; i++) Engine.Frame();
                PluginFixture.Click("Pause");
            }
            Engine.SetKey(KeyCode.LeftShift, true);
            PluginFixture.Press(KeyCode.LeftArrow);
            Engine.SetKey(KeyCode.LeftShift, false);
            for (int i = 0; i < frames; i++) PluginFixture.Press(KeyCode.RightArrow, 1);
        }

        private static void TypeInto(string field, string text)
        {
            PluginFixture.Click(field);
            Assert.True(StandInPointer.Type(text), "the field \"" + field + "\" took no typing");
        }

        [Fact]
        public void LibraryCreatesRenamesAndDeletesProjectOfRecording() => host.Run(() =>
        {
            string recording = (string)WalkRecording()["ProjectName"];
            string created = Path.Combine(ProjectsFolder, "Library job"), renamed = Path.Combine(ProjectsFolder, "Library job renamed");
            try
            {
                PluginFixture.OpenOverlay();
                PluginFixture.Click("Library");
                PluginFixture.Click("RECORDINGS");
                PluginFixture.Click(recording);
                TypeInto("Project name for create or rename", "Library job\n");
                PluginFixture.Click("Create project");
                // The copy runs in the background.
                Frames(() => File.Exists(Path.Combine(created, "project.json")), 20);
                Engine.Frames(2);
                Assert.True(File.Exists(Path.Combine(created, "project.raid")), "no project was made of the recording");

                PluginFixture.Click("PROJECTS");
                PluginFixture.Click("Library job");
                PluginFixture.Click("Rename project");
                Assert.NotNull(StandInPointer.FindByLabel("enter a new project name"));
                TypeInto("Project name for create or rename", "Library job renamed\n");
                PluginFixture.Click("Rename project");
                Assert.False(Directory.Exists(created));
                Assert.True(File.Exists(Path.Combine(renamed, "project.raid")), "the project was not renamed");
                Assert.NotNull(StandInPointer.FindByLabel("Library job renamed"));

                // Delete takes two presses.
                PluginFixture.Click("Delete project");
                Assert.True(Directory.Exists(renamed));
                PluginFixture.Click("Delete project");
                Assert.False(Directory.Exists(renamed));
            }
            finally
            {
                if (SPTMVMUI.IsOverlayOpen) PluginFixture.Press(KeyCode.Keypad8);
                foreach (string folder in new[] { created, renamed })
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        });

        [Fact]
        public void WatchedRecordingPlaysActorAtRecordedPositions() => host.Run(() =>
        {
            string recording = (string)WalkRecording()["ProjectName"];
            try
            {
                GameHost.MainMenu();
                Engine.Frames(2);
                PluginFixture.OpenOverlay();
                PluginFixture.Click("Library");
                PluginFixture.Click("RECORDINGS");
                PluginFixture.Click(recording);
                PluginFixture.Click("Watch Raid");
                Frames(() => SPTVFXDemoController.IsOpen && SPTVFXDemoController.IsReplayWorldReady, 20);
                Assert.True(SPTVFXDemoController.IsReplayWorldReady, "the recording did not open in the studio");
                Engine.Frames(10);
                Transform actor = ReplayActor().transform;

                // Paused, at the start, then stepped frame by frame (Right arrow, Left back): a step is one 60 fps export frame.
                SeekFrames(15);
                Assert.Equal(0.25f, SPTVFXDemoController.CurrentPlayhead, 3);
                Vector3 early = actor.position;
                SeekFrames(45);
                Assert.Equal(0.75f, SPTVFXDemoController.CurrentPlayhead, 3);
                Vector3 late = actor.position;
                // The player walked 2 m/s along x: half a second of playhead apart, the actor stands 1 m further along its path.
                Assert.InRange(early.x, walkStartX, walkEndX);
                Assert.InRange(late.x - early.x, WalkSpeed / 2f - 0.03f, WalkSpeed / 2f + 0.03f);
                Assert.Equal(early.z, late.z, 3);
                PluginFixture.Press(KeyCode.LeftArrow, 1);
                Assert.Equal(0.75f - 1f / 60f, SPTVFXDemoController.CurrentPlayhead, 3);

                // Timescale 0.5x: half a second of playing moves the playhead a quarter second.
                for (int i = 0; i < 5; i++) ClickTimescaleStep("-");
                Assert.NotNull(StandInPointer.FindByLabel("Timescale: 0.5x"));
                SeekFrames(0);
                // Play and Pause act as their buttons come up, before the studio's update: Play's last two frames, 27 frames and
                // the frame Pause goes down in make 30 frames of play.
                PluginFixture.Click("Play");
                Engine.Frames(27);
                PluginFixture.Click("Pause");
                Assert.InRange(SPTVFXDemoController.CurrentPlayhead, 0.24f, 0.26f);
                for (int i = 0; i < 5; i++) ClickTimescaleStep("+");

                // Freecam: right mouse held + W flies the camera forward, and playing on does not pull it back.
                PluginFixture.Click("POV");
                PluginFixture.Click("FREECAM");
                Transform view = Camera.main.transform;
                Vector3 start = view.position;
                Engine.SetMousePosition(960f, 540f);
                PluginFixture.Hold(30, KeyCode.Mouse1, KeyCode.W);
                Vector3 flown = view.position;
                Assert.True(Vector3.Dot(flown - start, view.forward) > 1f, "the camera did not fly forward: " + start + " -> " + flown);
                PluginFixture.Click("Play");
                Engine.Frames(60);
                Assert.Equal(flown, view.position);
            }
            finally
            {
                host.InRaid();
            }
        });

        [Fact]
        public void DollycamFollowsTwoCameraKeysAndShakeOffsetsOnlyWhileRendering() => host.Run(() =>
        {
            host.OpenStudio();
            Camera camera = Camera.main;
            try
            {
                // Freecam; the Dollycam window's Add camera key: a key at 0 s and one at 0.5 s, 4 m apart.
                PluginFixture.Click("POV");
                PluginFixture.Click("FREECAM");
                PluginFixture.ShowCommandBar();
                PluginFixture.Click("View");
                PluginFixture.Click("All panels…");
                PluginFixture.Click("Dollycam");
                SeekFrames(0);
                Vector3 first = new Vector3(1f, 2f, 3f), second = new Vector3(5f, 2f, 3f);
                camera.transform.position = first;
                PluginFixture.Click("Add camera key");
                SeekFrames(30);
                camera.transform.position = second;
                PluginFixture.Click("Add camera key");
                PluginFixture.Click("Freecam");
                PluginFixture.Click("DOLLYCAM");
                SeekFrames(15);
                Vector3 middle = camera.transform.position;
                Assert.True(Vector3.Distance(middle, (first + second) / 2f) < 0.05f, "the dolly camera stands at " + middle);

                // A Running camera-shake key: the camera is offset while it renders and stands on its path again afterwards.
                PluginFixture.Click("View");
                PluginFixture.Click("All panels…");
                PluginFixture.Click("Camera shake");
                PluginFixture.Click("Preset…");
                PluginFixture.Click("Running");
                PluginFixture.Click("Key shake");
                Vector3? rendered = null;
                Camera.CameraCallback seen = c => { if (c == camera) rendered = c.transform.position; };
                Camera.onPreRender += seen;
                try { Engine.Frame(); }
                finally { Camera.onPreRender -= seen; }
                Assert.NotNull(rendered);
                float offset = Vector3.Distance(rendered.Value, middle);
                // The Running preset shakes by up to 0.09 m on each axis.
                Assert.InRange(offset, 0.001f, 0.09f * Mathf.Sqrt(3f));
                Assert.Equal(middle, camera.transform.position);
            }
            finally
            {
                host.InRaid();
            }
        });

        [Fact]
        public void ExportEncodesRangeToMp4WithFfmpegOrSaysItIsMissing() => host.Run(() =>
        {
            host.OpenStudio();
            string path = Environment.GetEnvironmentVariable("PATH");
            string video = Path.Combine(Paths.ConfigPath, "SPTVFX", "Demos", "Exports", host.StudioProject, "demo_export.mp4");
            try
            {
                PluginFixture.ShowCommandBar();
                PluginFixture.Click("Export video");
                PluginFixture.Click("1920 x 1080");
                PluginFixture.Click("1280 x 720");
                PluginFixture.Click("60 FPS");
                PluginFixture.Click("24 FPS");
                // The range 0.25-0.5 s: a frame step is one 24 fps export frame.
                SeekFrames(6);
                PluginFixture.Click("In = playhead");
                SeekFrames(12);
                PluginFixture.Click("Out = playhead");

                // The encoder is looked up on PATH when Export is pressed.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(host.Root, "no-ffmpeg"));
                PluginFixture.Click("Export");
                Assert.NotNull(StandInPointer.FindByLabel("FFmpeg not found; add it to PATH or BepInEx/plugins/SPTVFX"));
                Environment.SetEnvironmentVariable("PATH", path);

                PluginFixture.Click("Export");
                Frames(() => StandInPointer.FindByLabel("exported ") != null || StandInPointer.FindByLabel("FFmpeg failed") != null, 60);
                Assert.True(File.Exists(video), "no video was written");
                string Probe(string entries)
                {
                    var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error " + entries + " -of csv=p=0 \"" + video + "\"")
                        { RedirectStandardOutput = true, UseShellExecute = false });
                    string streams = probe.StandardOutput.ReadToEnd().Trim();
                    probe.WaitForExit();
                    return streams;
                }
                // 0.25 s at 24 fps is 6 frames, scaled to the chosen 1280 x 720.
                Assert.Equal("1280,720,24/1,6", Probe("-count_frames -select_streams v:0 -show_entries stream=width,height,r_frame_rate,nb_read_frames"));
                // The stereo sound track is as long as the picture, not half of it.
                Assert.InRange(double.Parse(Probe("-select_streams a:0 -show_entries stream=duration"), CultureInfo.InvariantCulture), .24, .3);
                // Once the export is done the camera follows the window's shape again.
                Screen.SetResolution(1280, 1024, false);
                Assert.Equal(1.25f, Camera.main.aspect, 3);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Screen.SetResolution(1920, 1080, false);
                if (File.Exists(video)) File.Delete(video);
                host.InRaid();
            }
        });

        [Fact]
        public void RenderPassesSetCameraCullingAndClearFlags() => host.Run(() =>
        {
            host.OpenStudio();
            Camera camera = Camera.main;
            int mask = camera.cullingMask;
            CameraClearFlags clear = camera.clearFlags;
            Color background = camera.backgroundColor;
            // The actor's drawn parts (its renderers) are what move between layers.
            GameObject[] parts = ReplayActor().GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject).ToArray();
            int[] layers = parts.Select(p => p.layer).ToArray();
            Assert.NotEmpty(parts);
            const int subject = 1 << 3;
            try
            {
                PluginFixture.OpenOverlaySection("Effects", "Director");
                // Players only: the replay actors move to the subject layer, the only one drawn, over chroma green.
                PluginFixture.Click("PLAYERS ONLY");
                Assert.Equal(subject, camera.cullingMask);
                Assert.Equal(CameraClearFlags.SolidColor, camera.clearFlags);
                Assert.Equal(new Color(0f, 1f, 0f, 1f), camera.backgroundColor);
                Assert.All(parts, p => Assert.Equal(3, p.layer));
                // World only: everything but the subject layer, cleared as before.
                PluginFixture.Click("WORLD ONLY");
                Assert.Equal(mask & ~subject, camera.cullingMask);
                Assert.Equal(clear, camera.clearFlags);
                Assert.All(parts, p => Assert.Equal(3, p.layer));
                PluginFixture.Click("NORMAL");
                Assert.Equal(mask, camera.cullingMask);
                Assert.Equal(clear, camera.clearFlags);
                Assert.Equal(background, camera.backgroundColor);
                Assert.Equal(layers, parts.Select(p => p.layer));
            }
            finally
            {
                SPTVFXDemoController.SetRenderPass(SPTVFXDemoController.DemoRenderPass.Normal);
                if (SPTMVMUI.IsOverlayOpen) PluginFixture.Press(KeyCode.Keypad8);
            }
        });
    }
}
