/*
 * Edits the screen media of the selected world object in a modal window. The window works on a
 * draft copy of the media data, and the draft reaches the world editor only through Apply.
 * OpenScreenMedia chooses the target's renderers, picks a starting surface when the draft has
 * none, and wires each control to change _screenMediaDraft and then call RefreshScreenMediaUi,
 * which rewrites the labels from the draft. The key buttons add timed play, pause, stop or source
 * keys at the playhead to a validated copy of the draft. The screen-fit fields edit the position,
 * rotation and size of an overlay rectangle, previewed live through the target's
 * ScreenMediaRuntime, while _screenFitSync keeps slider callbacks from writing back during
 * refreshes.
 */
using AnimationSystem.Types;
using Comfort.Common;
using EFT;
using EFT.UI.Screens;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine.UI;
using BepInEx;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private void OpenScreenMedia()
        {
            var selection = SPTVFXWorldEditorController.GetSelectionParameters();
            // Returns with no message when nothing is selected, when a light is selected, or when
            // several objects are selected.
            if (selection == null || selection.IsLight || selection.Multiple) return;
            CloseWorkspaceConfirmation();
            _screenMediaTarget = SPTVFXWorldEditorController.MediaTarget;
            // Inactive children are included, and helper, particle and line renderers are left
            // out; this array is also the list the surface menu offers later.
            var renderers = _screenMediaTarget.GetComponentsInChildren<Renderer>(true).Where(r => r.GetComponent<ScreenMediaHelper>() == null && r is not ParticleSystemRenderer && r is not LineRenderer).ToArray();
            // An empty list is treated as a model that has not finished loading, so the user is
            // told to wait instead of seeing an empty surface menu.
            if (renderers.Length == 0) { ShowEditorNotification("Wait for the model to load before choosing its screen.", true); return; }
            // _screenMediaOriginal is a copy of the saved media, or null when there is none. The
            // draft is a further copy, so edits touch neither until Apply, and a fresh
            // ScreenMediaData starts the draft when nothing is saved.
            _screenMediaOriginal = SPTVFXWorldEditorController.SelectedMedia?.Copy();
            _screenMediaDraft = _screenMediaOriginal?.Copy() ?? new ScreenMediaData();
            // -1 means no key is selected. Every index use below checks it against Keys.Count.
            _screenMediaKeyIndex = -1;
            if (_screenMediaDraft.RendererPath == null)
            {
                // Sorting on a bool puts renderers whose name or material names contain screen,
                // display, lcd or monitor first. The sort is stable, so the earliest match wins,
                // and the first renderer is used when none match; with "Body" and "TV_Screen",
                // TV_Screen is chosen.
                var best = renderers.OrderByDescending(r => new[] { "screen", "display", "lcd", "monitor" }.Any(word => (r.name + " " + string.Join(" ", r.sharedMaterials.Where(m => m != null).Select(m => m.name))).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)).First();
                _screenMediaDraft.RendererPath = ObjectLightOverride.Address(_screenMediaTarget, best.transform);
                // The material search checks screen, display and lcd only. FindIndex gives -1 when
                // nothing matches, and the next line turns that into slot 0.
                var materialIndex = Array.FindIndex(best.sharedMaterials, m => m != null && new[] { "screen", "display", "lcd" }.Any(word => m.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0));
                _screenMediaDraft.Material = Math.Max(0, materialIndex);
                // The overlay rectangle is fitted here even while Overlay is off, so switching to
                // rectangle mode starts from fitted values.
                FitScreenMediaRectangle(best);
            }
            _screenMediaWindow = BuildEditorModal("TV screen media", new Vector2(620, 748), "SCREEN MEDIA / " + selection.Name, CloseScreenMedia, out _screenMediaCard, true);
            // An own canvas with override sorting at order 32766 draws the window above other
            // canvases. The GraphicRaycaster lets its controls receive pointer input.
            var canvas = _screenMediaWindow.gameObject.AddComponent<Canvas>(); canvas.overrideSorting = true; canvas.sortingOrder = 32766;
            _screenMediaWindow.gameObject.AddComponent<GraphicRaycaster>();
            Text("Source help", _screenMediaCard, "Photo, local video, YouTube, or direct video URL", 12, FontStyle.Normal, TextColor, 18, 48, 580, 24);
            _screenMediaSource = TextInput(_screenMediaCard, "File path or https://…", 18, 78, 466, 32);
            _screenMediaSource.text = _screenMediaDraft.Source ?? "";
            // The window is captured before the await, and the picked path is written only if that
            // same window is still open. Picker errors are shown as notifications.
            Button(_screenMediaCard, "Browse…", 492, 78, 110, 32, async () => { try { var owner = _screenMediaWindow; var path = await PickImportPath("media", CancellationToken.None); if (owner != null && owner == _screenMediaWindow && !string.IsNullOrEmpty(path)) _screenMediaSource.text = path; } catch (Exception e) { ShowEditorNotification(e.Message, true); } });
            // The button variable is declared first so the click lambda can anchor the choice menu
            // to its own button.
            Button mode = null; mode = Button(_screenMediaCard, "", 18, 124, 226, 32, () => SPTVFXChoiceMenu.Show(mode.transform as RectTransform, _font, new[] { Choice("Use model screen material", () => { _screenMediaDraft.Overlay = false; RefreshScreenMediaUi(); }), Choice("Fit a screen rectangle", () => { _screenMediaDraft.Overlay = true; RefreshScreenMediaUi(); }) }));
            _screenModeLabel = mode.GetComponentInChildren<TextMeshProUGUI>();
            // Offers one choice per material slot of every renderer, labelled "renderer / material
            // [slot]", with "Material" for a null slot. Choosing stores the renderer's address
            // path and the slot index.
            Button surface = null; surface = Button(_screenMediaCard, "", 252, 124, 350, 32, () => SPTVFXChoiceMenu.Show(surface.transform as RectTransform, _font, renderers.SelectMany(r => r.sharedMaterials.Select((m,i) => Choice(r.name + " / " + (m?.name ?? "Material") + " [" + i + "]", () => { _screenMediaDraft.RendererPath = ObjectLightOverride.Address(_screenMediaTarget, r.transform); _screenMediaDraft.Material = i; RefreshScreenMediaUi(); })))));
            _screenSurfaceLabel = surface.GetComponentInChildren<TextMeshProUGUI>();
            _screenLoopLabel = Button(_screenMediaCard, "", 18, 170, AnimatorRulerTop, BoneCamRowHeight, () => { _screenMediaDraft.Loop = !_screenMediaDraft.Loop; RefreshScreenMediaUi(); }).GetComponentInChildren<TextMeshProUGUI>();
            _screenFlipLabel = Button(_screenMediaCard, "", AnimatorBodyTop, 170, AnimatorRulerTop, BoneCamRowHeight, () => { _screenMediaDraft.Flip = !_screenMediaDraft.Flip; RefreshScreenMediaUi(); }).GetComponentInChildren<TextMeshProUGUI>();
            // Volume is clamped to 0–1. Start time and media offset below are stored as typed.
            MediaNumber(_screenMediaCard, "Volume 0–1", 298, 170, _screenMediaDraft.Volume, v => _screenMediaDraft.Volume = Mathf.Clamp01(v));
            MediaNumber(_screenMediaCard, "Start time", 18, 214, _screenMediaDraft.Start, v => _screenMediaDraft.Start = v);
            MediaNumber(_screenMediaCard, "Media offset", 298, 214, _screenMediaDraft.Offset, v => _screenMediaDraft.Offset = v);
            _screenGlowLabel = Button(_screenMediaCard, "", 18, 258, 226, BoneCamRowHeight, () => { _screenMediaDraft.Glow = !_screenMediaDraft.Glow; RefreshScreenMediaUi(); }).GetComponentInChildren<TextMeshProUGUI>();
            Button direction = null; direction = Button(_screenMediaCard, "", 252, 258, 350, BoneCamRowHeight, () => SPTVFXChoiceMenu.Show(direction.transform as RectTransform, _font, new[] { Choice("Screen front", () => { _screenMediaDraft.GlowReverse = false; RefreshScreenMediaUi(); }), Choice("Reverse direction", () => { _screenMediaDraft.GlowReverse = true; RefreshScreenMediaUi(); }) }));
            _screenGlowDirectionLabel = direction.GetComponentInChildren<TextMeshProUGUI>();
            // Glow strength is clamped to 0–100, and glow reach below to 0.1–100 m.
            MediaNumber(_screenMediaCard, "Glow strength", 18, 298, _screenMediaDraft.GlowStrength, v => _screenMediaDraft.GlowStrength = Mathf.Clamp(v, 0f, 100f));
            MediaNumber(_screenMediaCard, "Glow reach (m)", 298, 298, _screenMediaDraft.GlowRange, v => _screenMediaDraft.GlowRange = Mathf.Clamp(v, .1f, 100f));
            _screenRectangleFields = Top("Screen fit", _screenMediaCard, 18, WorkspaceTimelineHeight, 584, 238);
            var fitLabels = new[] { "X", "Y", "Z", "Pitch", "Yaw", "Roll", "Width", "Height" };
            // Lays out eight fields in two columns and rows 54 apart; Roll (i = 5) lands at x 292,
            // y 108. Fields 0–2 are position, 3–5 Euler angles, and 6–7 width and height. `field`
            // copies i for each closure. Typed text counts only when it parses as a finite
            // invariant-culture float, and slider writes are ignored while _screenFitSync is set.
            for (var i = 0; i < 8; i++) { var field = i; var x = i % 2 * 292f; var y = i / 2 * 54f; Text(fitLabels[i], _screenRectangleFields, fitLabels[i], 11, FontStyle.Normal, TextColor, x, y, 120, AnimatorRowHeight); var input = _screenFitInputs[i] = TextInput(_screenRectangleFields, "", x + 128, y, 136, AnimatorRowHeight); input.onEndEdit.AddListener(v => { if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && ActorAnimationData.Finite(value)) { SetScreenFitValue(field, value); RefreshScreenFitControls(); } }); _screenFitSliders[i] = BuildInspectorSlider(_screenRectangleFields, x + 4, y + BoneCamRowHeight, 260, -1, 1, () => { }, value => { if (!_screenFitSync) SetScreenFitValue(field, value); }, RefreshScreenFitControls); }
            // Refits from the currently chosen surface. If the path no longer resolves, the fit
            // gets null and leaves the values unchanged.
            Button(_screenRectangleFields, "Fit selected surface", 0, 216, 264, AnimatorRowHeight, () => { FitScreenMediaRectangle(ScreenMediaRuntime.Resolve(_screenMediaTarget, _screenMediaDraft.RendererPath)?.GetComponent<Renderer>()); PreviewScreenFit(); RefreshScreenFitControls(); });
            Button(_screenMediaCard, "Key play", 18, 586, 140, BoneCamRowHeight, () => KeyScreenMedia("play"));
            Button(_screenMediaCard, "Key pause", 166, 586, 140, BoneCamRowHeight, () => KeyScreenMedia("pause"));
            Button(_screenMediaCard, "Key stop", 314, 586, 140, BoneCamRowHeight, () => KeyScreenMedia("stop"));
            Button(_screenMediaCard, "Key source", 462, 586, 140, BoneCamRowHeight, () => KeyScreenMedia("source"));
            // Lists keys as time, Play or Hold, and source file name. Choosing one stores its
            // index for display and removal.
            Button keys = null; keys = Button(_screenMediaCard, "", 18, 624, 432, BoneCamRowHeight, () => SPTVFXChoiceMenu.Show(keys.transform as RectTransform, _font, _screenMediaDraft.Keys.Select((key,index) => Choice(key.Time.ToString("0.###", CultureInfo.InvariantCulture) + " s · " + (key.Playing ? "Play" : "Hold") + " · " + Path.GetFileName(key.Source), () => { _screenMediaKeyIndex = index; RefreshScreenMediaUi(); }))));
            _screenMediaKeysLabel = keys.GetComponentInChildren<TextMeshProUGUI>(); _screenMediaKeysButton = keys;
            // Removes only a valid selected key, then clears the selection.
            _screenRemoveKeyButton = Button(_screenMediaCard, "Remove key", 462, 624, 140, BoneCamRowHeight, () => { if (_screenMediaKeyIndex >= 0 && _screenMediaKeyIndex < _screenMediaDraft.Keys.Count) { _screenMediaDraft.Keys.RemoveAt(_screenMediaKeyIndex); _screenMediaKeyIndex = -1; RefreshScreenMediaUi(); } });
            Text("Key guidance", _screenMediaCard, "Keys use the playhead. Key source uses the file above and media offset. Apply saves edits.", 11, FontStyle.Normal, Muted, 18, 658, 584, 24);
            _screenMediaStatus = Text("Media status", _screenMediaCard, "", 11, FontStyle.Normal, TextColor, 18, 682, 584, 20);
            // Binds the status label to the target object it reports on.
            _screenMediaStatus.gameObject.AddComponent<ScreenMediaStatusLabel>().Target = _screenMediaTarget;
            // Clears the applied media at once, without Apply, and closes the window.
            Button(_screenMediaCard, "Remove media", 18, 704, 150, 32, () => { SPTVFXWorldEditorController.SetScreenMedia(_screenMediaTarget, null); CloseScreenMedia(); });
            Button(_screenMediaCard, "Apply", 184, 704, 202, 32, ApplyScreenMediaUi);
            Button(_screenMediaCard, "Close", 402, 704, 200, 32, CloseScreenMedia);
            // The first refresh fills every blank label, and SetAsLastSibling brings the window in
            // front of its siblings.
            RefreshScreenMediaUi(); _screenMediaWindow.SetAsLastSibling();
        }
        /// <summary>
        /// Builds a label and an input showing the value in invariant "0.###" form, so 1.23456
        /// shows as "1.235". Text that does not parse to a finite number leaves the draft
        /// unchanged.
        /// </summary>
        private void MediaNumber(Transform parent, string label, float x, float y, float value, Action<float> change)
        {
            Text(label, parent, label, 11, FontStyle.Normal, TextColor, x, y, 120, 28);
            var input = TextInput(parent, "", x + 128, y, 136, 28);
            input.text = value.ToString("0.###", CultureInfo.InvariantCulture);
            input.onEndEdit.AddListener(s => { if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && ActorAnimationData.Finite(v)) change(v); });
        }
        /// <summary>
        /// Rebuilds labels and button states from the draft and key index alone. Each control calls
        /// it after changing the draft.
        /// </summary>
        private void RefreshScreenMediaUi()
        {
            _screenMediaKeysButton.interactable = _screenMediaDraft.Keys.Count > 0;
            _screenRemoveKeyButton.interactable = _screenMediaKeyIndex >= 0 && _screenMediaKeyIndex < _screenMediaDraft.Keys.Count;
            // With a valid selection this shows the key's time; otherwise it shows the key count,
            // such as "Media keys (3)".
            _screenMediaKeysLabel.text = _screenMediaKeyIndex >= 0 && _screenMediaKeyIndex < _screenMediaDraft.Keys.Count ? "Selected key: " + _screenMediaDraft.Keys[_screenMediaKeyIndex].Time.ToString("0.###", CultureInfo.InvariantCulture) + " s" : "Media keys (" + _screenMediaDraft.Keys.Count + ")";
            _screenGlowLabel.text = _screenMediaDraft.Glow ? "Screen glow: on" : "Screen glow: off";
            _screenGlowDirectionLabel.text = _screenMediaDraft.GlowReverse ? "Glow: reverse direction" : "Glow: screen front";
            _screenModeLabel.text = _screenMediaDraft.Overlay ? "Fit a screen rectangle" : "Model screen material";
            // Resolves the stored path back to a renderer. If nothing resolves, the label reads
            // "Choose surface".
            var renderer = ScreenMediaRuntime.Resolve(_screenMediaTarget, _screenMediaDraft.RendererPath)?.GetComponent<Renderer>();
            _screenSurfaceLabel.text = (renderer?.name ?? "Choose surface") + " / material " + _screenMediaDraft.Material;
            // The rectangle fields are visible only in overlay mode.
            _screenRectangleFields.gameObject.SetActive(_screenMediaDraft.Overlay);
            RefreshScreenFitControls();
            _screenLoopLabel.text = _screenMediaDraft.Loop ? "Loop: on" : "Loop: off";
            _screenFlipLabel.text = _screenMediaDraft.Flip ? "Mirror: on" : "Mirror: off";
        }
        /// <summary>
        /// Works on a copy of the draft, so a failed Validate or sample leaves the draft as it was
        /// and shows the error.
        /// </summary>
        private void KeyScreenMedia(string action)
        {
            try
            {
                var source = MediaSource.Normalize(_screenMediaSource.text);
                var draft = _screenMediaDraft.Copy();
                // Typed text becomes the draft's source only when the draft has none. Otherwise
                // only a "source" key uses the typed source.
                if (string.IsNullOrWhiteSpace(draft.Source)) draft.Source = source;
                draft.Validate();
                // A negative playhead is keyed at 0.
                var time = Mathf.Max(0, CurrentPlayhead);
                var sample = draft.Sample(time);
                // play and pause keep the sampled source and position, and only play keeps
                // playing. stop keys position 0 and holds. source keys the typed source at the
                // offset, floored at 0 (an offset of -2 gives 0), and plays.
                var key = new ScreenMediaKey { Time = time, Source = action == "source" ? source : sample.Source, Position = action == "stop" ? 0 : action == "source" ? Mathf.Max(0, draft.Offset) : (float)sample.Position, Playing = action == "play" || action == "source" };
                // A key within 0.0001 s of the new time is replaced, and the list is sorted by
                // time before validating again.
                draft.Keys.RemoveAll(k => Mathf.Abs(k.Time - time) < .0001f); draft.Keys.Add(key); draft.Keys.Sort((a,b) => a.Time.CompareTo(b.Time)); draft.Validate();
                // IndexOf finds the inserted key by reference, so the new key becomes the
                // selection.
                _screenMediaDraft = draft; _screenMediaSource.text = draft.Source; _screenMediaKeyIndex = _screenMediaDraft.Keys.IndexOf(key); RefreshScreenMediaUi();
            }
            catch (Exception e) { ShowEditorNotification(e.Message, true); }
        }

        /// <summary>
        /// Maps field 0–2 to position x/y/z, 3–5 to Euler x/y/z, and 6–7 to scale x/y, with a 0.001
        /// minimum on scale. Rotation goes through Euler angles and back, so the stored quaternion
        /// may express the same turn with different angles.
        /// </summary>
        private void SetScreenFitValue(int field, float value)
        {
            var v = field < 3 ? (Vector3)_screenMediaDraft.Position : field < 6 ? ((Quaternion)_screenMediaDraft.Rotation).eulerAngles : (Vector3)_screenMediaDraft.Scale;
            v[field < 6 ? field % 3 : field - 6] = field >= 6 ? Mathf.Max(.001f, value) : value;
            if (field < 3) _screenMediaDraft.Position = (DemoVector3)v;
            else if (field < 6) _screenMediaDraft.Rotation = (DemoQuaternion)Quaternion.Euler(v);
            else _screenMediaDraft.Scale = (DemoVector3)v;
            _screenFitInputs[field].SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture)); PreviewScreenFit();
        }

        /// <summary>
        /// Pushes the draft layout to the target's runtime for a live preview. It does nothing if
        /// the target has no ScreenMediaRuntime.
        /// </summary>
        private void PreviewScreenFit() { _screenMediaTarget?.GetComponent<ScreenMediaRuntime>()?.UpdateLayout(_screenMediaDraft); }

        private void RefreshScreenFitControls()
        {
            // While this flag is set, slider change callbacks skip writing. The finally block
            // clears it even if a refresh throws.
            _screenFitSync = true;
            try
            {
                for (var i = 0; i < 8; i++)
                {
                    // Skips slots whose controls have not been built yet.
                    if (_screenFitInputs[i] == null || _screenFitSliders[i] == null) continue;
                    var v = i < 3 ? (Vector3)_screenMediaDraft.Position : i < 6 ? ((Quaternion)_screenMediaDraft.Rotation).eulerAngles : (Vector3)_screenMediaDraft.Scale;
                    var value = v[i < 6 ? i % 3 : i - 6];
                    // Shows angles in -180..180, so 350 becomes -10.
                    if (i >= 3 && i < 6) value = Mathf.DeltaAngle(0, value);
                    _screenFitInputs[i].SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture));
                    // Position sliders span ±0.5 around the current value and re-centre on each
                    // refresh. Angle sliders span -180..180. Scale sliders run from 0.001 to
                    // max(2, twice the value), so 1.5 gives an upper bound of 3 and 0.4 gives 2.
                    var s = _screenFitSliders[i]; s.minValue = i < 3 ? value - .5f : i < 6 ? -180 : .001f; s.maxValue = i < 3 ? value + .5f : i < 6 ? 180 : Mathf.Max(2, value * 2); s.SetValueWithoutNotify(value);
                }
            }
            finally { _screenFitSync = false; }
        }

        /// <summary>
        /// Returns at once for a null renderer. Bounds come from the mesh in renderer-local space,
        /// then from skinned localBounds, then from a unit cube.
        /// </summary>
        private void FitScreenMediaRectangle(Renderer renderer)
        {
            if (renderer == null) return;
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            var bounds = mesh != null ? mesh.bounds : (renderer as SkinnedMeshRenderer)?.localBounds ?? new Bounds(Vector3.zero, Vector3.one);
            var size = bounds.size;
            // The thinnest axis is taken as the screen normal; a size of (1.2, 0.7, 0.05) gives z.
            // x wins only when it is strictly smaller than both y and z.
            var axis = size.x < size.y && size.x < size.z ? 0 : size.y < size.z ? 1 : 2;
            var face = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            var camera = Camera.main;
            // The normal is flipped to face the main camera. With no camera, towardCamera is
            // -face, so the normal always flips.
            var towardCamera = camera != null ? (renderer.transform.InverseTransformPoint(camera.transform.position) - bounds.center) : -face;
            if (Vector3.Dot(face, towardCamera) < 0) face = -face;
            // The rotation is relative to the target, and its forward points into the screen
            // (-face). Up is forward when the normal is y, because up would be parallel to it.
            var rotation = Quaternion.Inverse(_screenMediaTarget.rotation) * renderer.transform.rotation * Quaternion.LookRotation(-face, axis == 1 ? Vector3.forward : Vector3.up);
            var inverse = Quaternion.Inverse(rotation);
            var min = Vector3.one * float.MaxValue; var max = Vector3.one * float.MinValue;
            // The bits of i pick the eight corners. Each corner goes to target-local space, then
            // into the rectangle's frame to build a box.
            for (var i = 0; i < 8; i++)
            {
                var point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var local = inverse * _screenMediaTarget.InverseTransformPoint(renderer.transform.TransformPoint(point));
                min = Vector3.Min(min, local); max = Vector3.Max(max, local);
            }
            _screenMediaDraft.Rotation = (DemoQuaternion)rotation;
            // Centres the rectangle in x and y and places it 2 mm past min.z, on the viewer side
            // of the surface, then rotates it back into target space.
            _screenMediaDraft.Position = (DemoVector3)(rotation * new Vector3((min.x + max.x) * .5f, (min.y + max.y) * .5f, min.z - .002f));
            // Uses 90% of the box face with a 0.001 minimum and z scale 1; a 1.2 × 0.7 face gives
            // 1.08 × 0.63.
            _screenMediaDraft.Scale = (DemoVector3)new Vector3(Mathf.Max(.001f, (max.x - min.x) * .9f), Mathf.Max(.001f, (max.y - min.y) * .9f), 1);
        }

        private void ApplyScreenMediaUi()
        {
            // If Normalize throws, nothing is applied and the message is shown. After a successful
            // apply, the original is reset to a copy so later draft edits do not alias it.
            try { _screenMediaDraft.Source = MediaSource.Normalize(_screenMediaSource.text); SPTVFXWorldEditorController.SetScreenMedia(_screenMediaTarget, _screenMediaDraft); _screenMediaOriginal = _screenMediaDraft.Copy(); }
            catch (Exception e) { ShowEditorNotification(e.Message, true); }
        }
    }
}
