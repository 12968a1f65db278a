/*
 * Lets a vehicle model's paint materials be recoloured, re-glossed, dirtied and lit at runtime.
 * Discover groups the eligible material slots by cleaned material name into finishes. Apply
 * compares settings fingerprints, clones each slot's original into an owned copy and writes
 * colour, metallic and smoothness into it. It also runs at most one background dirt-map bake and
 * uploads the result on a later call. ApplyLamps drives emission and spot-light beams for lamp
 * materials. Restore and OnDestroy put the original materials back and destroy what this component
 * created.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO
{
    [DisallowMultipleComponent]
    internal sealed class DrivePaintSurface : MonoBehaviour
    {
        /// <summary>
        /// InitializeFinish runs before Discover so the body's metallic and gloss are already in
        /// settings. Lamp finishes then overwrite their settings entries with copies of their
        /// originals, so Apply owns them and ApplyLamps can light them.
        /// </summary>
        internal void InitializeCarDefaults(DemoDrivePaint settings)
        {
            InitializeFinish(transform, settings);
            Discover();
            settings.EnsureMaterials(_primary);
            foreach (var finish in _finishes)
            {
                if (finish.Value.Original.Lamp != null)
                    settings.Materials[finish.Key] = finish.Value.Original.CopyMaterial();
            }
            Apply(settings);
            ApplyLamps(true);
        }
        /// <summary>
        /// An existing surface is returned as is. Otherwise a DriveDecalShield is found or added
        /// and initialized before the new surface is attached.
        /// </summary>
        internal static DrivePaintSurface Ensure(Transform target)
        {
            var existing = target.GetComponent<DrivePaintSurface>();
            if (existing != null)
                return existing;
            (target.GetComponent<DriveDecalShield>() ?? target.gameObject.AddComponent<DriveDecalShield>()).Initialize();
            return target.gameObject.AddComponent<DrivePaintSurface>();
        }
        internal string PrimaryMaterial
        {
            get
            {
                Discover();
                return _primary;
            }
        }

        /// <summary>
        /// Removing Unity's " (Instance)" suffix lets instanced and shared copies of one material
        /// map to the same key. A null name becomes an empty string.
        /// </summary>
        internal static string Clean(string name)
        {
            return (name ?? "").Replace(" (Instance)", "");
        }

        /// <summary>
        /// Runs only once per component, because a non-null _candidates marks it as done. Renderers
        /// added afterwards are never picked up.
        /// </summary>
        private void Discover()
        {
            if (_candidates != null)
                return;
            (GetComponent<DriveDecalShield>() ?? gameObject.AddComponent<DriveDecalShield>()).Initialize();
            // The true argument includes renderers on inactive objects, so hidden parts are bound
            // as well.
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (!Eligible(material))
                        continue;
                    var key = Clean(material.name);
                    if (!_finishes.TryGetValue(key, out var finish))
                        _finishes[key] = finish = new Finish { Original = ReadOriginal(material) };
                    var lamp = renderer.GetComponent<SPTVFXImportedLamp>();
                    // When several renderers under one key carry a lamp component, the last one
                    // visited sets the finish's lamp settings.
                    if (lamp != null)
                        finish.Original.Lamp = lamp.Settings?.Copy();
                    // Only slots whose material has no main texture and whose name starts with
                    // "Imported " are projected, and only projected slots receive baked dirt maps.
                    finish.Slots.Add(new Slot
                    {
                        Renderer = renderer,
                        Index = i,
                        Original = material,
                        Lamp = lamp,
                        Projected = material.mainTexture == null && material.name.StartsWith("Imported ", StringComparison.Ordinal)
                    });
                }
            }
            // Ordinal sorting makes the candidate order, and the body key chosen from it,
            // independent of renderer order.
            _candidates = _finishes.Keys.OrderBy((string n) => n, StringComparer.Ordinal).ToArray();
            _primary = DriveDirtData.BodyPaintKey(_candidates);
            MELVERIOPlugin.Logger?.LogInfo("SPTVFX vehicle finish bound | model=" + (GetComponent<SPTVFXImportedModelRoot>()?.ModelId ?? name)
                + " | materials=" + _candidates.Length + " | lamp materials=" + _finishes.Count(p => p.Value.Original.Lamp != null)
                + " | body=" + (_primary ?? "none"));
        }

        internal string[] Candidates()
        {
            Discover();
            return _candidates;
        }

        /// <summary>
        /// Combines the world bounds of the key's enabled, active renderers. With two visible
        /// slots, the first sets the bounds and the second is encapsulated into them. Returns false
        /// for an unknown key or when nothing is visible.
        /// </summary>
        internal bool TrySelectionBounds(string key, out Bounds bounds)
        {
            Discover();
            bounds = default;
            var found = false;
            if (key == null || !_finishes.TryGetValue(key, out var finish))
                return false;
            foreach (var slot in finish.Slots)
            {
                if (slot.Renderer == null || !slot.Renderer.enabled || !slot.Renderer.gameObject.activeInHierarchy)
                    continue;
                if (found)
                    bounds.Encapsulate(slot.Renderer.bounds);
                else
                {
                    bounds = slot.Renderer.bounds;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Draws only the submesh that each slot occupies, and skips slots whose index is not below
        /// the mesh's submesh count.
        /// </summary>
        internal void DrawSelection(string key, Material overlay, CommandBuffer commands)
        {
            if (key == null || !_finishes.TryGetValue(key, out var finish))
                return;
            foreach (var slot in finish.Slots)
            {
                var renderer = slot.Renderer;
                if (renderer == null || !renderer.gameObject.activeInHierarchy)
                    continue;
                var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh != null && slot.Index < mesh.subMeshCount)
                    commands.DrawMesh(mesh, renderer.localToWorldMatrix, overlay, slot.Index);
            }
        }

        /// <summary>
        /// A material qualifies only if it has both a _Color and a _MainTex property.
        /// </summary>
        private static bool Eligible(Material m)
        {
            return m != null && m.HasProperty("_Color") && m.HasProperty("_MainTex");
        }

        /// <summary>
        /// Opacity is the colour's alpha, and metallic falls back to 0 when the shader has no
        /// _Metallic property.
        /// </summary>
        private static DemoDriveMaterial ReadOriginal(Material material)
        {
            return new DemoDriveMaterial
            {
                Opacity = material.color.a,
                Color = new DemoVector3(material.color.r, material.color.g, material.color.b),
                Metallic = material.HasProperty("_Metallic") ? Mathf.Clamp01(material.GetFloat("_Metallic")) : 0f,
                // Preserve each paint's own gloss. A dull body shell must not be made mirror-like just because it is a vehicle paint mesh.
                Smoothness = material.HasProperty("_Glossiness") ? Mathf.Clamp01(material.GetFloat("_Glossiness"))
                    : (material.HasProperty("_Shininess") ? Mathf.Clamp01(material.GetFloat("_Shininess")) : 0.65f)
            };
        }

        /// <summary>
        /// Returns a copy, so callers can edit it without touching the stored original. A null or
        /// unknown key yields a default material.
        /// </summary>
        internal DemoDriveMaterial OriginalSettings(string key)
        {
            Discover();
            return key != null && _finishes.TryGetValue(key, out var finish) ? finish.Original.CopyMaterial() : new DemoDriveMaterial();
        }

        /// <summary>
        /// A finish counts as glass when any of its slots has an original colour alpha below 1.
        /// </summary>
        internal bool IsGlass(string key)
        {
            Discover();
            return key != null && _finishes.TryGetValue(key, out var finish) && finish.Slots.Any(s => s.Original.color.a < 1f);
        }

        /// <summary>
        /// Acts only on textured imported models. It picks the body among materials with alpha of
        /// at least 0.98 and copies that material's metallic and glossiness into settings without
        /// clamping.
        /// </summary>
        internal static void InitializeFinish(Transform target, DemoDrivePaint settings)
        {
            var model = target.GetComponent<SPTVFXImportedModelRoot>();
            if (model?.Textured != true)
                return;
            settings.Dirt = 0f;
            var materials = target.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(Eligible).ToArray();
            var known = materials.Where(m => m.color.a >= 0.98f).ToArray();
            var key = DriveDirtData.BodyPaintKey(known.Select(m => Clean(m.name)));
            var paint = known.FirstOrDefault(m => Clean(m.name) == key);
            if (paint == null)
                return;
            if (paint.HasProperty("_Metallic"))
                settings.Metallic = paint.GetFloat("_Metallic");
            if (paint.HasProperty("_Glossiness"))
                settings.Smoothness = paint.GetFloat("_Glossiness");
        }

        /// <summary>
        /// Meant to be called repeatedly. Each call does a cheap fingerprint check, collects a
        /// finished bake if there is one, and may start the next bake.
        /// </summary>
        internal void Apply(DemoDrivePaint settings)
        {
            Discover();
            var fingerprint = settings.Fingerprint();
            // The fingerprint of the whole settings gates all per-finish work. Each finish's own
            // signature then limits rewrites to finishes whose material actually changed.
            if (!_ready || fingerprint != _signature)
            {
                foreach (var item in _finishes)
                {
                    var finish = item.Value;
                    // A finish without a settings entry falls back to its original when it has
                    // lamp settings, so it stays owned for emission. Otherwise any earlier
                    // override on it is restored.
                    var desired = settings.GetMaterial(item.Key, _primary) ?? (finish.Original.Lamp != null ? finish.Original : null);
                    if (desired == null)
                    {
                        if (finish.Desired != null)
                            Restore(finish);
                        continue;
                    }
                    var materialSignature = desired.Fingerprint();
                    if (finish.Desired == null || finish.Signature != materialSignature)
                    {
                        finish.Desired = desired.CopyMaterial();
                        finish.Signature = materialSignature;
                        // A bake is needed only when dirt is above zero and the finish has at
                        // least one projected slot.
                        finish.NeedsBake = desired.Dirt > 0f && finish.Slots.Any(s => s.Projected);
                        // Surface values update immediately, while maps can be rebuilt independently without hiding runtime changes.
                        ApplyMaterials(finish, false);
                        // Surface values are written without maps first. Old maps are released
                        // only when no new bake is pending, so dirty slots keep their previous
                        // maps until the new ones arrive.
                        if (!finish.NeedsBake)
                            ReleaseMaps(finish);
                    }
                }
                _ready = true;
                _signature = fingerprint;
            }
            // Collect only a completed baking task on the main thread.
            if (_bake != null)
            {
                // While a bake is still running, this returns early, which also stops a second
                // bake from starting.
                if (!_bake.IsCompleted)
                    return;
                // A result is uploaded only if the finish still wants a bake and its signature
                // matches the one captured at start. A stale result is dropped, and NeedsBake
                // stays set, so the finish is baked again below.
                if (_bake.IsFaulted)
                {
                    MELVERIOPlugin.Logger.LogWarning("Vehicle finish generation failed: " + _bake.Exception.GetBaseException().Message);
                    // After a failure, the next bake waits two seconds of unscaled time. NeedsBake
                    // is left set, so the bake is retried.
                    _nextBake = Time.unscaledTime + 2f;
                }
                else if (_baking.Desired != null && _baking.NeedsBake && _baking.Signature == _bakeSignature)
                {
                    if (_baking.Albedo == null)
                    {
                        // Both maps are created once per finish and reused by later bakes. The
                        // surface map is linear because it stores values, not colours.
                        _baking.Albedo = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, true) { name = "Drive dirt albedo", wrapMode = TextureWrapMode.Clamp };
                        _baking.Surface = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, true, true) { name = "Drive dirt surface", wrapMode = TextureWrapMode.Clamp };
                    }
                    var result = _bake.Result;
                    _baking.Albedo.SetPixels32(result.Colors);
                    // Apply(true, false) rebuilds the mipmaps and keeps the pixels readable for
                    // the next upload.
                    _baking.Albedo.Apply(true, false);
                    _baking.Surface.SetPixels32(result.Values);
                    _baking.Surface.Apply(true, false);
                    ApplyMaterials(_baking, true);
                    _baking.NeedsBake = false;
                }
                // Clearing both fields lets this same call go on to start another bake.
                _bake = null;
                _baking = null;
            }
            // Start at most one background productive job per controller per cooldown period.
            if (Time.unscaledTime < _nextBake)
                return;
            // Picks the first finish that needs a bake, so finishes are baked one at a time.
            var finishToBake = (Finish)null;
            foreach (var finish in _finishes.Values)
                if (finish.NeedsBake) { finishToBake = finish; break; }
            if (finishToBake == null)
                return;
            _baking = finishToBake;
            _bakeSignature = finishToBake.Signature;
            // At least 0.15 seconds must pass between bake starts.
            _nextBake = Time.unscaledTime + 0.15f;
            // The task works on a copy of the material and a Color built here, so it uses no
            // finish fields and no Unity objects.
            var captured = finishToBake.Desired.CopyMaterial();
            var factoryColor = captured.OverrideColor ? captured.Color : finishToBake.Original.Color;
            var baseColor = new Color(factoryColor.X, factoryColor.Y, factoryColor.Z, 1f);
            _bake = Task.Run(() =>
            {
                var maps = new BakedMaps { Colors = new Color32[MapSize * MapSize], Values = new Color32[MapSize * MapSize] };
                DriveDirtData.Bake(maps.Colors, maps.Values, MapSize, baseColor, captured);
                return maps;
            });
        }

        /// <summary>
        /// Rebuilds each owned copy from its original on every call, so values from an earlier call
        /// never pile up.
        /// </summary>
        private static void ApplyMaterials(Finish finish, bool mapped)
        {
            var desired = finish.Desired;
            foreach (var slot in finish.Slots)
            {
                if (slot.Renderer == null || slot.Original == null) continue;
                // A slot skipped here gets no owned copy, so ApplyLamps and Restore leave that
                // slot alone as well.
                if (slot.Owned == null)
                {
                    // Preserve EFT/SPT vehicle materials that were assigned after this controller was created.
                    var materials = slot.Renderer.sharedMaterials;
                    if (slot.Index >= materials.Length || materials[slot.Index] != slot.Original) continue;
                    slot.Owned = new Material(slot.Original) { name = slot.Original.name + " / Drive finish" };
                    materials[slot.Index] = slot.Owned;
                    slot.Renderer.sharedMaterials = materials;
                }
                var material = slot.Owned;
                material.CopyPropertiesFromMaterial(slot.Original);
                material.renderQueue = slot.Original.renderQueue;
                // Copying properties from the original wipes the emission, so the lamp state is
                // marked for rewriting by the next ApplyLamps.
                slot.LampDirty = true;
                var color = desired.OverrideColor
                    ? new Color(desired.Color.X, desired.Color.Y, desired.Color.Z, slot.Original.color.a)
                    : slot.Original.color;
                // Opacity affects only materials that were already transparent, and only when
                // Opacity is non-negative.
                if (slot.Original.color.a < 1f && desired.Opacity >= 0f)
                    color.a = desired.Opacity;
                material.color = color;
                if (mapped && slot.Projected)
                {
                    // The baked albedo already contains the base colour, so the tint becomes white
                    // and only the alpha is kept.
                    material.color = new Color(1f, 1f, 1f, color.a);
                    material.SetTexture("_MainTex", finish.Albedo);
                    if (material.HasProperty("_MetallicGlossMap"))
                    {
                        material.SetTexture("_MetallicGlossMap", finish.Surface);
                        material.EnableKeyword("_METALLICGLOSSMAP");
                        if (material.HasProperty("_GlossMapScale"))
                            material.SetFloat("_GlossMapScale", 1f);
                    }
                }
                if (material.HasProperty("_Metallic"))
                    material.SetFloat("_Metallic", desired.Metallic);
                // Dirt lowers smoothness by up to 40%. For example, smoothness 0.8 with dirt 0.5
                // gives 0.8 × (1 − 0.2) = 0.64.
                var smoothness = desired.Smoothness * (1f - desired.Dirt * 0.4f);
                // When updating only surface values, avoid mixing one slider with the original metallic texture.
                if (!mapped && !slot.Projected && material.HasProperty("_MetallicGlossMap") && material.GetTexture("_MetallicGlossMap") != null)
                {
                    // If metallic has changed, the map is removed so the slider value takes
                    // effect. Otherwise the gloss map is scaled: a target of 0.64 against an
                    // original glossiness of 0.8 gives a scale of 0.8.
                    if (Math.Abs(desired.Metallic - slot.Original.GetFloat("_Metallic")) > 0.0001f)
                    {
                        material.SetTexture("_MetallicGlossMap", null);
                        material.DisableKeyword("_METALLICGLOSSMAP");
                    }
                    else if (material.HasProperty("_GlossMapScale"))
                        material.SetFloat("_GlossMapScale", smoothness / Math.Max(0.01f, slot.Original.GetFloat("_Glossiness")));
                }
                if (material.HasProperty("_Glossiness"))
                    material.SetFloat("_Glossiness", smoothness);
                if (material.HasProperty("_Shininess"))
                    material.SetFloat("_Shininess", smoothness);
            }
        }

        private static void ReleaseMaps(Finish finish)
        {
            if (finish.Albedo != null)
                UnityEngine.Object.Destroy(finish.Albedo);
            if (finish.Surface != null)
                UnityEngine.Object.Destroy(finish.Surface);
            finish.Albedo = finish.Surface = null;
        }

        /// <summary>
        /// The original material goes back only if the renderer still shows the owned copy.
        /// Clearing Desired makes the next Apply treat the finish as new.
        /// </summary>
        private static void Restore(Finish finish)
        {
            foreach (var slot in finish.Slots)
            {
                if (slot.Renderer != null)
                {
                    var materials = slot.Renderer.sharedMaterials;
                    if (slot.Index < materials.Length && materials[slot.Index] == slot.Owned)
                    {
                        materials[slot.Index] = slot.Original;
                        slot.Renderer.sharedMaterials = materials;
                    }
                }
                if (slot.Owned != null)
                    UnityEngine.Object.Destroy(slot.Owned);
                if (slot.Beams != null)
                {
                    foreach (var beam in slot.Beams)
                        if (beam != null)
                            UnityEngine.Object.Destroy(beam.gameObject);
                }
                slot.Beams = null;
                slot.Owned = null;
            }
            finish.Desired = null;
            finish.NeedsBake = false;
            ReleaseMaps(finish);
        }

        /// <summary>
        /// Puts back every slot's original material and frees the cookie texture, which is shared
        /// by every headlight beam.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var finish in _finishes.Values)
                Restore(finish);
            if (_headlightCookie != null)
                UnityEngine.Object.Destroy(_headlightCookie);
        }
        /// <summary>
        /// Built lazily and cached. Pixel coordinates map to −1..1, so x = 0 gives −1 and x = 127
        /// gives 1. The Cookie value times 255 becomes the alpha.
        /// </summary>
        private Texture2D HeadlightCookie()
        {
            if (_headlightCookie != null)
                return _headlightCookie;
            var pixels = new Color32[128 * 128];
            for (var y = 0; y < 128; y++)
                for (var x = 0; x < 128; x++)
                {
                    var value = (byte)Math.Round(VehicleLampBeam.Cookie(x / 127f * 2 - 1, y / 127f * 2 - 1) * 255);
                    pixels[y * 128 + x] = new Color32(255, 255, 255, value);
                }
            _headlightCookie = new Texture2D(128, 128, TextureFormat.RGBA32, true, true) { name = "Vehicle low beam", wrapMode = TextureWrapMode.Clamp };
            _headlightCookie.SetPixels32(pixels);
            _headlightCookie.Apply(true, true);
            return _headlightCookie;
        }

        /// <summary>
        /// At most eight beams are enabled per call across all finishes. Emission is rewritten only
        /// when the lamp state changes, and beam placement also when the scale changes.
        /// </summary>
        internal void ApplyLamps(bool switchedOn, bool braking = false)
        {
            var budget = 8;
            var scale = Mathf.Abs(transform.lossyScale.x);
            foreach (var finish in _finishes.Values)
            {
                // Uses the desired lamp settings when present, otherwise the original ones.
                var lamp = finish.Desired?.Lamp ?? finish.Original.Lamp;
                var lampSignature = lamp?.Fingerprint() ?? 0;
                foreach (var slot in finish.Slots)
                {
                    if (slot.Owned == null || slot.Renderer == null) continue;
                    var update = slot.LampDirty || slot.LampSignature != lampSignature || slot.LampOn != switchedOn || slot.LampBraking != braking;
                    // A scale change alone does not rewrite emission, but it does re-place the
                    // beams, because beam range depends on scale.
                    var moved = update || slot.LampScale != scale;
                    slot.LampDirty = false;
                    slot.LampSignature = lampSignature;
                    slot.LampOn = switchedOn;
                    slot.LampBraking = braking;
                    slot.LampScale = scale;
                    if (update && lamp != null && slot.Owned.HasProperty("_EmissionColor"))
                    {
                        slot.Owned.EnableKeyword("_EMISSION");
                        // Without an emission map, the main texture is used, so the glow follows
                        // the lamp's texture pattern.
                        if (slot.Owned.GetTexture("_EmissionMap") == null)
                            slot.Owned.SetTexture("_EmissionMap", slot.Original.mainTexture);
                        var color = lamp.Color;
                        var glow = lamp.Glow * lamp.Gain(switchedOn, braking);
                        slot.Owned.SetColor("_EmissionColor", new Color(color.X * glow, color.Y * glow, color.Z * glow, 1f));
                    }
                    var renderable = lamp?.Projects(switchedOn) == true && slot.Renderer.enabled && slot.Renderer.gameObject.activeInHierarchy;
                    if (renderable && slot.Beams == null && budget > 0)
                    {
                        // A new slot gets at most two beams, or fewer if less budget remains.
                        CreateLampBeams(slot, Math.Min(2, budget), lamp.Kind);
                        moved = true;
                    }
                    if (slot.Beams != null)
                        foreach (var beam in slot.Beams)
                        {
                            if (beam == null)
                                continue;
                            // Each enabled beam uses up one unit of budget. With five slots of two
                            // beams each, the first four slots light eight beams and the fifth
                            // stays off.
                            var active = renderable && budget > 0;
                            if (beam.enabled != active)
                                beam.enabled = active;
                            if (active)
                                budget--;
                            if (moved && lamp != null)
                            {
                                var headlight = lamp.Kind == VehicleLampKind.Headlight;
                                // Headlights point forward; other lamps are turned 180° to face
                                // backward. All are tilted down by AimDown.
                                beam.transform.localRotation = Quaternion.Euler(lamp.AimDown, headlight ? 0 : 180, 0);
                                beam.color = new Color(lamp.Color.X, lamp.Color.Y, lamp.Color.Z, 1f);
                                beam.intensity = lamp.Beam * lamp.Gain(switchedOn, braking);
                                // Range is scaled by the absolute x scale so beam reach follows
                                // the model's size.
                                beam.range = lamp.Range * scale;
                                beam.spotAngle = lamp.Angle;
                                beam.cookie = headlight ? HeadlightCookie() : null;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Uses the lamp's own centres when given. Otherwise it derives beam positions from the
        /// mesh bounds, expressed in this object's local space.
        /// </summary>
        private void CreateLampBeams(Slot slot, int max, VehicleLampKind kind)
        {
            var centers = slot.Lamp?.Centers;
            var filter = slot.Renderer.GetComponent<MeshFilter>();
            if ((centers == null || centers.Length == 0) && filter?.sharedMesh == null)
                return;
            if (centers == null || centers.Length == 0)
            {
                var bounds = filter.sharedMesh.bounds;
                var localCenter = transform.InverseTransformPoint(filter.transform.TransformPoint(bounds.center));
                var localLeft = transform.InverseTransformPoint(filter.transform.TransformPoint(bounds.center - Vector3.right * bounds.extents.x));
                var width = Math.Abs(transform.InverseTransformPoint(filter.transform.TransformPoint(bounds.center + Vector3.right * bounds.extents.x)).x - localLeft.x);
                var farthest = float.MinValue;
                var nearest = float.MaxValue;
                for (var i = 0; i < 8; i++)
                {
                    // The bits of i pick the sign on each axis, so i = 0 to 7 visits all eight
                    // corners of the bounds box.
                    var point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(i % 2 == 0 ? -1 : 1, i % 4 < 2 ? -1 : 1, i % 8 < 4 ? -1 : 1));
                    var z = transform.InverseTransformPoint(filter.transform.TransformPoint(point)).z;
                    farthest = Math.Max(farthest, z);
                    nearest = Math.Min(nearest, z);
                }
                // Headlights sit 0.08 in front of the farthest corner, and other lamps sit 0.08
                // behind the nearest one.
                localCenter.z = kind == VehicleLampKind.Headlight ? farthest + 0.08f : nearest - 0.08f;
                // A lamp mesh wider than 0.8 and centred near the middle is split into two beams
                // at ±0.32 × width. For width 1.5 and centre x 0.1, the beams sit at x −0.38 and
                // 0.58.
                centers = width > 0.8f && Math.Abs(localCenter.x) < width * 0.25f
                    ? new[] { localCenter + Vector3.left * width * 0.32f, localCenter + Vector3.right * width * 0.32f }
                    : new[] { localCenter };
            }
            slot.Beams = new Light[Math.Min(max, centers.Length)];
            for (var i = 0; i < slot.Beams.Length; i++)
            {
                var lightObject = new GameObject("Vehicle lamp beam");
                lightObject.transform.SetParent(transform, false);
                lightObject.transform.localPosition = centers[i];
                var light = lightObject.AddComponent<Light>();
                light.type = LightType.Spot;
                // Beams start disabled. ApplyLamps enables them within its budget.
                light.enabled = false;
                slot.Beams[i] = light;
                light.shadows = LightShadows.Soft;
                light.shadowStrength = 1f;
                light.shadowBias = 0.035f;
                light.shadowNormalBias = 0.2f;
                light.shadowNearPlane = 0.05f;
                light.renderMode = LightRenderMode.ForcePixel;
            }
        }

        /// <summary>
        /// Only switches the beams off. The next ApplyLamps turns them back on within budget.
        /// </summary>
        private void OnDisable()
        {
            foreach (var finish in _finishes.Values)
                foreach (var slot in finish.Slots)
                    if (slot.Beams != null)
                        foreach (var beam in slot.Beams)
                            if (beam != null)
                                beam.enabled = false;
        }

        private sealed class Finish
        {
            internal DemoDriveMaterial Original;
            internal DemoDriveMaterial Desired;
            /// <summary>
            /// Fingerprint of Desired, which Apply uses to skip finishes whose material has not
            /// changed.
            /// </summary>
            internal int Signature;
            internal bool NeedsBake;
            internal Texture2D Albedo;
            internal Texture2D Surface;
            internal readonly List<Slot> Slots = new List<Slot>();
        }

        private sealed class Slot
        {
            internal Renderer Renderer;
            internal int Index;
            internal Material Original;
            internal Material Owned;
            internal bool Projected;
            internal SPTVFXImportedLamp Lamp;
            internal Light[] Beams;
            internal bool LampOn;
            internal bool LampBraking;
            internal int LampSignature;
            internal float LampScale;
            /// <summary>
            /// Starts true so the first ApplyLamps writes emission.
            /// </summary>
            internal bool LampDirty = true;
        }

        private sealed class BakedMaps
        {
            internal Color32[] Colors;
            internal Color32[] Values;
        }
        /// <summary>
        /// Each map holds 256 × 256 = 65,536 pixels.
        /// </summary>
        private const int MapSize = 256;

        private readonly Dictionary<string, Finish> _finishes = new Dictionary<string, Finish>(StringComparer.Ordinal);
        private Texture2D _headlightCookie;

        /// <summary>
        /// Stays null until Discover has run.
        /// </summary>
        private string[] _candidates;
        private string _primary;
        private int _signature;
        /// <summary>
        /// False until the first Apply, so that call always processes every finish.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Unscaled time before which no new bake may start.
        /// </summary>
        private float _nextBake;
        private Task<BakedMaps> _bake;
        private Finish _baking;
        /// <summary>
        /// The finish's signature when its bake started, compared with its current signature when
        /// the result is collected.
        /// </summary>
        private int _bakeSignature;
    }
}
