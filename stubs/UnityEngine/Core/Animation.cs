// Stands in for the Unity engine's animation (Animator, RuntimeAnimatorController, AnimatorControllerParameter, AnimatorStateInfo,
// AnimationClip, AnimationCurve, Keyframe, Gradient) and UnityEngine.Playables / UnityEngine.Animations (PlayableGraph,
// AnimationClipPlayable, AnimationPlayableOutput): animators keep their parameters, layer weights and settings; clips keep
// Transform rotation curves, which a playable graph samples onto its output animators' bones. Curves and gradients evaluate
// for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Animators keep every parameter value in one dictionary keyed by the StringToHash hash, so
    /// reading a name as a different type from the one it was set with gives that type's default.
    /// There are no states or transitions here, only a current state hash and its clock. A
    /// PlayableGraph's Evaluate first advances each clip playable's time. Then each output samples
    /// its clip's rotation curves onto its animator's bones, found with Transform.Find.
    /// </summary>
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop;
        public bool empty => length <= 0f;

        // Curves by bone path (relative to the animator) and Transform property ("localRotation.x" … "localRotation.w").
        private readonly Dictionary<(string Path, string Property), AnimationCurve> m_Curves = new Dictionary<(string, string), AnimationCurve>();

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            // A null curve throws at the next line here, whereas Unity's SetCurve removes the
            // curve; the type argument is ignored.
            m_Curves[(relativePath ?? string.Empty, propertyName)] = curve;
            if (curve.length > 0) length = Mathf.Max(length, curve[curve.length - 1].time);
        }

        // Sets each bone the rotation curves reach under the root to its rotation at the time.
        internal void Sample(Transform root, float time)
        {
            // Only localRotation curves move anything here, while Unity's clips drive any bound
            // property.
            foreach (var bone in m_Curves.Where(c => c.Key.Property.StartsWith("localRotation.")).GroupBy(c => c.Key.Path))
            {
                Transform target = bone.Key.Length == 0 ? root : root.Find(bone.Key);
                if (target == null) continue;
                Quaternion rotation = target.localRotation;
                foreach (var curve in bone) rotation["xyzw".IndexOf(curve.Key.Property[^1])] = curve.Value.Evaluate(time);
                target.localRotation = rotation.normalized;
            }
        }
    }

    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        private readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        private RuntimeAnimatorController m_Controller;
        private int m_State;
        private float m_StateTime;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set { m_Controller = value; m_Values.Clear(); }
        }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public float speed { get; set; } = 1f;
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool hasBoundPlayables { get; internal set; }
        /// <summary>
        /// Any controller reports one layer here; Unity reports the controller's own layer count.
        /// </summary>
        public int layerCount => m_Controller != null ? 1 : 0;

        // The parameters the controller declares (none for a controller made in the stand-in), each with its current value.
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();
        public int parameterCount => parameters.Length;
        public AnimatorControllerParameter GetParameter(int index) => parameters[index];

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 0xFFFFFFFF;
                foreach (char ch in name ?? string.Empty)
                {
                    hash ^= ch;
                    for (int k = 0; k < 8; k++) hash = (hash & 1) != 0 ? (hash >> 1) ^ 0xEDB88320u : hash >> 1;
                }
                return (int)~hash;
            }
        }

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => m_Values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Values[id] = value;
        /// <summary>
        /// Damping is ignored and the value is set at once, unlike Unity, which moves it toward the
        /// target over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Values.TryGetValue(id, out object v) && v is int i ? i : 0;
        public void SetInteger(string name, int value) => m_Values[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Values[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Values.TryGetValue(id, out object v) && v is bool b && b;
        public void SetBool(string name, bool value) => m_Values[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Values[id] = value;
        public void SetTrigger(string name) => m_Values[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_Values[id] = true;
        public void ResetTrigger(string name) => m_Values.Remove(StringToHash(name));
        public void ResetTrigger(int id) => m_Values.Remove(id);

        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new AnimatorStateInfo { fullPathHash = m_State, shortNameHash = m_State, normalizedTime = m_StateTime, speed = speed };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        /// <summary>
        /// Answers false even for a state passed to Play, whereas Unity checks the controller's
        /// states.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => false;

        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            m_State = stateNameHash;
            m_StateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }
        /// <summary>
        /// Jumps to the state at once with no blend, so IsInTransition stays false, unlike Unity's
        /// CrossFade.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);

        // Advances the state's clock; the stand-in has no clips to sample, so no bone moves.
        public void Update(float deltaTime) => m_StateTime += deltaTime * speed;
        public void Rebind() { m_Values.Clear(); m_State = 0; m_StateTime = 0f; }
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; internal set; }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    // A Hermite curve through its keys, as the engine evaluates it.
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }

        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }
        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];

        /// <summary>
        /// A key at a time that already has one is added again here and the first index with that
        /// time is returned; Unity refuses it and returns -1.
        /// </summary>
        public int AddKey(float time, float value)
        {
            m_Keys = m_Keys.Append(new Keyframe(time, value)).OrderBy(k => k.time).ToArray();
            return Array.FindIndex(m_Keys, k => k.time == time);
        }

        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[m_Keys.Length - 1].time) return m_Keys[m_Keys.Length - 1].value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time;
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Colors.Clone(); set => m_Colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alphas.Clone(); set => m_Alphas = value.OrderBy(k => k.time).ToArray(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Sample(m_Colors.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            c.a = Sample(m_Alphas.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time).x;
            return c;
        }

        private static Vector4 Sample((float time, Vector4 value)[] keys, float t)
        {
            if (keys.Length == 0) return Vector4.one;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                    return Vector4.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    // A graph of playables; evaluating it advances the clip playables' time, then samples each output's clip onto its animator.
    public struct PlayableGraph
    {
        internal Graph m_Graph;

        internal sealed class Graph
        {
            internal string m_Name;
            internal bool m_Playing;
            internal DirectorUpdateMode m_Mode = DirectorUpdateMode.GameTime;
            internal readonly List<Animations.AnimationClipPlayable> m_Playables = new List<Animations.AnimationClipPlayable>();
            internal readonly List<Animations.AnimationPlayableOutput> m_Outputs = new List<Animations.AnimationPlayableOutput>();
        }

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { m_Graph = new Graph { m_Name = name } };

        public bool IsValid() => m_Graph != null;
        public bool IsPlaying() => m_Graph != null && m_Graph.m_Playing;
        /// <summary>
        /// Only sets a flag: nothing advances the graph unless Evaluate is called, whereas Unity
        /// updates a playing graph each frame.
        /// </summary>
        public void Play() { if (m_Graph != null) m_Graph.m_Playing = true; }
        public void Stop() { if (m_Graph != null) m_Graph.m_Playing = false; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (m_Graph != null) m_Graph.m_Mode = value; }
        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime)
        {
            if (m_Graph == null) return;
            foreach (var p in m_Graph.m_Playables) p.Advance(deltaTime);
            foreach (var o in m_Graph.m_Outputs) o.Evaluate();
        }
        public void Destroy()
        {
            if (m_Graph == null) return;
            m_Graph.m_Playables.Clear();
            m_Graph.m_Outputs.Clear();
            m_Graph.m_Playing = false;
            m_Graph = null;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        private Clip m_Clip;

        private sealed class Clip
        {
            internal AnimationClip m_Source;
            internal double m_Time;
            internal double m_Speed = 1d;
            internal bool m_Valid = true;
        }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var playable = new AnimationClipPlayable { m_Clip = new Clip { m_Source = clip } };
            graph.m_Graph?.m_Playables.Add(playable);
            return playable;
        }

        internal void Advance(float deltaTime)
        {
            if (m_Clip != null) m_Clip.m_Time += deltaTime * m_Clip.m_Speed;
        }

        internal void Sample(Transform root)
        {
            if (IsValid() && m_Clip.m_Source != null) m_Clip.m_Source.Sample(root, (float)m_Clip.m_Time);
        }

        public bool IsValid() => m_Clip != null && m_Clip.m_Valid;
        public void SetTime(double value) { if (m_Clip != null) m_Clip.m_Time = value; }
        public void SetSpeed(double value) { if (m_Clip != null) m_Clip.m_Speed = value; }
        /// <summary>
        /// Ignored here; Unity applies foot IK when sampling humanoid clips.
        /// </summary>
        public void SetApplyFootIK(bool value) { }
        public void SetApplyPlayableIK(bool value) { }
        public void Destroy() { if (m_Clip != null) m_Clip.m_Valid = false; }
    }

    public struct AnimationPlayableOutput
    {
        private Output m_Output;

        private sealed class Output
        {
            internal string m_Name;
            internal Animator m_Target;
            internal AnimationClipPlayable m_Source;
        }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var output = new AnimationPlayableOutput { m_Output = new Output { m_Name = name, m_Target = target } };
            graph.m_Graph?.m_Outputs.Add(output);
            if (target != null) target.hasBoundPlayables = true;
            return output;
        }

        // Samples the source clip onto the target animator's hierarchy.
        internal void Evaluate()
        {
            if (m_Output.m_Target != null) m_Output.m_Source.Sample(m_Output.m_Target.transform);
        }

        public void SetTarget(Animator value) { if (m_Output != null) m_Output.m_Target = value; }
        public void SetSourcePlayable(AnimationClipPlayable value) { if (m_Output != null) m_Output.m_Source = value; }
    }
}
