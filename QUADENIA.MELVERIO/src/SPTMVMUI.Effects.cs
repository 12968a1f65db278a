using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Named continuous camera shake: amplitudes and rate, the noise seed, the motion style that
    /// sets its roughness, and the axis the rotation is meant for.
    /// </summary>
    internal sealed class CameraShakePreset
    {
        public CameraShakeMode Mode = CameraShakeMode.Natural;
        public int Seed = 1;
        public float ShakePosition;
        public float ShakeRotation;
        public float ShakeFrequency = 1.2f;
        public ShakeRotationAxis RotationAxis = ShakeRotationAxis.All;
    }

    internal enum CameraShakeMode
    {
        Natural,
        Handheld,
        Running,
        Vibration
    }

    internal enum ShakeRotationAxis
    {
        All,
        X,
        Y,
        Z
    }

    /// <summary>
    /// The director page's actions: screen effects triggered with the strength or count set on a
    /// slider, camera shake presets and the links to related pages.
    /// </summary>
    public partial class SPTMVMUI
    {
        private sealed partial class DirectorShakeControls
        {
            internal SPTMVMUI owner;
            internal DemoCameraRigState continuous;
            internal CanvasGroup shakePosition;
            internal CanvasGroup shakeRotation;
            internal CanvasGroup shakeFrequency;
        }

        /// <summary>
        /// Blood hits take no strength; the flag picks the arterial variant.
        /// </summary>
        private void TriggerFxWithSlider(Func<bool, bool> effect, CanvasGroup slider, bool variant)
        {
            SetDirectorFxStatus(effect(variant));
        }

        /// <summary>
        /// The strength or count is read from the slider at the moment of the press.
        /// </summary>
        private void TriggerFxWithSlider(Func<float, bool> effect, CanvasGroup slider, bool variant)
        {
            SetDirectorFxStatus(effect(ReadSliderValue(slider, 0f)));
        }

        /// <summary>
        /// Effects that take no amount share the visor row; the slider is not read.
        /// </summary>
        private void TriggerFxWithSlider(Func<bool> effect, CanvasGroup slider, bool variant)
        {
            SetDirectorFxStatus(effect());
        }

        /// <summary>
        /// Copies a preset into the continuous shake and switches it on. The motion style sets the
        /// roughness of the matching noise preset. The page is rebuilt so its sliders show the new
        /// values.
        /// </summary>
        private void ApplyShakePreset(string name, CameraShakePreset preset)
        {
            DemoCameraRigState continuous = SPTVFXCameraShakeController.Continuous;
            continuous.ShakeEnabled = true;
            continuous.ShakePosition = preset.ShakePosition;
            continuous.ShakeRotation = preset.ShakeRotation;
            continuous.ShakeFrequency = preset.ShakeFrequency;
            continuous.ShakeSeed = preset.Seed;
            continuous.ShakeRoughness = CameraShakeNoise.Preset(ShakeNoiseName(preset.Mode)).ShakeRoughness;
            DestroyConfigView(_directorEffectsContent);
            _directorEffectsContent = null;
            EnsureDirectorEffectsContent();
            SelectEffectsSection(EffectsSection.Director);
            _statusText.text = "camera shake: " + name.ToLowerInvariant();
        }

        /// <summary>
        /// The noise preset names each motion style corresponds to.
        /// </summary>
        private static string ShakeNoiseName(CameraShakeMode mode)
        {
            switch (mode)
            {
                case CameraShakeMode.Handheld:
                    return "Handheld";
                case CameraShakeMode.Running:
                    return "Running";
                case CameraShakeMode.Vibration:
                    return "Engine vibration";
                default:
                    return "Natural hand";
            }
        }

        /// <summary>
        /// Keyed shake is edited in the replay studio's shake inspector, which needs an open
        /// replay.
        /// </summary>
        private void ToggleKeyframeShake()
        {
            if (!SPTVFXDemoController.IsReplayWorldReady)
            {
                _statusText.text = "Open a replay to key camera shake.";
                return;
            }

            SPTVFXDemoController.OpenShakeInspector();
        }

        /// <summary>
        /// Moves to Effects / Post processing and returns its page.
        /// </summary>
        private GameObject ShowPostFxNavigation()
        {
            SelectTab(SPTVFXTab.PostProcessing);
            SelectEffectsSection(EffectsSection.Post);
            return _postProcessingContent;
        }

        /// <summary>
        /// A preset's display name: the variant alone for a one-preset family, else family and
        /// variant ("CLEAR / Breeze").
        /// </summary>
        private static string FormatWeatherPresetName(MELVERIOWeatherPreset preset)
        {
            foreach (WeatherFamily family in WeatherFamilies)
            {
                int index = Array.IndexOf(family.Presets, preset);
                if (index >= 0)
                {
                    return family.Presets.Length == 1 ? family.Variants[index] : family.Title + " / " + family.Variants[index];
                }
            }

            return preset.ToString();
        }

        /// <summary>
        /// Two different actions conflict when they share a context and their staged shortcuts
        /// are the same bound key combination.
        /// </summary>
        private static bool Conflict(PreferenceBinding binding, PreferenceBinding other)
        {
            return !ReferenceEquals(binding, other)
                && binding.Context == other.Context
                && binding.Draft.MainKey != KeyCode.None
                && binding.Draft.Equals(other.Draft);
        }
    }
}
