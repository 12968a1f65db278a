// The plug-in's start here. It does the hosts' part and no more:
// - like the loader: lays out BepInEx/ under the working folder, installs the importer where the plug-in looks for it,
//   finds the [BepInPlugin] class in SPTVFX.dll and adds it to a GameObject;
// - like the game: makes a raid ready (GameWorld, main Player, camera) through the game stand-in, or the main menu state;
// - like the engine: runs frames and feeds input read as lines from a script file or stdin; the log goes to stdout.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.StandIn;

namespace PluginHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            TextReader input = args.Length > 0 && args[0] != "-" ? new StreamReader(args[0]) : Console.In;
            InstallPlugin();
            Type pluginType = Assembly.Load("SPTVFX").GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            if (pluginType == null)
            {
                Console.WriteLine("[Host] No [BepInPlugin] class in SPTVFX.dll.");
                return 1;
            }
            Console.WriteLine("[Host] Loading " + pluginType.FullName);
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent(pluginType);
            Engine.Frames(2);
            GameHost.StartRaid();
            Engine.Frames(2);
            string line;
            while ((line = input.ReadLine()) != null && !Engine.QuitRequested)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try
                {
                    if (!Run(line)) break;
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Host] " + e.Message);
                }
            }
            return 0;
        }

        /// <summary>Runs one script line; false ends the run.</summary>
        private static bool Run(string line)
        {
            string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "press":
                    Engine.PressKey(Key(parts[0]));
                    Engine.Frames(parts.Length > 1 ? int.Parse(parts[1]) : 1);
                    break;
                case "hold":
                    Engine.SetKey(Key(parts[0]), true);
                    Engine.Frames(parts.Length > 1 ? int.Parse(parts[1]) : 1);
                    Engine.SetKey(Key(parts[0]), false);
                    Engine.Frame();
                    break;
                case "down":
                    // A key or mouse button (Mouse0) kept held over the following lines, until `up`.
                    Engine.SetKey(Key(parts[0]), true);
                    Engine.Frame();
                    break;
                case "up":
                    Engine.SetKey(Key(parts[0]), false);
                    Engine.Frame();
                    break;
                case "mouse":
                    Engine.SetMousePosition(float.Parse(parts[0]), float.Parse(parts[1]));
                    Engine.Frame();
                    break;
                case "scroll":
                    Engine.Scroll(float.Parse(parts[0]));
                    Engine.Frame();
                    break;
                case "click":
                    UiHost.Click(rest);
                    Engine.Frame();
                    break;
                case "drag":
                    UiHost.Drag(string.Join(" ", parts.Take(parts.Length - 2)), float.Parse(parts[^2]), float.Parse(parts[^1]));
                    Engine.Frame();
                    break;
                case "type":
                    UiHost.Type(rest);
                    Engine.Frame();
                    break;
                case "wait":
                    Engine.Frames(parts.Length > 0 ? int.Parse(parts[0]) : 1);
                    break;
                case "raid":
                    GameHost.StartRaid();
                    Engine.Frames(2);
                    break;
                case "menu":
                    GameHost.MainMenu();
                    Engine.Frames(2);
                    break;
                case "screen":
                    Console.Write(Screen());
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("[Host] Unknown line: " + line);
                    break;
            }
            return true;
        }

        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>
        /// Lays out BepInEx/ under the working folder as the loader would, copies the car bank (vehicles.bin, beside this
        /// program) to BepInEx/plugins/SPTVFX, beside the plug-in's Models folder, and the importer (built beside this program
        /// into Importer/) to BepInEx/plugins/SPTVFX/Importer, where the plug-in starts it.
        /// </summary>
        internal static void InstallPlugin()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.CachePath);
            string bank = Path.Combine(AppContext.BaseDirectory, "vehicles.bin");
            if (File.Exists(bank))
            {
                Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "SPTVFX"));
                File.Copy(bank, Path.Combine(Paths.PluginPath, "SPTVFX", "vehicles.bin"), true);
            }
            string source = Path.Combine(AppContext.BaseDirectory, "Importer");
            string target = Path.Combine(Paths.PluginPath, "SPTVFX", "Importer");
            if (!Directory.Exists(source)) return;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to, true);
            }
        }

        /// <summary>What a screen would show: the active scene tree and the visible UI texts and control values.</summary>
        private static string Screen()
        {
            var text = new StringBuilder("[Screen] frame " + Time.frameCount + "\n");
            foreach (GameObject root in Object.FindObjectsOfType<Transform>().Select(t => t.root.gameObject).Distinct())
                Tree(root.transform, 1, text);
            UiHost.Describe(text);
            return text.ToString();
        }

        private static void Tree(Transform node, int depth, StringBuilder text)
        {
            if (!node.gameObject.activeInHierarchy) return;
            text.Append(new string(' ', depth * 2)).Append(node.name);
            Vector3 p = node.position;
            if (p != Vector3.zero) text.Append(" @ (").Append(p.x.ToString("0.##")).Append(", ").Append(p.y.ToString("0.##")).Append(", ").Append(p.z.ToString("0.##")).Append(')');
            Camera camera = node.GetComponent<Camera>();
            if (camera != null)
            {
                text.Append(" [camera fov ").Append(camera.fieldOfView.ToString("0.#")).Append(camera.enabled ? "" : ", off");
                foreach (MonoBehaviour script in node.GetComponents<MonoBehaviour>().Where(b => b.enabled)) text.Append(", ").Append(script.GetType().Name);
                text.Append(']');
            }
            text.Append('\n');
            if (node.GetComponent<RectTransform>() != null) return;
            foreach (Transform child in node) Tree(child, depth + 1, text);
        }
    }
}
