// Stands in for the game's camera control: the camera manager that owns the main camera and moves it (with the effect
// and culling components the game's raid camera carries), the optic (scope) camera manager with its reticle and pivot
// updater, optic sights, and the scope zoom handler.
using System.Runtime.CompilerServices;
using Koenigz.PerfectCulling;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace EFT.CameraControl
{
    /// <summary>Owns the main camera of a raid and places it.</summary>
    public class CameraManager
    {
        private static CameraManager _instance;

        public static CameraManager Instance => _instance ?? (_instance = new CameraManager());
        public static bool Exist => _instance != null;

        public UnityEngine.Camera Camera;
        public OpticCameraManager OpticCameraManager = new OpticCameraManager();

        /// <summary>Makes a manager for the camera (the host does this once the camera exists).</summary>
        public static CameraManager Create(UnityEngine.Camera camera)
        {
            _instance = new CameraManager { Camera = camera };
            return _instance;
        }

        /// <summary>
        /// Gives the main camera the components the game's raid camera has (post effects, sky scattering, screen blood,
        /// flash, visor, thermal, the baked culling of the location); ones it already has are kept with their state.
        /// </summary>
        internal void AddRaidComponents()
        {
            if (Camera == null)
                return;
            GameObject go = Camera.gameObject;
            PrismEffects prism = go.GetComponent<PrismEffects>();
            if (prism == null)
                prism = go.AddComponent<PrismEffects>();
            if (go.GetComponent<PostProcessLayer>() == null)
            {
                var resources = ScriptableObject.CreateInstance<PostProcessResources>();
                resources.shaders.motionBlur = Shader.Find("Hidden/PostProcessing/MotionBlur");
                go.AddComponent<PostProcessLayer>().Init(resources);
            }
            if (go.GetComponent<TOD_Scattering>() == null)
                go.AddComponent<TOD_Scattering>();
            if (go.GetComponent<BloodOnScreen>() == null)
                go.AddComponent<BloodOnScreen>();
            if (go.GetComponent<GrenadeFlashScreenEffect>() == null)
            {
                GrenadeFlashScreenEffect flash = go.AddComponent<GrenadeFlashScreenEffect>();
                flash.PrismEffects = prism;
                flash.FlashMaterial = new Material(Shader.Find("Hidden/GrenadeFlash"));
                flash.WhiteBlack = new Material(Shader.Find("Hidden/WhiteBlack"));
            }
            if (go.GetComponent<VisorEffect>() == null)
                go.AddComponent<VisorEffect>();
            if (go.GetComponent<ThermalVision>() == null)
                go.AddComponent<ThermalVision>();
            if (go.GetComponent<PerfectCullingCamera>() == null)
                go.AddComponent<PerfectCullingCamera>();
        }

        /// <summary>Distance from the camera to a point (infinite without a camera).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Distance(Vector3 position)
        {
            return Camera == null ? float.PositiveInfinity : Vector3.Distance(Camera.transform.position, position);
        }

        /// <summary>Moves the camera to the position and rotation.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceSetPosition(Vector3 position, Quaternion rotation)
        {
            if (Camera != null)
                Camera.transform.SetPositionAndRotation(position, rotation);
        }
    }

    /// <summary>The reticle drawn inside a scope.</summary>
    public class ScopeReticle
    {
        public Mesh Mesh;
        public Material Material;
        public SkinnedMeshRenderer Renderer;
    }

    /// <summary>Keeps the optic camera at the pivot of the sight in use.</summary>
    public class OpticCameraUpdater
    {
        public Transform Pivot { get; private set; }

        public void SetPivot(Transform pivot)
        {
            Pivot = pivot;
        }
    }

    /// <summary>The camera that renders through a scope, and the sight it serves.</summary>
    public class OpticCameraManager
    {
        public UnityEngine.Camera Camera;
        public OpticSight CurrentOpticSight { get; private set; }
        public ScopeReticle OpticRetrice = new ScopeReticle();
        public OpticCameraUpdater Updater = new OpticCameraUpdater();

        public void OnOpticSightEnabled(OpticSight sight)
        {
            CurrentOpticSight = sight;
            if (sight?.ScopeData != null)
                Updater.SetPivot(sight.ScopeData.transform);
        }

        public void OnOpticSightDisabled(OpticSight sight)
        {
            if (ReferenceEquals(CurrentOpticSight, sight))
                CurrentOpticSight = null;
        }
    }

    /// <summary>The camera settings of a sight.</summary>
    public class CameraData
    {
        public bool IsAdjustableOptic;
        public float FieldOfView = 15f;
    }

    /// <summary>The camera settings of a variable zoom sight.</summary>
    public class ScopeSmoothCameraData : CameraData
    {
        public ScopeZoomHandler ScopeZoomHandler;
        public Vector3 MinMaxFieldOfView = new Vector3(4f, 16f, 0f);
        public AnimationCurve ReticleBlendCurve;
    }

    /// <summary>Where a scope's lens sits.</summary>
    public class ScopeData : MonoBehaviour
    {
    }

    /// <summary>A weapon sight that can show its optic view.</summary>
    public class OpticSight : MonoBehaviour
    {
        public ScopeData ScopeData;
        public CameraData CameraData = new CameraData();
        public bool LensFaded { get; private set; }

        public void LensFade(bool fade)
        {
            LensFaded = fade;
        }
    }
}

/// <summary>Zooms a variable scope: smooths the field of view toward its target and turns the switcher.</summary>
public class ScopeZoomHandler : MonoBehaviour
{
    private float _filedOfView = 15f;
    private float float_2 = 15f;
    private float float_4 = 15f;
    public Transform ScopeSwitcher;
    public Transform StartPivot;
    public Transform EndPivot;
    public bool InverseRotation;
    public bool UpdateEnabled { get; private set; } = true;

    public float FieldOfView => _filedOfView;

    public void SetUpdateEnable(bool enable)
    {
        UpdateEnabled = enable;
    }

    public void SetTarget(float fieldOfView)
    {
        float_4 = fieldOfView;
        float_2 = fieldOfView;
    }

    public Quaternion Slerp(Quaternion from, Quaternion to, float t, bool forward)
    {
        return forward ? Quaternion.Slerp(from, to, t) : Quaternion.Slerp(to, from, t);
    }

    private void Update()
    {
        if (UpdateEnabled)
            _filedOfView = Mathf.Lerp(_filedOfView, float_2, Mathf.Clamp01(Time.deltaTime * 10f));
    }
}
