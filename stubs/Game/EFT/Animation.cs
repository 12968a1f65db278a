// Stands in for the game's playable animator system (playable animators and their visibility culler) and the
// weapon animation slots the plug-in names.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EFT
{
    /// <summary>The game's playable animators and their visibility culling.</summary>
    public static class FastAnimatorSystem
    {
        /// <summary>A character animator driven by the game's playable graph.</summary>
        public class PlayableAnimator : MonoBehaviour
        {
            public bool IsPlaying { get; private set; } = true;

            public void Play()
            {
                IsPlaying = true;
                Animator animator = GetComponent<Animator>();
                if (animator != null)
                    animator.enabled = true;
            }

            public void Stop()
            {
                IsPlaying = false;
                Animator animator = GetComponent<Animator>();
                if (animator != null)
                    animator.enabled = false;
            }
        }

        /// <summary>Stops an animator while its character is off screen and plays it again when seen.</summary>
        public class PlayableAnimatorCuller
        {
            public PlayableAnimator _playableAnimator;
            public bool _prevIsVisible = true;
            public bool IsImportantParameterChanged;
            public Renderer[] Renderers = new Renderer[0];

            public PlayableAnimatorCuller(PlayableAnimator playableAnimator)
            {
                _playableAnimator = playableAnimator;
            }

            /// <summary>True when the animator runs this frame.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool ProcessAnimator()
            {
                bool visible = IsImportantParameterChanged;
                foreach (Renderer renderer in Renderers)
                    visible |= renderer != null && renderer.isVisible;
                if (visible && !_prevIsVisible)
                    _playableAnimator?.Play();
                else if (!visible && _prevIsVisible)
                    _playableAnimator?.Stop();
                _prevIsVisible = visible;
                IsImportantParameterChanged = false;
                return visible;
            }
        }
    }
}

namespace EFT.Animations
{
    public enum EWeaponAnimationSlot { Fire, Reload, Idle, Inspect, Misfire, Jam }
}
