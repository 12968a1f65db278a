using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Lamp settings of one vehicle material: what kind of lamp it is, its colour, how bright the
    /// lens glows, and the spot beam it projects. Saved with the vehicle's paint settings.
    /// </summary>
    [Serializable]
    public sealed class DemoVehicleLamp
    {
        public VehicleLampKind Kind;
        public DemoVector3 Color = new DemoVector3(1f, .94f, .82f);
        /// <summary>Lens emission brightness, 0..20.</summary>
        public float Glow;
        /// <summary>Beam intensity 0..8, range in metres, cone width and downward aim in degrees.</summary>
        public float Beam, Range = 40f, Angle = 70f, AimDown = 3f;
        /// <summary>Brightness multiplier of a taillight while braking, 1..5.</summary>
        public float BrakeBoost = 1f;

        internal DemoVehicleLamp Copy() => (DemoVehicleLamp)MemberwiseClone();

        internal static DemoVehicleLamp Preset(VehicleLampKind kind)
        {
            switch (kind)
            {
                case VehicleLampKind.Headlight:
                    return new DemoVehicleLamp { Kind = kind, Color = new DemoVector3(1f, .94f, .82f), Glow = 4f, Beam = 3f, Range = 40f, Angle = 70f, AimDown = 3f };
                case VehicleLampKind.Taillight:
                    return new DemoVehicleLamp { Kind = kind, Color = new DemoVector3(1f, .015f, .008f), Glow = 3f, Beam = .4f, Range = 6f, Angle = 120f, AimDown = 0f, BrakeBoost = 3f };
                case VehicleLampKind.Glow:
                    return new DemoVehicleLamp { Kind = kind, Color = new DemoVector3(1f, .94f, .82f), Glow = 2f, Beam = 0f, Range = 1f, Angle = 60f, AimDown = 0f };
                default:
                    return new DemoVehicleLamp { Kind = VehicleLampKind.Off, Glow = 0f, Beam = 0f };
            }
        }

        /// <summary>
        /// A lamp of another kind: the kind's preset, keeping this lamp's colour unless it switches
        /// between a white and a red kind.
        /// </summary>
        internal DemoVehicleLamp SelectKind(VehicleLampKind kind)
        {
            if (kind == Kind) return Copy();
            DemoVehicleLamp result = Preset(kind);
            bool red = Kind == VehicleLampKind.Taillight, nextRed = kind == VehicleLampKind.Taillight;
            if (Kind != VehicleLampKind.Off && kind != VehicleLampKind.Off && red == nextRed) result.Color = Color;
            return result;
        }

        /// <summary>
        /// Brightness factor for the lamp's state. Headlights and glow lamps follow the light
        /// switch; taillights also light up, boosted, while braking.
        /// </summary>
        internal float Gain(bool switchedOn, bool braking)
        {
            switch (Kind)
            {
                case VehicleLampKind.Taillight: return braking ? Math.Max(1f, BrakeBoost) : switchedOn ? 1f : 0f;
                case VehicleLampKind.Headlight:
                case VehicleLampKind.Glow: return switchedOn ? 1f : 0f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Only headlights and taillights cast spot beams, and only with the lights on and a beam
        /// brightness above zero.
        /// </summary>
        internal bool Projects(bool switchedOn)
            => switchedOn && Beam > 0f && (Kind == VehicleLampKind.Headlight || Kind == VehicleLampKind.Taillight);

        internal int Fingerprint()
        {
            int h = Kind.GetHashCode();
            h = h * 31 + Color.X.GetHashCode(); h = h * 31 + Color.Y.GetHashCode(); h = h * 31 + Color.Z.GetHashCode();
            h = h * 31 + Glow.GetHashCode(); h = h * 31 + Beam.GetHashCode(); h = h * 31 + Range.GetHashCode();
            h = h * 31 + Angle.GetHashCode(); h = h * 31 + AimDown.GetHashCode(); return h * 31 + BrakeBoost.GetHashCode();
        }

        /// <summary>
        /// Null passes; anything outside the ranges the setup panel offers throws.
        /// </summary>
        internal static void Validate(DemoVehicleLamp lamp)
        {
            if (lamp == null) return;
            if (!Enum.IsDefined(typeof(VehicleLampKind), lamp.Kind) ||
                !DriveData.Range(lamp.Color.X, 0f, 1f) || !DriveData.Range(lamp.Color.Y, 0f, 1f) || !DriveData.Range(lamp.Color.Z, 0f, 1f) ||
                !DriveData.Range(lamp.Glow, 0f, 20f) || !DriveData.Range(lamp.Beam, 0f, 8f) || !DriveData.Range(lamp.Range, 1f, 120f) ||
                !DriveData.Range(lamp.Angle, 15f, 150f) || !DriveData.Range(lamp.AimDown, -10f, 30f) || !DriveData.Range(lamp.BrakeBoost, 1f, 5f))
                throw new InvalidDataException("Invalid vehicle lamp settings.");
        }
    }

    /// <summary>
    /// Shape of a low-beam headlight, used as the spot cookie of headlight beams.
    /// </summary>
    internal static class VehicleLampBeam
    {
        /// <summary>
        /// Brightness 0..1 at a point of the beam's cross-section (x right, y up, both -1..1): a
        /// round pool with a soft edge, cut off above the horizon, the cut rising on the kerb
        /// (right) side so the road edge is lit further ahead.
        /// </summary>
        internal static float Cookie(float x, float y)
        {
            float radius = Mathf.Sqrt(x * x + y * y);
            float pool = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.55f, 1f, radius));
            float cut = .05f + Math.Max(0f, x) * .35f;
            float below = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(cut - .12f, cut, y));
            return Mathf.Clamp01(pool * below);
        }
    }

    /// <summary>
    /// Marks an imported vehicle part as a lamp: its settings and, when the model names them, the
    /// local points its beams start from (otherwise the beams are placed from the mesh bounds).
    /// </summary>
    internal sealed class SPTVFXImportedLamp : MonoBehaviour
    {
        internal DemoVehicleLamp Settings;
        internal Vector3[] Centers = new Vector3[0];
    }

    /// <summary>
    /// Lamp metadata of an imported model: "lamps.json" in the model folder when the model ships
    /// one, otherwise the lamp parts split out by ImportedLampSurfaces for the known vehicles.
    /// </summary>
    internal sealed class ImportedVehicleLamps
    {
        internal const string FileName = "lamps.json";

        [Serializable]
        internal sealed class Lamp
        {
            /// <summary>Name of the model part that is the lamp.</summary>
            public string Part;
            /// <summary>Optional emission mask texture in the model's textures folder.</summary>
            public string Mask;
            public DemoVehicleLamp Settings;
            /// <summary>Beam origins in the vehicle's local space, at most two used.</summary>
            public DemoVector3[] Centers = new DemoVector3[0];

            internal Lamp Copy() => new Lamp { Part = Part, Mask = Mask, Settings = Settings?.Copy(), Centers = (DemoVector3[])Centers?.Clone() ?? new DemoVector3[0] };
        }

        [JsonProperty] internal List<Lamp> Lamps = new List<Lamp>();

        /// <summary>
        /// Null when the model has no lamps. Throws on a lamps file that is unreadable, names a
        /// part the model lacks, or holds invalid settings.
        /// </summary>
        internal static ImportedVehicleLamps Read(string directory, SPTVFXImportedModelData data)
        {
            var parts = new HashSet<string>(data.Parts.Select(p => p.Name), StringComparer.Ordinal);
            string path = Path.Combine(directory, FileName);
            ImportedVehicleLamps result;
            if (ModelAssetFiles.Exists(path))
            {
                if (ModelAssetFiles.Length(path) > 1024L * 1024L) throw new InvalidDataException("Oversized vehicle lamp file.");
                result = JsonConvert.DeserializeObject<ImportedVehicleLamps>(ModelAssetFiles.ReadAllText(path)) ?? new ImportedVehicleLamps();
            }
            else
            {
                result = new ImportedVehicleLamps();
                AddBuiltIn(result, parts, ImportedLampSurfaces.FerrariHeadlights, VehicleLampKind.Headlight);
                AddBuiltIn(result, parts, ImportedLampSurfaces.FerrariRearMarkers, VehicleLampKind.Taillight);
                AddBuiltIn(result, parts, ImportedLampSurfaces.ToyotaRoofLights, VehicleLampKind.Headlight);
            }
            result.Lamps ??= new List<Lamp>();
            foreach (Lamp lamp in result.Lamps)
            {
                if (lamp == null || string.IsNullOrEmpty(lamp.Part) || !parts.Contains(lamp.Part))
                    throw new InvalidDataException("Vehicle lamp names a missing part: " + lamp?.Part);
                if (lamp.Settings == null) throw new InvalidDataException("Vehicle lamp without settings: " + lamp.Part);
                DemoVehicleLamp.Validate(lamp.Settings);
                lamp.Centers ??= new DemoVector3[0];
                if (lamp.Centers.Length > 2 || lamp.Centers.Any(c => !SPTVFXDemoController.FinitePoseVector(c) ||
                        Math.Abs(c.X) > 5f || Math.Abs(c.Y) > 5f || Math.Abs(c.Z) > 10f))
                    throw new InvalidDataException("Invalid vehicle lamp centers: " + lamp.Part);
                if (lamp.Mask != null && (lamp.Mask.Length == 0 || lamp.Mask.IndexOfAny(new[] { '/', '\\' }) >= 0 || lamp.Mask.Contains("..")))
                    throw new InvalidDataException("Invalid vehicle lamp mask: " + lamp.Part);
            }
            return result.Lamps.Count == 0 ? null : result;
        }

        private static void AddBuiltIn(ImportedVehicleLamps lamps, HashSet<string> parts, string part, VehicleLampKind kind)
        {
            if (parts.Contains(part)) lamps.Lamps.Add(new Lamp { Part = part, Settings = DemoVehicleLamp.Preset(kind) });
        }
    }
}
