// Stands in for the Unity engine's particle system (ParticleSystem with its modules, MinMaxCurve, MinMaxGradient, Burst,
// EmitParams, ParticleSystemRenderer and the particle enums): the settings are kept; emitted particles are counted and age
// when the system is simulated; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Mesh mesh { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// Does nothing in this stub, which keeps no trail points; in Unity it removes every point
        /// of the trail.
        /// </summary>
        public void Clear() { }
    }

    [RequireComponent(typeof(Transform))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; constantMax = multiplier; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public float Evaluate(float time, float lerpFactor = 1f)
                => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(time) * curveMultiplier : Mathf.Lerp(constantMin, constantMax, lerpFactor);
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; colorMin = colorMax = Color.white; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float time, short count) : this() { this.time = time; this.count = count; }
            public Burst(float time, float count) : this() { this.time = time; this.count = count; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        // The modules are views of settings held by the system, as in the engine.
        internal sealed class Settings
        {
            internal bool playOnAwake = true, loop = true, useUnscaledTime;
            internal float duration = 5f, simulationSpeed = 1f;
            internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            internal MinMaxGradient startColor = Color.white;
            internal int maxParticles = 1000;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            internal ParticleSystemCullingMode cullingMode;
            internal ParticleSystemStopAction stopAction;
            internal bool shapeEnabled = true, emissionEnabled = true, colorEnabled, sizeEnabled, rotationEnabled;
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float shapeRadius = 1f;
            internal MinMaxCurve rateOverTime = 10f, size = 1f, rotationZ = 0f;
            internal Burst[] bursts = Array.Empty<Burst>();
            internal MinMaxGradient color = Color.white;
        }

        internal readonly Settings m_Settings = new Settings();
        private readonly List<float> m_Ages = new List<float>();
        private readonly List<float> m_Lifetimes = new List<float>();
        private bool m_Playing;
        private bool m_Paused;

        public struct MainModule
        {
            internal Settings s;
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool useUnscaledTime { get => s.useUnscaledTime; set => s.useUnscaledTime = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
        }

        public struct ShapeModule
        {
            internal Settings s;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
        }

        public struct EmissionModule
        {
            internal Settings s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])bursts.Clone();
        }

        public struct ColorOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public MainModule main => new MainModule { s = m_Settings };
        public ShapeModule shape => new ShapeModule { s = m_Settings };
        public EmissionModule emission => new EmissionModule { s = m_Settings };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = m_Settings };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = m_Settings };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = m_Settings };

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        public float time { get; set; }
        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;

        internal override void OnAwake()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (m_Settings.playOnAwake) m_Playing = true;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            m_Playing = true;
            m_Paused = false;
            if (withChildren) ForChildren(p => p.Play(false));
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren)
        {
            m_Paused = true;
            if (withChildren) ForChildren(p => p.Pause(false));
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Playing = false;
            m_Paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ClearOwn();
            if (withChildren) ForChildren(p => p.Stop(false, stopBehavior));
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            ClearOwn();
            if (withChildren) ForChildren(p => p.ClearOwn());
        }

        private void ClearOwn()
        {
            m_Ages.Clear();
            m_Lifetimes.Clear();
        }

        private void ForChildren(Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
                if (!ReferenceEquals(p, this)) action(p);
        }

        /// <summary>
        /// Each particle gets the midpoint (lerp factor 0.5) of startLifetime and nothing else, so
        /// there is no position, speed, size or color; Unity picks these start values from the main
        /// module for each particle it emits.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Ages.Count < m_Settings.maxParticles; i++)
            {
                m_Ages.Add(0f);
                m_Lifetimes.Add(m_Settings.startLifetime.Evaluate(0f, 0.5f));
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && m_Ages.Count < m_Settings.maxParticles; i++)
            {
                m_Ages.Add(0f);
                m_Lifetimes.Add(emitParams.startLifetime > 0f ? emitParams.startLifetime : m_Settings.startLifetime.Evaluate(0f, 0.5f));
            }
        }

        // Ages the particles by t seconds (scaled by the simulation speed) and drops those past their lifetime.
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        /// <summary>
        /// Only particles already emitted are aged and dropped here, and the fixedTimeStep argument
        /// is ignored; rateOverTime, bursts and looping never add particles, while Unity emits
        /// particles during the simulated time and uses fixed steps when fixedTimeStep is true.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart)
            {
                ClearOwn();
                time = 0f;
            }
            float dt = t * m_Settings.simulationSpeed;
            time += dt;
            for (int i = m_Ages.Count - 1; i >= 0; i--)
            {
                m_Ages[i] += dt;
                if (m_Ages[i] >= m_Lifetimes[i])
                {
                    m_Ages.RemoveAt(i);
                    m_Lifetimes.RemoveAt(i);
                }
            }
            m_Paused = true;
            m_Playing = true;
            if (withChildren) ForChildren(p => p.Simulate(t, false, restart, fixedTimeStep));
        }
    }
}
