/*
 * Records and reapplies the settings of one light inside a spawned object. Capture stores the
 * child's sibling-index path, the light backend, which same-typed component it is, and its type,
 * intensity, range, angle, color and enabled flag. Apply walks the path back down and writes the
 * values through SceneLight. Validate rejects oversized or malformed lists before use, and Copy
 * gives a separate list of separate records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EFT;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>Per-child light settings. Child addresses are sibling indices relative to the
    /// spawned prefab.</summary>
    [Serializable]
    internal sealed class ObjectLightOverride
    {
        public string Path, Backend;
        public int Component;
        public string Type;
        public float Intensity, Range, Angle, R, G, B;
        public bool Enabled;
        /// <summary>
        /// A null list is accepted. Each entry needs a path of at most 2048 characters, a component
        /// index from 0 to 64, a backend and type pair that ValidType accepts, and finite numbers;
        /// a single bad entry rejects the whole list.
        /// </summary>
        internal static void Validate(List<ObjectLightOverride> values)
        {
            if (values == null)
            {
                return;
            }
            if (values.Count > 256)
            {
                throw new InvalidDataException("Too many embedded light overrides.");
            }
            foreach (var value in values)
            {
                if (value == null || value.Path?.Length > 2048 || value.Component < 0 || value.Component > 64 || !ValidType(value) || new[] { value.Intensity, value.Range, value.Angle, value.R, value.G, value.B }.Any(v => float.IsNaN(v) || float.IsInfinity(v)))
                {
                    throw new InvalidDataException("Invalid embedded light settings.");
                }
            }
        }
        private static bool ValidType(ObjectLightOverride value)
        {
            // Unity lights need a LightType name, and IsDefined rejects numeric strings such as
            // "99" that TryParse would accept; the other backends allow only their fixed type
            // names.
            return (string.IsNullOrEmpty(value.Backend) || value.Backend == "Unity") && Enum.TryParse<LightType>(value.Type, out var type) && Enum.IsDefined(typeof(LightType), type)
                || value.Backend == "Area" && value.Type == "Area"
                || value.Backend == "Tube" && value.Type == "Tube"
                || value.Backend == "Advanced" && (value.Type == "Advanced Point" || value.Type == "Advanced Directional");
        }
        /// <summary>
        /// Collects sibling indices upward and reverses them, so root, then its third child, then
        /// that child's first child gives "2/0", and root itself gives an empty string. If child is
        /// not under root, the walk stops at the top of its hierarchy.
        /// </summary>
        internal static string Address(Transform root, Transform child)
        {
            var parts = new List<int>();
            for (; child != root && child != null; child = child.parent)
            {
                parts.Add(child.GetSiblingIndex());
            }
            parts.Reverse();
            return string.Join("/", parts.Select(p => p.ToString()).ToArray());
        }
        internal static ObjectLightOverride Capture(Transform root, Light light)
        {
            return Capture(root, new SceneLight(light));
        }
        /// <summary>
        /// Component is the light's position among components of its exact type on the same object,
        /// so two lights on one child stay distinct.
        /// </summary>
        internal static ObjectLightOverride Capture(Transform root, SceneLight light)
        {
            return new ObjectLightOverride
            {
                Path = Address(root, light.transform), Backend = light.Backend,
                Component = Array.IndexOf(light.Source.GetComponents(light.Source.GetType()), light.Source),
                Type = light.Type, Intensity = light.Intensity,
                Range = light.Range, Angle = light.Angle, R = light.Color.r, G = light.Color.g, B = light.Color.b,
                Enabled = light.Enabled
            };
        }
        /// <summary>
        /// A path segment that is not a valid child index, or a component index out of range, makes
        /// Apply do nothing. Unless restore is set, values are clamped: a NaN range becomes 0.01
        /// and an angle of 200 becomes 179. With restore set, the stored values are written
        /// unchanged.
        /// </summary>
        internal void Apply(Transform root, bool restore = false)
        {
            var child = root;
            foreach (var part in (Path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(part, out var index) || index < 0 || index >= child.childCount)
                {
                    return;
                }
                child = child.GetChild(index);
            }
            // The backend picks which component type is searched, matching the type Capture
            // counted against.
            var lightType = Backend == "Area" ? typeof(AreaLight) : Backend == "Tube" ? typeof(TubeLight) : Backend == "Advanced" ? typeof(AdvancedLight) : typeof(Light);
            var components = child.GetComponents(lightType);
            if (Component < 0 || Component >= components.Length)
            {
                return;
            }
            SceneLight.Wrap(components[Component]).Apply(
                Type, restore ? Intensity : Finite(Intensity, 0f, 100000f), restore ? Range : Finite(Range, 0.01f, 5000f),
                restore ? Angle : Finite(Angle, 0f, 179f), restore ? new Color(R, G, B) : new Color(Finite(R, 0f, 1000f), Finite(G, 0f, 1000f), Finite(B, 0f, 1000f)), Enabled);
        }
        private static float Finite(float value, float min, float max) { return float.IsNaN(value) || float.IsInfinity(value) ? min : Mathf.Clamp(value, min, max); }
        /// <summary>
        /// Copies field by field so edits to the result do not change the source; null stays null.
        /// </summary>
        internal static List<ObjectLightOverride> Copy(List<ObjectLightOverride> value)
        {
            return value?.Select(v => new ObjectLightOverride
            {
                Path = v.Path, Backend = v.Backend, Component = v.Component, Type = v.Type, Intensity = v.Intensity, Range = v.Range, Angle = v.Angle,
                R = v.R, G = v.G, B = v.B, Enabled = v.Enabled
            }).ToList();
        }
    }
}
