// Stands in for the Unity engine's player loop: the frame loop and input state that a host (examples/PluginHost, tests) drives.
// Not an engine type; the engine does this part itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> s_DestroyQueue = new List<(Object, float)>();
        private static readonly List<Action> s_NextFrame = new List<Action>();
        private static readonly HashSet<KeyCode> s_ReleaseAfterFrame = new HashSet<KeyCode>();
        private static readonly FrameContext s_Context = new FrameContext();
        private static Vector3 s_LastMousePosition;
        private static float s_FixedAccumulator;

        // Raised after LateUpdate each frame, where the engine brings canvases (layout, graphic meshes) up to date.
        internal static event Action WillRenderCanvases;

        /// <summary>Seconds a frame lasts when Frame() is called without a length (and Time.captureFramerate is 0).</summary>
        public static float DefaultFrameSeconds { get; set; } = 1f / 60f;

        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>True while a frame runs.</summary>
        public static bool InFrame { get; private set; }

        internal static void RequestQuit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            foreach (MonoBehaviour mb in MonoBehaviour.s_All.ToArray()) mb.CallMessage("OnApplicationQuit", null);
        }

        /// <summary>Runs frames one after another.</summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>Runs one frame of DefaultFrameSeconds (or 1/Time.captureFramerate).</summary>
        public static void Frame() => Frame(Time.captureFramerate > 0 ? 1f / Time.captureFramerate : DefaultFrameSeconds);

        /// <summary>
        /// Runs one frame lasting the given real seconds: time advances; FixedUpdate steps; Start for new scripts, Update (each in
        /// the behaviours' execution order, so the EventSystem first), coroutines
        /// and awaited continuations, LateUpdate, OnGUI, end-of-frame coroutines; then pending Destroy calls take effect and the
        /// per-frame input (keys gone down or up, scroll, typed mouse moves) is cleared.
        /// </summary>
        public static void Frame(float realSeconds)
        {
            if (SynchronizationContext.Current != s_Context) SynchronizationContext.SetSynchronizationContext(s_Context);
            InFrame = true;
            try
            {
                float unscaled = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : realSeconds;
                Time.frameCount++;
                Time.realtimeSinceStartup += realSeconds;
                Time.unscaledDeltaTime = unscaled;
                Time.unscaledTime += unscaled;
                Time.deltaTime = Math.Min(unscaled, Time.maximumDeltaTime) * Time.timeScale;
                Time.time += Time.deltaTime;
                Input.s_MouseDelta = (Vector2)(Input.s_MousePosition - s_LastMousePosition);

                Action[] next = s_NextFrame.ToArray();
                s_NextFrame.Clear();
                foreach (Action action in next) Run(action);

                FixedSteps();

                foreach (MonoBehaviour mb in Running())
                {
                    if (mb.m_Started || !mb.isActiveAndEnabled) continue;
                    mb.m_Started = true;
                    mb.CallMessage("Start", null);
                }
                Call("Update");
                ResumeCoroutines(c => c.m_Waiting == null || c.m_Waiting is WaitForSeconds || c.m_Waiting is CustomYieldInstruction
                    || c.m_Waiting is Coroutine || c.m_Waiting is AsyncOperation || !(c.m_Waiting is YieldInstruction));
                s_Context.Pump();
                Call("LateUpdate");
                if (WillRenderCanvases != null) Run(WillRenderCanvases);
                Run(Camera.RenderAll);
                Call("OnGUI");
                ResumeCoroutines(c => c.m_Waiting is WaitForEndOfFrame);

                foreach (var entry in s_DestroyQueue.Where(e => e.at <= Time.time).ToArray())
                {
                    s_DestroyQueue.Remove(entry);
                    Object.DestroyNow(entry.obj);
                }
            }
            finally
            {
                InFrame = false;
                Input.s_Down.Clear();
                Input.s_Up.Clear();
                Input.s_ScrollDelta = Vector2.zero;
                s_LastMousePosition = Input.s_MousePosition;
                foreach (KeyCode key in s_ReleaseAfterFrame.ToArray()) SetKey(key, false);
                s_ReleaseAfterFrame.Clear();
            }
        }

        private static void FixedSteps()
        {
            s_FixedAccumulator += Time.deltaTime;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Call("FixedUpdate");
                if (Physics.autoSimulation) Physics.Simulate(Time.fixedDeltaTime);
                ResumeCoroutines(c => c.m_Waiting is WaitForFixedUpdate);
            }
        }

        private static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        // Behaviours in their execution order (DefaultExecutionOrder, 0 without it), in the order they were added within one order.
        private static IEnumerable<MonoBehaviour> Running() => MonoBehaviour.s_All.OrderBy(Order).ToArray();

        private static int Order(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            if (!s_Order.TryGetValue(type, out int order))
                s_Order[type] = order = (Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder)) as DefaultExecutionOrder)?.order ?? 0;
            return order;
        }

        private static void Call(string message)
        {
            foreach (MonoBehaviour mb in Running())
            {
                if (mb.isActiveAndEnabled && mb.m_Started) mb.CallMessage(message, null);
            }
        }

        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void AtNextFrame(Action action) => s_NextFrame.Add(action);

        internal static void QueueDestroy(Object obj, float delay) => s_DestroyQueue.Add((obj, Time.time + delay));

        internal static void StartCoroutine(Coroutine co)
        {
            co.Step();
            if (!co.m_Finished) s_Coroutines.Add(co);
        }

        private static void ResumeCoroutines(Func<Coroutine, bool> phase)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Finished || !Object.IsAlive(co.m_Owner))
                {
                    s_Coroutines.Remove(co);
                    continue;
                }
                if (!phase(co) || !Ready(co)) continue;
                co.Step();
                if (co.m_Finished) s_Coroutines.Remove(co);
            }
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.m_Waiting)
            {
                case WaitForSeconds _: return Time.time >= co.m_WaitUntil;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                case Coroutine other: return other.m_Finished;
                case AsyncOperation operation: return operation.isDone;
                case WaitForEndOfFrame _: return true;
                case WaitForFixedUpdate _: return true;
                default: return Time.frameCount > co.m_YieldFrame;
            }
        }

        // Input, as the host sets it between frames.

        /// <summary>Holds or releases a key (mouse buttons are KeyCode.Mouse0..Mouse6). GetKeyDown/GetKeyUp are true until the next frame ends.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && Input.s_Held.Add(key)) Input.s_Down.Add(key);
            else if (!held && Input.s_Held.Remove(key)) Input.s_Up.Add(key);
        }

        /// <summary>Presses a key for one frame: down now, released after the next frame.</summary>
        public static void PressKey(KeyCode key)
        {
            SetKey(key, true);
            s_ReleaseAfterFrame.Add(key);
        }

        /// <summary>Releases every held key and mouse button.</summary>
        public static void ReleaseAll()
        {
            foreach (KeyCode key in Input.s_Held.ToArray()) SetKey(key, false);
        }

        /// <summary>Holds or releases mouse button 0 (left), 1 (right) or 2 (middle).</summary>
        public static void SetMouseButton(int button, bool held) => SetKey(KeyCode.Mouse0 + button, held);

        /// <summary>Moves the mouse to a screen position in pixels, origin at the bottom left.</summary>
        public static void SetMousePosition(float x, float y) => Input.s_MousePosition = new Vector3(x, y, 0f);

        /// <summary>Scrolls the wheel (y: notches up) for the next frame.</summary>
        public static void Scroll(float notches) => Input.s_ScrollDelta += new Vector2(0f, notches);

        /// <summary>Sets the screen size in pixels.</summary>
        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        /// <summary>Sets whether the application window has focus.</summary>
        public static void SetFocused(bool focused)
        {
            if (Application.isFocused == focused) return;
            Application.isFocused = focused;
            foreach (MonoBehaviour mb in MonoBehaviour.s_All.ToArray()) mb.CallMessage("OnApplicationFocus", focused);
        }

        /// <summary>Lists a scene path in the build settings, so SceneManager can load it; content (the scene file's part) makes its objects as it loads.</summary>
        public static void AddBuildScene(string path, Action content = null)
        {
            if (!SceneManagement.SceneManager.s_BuildScenes.Contains(path)) SceneManagement.SceneManager.s_BuildScenes.Add(path);
            if (content != null) SceneManagement.SceneManager.s_BuildContent[path] = content;
        }

        // Runs what async code posts back (await continuations) inside the frame, as the engine's own context does.
        private sealed class FrameContext : SynchronizationContext
        {
            private readonly List<(SendOrPostCallback, object)> m_Posted = new List<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (m_Posted) m_Posted.Add((d, state));
            }


            public override SynchronizationContext CreateCopy() => this;

            internal void Pump()
            {
                (SendOrPostCallback, object)[] work;
                lock (m_Posted)
                {
                    work = m_Posted.ToArray();
                    m_Posted.Clear();
                }
                foreach (var (callback, state) in work) Run(() => callback(state));
            }
        }
    }
}
