// Stands in for the Unity engine's UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode, SceneUtility): scenes held
// in memory with their root objects. A scene loads on the next frame with the objects its build entry makes (the stand-in has no
// scene files; StandIn.Engine.AddBuildScene), or empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        private static int s_NextHandle;
        internal readonly int m_Handle = ++s_NextHandle;
        internal string m_Name;
        internal string m_Path;
        internal int m_BuildIndex = -1;
        internal bool m_Loaded = true;
    }

    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData m_Data;

        internal Scene(SceneData data) { m_Data = data; }

        public int handle => m_Data?.m_Handle ?? 0;
        public string name { get => m_Data?.m_Name; set { if (m_Data != null) m_Data.m_Name = value; } }
        public string path => m_Data?.m_Path ?? string.Empty;
        public int buildIndex => m_Data?.m_BuildIndex ?? -1;
        public bool isLoaded => m_Data != null && m_Data.m_Loaded;
        public bool IsValid() => m_Data != null;
        public GameObject[] GetRootGameObjects() => RootsOf(m_Data).ToArray();
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(RootsOf(m_Data));
        }

        internal static IEnumerable<GameObject> RootsOf(SceneData data)
            => data == null ? Enumerable.Empty<GameObject>() : GameObject.s_All.Where(g => g.m_Scene == data && (object)g.transform.m_Parent == null).ToArray();

        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public bool Equals(Scene other) => m_Data == other.m_Data;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static readonly List<SceneData> s_Loaded = new List<SceneData>();
        internal static readonly List<string> s_BuildScenes = new List<string>();
        internal static readonly Dictionary<string, Action> s_BuildContent = new Dictionary<string, Action>();
        private static SceneData s_Active;
        private static SceneData s_DontDestroy;

        internal static SceneData ActiveSceneData
        {
            get
            {
                // The starting scene is a fixed one named Main at build index 0, made on first
                // access whatever the build list holds. In Unity, the starting scene is the first
                // build entry.
                if (s_Active == null)
                {
                    s_Active = new SceneData { m_Name = "Main", m_Path = "Assets/Main.unity", m_BuildIndex = 0 };
                    s_Loaded.Add(s_Active);
                }
                return s_Active;
            }
        }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData DontDestroyOnLoadScene => s_DontDestroy ?? (s_DontDestroy = new SceneData { m_Name = "DontDestroyOnLoad" });

        public static int sceneCount => Loaded().Count();
        public static int sceneCountInBuildSettings => s_BuildScenes.Count;
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Scene previous = new Scene(s_Active);
            s_Active = scene.m_Data;
            if (previous != scene) activeSceneChanged?.Invoke(previous, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(Loaded().ElementAt(index));
        public static Scene GetSceneByName(string name) => new Scene(Loaded().FirstOrDefault(s => s.m_Name == name || s.m_Path == name));
        public static Scene GetSceneByPath(string scenePath)
            => new Scene(Loaded().FirstOrDefault(s => string.Equals(s.m_Path, scenePath, StringComparison.OrdinalIgnoreCase)));

        private static IEnumerable<SceneData> Loaded()
        {
            _ = ActiveSceneData;
            return s_Loaded.Where(s => s.m_Loaded);
        }

        public static Scene CreateScene(string sceneName)
        {
            // A name that a loaded scene already has is accepted here. Unity's CreateScene throws
            // for such a duplicate.
            var data = new SceneData { m_Name = sceneName, m_Path = string.Empty };
            s_Loaded.Add(data);
            return new Scene(data);
        }

        // Loading a scene listed in the build settings (StandIn.Engine.AddBuildScene) finishes on the next frame.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            string path = s_BuildScenes.FirstOrDefault(p => string.Equals(p, sceneName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(p), sceneName, StringComparison.OrdinalIgnoreCase));
            if (path == null)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var operation = new AsyncOperation();
            StandIn.Engine.AtNextFrame(() =>
            {
                if (mode == LoadSceneMode.Single)
                    foreach (SceneData old in s_Loaded.Where(s => s.m_Loaded).ToArray()) Unload(old);
                var data = new SceneData { m_Name = Path.GetFileNameWithoutExtension(path), m_Path = path, m_BuildIndex = s_BuildScenes.IndexOf(path) };
                s_Loaded.Add(data);
                if (s_BuildContent.TryGetValue(path, out Action content))
                {
                    // The scene's objects are made in it, as they come from its file.
                    SceneData active = ActiveSceneData;
                    s_Active = data;
                    try { content(); }
                    finally { s_Active = active; }
                }
                if (mode == LoadSceneMode.Single) SetActiveScene(new Scene(data));
                sceneLoaded?.Invoke(new Scene(data), mode);
                operation.Complete();
            });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Nothing stops the last loaded scene from being unloaded, which Unity refuses to do.
            // Here it unloads, s_Active becomes null, and the next access to the active scene
            // makes a fresh Main scene.
            if (!scene.isLoaded) return null;
            var operation = new AsyncOperation();
            StandIn.Engine.AtNextFrame(() =>
            {
                Unload(scene.m_Data);
                operation.Complete();
            });
            return operation;
        }

        private static void Unload(SceneData data)
        {
            foreach (GameObject root in Scene.RootsOf(data)) Object.DestroyNow(root);
            data.m_Loaded = false;
            s_Loaded.Remove(data);
            if (s_Active == data) s_Active = s_Loaded.FirstOrDefault(s => s.m_Loaded);
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
            => buildIndex >= 0 && buildIndex < SceneManager.s_BuildScenes.Count ? SceneManager.s_BuildScenes[buildIndex] : string.Empty;
    }
}
