// Stands in for the Unity engine's UnityEngine.Time, Screen, Resolution, Application, RuntimePlatform, Debug and SystemInfo:
// per-frame time advanced by UnityEngine.StandIn.Engine, a screen of the size the host sets, paths under the working folder,
// and a log written to standard output.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static int frameCount { get; internal set; }
        public static int captureFramerate { get; set; }
        public static float captureDeltaTime
        {
            get => captureFramerate > 0 ? 1f / captureFramerate : 0f;
            // Only a whole frame rate is kept, so a fractional rate is lost. For example, 0.03 is
            // stored as 33 and reads back as 1/33, about 0.0303. Unity keeps the delta as it was
            // set.
            set => captureFramerate = value > 0f ? (int)Math.Round(1f / value) : 0;
        }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        private static float s_TimeScale = 1f;
        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = Math.Max(0f, value);
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// In this stub, width and height change at once. Unity applies a new resolution only when
        /// the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public static class Application
    {
        private static string Under(string folder)
        {
            string path = Path.Combine(Directory.GetCurrentDirectory(), folder);
            Directory.CreateDirectory(path);
            return path.Replace('\\', '/');
        }

        public static string dataPath => Under("Data");
        public static string streamingAssetsPath => Under(Path.Combine("Data", "StreamingAssets"));
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static string version => "1.0";
        public static RuntimePlatform platform
            => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        // Quit: the host example sees StandIn.Engine.QuitRequested and stops running frames.
        public static void Quit() => StandIn.Engine.RequestQuit();
        /// <summary>
        /// In this stub the exit code is ignored. Unity passes it to the exiting process.
        /// </summary>
        public static void Quit(int exitCode) => StandIn.Engine.RequestQuit();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        private static void Write(LogType type, object message, Object context)
        {
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            Console.WriteLine(prefix + (message ?? "Null"));
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
    }
}
