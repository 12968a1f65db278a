/*
 * Turns raw material keys into readable labels for a searchable material list, and works out which
 * rotation stands a car model upright and facing a fixed horizontal direction. Friendly labels a
 * key in stages: AuthoredLabel's hand-written rules, then whole-key exact matches, then the Labels
 * table on the last "::" segment, then a readable version of the raw text, with a wheel or
 * steering location appended where one was found. Build turns a key list into Choice entries with
 * unique labels, body paint first, and Choice.Matches filters them by search text.
 * DriveModelBasis.Resolve either returns a basis stored in the tuning or infers one with Infer
 * from the current rotation and bounds. Transform re-bounds a model under a basis, and Valid
 * checks that a stored quaternion has unit length.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Read-only lookup tables plus the labelling and list-building logic; no state changes after
    /// the tables are initialised.
    /// </summary>
    internal static class DriveMaterialNames
    {
        /// <summary>
        /// Keyed by a bare material name, which is the text after the last "::" or that text with
        /// numeric suffixes removed. It is reached only after AuthoredLabel and the exact whole-key
        /// matches in Friendly have failed.
        /// </summary>
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"carpaint","Body paint"},{"car_paint","Body paint"},{"bodypaint","Body paint"},{"body_paint","Body paint"},{"paint","Body paint"},
            {"black","Black trim"},{"windowglass","Window glass"},{"chrome","Chrome"},{"interior","Interior trim"},{"clearglass","Clear glass"},
            {"orangeglass","Amber lenses"},{"redglass","Red lenses"},{"mirror","Mirrors"},{"rim","Wheel rims"},{"tire","Tires"},{"brakedisk","Brake discs"},
            {"baseblack","Black base trim"},{"blackbumper","Black bumper trim"},{"blackshiny","Gloss black trim"},{"shinblack","Gloss black trim"},
            {"badgeext","Exterior badges"},{"blinkerfront","Front indicators"},{"bmwlogo","BMW badges"},{"logo_bmw_m","BMW M badges"},
            {"frontbadhget","Front badge"},{"brake_caliper","Brake calipers"},{"brake_disk","Brake discs"},{"brake_disk_rear","Rear brake discs"},
            {"carb","Carbon fiber"},{"chromey","Chrome trim"},{"darkchrome","Dark chrome trim"},{"ext_body_2","Exterior body trim"},
            {"ext_carbon","Exterior carbon fiber"},{"ext_glass","Exterior glass"},{"ext_tyre","Tires"},{"int_alc","Interior Alcantara"},
            {"int_ao2_pianoblack","Interior piano black"},{"int_ao2_plstic","Interior plastic"},{"int_black","Interior black trim"},
            {"int_carbon_3","Interior carbon fiber"},{"int_chro","Interior chrome"},{"int_chrome","Interior chrome"},
            {"int_door_chrome","Door chrome trim"},{"int_leather1","Interior leather 1"},{"int_leather2","Interior leather 2"},
            {"int_metal","Interior metal trim"},{"int_roof2","Headliner"},{"int_seat","Seats"},{"int_vent","Air vents"},
            {"interplastic","Interior plastic"},{"int_decals_flat_alfa","Interior markings"},{"int_decals_plastic_std","Interior control markings"},
            {"lightbutton","Illuminated buttons"},{"hpdisplay2","Dashboard display"},{"amlightsspeaker","Speaker lighting"},
            {"speakers__spec","Speaker grilles"},{"steer_stiches","Steering wheel stitching"},{"stiches","Stitching"},{"undercarriage","Underbody"},
            {"engine","Engine"},{"m_engine_max","Engine trim"},{"m_carpaint_trim_carbona_max","Carbon fiber trim"},
            {"m_opaque_plasticsmoothblack_max","Smooth black plastic"},{"m_rim_main_max","Wheel rims"},{"rim_blurred","Wheel rim blur"},
            {"steel_embossed","Embossed steel"},{"sticker","Decals"},{"rearligh3","Rear light housings"},{"rearred","Rear reflectors"},
            {"reartail","Taillight LED strips"},{"merged_materials","Combined trim"},{"originalskin","Original finish"},{"whitetranspa","White lens detail"},
            {"_0rewrewrwe","Detail material 1"},{"_111","Detail material 111"},{"_323","Detail material 323"},
            {"bmw_m5competitionreward_2019base_material","Exterior base trim"},{"bmw_m5competitionreward_2019coloured_material","Exterior colored trim"},
            {"bmw_m5competitionreward_2019grille5a_material","Front grille"},{"bmw_m5competitionreward_2019interiora_material","Interior trim"},
            {"bmw_m5competitionreward_2019lightemissivea_material","Headlight LEDs and projectors"}};
        /// <summary>
        /// Keyed by the number captured from "f_bmw_f90_m5_&lt;n&gt;_" in AuthoredLabel. A number
        /// missing from the table, such as 15 or 25, skips that branch and falls through to the
        /// later rules.
        /// </summary>
        private static readonly Dictionary<int, string> BmwParts = new Dictionary<int, string> {
            {1,"Exterior / Window seals and lower trim"},{2,"Underbody / Liners and housings"},{3,"Exhaust / Tailpipe housings"},{4,"Exterior / Door frames and seals"},{5,"Front / Kidney grille slats"},{6,"Engine and mechanical details"},{7,"Exterior / Gloss window surrounds"},{8,"Rear / Small trim panel A"},{9,"Front / Grille backing panels"},{10,"Exterior / Small trim details"},{11,"Rear / Bumper reflectors"},{12,"Rear / Taillight housings"},{13,"Taillight LED strips"},{14,"Exterior / Window surrounds"},{16,"Glass / Windows and light covers"},{17,"Rear / Red taillight lenses"},{18,"Roof / Shark-fin antenna"},{19,"Rear / Small trim panel B"},{20,"Interior / Chrome details"},{21,"Front / Bumper inserts and trim"},{22,"Engine / Cover panels"},{23,"BMW badges"},{24,"Rear / Taillight inner trim"},{26,"Exterior / Window-edge strips"},{27,"Interior / Black switches and trim"},{28,"Interior / Illuminated buttons"},{29,"Interior / Speaker grilles"},{30,"Front / Indicator strips"},{31,"Front / Fender side vents"},{32,"Interior / Plastic details"},{33,"Roof and mirrors / Carbon fiber"},{34,"Glass / Mirror faces"},{35,"Dashboard / Speaker grille"},{36,"Roof / Edge trim"},{37,"Engine / Carbon cover"},{39,"Interior / Symbols and markings"},{40,"Trim / Small chrome insert"},{41,"Brake caliper"},{42,"Wheel / BMW M emblem"},{43,"Wheel / Hub and backing"},{45,"Brake disc"},{46,"Dashboard / Radio buttons"},{47,"Exterior / Model badges"},{48,"Underbody / Floor cover"},{49,"Interior / Switch markings"},{50,"Underbody / Exhaust and metalwork"},{51,"Underbody / Heat shields"},{52,"Underbody / Plastic housings"},{53,"Underbody / Rubber covers"},{54,"Dashboard / Small decal"},{55,"Interior / Fine trim rings"},{56,"Interior / Headliner and overhead trim"},{57,"Interior / Metal fittings"},{58,"Console / Gloss black trim"},{59,"Dashboard / Instrument illumination"},{60,"Interior / Button faces"},{61,"Interior / Speaker ambient lighting"},{62,"Dashboard / Badge surround"},{63,"Interior / Plastic panels"},{64,"Interior / Trim surrounds"},{65,"Dashboard / Instrument graphic A"},{66,"Dashboard / Instrument graphic B"},{67,"Dashboard / Instrument graphic C"},{69,"Dashboard / Gauge scale"},{70,"Dashboard / Gauge readout"},{71,"Interior / Carbon trim"},{72,"Rear cabin / Upper trim"},{73,"Dashboard / Display screen"},{74,"Rear / Badge backing"},{75,"Rear / Badge lettering"},{76,"Doors / Ambient light strips"},{77,"Doors / Dark chrome trim"},{78,"Dashboard / Gauge needles"},{79,"Dashboard / Gauge rings"},{80,"Rear cabin / Speaker grilles"},{81,"Footwell / Pedal detail"},{82,"Interior / Vent and switch details"},{83,"Seats / Red buckle inserts"},{84,"Console / Climate display text"},{85,"Console / Climate panel"},{86,"Interior / Leather trim details"},{87,"Headliner / Small marking"},{88,"Rear console / Vent detail"},{89,"Doors / Chrome fittings"},{90,"Doors / Upper leather detail"},{91,"Doors / Chrome strip"},{92,"Interior and exterior / Badge details"},{93,"Interior / Mirrors and handle trim"},{94,"Console / Carbon strip"},{95,"Console / Climate control markings"},{97,"Interior / Plastic control decals"},{98,"Interior / Stitching"},{99,"Dashboard / Illuminated symbols"},{100,"Dashboard / Fuel markings"},{101,"Interior / Control symbols"},{102,"Interior / Plastic markings"},{103,"Rear console / Aluminum trim"},{105,"Footwell / Pedal faces"},{109,"Steering wheel / Center stripe"},{110,"Steering wheel / Stitching"},{111,"Interior / Chrome strips and fittings"},{112,"Interior / Upper leather panels"},{113,"Console / Piano-black panels"},{114,"Interior / Carpet and Alcantara"},{115,"Seats and doors / Leather upholstery"},{116,"Seats / Belt straps"},{117,"Dashboard / Radio faceplate"},{118,"Driver door / Switch panel"},{119,"Body paint / Main panels"},{120,"Dashboard / Gauge glass"},{121,"Dashboard / Display strips"},{122,"Dashboard / Instrument dial surrounds"},{123,"Dashboard / Small display detail"},{125,"Rear / Trunk lip spoiler"},{126,"Body kit / Front splitter and bumper"},{127,"Body kit / Side skirt and lip trim"},{128,"Underbody / Rear cover"},{129,"Underbody / Lower plastic trim"},{130,"Tire rubber"},{131,"Wheel / Center badge"},{132,"Wheel / Secondary spokes"},{133,"Wheel / Main rim"},{134,"Wheel / Badge detail"},{135,"Wheel / Silver rim lip"},{137,"Wheel / Inner rim"},
            {384,"Headlight LEDs and projectors"},{6738,"Headlight halo rings"}};
        /// <summary>
        /// Keyed by the second-to-last "::" segment after any "Duke69_" prefix is removed, compared
        /// ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> ModelParts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"Body","Body paint / Main panels"},{"Body_Badges","Exterior / Body badges"},{"Body_Glass","Glass / Small body lenses"},{"Bottom","Underbody / Floor and chassis"},{"Bumper_Front","Front bumper"},{"Bumper_Rear","Rear bumper"},{"Bumper_front_inner","Front bumper / Inner trim"},{"Glass_Driver","Glass / Driver window"},{"Glass_Passanger","Glass / Passenger window"},{"Glass_Passenger","Glass / Passenger window"},{"Glass_Rear","Glass / Rear window"},{"Rear_Glass","Glass / Rear window"},{"Hood","Body paint / Hood"},{"Hood_inner","Hood / Inner panel"},{"Interior","Interior / Cabin trim and seats"},{"Numberplate_rear","Rear license plate"},{"Numberplates_Rear","Rear license plates"},{"Suspension","Underbody / Suspension"},{"Lifted_Suspension","Underbody / Suspension and axles"},{"Lifted_Trim","Underbody / Suspension trim"},{"Trunkdoor","Body paint / Trunk or tailgate"},{"Trunk_door_Badges","Tailgate / Badges"},{"Trunk_door_inner","Tailgate / Inner panel"},{"Windshield","Glass / Windshield"},{"Steering_Wheel","Steering wheel / Rim and spokes"},{"Bullbar","Front / Bull bar"},{"Extra_A","Roof / Light bar frame"}};
        /// <summary>
        /// Label for one key: an authored label wins outright, otherwise a table or generated label
        /// is used, with an optional " / location" suffix.
        /// </summary>
        internal static string Friendly(string key)
        {
            // A null or empty key is the automatic body paint entry.
            if (string.IsNullOrEmpty(key)) return "Body paint (Auto)";
            string value = DrivePaintSurface.Clean(key);
            // The 9 characters removed are exactly "Imported ".
            if (value.StartsWith("Imported ", StringComparison.Ordinal)) value = value.Substring(9);
            // Authored labels return before any wheel or steering suffix is computed, so they
            // carry only the location they build themselves.
            string authored = AuthoredLabel(value);
            if (authored != null) return authored;
            if (value == "f_bmw_f90_m5_6738_1111_0::_111") return "Headlight halo rings";
            string location = null;
            // Records a wheel position for the suffix. For example, "wheel-rl-fixed::rim" gets
            // "Rear left" here, then "Wheel rims" from Labels, giving "Wheel rims / Rear left".
            foreach (string wheel in new[] { "fl", "fr", "rl", "rr" })
                if (value.StartsWith("wheel-" + wheel + "::", StringComparison.Ordinal) || value.StartsWith("wheel-" + wheel + "-fixed::", StringComparison.Ordinal)) location = (wheel[0] == 'f' ? "Front" : "Rear") + (wheel[1] == 'l' ? " left" : " right");
            // These exact matches compare the whole cleaned key, including its "::" prefix, and
            // return without any location suffix.
            if (value == "Hb1::Hb1") return "Headlights / Projectors and beams";
            if (value == "Rleft1::Rleft1") return "Taillights / Left";
            if (value == "Rright1::Rleft1") return "Taillights / Right";
            if (value == "Runl1::Hb1") return "Running lights / Left";
            if (value == "Runr1::Hb1") return "Running lights / Right";
            if (value == "Headlights::clearglass") return "Headlights / Raised round lenses";
            if (value == "RearMarkers::redglass") return "Rear side marker lights";
            if (value == "RoofLights::Underside_and_chrome") return "Roof spotlights";
            if (value == "Duke69_Headlights_Glass::Lights") return "Headlights / Outer lenses and beams";
            if (value == "Duke69_Headlights::Lights") return "Headlights / Inner reflectors";
            if (value == "Duke69_Brakelights::Lights") return "Taillights / Brake lenses";
            if (value == "Duke69_Reverse::Lights") return "Reverse light lenses";
            if (value == "Headlights::Lights") return "Headlights / Bulbs and beams";
            if (value == "Headlights_Glass::Window_glass") return "Headlight glass covers";
            if (value == "Brakelights::Lights") return "Taillights / Brake lenses";
            if (value == "Taillights_Glass::Window_glass") return "Taillight glass covers";
            if (value == "Blinkers::Lights") return "Amber indicator lenses";
            if (value == "Reverse::Lights") return "Reverse light lenses";
            if (value == "redglass") return "Taillights / Red lenses";
            // A steering-prefixed key gets "Steering wheel" as its suffix unless an exact match
            // has already returned.
            if (value.StartsWith("steering::", StringComparison.Ordinal)) location = "Steering wheel";

            // Only the material part after the last "::" is looked up or prettified; the model
            // prefix matters only through the location found above.
            int model = value.LastIndexOf("::", StringComparison.Ordinal);
            if (model >= 0) value = value.Substring(model + 2);
            if (!Labels.TryGetValue(value, out string label))
            {
                // Removes any run of "_000"-style three-digit or "_0"/".0" suffixes, so
                // "chrome.001" becomes "chrome" and "rim_002_0" becomes "rim", and then retries
                // the table.
                string root = Regex.Replace(value, "(?:[_.](?:\\d{3}|0))+$", "");
                if (!Labels.TryGetValue(root, out label))
                {
                // Builds a readable label from the unstripped value. "_12__Default" becomes
                // "Material 12", and "darkGlass_Trim" is split at the case change and at
                // underscores into "dark Glass Trim", then title-cased to "Dark Glass Trim".
                value = Regex.Replace(value, "^_?(\\d+)_+Default", "Material $1", RegexOptions.IgnoreCase);
                value = Regex.Replace(value, "([a-z])([A-Z])", "$1 $2");
                value = Regex.Replace(value, "[_\\s]+", " ").Trim();
                label = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
                // Reached when nothing but underscores or spaces remains, as with "x::__" or
                // "x::".
                if (label.Length == 0) label = "Unnamed material";
                }
            }
            return location == null ? label : label + " / " + location;
        }
        /// <summary>
        /// Produces the picker entries: one per distinct non-empty key, each with a label that is
        /// unique ignoring case.
        /// </summary>
        internal static Choice[] Build(IEnumerable<string> keys)
        {
            // A null sequence acts as empty. Ordinal de-duplication and sorting fix the key order,
            // so the part numbers given below are repeatable.
            Choice[] result = (keys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k))
                .Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => new Choice { Key = k, Label = Friendly(k) }).ToArray();
            // Keys whose labels match ignoring case get " / Part n" in key order. For example,
            // "a::chrome" and "b::chrome" both label as "Chrome" and become "Chrome / Part 1" and
            // "Chrome / Part 2".
            foreach (var group in result.GroupBy(c => c.Label, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            { int n = 0; foreach (Choice c in group) c.Label += " / Part " + ++n; }
            // A second pass catches labels that still collide, including ones created by the Part
            // suffixes. If another key's label was already "Chrome / Part 1", whichever of the two
            // comes later becomes "Chrome / Part 1 (2)".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Choice choice in result)
            { string baseLabel = choice.Label; int n = 1; while (!seen.Add(choice.Label)) choice.Label = baseLabel + " (" + (++n) + ")"; }
            // Labels beginning "Body paint" sort first. The rest sort by label ignoring case, with
            // the key as the final tie-break.
            return result.OrderBy(c => c.Label.StartsWith("Body paint", StringComparison.Ordinal) ? 0 : 1).ThenBy(c => c.Label, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Key, StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Gives "Front left", "Front right", "Rear left" or "Rear right" for keys starting
        /// "wheel-xy::" or "wheel-xy-fixed::", and null otherwise.
        /// </summary>
        private static string WheelLocation(string name)
        {
            Match match = Regex.Match(name, "^wheel-([fr])([lr])(?:-fixed)?::");
            if (!match.Success) return null;
            return (match.Groups[1].Value == "f" ? "Front" : "Rear") + (match.Groups[2].Value == "l" ? " left" : " right");
        }
        /// <summary>
        /// Hand-written labels by part number, model segment or exact name. A null result tells
        /// Friendly to continue with its own rules.
        /// </summary>
        private static string AuthoredLabel(string name)
        {
            if (name.StartsWith("Classic_Seats::", StringComparison.Ordinal)) return "Seats / " + name.Substring("Classic_Seats::".Length);
            // The part number may start the key or follow any "::". For example,
            // "wheel-fr::f_bmw_f90_m5_133_0::x" gives "Wheel / Main rim / Front right".
            Match partMatch = Regex.Match(name, "(?:^|::)f_bmw_f90_m5_(\\d+)_");
            if (partMatch.Success && int.TryParse(partMatch.Groups[1].Value, out int partId) && BmwParts.TryGetValue(partId, out string partLocation))
            {
                string partWheel = WheelLocation(name);
                if (partWheel != null) return partLocation + " / " + partWheel;
                // Under the steering prefix, only the listed ids get a steering-specific label;
                // any other id keeps its table label with no location.
                if (name.StartsWith("steering::", StringComparison.Ordinal))
                    switch (partId)
                    {
                        case 23: return "Steering wheel / BMW badge";
                        case 28: return "Steering wheel / Button illumination";
                        case 49: return "Steering wheel / Switch markings";
                        case 55: return "Steering wheel / Trim ring";
                        case 57: return "Steering wheel / Metal fittings";
                        case 111: return "Steering wheel / Chrome spokes";
                        case 112: return "Steering wheel / Leather rim";
                        case 113: return "Steering wheel / Gloss button surrounds";
                    }
                return partLocation;
            }
            if (name == "Object_35_003_000_0::material") return "Front / Lower honeycomb grille";
            if (name == "f_bmw_f90_m5_paiqi_0::paiqi") return "Exhaust / Tailpipe tips";
            // Splits on "::" as a whole string; only keys containing "::" give more than one part.
            string[] parts = name.Split(new[] { "::" }, StringSplitOptions.None);
            if (parts.Length > 1)
            {
                // The segment before the material names the model piece. With three or more parts,
                // this is the one nearest the material.
                string model = parts[parts.Length - 2];
                if (model.StartsWith("Duke69_")) model = model.Substring(7);
                if (ModelParts.TryGetValue(model, out string location))
                {
                    // The same "Trunkdoor" model becomes "Trunk lid" if the key contains "Duke69_"
                    // anywhere, and "Tailgate" otherwise.
                    if (model == "Trunkdoor") return name.Contains("Duke69_") ? "Body paint / Trunk lid" : "Body paint / Tailgate";
                    return location;
                }
                if (parts[parts.Length - 1] == "Wheels_and_tires") return "Wheel and tire / " + WheelLocation(name);
                string wheel = WheelLocation(name);
                // Applies only to keys of exactly two parts whose first part is a wheel prefix.
                // The bare material name then picks the wheel component.
                if (wheel != null && parts.Length == 2) switch (parts[1])
                        {
                            // On a "-fixed" wheel key, "black" is taken as the caliper; otherwise
                            // it is the hub.
                            case "black": return (name.Contains("-fixed::") ? "Brake caliper" : "Wheel / Hub and dark fittings") + " / " + wheel;
                            case "chrome": return "Wheel / Lug nuts / " + wheel;
                            case "yellow": return "Wheel / Ferrari center badge / " + wheel;
                        }
            }
            // Exact whole names. None of these cases contains "::", so only bare names without a
            // model prefix can match here.
            switch (name)
            {
                case "Material__1": return "License plates / Backing";
                case "Material__2": return "License plates / Lettering";
                case "Material__3": return "License plates / Fine detail A";
                case "Material__4": return "License plates / Fine detail B";
                case "green": return "Front badge / Green flag stripe";
                case "red": return "Front badge / Red flag stripe";
                case "yellow": return "Exterior / Ferrari badges";
                case "white": return "Front badge / White flag stripe";
                default: return null;
            }
        }
        /// <summary>
        /// Label is a mutable field so Build can add suffixes after creation. Matches returns true
        /// for a blank search, and otherwise looks for the trimmed text anywhere in the label or
        /// key, ignoring case.
        /// </summary>
        internal sealed class Choice { internal string Key; internal string Label; internal bool Matches(string search) { return string.IsNullOrWhiteSpace(search) || Label.IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || Key.IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0; } }
    }
    /// <summary>
    /// Rotation bases that stand a model upright and give it a fixed horizontal heading. Every
    /// method here is a pure function of its arguments.
    /// </summary>
    internal static class DriveModelBasis
    {
        /// <summary>
        /// Treats the local axis closest to world up as the model's up direction ("front"). It
        /// picks a clearly longest horizontal axis ("right"), rotates "front" onto world up, then
        /// yaws until the rotated "right" points along +z.
        /// </summary>
        internal static Quaternion Infer(Quaternion rotation, Bounds model)
        {
            // World up expressed in the model's local frame.
            Vector3 body = DriveMath.Inverse(rotation) * Vector3.up;
            // Picks the axis with the largest absolute component. Ties favour y over x, and x or y
            // over z. For body (0, 0.2, -0.98), z wins and front becomes (0, 0, -1).
            int forward = !(Math.Abs(body.x) > Math.Abs(body.y)) ? 1 : 0;
            if (Math.Abs(body.z) > Math.Abs(body[forward])) forward = 2;
            Vector3 front = Vector3.zero;
            front[forward] = Math.Sign(body[forward]);
            // Starts from a default horizontal axis, z unless z is the up axis, in which case y.
            int side = forward == 2 ? 1 : 2;
            // An axis replaces the current choice only if it is more than 20% longer. With up
            // along y and size (4.6, 1.4, 1.9), side starts at z (1.9); since x is 4.6, which is
            // more than 2.28, side becomes x.
            for (int axis = 0; axis < 3; axis++)
                if (axis != forward && model.size[axis] > model.size[side] * 1.2f) side = axis;
            Vector3 right = Vector3.zero;
            // When z is up and y is the long axis, the sign follows front.z. In every other case
            // it is +1.
            right[side] = forward == 2 && side == 1 ? -front.z : 1f;
            // The normalised (front × up, 1 + front·up) is the shortest-arc rotation that takes
            // front onto world up.
            Vector3 axisPart = Vector3.Cross(front, Vector3.up);
            float dot = Vector3.Dot(front, Vector3.up);
            // When front is almost opposite to up, the cross product and w both approach zero. The
            // fallback hands DriveMath.Turn the z axis scaled by π instead.
            Quaternion facingBody = dot < -.999f ? DriveMath.Turn(Vector3.forward * Mathf.PI) : DriveMath.Normalize(new Quaternion(axisPart.x, axisPart.y, axisPart.z, 1 + dot));
            Vector3 facing = facingBody * right;
            // The yaw about world up cancels the rotated right vector's heading, measured from +z
            // by atan2(x, z), without disturbing the upright alignment.
            Quaternion sameFacing = DriveMath.Turn(Vector3.up * -(float)Math.Atan2(facing.x, facing.z));
            return sameFacing * facingBody;
        }
        /// <summary>
        /// With no stored basis, a wheel rig uses identity and anything else is inferred. A stored
        /// basis is returned as is, except in the version-0 case below.
        /// </summary>
        internal static Quaternion Resolve(DemoDriveTuning tuning, Quaternion rotation, Bounds model, bool wheelRig)
        {
            if (!tuning.ModelBasisSet) return wheelRig ? Quaternion.identity : Infer(rotation, model);
            Quaternion basis = (Quaternion)tuning.ModelBasis;
            // Only for a version-0 stored basis on a non-wheel rig. If its inverse maps up almost
            // onto +z and forward almost onto +y, the basis is returned half-turned about world
            // up.
            if (!wheelRig && tuning.ModelBasisVersion == 0)
            {
                Quaternion body = DriveMath.Inverse(basis);
                if ((body * Vector3.up).z > .99f && (body * Vector3.forward).y > .99f) return Reverse(basis);
            }
            return basis;
        }
        /// <summary>
        /// Applies a half turn about world up after the basis, then renormalises.
        /// </summary>
        internal static Quaternion Reverse(Quaternion basis)
        {
            return DriveMath.Normalize(DriveMath.Turn(Vector3.up * Mathf.PI) * basis);
        }
        /// <summary>
        /// The world-axis box around the basis-rotated model box, which is usually larger than the
        /// original once rotated off-axis.
        /// </summary>
        internal static Bounds Transform(Bounds model, Quaternion basis)
        {
            var bounds = new Bounds(basis * model.center, Vector3.zero);
            // The three low bits of i pick each corner's sign per axis. For example, i = 5 (binary
            // 101) is the (+x, −y, +z) corner.
            for (int i = 0; i < 8; i++)
                bounds.Encapsulate(basis * (model.center + Vector3.Scale(model.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return bounds;
        }
        /// <summary>
        /// Accepts a quaternion whose squared length, summed in double, lies strictly between 0.999
        /// and 1.001. NaN, infinite, zero and non-unit values all fail.
        /// </summary>
        internal static bool Valid(DemoQuaternion q)
        {
            double s = (double)q.X * q.X + (double)q.Y * q.Y + (double)q.Z * q.Z + (double)q.W * q.W;
            return !double.IsNaN(s) && s > .999 && s < 1.001;
        }
    }
}
