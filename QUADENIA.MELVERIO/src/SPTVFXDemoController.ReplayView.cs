using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EFT.CameraControl;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    // Replay view helpers: the Driver viewer camera, the live weapon root, the replay scope
    // reticle, the dolly path guide lines and the timeline actor rig's pickers.
    public sealed partial class SPTVFXDemoController
    {
        // The manual drive track whose loaded take the Driver camera follows; null when that car
        // is gone, disabled or has no take loaded.
        private DemoTimelineTrack DriverReplayTrack()
        {
            if (string.IsNullOrEmpty(_driverReplayTargetKey) || _project?.Tracks == null) return null;
            return _project.Tracks.FirstOrDefault(t => DriveData.IsManual(t) && t.Enabled
                && t.TargetKey == _driverReplayTargetKey && t.Drive.Take != null);
        }

        // Chase view behind the replayed car. The camera's own field of view is kept aside on the
        // first frame and given back by RestoreDriverReplayCamera.
        private void ApplyDriverReplayCamera()
        {
            Camera camera = Camera.main;
            DemoTimelineTrack track = DriverReplayTrack();
            Transform car = track != null ? SPTVFXWorldEditorController.DriveWorldTarget(track.TargetKey) : null;
            if (camera == null || car == null || !car.gameObject.activeInHierarchy)
            {
                RestoreDriverReplayCamera();
                return;
            }
            if (_driverReplayCamera != camera)
            {
                RestoreDriverReplayCamera();
                _driverReplayCamera = camera;
                _driverReplayFieldOfView = camera.fieldOfView;
            }
            float scale = Mathf.Abs(car.lossyScale.x);
            // The car's own forward is the model forward turned back by the saved model basis.
            Quaternion body = car.rotation * DriveMath.Inverse((Quaternion)track.Drive.Tuning.ModelBasis);
            Vector3 focus = car.position + Vector3.up * (1.1f * scale);
            float heading = body.eulerAngles.y;
            // A jump of over 20 m (a cut, a seek or a new take) snaps instead of smoothing.
            if (!_driverReplayCameraReady || (focus - _driverReplayFocus).sqrMagnitude > 400f)
            {
                _driverReplayFocus = focus;
                _driverReplayHeading = heading;
                _driverReplayCameraReady = true;
            }
            else
            {
                float dt = Time.unscaledDeltaTime;
                _driverReplayFocus = Vector3.Lerp(_driverReplayFocus, focus, 1f - Mathf.Exp(-dt * 10f));
                _driverReplayFocus = focus + Vector3.ClampMagnitude(_driverReplayFocus - focus, 0.65f * scale);
                _driverReplayHeading = Mathf.LerpAngle(_driverReplayHeading, heading, 1f - Mathf.Exp(-dt * 4f));
            }
            Quaternion view = Quaternion.Euler(0f, _driverReplayHeading, 0f);
            camera.fieldOfView = 66f;
            camera.transform.position = _driverReplayFocus
                + view * new Vector3(0f, DriveCameraMotion.ChaseBoomHeight(false), -track.Drive.CameraDistance) * scale;
            camera.transform.rotation = Quaternion.LookRotation(focus - camera.transform.position, Vector3.up);
        }

        // Gives the camera back its field of view and lets its own controller take over the pose
        // the Driver view left it in.
        private void RestoreDriverReplayCamera()
        {
            _driverReplayCameraReady = false;
            if (_driverReplayCamera == null) return;
            _driverReplayCamera.fieldOfView = _driverReplayFieldOfView;
            _driverReplayCamera.GetComponent<MELVERIO>()?.AdoptExternalCameraPose();
            _driverReplayCamera = null;
        }

        // The live weapon root of a player: the hands controller's Weapon_root, else one under the
        // player's body. Null when the player holds nothing with a weapon root.
        private static Transform ResolveLiveWeaponTransform(EFT.Player actor)
        {
            try
            {
                GameObject hands = actor?.HandsController?.ControllerGameObject;
                Transform root = hands != null ? hands.GetComponentsInChildren<Transform>(true).FirstOrDefault(Lambdas.Instance.IsWeaponRoot) : null;
                if (root != null) return root;
                return actor != null ? actor.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(Lambdas.Instance.IsWeaponRoot) : null;
            }
            catch
            {
                return null;
            }
        }

        // Puts the engaged sight's reticle on the native optic's reticle renderer. The reticle is
        // looked up again when the sight changes; every frame it is re-applied only if the game
        // swapped the renderer's mesh or material back.
        private void BindNativeReplayReticle(OpticCameraManager optic, OpticSight sight, bool forceRebind)
        {
            var renderer = optic?.OpticRetrice?.Renderer;
            if (renderer == null || sight == null) return;
            if (forceRebind || _replayGhostReticle == null)
            {
                _replayGhostReticle = sight.GetComponentsInChildren<ScopeReticle>(true).FirstOrDefault(Lambdas.Instance.IsDrawableReticle)
                    ?? sight.GetComponentInParent<WeaponPrefab>()?.GetComponentsInChildren<ScopeReticle>(true).FirstOrDefault(Lambdas.Instance.IsDrawableWeaponReticle);
            }
            if (_replayGhostReticle == null) return;
            if (renderer.sharedMesh != _replayGhostReticle.Mesh) renderer.sharedMesh = _replayGhostReticle.Mesh;
            if (renderer.sharedMaterial != _replayGhostReticle.Material) renderer.sharedMaterial = _replayGhostReticle.Material;
        }

        // The dolly path guide draws through the overlay helpers with the main camera and the
        // path graphic.
        private OverlayScope DollyGuideScope()
        {
            return new OverlayScope { camera = Camera.main, graphic = _dollyPathGraphic };
        }

        private void DrawCameraGuideLine(Vector3 from, Vector3 to, Color color, float width)
        {
            OverlayScope scope = DollyGuideScope();
            if (scope.camera != null && scope.graphic != null) DrawOverlayLine(from, to, color, width, ref scope);
        }

        private bool TryWorldToGuide(Vector3 world, out Vector2 local)
        {
            local = Vector2.zero;
            OverlayScope scope = DollyGuideScope();
            return scope.camera != null && scope.graphic != null && TryProjectOverlayPoint(world, out local, ref scope);
        }

        // Leaves the timeline actor rig after a project-wide placement edit: the rig closes, an
        // unkeyed pose preview is dropped, cached clip evaluations are rebuilt and the timeline is
        // redrawn.
        private void CancelPoseEditor()
        {
            CloseTimelineActorRig();
            DiscardActorPosePreview();
            foreach (PoseActorVisual visual in _poseActorVisuals.Values)
            {
                visual.AuthoredSequence = null;
                visual.LayerEvaluations.Clear();
            }
            MarkProjectEdited();
            _workspaceTimelineDirty = true;
            if (_replayWorldReady) ApplyReplayWorldFrame();
            RebuildTimeline();
        }

        // The rig's clip / layer picker: every placement of the actor by layer, then start;
        // picking one reopens the rig on it.
        private void ChooseTimelineActorRigClip(RectTransform anchor, DemoPoseActor actor, string joint)
        {
            SPTVFXChoiceMenu.Show(anchor, _font, actor.AnimationClips.OrderBy(p => p.Layer).ThenBy(p => p.Start)
                .Select(p => Choice("L" + p.Layer + " / " + p.Clip.Name + " / " + p.Start.ToString("0.###", CultureInfo.InvariantCulture) + " s",
                    () => ShowTimelineActorRig(actor, p, joint))).ToArray());
        }

        // Joint choices of the humanoid mapping menu: each source joint by path and node number.
        private static class ObjectState
        {
            internal static KeyValuePair<string, int>[] JointOptions(string[] names)
            {
                return (names ?? Array.Empty<string>())
                    .Select((name, node) => new KeyValuePair<string, int>(name + " [" + node.ToString(CultureInfo.InvariantCulture) + "]", node))
                    .ToArray();
            }
        }

        // Latin spelling of Cyrillic actor names for English readers. Letters outside the table
        // are kept as they are.
        private static class Transliteration
        {
            private static readonly Dictionary<char, string> English = new Dictionary<char, string>
            {
                ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "g", ['д'] = "d", ['е'] = "e", ['ё'] = "yo", ['ж'] = "zh",
                ['з'] = "z", ['и'] = "i", ['й'] = "y", ['к'] = "k", ['л'] = "l", ['м'] = "m", ['н'] = "n", ['о'] = "o",
                ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t", ['у'] = "u", ['ф'] = "f", ['х'] = "kh", ['ц'] = "ts",
                ['ч'] = "ch", ['ш'] = "sh", ['щ'] = "shch", ['ъ'] = "", ['ы'] = "y", ['ь'] = "", ['э'] = "e", ['ю'] = "yu",
                ['я'] = "ya", ['є'] = "ye", ['і'] = "i", ['ї'] = "yi", ['ґ'] = "g", ['ў'] = "u"
            };

            internal static string Transliterate(string text, string language)
            {
                if (string.IsNullOrEmpty(text) || !string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)) return text;
                var result = new StringBuilder(text.Length + 8);
                foreach (char c in text)
                {
                    char lower = char.ToLowerInvariant(c);
                    if (!English.TryGetValue(lower, out string latin)) { result.Append(c); continue; }
                    // An upper-case letter keeps its capital on the first Latin letter only.
                    if (c != lower && latin.Length > 0) latin = char.ToUpperInvariant(latin[0]) + latin.Substring(1);
                    result.Append(latin);
                }
                return result.ToString();
            }
        }

        // Closures of the timeline actor rig's menus (see TimelineActorRig).
        private sealed class TimelineRigClipPick
        {
            public TimelineActorRig rig;
            public ActorAnimationPlacement p;

            internal void ShowClip()
            {
                rig.owner.ShowTimelineActorRig(rig.actor, p, rig.joint);
            }
        }

        private sealed class TimelineRigLimbPick
        {
            public TimelineActorRig rig;
            public string id;

            internal void ShowLimb()
            {
                rig.owner.ShowTimelineActorRig(rig.actor, rig.placement, id);
            }
        }

        private sealed class TimelineContactCapture
        {
            public TimelineActorRig rig;
            public ActorAnimationContact c;

            // A later contact on the same joint.
            internal bool IsLaterOnSameJoint(ActorAnimationContact other)
            {
                return other.Joint == c.Joint && other.Start > c.Start;
            }

            // The captured contact replaces the one that covered the capture frame.
            internal void ReplaceCoveredContact()
            {
                if (rig.placement.Clip.Contacts == null) rig.placement.Clip.Contacts = new List<ActorAnimationContact>();
                rig.placement.Clip.Contacts.RemoveAll(rig.CoversFrame);
                rig.placement.Clip.Contacts.Add(c);
            }
        }
    }
}
