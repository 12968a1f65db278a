// Stands in for the Unity engine's LOD, LODGroup, LODFadeMode, ReflectionProbe (with UnityEngine.Rendering.ReflectionProbeMode)
// and the engine's exceptions (UnityException, MissingReferenceException): LOD groups keep their levels and the forced level;
// probes keep their settings; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }

        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] m_Lods = Array.Empty<LOD>();
        private int m_Forced = -1;

        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public bool enabled { get; set; } = true;
        internal int ForcedLevel => m_Forced;

        public LOD[] GetLODs() => (LOD[])m_Lods.Clone();
        public void SetLODs(LOD[] lods) => m_Lods = (LOD[])(lods ?? Array.Empty<LOD>()).Clone();
        public void ForceLOD(int index) => m_Forced = index;

        // The group's size: the largest extent of the bounds of all its renderers, in local space.
        public void RecalculateBounds()
        {
            Bounds? all = null;
            foreach (LOD lod in m_Lods)
                foreach (Renderer r in lod.renderers ?? Array.Empty<Renderer>())
                {
                    if (r == null) continue;
                    Bounds b = r.bounds;
                    if (all is Bounds a) { a.Encapsulate(b); all = a; } else all = b;
                }
            if (!(all is Bounds found)) return;
            localReferencePoint = transform.InverseTransformPoint(found.center);
            Vector3 s = found.size;
            size = Math.Max(s.x, Math.Max(s.y, s.z));
        }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public Rendering.ReflectionProbeMode mode { get; set; } = Rendering.ReflectionProbeMode.Baked;
        public Texture customBakedTexture { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; }
        public float blendDistance { get; set; } = 1f;
        public int importance { get; set; } = 1;
        public float intensity { get; set; } = 1f;
        public bool boxProjection { get; set; }
        public int resolution { get; set; } = 128;
    }

    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }

    /// <summary>
    /// Both exceptions here derive straight from Exception, whereas Unity's UnityException and
    /// MissingReferenceException derive from SystemException, so a catch (SystemException) lets
    /// them through in this stub.
    /// </summary>
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
}
