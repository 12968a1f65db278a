/*
 * Sets each helmet shield's hinge to its raised or lowered rotation after disabling its filter
 * component; a null array, null shield or missing hinge is skipped.
 */
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class ActorHelmetVisuals
    {
        internal static void Apply(EFT.Visual.HelmetDress[] shields, bool raised)
        {
            if (shields==null) return;
            foreach (var shield in shields)
            {
                if (shield==null||shield.HingeTransform==null) continue;
                if (shield.Filter!=null) shield.Filter.enabled=false;
                shield.HingeTransform.localRotation=raised?shield.OffRotation:shield.OnRotation;
            }
        }
    }
}
