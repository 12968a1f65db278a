// Stands in for the Unity engine's UnityEngine.Object, GameObject, Component, Behaviour and MonoBehaviour: a real object model in
// memory. A destroyed object compares equal to null; components get their messages (Awake, OnEnable, Start, Update, LateUpdate,
// OnGUI, OnDisable, OnDestroy) from the frame loop in UnityEngine.StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        // Every live object, in creation order (assets too, as the engine keeps them until destroyed).
        internal static readonly HashSet<Object> s_Live = new HashSet<Object>();
        private static int s_NextInstanceId;

        private int m_InstanceId;
        private string m_Name = string.Empty;
        internal bool m_Destroyed;

        public Object() => Register();

        // Gives the object its id and puts it among the live ones (also for copies made without a constructor).
        internal void Register()
        {
            m_InstanceId = ++s_NextInstanceId;
            m_Name = m_Name ?? string.Empty;
            s_Live.Add(this);
        }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_InstanceId;
        public override bool Equals(object other)
        {
            if (other == null) return !IsAlive(this);
            return other is Object o && Compare(this, o);
        }

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        private static bool Compare(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return !IsAlive(a);
            if (aNull) return !IsAlive(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Compare(a, b);
        public static bool operator !=(Object a, Object b) => !Compare(a, b);
        public static implicit operator bool(Object exists) => IsAlive(exists);

        // Instantiate: a copy of the object; for a GameObject or Component, of its whole GameObject tree and its components.
        public static Object Instantiate(Object original) => Cloning.Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Cloning.Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloning.Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloning.Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloning.Clone(original, parent, true, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloning.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloning.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloning.Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloning.Clone(original, parent, true, (position, rotation));

        // Destroy takes effect at the end of the current frame (or after t seconds of game time), as in the engine.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            StandIn.Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored, so assets and scene objects are destroyed
        /// alike; Unity refuses to destroy an asset through DestroyImmediate unless this argument
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            // A Transform passed in goes down the component branch below and is removed like any
            // other component; Unity does not destroy a Transform this way and logs an error
            // asking for the GameObject to be destroyed instead.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal virtual void MarkDestroyed()
        {
            m_Destroyed = true;
            s_Live.Remove(this);
        }

        /// <summary>
        /// Here a child object, or a component on one, moves its whole root tree into the
        /// DontDestroyOnLoad scene; Unity applies this only to root GameObjects or components on
        /// them, and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            go.transform.root.gameObject.SetSceneTree(SceneManager.DontDestroyOnLoadScene);
        }

        // Live objects of a type: components and GameObjects in loaded scenes (active ones unless asked), or any live object.
        internal static IEnumerable<Object> LiveOfType(Type type, bool includeInactive, bool sceneOnly)
        {
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(GameObject) || type == typeof(Object))
            {
                foreach (GameObject go in GameObject.s_All.ToArray())
                {
                    if (!IsAlive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                    if (sceneOnly && !go.scene.isLoaded) continue;
                    if (type.IsInstanceOfType(go)) yield return go;
                    foreach (Component c in go.m_Components.ToArray())
                        if (type.IsInstanceOfType(c) && IsAlive(c)) yield return c;
                }
                if (type != typeof(Object)) yield break;
            }
            foreach (Object o in s_Live.ToArray())
                if (type.IsInstanceOfType(o) && !(o is GameObject) && !(o is Component) && IsAlive(o)) yield return o;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)LiveOfType(typeof(T), false, true).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)LiveOfType(typeof(T), includeInactive, true).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => LiveOfType(type, false, true).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => LiveOfType(typeof(T), false, true).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => LiveOfType(typeof(T), includeInactive, true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => LiveOfType(type, false, true).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => LiveOfType(type, includeInactive, true).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<T> found = LiveOfType(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true).Cast<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.GetInstanceID());
            return found.ToArray();
        }
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal SceneData m_Scene;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_Scene = SceneManager.ActiveSceneData;
            s_All.Add(this);
            m_Transform = new Transform();
            m_Transform.Attach(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored, including tags that are not defined; Unity throws when asked to
        /// set a tag that is not defined in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        /// <summary>
        /// This is a plain string comparison with no check that the tag exists; Unity logs an error
        /// when comparing against a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;
        public Scene scene => new Scene(m_Scene);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Destroyed) return false;
                Transform p = m_Transform.m_Parent;
                return (object)p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshActivation();
        }

        // Runs Awake / OnEnable / OnDisable on this tree after its active-in-hierarchy state may have changed.
        internal void RefreshActivation()
        {
            foreach (Component c in m_Components.ToArray()) c.RefreshActivation();
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.gameObject.RefreshActivation();
        }

        internal void SetSceneTree(SceneData scene)
        {
            m_Scene = scene;
            foreach (Transform child in m_Transform.m_Children) child.gameObject.SetSceneTree(scene);
        }

        public static GameObject Find(string name)
        {
            // A name, or a path "a/b/c" from a root.
            foreach (GameObject go in s_All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (name.IndexOf('/') < 0)
                {
                    if (go.name == name) return go;
                }
                else if (PathOf(go.transform).EndsWith(name.TrimStart('/'), StringComparison.Ordinal)
                    && (!name.StartsWith("/", StringComparison.Ordinal) || PathOf(go.transform) == name.TrimStart('/')))
                {
                    return go;
                }
            }
            return null;
        }

        private static string PathOf(Transform t) => (object)t.m_Parent == null ? t.name : PathOf(t.m_Parent) + "/" + t.name;

        /// <summary>
        /// Any tag string is accepted and a missing match gives null; Unity throws for a tag that
        /// is not defined in the tag manager.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => s_All.FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return null;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                m_Transform.ReplaceWith(replacement);
                return replacement;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            component.RefreshActivation();
            return component;
        }

        internal void AddComponentQuiet(Component component) => m_Components.Add(component);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && IsAlive(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (c.GetType().Name == type && IsAlive(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object o) || IsAlive(o));
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public T[] GetComponents<T>() => Collect<T>(false, false, false).ToArray();
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(Collect<T>(false, false, false));
        }
        public Component[] GetComponents(Type type) => m_Components.Where(c => type.IsInstanceOfType(c) && IsAlive(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Collect<T>(true, false, includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => CollectTree(this, type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(true, false, includeInactive).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Collect<T>(true, false, includeInactive));
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => CollectTree(this, type, includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Collect<T>(false, true, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Collect<T>(false, true, includeInactive).ToArray();

        private IEnumerable<T> Collect<T>(bool children, bool parents, bool includeInactive)
        {
            IEnumerable<Component> source;
            if (children) source = CollectTree(this, typeof(T), includeInactive);
            else if (parents) source = CollectParents(typeof(T), includeInactive);
            else source = m_Components.Where(c => c is T && IsAlive(c));
            return source.Cast<T>();
        }

        // The object searched on is always searched; below it (or above it) only an object switched off itself is skipped.
        private static IEnumerable<Component> CollectTree(GameObject go, Type type, bool includeInactive)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (type.IsInstanceOfType(c) && IsAlive(c)) yield return c;
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (includeInactive || child.gameObject.m_ActiveSelf)
                    foreach (Component c in CollectTree(child.gameObject, type, includeInactive))
                        yield return c;
        }

        private IEnumerable<Component> CollectParents(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                if (!includeInactive && (object)t != m_Transform && !t.gameObject.m_ActiveSelf) continue;
                foreach (Component c in t.gameObject.m_Components.ToArray())
                    if (type.IsInstanceOfType(c) && IsAlive(c)) yield return c;
            }
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        /// <summary>
        /// The options argument is never read, and nothing is reported when no component has the
        /// method; with RequireReceiver, Unity logs an error when the message finds no receiver.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (MonoBehaviour mb in m_Components.OfType<MonoBehaviour>().ToArray())
                mb.CallMessage(methodName, value);
        }

        // Destroys this tree: OnDisable and OnDestroy for every component, then every object of it reads as null.
        internal void DestroyTree()
        {
            if (m_Destroyed) return;
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in m_Components.ToArray())
                if (!(c is Transform)) c.DestroyComponent();
            m_Transform.DetachFromParent();
            m_Transform.MarkDestroyed();
            MarkDestroyed();
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            s_All.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        internal bool m_EnabledCalled;

        internal virtual void Attach(GameObject go)
        {
            m_GameObject = go;
            go.AddComponentQuiet(this);
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);

        // Whether the component now runs: on an active-in-hierarchy GameObject, and enabled if it is a Behaviour.
        internal virtual bool ShouldRun => m_GameObject != null && m_GameObject.activeInHierarchy;

        internal void RefreshActivation()
        {
            if (m_Destroyed || m_GameObject == null) return;
            if (!m_Awoken && m_GameObject.activeInHierarchy)
            {
                m_Awoken = true;
                OnAwake();
            }
            if (!m_Awoken) return;
            bool run = ShouldRun;
            if (run && !m_EnabledCalled)
            {
                m_EnabledCalled = true;
                OnEnabled();
            }
            else if (!run && m_EnabledCalled)
            {
                m_EnabledCalled = false;
                OnDisabled();
            }
        }

        // Called on a copy made by Instantiate after its fields were copied (an engine type renews what must not be shared).
        internal virtual void OnCloned() { }

        internal virtual void OnAwake() { }
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
        internal virtual void OnDestroyed() { }

        internal void DestroyComponent()
        {
            if (m_Destroyed) return;
            if (m_EnabledCalled)
            {
                m_EnabledCalled = false;
                OnDisabled();
            }
            if (m_Awoken) OnDestroyed();
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                RefreshActivation();
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal override bool ShouldRun => m_Enabled && base.ShouldRun;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();
        internal bool m_Started;

        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            s_All.Add(this);
        }

        internal override void OnAwake() => CallMessage("Awake", null);
        internal override void OnEnabled() => CallMessage("OnEnable", null);
        internal override void OnDisabled()
        {
            CallMessage("OnDisable", null);
            if (!m_GameObject.activeInHierarchy) StopAllCoroutines();
        }
        internal override void OnDestroyed() => CallMessage("OnDestroy", null);

        internal override void MarkDestroyed()
        {
            StopAllCoroutines();
            base.MarkDestroyed();
            s_All.Remove(this);
        }

        // Message lookup: the most derived method of that name, public or not, taking the arguments sent (or none).
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_Messages = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string name, int argCount)
        {
            if (s_Messages.TryGetValue((type, name, argCount), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                MethodInfo[] named = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && !m.IsGenericMethodDefinition).ToArray();
                found = named.FirstOrDefault(m => m.GetParameters().Length == argCount)
                    ?? (argCount > 0 ? named.FirstOrDefault(m => m.GetParameters().Length == 0) : null);
            }
            s_Messages[(type, name, argCount)] = found;
            return found;
        }

        internal void CallMessage(string name, params object[] args)
        {
            MethodInfo method = FindMessage(GetType(), name, args?.Length ?? 0);
            if (method == null) return;
            try
            {
                object[] call = method.GetParameters().Length == 0 ? null : args;
                object result = method.Invoke(this, call);
                if (result is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
        }

        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            StandIn.Engine.StartCoroutine(co);
            return co;
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo method = FindMessage(GetType(), methodName, 1);
            object result = method?.Invoke(this, method.GetParameters().Length == 1 ? new[] { value } : null);
            return result is IEnumerator routine ? StartCoroutine(routine) : null;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            m_Coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in m_Coroutines.Where(c => c.m_Root == routine).ToArray()) StopCoroutine(co);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Stop();
            m_Coroutines.Clear();
        }

        public static void print(object message) => Debug.Log(message);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
