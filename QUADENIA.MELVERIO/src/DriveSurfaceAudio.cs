/*
 * Decides whether tire squeal may play on a collider. It looks up the collider's BaseBallistic
 * surface and accepts only asphalt, concrete and metal. Lookups are cached per collider, with
 * misses stored as null, and the cache is emptied once it holds 512 entries. If GetSurfaceSound
 * throws, the collider is cached as null and a warning is logged, so that collider stays silent
 * until the cache is cleared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    internal sealed class DriveSurfaceAudio {
        private readonly Dictionary<Collider, BaseBallistic> _surfaces = new Dictionary<Collider, BaseBallistic>();
        internal void Clear() { _surfaces.Clear(); }
        internal static bool Paved(BaseBallistic.ESurfaceSound sound) { return sound == BaseBallistic.ESurfaceSound.ASPHALT || sound == BaseBallistic.ESurfaceSound.CONCRETE || sound == BaseBallistic.ESurfaceSound.METAL; }
        internal bool AllowsSqueal(Collider collider, Vector3 point) {
            if (collider == null) return false;
            if (!_surfaces.TryGetValue(collider, out BaseBallistic surface)) {
                if (_surfaces.Count >= 512) _surfaces.Clear();
                surface = collider.GetComponent<BaseBallistic>() ?? collider.GetComponentInParent<BaseBallistic>();
                _surfaces[collider] = surface;
            }
            if (surface == null) return false;
            try { return Paved(surface.GetSurfaceSound(point)); }
            catch (System.Exception error) { _surfaces[collider] = null; MELVERIOPlugin.Logger?.LogWarning("SPTVFX tire surface unavailable; using silent tire audio: " + error.Message); return false; }
        }
    }
}
