/*
 * Serializable per-bot recording state: brain and decision fields, movement and look vectors,
 * health entries and animator snapshots. Also holds a lease that forces animators to keep
 * animating and later puts their culling modes back.
 */
using System;
using System.Collections.Generic;
using Comfort.Common;
using EFT;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    [Serializable] public sealed class DemoBotState
    {
        public string Brain,BrainState,EnemyId;
        /// <summary>
        /// Decision starts at -1, so an unset decision differs from the int default of 0.
        /// </summary>
        public int OwnerState,StandByState,MovementState,Decision=-1;
        public DemoVector3 InputDirection,LookDirection,HeadRotation,EnemyPosition;
        public bool HasEnemy,Aiming,Sprinting,Prone,Complete;
        public List<DemoBotHealth> Health=new List<DemoBotHealth>(7);
        public List<DemoBotAnimator> Animators=new List<DemoBotAnimator>(3);
    }
    [Serializable] public sealed class DemoBotAnimator
    {
        public string Channel,Backend;
        public bool Enabled,Complete;
        public float Speed;
        public List<DemoBotAnimationLayer> Layers=new List<DemoBotAnimationLayer>();
        public List<DemoAnimatorParameterState> Parameters=new List<DemoAnimatorParameterState>();
    }

    /// <summary>Forces animators to always animate and later restores their culling modes.</summary>
    internal sealed class BotRecordingAnimatorLease
    {
        readonly System.Collections.Generic.Dictionary<IAnimator,UnityEngine.AnimatorCullingMode>
            _modes=new System.Collections.Generic.Dictionary<
                IAnimator,UnityEngine.AnimatorCullingMode>();
        internal void KeepAnimating(IAnimator animator)
        {
            if(animator==null)return;
            // Only the first mode seen for each animator is stored, so repeated calls still
            // restore the original mode rather than AlwaysAnimate.
            if(!_modes.ContainsKey(animator))_modes.Add(animator,animator.cullingMode);
            animator.cullingMode=UnityEngine.AnimatorCullingMode.AlwaysAnimate;
        }
        internal int Restore()
        {
            int failed=0;
            foreach(var item in _modes)
            {
                // Animators destroyed in the meantime are skipped silently; only other exceptions
                // count as failures.
                try{item.Key.cullingMode=item.Value;}
                catch(UnityEngine.MissingReferenceException){}
                catch(NullReferenceException){}
                catch(Exception){failed++;}
            }
            // Clearing makes a second Restore a no-op that returns 0.
            _modes.Clear();return failed;
        }
    }
}
