using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using BepInEx;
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
    /// <summary>All tests that drive the plug-in share one started plug-in, since the engine stand-in is global state.</summary>
    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
        public const string Name = "Plug-in";
    }

    /// <summary>
    /// Starts the plug-in once per run the way examples/PluginHost does: the working folder is a fresh temp folder (BepInEx/ lies
    /// under it), a GameObject gets the [BepInPlugin] class, a raid starts through the game stand-in, frames run through the
    /// engine driver. Everything touching the engine runs on one thread of its own (Run), because the engine installs its frame
    /// context on the thread that runs frames.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "sptvfx-plugin-" + Guid.NewGuid().ToString("N"));

        /// <summary>What the plug-in logged while it started and the raid began.</summary>
        public string StartLog { get; private set; }

        public PluginFixture()
        {
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
            new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true, Name = "Engine" }.Start();
            Run(() =>
            {
                Console.SetOut(TextWriter.Synchronized(log));
                // The loader's folders and the plug-in's files (the car bank; the importer, which the build put beside the
                // tests rather than under Importer/), as the host installs them.
                Program.InstallPlugin();
                string importer = Path.Combine(Paths.PluginPath, "SPTVFX", "Importer", "SPTVFX.ModelImporter.exe");
                if (!File.Exists(importer))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(importer));
                    File.CreateSymbolicLink(importer, Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "SPTVFX.ModelImporter.exe" : "SPTVFX.ModelImporter"));
                }
                Type pluginType = typeof(MELVERIOPlugin).Assembly.GetTypes()
                    .Single(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
                var loader = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(loader);
                loader.AddComponent(pluginType);
                Engine.Frames(2);
                GameHost.StartRaid();
                Engine.Frames(2);
                StartLog = Log;
            });
        }

        /// <summary>Everything logged so far.</summary>
        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        /// <summary>Runs the action on the engine thread and waits for it; its exception (a failed assertion too) is thrown here.</summary>
        public void Run(Action action)
        {
            ExceptionDispatchInfo failure = null;
            using var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try { action(); }
                catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
                finally { done.Set(); }
            });
            if (!done.Wait(TimeSpan.FromSeconds(120))) throw new TimeoutException("the engine thread did not finish in 120 s");
            failure?.Throw();
        }

        /// <summary>Runs frames until the condition holds (background work goes on meanwhile), at most the given seconds; returns it.</summary>
        public static bool Until(Func<bool> condition, double seconds = 60)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds)
            {
                Engine.Frame();
                Thread.Sleep(5);
            }
            return condition();
        }

        /// <summary>Presses a key for one frame, then runs the given number of frames in all.</summary>
        public static void Press(KeyCode key, int frames = 2)
        {
            Engine.PressKey(key);
            Engine.Frames(frames);
        }

        /// <summary>Holds keys for some frames, then lets them go.</summary>
        public static void Hold(int frames, params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) Engine.SetKey(key, true);
            Engine.Frames(frames);
            foreach (KeyCode key in keys) Engine.SetKey(key, false);
            Engine.Frame();
        }

        /// <summary>Clicks the visible UI text reading the label (down one frame, up the next), runs a frame more; returns what took the press.</summary>
        public static GameObject Click(string label)
        {
            GameObject target = StandInPointer.FindByLabel(label);
            Assert.True(target != null, "no visible UI text reads \"" + label + "\"");
            GameObject hit = StandInPointer.Click(target);
            Engine.Frame();
            return hit;
        }

        /// <summary>Moves the mouse to a screen point and puts the left button down (or lets it up), then runs a frame.</summary>
        public static void Mouse(Vector2 at, bool down)
        {
            Engine.SetMousePosition(at.x, at.y);
            Engine.SetMouseButton(0, down);
            Engine.Frame();
        }

        /// <summary>The shared project of the studio tests (its name in the Library), made once.</summary>
        public string StudioProject { get; private set; }

        /// <summary>
        /// Opens the studio on the shared project as a user does, unless it is open: the first time it records two seconds of the
        /// raid from the overlay's Capture page (Stop And Save key) and, from the main menu, makes a project of it in the Library;
        /// then Library > PROJECTS > the project > Open project. Studio tests share this one project. Call it on the engine thread.
        /// </summary>
        public void OpenStudio()
        {
            if (SPTVFXDemoController.IsOpen && SPTVFXDemoController.IsReplayWorldReady) return;
            if (StudioProject == null)
            {
                InRaid();
                JObject meta = RecordDemo(60);
                GameHost.MainMenu();
                Engine.Frames(2);
                OpenOverlay();
                Click("Library");
                Click("RECORDINGS");
                Click((string)meta["ProjectName"]);
                Click("Create project");
                Engine.Frames(30);
                StudioProject = (string)meta["ProjectName"];
            }
            else
            {
                GameHost.MainMenu();
                Engine.Frames(2);
                OpenOverlay();
                Click("Library");
            }
            Click("PROJECTS");
            Click(StudioProject);
            Click("Open project");
            for (int i = 0; i < 600 && !(SPTVFXDemoController.IsOpen && SPTVFXDemoController.IsReplayWorldReady); i++) Engine.Frame();
            Assert.True(SPTVFXDemoController.IsOpen && SPTVFXDemoController.IsReplayWorldReady, "the studio did not open");
            Engine.Frames(10);
        }

        /// <summary>Leaves the studio without saving, if it is open, and makes sure a raid runs. Call it on the engine thread.</summary>
        public void InRaid()
        {
            if (SPTVFXDemoController.IsOpen)
            {
                ShowCommandBar();
                Click("Exit");
                Click("Exit without saving");
                Engine.Frames(10);
            }
            GameHost.StartRaid();
            Engine.Frames(2);
        }

        /// <summary>Records the raid from the overlay's Capture page for the given frames and waits for the saved demo's meta.</summary>
        public static JObject RecordDemo(int frames)
        {
            string demos = Path.Combine(Paths.ConfigPath, "SPTVFX", "Demos");
            string[] Saved() => Directory.Exists(demos) ? Directory.GetFiles(demos, "*.raid.meta.json") : new string[0];
            string[] before = Saved();
            OpenOverlay();
            Click("Capture");
            Click("Start recording");
            Press(KeyCode.Keypad8);
            Engine.Frames(frames);
            Press(KeyCode.Keypad3);
            // The demo is written by a background save; frames go on meanwhile.
            string[] added = null;
            Until(() => (added = Saved().Except(before).ToArray()).Length > 0, 20);
            return JObject.Parse(File.ReadAllText(Assert.Single(added)));
        }

        /// <summary>Shows the studio's command bar (its toggle's label tells whether it is shown) and lets it slide in.</summary>
        public static void ShowCommandBar()
        {
            if (StandInPointer.FindByLabel("SHOW BAR") == null && StandInPointer.FindByLabel("Exit") != null) return;
            Click(StandInPointer.FindByLabel("SHOW BAR") != null ? "SHOW BAR" : "HIDE BAR");
            Engine.Frames(30);
        }

        public static void OpenOverlay()
        {
            if (!SPTMVMUI.IsOverlayOpen) Press(KeyCode.Keypad8);
        }

        /// <summary>Opens the overlay on a tab's section (a click on the active tab folds its sections, so Capture comes first).</summary>
        public static void OpenOverlaySection(string tab, string section)
        {
            OpenOverlay();
            Click("Capture");
            Click(tab);
            Click(section);
        }

        public void Dispose()
        {
            Run(() => Console.SetOut(console));
            work.CompleteAdding();
            Directory.SetCurrentDirectory(previousDirectory);
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
