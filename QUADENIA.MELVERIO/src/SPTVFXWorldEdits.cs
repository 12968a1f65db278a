/*
 * Contains the saved world-edit data for a map and the bookkeeping for hiding components.
 * AuthoredComponentMask counts the owners of each hidden component, so it is only shown again
 * after its last owner releases it, with the enabled state it should go back to. The edit document
 * fills in missing collections after it is read and upgrades older files by working out the
 * Deleted flag. The object and light edit records are plain serializable data; the light fields
 * marked JsonIgnore only exist at runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using UnityEngine;
namespace QUADENIA.MELVERIO;

/// <summary>
/// Keyed by component. The first Hide records its enabled state, and any number of owners can then
/// hold the same component hidden.
/// </summary>
internal sealed class AuthoredComponentMask<T> where T : class
{
    internal sealed class Entry
    {
        internal bool OriginalEnabled;
        /// <summary>
        /// Starts as the original state and is replaced by ObserveNativeState while the component
        /// is hidden, so a release restores the game's latest state.
        /// </summary>
        internal bool RestoreEnabled;
        internal readonly HashSet<object> Owners = new();
    }
    private readonly Dictionary<T, Entry> _hidden = new();
    internal Dictionary<T, Entry>.KeyCollection Hidden => _hidden.Keys;
    internal bool IsHidden(T collider) => collider != null && _hidden.ContainsKey(collider);
    internal bool OriginalEnabled(T collider, bool fallback) => collider != null && _hidden.TryGetValue(collider, out var entry) ? entry.OriginalEnabled : fallback;
    internal void Hide(object owner, T collider, bool originalEnabled)
    {
        if (owner == null || collider == null) return;
        // Later Hide calls from other owners keep the first recorded state and only add the owner.
        if (!_hidden.TryGetValue(collider, out var entry)) _hidden.Add(collider, entry = new Entry { OriginalEnabled = originalEnabled, RestoreEnabled = originalEnabled });
        entry.Owners.Add(owner);
    }
    internal void Release(object owner, T collider) => TryRelease(owner, collider, out _);
    internal bool TryRelease(object owner, T component, out bool restoreEnabled)
    {
        restoreEnabled = false;
        // Releasing with an owner that does not hold the component, or a component that is not
        // hidden, returns false and restores nothing.
        if (component == null || !_hidden.TryGetValue(component, out var entry) || !entry.Owners.Remove(owner)) return false;
        // While other owners still hold the component, it stays hidden.
        if (entry.Owners.Count != 0) return false;
        restoreEnabled = entry.RestoreEnabled;
        _hidden.Remove(component);
        return true;
    }
    internal void ObserveNativeState(T component, bool enabled) { if (component != null && _hidden.TryGetValue(component, out var entry)) entry.RestoreEnabled = enabled; }
    internal void Clear() => _hidden.Clear();
}
[Serializable]
internal sealed class SPTVFXWorldEditDocument
{
    public int FormatVersion = 3;
    public string MapId = string.Empty;
    public List<SPTVFXWorldObjectEdit> Objects = new();
    public List<SPTVFXWorldLightEdit> Lights = new();
    public SceneOrganization Organization = new();
    [OnDeserializing]
    private void BeforeRead(StreamingContext context) => FormatVersion = 0;
    [OnDeserialized]
    private void AfterRead(StreamingContext context)
    {
        // Null collections from the file are replaced so the code below and any callers can loop
        // over them.
        Organization ??= new SceneOrganization();
        Organization.Normalize();
        Objects ??= new List<SPTVFXWorldObjectEdit>();
        Lights ??= new List<SPTVFXWorldLightEdit>();
        foreach (var edit in Objects.Where(e => e != null))
        {
            if (FormatVersion < 3) {
                // Old files had no Deleted flag. A hidden object that is not a clone and has no
                // folder or group is treated as deleted; for example, Hidden true, IsClone false
                // and no member entry gives Deleted true.
                bool placed = Organization.Members.TryGetValue("object:" + edit.TargetKey, out var member) && (!string.IsNullOrEmpty(member.Folder) || !string.IsNullOrEmpty(member.Group));
                edit.Deleted = edit.Hidden && !edit.IsClone && !placed;
            }
            // In every version, a deleted object is also hidden.
            if (edit.Deleted) edit.Hidden = true;
        }
        // Raising the version makes the next save write format 3, so the upgrade is not done
        // again.
        if (FormatVersion < 3) FormatVersion = 3;
    }
}
[Serializable]
internal sealed class SPTVFXWorldObjectEdit
{
    public string TargetKey;
    public string TargetPath;
    public string TargetName;
    public DemoVector3 OriginalLocalPosition;
    public DemoQuaternion OriginalLocalRotation;
    public DemoVector3 OriginalLocalScale;
    public DemoVector3 LocalPosition;
    public DemoQuaternion LocalRotation;
    public DemoVector3 LocalScale;
    public bool Hidden;
    public bool Deleted;
    public bool IsClone;
    public string CloneId;
    public string SourceTargetKey;
    public string SourceTargetPath;
    public string SourceTargetName;
    public string PrimitiveKind;
    public string ImportedModelId;
    public ImportedModelPlayback ImportedAnimation;
    public List<ObjectLightOverride> EmbeddedLights;
    public ScreenMediaData Screen;
}
[Serializable]
internal sealed class SPTVFXWorldLightEdit
{
    public string Id;
    public string Name;
    /// <summary>
    /// These defaults apply to a new light and to any field missing from a saved light.
    /// </summary>
    public string Type = "Point";
    public float R = 1f;
    public float G = 0.94f;
    public float B = 0.82f;
    public float Intensity = 2f;
    public float Range = 20f;
    public float SpotAngle = 55f;
    public float SourceIntensity = 3f;
    public float SourceRange = 4f;
    public DemoVector3 Position;
    public DemoQuaternion Rotation;
    public bool Enabled = true;
    public string FlickerPreset = "Fluorescent";
    public float FlickerAmount = 0.35f;
    public float FlickerSpeed = 8f;
    public int FlickerSeed = 1;
    public bool FlickerEnabled;
    public DemoLightOptics Optics = new();
    public SPTVFXLightAttachment Attachment;
    /// <summary>
    /// Runtime playback state that is not saved with the document.
    /// </summary>
    [JsonIgnore]
    internal DemoLightState AuthoredLight;
    [JsonIgnore]
    internal DemoLightState AnimatedLight;
    [JsonIgnore]
    internal Vector3? AnimatedPosition;
    [JsonIgnore]
    internal Quaternion AnimatedRotation;
    [JsonIgnore]
    internal bool AnimatedVisible;
}
internal static class AuthoredObjectVisibility
{
    /// <summary>
    /// An evaluated value wins when present, and null falls back to the saved flag; for example,
    /// (null, true) gives not visible, and (false, true) gives visible.
    /// </summary>
    internal static bool Visible(bool? evaluatedHidden, bool savedHidden) => !evaluatedHidden.GetValueOrDefault(savedHidden);
}
