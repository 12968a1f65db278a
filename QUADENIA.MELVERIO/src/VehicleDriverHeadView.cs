/*
 * Hides the assigned head renderers from the camera this component sits on while keeping their
 * shadows. OnPreCull saves each renderer's shadowCastingMode and switches it to ShadowsOnly.
 * OnPostRender, OnDisable and OnDestroy put the saved modes back. _hidden ensures the modes are
 * saved only once before each restore, so the renderers' own modes are not overwritten with
 * ShadowsOnly.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO {
    internal sealed class VehicleDriverHeadView : MonoBehaviour {
        private Renderer[] _heads;
        private ShadowCastingMode[] _modes = Array.Empty<ShadowCastingMode>();
        private bool _hidden;

        internal void Configure(Renderer[] heads) {
            // Restores the previous renderers before replacing the array, since _modes holds their
            // saved values by index.
            Restore();
            _heads = heads;
            // The saved-mode buffer only grows, so a smaller later array reuses its leading slots.
            if (heads != null && _modes.Length < heads.Length)
                _modes = new ShadowCastingMode[heads.Length];
        }

        private void OnPreCull() {
            if (_heads == null || _hidden) return;
            for (var i = 0; i < _heads.Length; i++) {
                if (_heads[i] == null) continue;
                _modes[i] = _heads[i].shadowCastingMode;
                _heads[i].shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
            _hidden = true;
        }

        private void OnPostRender() {
            Restore();
        }

        private void OnDisable() {
            Restore();
        }

        private void OnDestroy() {
            Restore();
        }

        private void Restore() {
            if (!_hidden) return;
            for (var i = 0; i < _heads.Length; i++)
                if (_heads[i] != null) _heads[i].shadowCastingMode = _modes[i];
            _hidden = false;
        }
    }
}
