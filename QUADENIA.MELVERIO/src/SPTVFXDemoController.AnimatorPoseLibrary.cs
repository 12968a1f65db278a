/*
 * Edits keyframes and the timeline view of an actor animation clip, and runs a library of reusable
 * joint poses. Key edits are wrapped in BeginAnimatorEdit/EndAnimatorEdit and followed by
 * resampling or a timeline redraw flag. A pose is captured from the _poseDraft bones. Each joint
 * stores its rest pose and its accumulated parent rest rotation from AnimatorRestRotations, so
 * ApplyAnimatorPose can retarget it onto the current actor and blend it in by
 * _animatorPoseStrength. Saved poses are "<id>.pose.json" files with optional "<id>.png"
 * thumbnails, and RefreshAnimatorPoses reloads the ones whose rig matches the current actor,
 * newest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using File = System.IO.File;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Applies the ease to the keys AnimatorEaseTargets returns. With no targets, it only keeps
        /// the value as the default ease for new keys, and only when _animatorEaseScope is 0 or 3.
        /// </summary>
        void SetAnimatorEase(int ease)
        {
            if (_animatorOverrides.Count > 0) { return; }
            // Ease changes the semantics between neighbouring samples. Editing a
            // burned decoded override would preserve only one endpoint. Require
            // an ordinary keyframe until the user chooses to commit/re-edit it.
            var keys = AnimatorEaseTargets();
            if (keys.Count > 0)
            {
                BeginAnimatorEdit();
                // Clearing Curves makes the plain Ease value take effect instead of any custom
                // curve left on the key.
                foreach (ActorAnimationKey key in keys) { key.Ease = ease; key.Curves = null; }
                EndAnimatorEdit(); SampleActorAnimator();
            }
            else if (_animatorEaseScope == 0 || _animatorEaseScope == 3) _animatorEase = ease;
            RefreshAnimatorEditControls();
        }

        /// <summary>
        /// A key written over an existing frame inherits that key's ease and curves, so re-keying a
        /// value keeps its interpolation.
        /// </summary>
        void StoreAnimatorKey(ActorAnimationChannel channel, ActorAnimationKey key)
        {
            if (ImportedAnimatorOpen && channel.Keys.Count == 0 && key.Frame > 0)
            {
                // Preserve the clip's first authored pose while making the
                // otherwise static imported object legible as an animation target.
                ActorAnimationData.Key(channel, new ActorAnimationKey { Frame = 0, Ease = _animatorEase });
            }
            ActorAnimationKey star = channel.Keys.FirstOrDefault(k => k.Frame == key.Frame);
            key.Ease = star?.Ease ?? _animatorEase;
            // Copies each curve so the new key does not share curve objects with the replaced one;
            // null entries stay null.
            key.Curves = star?.Curves?.Select(c => c?.Copy()).ToArray();
            // Remove returns true only if the replaced key was selected. The selection is then
            // moved to whatever instance ActorAnimationData.Key leaves at that frame.
            bool selected = star != null && _animatorSelectedKeys.Remove(star);
            ActorAnimationData.Key(channel, key);
            if (selected) _animatorSelectedKeys.Add(channel.Keys.First(k => k.Frame == key.Frame));
        }

        /// <summary>
        /// Text that does not parse as an integer (e.g. "12.5") leaves the playhead alone; the
        /// field is then reset to the rounded current frame.
        /// </summary>
        void SetAnimatorFrameText(string text)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame)) SeekActorAnimator(frame);
            _animatorFrameInput.SetTextWithoutNotify(Mathf.RoundToInt(_animatorFrame).ToString());
        }
        /// <summary>
        /// Seeks to the nearest key strictly after or before the playhead. With keys 0, 10, 20 and
        /// the playhead on 10: next gives 20, previous gives 0. From 20, next falls back to the
        /// clip's last frame.
        /// </summary>
        void JumpAnimatorKey(bool next)
        {
            var keys = AnimatorChannel?.Keys;
            if (keys == null || keys.Count == 0) return;
            float frame = next
                ? keys.Where(k => k.Frame > _animatorFrame).Select(k => (float)k.Frame).DefaultIfEmpty(_animatorClip.Frames).Min()
                : keys.Where(k => k.Frame < _animatorFrame).Select(k => (float)k.Frame).DefaultIfEmpty(0f).Max();
            SeekActorAnimator(frame);
        }
        /// <summary>
        /// Shifts the whole selection so its earliest key lands on the typed frame, keeping the
        /// spacing. Selected keys at 5 and 9 with "12" typed give delta 7, so they move to 12 and
        /// 16.
        /// </summary>
        void MoveAnimatorKeysTo(string text)
        {
            if (_animatorSelectedKeys.Count > 0 && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame))
                NudgeAnimatorKeys(frame - _animatorSelectedKeys.Min(k => k.Frame));
            _animatorKeyFrameInput.SetTextWithoutNotify(_animatorSelectedKeys.Count > 0 ? _animatorSelectedKeys.Min(k => k.Frame).ToString() : "");
        }
        /// <summary>
        /// The move is all or nothing. It is refused if any selected key would leave 0..Frames or
        /// land on an unselected key in the same channel. Selected keys may land on each other's
        /// old frames because they all move together.
        /// </summary>
        void NudgeAnimatorKeys(int delta)
        {
            if (_animatorOverrides.Count > 0 || _animatorSelectedKeys.Count == 0 || delta == 0) return;
            if (_animatorSelectedKeys.Any(k => k.Frame + delta < 0 || k.Frame + delta > _animatorClip.Frames))
            { _animatorStatus.text = "Keys must stay inside the clip"; return; }
            foreach (var channel in _animatorClip.Channels)
                if (channel.Keys.Any(k => _animatorSelectedKeys.Contains(k)
                    && channel.Keys.Any(other => !_animatorSelectedKeys.Contains(other) && other.Frame == k.Frame + delta)))
                { _animatorStatus.text = "A key already occupies that frame"; return; }
            BeginAnimatorEdit();
            foreach (var key in _animatorSelectedKeys) key.Frame += delta;
            // Re-sorts every channel, since a moved key can pass unselected keys and break
            // ascending frame order.
            foreach (var channel in _animatorClip.Channels) channel.Keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
            EndAnimatorEdit(); SampleActorAnimator(); _animatorTimelineDirty = true;
        }
        /// <summary>
        /// Pads the selection by 15% of its span on each side, with at least 3 frames. The view is
        /// at least 10 frames wide and at most the clip. Keys 20..60 give pad 6, a view of 52
        /// frames and a start of 14.
        /// </summary>
        void FitAnimatorSelection()
        {
            if (_animatorSelectedKeys.Count == 0) return;
            int first = _animatorSelectedKeys.Min(k => k.Frame), last = _animatorSelectedKeys.Max(k => k.Frame);
            float pad = Mathf.Max(3f, (last - first) * .15f);
            _animatorViewFrames = Mathf.Min(_animatorClip.Frames, Mathf.Max(10f, last - first + pad * 2f));
            _animatorViewStart = Mathf.Clamp(first - pad, 0f, _animatorClip.Frames - _animatorViewFrames);
            _animatorTimelineDirty = true;
        }
        /// <summary>
        /// Scrolls only when the playhead is outside the visible window. It then places the
        /// playhead 15% in from the left edge.
        /// </summary>
        void RevealAnimatorFrame()
        {
            if (_animatorFrame >= _animatorViewStart && _animatorFrame <= _animatorViewStart + _animatorViewFrames) return;
            _animatorViewStart = Mathf.Clamp(_animatorFrame - _animatorViewFrames * .15f, 0f,
                Mathf.Max(0f, _animatorClip.Frames - _animatorViewFrames));
            _animatorTimelineDirty = true;
        }
        /// <summary>
        /// offset is zero-based: offset 4, visible 4, count 6 gives "5–6 of 6".
        /// </summary>
        static string AnimatorListRange(int offset, int visible, int count)
            => count == 0 ? "No matches" : (offset + 1) + "–" + Math.Min(offset + visible, count) + " of " + count;
        /// <summary>
        /// Aims for one tick label per 85 px, clamped to 1..10 labels, then rounds frames-per-tick
        /// up to 1, 2, 5 or 10 times a power of ten. For 240 frames over 500 px: raw 40.8,
        /// magnitude 10, 40.8 ≤ 50, so the step is 50.
        /// </summary>
        static int AnimatorTickStep(float frames, float width)
        {
            float raw = frames / Mathf.Max(1f, Mathf.Min(10f, width / 85f)), magnitude = Mathf.Pow(10f,
                Mathf.Max(0f, Mathf.Floor(Mathf.Log10(Mathf.Max(1f, raw)))));
            return (raw <= magnitude ? 1 : raw <= magnitude * 2f ? 2 : raw <= magnitude * 5f ? 5 : 10) * (int)magnitude;
        }
        /// <summary>
        /// Holds both "&lt;id&gt;.pose.json" files and "&lt;id&gt;.png" thumbnails.
        /// </summary>
        string AnimatorPoseDirectory => Path.Combine(AnimatorLibraryDirectory, "Poses");

        /// <summary>
        /// The four row buttons are reused as a page. Row i shows match _animatorPoseOffset + i,
        /// and Previous/Next move the offset by that page size of 4.
        /// </summary>
        void BuildAnimatorPoses()
        {
            _animatorPosesPanel = Top("Reusable poses", _animatorRight, 10, 46, 450, 504);
            _animatorPoseName = TextInput(_animatorPosesPanel, "Name this pose", 0, 0, 282, BoneCamRowHeight);
            AnimatorButton(_animatorPosesPanel, "Save pose", 290, 0, 142, SaveAnimatorPose);
            AnimatorButton(_animatorPosesPanel, "Copy pose", 0, 38, 136, CopyAnimatorPose);
            AnimatorButton(_animatorPosesPanel, "Paste", 144, 38, 136, () => ApplyAnimatorPose(_animatorPoseClipboard, false));
            AnimatorButton(_animatorPosesPanel, "Paste mirrored", 288, 38, 144, () => ApplyAnimatorPose(_animatorPoseClipboard, true));
            string[] labels = { "Whole body", "Upper body", "Hands", "Selected joint" };
            for (int i = 0; i < labels.Length; i++)
            {
                // Copies the loop index so each button's closure keeps its own scope value.
                int scope = i; _animatorPoseScopes[i] = AnimatorButton(_animatorPosesPanel, labels[i], i * 110, 76, 104,
                    () => { _animatorPoseScope = scope; RefreshAnimatorPoseInfo(); });
            }
            _animatorPoseInfo = Text("Pose clipboard", _animatorPosesPanel, "", 11, FontStyle.Normal, Muted, 0, 112, 442, 34);
            _animatorPoseSearch = TextInput(_animatorPosesPanel, "Search saved poses…", 0, 150, 312, 28);
            _animatorPoseSearch.onValueChanged.AddListener(_ => { _animatorPoseOffset = 0; RefreshAnimatorPoseRows(); });
            AnimatorButton(_animatorPosesPanel, "Refresh", 320, 150, 112, RefreshAnimatorPoses);
            for (int i = 0; i < 4; i++)
            {
                int row = i;
                Button use = AnimatorButton(_animatorPosesPanel, "", 0, 188 + i * 60, 352, () =>
                {
                    int match = _animatorPoseOffset + row;
                    // Clicking a row with no match on the current page does nothing.
                    if (match < _animatorPoseMatches.Count)
                    { _animatorPoseClipboard = _animatorPoseMatches[match]; RefreshAnimatorPoseInfo(); RefreshAnimatorPoseRows(); }
                });
                use.GetComponent<RectTransform>().sizeDelta = new Vector2(352, 54);
                TextMeshProUGUI label = use.GetComponentInChildren<TextMeshProUGUI>(); SetPanelRect(label.rectTransform, 80, 0, 268, 54);
                label.alignment = TextAlignmentOptions.Left;
                RawImage image = Top("Pose thumbnail", use.transform, 4, 3, 70, 48).gameObject.AddComponent<RawImage>();
                image.raycastTarget = false;
                _animatorPoseRows.Add(use); _animatorPoseImages.Add(image);
                _animatorPoseDeletes.Add(AnimatorButton(_animatorPosesPanel, "Delete", 360, 200 + i * 60, 72, () => DeleteAnimatorPose(row)));
            }
            _animatorPosePage = Text("Pose page", _animatorPosesPanel, "", 11, FontStyle.Normal, Muted, 0, 436, 225, 24);
            AnimatorButton(_animatorPosesPanel, "Previous", 232, 432, 96, () => { _animatorPoseOffset -= 4; RefreshAnimatorPoseRows(); });
            AnimatorButton(_animatorPosesPanel, "Next", 336, 432, 96, () => { _animatorPoseOffset += 4; RefreshAnimatorPoseRows(); });
            Text("Pose blend label", _animatorPosesPanel, "Strength %", 11, FontStyle.Normal, Muted, 0, 472, 86, 22);
            _animatorPoseStrengthField = TextInput(_animatorPosesPanel, "100", 88, 468, 66, 28);
            _animatorPoseStrengthField.SetTextWithoutNotify("100");
            // Rejects unparsable or non-finite text and keeps the previous strength. Other values
            // are clamped to 0–100%, so "150" becomes 1 and the field is rewritten as "100".
            _animatorPoseStrengthField.onEndEdit.AddListener(t =>
            {
                if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && ActorAnimationData.Finite(value))
                    _animatorPoseStrength = Mathf.Clamp01(value / 100f);
                _animatorPoseStrengthField.SetTextWithoutNotify((_animatorPoseStrength * 100f).ToString("0.#", CultureInfo.InvariantCulture));
            });
            Text("Pose scope note", _animatorPosesPanel, "Blends into the current pose.\nScene position and equipment stay intact.", 11, FontStyle.Normal, Muted, 166, 468, 278, 34);
            AnimatorHint(_animatorPoseStrengthField.gameObject, "100% applies the saved pose exactly; 50% blends halfway from the current pose. Release Equipment hand grips when posing hands freely.");
            RefreshAnimatorPoseInfo();
        }
        /// <summary>
        /// Maps each mapped bone transform to its rest rotation composed with the rest rotations of
        /// its mapped ancestors. The walk stops at the actor proxy or at the first unmapped parent.
        /// When several BoneMap paths share a transform, the rest from the longest path is used.
        /// </summary>
        Dictionary<Transform, Quaternion> AnimatorRestRotations()
        {
            var actor = AnimatorVisual.Actor;
            var rest = actor.BoneMap.Where(p => p.Value != null).GroupBy(p => p.Value)
                .ToDictionary(g => g.Key, g => AnimatorVisual.AnimatorRest[g.Select(p => p.Key).OrderByDescending(p => p.Length).First()]);
            var result = new Dictionary<Transform, Quaternion>();
            // Recursive and memoised: each parent is resolved before its child, and ContainsKey
            // stops repeat work.
            void Store(Transform t)
            {
                if (result.ContainsKey(t)) return;
                Quaternion parent = Quaternion.identity;
                if (t.parent != null && t.parent != actor.Proxy.transform && rest.ContainsKey(t.parent)) { Store(t.parent); parent = result[t.parent]; }
                result[t] = rest.TryGetValue(t, out DemoActorPoseBone bone) ? parent * (Quaternion)bone.Rotation : parent;
            }
            // The Unity bool test skips null or destroyed transforms.
            foreach (Transform t in actor.BoneMap.Values) if (t) Store(t);
            // Maps the proxy to identity so its direct children get an identity parent rotation.
            result[actor.Proxy.transform] = Quaternion.identity;
            return result;
        }
        /// <summary>
        /// Records one joint for each draft bone that has a matching channel without an "@" prefix
        /// and a rest entry; repeated ids keep only the first. Each joint keeps a copy of its rest
        /// pose, its parent rest rotation and its current local value, which Retarget later pairs
        /// with the target actor's own rest data. An empty name field becomes "Pose at frame N".
        /// </summary>
        ActorPosePreset CaptureAnimatorPose()
        {
            EndPoseManipulation();
            var pose = new ActorPosePreset
            {
                Name = string.IsNullOrWhiteSpace(_animatorPoseName.text)
                    ? "Pose at frame " + Mathf.RoundToInt(_animatorFrame) : _animatorPoseName.text.Trim(),
                Rig = ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance)
            };
            Dictionary<Transform, Quaternion> rotations = AnimatorRestRotations();
            var used = new HashSet<string>();
            foreach (DemoActorPoseBone bone in _poseDraft.Bones)
            {
                string id = ActorAnimationData.BoneId(bone.Path);
                if (!_animatorClip.Channels.Any(c => c.Id == id && !c.Id.StartsWith("@", StringComparison.Ordinal)) || !used.Add(id) ||
                    !AnimatorVisual.AnimatorRest.TryGetValue(bone.Path, out DemoActorPoseBone parentRest)) continue;
                AnimatorVisual.Actor.BoneMap.TryGetValue(bone.Path, out Transform t);
                pose.Joints.Add(new ActorPoseJoint
                {
                    Id = id,
                    Rest = new DemoActorPoseBone { Position = parentRest.Position, Rotation = parentRest.Rotation, Scale = parentRest.Scale },
                    ParentRotation = t?.parent != null && rotations.TryGetValue(t.parent, out Quaternion p) ? p : Quaternion.identity,
                    Value = new ActorAnimationKey { Position = bone.Position, Rotation = bone.Rotation, Scale = bone.Scale }
                });
            }
            ActorPoseLibrary.Validate(pose); return pose;
        }
        /// <summary>
        /// Scope 3 keeps only the selected joint, and scope 2 keeps ids with hand-like substrings.
        /// Any value other than 1, 2 or 3 keeps everything. Scope 1 keeps torso, arm and finger
        /// groups.
        /// </summary>
        bool AnimatorPoseIncludes(string id)
        {
            if (_animatorPoseScope == 3) return id == _animatorSelected;
            if (_animatorPoseScope == 2) return id.Contains("palm") || id.Contains("hand") || id.Contains("digit") || id.Contains("finger");
            if (_animatorPoseScope != 1) return true;
            ActorAnimationChannel channel = _animatorClip.Channels.FirstOrDefault(c => c.Id == id);
            string group = channel == null ? "" : AnimatorGroup(channel);
            // && binds tighter than ||, so only the torso clause excludes "$root" and pelvis ids.
            return group == "#torso" && id != "$root" && !id.Contains("pelvis") || group.Contains("arm") || group.Contains("fingers");
        }
        void CopyAnimatorPose()
        {
            try
            {
                // Copy exactly the body being seen; do not erase unsaved handle
                // edits through a browser reload and then appear to paste nothing.
                _animatorPoseClipboard = CaptureAnimatorPose();
                RefreshAnimatorPoseInfo();
                _animatorStatus.text = "Pose copied · choose a scope, then Paste";
            }
            catch (Exception ex) { _animatorStatus.text = "Could not copy pose: " + ex.Message; }
        }
        /// <summary>
        /// Checks the rig first, and mirroring needs the "tarkov-humanoid" rig. It then builds a
        /// retargeted value for each in-scope bone. Mirroring reads the opposite side's joint only
        /// when the clip has a channel for that opposite id.
        /// </summary>
        void ApplyAnimatorPose(ActorPosePreset pose, bool mirror)
        {
            if (pose == null) { _animatorStatus.text = "Copy a pose or choose one from the pose library first"; return; }
            if (_animatorBusy) return;
            try
            {
                ActorPoseLibrary.Validate(pose);
                string rig = ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance);
                if (pose.Rig != rig) throw new InvalidOperationException("This pose uses a different skeleton");
                if (mirror && rig != "tarkov-humanoid") throw new InvalidOperationException("Mirroring requires the Tarkov humanoid skeleton");
                EndPoseManipulation();
                Dictionary<Transform, Quaternion> rotations = AnimatorRestRotations();
                var joints = pose.Joints.ToDictionary(j => j.Id);
                var targets = new List<KeyValuePair<DemoActorPoseBone, ActorAnimationKey>>();
                foreach (DemoActorPoseBone bone in _poseDraft.Bones)
                {
                    string id = ActorAnimationData.BoneId(bone.Path);
                    if (!AnimatorPoseIncludes(id)) continue;
                    string saved = mirror && _animatorClip.Channels.Any(c => c.Id == ActorPoseLibrary.Opposite(id)) ? ActorPoseLibrary.Opposite(id) : id;
                    if (!joints.TryGetValue(saved, out ActorPoseJoint joint) || !AnimatorVisual.AnimatorRest.TryGetValue(bone.Path, out DemoActorPoseBone parentRest)) continue;
                    AnimatorVisual.Actor.BoneMap.TryGetValue(bone.Path, out Transform t);
                    Quaternion parent = t?.parent != null && rotations.TryGetValue(t.parent, out Quaternion p) ? p : Quaternion.identity;
                    targets.Add(new KeyValuePair<DemoActorPoseBone, ActorAnimationKey>(bone, ActorPoseLibrary.Retarget(joint, parentRest, parent, mirror)));
                }
                if (targets.Count == 0) throw new InvalidOperationException("No body joints match this scope. Select a skeleton joint or use Whole body.");
                // Validates all targets as a throwaway clip before any bone is touched, so a
                // failure leaves the current pose unchanged.
                ActorAnimationData.Validate(new ActorAnimationClip { Rig = rig, Channels = targets.Select(c => new ActorAnimationChannel { Id = ActorAnimationData.BoneId(c.Key.Path), Keys = new List<ActorAnimationKey> { c.Value } }).ToList() });
                BeginAnimatorEdit();
                // Blends from the current bone values: strength 1 replaces them, 0.5 moves
                // halfway, and rotation uses Slerp.
                foreach (var target in targets)
                {
                    target.Key.Position = Vector3.Lerp(target.Key.Position, target.Value.Position, _animatorPoseStrength);
                    target.Key.Rotation = Quaternion.Slerp(target.Key.Rotation, target.Value.Rotation, _animatorPoseStrength);
                    target.Key.Scale = Vector3.Lerp(target.Key.Scale, target.Value.Scale, _animatorPoseStrength);
                }
                AnimatorPoseChanged(); EndAnimatorEdit(); SyncPoseEuler();
                RefreshAnimatorUi();
                // The suffix depends on _animatorAutoKey, reporting whether the change was keyed
                // or left as a preview.
                _animatorStatus.text = (mirror ? "Mirrored " : "Applied ") + pose.Name + (_animatorAutoKey ? " · keyed" : " · unkeyed preview");
            }
            catch (Exception ex) { _animatorStatus.text = ex.Message; }
        }

        /// <summary>
        /// The saved pose also becomes the clipboard. A failed thumbnail only changes the status
        /// text and does not undo the saved pose; a null failure adds nothing to the message.
        /// </summary>
        void SaveAnimatorPose()
        {
            if (_animatorBusy) return;
            try
            {
                ActorPosePreset pose = CaptureAnimatorPose();
                ActorPoseLibrary.Save(AnimatorPoseDirectory, pose); _animatorPoseClipboard = pose;
                string failure = null;
                try { SaveAnimatorPoseThumbnail(pose.Id); } catch { failure = " · thumbnail unavailable"; }
                RefreshAnimatorPoses(); _animatorStatus.text = "Saved pose: " + pose.Name + failure;
            }
            catch (Exception ex) { _animatorStatus.text = "Could not save pose: " + ex.Message; }
        }
        /// <summary>
        /// Renders a fresh frame and crops it into a 224×144 PNG. If the source is wider than
        /// 224:144, only its horizontal centre is kept. A 1920×1080 source gives scale 0.875 and
        /// offset 0.0625. The vertical range comes from the panel's uvRect.
        /// </summary>
        void SaveAnimatorPoseThumbnail(string id)
        {
            RenderActorAnimator();
            // With no render texture, no thumbnail file is written.
            if (_animatorTexture == null) return;
            RenderTexture destination = RenderTexture.GetTemporary(224, 144, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Texture2D png = null;
            try
            {
                // Reproduce the panel's COVER crop inside the pose card, not the
                // character stage's fixed full-height camera window.
                float scale = Mathf.Min(1f, (224f / 144f) / ((float)_animatorTexture.width / _animatorTexture.height));
                Rect crop = _animatorImage.uvRect;
                Graphics.Blit(_animatorTexture, destination, new Vector2(scale, crop.height), new Vector2((1f - scale) * .5f, crop.y));
                RenderTexture.active = destination;
                png = new Texture2D(224, 144, TextureFormat.RGB24, false);
                png.ReadPixels(new Rect(0,0,224,144),0,0); png.Apply();
                File.WriteAllBytes(Path.Combine(AnimatorPoseDirectory, id + ".png"), png.EncodeToPNG());
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(destination); if (png) Destroy(png); }
        }
        /// <summary>
        /// Lists poses newest first by write time. A file whose name does not match its own id, or
        /// that fails to read, is counted as skipped. Poses for a different rig are left out
        /// without being counted.
        /// </summary>
        void RefreshAnimatorPoses()
        {
            _animatorPoseAssets.Clear();
            int skipped = 0;
            if (Directory.Exists(AnimatorPoseDirectory))
                foreach (string file in Directory.EnumerateFiles(AnimatorPoseDirectory, "*.pose.json").OrderByDescending(File.GetLastWriteTimeUtc))
                {
                    try
                    {
                        ActorPosePreset pose = ActorPoseLibrary.Read(file);
                        if (Path.GetFileName(file) != pose.Id + ".pose.json") { skipped++; continue; }
                        if (pose.Rig == ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance)) _animatorPoseAssets.Add(pose);
                    }
                    catch { skipped++; }
                }
            RefreshAnimatorPoseRows(); RefreshAnimatorPoseInfo();
            if (skipped > 0) _animatorStatus.text = skipped + " unreadable pose file(s) skipped";
        }
        /// <summary>
        /// Detaches the textures from the row images before destroying them, then empties the list
        /// so none is destroyed twice.
        /// </summary>
        void ReleaseAnimatorPoseTextures()
        {
            foreach (RawImage image in _animatorPoseImages) image.texture = null;
            foreach (Texture2D texture in _animatorPoseTextures) if (texture) Destroy(texture);
            _animatorPoseTextures.Clear();
        }
    }
}
