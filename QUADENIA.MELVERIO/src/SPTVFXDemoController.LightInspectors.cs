/*
 * Covers three areas of the controller. First, it draws and seeks markers for imported source keys
 * on the animator timeline. Second, it drives two light inspectors: one attaches the selected
 * light to an actor, an actor bone or a clicked map object, and the other edits beam, emitter and
 * shadow optics on four tabbed pages. Third, it has helpers for model actors. Both Build methods
 * create the widgets that the Rebuild and Refresh methods later read, so they must run first. The
 * pending pick id and the frame stamp are shared state that tells other pointer handlers when a
 * light pick owns the mouse.
 */
#pragma warning disable CS0168, CS0219, CS1591, CS0618

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Comfort.Common;
using EFT;
using EFT.Environment;
using EFT.Interactive;
using EFT.CameraControl;
using EFT.HealthSystem;
using EFT.UI;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// Turns a click into a seek. The row is the scroll offset plus the floor of y over the row
        /// height, so y at 2.5 rows with offset 4 gives row 6. In that row's channel it finds the
        /// imported source frame whose marker is horizontally closest to the click. Returns true
        /// only when a key was hit, which tells the caller the click was used.
        /// </summary>
        bool SeekImportedSourceKey(Vector2 point)
        {
            if (!ImportedAnimatorOpen)
            {
                return false;
            }

            var row = _animatorTimelineOffset
                + Mathf.FloorToInt(point.y / AnimatorRowHeight);

            if (row < 0 || row >= _animatorTimelineChannels.Count)
            {
                return false;
            }

            var channel = _animatorTimelineChannels[row];
            if (!_importedSourceFrames.TryGetValue(
                channel.Id,
                out var frames))
            {
                return false;
            }

            var frame = -1;
            // Only markers strictly under 7 pixels from the click qualify. Because the comparison
            // is strict, an equal distance keeps the earlier frame.
            var closest = 7f;
            foreach (var candidate in frames)
            {
                var distance = Mathf.Abs(
                    AnimatorX(candidate) - point.x);

                if (distance < closest)
                {
                    frame = candidate;
                    closest = distance;
                }
            }

            // The frame is still -1 when the channel has no frames or none lie within 7 pixels.
            if (frame < 0)
            {
                return false;
            }

            // The old key selection is cleared and box selection is turned off, so this click only
            // selects the channel and moves the playhead. The dirty flag makes the timeline
            // redraw.
            _animatorSelectedKeys.Clear();
            SelectAnimatorChannel(channel.Id);
            SeekActorAnimator(frame);
            _animatorBoxSelecting = false;
            _animatorTimelineDirty = true;
            return true;
        }

        /// <summary>
        /// Draws a 6x6 muted box at each imported frame's x, centred vertically on the given row
        /// measured up from the rect's bottom edge. A marker is skipped when it falls outside the
        /// rect's width or lies less than 3 pixels right of the last drawn marker. Example: x
        /// values 10, 11.5 and 14 draw at 10 and 14.
        /// </summary>
        void DrawImportedSourceKeys(
            ActorAnimationChannel channel,
            int row,
            Rect rect)
        {
            if (!ImportedAnimatorOpen ||
                !_importedSourceFrames.TryGetValue(
                    channel.Id,
                    out var frames))
            {
                return;
            }

            var previousX = float.NegativeInfinity;
            foreach (var frame in frames)
            {
                var x = AnimatorX(frame);

                // Markers to the left of the last drawn one also fail the 3-pixel test, so this
                // thinning only works as intended when frames are iterated in ascending order.
                if (x < 0f || x > rect.width || x - previousX < 3f)
                {
                    continue;
                }

                previousX = x;
                _animatorTimeGraphic.Box(
                    new Rect(
                        rect.xMin + x - 3f,
                        rect.yMax -
                            (row + .5f) * AnimatorRowHeight - 3f,
                        6f,
                        6f),
                    Muted,
                    true);
            }
        }
        #region Light attachment

        /// <summary>
        /// True while a map-object pick is pending, and also during the frame in which a pick
        /// finished or was cancelled. That keeps the click or keypress that ended the pick from
        /// reaching other pointer handlers in the same frame.
        /// </summary>
        internal static bool LightAttachmentOwnsPointer =>
            _instance != null &&
            (!string.IsNullOrEmpty(_instance._lightAttachmentPickId) ||
             _instance._lightAttachmentPickFrame == Time.frameCount);

        /// <summary>
        /// Finds the world pose of an actor, or of one of its bones when bonePath is set. The body
        /// transform is used first, then the proxy transform. Returns false, with zero position and
        /// identity rotation, when the replay world isn't ready, the actor is unknown, the bone is
        /// missing, or the target is inactive.
        /// </summary>
        internal static bool TryGetActorAttachmentPose(
            string actorId,
            string bonePath,
            out Vector3 position,
            out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (_instance == null ||
                !_instance._replayWorldReady ||
                string.IsNullOrEmpty(actorId) ||
                !_instance.TryGetVisualActor(actorId, out var actor))
            {
                return false;
            }

            Transform target = actor.Body != null
                ? actor.Body.transform
                : actor.Proxy?.transform;

            if (!string.IsNullOrEmpty(bonePath))
            {
                // The bone map is built on first use and cached on the actor. If building returns
                // null, it is tried again on the next call.
                if (actor.BoneMap == null)
                {
                    actor.BoneMap = BuildReplayBoneMap(actor);
                }

                if (actor.BoneMap == null ||
                    !actor.BoneMap.TryGetValue(bonePath, out target))
                {
                    return false;
                }
            }

            // A target that is destroyed or inactive in the hierarchy counts as unavailable.
            if (target == null || !target.gameObject.activeInHierarchy)
            {
                return false;
            }

            position = target.position;
            rotation = target.rotation;
            // On this path position and rotation are already written, so a false result caused by
            // a non-finite position still leaves those values in the outputs.
            return IsFiniteVector(position);
        }

        /// <summary>
        /// Builds the attachment panel inside the world editor inspector. It has a status line,
        /// Actors / Actor bones / Pick object buttons, a search field, five result rows, a pager, a
        /// rotation toggle and a Detach button. This must run before SetLightAttachmentList or
        /// RebuildLightAttachmentChoices, because both use the search field and page label created
        /// here.
        /// </summary>
        void BuildLightAttachmentInspector()
        {
            _lightAttachmentInspector = Top(
                "Light attachment",
                _worldEditorInspector,
                14f,
                132f,
                512f,
                348f);

            _lightAttachmentStatus = Text(
                "Target",
                _lightAttachmentInspector,
                "Not attached",
                11,
                FontStyle.Normal,
                TextColor,
                6f,
                2f,
                500f,
                38f);

            Button(
                _lightAttachmentInspector,
                "Actors",
                6f,
                46f,
                158f,
                BoneCamRowHeight,
                () => SetLightAttachmentList(false),
                false);
            Button(
                _lightAttachmentInspector,
                "Actor bones",
                172f,
                46f,
                158f,
                BoneCamRowHeight,
                () => SetLightAttachmentList(true),
                false);
            IconButton(
                _lightAttachmentInspector,
                EditorIcon.Object,
                "Pick object",
                338f,
                46f,
                168f,
                BoneCamRowHeight,
                BeginLightAttachmentObjectPick,
                "Attach this light to a map object by clicking it");

            _lightAttachmentSearch = TextInput(
                _lightAttachmentInspector,
                "Search attachment targets",
                6f,
                86f,
                500f,
                28f);
            // Any search edit jumps back to the first page before rebuilding, so a shorter result
            // list never leaves the view on an empty page.
            _lightAttachmentSearch.onValueChanged.AddListener(
                _ =>
                {
                    _lightAttachmentPage = 0;
                    RebuildLightAttachmentChoices();
                });

            // The same page size is declared again in RebuildLightAttachmentChoices. The two must
            // match, or a row click maps to a different choice than the label shows.
            const int rowsPerPage = 5;
            for (var row = 0; row < rowsPerPage; row++)
            {
                // The loop variable is shared by all iterations of a C# for loop, so each row's
                // click handler needs its own copy of the index.
                var slot = row;
                var button = Button(
                    _lightAttachmentInspector,
                    string.Empty,
                    6f,
                    122f + row * 30f,
                    500f,
                    28f,
                    () =>
                    {
                        // Page 2, slot 3 gives index 13. The bounds check ignores a click on a row
                        // left over from a longer list.
                        var index =
                            _lightAttachmentPage *
                                rowsPerPage + slot;

                        if (index >= _lightAttachmentChoices.Count)
                        {
                            return;
                        }

                        var source =
                            _lightAttachmentChoices[index];

                        // Remembers the actor, so switching to Actor bones lists this actor's
                        // bones.
                        _lightAttachmentActorId = source.ActorId;

                        // A new attachment object is built, so the list entry itself is never
                        // handed to the world editor.
                        var choice = new SPTVFXLightAttachment
                        {
                            Kind = source.Kind,
                            ActorId = source.ActorId,
                            BonePath = source.BonePath,
                            TargetName = source.TargetName
                        };

                        if (SPTVFXWorldEditorController.AttachSelectedLight(
                            choice))
                        {
                            // The fields refresh only when the world editor accepted the
                            // attachment.
                            RefreshLightAttachmentFields();
                        }
                    },
                    false,
                    false);
                // Left alignment and ellipsis overflow keep long "actor / bone" names to one
                // readable line.
                var label = button.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.Left;
                label.margin = new Vector4(10f, 0f, 10f, 0f);
                label.overflowMode = TextOverflowModes.Ellipsis;
                _lightAttachmentRows.Add(button);
            }

            const float pageY = 280f;
            Button(
                _lightAttachmentInspector,
                "Previous",
                6f,
                pageY,
                104f,
                28f,
                () =>
                {
                    // Previous and Next change the page without bounds checks.
                    // RebuildLightAttachmentChoices clamps the value, so Previous on page 0 stays
                    // on page 0.
                    _lightAttachmentPage--;
                    RebuildLightAttachmentChoices();
                },
                false);
            _lightAttachmentPageLabel = Text(
                "Page",
                _lightAttachmentInspector,
                string.Empty,
                10,
                FontStyle.Normal,
                Muted,
                118f,
                pageY,
                276f,
                28f);
            _lightAttachmentPageLabel.alignment =
                TextAlignmentOptions.Center;
            Button(
                _lightAttachmentInspector,
                "Next",
                402f,
                pageY,
                104f,
                28f,
                () =>
                {
                    _lightAttachmentPage++;
                    RebuildLightAttachmentChoices();
                },
                false);

            var detachY = pageY + 38f;
            _lightAttachmentRotation = Button(
                _lightAttachmentInspector,
                "Position + rotation",
                6f,
                detachY,
                244f,
                28f,
                () =>
                {
                    SPTVFXWorldEditorController
                        .ToggleLightAttachmentRotation();
                    RefreshLightAttachmentFields();
                },
                false);
            _lightAttachmentDetach = Button(
                _lightAttachmentInspector,
                "Detach",
                258f,
                detachY,
                248f,
                28f,
                () =>
                {
                    // Detaching sends a default SPTVFXLightAttachment through the same call used
                    // to attach a target.
                    SPTVFXWorldEditorController.AttachSelectedLight(
                        new SPTVFXLightAttachment());
                    RefreshLightAttachmentFields();
                },
                false);

            // The panel starts hidden.
            _lightAttachmentInspector.gameObject.SetActive(false);
        }

        /// <summary>
        /// Opens the attachment tab, but only when exactly one light is selected, and turns off the
        /// other inspector tabs. The starting actor is the light's current attachment actor, else
        /// the selected replay actor's recorded id, else the project's primary actor. The list
        /// always opens in actor mode.
        /// </summary>
        void OpenLightAttachmentTab()
        {
            var selection = SPTVFXWorldEditorController
                .GetSelectionParameters();
            if (selection == null || !selection.IsLight || selection.Multiple)
            {
                return;
            }

            _lightAttachmentTab = true;
            _worldEditorInspectorLightTab = false;
            _worldEditorInspectorFlickerTab = false;
            _worldEditorInspectorMotionTab = false;
            _lightAttachmentActorId = SPTVFXWorldEditorController
                .SelectedLightAttachment?.ActorId ??
                GetSelectedReplayActor()?.RecordedId ??
                _project.PrimaryActorId;
            SetLightAttachmentList(false);
            UpdateWorldEditorInspector();
        }

        /// <summary>
        /// The search is cleared without notification. Its listener would otherwise rebuild the
        /// list a second time, before this method's own rebuild.
        /// </summary>
        void SetLightAttachmentList(bool bones)
        {
            _lightAttachmentBones = bones;
            _lightAttachmentPage = 0;
            _lightAttachmentSearch.SetTextWithoutNotify(string.Empty);
            RebuildLightAttachmentChoices();
        }

        /// <summary>
        /// Fills the choice list for the current mode and query, then updates pagination and row
        /// labels. In actor mode each actor whose display name contains the query, ignoring case,
        /// gives one whole-actor choice. In bone mode only the remembered actor's bones are listed,
        /// filtered by bone display name. With no project actors the list is empty.
        /// </summary>
        void RebuildLightAttachmentChoices()
        {
            _lightAttachmentChoices.Clear();
            var query = _lightAttachmentSearch.text.Trim();
            if (_project?.Actors != null)
            {
                foreach (var actor in VisualActorChoices())
                {
                    if (actor == null)
                    {
                        continue;
                    }

                    var actorName = FriendlyActorName(actor.Name);
                    // The suffix is added before filtering, so searching "pov" finds the primary
                    // actor.
                    if (actor.Id == _project.PrimaryActorId)
                    {
                        actorName += " (You / POV)";
                    }

                    if (!_lightAttachmentBones)
                    {
                        if (query.Length == 0 ||
                            actorName.IndexOf(
                                query,
                                StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _lightAttachmentChoices.Add(
                                new SPTVFXLightAttachment
                                {
                                    Kind = "Actor",
                                    ActorId = actor.Id,
                                    TargetName = actorName
                                });
                        }
                        continue;
                    }

                    // If no remembered actor matches, or it has no loaded visual, bone mode lists
                    // nothing and the page label asks the user to choose an actor.
                    if (actor.Id != _lightAttachmentActorId ||
                        !TryGetVisualActor(actor.Id, out var visual))
                    {
                        continue;
                    }

                    var bones = new List<BoneCamTarget>();
                    AddActorBoneCamTargets(visual, bones);
                    foreach (var bone in bones)
                    {
                        if (query.Length > 0 &&
                            bone.DisplayName.IndexOf(
                                query,
                                StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        _lightAttachmentChoices.Add(
                            new SPTVFXLightAttachment
                            {
                                Kind = "Actor",
                                ActorId = actor.Id,
                                BonePath = bone.Key.Substring(
                                    "actor:".Length),
                                TargetName =
                                    actorName + " / " +
                                        bone.DisplayName
                            });
                    }
                }
            }

            const int rowsPerPage = 5;
            // Ceiling division with at least one page. 11 choices give (11 + 4) / 5 = 3 pages, and
            // 0 choices give 1 page.
            var pageCount = Math.Max(
                1,
                (_lightAttachmentChoices.Count + rowsPerPage - 1) /
                    rowsPerPage);
            // Clamps the page into range. Page 5 with 3 pages becomes 2, and -1 becomes 0.
            _lightAttachmentPage = Math.Max(
                0,
                Math.Min(pageCount - 1, _lightAttachmentPage));
            _lightAttachmentPageLabel.text =
                _lightAttachmentChoices.Count == 0
                    ? "No targets. Choose an actor first."
                    : (_lightAttachmentPage + 1) + " / " + pageCount;

            // Rows past the end of the list are hidden. With 11 choices on the third page, only
            // the first row (index 10) shows.
            for (var row = 0; row < _lightAttachmentRows.Count; row++)
            {
                var index = _lightAttachmentPage * rowsPerPage + row;
                var button = _lightAttachmentRows[row];
                var visible = index < _lightAttachmentChoices.Count;
                button.gameObject.SetActive(visible);
                if (visible)
                {
                    button.GetComponentInChildren<TextMeshProUGUI>().text =
                        _lightAttachmentChoices[index].TargetName;
                }
            }
        }

        /// <summary>
        /// Updates the status line, the two action buttons and the rotation label from the selected
        /// light's attachment. The status shows a pending pick first, then an attached target
        /// (noting whether it resolved), then a not-attached hint. It returns early if the panel
        /// was never built.
        /// </summary>
        void RefreshLightAttachmentFields()
        {
            if (_lightAttachmentStatus == null)
            {
                return;
            }

            var selection = SPTVFXWorldEditorController
                .SelectedLightAttachment;
            // A null attachment, or one of kind "World", counts as unattached. Rotation and Detach
            // are then disabled.
            var attached = selection != null && selection.Kind != "World";
            _lightAttachmentStatus.text =
                !string.IsNullOrEmpty(_lightAttachmentPickId)
                    ? "Click a map object. Escape cancels."
                    : attached
                        ? selection.TargetName +
                            (selection.Resolved
                                ? "\nTransform > Local edits the offset."
                                : "\nTarget unavailable. Light temporarily disabled.")
                        : "Not attached. Choose an actor or pick a map object.";
            _lightAttachmentRotation.interactable = attached;
            _lightAttachmentDetach.interactable = attached;
            // With no attachment the label defaults to "Position + rotation".
            _lightAttachmentRotation.GetComponentInChildren<TextMeshProUGUI>()
                .text =
                (selection?.FollowRotation ?? true)
                    ? "Position + rotation" : "Position only";

            var parameters = SPTVFXWorldEditorController
                .GetSelectionParameters();
            // Slider ranges are reset only when no parameter edit is in progress and no inspector
            // input has focus, so a drag or typed value is not disturbed.
            if (parameters != null &&
                !SPTVFXWorldEditorController.ParameterEditActive &&
                !IsWorldEditorInspectorInputFocused())
            {
                ConfigureWorldEditorTransformSliderRanges(parameters);
            }
        }

        /// <summary>
        /// Starts a map-object pick for the selected light and cancels the actor-attachment, bone
        /// and camera-rig pick modes first, so only one pick is active. Storing the light's
        /// animation key as the pick id makes LightAttachmentOwnsPointer true.
        /// </summary>
        void BeginLightAttachmentObjectPick()
        {
            if (!SPTVFXWorldEditorController.SelectedAnimationIsLight)
            {
                return;
            }

            CancelActorAttachmentPick();
            if (_bonePickActive)
            {
                StopBonePickMode(false);
            }
            if (_cameraRigPickActive)
            {
                StopCameraRigPickMode(false);
            }

            _lightAttachmentPickId = SPTVFXWorldEditorController
                .SelectedAnimationKey;
            RefreshLightAttachmentFields();
            ShowEditorNotification(
                "Choose the map object to attach this light to. Escape cancels.",
                false);
        }

        void CancelLightAttachmentPick()
        {
            if (string.IsNullOrEmpty(_lightAttachmentPickId))
            {
                return;
            }

            _lightAttachmentPickId = null;
            // Stamping the frame keeps the input that cancelled the pick from reaching other
            // handlers this frame.
            _lightAttachmentPickFrame = Time.frameCount;
            RefreshLightAttachmentFields();
        }

        /// <summary>
        /// Stamps the frame, then tries to attach the pending light to whatever lies under the
        /// current mouse position. On failure the pick id is kept, so the user can click again.
        /// Either way the attachment tab is forced open and refreshed. Returns whether the
        /// attachment succeeded.
        /// </summary>
        bool TryPickLightAttachment()
        {
            var lightId = _lightAttachmentPickId;
            _lightAttachmentPickFrame = Time.frameCount;
            var attached =
                SPTVFXWorldEditorController.AttachLightToPickedObject(
                    lightId,
                    UnityEngine.Input.mousePosition);
            _lightAttachmentPickId = attached ? null : lightId;
            _lightAttachmentTab = true;
            _worldEditorInspectorLightTab = false;
            _worldEditorInspectorFlickerTab = false;
            _worldEditorInspectorMotionTab = false;
            UpdateWorldEditorInspector();
            RefreshLightAttachmentFields();
            return attached;
        }
        #endregion
        #region Light optics

        /// <summary>
        /// Caches the parsed light state on the key and parses again only when the Payload string
        /// differs from the cached one (string != compares values). Callers receive the shared
        /// cached object. If both strings are null, nothing is parsed and the existing CachedLight
        /// is returned.
        /// </summary>
        static DemoLightState GetKeyLightState(DemoTimelineKey key)
        {
            if (key.CachedLightPayload != key.Payload)
            {
                key.CachedLightPayload = key.Payload;
                key.CachedLight = DemoLightState.Parse(key.Payload);
            }
            return key.CachedLight;
        }

        /// <summary>
        /// The same rect the light attachment panel is built with.
        /// </summary>
        internal static Rect LightOpticsInspectorBounds() =>
            new Rect(
                14f,
                132f,
                512f,
                348f);

        /// <summary>
        /// Turns the light inspector into four tabbed pages. It snapshots the existing child
        /// fields, resizes the panel, creates the pages and tab buttons, moves the snapshot onto
        /// the BASIC page, then fills the BEAM, EMITTER and SHADOWS pages.
        /// </summary>
        void BuildLightOpticsInspector()
        {
            // The snapshot is taken before any page or tab exists. Those are children of the same
            // panel and would otherwise be moved into page 0 too.
            var fields = new List<Transform>();
            for (var child = 0;
                child < _worldEditorLightInspector.childCount;
                child++)
            {
                fields.Add(_worldEditorLightInspector.GetChild(child));
            }

            var bounds = LightOpticsInspectorBounds();
            SetPanelRect(
                _worldEditorLightInspector,
                bounds.x,
                bounds.y,
                bounds.width,
                bounds.height);
            _lightOpticsPages = new RectTransform[4];
            _lightOpticsTabs = new Button[4];
            _lightOpticsTabLabels = new TextMeshProUGUI[4];
            var names = new[] {"BASIC", "BEAM", "EMITTER", "SHADOWS"};
            for (var page = 0; page < names.Length; page++)
            {
                // Each tab's click handler needs its own copy of the page index.
                var index = page;
                _lightOpticsPages[page] = Top(
                    names[page],
                    _worldEditorLightInspector,
                    0f,
                    40f,
                    512f,
                    304f);
                // Tabs are 124 wide, spaced every 128, so they start at x = 0, 128, 256 and 384.
                _lightOpticsTabs[page] = Button(
                    _worldEditorLightInspector,
                    names[page],
                    page * 128f,
                    2f,
                    124f,
                    28f,
                    () =>
                    {
                        _lightOpticsPage = index;
                        UpdateWorldEditorInspector();
                    },
                    false);
                _lightOpticsTabLabels[page] = _lightOpticsTabs[page]
                    .GetComponentInChildren<TextMeshProUGUI>();
            }

            foreach (var field in fields)
            {
                // Reparenting without keeping world position, then restoring the old anchored
                // position, keeps each field at the same offset inside the page. The cast requires
                // every child to be a RectTransform.
                var rect = (RectTransform)field;
                var position = rect.anchoredPosition;
                field.SetParent(_lightOpticsPages[0], false);
                rect.anchoredPosition = position;
            }

            var beamPage = _lightOpticsPages[1];
            _lightBeamShapeLabel = BuildOpticsChoice(
                beamPage,
                "SHAPE",
                6f,
                500f,
                p => p.Shape,
                (p, v) => p.Shape = v,
                "None", "Round", "Oval", "Rectangle", "Cutoff");
            // The predicates enable beam fields by shape. Width and softness need any shape but
            // None, height is also off for Round, and Cutoff applies only to the Cutoff shape.
            AddOpticsField(
                beamPage,
                "WIDTH",
                44f,
                .05f,
                1f,
                p => p.Width,
                (p, v) => p.Width = v,
                p => p.Shape != "None");
            AddOpticsField(
                beamPage,
                "HEIGHT",
                84f,
                .05f,
                1f,
                p => p.Height,
                (p, v) => p.Height = v,
                p => p.Shape != "None" && p.Shape != "Round");
            AddOpticsField(
                beamPage,
                "SOFTNESS",
                124f,
                .01f,
                1f,
                p => p.Softness,
                (p, v) => p.Softness = v,
                p => p.Shape != "None");
            AddOpticsField(
                beamPage,
                "CUTOFF",
                164f,
                -.9f,
                .9f,
                p => p.Cutoff,
                (p, v) => p.Cutoff = v,
                p => p.Shape == "Cutoff");
            Text(
                "Beam Help",
                beamPage,
                "Spot and fixture beams project this mask along local +Z. Width and height are fractions of the cone; rotate the light to aim the pattern.",
                9,
                FontStyle.Normal,
                Muted,
                8f,
                218f,
                496f,
                72f);

            var emitterPage = _lightOpticsPages[2];
            _lightEmitterShapeLabel = BuildOpticsChoice(
                emitterPage,
                "SHAPE",
                6f,
                500f,
                p => p.Emitter,
                (p, v) => p.Emitter = v,
                "Off", "Disc", "Rectangle", "Sphere");
            // Emitter fields are enabled only while the emitter shape is not Off.
            AddOpticsField(
                emitterPage,
                "WIDTH (m)",
                44f,
                .01f,
                2f,
                p => p.EmitterWidth,
                (p, v) => p.EmitterWidth = v,
                p => p.Emitter != "Off");
            AddOpticsField(
                emitterPage,
                "HEIGHT (m)",
                84f,
                .01f,
                2f,
                p => p.EmitterHeight,
                (p, v) => p.EmitterHeight = v,
                p => p.Emitter != "Off");
            AddOpticsField(
                emitterPage,
                "BRIGHTNESS",
                124f,
                0f,
                BoneCamRowHeight,
                p => p.Emission,
                (p, v) => p.Emission = v,
                p => p.Emitter != "Off");
            AddOpticsField(
                emitterPage,
                "OFFSET (m)",
                164f,
                -2f,
                2f,
                p => p.EmitterOffset,
                (p, v) => p.EmitterOffset = v,
                p => p.Emitter != "Off");
            Text(
                "Emitter Help",
                emitterPage,
                "A visible surface at the light origin, colored by the light and synced with flicker. Brightness feeds the scene's bloom; intensity controls illumination. Offset moves the surface along local +Z.",
                9,
                FontStyle.Normal,
                Muted,
                8f,
                210f,
                496f,
                84f);

            var shadowPage = _lightOpticsPages[3];
            _lightShadowLabel = BuildOpticsChoice(
                shadowPage,
                "MAIN",
                6f,
                244f,
                p => p.Shadows,
                (p, v) => p.Shadows = v,
                "Soft", "Hard", "Off");
            _lightSpillShadowLabel = BuildOpticsChoice(
                shadowPage,
                "SPILL",
                260f,
                246f,
                p => p.SpillShadows,
                (p, v) => p.SpillShadows = v,
                "Soft", "Hard", "Off");
            // The Spill button is found from its label, including inactive parents, so refresh can
            // enable it only for composite lights.
            _lightSpillShadowButton =
                _lightSpillShadowLabel.GetComponentInParent<Button>(true);
            // Shadow fields have no predicate, so they stay enabled whenever the page is shown.
            AddOpticsField(
                shadowPage,
                "STRENGTH",
                44f,
                0f,
                1f,
                p => p.ShadowStrength,
                (p, v) => p.ShadowStrength = v);
            AddOpticsField(
                shadowPage,
                "BIAS",
                84f,
                0f,
                2f,
                p => p.ShadowBias,
                (p, v) => p.ShadowBias = v);
            AddOpticsField(
                shadowPage,
                "NORMAL BIAS",
                124f,
                0f,
                3f,
                p => p.NormalBias,
                (p, v) => p.NormalBias = v);
            AddOpticsField(
                shadowPage,
                "NEAR PLANE",
                164f,
                .01f,
                2f,
                p => p.NearPlane,
                (p, v) => p.NearPlane = v);
            Text(
                "Shadow Help",
                shadowPage,
                "MAIN controls the selected light; SPILL controls a fixture's point component. Smaller bias and near plane can retain nearby detail. Raise bias if surfaces show shadow artifacts.",
                9,
                FontStyle.Normal,
                Muted,
                8f,
                212f,
                496f,
                80f);
        }

        /// <summary>
        /// Builds a button that cycles a string optic through choices on each click. Inside a
        /// begin/end edit it copies the optics, moves to the next choice with wrap-around, and
        /// applies the copy live. Example: "Cutoff" at index 4 goes to (4 + 1) % 5 = 0, "None". An
        /// unknown value (IndexOf gives -1) goes to choices[0]. The label is returned so refresh
        /// can show the current value.
        /// </summary>
        TextMeshProUGUI BuildOpticsChoice(
            Transform parent,
            string label,
            float left,
            float width,
            Func<DemoLightOptics, string> read,
            Action<DemoLightOptics, string> write,
            params string[] choices)
        {
            var button = Button(
                parent,
                label,
                left,
                4f,
                width,
                28f,
                () =>
                {
                    if (!SPTVFXWorldEditorController
                        .BeginSelectionParameterEdit("Edit Light"))
                    {
                        return;
                    }
                    var optics = SPTVFXWorldEditorController
                        .SelectedLightOptics?.Copy();
                    if (optics != null)
                    {
                        var index = Array.IndexOf(choices, read(optics));
                        write(optics, choices[(index + 1) % choices.Length]);
                        SPTVFXWorldEditorController.SetSelectedLightOpticsLive(
                            optics);
                    }
                    // The edit is ended even when no optics exist, because begin already
                    // succeeded.
                    SPTVFXWorldEditorController.EndSelectionParameterEdit();
                    UpdateWorldEditorInspector();
                },
                false);
            return button.GetComponentInChildren<TextMeshProUGUI>();
        }

        /// <summary>
        /// Builds a labelled slider and number box for one float optic and registers them for
        /// refresh. Both paths go through apply. It copies the optics, writes the value, sanitizes,
        /// shows the result and applies it live. Slider drags are wrapped in begin/end edit by the
        /// slider itself. Typed entry opens and closes its own edit.
        /// </summary>
        void AddOpticsField(
            Transform parent,
            string label,
            float top,
            float min,
            float max,
            Func<DemoLightOptics, float> read,
            Action<DemoLightOptics, float> write,
            Func<DemoLightOptics, bool> available = null)
        {
            Text(
                label,
                parent,
                label,
                8,
                FontStyle.Bold,
                Muted,
                6f,
                top + 3f,
                116f,
                20f);
            var input = BuildInspectorNumberInput(
                parent,
                424f,
                top,
                82f);
            Action<float> apply = value =>
            {
                var optics = SPTVFXWorldEditorController.SelectedLightOptics?.Copy();
                if (optics == null)
                {
                    return;
                }
                write(optics, value);
                optics.Sanitize();
                // The box shows the value after sanitizing, so a clamped entry displays the
                // clamped number. The "0.###" format turns 0.12345 into "0.123".
                input.SetTextWithoutNotify(read(optics).ToString("0.###"));
                SPTVFXWorldEditorController.SetSelectedLightOpticsLive(optics);
            };
            var slider = BuildInspectorSlider(
                parent,
                128f,
                top + 6f,
                286f,
                min,
                max,
                () => SPTVFXWorldEditorController.BeginSelectionParameterEdit(
                    "Edit Light"),
                apply,
                SPTVFXWorldEditorController.EndSelectionParameterEdit);
            input.onEndEdit.AddListener(value =>
            {
                // End-edit events are ignored while the inspector is writing its own values, and
                // when the world editor refuses to begin an edit.
                if (_worldEditorInspectorSyncing ||
                    !SPTVFXWorldEditorController.BeginSelectionParameterEdit(
                        "Edit Light"))
                {
                    return;
                }
                var current = SPTVFXWorldEditorController.SelectedLightOptics;
                if (current != null)
                {
                    // Text that doesn't parse falls back to the field's current value.
                    apply(
                        ReadInspectorNumber(input, read(current)));
                }
                SPTVFXWorldEditorController.EndSelectionParameterEdit();
                UpdateWorldEditorInspector();
            });
            _lightOpticsFields.Add(new LightOpticsField
            {
                Input = input,
                Slider = slider,
                Read = read,
                Available = available
            });
        }

        /// <summary>
        /// Shows the active optics page and syncs every tab and field with the selection, which
        /// must not be null. BASIC is always available, BEAM only for Spot and PointSpot lights,
        /// EMITTER for any non-directional light, and SHADOWS for any light. A current page that
        /// becomes unavailable falls back to BASIC.
        /// </summary>
        void RefreshLightOpticsInspector(
            SPTVFXWorldEditorController.SelectionParameters selection)
        {
            if (_lightOpticsPages == null)
            {
                return;
            }

            var spot = selection.IsLight &&
                (selection.LightType == "Spot" ||
                 selection.LightType == "PointSpot");
            var visible = selection.IsLight && selection.LightType != "Directional";
            if (!selection.IsLight)
            {
                _lightOpticsPage = 0;
            }
            else if ((_lightOpticsPage == 1 && !spot) ||
                (_lightOpticsPage == 2 && !visible))
            {
                _lightOpticsPage = 0;
            }

            for (var page = 0; page < _lightOpticsPages.Length; page++)
            {
                var available = page switch
                {
                    0 => true,
                    1 => selection.IsLight && spot,
                    2 => selection.IsLight && visible,
                    _ => selection.IsLight
                };
                _lightOpticsPages[page].gameObject.SetActive(
                    page == _lightOpticsPage);
                // Unavailable tabs are muted, the current tab uses the accent colour and the rest
                // use normal text.
                _lightOpticsTabLabels[page].color = !available
                    ? Muted
                    : page == _lightOpticsPage ? Accent : TextColor;
                _lightOpticsTabs[page].interactable = available;
            }

            var optics = SPTVFXWorldEditorController.SelectedLightOptics;
            if (optics == null)
            {
                return;
            }
            _lightBeamShapeLabel.text = "SHAPE: " + optics.Shape.ToUpperInvariant();
            _lightEmitterShapeLabel.text = "SHAPE: " + optics.Emitter.ToUpperInvariant();
            _lightShadowLabel.text = "MAIN: " + optics.Shadows.ToUpperInvariant();
            _lightSpillShadowLabel.text = "SPILL: " + optics.SpillShadows.ToUpperInvariant();
            _lightSpillShadowButton.interactable = selection.LightIsComposite;
            foreach (var field in _lightOpticsFields)
            {
                var isAvailable = field.Available == null ||
                    field.Available(optics);
                field.Input.interactable = isAvailable;
                field.Slider.interactable = isAvailable;
                // A field is not overwritten while it has focus or a parameter edit is active, so
                // values being changed are kept.
                if (!field.Input.isFocused &&
                    !SPTVFXWorldEditorController.ParameterEditActive)
                {
                    WriteInspectorScalar(
                        field.Input,
                        field.Slider,
                        field.Read(optics));
                }
            }
        }
        #endregion
        /// <summary>
        /// Counts pose actors whose appearance is a model pointing at this imported model id.
        /// Returns 0 when there is no instance, project or pose actor list.
        /// </summary>
        internal static int ModelActorCount(string id) => _instance?._project?.PoseActors?.Count(
            a => ModelActorData.IsModel(a.Appearance) && ImportedActorData.Read(a.Appearance) == id) ?? 0;
        /// <summary>
        /// Adds to the deletion plan the id of each pose actor that ModelActorCount would count. A
        /// missing list is treated as empty.
        /// </summary>
        internal static void AddModelActorDeletions(AttachmentDeletionPlan plan, string id)
        {
            foreach (var actor in _instance?._project?.PoseActors ?? new List<DemoPoseActor>())
                if (ModelActorData.IsModel(actor.Appearance) &&
                    ImportedActorData.Read(actor.Appearance) == id) plan.Actors.Add(actor.Id);
        }
        /// <summary>
        /// Places an imported humanoid model as a library prefab. It refuses when there is no model
        /// id, when the category is VEHICLES, or when the model's source map isn't ready. The actor
        /// id is the first 24 hex digits of a new GUID, and the model id is stored as serialized
        /// appearance JSON.
        /// </summary>
        bool TryPlaceHumanoidModel(SPTVFXWorldEditorController.ObjectTemplate template, Vector3 position)
        {
            if (string.IsNullOrEmpty(template.ImportedModelId) || template.Category == "VEHICLES") return false;
            var data = ModelActorData.Read(template.ImportedModelId);
            if (!ModelActorData.SourceMap(template.ImportedModelId, data).Ready) return false;
            var prefab = ActorSpawnData.FromAppearance(new DemoActorDefinition
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 24),
                Name = template.Name,
                Side = "Custom",
                Role = "Pose actor",
                NativeReady = true,
                ProfileCaptureMethod = "SPTVFX model actor v1",
                ProfileJson = JsonConvert.SerializeObject(new ImportedActorData.Appearance
                {
                    Model = template.ImportedModelId
                })
            });
            // The first source clip is baked as a looping 30 fps clip with at least one frame. A
            // 2.01 s clip gives ceil(60.3) = 61 frames, and a zero-length clip gives 1.
            if (data.Clips.Count > 0)
            {
                var source = data.Clips[0];
                var clip = HumanoidRetargeter.Bake(data, new ImportedAnimationEdits
                {
                    Model = template.ImportedModelId,
                    SourceClip = 0,
                    Clip = new ActorAnimationClip
                    {
                        Name = source.Name,
                        Fps = 30,
                        Frames = Mathf.Max(1, Mathf.CeilToInt(source.Duration * 30f)),
                        Loop = true
                    }
                });
                prefab.Actors[0].AnimationClips.Add(new ActorAnimationPlacement {Clip = clip});
            }
            PlaceLibraryPrefab(prefab, position);
            return true;
        }
        /// <summary>
        /// Builds the importer folder path under the BepInEx plugins path, at SPTVFX/Importer.
        /// </summary>
        static string ModelImporterDirectory =>
            Path.Combine(BepInEx.Paths.PluginPath, "SPTVFX", "Importer");
    }
}
