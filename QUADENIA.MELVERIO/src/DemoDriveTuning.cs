/*
 * Holds the serializable vehicle tuning and paint data, with helpers to copy, validate and
 * fingerprint it. DemoDriveTuning carries mass, steering, grip, suspension and hull-shape numbers,
 * and its Validate throws InvalidDataException when any of them is out of range. DemoDriveMaterial
 * is one paint setting with an optional lamp. DemoDrivePaint extends it with a keyed material
 * dictionary, which is created from the paint's own inherited settings the first time a selection,
 * edit or reset needs it. After that, lookups and fingerprints use the dictionary. Copy and
 * CopyMaterial duplicate lamps through Lamp.Copy, and they copy each dictionary entry.
 */
using System.IO;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    /// <summary>
    /// Every numeric default below lies inside the ranges Validate accepts. ModelBasis is only used
    /// when ModelBasisSet is true; DriveSmokeEffect uses identity otherwise.
    /// </summary>
    [System.Serializable]
    public sealed class DemoDriveTuning {
        public bool DirectHandling;
        public float Mass = 1200f, FrontWeight = 0.48f, CenterOfMassHeight = 0.46f;
        /// <summary>
        /// Lock angles are in degrees and SteerSpeedMph is in miles per hour. InputLock blends from
        /// LowSpeedLock at standstill toward HighSpeedLock as speed rises past SteerSpeedMph.
        /// </summary>
        public float YawInertia = 1f, LowSpeedLock = 35f, HighSpeedLock = 12f, SteerRate = 90f, ReturnRate = 150f, SteerSpeedMph = 34f, Stability = 1f;
        public float ReverseRatio = 4.5f;
        public bool ModelBasisSet;
        /// <summary>
        /// Validate accepts only 0 and 1.
        /// </summary>
        public int ModelBasisVersion;
        public DemoQuaternion ModelBasis = (DemoQuaternion)Quaternion.identity;
        public float FrontGrip = 0.94f, RearGrip = 1.06f, FrontStiffness = 10f, RearStiffness = 13f, BrakeBias = 0.65f, HandbrakeGrip = 0.23f, HandbrakeForce = 0.8f, GripRecovery = 0.32f, Drag = 0.0018f;
        public float Spring = 120f, Damping = 24f, Travel = 0.18f, BodyLean = 0.35f, BodyResponse = 5f, GroundResponse = 10f;
        public float HullWidth = 1f, HullLength = 1f, HullHeight = 1f, HullOffsetX, HullOffsetY, HullOffsetZ;
        public float Clearance = 0.18f, WheelbaseScale = 1f;
        /// <summary>
        /// A field-by-field clone of every setting.
        /// </summary>
        internal DemoDriveTuning Copy() { return (DemoDriveTuning)MemberwiseClone(); }
        /// <summary>
        /// A null tuning skips the first three checks and is rejected by the last one. The order
        /// lets the reverse ratio, orientation and version problems raise their own messages before
        /// the general one. HighSpeedLock may not exceed LowSpeedLock, so 30 high with 20 low fails
        /// even though each value is inside its own range.
        /// </summary>
        internal static void Validate(DemoDriveTuning t) {
            if (t != null && !DriveData.Range(t.ReverseRatio, 1f, 8f)) throw new InvalidDataException("Invalid reverse gear ratio.");
            if (t != null && !DriveModelBasis.Valid(t.ModelBasis)) throw new InvalidDataException("Invalid vehicle model orientation.");
            if (t != null && (t.ModelBasisVersion < 0 || t.ModelBasisVersion > 1)) throw new InvalidDataException("Unsupported vehicle orientation version.");
            if (t == null || !DriveData.Range(t.Mass, 400f, 6000f) || !DriveData.Range(t.FrontWeight, .2f, .8f) || !DriveData.Range(t.CenterOfMassHeight, .1f, 1.5f) || !DriveData.Range(t.YawInertia, .3f, 3f) || !DriveData.Range(t.LowSpeedLock, 10f, 50f) || !DriveData.Range(t.HighSpeedLock, 3f, 35f) || t.HighSpeedLock > t.LowSpeedLock || !DriveData.Range(t.SteerRate, 15f, 240f) || !DriveData.Range(t.ReturnRate, 15f, 360f) || !DriveData.Range(t.SteerSpeedMph, 10f, 100f) || !DriveData.Range(t.Stability, 0f, 1.5f) || !DriveData.Range(t.FrontGrip, .3f, 2f) || !DriveData.Range(t.RearGrip, .3f, 2f) || !DriveData.Range(t.FrontStiffness, 3f, 25f) || !DriveData.Range(t.RearStiffness, 3f, 25f) || !DriveData.Range(t.BrakeBias, .2f, .8f) || !DriveData.Range(t.HandbrakeGrip, .05f, .8f) || !DriveData.Range(t.HandbrakeForce, .1f, 1f) || !DriveData.Range(t.GripRecovery, .1f, 2f) || !DriveData.Range(t.Drag, 0f, .01f) || !DriveData.Range(t.Spring, 20f, 300f) || !DriveData.Range(t.Damping, 2f, 60f) || !DriveData.Range(t.Travel, .05f, .6f) || !DriveData.Range(t.BodyLean, 0f, 2f) || !DriveData.Range(t.BodyResponse, 1f, 15f) || !DriveData.Range(t.GroundResponse, 2f, 20f) || !DriveData.Range(t.HullWidth, .5f, 1.4f) || !DriveData.Range(t.HullLength, .5f, 1.4f) || !DriveData.Range(t.HullHeight, .5f, 1.4f) || !DriveData.Range(t.HullOffsetX, -1f, 1f) || !DriveData.Range(t.HullOffsetY, -1f, 1f) || !DriveData.Range(t.HullOffsetZ, -1f, 1f) || !DriveData.Range(t.Clearance, .05f, .6f) || !DriveData.Range(t.WheelbaseScale, .6f, 1.5f)) throw new InvalidDataException("Invalid vehicle tuning.");
        }
    }

    /// <summary>
    /// One paint configuration. Opacity defaults to -1, which Validate treats as no override rather
    /// than as a range value.
    /// </summary>
    [System.Serializable]
    public class DemoDriveMaterial {
        public bool OverrideColor;
        public DemoVector3 Color = new DemoVector3(.79f, 0f, 0f);
        public float Metallic = .25f, Smoothness = .65f, Dirt;
        public float DirtScale = 1f, Opacity = -1f;
        public DemoVehicleLamp Lamp;
        /// <summary>
        /// The lamp is duplicated through its own Copy so the new material does not share it; a
        /// null lamp stays null.
        /// </summary>
        internal DemoDriveMaterial CopyMaterial() { return new DemoDriveMaterial { OverrideColor = OverrideColor, Color = Color, Metallic = Metallic, Smoothness = Smoothness, Dirt = Dirt, DirtScale = DirtScale, Opacity = Opacity, Lamp = Lamp?.Copy() }; }
        internal static void Validate(DemoDriveMaterial p) {
            // A null material fails here, before Lamp is read. Colour channels, metallic,
            // smoothness and dirt must lie in 0..1, and DirtScale must lie in 0.3..3.
            if (p == null || !DriveData.Range(p.Color.X, 0f, 1f) || !DriveData.Range(p.Color.Y, 0f, 1f) || !DriveData.Range(p.Color.Z, 0f, 1f) || !DriveData.Range(p.Metallic, 0f, 1f) || !DriveData.Range(p.Smoothness, 0f, 1f) || !DriveData.Range(p.Dirt, 0f, 1f) || !DriveData.Range(p.DirtScale, .3f, 3f)) throw new InvalidDataException("Invalid vehicle paint settings.");
            DemoVehicleLamp.Validate(p.Lamp);
            // -1 disables the override.
            if (p.Opacity != -1f && !DriveData.Range(p.Opacity, 0f, 1f)) throw new InvalidDataException("Invalid vehicle glass opacity.");
        }
        /// <summary>
        /// Mixes each field into the hash with the multiply-by-31 pattern and ends with the lamp's
        /// fingerprint, or 0 when there is no lamp. Equal settings give equal values, but different
        /// settings can collide.
        /// </summary>
        internal int Fingerprint() {
            int h = OverrideColor.GetHashCode();
            h = h * 31 + Color.X.GetHashCode(); h = h * 31 + Color.Y.GetHashCode(); h = h * 31 + Color.Z.GetHashCode();
            h = h * 31 + Metallic.GetHashCode(); h = h * 31 + Smoothness.GetHashCode(); h = h * 31 + Dirt.GetHashCode();
            h = h * 31 + DirtScale.GetHashCode(); h = h * 31 + Opacity.GetHashCode(); return h * 31 + (Lamp == null ? 0 : Lamp.Fingerprint());
        }
    }

    /// <summary>
    /// While Materials is null, this paint's own inherited fields act as the single material for
    /// the selected key. Once the dictionary exists, GetMaterial and Fingerprint read only the
    /// dictionary.
    /// </summary>
    [System.Serializable]
    public sealed class DemoDrivePaint : DemoDriveMaterial {
        public string MaterialName;
        public System.Collections.Generic.Dictionary<string, DemoDriveMaterial> Materials;
        /// <summary>
        /// Paints start dirtier (0.45) than plain materials, which start at 0.
        /// </summary>
        public DemoDrivePaint() { Dirt = .45f; }
        internal const int MaxMaterials = 512;
        internal const int MaxJsonLength = 2 * 1024 * 1024;
        /// <summary>
        /// An explicit MaterialName wins, and an empty name counts as unset. The result is null
        /// only when no name is set and primary is null.
        /// </summary>
        internal string SelectedKey(string primary) { return !string.IsNullOrEmpty(MaterialName) ? MaterialName : primary; }
        internal DemoDriveMaterial GetMaterial(string key, string primary) {
            if (key == null) return null;
            // Before the dictionary exists, only the selected key resolves, and it resolves to
            // this paint itself.
            if (Materials == null) return key == SelectedKey(primary) ? this : null;
            return Materials.TryGetValue(key, out DemoDriveMaterial material) ? material : null;
        }
        /// <summary>
        /// Switches to dictionary mode once. The current inherited settings are copied under the
        /// selected key, so later edits land on that copy and not on this object's fields. With no
        /// selected key the dictionary starts empty. Keys compare ordinally, so case matters.
        /// </summary>
        internal void EnsureMaterials(string primary) {
            if (Materials != null) return;
            Materials = new System.Collections.Generic.Dictionary<string, DemoDriveMaterial>(System.StringComparer.Ordinal);
            string key = SelectedKey(primary);
            if (key != null) Materials.Add(key, CopyMaterial());
        }
        /// <summary>
        /// The dictionary is built before MaterialName changes, so the previous selection keeps the
        /// settings it had.
        /// </summary>
        internal void SelectMaterial(string key, string primary) { EnsureMaterials(primary); MaterialName = key; }
        /// <summary>
        /// Returns the editable entry for the selected key. When there is none, a copy of original
        /// is added, so original must be non-null in that case. Returns null when no key is
        /// selected.
        /// </summary>
        internal DemoDriveMaterial EditMaterial(string primary, DemoDriveMaterial original) {
            EnsureMaterials(primary); string key = SelectedKey(primary); if (key == null) return null;
            if (!Materials.TryGetValue(key, out DemoDriveMaterial material)) Materials.Add(key, material = original.CopyMaterial()); return material;
        }
        /// <summary>
        /// After removal, GetMaterial returns null for this key until EditMaterial adds a fresh
        /// copy.
        /// </summary>
        internal void ResetMaterial(string primary) { EnsureMaterials(primary); string key = SelectedKey(primary); if (key != null) Materials.Remove(key); }
        internal DemoDrivePaint Copy() {
            // MemberwiseClone would share Lamp and Materials, so both are replaced here with
            // copies.
            DemoDrivePaint paint = (DemoDrivePaint)MemberwiseClone(); paint.Lamp = Lamp?.Copy();
            if (Materials != null) { paint.Materials = new System.Collections.Generic.Dictionary<string, DemoDriveMaterial>(System.StringComparer.Ordinal); foreach (var pair in Materials) paint.Materials.Add(pair.Key, pair.Value.CopyMaterial()); }
            return paint;
        }
        /// <summary>
        /// Checks the inherited settings first, which throws on null. It then checks the name
        /// length, the cap of 512 entries, and each key, which must be non-blank and at most 256
        /// characters. Each entry is checked with the base material rules.
        /// </summary>
        internal static void Validate(DemoDrivePaint p) {
            DemoDriveMaterial.Validate(p);
            if (p.MaterialName != null && p.MaterialName.Length > 256 || p.Materials != null && p.Materials.Count > MaxMaterials) throw new InvalidDataException("Invalid vehicle material selection or count.");
            if (p.Materials != null) foreach (var pair in p.Materials) { if (string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 256) throw new InvalidDataException("Invalid vehicle material ID."); Validate(pair.Value); }
        }
        /// <summary>
        /// Single-material mode hashes the inherited settings plus the name. Dictionary mode
        /// ignores both and adds one term per entry, so the result does not depend on enumeration
        /// order. The odd factor 2f+1 keeps an entry whose fingerprint is zero from dropping its
        /// key.
        /// </summary>
        internal int Fingerprint() {
            if (Materials == null) return base.Fingerprint() * 31 + (MaterialName == null ? 0 : MaterialName.GetHashCode());
            int h = 7919 + Materials.Count;
            foreach (var pair in Materials) h += pair.Key.GetHashCode() * (pair.Value.Fingerprint() * 2 + 1);
            return h;
        }
    }
}
