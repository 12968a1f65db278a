/*
 * Keeps every registered canvas scaler on the theme's interface scale. Register adds a scaler and
 * applies the setting at once, Refresh reapplies it to all of them, and both drop destroyed
 * scalers first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO {
    internal static class SPTVFXUIScale {
        private static readonly List<CanvasScaler> Canvases = new List<CanvasScaler>();
        internal static float Percent => SPTVFXUITheme.ScalePercent;
        /// <summary>
        /// Rounds to a whole percent, clamped to 75..150; NaN or infinity gives 100.
        /// </summary>
        internal static float Normalize(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 100 : Mathf.Clamp(Mathf.Round(value), 75, 150);
        /// <summary>
        /// A larger percent shrinks the reference resolution, so the UI grows: 125% gives 1536 x
        /// 864.
        /// </summary>
        internal static Vector2 Reference(float percent) => new Vector2(1920, 1080) / (Normalize(percent) / 100);
        internal static void Register(CanvasScaler scaler) {
            Canvases.RemoveAll(c => c == null);
            if (!Canvases.Contains(scaler)) Canvases.Add(scaler);
            Apply(scaler);
        }
        internal static void Refresh() { Canvases.RemoveAll(c => c == null); foreach (CanvasScaler c in Canvases) Apply(c); }
        private static void Apply(CanvasScaler scaler) {
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            scaler.referenceResolution = Reference(Percent);
        }
    }
}
