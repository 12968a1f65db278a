// Stands in for smaller parts of the Unity engine the plug-in names: DefaultExecutionOrder, Terrain and TerrainData,
// UnityEngine.Scripting (Preserve, GarbageCollector), and the namespaces
// UnityEngine.AI, UnityEngine.Networking, UnityEngine.Serialization, Unity.Profiling and UnityStandardAssets.ImageEffects,
// which the plug-in imports without calling into.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    // A heightfield: heights 0..1 on a square grid, scaled by size.y.
    public sealed class TerrainData : Object
    {
        private float[,] m_Heights = new float[33, 33];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int heightmapResolution
        {
            get => m_Heights.GetLength(0);
            set => m_Heights = new float[Math.Max(2, value), Math.Max(2, value)];
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = m_Heights[yBase + y, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    m_Heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
        }
    }

    public sealed class Terrain : Behaviour
    {
        private static readonly List<Terrain> s_Active = new List<Terrain>();

        public TerrainData terrainData { get; set; }
        public bool drawHeightmap { get; set; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;
        public static Terrain[] activeTerrains => s_Active.FindAll(t => t).ToArray();

        internal override void OnEnabled() => s_Active.Add(this);
        internal override void OnDisabled() => s_Active.Remove(this);
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute { }

    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled, Manual }
        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}

// The plug-in imports these namespaces without calling into them; a namespace exists for the compiler only through a type in it.
namespace UnityEngine.AI { internal static class NamespaceMarker { } }
namespace UnityEngine.Networking { internal static class NamespaceMarker { } }
namespace UnityEngine.Serialization { internal static class NamespaceMarker { } }
namespace Unity.Profiling { internal static class NamespaceMarker { } }
namespace UnityStandardAssets.ImageEffects { internal static class NamespaceMarker { } }
