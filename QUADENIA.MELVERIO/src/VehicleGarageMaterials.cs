/*
 * Sorts vehicle material labels for the garage UI by lowercase substring keywords. Category picks
 * the tab, Group picks the section within it, Groups gives each tab's section order, and Priority
 * ranks labels. The wheel helpers treat keys that differ only by corner code as the same material.
 * The file also defines a hover scale effect for tiles and a dropdown whose list draws above other
 * canvases.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO {
    internal static class VehicleGarageMaterials {
        /// <summary>
        /// Checks run in order and the first match wins: the lamp flag, then interior words, then
        /// wheel words, then light words, with Paint as the fallback. "Steering wheel leather"
        /// therefore lands in Interior, and an empty or null label lands in Paint.
        /// </summary>
        internal static VehicleGarageCategory Category(string label, bool lamp) {
            var n = (label ?? "").ToLowerInvariant();
            if (lamp) return VehicleGarageCategory.Lights;
            if (Has(n, "interior", "dashboard", "console", "cabin", "seat", "steering wheel", "footwell",
                    "headliner", "doors /", "driver door"))
                return VehicleGarageCategory.Interior;
            if (Has(n, "wheel", "tire", "brake caliper", "brake disc")) return VehicleGarageCategory.Wheels;
            if (Has(n, "headlight", "taillight", "tail light", "indicator", "reverse light", "marker light",
                    "brake lens", "halo"))
                return VehicleGarageCategory.Lights;
            return VehicleGarageCategory.Paint;
        }

        /// <summary>
        /// The first keyword list that matches decides, so a Paint label "bumper mirror cap" goes
        /// to "Body". Every category other than Paint, Wheels and Lights uses the interior lists.
        /// </summary>
        internal static string Group(VehicleGarageCategory category, string label) {
            var n = (label ?? "").ToLowerInvariant();
            switch (category) {
                case VehicleGarageCategory.Paint:
                    if (Has(n, "body paint", "hood", "bumper", "body kit", "tailgate", "trunk")) return "Body";
                    if (Has(n, "roof", "mirror")) return "Roof + mirrors";
                    if (Has(n, "glass", "window")) return "Glass + seals";
                    return "Details";
                case VehicleGarageCategory.Wheels:
                    if (Has(n, "tire")) return "Tires";
                    if (Has(n, "brake", "caliper")) return "Brakes";
                    if (Has(n, "rim", "spoke")) return "Rims";
                    return "Details";
                case VehicleGarageCategory.Lights:
                    if (Has(n, "halo", "ring")) return "Halos";
                    if (Has(n, "tail", "rear", "brake", "reverse")) return "Rear lights";
                    if (Has(n, "headlight", "projector", "spotlight")) return "Headlights";
                    return "Other lights";
                default:
                    if (Has(n, "seat", "upholstery", "belt", "buckle")) return "Seats";
                    if (Has(n, "steering")) return "Steering";
                    if (Has(n, "dash", "console", "gauge", "instrument")) return "Dash + console";
                    return "Trim";
            }
        }

        /// <summary>
        /// Display order of the sections, which differs from the matching order in Group; each name
        /// Group can return for a category appears in that category's array.
        /// </summary>
        internal static string[] Groups(VehicleGarageCategory category) {
            return category == VehicleGarageCategory.Paint
                ? new[] { "Body", "Roof + mirrors", "Glass + seals", "Details" }
                : category == VehicleGarageCategory.Wheels ? new[] { "Rims", "Tires", "Brakes", "Details" }
                : category == VehicleGarageCategory.Lights ? new[] { "Headlights", "Halos", "Rear lights", "Other lights" }
                : new[] { "Seats", "Dash + console", "Steering", "Trim" };
        }

        /// <summary>
        /// Both keys need the "Imported wheel-" prefix, a lowercase fl/fr/rl/rr code and at least
        /// one more character, and their signatures must match exactly.
        /// </summary>
        internal static bool SameWheelMaterial(string a, string b) {
            const string p = "Imported wheel-";
            return a != null && b != null && a.StartsWith(p, StringComparison.Ordinal)
                && b.StartsWith(p, StringComparison.Ordinal) && a.Length > p.Length + 2
                && b.Length > p.Length + 2 && ValidWheel(a.Substring(p.Length, 2))
                && ValidWheel(b.Substring(p.Length, 2))
                && string.Equals(WheelSignature(a), WheelSignature(b), StringComparison.Ordinal);
        }

        /// <summary>
        /// Drops the prefix and corner code, then replaces an uppercase corner suffix that comes
        /// just before "::". For example, "Imported wheel-fl_Rim_FL::Chrome" becomes
        /// "_Rim_WHEEL::Chrome". A key that does not fit the format is returned unchanged.
        /// </summary>
        internal static string WheelSignature(string key) {
            const string p = "Imported wheel-";
            if (key == null || !key.StartsWith(p, StringComparison.Ordinal) || key.Length < p.Length + 3 ||
                !ValidWheel(key.Substring(p.Length, 2))) return key;
            return Regex.Replace(key.Substring(p.Length + 2), "_(FL|FR|RL|RR)(?=::)", "_WHEEL");
        }

        /// <summary>
        /// Returns 0 for main-surface labels, checked first, so "small main panels" gives 0; 3 for
        /// belts, buckles, inner rims or "small"; and 1 otherwise.
        /// </summary>
        internal static int Priority(string label) {
            var n = (label ?? "").ToLowerInvariant();
            if (Has(n, "main panels", "main rim", "leather upholstery", "cabin trim and seats")) return 0;
            return Has(n, "belt", "buckle", "inner rim", "small") ? 3 : 1;
        }

        private static bool ValidWheel(string n) {
            return n == "fl" || n == "fr" || n == "rl" || n == "rr";
        }

        /// <summary>
        /// Ordinal substring test on an already-lowercased label, true if any word occurs.
        /// </summary>
        private static bool Has(string n, params string[] words) {
            return words.Any(n.Contains);
        }
    }

    /// <summary>
    /// Scales a tile to 1.025 on hover only while its Button is interactable, and resets on exit or
    /// disable; Initialize must run before pointer events arrive.
    /// </summary>
    internal sealed class VehicleGarageTileHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        private RectTransform _rect;

        internal void Initialize(RectTransform rect) {
            _rect = rect;
        }

        public void OnPointerEnter(PointerEventData e) {
            if (GetComponent<Button>().interactable) _rect.localScale = Vector3.one * 1.025f;
        }

        public void OnPointerExit(PointerEventData e) {
            _rect.localScale = Vector3.one;
        }

        private void OnDisable() {
            if (_rect != null) _rect.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Gives the opened list's Canvas the largest sorting order a short can hold so it draws over
    /// canvases with lower orders.
    /// </summary>
    internal sealed class VehicleChoiceDropdown : TMP_Dropdown {
        protected override GameObject CreateDropdownList(GameObject template) {
            var list = base.CreateDropdownList(template);
            list.GetComponent<Canvas>().sortingOrder = short.MaxValue;
            return list;
        }
    }
}
