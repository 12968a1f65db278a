// Stands in for the camera post-effect components the game ships (global namespace: Prism effects, supersampling and its
// upscalers, screen blood): they keep the values set on them and hand them to their materials; nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>The game's post-effect stack: each frame it copies its settings into its material.</summary>
public class PrismEffects : MonoBehaviour
{
    public bool useBloom; public bool bloomUseScreenBlend; public bool useSeparableBlur; public bool useBloomStability;
    public int bloomDownsample = 2; public int bloomBlurPasses = 4; public float bloomIntensity = 0.15f; public float bloomThreshold = 0.01f;
    public bool useLensDirt; public float dirtIntensity = 1f; public Texture2D lensDirtTexture;
    public bool useVignette; public float vignetteStart = 0.9f; public float vignetteEnd = 0.4f; public float vignetteStrength = 1f; public Color vignetteColor = Color.black;
    public bool useExposure; public float exposureMiddleGrey = 0.12f; public float exposureLowerLimit = 1f; public float exposureUpperLimit = 1f; public float exposureSpeed = 1f;
    public bool useNoise; public float noiseScale = 1f; public float noiseIntensity = 0.2f;
    public bool useChromaticAberration; public float chromaticDistanceOne = 0.29f; public float chromaticDistanceTwo = 0.6f; public float chromaticIntensity = 0.03f;
    public bool useChromaticBlur; public float chromaticBlurWidth = 1f;
    public bool useGammaCorrection; public float gammaValue = 1f;
    public bool useSharpen; public float sharpenAmount = 1f;
    public Transform dofFocusTransform; public bool useDof; public bool useNearDofBlur; public float dofNearFocusDistance = 15f;
    public float dofFocusPoint = 5f; public float dofFocusDistance = 15f; public float dofRadius = 0.6f; public float dofBokehFactor = 60f;
    public bool dofBlurSkybox = true; public bool debugDofPass; public bool dofForceEnableMedian;
    public bool useFog; public bool fogAffectSkybox; public float fogIntensity = 1f; public float fogStartPoint = 50f; public float fogDistance = 170f;
    public float fogHeight = 2f; public Color fogColor = Color.gray; public Color fogEndColor = Color.gray;
    public bool useAmbientObscurance; public float aoIntensity = 1f; public float aoMinIntensity; public float aoRadius = 1f; public float aoBias = 0.1f;
    public bool aoDownsample = true; public int aoBlurIterations = 1; public float aoLightingContribution = 1f;

    /// <summary>True until the first update has run its first-frame exposure step.</summary>
    private bool firstRun = true;
    private Material _material;

    private void LateUpdate()
    {
        UpdateShaderValues();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShaderValues()
    {
        if (_material == null) _material = new Material(Shader.Find("Hidden/PrismEffects"));
        _material.SetFloat("_BloomIntensity", useBloom ? bloomIntensity : 0f);
        _material.SetFloat("_BloomThreshold", bloomThreshold);
        _material.SetFloat("_VignetteStrength", useVignette ? vignetteStrength : 0f);
        _material.SetColor("_VignetteColor", vignetteColor);
        _material.SetFloat("_Gamma", useGammaCorrection ? gammaValue : 1f);
        _material.SetFloat("_Exposure", useExposure ? (firstRun ? exposureLowerLimit : Mathf.Clamp(exposureMiddleGrey, exposureLowerLimit, exposureUpperLimit)) : 1f);
        _material.SetFloat("_DofFocusPoint", dofFocusPoint);
        _material.SetFloat("_AoIntensity", useAmbientObscurance ? aoIntensity : 0f);
        if (useFog) SetFogShaderValues(_material);
        firstRun = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetFogShaderValues(Material material)
    {
        material.SetFloat("_FogIntensity", fogIntensity);
        material.SetFloat("_FogStart", fogStartPoint);
        material.SetFloat("_FogDistance", fogDistance);
        material.SetFloat("_FogHeight", fogHeight);
        material.SetColor("_FogColor", fogColor);
        material.SetColor("_FogEndColor", fogEndColor);
        material.SetFloat("_FogBlurSkybox", fogAffectSkybox ? 1f : 0f);
    }
}

/// <summary>Supersampling: renders at a ratio of the screen size into its own target.</summary>
public class SSAA : MonoBehaviour
{
    private float _currentRatio = 1f;
    private RenderTexture _target;

    public float GetCurrentSSRatio() => _currentRatio;

    public RenderTargetIdentifier GetRTIdentifier() =>
        _target != null ? new RenderTargetIdentifier(_target) : new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);
}

/// <summary>The upscaler that composes the supersampled image (DLSS/FSR2/FSR3 paths).</summary>
public class SSAAImpl : MonoBehaviour
{
    public bool EnableDLSS;
    public bool EnableFSR2;
    public bool EnableFSR3;
    public bool FlippedV;
    private FSR2Wrapper _fsr2Wrapper = new FSR2Wrapper();
    private FSR3Wrapper _fsr3Wrapper = new FSR3Wrapper();
}

/// <summary>Hands the supersampled source and its destination to effects after it.</summary>
public class SSAAPropagator : MonoBehaviour
{
    private RenderTexture _source;
    private RenderTexture _destination;

    public bool GetSourceDestination(ref RenderTexture source, ref RenderTexture destination)
    {
        if (_source == null) return false;
        source = _source;
        destination = _destination;
        return true;
    }
}

/// <summary>FSR2 upscaler state: a frame counter and history textures.</summary>
public class FSR2Wrapper
{
    private int frameNum;
    private RenderTexture _lock_status0, _lock_status1, _internal_upscaled_color0, _internal_upscaled_color1, _luma_history0, _luma_history1;
    private RenderTexture _dilated_motion_vectors0, _dilated_motion_vectors1, _new_locks, _img_mip, _exposure;
}

/// <summary>FSR3 upscaler state: a frame counter and history textures.</summary>
public class FSR3Wrapper
{
    private int frameNum;
    private RenderTexture _lock_status0, _lock_status1, _internal_upscaled_color0, _internal_upscaled_color1, _luma_history0, _luma_history1;
    private RenderTexture _dilated_motion_vectors0, _dilated_motion_vectors1, _new_locks, _img_mip, _exposure;
}

/// <summary>Blood splatter on the screen after a hit.</summary>
public class BloodOnScreen : MonoBehaviour
{
    public int HitCount { get; private set; }
    public Vector3 LastDirection { get; private set; }
    public bool LastBleeding { get; private set; }

    public void Hit(Vector3 direction)
    {
        HitCount++;
        LastDirection = direction;
        LastBleeding = false;
    }

    public void HitBleeding(Vector3 direction, bool arterial)
    {
        HitCount++;
        LastDirection = direction;
        LastBleeding = arterial;
    }
}

