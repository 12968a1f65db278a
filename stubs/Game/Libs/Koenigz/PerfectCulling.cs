// Stands in for the baked occlusion-culling library the game ships (Koenigz.PerfectCulling): bake groups of renderers that
// the culling camera toggles by what its observe position sees (within reach, not behind the scene's static geometry as it
// stood at the bake), cross-scene groups and their runtime volumes.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Koenigz.PerfectCulling.EFT;
using UnityEngine;

namespace Koenigz.PerfectCulling
{
    /// <summary>A set of renderers switched on and off together.</summary>
    public class PerfectCullingBakeGroup
    {
        public enum GroupType
        {
            Other,
            Tree,
            Grass,
            UiControl,
        }

        public struct RuntimeRendererData
        {
            public Renderer Renderer;
        }

        public GroupType groupType;
        public Renderer[] renderers = new Renderer[0];
        public Renderer[] runtimeProxies = new Renderer[0];
        public ScreenDistanceSwitcher screenDistanceSwitcher;
        public RuntimeRendererData[] RuntimeGroupData = new RuntimeRendererData[0];
        public int runtimeGroupDataSize;

        public bool IsEnabled { get; private set; } = true;

        /// <summary>Fills the runtime data from the authored renderers.</summary>
        public void PrepareRuntime()
        {
            RuntimeGroupData = new RuntimeRendererData[renderers.Length];
            for (int i = 0; i < renderers.Length; i++) RuntimeGroupData[i].Renderer = renderers[i];
            runtimeGroupDataSize = RuntimeGroupData.Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Toggle(bool isEnabled)
        {
            IsEnabled = isEnabled;
            for (int i = 0; i < runtimeGroupDataSize && i < RuntimeGroupData.Length; i++)
                if (RuntimeGroupData[i].Renderer != null) RuntimeGroupData[i].Renderer.enabled = isEnabled;
        }
    }

    /// <summary>
    /// The camera's culling: each frame a bake group is shown when one of its renderers lies within the far clip distance of
    /// the observe position and is seen from it past the baked occluders; the rest are hidden.
    /// </summary>
    public class PerfectCullingCamera : MonoBehaviour
    {
        private bool _observeSet;
        private Vector3 _observePosition;

        /// <summary>Where visibility is sampled from; the camera's own position unless set this frame.</summary>
        public Vector3 ObservePosition
        {
            get => _observeSet ? _observePosition : transform.position;
            set { _observePosition = value; _observeSet = true; }
        }

        private void LateUpdate()
        {
            Camera camera = GetComponent<Camera>();
            float reach = camera != null ? camera.farClipPlane : 1000f;
            Vector3 observe = ObservePosition;
            foreach (PerfectCullingCrossSceneGroup set in PerfectCullingCrossSceneGroup.AllCrossGroups)
            {
                if (set == null || set.disableOnRuntime || set.bakeGroups == null) continue;
                foreach (PerfectCullingBakeGroup group in set.bakeGroups)
                {
                    if (group == null) continue;
                    bool visible = false;
                    foreach (Renderer renderer in group.renderers)
                        if (renderer != null && renderer.bounds.SqrDistance(observe) <= reach * reach && set.Sees(observe, renderer.bounds))
                        {
                            visible = true;
                            break;
                        }
                    if (visible != group.IsEnabled) group.Toggle(visible);
                }
            }
            _observeSet = false;
        }
    }

    /// <summary>The bake groups of one scene; every enabled set is listed in AllCrossGroups.</summary>
    public class PerfectCullingCrossSceneGroup : MonoBehaviour
    {
        public static List<PerfectCullingCrossSceneGroup> AllCrossGroups { get; } = new List<PerfectCullingCrossSceneGroup>();

        public PerfectCullingBakeGroup[] bakeGroups = new PerfectCullingBakeGroup[0];
        public bool disableOnRuntime;
        public bool lightsOnly;

        // The bake's occluders: the bounds of the scene's static mesh renderers when the set first came up; removing one
        // later leaves the baked visibility as it was.
        private Bounds[] _occluders;

        private void OnEnable()
        {
            if (_occluders == null)
                _occluders = gameObject.scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<MeshRenderer>(true))
                    .Where(renderer => renderer.gameObject.isStatic).Select(renderer => renderer.bounds).ToArray();
            foreach (PerfectCullingBakeGroup group in bakeGroups)
                if (group != null && group.RuntimeGroupData.Length == 0) group.PrepareRuntime();
            if (!AllCrossGroups.Contains(this)) AllCrossGroups.Add(this);
        }

        private void OnDisable()
        {
            AllCrossGroups.Remove(this);
        }

        /// <summary>
        /// Whether the box is seen from the position: its centre or a corner (drawn a little in) with no baked occluder in
        /// between; an occluder around the position or the point hides nothing of it.
        /// </summary>
        internal bool Sees(Vector3 position, Bounds target)
        {
            for (int i = 0; i < 9; i++)
            {
                Vector3 point = i == 8 ? target.center : target.center + Vector3.Scale(target.extents * 0.9f,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 path = point - position;
                bool hidden = false;
                foreach (Bounds occluder in _occluders ?? new Bounds[0])
                    if (!occluder.Contains(position) && !occluder.Contains(point)
                        && occluder.IntersectRay(new Ray(position, path), out float distance) && distance < path.magnitude)
                    {
                        hidden = true;
                        break;
                    }
                if (!hidden) return true;
            }
            return false;
        }
    }

    /// <summary>A volume with baked visibility; enabled volumes list their world bounds in AllRuntimeCrossGroupVolumes.</summary>
    public class PerfectCullingCrossSceneVolume : MonoBehaviour
    {
        public class RuntimeCrossGroupVolume
        {
            public Bounds runtimeBounds;
        }

        public static List<RuntimeCrossGroupVolume> AllRuntimeCrossGroupVolumes { get; } = new List<RuntimeCrossGroupVolume>();

        public Vector3 volumeSize = new Vector3(100f, 50f, 100f);
        private RuntimeCrossGroupVolume _runtime;

        private void OnEnable()
        {
            _runtime = new RuntimeCrossGroupVolume { runtimeBounds = new Bounds(transform.position, volumeSize) };
            AllRuntimeCrossGroupVolumes.Add(_runtime);
        }

        private void OnDisable()
        {
            AllRuntimeCrossGroupVolumes.Remove(_runtime);
        }
    }
}
