/*
 * Adjusts a part's glass opacity. Two named parts of one specific model get fixed values of 0.14
 * and 0.28. Window-glass parts authored below 1 are capped at 0.12, and every other part keeps its
 * authored value.
 */
using System;

namespace QUADENIA.MELVERIO {
    internal static class VehicleGlassData {
        internal static float Opacity(string model, string part, float authored) {
            if (model == "bmw-m5-f90" && part.EndsWith("::EXt_GLASS", StringComparison.Ordinal)) return 0.14f;
            if (model == "bmw-m5-f90" && part.EndsWith("::redg", StringComparison.Ordinal)) return 0.28f;
            return authored < 1f &&
                   (part == "windowglass" || part.EndsWith("::Window_glass", StringComparison.Ordinal))
                ? Math.Min(authored, 0.12f) : authored;
        }
    }
}
