// Stands in for the culling library's game integration (Koenigz.PerfectCulling.EFT): cross-scene content holders, baked LOD
// content, the screen-distance switcher (detail or baked LOD by screen size) and the occlusion switcher volume.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Koenigz.PerfectCulling.EFT
{
    public class PerfectCullingCrossSceneContent : MonoBehaviour
    {
        public PerfectCullingBakeGroup[] BakeGroups = new PerfectCullingBakeGroup[0];
    }

    public class BakedLodContent : PerfectCullingCrossSceneContent
    {
    }

    /// <summary>Shows an object's baked LOD instead of its detail once it is small on screen.</summary>
    public class ScreenDistanceSwitcher : MonoBehaviour
    {
        public bool _enableSwitch = true;
        public LODGroup _controlLodGroup;
        public MeshRenderer[] _bakedLodRenderers = new MeshRenderer[0];
        public Vector3 CenterPoint;
        public float Size = 10f;
        public float RelativeScreenSwitchHeight = 0.1f;

        /// <summary>True while the baked LOD is shown.</summary>
        public bool IsVisible { get; private set; }

        /// <summary>What the screen-size rule asks for from the main camera: true when the baked LOD should show.</summary>
        public bool IsAutocullVisible { get; private set; }

        public MeshRenderer[] GetBakedLodRenderers() => _bakedLodRenderers;

        private void Update()
        {
            Camera camera = Camera.main;
            if (!_enableSwitch || camera == null) return;
            IsAutocullVisible = camera.transform.position.IsVisibleByCamera(CenterPoint, camera.fieldOfView, Size,
                RelativeScreenSwitchHeight, QualitySettings.lodBias);
            if (IsVisible != IsAutocullVisible) Show(IsAutocullVisible);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(bool showBaked)
        {
            IsVisible = showBaked;
            foreach (MeshRenderer renderer in _bakedLodRenderers)
                if (renderer != null) renderer.enabled = showBaked;
            if (_controlLodGroup != null) _controlLodGroup.enabled = !showBaked;
        }
    }

    public static class ScreenDistanceExtensions
    {
        /// <summary>
        /// The screen-size rule: an object of the given size at the given centre covers size * lodBias / (2 d tan(fov/2)) of the
        /// screen height from the camera position; below the switch height it is far enough for its baked LOD.
        /// </summary>
        public static bool IsVisibleByCamera(this Vector3 cameraPosition, Vector3 center, float fieldOfView, float size,
            float relativeScreenSwitchHeight, float lodBias)
        {
            float distance = Vector3.Distance(cameraPosition, center);
            if (distance <= 0f) return false;
            float relativeHeight = size * lodBias / (2f * distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad));
            return relativeHeight < relativeScreenSwitchHeight;
        }
    }

    /// <summary>A culling volume driven by baked occlusion.</summary>
    public class OcclusionCullingSwitcher : DisablerCullingObjectBase
    {
    }
}
