using HarmonyLib;

namespace QUADENIA.MELVERIO
{
    internal static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch this Harmony instance applied (its own id only), leaving other
        /// patchers' hooks on the same methods in place.
        /// </summary>
        internal static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
