/*
 * Builds the map editor's workspace windows and keeps them in step with
 * SPTVFXWorldEditorController: an object properties inspector with five tab pages and a footer, a
 * project objects explorer with pooled rows and category buttons, and the map tools toolbar and
 * its labels. The builders run once and create every widget hidden. Each button calls the
 * controller and then UpdateWorldEditorInspector, which reads the current selection parameters and
 * rewrites the visible fields. A slider opens a live edit with BeginSelectionParameterEdit,
 * streams values while it is dragged and closes the edit with EndSelectionParameterEdit. A typed
 * box commits once when editing ends. The shared _worldEditorInspectorSyncing flag marks writes
 * made by code, so the change events those writes raise are not sent back to the selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    // The map editor's windows in the workspace: the object properties inspector (transform,
    // light, flicker, attachment and motion tabs), the project objects explorer and the map tools
    // upkeep. Every edit goes through SPTVFXWorldEditorController, which owns undo and saving.
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// Entries of the light type dropdown. The chosen string is passed on as the light type,
        /// and the code below compares it with "Spot" and "PointSpot" to decide which rows are
        /// usable.
        /// </summary>
        private static readonly string[] WorldEditorLightTypes = { "Point", "Spot", "PointSpot", "Directional" };
        /// <summary>
        /// Colours for the preset swatch buttons. The count sets how many buttons are laid out 31
        /// pixels apart from x 322, so six swatches end at 322 + 5 × 31 + 27 = 504, inside the
        /// 512-wide light page.
        /// </summary>
        private static readonly Color[] WorldEditorLightSwatches =
        {
            new Color(1f, 0.94f, 0.82f), new Color(1f, 1f, 1f), new Color(0.78f, 0.88f, 1f),
            new Color(1f, 0.7f, 0.36f), new Color(1f, 0.32f, 0.26f), new Color(0.36f, 0.55f, 1f)
        };

        /// <summary>
        /// Runs once to create the whole inspector window: header, title and space lines, five tab
        /// buttons, every page and the footer actions. The window is hidden at the end and stays
        /// hidden until something else shows it.
        /// </summary>
        private void BuildWorldEditorInspector()
        {
            // The window is 564 pixels tall. Pages sit at y 132 and the footer at y 488, so the
            // two never overlap.
            _worldEditorInspector = Top("World editor inspector", _canvasObject.transform, 0f, 0f, WorkspaceInspectorWidth, 564f);
            Image(_worldEditorInspector, EditorPanel, true);
            BuildWorkspaceInspectorHeader(_worldEditorInspector, "OBJECT PROPERTIES", CloseContextInspector);
            // The title names the selection, and the space line below it gives the object kind and
            // gizmo space. UpdateWorldEditorInspector rewrites both on every refresh.
            _worldEditorInspectorTitle = Text("Title", _worldEditorInspector, "INSPECTOR", 14, FontStyle.Bold, TextColor, WorkspaceInspectorInset, 48f, 504f, 24f);
            _worldEditorInspectorSpace = Text("Space", _worldEditorInspector, string.Empty, 10, FontStyle.Bold, Muted, WorkspaceInspectorInset, 74f, 504f, 18f);
            // The chained assignments turn off wrapping on both lines at once. With the ellipsis
            // mode set on the next line, a long name stays on one row.
            _worldEditorInspectorTitle.enableWordWrapping = _worldEditorInspectorSpace.enableWordWrapping = false;
            _worldEditorInspectorTitle.overflowMode = _worldEditorInspectorSpace.overflowMode = TextOverflowModes.Ellipsis;
            // Tabs are 98 pixels wide and spaced 102 apart, so MOTION (index 4) starts at the
            // inset plus 408. The function returns the label so SetWorldEditorTab can colour it
            // and then find its button again through the parent.
            TextMeshProUGUI Tab(string label, int index, Action open) =>
                Button(_worldEditorInspector, label, WorkspaceInspectorInset + index * 102f, 98f, 98f, 28f, open, false, false).GetComponentInChildren<TextMeshProUGUI>();
            _worldEditorTransformTabLabel = Tab("TRANSFORM", 0, () => SelectWorldEditorInspectorTab(0));
            _worldEditorLightTabLabel = Tab("LIGHT", 1, () => SelectWorldEditorInspectorTab(1));
            _worldEditorFlickerTabLabel = Tab("FLICKER", 2, () => SelectWorldEditorInspectorTab(2));
            // ATTACH goes through OpenLightAttachmentTab rather than
            // SelectWorldEditorInspectorTab(3). That method sets no flag for index 3 and clears
            // _lightAttachmentTab, so index 3 would land on the transform page.
            _lightAttachmentTabLabel = Tab("ATTACH", 3, OpenLightAttachmentTab);
            _worldEditorMotionTabLabel = Tab("MOTION", 4, () => SelectWorldEditorInspectorTab(4));

            BuildWorldEditorTransformInspector();
            BuildWorldEditorLightInspector();
            BuildWorldEditorFlickerInspector();
            BuildWorldEditorMotionInspector();
            // The pages below are built onto the ones above: optics splits the light page, the
            // animation editor moves the motion page into its scroll view.
            BuildLightOpticsInspector();
            BuildLightAttachmentInspector();
            // The car page and the imported animation editor are built after the light and motion
            // pages they depend on. RefreshCarObjectInspector and RefreshImportedAnimationEditor
            // run at the end of every inspector update.
            BuildCarObjectInspector();
            BuildImportedAnimationEditor();
            // Hidden only now: the pages built onto them find their labels with
            // GetComponentInChildren, which skips inactive objects.
            _worldEditorTransformInspector.gameObject.SetActive(false);
            _worldEditorLightInspector.gameObject.SetActive(false);
            _worldEditorFlickerInspector.gameObject.SetActive(false);

            // The footer strip is 66 pixels tall from y 488. UpdateWorldEditorInspector fills it
            // for every selection, but only when something is selected.
            _worldEditorInspectorFooter = Top("Footer", _worldEditorInspector, 0f, 488f, WorkspaceInspectorWidth, 66f);
            // A one-pixel divider at 7% white separates the footer from the page above it.
            Image(TopStretch("Divider", _worldEditorInspectorFooter, 0f, 0f, 0f, 1f), new Color(1f, 1f, 1f, 0.07f), false);
            _worldEditorInspectorHint = Text("Hint", _worldEditorInspectorFooter, string.Empty, 9, FontStyle.Bold, Muted, WorkspaceInspectorInset, 4f, 504f, 20f);
            _worldEditorInspectorHint.enableWordWrapping = false;
            _worldEditorInspectorHint.overflowMode = TextOverflowModes.Ellipsis;
            // This button runs the same AddSelectedWorldObjectKey action as the key button on the
            // motion page, so a key can be added from any tab.
            _worldEditorFooterKey = IconButton(_worldEditorInspectorFooter, EditorIcon.Key, "ADD / UPDATE KEY", WorkspaceInspectorInset, 28f, 200f, BoneCamRowHeight,
                AddSelectedWorldObjectKey, "Key the selection at the playhead");
            // The label is kept so UpdateWorldEditorInspector can rename it: "Turn off"/"Turn on"
            // for a placed light, "Show"/"Hide" for other objects.
            _worldEditorFooterVisibleLabel = Button(_worldEditorInspectorFooter, "Hide", 222f, 28f, 96f, BoneCamRowHeight,
                () => { SPTVFXWorldEditorController.ToggleSelectedVisibility(); UpdateWorldEditorInspector(); }, false, true).GetComponentInChildren<TextMeshProUGUI>();
            Button(_worldEditorInspectorFooter, "Reset", 324f, 28f, 96f, BoneCamRowHeight, () =>
            {
                // RestoreSelectedObject returns false when nothing is restored. In that case the
                // controller's Status text is shown as a notification.
                if (!SPTVFXWorldEditorController.RestoreSelectedObject()) ShowEditorNotification(SPTVFXWorldEditorController.Status, false);
                UpdateWorldEditorInspector();
            }, false, true);
            Button(_worldEditorInspectorFooter, "Delete", 426f, 28f, 96f, BoneCamRowHeight, () =>
            {
                // The refresh after a delete puts the inspector into its empty state if the
                // controller then reports no selection.
                SPTVFXWorldEditorController.DeleteSelection();
                UpdateWorldEditorInspector();
            }, true, true);
            _worldEditorInspector.gameObject.SetActive(false);
        }

        // Position, rotation and scale rows, each with world-space step buttons below it.
        private void BuildWorldEditorTransformInspector()
        {
            // Every page shares this 512 × 348 rect at (14, 132). Only the page picked by
            // UpdateWorldEditorInspector is active, so they never show together.
            _worldEditorTransformInspector = Top("Transform", _worldEditorInspector, 14f, 132f, 512f, 348f);
            string[] groups = { "POSITION", "ROTATION", "SCALE" };
            string[] axes = { "X", "Y", "Z" };
            for (int group = 0; group < 3; group++)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    // Slider and box slots are laid out position 0–2, rotation 3–5 and scale 6–8.
                    // ReadWorldEditorTransformRow and the refresh loops rely on this layout. For
                    // example, rotation Y is 1 × 3 + 1 = 4.
                    int index = group * 3 + axis;
                    // Rows are 26 pixels apart and groups 110 apart. Scale Z, for example, sits at
                    // 2 × 110 + 2 × 26 = 272. The nudge and turn buttons at 80 and 190 fit in the
                    // gap below each group's third row.
                    float top = group * 110f + axis * 26f;
                    Text(groups[group] + " " + axes[axis], _worldEditorTransformInspector, groups[group] + " " + axes[axis], 8, FontStyle.Bold, Muted, 6f, top + 3f, 96f, 20f);
                    // The -1 to 1 range set here is replaced by
                    // ConfigureWorldEditorTransformSliderRanges on every refresh made while
                    // nothing is being edited.
                    _worldEditorTransformSliders[index] = BuildInspectorSlider(_worldEditorTransformInspector, 106f, top + 4f, 300f, -1f, 1f,
                        () => SPTVFXWorldEditorController.BeginSelectionParameterEdit("Edit Parameters"),
                        value =>
                        {
                            if (_worldEditorInspectorSyncing) return;
                            // The box is updated without notification so its onEndEdit commit does
                            // not fire. Its new text is then read back on the next line as this
                            // axis's value.
                            _worldEditorTransformInputs[index].SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture));
                            SPTVFXWorldEditorController.SelectionParameters selection = SPTVFXWorldEditorController.GetSelectionParameters();
                            // All nine boxes are read, not only the dragged one. Any box that
                            // cannot be read falls back to the selection's current value, so the
                            // live call always gets a full position, rotation and scale.
                            if (selection != null) SPTVFXWorldEditorController.SetSelectionParametersLive(ReadWorldEditorTransformRow(0, selection.Position), ReadWorldEditorTransformRow(3, selection.Rotation), ReadWorldEditorTransformRow(6, selection.Scale));
                        },
                        () => { SPTVFXWorldEditorController.EndSelectionParameterEdit(); UpdateWorldEditorInspector(); });
                    _worldEditorTransformInputs[index] = BuildInspectorNumberInput(_worldEditorTransformInspector, 414f, top, 92f);
                    // Ending an edit in any of the nine boxes commits all three rows together
                    // through CommitWorldEditorTransformInputs.
                    _worldEditorTransformInputs[index].onEndEdit.AddListener(_ => CommitWorldEditorTransformInputs());
                }
            }
            // Steps move along and turn around world axes whatever the gizmo space.
            Text("Nudge", _worldEditorTransformInspector, "NUDGE 0.1 m", 8, FontStyle.Bold, Muted, 6f, 83f, 96f, 20f);
            Text("Turn", _worldEditorTransformInspector, "TURN 15°", 8, FontStyle.Bold, Muted, 6f, 193f, 96f, 20f);
            for (int axis = 0; axis < 3; axis++)
            {
                // The axis indexer builds a unit vector: axis 1 gives (0, 1, 0).
                Vector3 unit = Vector3.zero;
                unit[axis] = 1f;
                // The sign loop runs twice, once with -1 and once with 1, giving the − and +
                // button of each axis.
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 step = unit * sign;
                    // The + button sits 66 pixels right of the − button, and each axis pair is 136
                    // pixels wide. Y +, for example, starts at 106 + 136 + 66 = 308.
                    float left = 106f + axis * 136f + (sign > 0 ? 66f : 0f);
                    // The minus label uses the typographic minus sign, not a hyphen.
                    string name = axes[axis] + (sign > 0 ? " +" : " −");
                    // step is captured per iteration. Y − nudges by (0, -0.1, 0).
                    Button(_worldEditorTransformInspector, name, left, 80f, 62f, 24f,
                        () => { SPTVFXWorldEditorController.NudgeSelected(step * 0.1f); UpdateWorldEditorInspector(); }, false, true);
                    // The same buttons one group lower pass step × 15 to RotateSelected. Z +, for
                    // example, sends (0, 0, 15).
                    Button(_worldEditorTransformInspector, name, left, 190f, 62f, 24f,
                        () => { SPTVFXWorldEditorController.RotateSelected(step * 15f); UpdateWorldEditorInspector(); }, false, true);
                }
            }
            Text("Resize", _worldEditorTransformInspector, "RESIZE", 8, FontStyle.Bold, Muted, 6f, 303f, 96f, 20f);
            // Multipliers pair with labels by index. × 0.5 and × 2 undo each other, but −10% then
            // +10% leaves 0.9 × 1.1 = 0.99 of the size.
            float[] multipliers = { 0.5f, 0.9f, 1.1f, 2f };
            string[] labels = { "× 0.5", "− 10%", "+ 10%", "× 2" };
            for (int i = 0; i < multipliers.Length; i++)
            {
                float multiplier = multipliers[i];
                // The buttons are collected so UpdateWorldEditorInspector can disable them while a
                // single light is selected.
                _worldEditorScaleButtons.Add(Button(_worldEditorTransformInspector, labels[i], 106f + i * 102f, 300f, 98f, 24f,
                    () => { SPTVFXWorldEditorController.ScaleSelected(multiplier); UpdateWorldEditorInspector(); }, false, true));
            }
        }

        // The BASIC page of a light: type, emitter choice, the light values and colour.
        private void BuildWorldEditorLightInspector()
        {
            _worldEditorLightInspector = Top("Light", _worldEditorInspector, 14f, 132f, 512f, 348f);
            // The type button opens a choice list anchored to itself. Its interactable state is
            // set by RefreshWorldEditorLightFields.
            _worldEditorLightTypeButton = Button(_worldEditorLightInspector, "TYPE", 6f, 4f, 244f, 28f, () => ShowWorkspaceChoices(
                (RectTransform)_worldEditorLightTypeButton.transform, WorldEditorLightTypes, type =>
                {
                    // The chosen type is read by the commit; afterwards the light itself has it.
                    _worldEditorPendingLightType = type;
                    // The commit reads the pending type instead of the light's stored type, so the
                    // change goes out together with the current box values.
                    CommitWorldEditorLightInputs();
                    // Clearing the pending type afterwards lets later refreshes show the type the
                    // light now reports.
                    _worldEditorPendingLightType = string.Empty;
                    UpdateWorldEditorInspector();
                }), false, true);
            _worldEditorLightTypeLabel = _worldEditorLightTypeButton.GetComponentInChildren<TextMeshProUGUI>();
            // For a map object with several built-in emitters, each click moves to the next
            // emitter. The label is kept for the refresh.
            _worldEditorEmbeddedLightLabel = Button(_worldEditorLightInspector, "EMITTER", 258f, 4f, 248f, 28f, () =>
            {
                int count = SPTVFXWorldEditorController.SelectedEmbeddedLights.Length;
                // With no emitters there is nothing to cycle. The early return also avoids a
                // modulo by zero on the next line.
                if (count == 0) return;
                // The index wraps around: with 3 emitters, index 2 goes back to 0.
                _worldEditorEmbeddedLightIndex = (_worldEditorEmbeddedLightIndex + 1) % count;
                SPTVFXWorldEditorController.ChooseEmbeddedLight(_worldEditorEmbeddedLightIndex);
                UpdateWorldEditorInspector();
            }, false, true).GetComponentInChildren<TextMeshProUGUI>();
            // The five arrays are parallel by index. Rows 0–2 are the main light values and rows
            // 3–4 the fixture's source intensity and range.
            string[] names = { "INTENSITY", "RANGE (m)", "SPOT ANGLE", "SOURCE INTENSITY", "SOURCE RANGE (m)" };
            float[] minimum = { 0f, 0.1f, 1f, 0f, 0.1f };
            float[] maximum = { 20f, 100f, 179f, 20f, 30f };
            // Step sizes of the − / + buttons: intensity, range and cone of a cinematic light.
            Vector3[] steps = { new Vector3(0.25f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 5f) };
            for (int index = 0; index < names.Length; index++)
            {
                // field copies the loop variable because the lambdas run later. Capturing index
                // itself would leave every callback with the value after the loop ends.
                int field = index;
                // Rows are 32 pixels apart from y 40, so the source range row sits at 40 + 4 × 32
                // = 168, clear of the colour row at 200.
                float top = 40f + index * 32f;
                Text(names[index], _worldEditorLightInspector, names[index], 8, FontStyle.Bold, Muted, 6f, top + 3f, 116f, 20f);
                _worldEditorLightSliders[index] = BuildInspectorSlider(_worldEditorLightInspector, 126f, top + 4f, 190f, minimum[index], maximum[index],
                    () => SPTVFXWorldEditorController.BeginSelectionParameterEdit("Edit Light"),
                    value =>
                    {
                        if (_worldEditorInspectorSyncing) return;
                        _worldEditorLightInputs[field].SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture));
                        // The live apply reads every light box again, including the one just
                        // updated, so intensity, range, angle and colour go out together.
                        ApplyWorldEditorLightValuesLive();
                    },
                    () => { SPTVFXWorldEditorController.EndSelectionParameterEdit(); UpdateWorldEditorInspector(); });
                _worldEditorLightInputs[index] = BuildInspectorNumberInput(_worldEditorLightInspector, 322f, top, 76f);
                // Typed values commit only when the change is not a programmatic sync. The refresh
                // then rewrites the boxes from the light's actual values.
                _worldEditorLightInputs[index].onEndEdit.AddListener(_ => { if (!_worldEditorInspectorSyncing) { CommitWorldEditorLightInputs(); UpdateWorldEditorInspector(); } });
                // Only the first three rows have − / + buttons. The two source rows can only be
                // changed by slider or box.
                if (index >= steps.Length) continue;
                Vector3 step = steps[index];
                // AdjustSelectedLight takes deltas for intensity, range and spot angle. The range
                // − button, for example, passes (0, -1, 0). These buttons are enabled only for a
                // placed light.
                _worldEditorLightOnlyButtons.Add(Button(_worldEditorLightInspector, "−", 404f, top, 48f, 24f,
                    () => { SPTVFXWorldEditorController.AdjustSelectedLight(-step.x, -step.y, -step.z); UpdateWorldEditorInspector(); }, false, true));
                _worldEditorLightOnlyButtons.Add(Button(_worldEditorLightInspector, "+", 458f, top, 48f, 24f,
                    () => { SPTVFXWorldEditorController.AdjustSelectedLight(step.x, step.y, step.z); UpdateWorldEditorInspector(); }, false, true));
            }
            Text("Colour", _worldEditorLightInspector, "COLOUR RGB", 8, FontStyle.Bold, Muted, 6f, 203f, 116f, 20f);
            for (int channel = 0; channel < 3; channel++)
            {
                // The three colour channel boxes are 58 pixels wide and spaced 64 apart from x
                // 126.
                _worldEditorLightColorInputs[channel] = BuildInspectorNumberInput(_worldEditorLightInspector, 126f + channel * 64f, 200f, 58f);
                // A colour edit commits the whole light, so the type and the other values are sent
                // together with the new colour.
                _worldEditorLightColorInputs[channel].onEndEdit.AddListener(_ => { if (!_worldEditorInspectorSyncing) { CommitWorldEditorLightInputs(); UpdateWorldEditorInspector(); } });
            }
            for (int i = 0; i < WorldEditorLightSwatches.Length; i++)
            {
                Color swatch = WorldEditorLightSwatches[i];
                Button button = Button(_worldEditorLightInspector, string.Empty, 322f + i * 31f, 200f, 27f, 24f,
                    () => { SPTVFXWorldEditorController.SetSelectedLightColor(swatch); UpdateWorldEditorInspector(); }, false, false);
                // Each swatch is filled with the colour it applies.
                button.targetGraphic.color = swatch;
                button.gameObject.AddComponent<SPTVFXFixedColor>();
                // Swatches are light-only buttons, enabled only when the selection is a placed
                // light.
                _worldEditorLightOnlyButtons.Add(button);
            }
            _worldEditorLightStatus = Text("Status", _worldEditorLightInspector, string.Empty, 10, FontStyle.Normal, Muted, 6f, 234f, 500f, 24f);
            // Deleting a light is also a light-only button, so it stays disabled for a fixture
            // inside a map object.
            _worldEditorLightOnlyButtons.Add(Button(_worldEditorLightInspector, "Delete light", 6f, 266f, 244f, 28f, () =>
            {
                SPTVFXWorldEditorController.DeleteSelectedLight();
                UpdateWorldEditorInspector();
            }, true, true));
        }

        /// <summary>
        /// Builds the flicker page: on/off toggle, preset cycle, amount and speed rows, and a
        /// pattern reroll. The toggle, preset and seed labels show the _worldEditorPendingFlicker
        /// fields, which UpdateWorldEditorInspector copies from the selection whenever no live edit
        /// runs.
        /// </summary>
        private void BuildWorldEditorFlickerInspector()
        {
            _worldEditorFlickerInspector = Top("Flicker", _worldEditorInspector, 14f, 132f, 512f, 348f);
            _worldEditorFlickerEnabledLabel = Button(_worldEditorFlickerInspector, "FLICKER OFF", 6f, 4f, 244f, 28f, ToggleWorldEditorFlicker, false, true)
                .GetComponentInChildren<TextMeshProUGUI>();
            _worldEditorFlickerPresetLabel = Button(_worldEditorFlickerInspector, "PRESET", 258f, 4f, 248f, 28f, CycleWorldEditorFlickerPreset, false, true)
                .GetComponentInChildren<TextMeshProUGUI>();
            Text("Amount", _worldEditorFlickerInspector, "AMOUNT", 8, FontStyle.Bold, Muted, 6f, 47f, 116f, 20f);
            // Amount runs from 0 to 1. A drag mirrors the value into the box and applies the
            // flicker live.
            _worldEditorFlickerAmountSlider = BuildInspectorSlider(_worldEditorFlickerInspector, 126f, 48f, 286f, 0f, 1f,
                () => SPTVFXWorldEditorController.BeginSelectionParameterEdit("Edit Light Flicker"),
                value => { if (_worldEditorInspectorSyncing) return; _worldEditorFlickerAmountInput.SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture)); ApplyWorldEditorFlickerValuesLive(); },
                () => { SPTVFXWorldEditorController.EndSelectionParameterEdit(); UpdateWorldEditorInspector(); });
            _worldEditorFlickerAmountInput = BuildInspectorNumberInput(_worldEditorFlickerInspector, 424f, 44f, 82f);
            _worldEditorFlickerAmountInput.onEndEdit.AddListener(_ => { if (!_worldEditorInspectorSyncing) { CommitWorldEditorFlickerInputs(); UpdateWorldEditorInspector(); } });
            Text("Speed", _worldEditorFlickerInspector, "SPEED", 8, FontStyle.Bold, Muted, 6f, 83f, 116f, 20f);
            // Speed runs from 0.05 to 30. The lower bound stays above zero.
            _worldEditorFlickerSpeedSlider = BuildInspectorSlider(_worldEditorFlickerInspector, 126f, 84f, 286f, 0.05f, 30f,
                () => SPTVFXWorldEditorController.BeginSelectionParameterEdit("Edit Light Flicker"),
                value => { if (_worldEditorInspectorSyncing) return; _worldEditorFlickerSpeedInput.SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture)); ApplyWorldEditorFlickerValuesLive(); },
                () => { SPTVFXWorldEditorController.EndSelectionParameterEdit(); UpdateWorldEditorInspector(); });
            _worldEditorFlickerSpeedInput = BuildInspectorNumberInput(_worldEditorFlickerInspector, 424f, 80f, 82f);
            _worldEditorFlickerSpeedInput.onEndEdit.AddListener(_ => { if (!_worldEditorInspectorSyncing) { CommitWorldEditorFlickerInputs(); UpdateWorldEditorInspector(); } });
            Button(_worldEditorFlickerInspector, "Reroll pattern", 6f, 120f, 244f, 28f, RerollWorldEditorFlickerSeed, false, true);
            _worldEditorFlickerSeedLabel = Text("Seed", _worldEditorFlickerInspector, string.Empty, 10, FontStyle.Normal, Muted, 258f, 124f, 248f, 20f);
            Text("Help", _worldEditorFlickerInspector, "Flicker scales the light over time. Key the light to animate it; the pattern repeats for the same seed.",
                10, FontStyle.Normal, Muted, 6f, 164f, 500f, 48f).enableWordWrapping = true;
        }

        // Keys and path options of the selection's own motion track.
        private void BuildWorldEditorMotionInspector()
        {
            // The motion page is 342 pixels tall, six less than the other pages.
            _worldEditorMotionInspector = Top("Motion", _worldEditorInspector, 14f, 132f, 512f, 342f);
            _worldEditorMotionStatus = Text("Status", _worldEditorMotionInspector, string.Empty, 11, FontStyle.Normal, TextColor, 6f, 2f, 500f, 40f);
            _worldEditorMotionStatus.enableWordWrapping = true;
            IconButton(_worldEditorMotionInspector, EditorIcon.Key, "Add / update key", 6f, 48f, 244f, 28f, AddSelectedWorldObjectKey, "Key the selection at the playhead");
            // Delete key acts on the selected key, then refreshes the inspector so the status text
            // and easing label follow.
            Button(_worldEditorMotionInspector, "Delete key", 258f, 48f, 248f, 28f, () => { DeleteSelectedKey(); UpdateWorldEditorInspector(); }, true, true);
            // The previous and next buttons step through keys relative to the playhead, not to the
            // selected key.
            Button(_worldEditorMotionInspector, "◀ Previous key", 6f, 84f, 244f, 28f, () => StepWorldObjectMotionKey(-1), false, true);
            Button(_worldEditorMotionInspector, "Next key ▶", 258f, 84f, 248f, 28f, () => StepWorldObjectMotionKey(1), false, true);
            _worldEditorMotionEaseLabel = Button(_worldEditorMotionInspector, "EASING", 6f, 120f, 244f, 28f, () => { CycleEase(); UpdateWorldEditorInspector(); }, false, true)
                .GetComponentInChildren<TextMeshProUGUI>();
            Button(_worldEditorMotionInspector, "Curves…", 258f, 120f, 248f, 28f, OpenGraphEditor, false, true);
            // Each toggle goes through EditWorldObjectMotionTrack, so it is undoable and does
            // nothing until the selection has a motion track.
            _worldEditorMotionSmoothLabel = Button(_worldEditorMotionInspector, "SMOOTH PATH", 6f, 156f, 244f, 28f,
                () => EditWorldObjectMotionTrack("Toggle smooth motion path", track => track.SmoothMotionPath = !track.SmoothMotionPath), false, true)
                .GetComponentInChildren<TextMeshProUGUI>();
            _worldEditorMotionOrientLabel = Button(_worldEditorMotionInspector, "ORIENT TO PATH", 258f, 156f, 248f, 28f,
                () => EditWorldObjectMotionTrack("Toggle orient to motion path", track => track.OrientToMotionPath = !track.OrientToMotionPath), false, true)
                .GetComponentInChildren<TextMeshProUGUI>();
            _worldEditorMotionPathLabel = Button(_worldEditorMotionInspector, "PATH", 6f, 192f, 244f, 28f,
                () => EditWorldObjectMotionTrack("Toggle motion path", track => track.ShowMotionPath = !track.ShowMotionPath), false, true)
                .GetComponentInChildren<TextMeshProUGUI>();
            // The button is kept so RefreshWorldEditorMotionFields can disable it when the track
            // has no route.
            _worldEditorMotionRouteButton = Button(_worldEditorMotionInspector, "Route + speed", 258f, 192f, 248f, 28f, OpenRouteMotionWindow, false, true);
            Text("Help", _worldEditorMotionInspector, "Keys hold position, rotation, scale and visibility. Click a key on the viewport path to jump to it.",
                10, FontStyle.Normal, Muted, 6f, 232f, 500f, 48f).enableWordWrapping = true;
        }

        /// <summary>
        /// Sets the tab request flags: 1 light, 2 flicker, 4 motion. Any other index clears them
        /// all, which gives the transform page. UpdateWorldEditorInspector then drops any flag the
        /// selection cannot use.
        /// </summary>
        private void SelectWorldEditorInspectorTab(int tab)
        {
            _worldEditorInspectorLightTab = tab == 1;
            _worldEditorInspectorFlickerTab = tab == 2;
            _lightAttachmentTab = false;
            _worldEditorInspectorMotionTab = tab == 4;
            // Leaving a page through this path always clears the attachment tab, so a pick in
            // progress is cancelled.
            CancelLightAttachmentPick();
            UpdateWorldEditorInspector();
        }

        /// <summary>
        /// Wraps a change to the selection's motion track as one undoable edit. Undo state is
        /// pushed before the change runs, so undo returns the track to how it was. Without a track,
        /// only a notification is shown.
        /// </summary>
        private void EditWorldObjectMotionTrack(string action, Action<DemoTimelineTrack> change)
        {
            DemoTimelineTrack track = GetSelectedWorldObjectAnimationTrack();
            if (track == null)
            {
                ShowEditorNotification("Key the selection first to give it a motion track.", false);
                return;
            }
            PushTimelineUndoState(action, true);
            change(track);
            MarkProjectEdited();
            // The action text, lowercased, is passed to RefreshAll with the refresh.
            RefreshAll(action.ToLowerInvariant());
            UpdateWorldEditorInspector();
        }

        // Selects the nearest key before (-1) or after (1) the playhead on the selection's track.
        private void StepWorldObjectMotionKey(int direction)
        {
            DemoTimelineTrack track = GetSelectedWorldObjectAnimationTrack();
            if (track?.Keys == null || track.Keys.Count == 0) return;
            // The 0.0005 margin keeps a key that sits on the playhead from being chosen. With keys
            // at 1, 2 and 3 and the playhead at 2, -1 picks 1 and 1 picks 3. Past the last key,
            // FirstOrDefault gives null and nothing happens.
            DemoTimelineKey key = direction < 0
                ? track.Keys.Where(k => k.Time < _playhead - 0.0005f).OrderByDescending(k => k.Time).FirstOrDefault()
                : track.Keys.Where(k => k.Time > _playhead + 0.0005f).OrderBy(k => k.Time).FirstOrDefault();
            // The inspector refreshes only when SelectWorldObjectMotionKey reports that it took
            // the key.
            if (key != null && SelectWorldObjectMotionKey(key)) UpdateWorldEditorInspector();
        }

        /// <summary>
        /// Reads three consecutive boxes from the given start slot. First 3 gives rotation, for
        /// example. Each component falls back to the matching component of fallback through
        /// ReadInspectorNumber.
        /// </summary>
        private Vector3 ReadWorldEditorTransformRow(int first, Vector3 fallback)
            => new Vector3(ReadInspectorNumber(_worldEditorTransformInputs[first], fallback.x),
                ReadInspectorNumber(_worldEditorTransformInputs[first + 1], fallback.y),
                ReadInspectorNumber(_worldEditorTransformInputs[first + 2], fallback.z));

        // A typed transform value is one undoable edit; unchanged text commits nothing.
        private void CommitWorldEditorTransformInputs()
        {
            if (_worldEditorInspectorSyncing) return;
            SPTVFXWorldEditorController.SelectionParameters selection = SPTVFXWorldEditorController.GetSelectionParameters();
            // Several selected items take no direct values, so typed text is left as it is until
            // the next refresh rewrites it.
            if (selection == null || selection.Multiple) return;
            Vector3 position = ReadWorldEditorTransformRow(0, selection.Position);
            Vector3 rotation = ReadWorldEditorTransformRow(3, selection.Rotation);
            Vector3 scale = ReadWorldEditorTransformRow(6, selection.Scale);
            // Rotations are compared by DeltaAngle, so typing 270 for a stored -90, or 360 for 0,
            // counts as no change.
            bool rotated = Enumerable.Range(0, 3).Any(axis => Mathf.Abs(Mathf.DeltaAngle(rotation[axis], selection.Rotation[axis])) > 0.0005f);
            // A squared threshold of 1e-8 means a move or resize under 0.0001 on every axis
            // together commits nothing, so re-ending an untouched box adds no undo step.
            if ((position - selection.Position).sqrMagnitude > 1e-8f || rotated || (scale - selection.Scale).sqrMagnitude > 1e-8f)
                SPTVFXWorldEditorController.SetSelectionParameters(position, rotation, scale);
            // The refresh runs even when nothing was committed. It rewrites the boxes from the
            // selection and replaces text that could not be read.
            UpdateWorldEditorInspector();
        }

        private void ApplyWorldEditorLightValuesLive()
        {
            SPTVFXWorldEditorController.SelectionParameters selection = SPTVFXWorldEditorController.GetSelectionParameters();
            // Only a single selection that has a light is applied. Anything else returns without a
            // change.
            if (selection == null || !selection.HasLight || selection.Multiple) return;
            // A pending dropdown choice overrides the stored type, so a type change and the
            // current values go out in one call.
            string type = string.IsNullOrEmpty(_worldEditorPendingLightType) ? selection.LightType : _worldEditorPendingLightType;
            // Each channel is clamped to 0–1, so a typed 1.4 becomes 1. Alpha is fixed at 1.
            Color color = new Color(
                Mathf.Clamp01(ReadInspectorNumber(_worldEditorLightColorInputs[0], selection.LightColor.r)),
                Mathf.Clamp01(ReadInspectorNumber(_worldEditorLightColorInputs[1], selection.LightColor.g)),
                Mathf.Clamp01(ReadInspectorNumber(_worldEditorLightColorInputs[2], selection.LightColor.b)), 1f);
            // The angle is read once and passed to both calls, so main light and source share one
            // cone.
            float angle = ReadInspectorNumber(_worldEditorLightInputs[2], selection.LightSpotAngle);
            SPTVFXWorldEditorController.SetSelectedLightParametersLive(type,
                ReadInspectorNumber(_worldEditorLightInputs[0], selection.LightIntensity),
                ReadInspectorNumber(_worldEditorLightInputs[1], selection.LightRange), angle, color);
            // A fixture's point source has its own intensity and range.
            if (selection.IsLight && type == "PointSpot")
                SPTVFXWorldEditorController.SetSelectedLightParametersLive(type,
                    ReadInspectorNumber(_worldEditorLightInputs[3], selection.LightSourceIntensity),
                    ReadInspectorNumber(_worldEditorLightInputs[4], selection.LightSourceRange), angle, color, true);
        }

        /// <summary>
        /// Position sliders span ten metres either side of the current value, rotation a full
        /// turn and scale up to twice the current size (at least 4), so a drag always starts from
        /// the middle of a useful range.
        /// </summary>
        private void ConfigureWorldEditorTransformSliderRanges(SPTVFXWorldEditorController.SelectionParameters selection)
        {
            // Does nothing before the sliders exist or without a selection.
            if (selection == null || _worldEditorTransformSliders[0] == null) return;
            // A new range can clamp a slider's value, which raises its change event; the sync
            // flag keeps that from reaching the selection.
            bool syncing = _worldEditorInspectorSyncing;
            _worldEditorInspectorSyncing = true;
            try
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    Slider position = _worldEditorTransformSliders[axis];
                    // A position of 3 on an axis gives a slider from -7 to 13.
                    position.minValue = selection.Position[axis] - 10f;
                    position.maxValue = selection.Position[axis] + 10f;
                    Slider rotation = _worldEditorTransformSliders[3 + axis];
                    rotation.minValue = -180f;
                    rotation.maxValue = 180f;
                    Slider scale = _worldEditorTransformSliders[6 + axis];
                    scale.minValue = 0.01f;
                    // A scale of 0.5 gets a maximum of 4, and a scale of 3 gets 6. The floor of
                    // 0.01 keeps a drag from reaching zero.
                    scale.maxValue = Mathf.Max(4f, selection.Scale[axis] * 2f);
                    // The null box argument means only the slider is written here. The boxes are
                    // filled by the caller.
                    WriteInspectorScalar(null, position, selection.Position[axis]);
                    // DeltaAngle(0, r) maps a stored 270 to -90, so it fits the -180 to 180 range
                    // and is not clamped.
                    WriteInspectorScalar(null, rotation, Mathf.DeltaAngle(0f, selection.Rotation[axis]));
                    WriteInspectorScalar(null, scale, selection.Scale[axis]);
                }
            }
            finally
            {
                _worldEditorInspectorSyncing = syncing;
            }
        }

        /// <summary>
        /// Reads the selection from the controller and rewrites the whole inspector: title, tab
        /// availability and page, footer, transform values and the light, flicker, attachment,
        /// motion, car and animation fields. The order of steps matters, as the comments inside
        /// note. Every button and commit in this file ends by calling it.
        /// </summary>
        private void UpdateWorldEditorInspector()
        {
            // Does nothing before BuildWorldEditorInspector has run.
            if (_worldEditorInspector == null) return;
            SPTVFXWorldEditorController.SelectionParameters selection = SPTVFXWorldEditorController.GetSelectionParameters();
            if (selection == null)
            {
                // Clearing the stored key makes the next selection count as changed, even if it is
                // the same object picked again.
                _worldEditorInspectorSelectionKey = string.Empty;
                _worldEditorInspectorTitle.text = "INSPECTOR";
                _worldEditorInspectorSpace.text = SPTVFXWorldEditorController.CanEdit ? "NOTHING SELECTED" : "OPEN A PROJECT REPLAY TO EDIT THE MAP";
                _worldEditorInspectorHint.text = "CLICK AN OBJECT IN THE VIEWPORT OR THE SCENE LIST";
                // All pages are hidden, including the motion, attachment, car and animation areas.
                // Only the header and footer text stay.
                foreach (RectTransform page in new[] { _worldEditorTransformInspector, _worldEditorLightInspector, _worldEditorFlickerInspector, _worldEditorMotionInspector, _lightAttachmentInspector, _carObjectInspector, _importedAnimationArea })
                    if (page != null) page.gameObject.SetActive(false);
                return;
            }
            // Keys are compared ordinally. A new key resets the pending type and goes back to the
            // first embedded emitter, so values from the previous object are not carried over.
            bool changed = !string.Equals(selection.Key, _worldEditorInspectorSelectionKey, StringComparison.Ordinal);
            if (changed)
            {
                _worldEditorInspectorSelectionKey = selection.Key;
                _worldEditorPendingLightType = string.Empty;
                _worldEditorEmbeddedLightIndex = 0;
                SPTVFXWorldEditorController.ChooseEmbeddedLight(0);
            }
            // The flicker buttons edit from these, so they follow the selection (and undo or the
            // timeline) whenever no live edit is running.
            if (!SPTVFXWorldEditorController.ParameterEditActive)
            {
                _worldEditorPendingFlickerEnabled = selection.LightFlickerEnabled;
                _worldEditorPendingFlickerPreset = selection.LightFlickerPreset;
                _worldEditorPendingFlickerSeed = selection.LightFlickerSeed;
            }
            // A tab flag survives only if the selection can use it. The light page needs HasLight,
            // flicker and attachment need a placed light (IsLight), and every tab except transform
            // needs a single item.
            bool single = !selection.Multiple;
            bool lightTab = _worldEditorInspectorLightTab && selection.HasLight && single;
            bool flickerTab = _worldEditorInspectorFlickerTab && selection.IsLight && single;
            bool attachTab = _lightAttachmentTab && selection.IsLight && single;
            bool motionTab = _worldEditorInspectorMotionTab && single;
            // When more than one flag survives, motion wins over attachment, attachment over
            // flicker, and flicker over light. Exactly one page is then left to show.
            if (motionTab) lightTab = flickerTab = attachTab = false;
            else if (attachTab) lightTab = flickerTab = false;
            else if (flickerTab) lightTab = false;
            // A tab the selection cannot use falls back to the transform page.
            _worldEditorInspectorLightTab = lightTab;
            _worldEditorInspectorFlickerTab = flickerTab;
            _lightAttachmentTab = attachTab;
            _worldEditorInspectorMotionTab = motionTab;
            bool transformTab = !lightTab && !flickerTab && !attachTab && !motionTab;
            // An attachment pick is cancelled whenever its page is not the one shown.
            if (!attachTab) CancelLightAttachmentPick();

            _worldEditorTransformInspector.gameObject.SetActive(transformTab);
            _worldEditorLightInspector.gameObject.SetActive(lightTab);
            _worldEditorFlickerInspector.gameObject.SetActive(flickerTab);
            _lightAttachmentInspector.gameObject.SetActive(attachTab);
            SetWorldEditorTab(_worldEditorTransformTabLabel, transformTab, true);
            SetWorldEditorTab(_worldEditorLightTabLabel, lightTab, selection.HasLight && single);
            SetWorldEditorTab(_worldEditorFlickerTabLabel, flickerTab, selection.IsLight && single);
            SetWorldEditorTab(_lightAttachmentTabLabel, attachTab, selection.IsLight && single);
            SetWorldEditorTab(_worldEditorMotionTabLabel, motionTab, single);

            // The name is shortened by CompactUiValue to 40 characters, with "UNNAMED" as the
            // fallback.
            _worldEditorInspectorTitle.text = "INSPECTOR  /  " + CompactUiValue(selection.Name, 40, "UNNAMED").ToUpperInvariant();
            _worldEditorInspectorSpace.text = (selection.Multiple ? "MULTIPLE SELECTION" : selection.IsLight ? "CINEMATIC LIGHT" : selection.HasLight ? "MAP OBJECT  /  LIGHT FIXTURE" : "MAP OBJECT")
                + "  /  " + (selection.LocalSpace ? "LOCAL" : "WORLD") + " SPACE";
            _worldEditorInspectorHint.text = selection.Multiple ? "DIRECT VALUES NEED ONE SELECTED ITEM  /  USE THE GIZMO OR STEPS"
                : "CHANGES SAVE AUTOMATICALLY  /  CTRL+Z UNDOES";
            _worldEditorFooterKey.gameObject.SetActive(true);
            _worldEditorFooterKey.GetComponentInChildren<TextMeshProUGUI>().text = "ADD / UPDATE KEY";
            // A placed light names its on/off state. Another object shows "Show" only when its
            // animation target reports Visible false. A missing target gives "Hide".
            _worldEditorFooterVisibleLabel.text = selection.IsLight ? (selection.LightEnabled ? "Turn off" : "Turn on")
                : SPTVFXWorldEditorController.GetSelectedAnimationTarget()?.Visible == false ? "Show" : "Hide";

            // The sync flag stays set while values are written, so slider change events caused by
            // new ranges or values go nowhere.
            _worldEditorInspectorSyncing = true;
            try
            {
                // Values are not overwritten while a drag is live or an inspector box has focus.
                // Only interactable states change then.
                bool editing = SPTVFXWorldEditorController.ParameterEditActive || IsWorldEditorInspectorInputFocused();
                if (!editing)
                {
                    ConfigureWorldEditorTransformSliderRanges(selection);
                    for (int axis = 0; axis < 3; axis++)
                    {
                        WriteInspectorScalar(_worldEditorTransformInputs[axis], null, selection.Position[axis]);
                        WriteInspectorScalar(_worldEditorTransformInputs[3 + axis], null, Mathf.DeltaAngle(0f, selection.Rotation[axis]));
                        WriteInspectorScalar(_worldEditorTransformInputs[6 + axis], null, selection.Scale[axis]);
                    }
                }
                // Lights keep their scale, and several items take no direct values.
                for (int index = 0; index < 9; index++)
                {
                    // Position and rotation need a single item. Scale also needs the item not to
                    // be a light, so slots 6–8 are disabled for a placed light.
                    bool usable = single && (index < 6 || !selection.IsLight);
                    _worldEditorTransformInputs[index].interactable = usable;
                    _worldEditorTransformSliders[index].interactable = usable;
                }
                // The scale buttons are disabled only for a single placed light. A multiple
                // selection that includes lights can still be resized with them.
                foreach (Button button in _worldEditorScaleButtons) button.interactable = !selection.IsLight || selection.Multiple;
                if (lightTab) RefreshWorldEditorLightFields(selection, editing);
                if (flickerTab) RefreshWorldEditorFlickerFields(selection, editing);
            }
            finally
            {
                // The flag is set to false, not restored. This method is the outermost writer.
                _worldEditorInspectorSyncing = false;
            }
            // Optics and attachment refresh outside the sync block, so their own writes take
            // whatever guard they set up themselves.
            if (lightTab) RefreshLightOpticsInspector(selection);
            if (attachTab) RefreshLightAttachmentFields();
            DemoTimelineTrack track = GetSelectedWorldObjectAnimationTrack();
            RefreshWorldEditorMotionFields(track);
            // The car page overrides the tabs for a driveable car; the animation editor runs last
            // because it reopens the motion tab for keyed imported cars.
            RefreshCarObjectInspector(track, selection.Multiple);
            // The changed flag tells the animation editor that the selection is a different object
            // from the previous refresh.
            RefreshImportedAnimationEditor(selection, track, changed);
        }

        /// <summary>
        /// Muted marks a tab that cannot be used, Accent the open tab, and TextColor the rest.
        /// Passing true to GetComponentInParent finds the button even while it is inactive.
        /// </summary>
        private void SetWorldEditorTab(TextMeshProUGUI label, bool active, bool available)
        {
            label.color = !available ? Muted : active ? Accent : TextColor;
            Button button = label.GetComponentInParent<Button>(true);
            if (button != null) button.interactable = available;
        }

        private void RefreshWorldEditorLightFields(SPTVFXWorldEditorController.SelectionParameters selection, bool editing)
        {
            string type = string.IsNullOrEmpty(_worldEditorPendingLightType) ? selection.LightType : _worldEditorPendingLightType;
            // "PointSpot" is shown as a fixture. Other types are uppercased, and a null type shows
            // blank.
            _worldEditorLightTypeLabel.text = "TYPE: " + (type == "PointSpot" ? "FIXTURE (POINT + SPOT)" : (type ?? string.Empty).ToUpperInvariant()) + " ▾";
            // The type can be changed for a placed light, or for a built-in light when the
            // controller allows it.
            _worldEditorLightTypeButton.interactable = selection.IsLight || SPTVFXWorldEditorController.SelectedNativeLightCanChangeType;
            int emitters = SPTVFXWorldEditorController.SelectedEmbeddedLights.Length;
            // The index is clamped before display: 3 emitters with index 5 shows "EMITTER 3 / 3".
            _worldEditorEmbeddedLightLabel.text = selection.IsLight ? "PLACED LIGHT"
                : "EMITTER " + (Mathf.Clamp(_worldEditorEmbeddedLightIndex, 0, Mathf.Max(0, emitters - 1)) + 1) + " / " + emitters + ": " + CompactUiValue(SPTVFXWorldEditorController.EmbeddedLightName, 18, "LIGHT");
            // Cycling is enabled only for a map object with more than one emitter.
            _worldEditorEmbeddedLightLabel.GetComponentInParent<Button>(true).interactable = !selection.IsLight && emitters > 1;
            _worldEditorLightStatus.text = selection.IsLight
                ? (selection.LightEnabled ? "On" : "Off") + "  /  steps, swatches and delete act on this light"
                : emitters + " emitters in this fixture  /  " + SPTVFXWorldEditorController.FindFixtureLights(SPTVFXWorldEditorController.VisibilitySelection).Length + " Unity lights";
            float[] values = { selection.LightIntensity, selection.LightRange, selection.LightSpotAngle, selection.LightSourceIntensity, selection.LightSourceRange };
            for (int index = 0; index < values.Length; index++)
            {
                // The source rows belong to a placed fixture light only; the cone to spot types.
                bool usable = index < 3 ? index != 2 || type == "Spot" || type == "PointSpot" : selection.IsLight && type == "PointSpot";
                _worldEditorLightInputs[index].interactable = _worldEditorLightSliders[index].interactable = usable;
                // Interactable states are updated even while editing. Values are written only when
                // nothing is being edited.
                if (!editing) WriteInspectorScalar(_worldEditorLightInputs[index], _worldEditorLightSliders[index], values[index]);
            }
            if (!editing)
            {
                _worldEditorLightColorInputs[0].SetTextWithoutNotify(selection.LightColor.r.ToString("0.###", CultureInfo.InvariantCulture));
                _worldEditorLightColorInputs[1].SetTextWithoutNotify(selection.LightColor.g.ToString("0.###", CultureInfo.InvariantCulture));
                _worldEditorLightColorInputs[2].SetTextWithoutNotify(selection.LightColor.b.ToString("0.###", CultureInfo.InvariantCulture));
            }
            // Steps, swatches and delete act only on a placed light, so they are disabled for
            // fixtures inside map objects.
            foreach (Button button in _worldEditorLightOnlyButtons) button.interactable = selection.IsLight;
        }

        private void RefreshWorldEditorFlickerFields(SPTVFXWorldEditorController.SelectionParameters selection, bool editing)
        {
            // The toggle and preset labels show the pending values, which also serve as the state
            // the flicker buttons edit.
            _worldEditorFlickerEnabledLabel.text = _worldEditorPendingFlickerEnabled ? "FLICKER ON" : "FLICKER OFF";
            _worldEditorFlickerEnabledLabel.color = _worldEditorPendingFlickerEnabled ? Accent : TextColor;
            // A null preset is shown as FLUORESCENT.
            _worldEditorFlickerPresetLabel.text = "PRESET: " + (_worldEditorPendingFlickerPreset ?? "Fluorescent").ToUpperInvariant() + " ▾";
            _worldEditorFlickerSeedLabel.text = "Pattern seed " + _worldEditorPendingFlickerSeed;
            // While editing, only the labels update. The amount and speed rows keep the values the
            // user is changing.
            if (editing) return;
            WriteInspectorScalar(_worldEditorFlickerAmountInput, _worldEditorFlickerAmountSlider, selection.LightFlickerAmount);
            WriteInspectorScalar(_worldEditorFlickerSpeedInput, _worldEditorFlickerSpeedSlider, selection.LightFlickerSpeed);
        }

        private void RefreshWorldEditorMotionFields(DemoTimelineTrack track)
        {
            // Does nothing if the motion page was never built.
            if (_worldEditorMotionStatus == null) return;
            DemoTimelineKey key = SelectedWorldObjectMotionKey;
            int count = track?.Keys?.Count ?? 0;
            // With keys at 1, 2 and 4, the status reads "3 keys / " followed by FormatTime of 1
            // and 4, then either the selected key's time or the playhead.
            _worldEditorMotionStatus.text = count == 0
                ? "No motion keys yet. Add a key to start this object's motion track."
                : count + (count == 1 ? " key" : " keys") + "  /  " + FormatTime(track.Keys.Min(k => k.Time)) + " – " + FormatTime(track.Keys.Max(k => k.Time))
                    + (key != null ? "\nSelected key at " + FormatTime(key.Time) : "\nNo key selected  /  playhead " + FormatTime(_playhead));
            // Easing shows the selected key's Ease value, or NO KEY when none is selected.
            _worldEditorMotionEaseLabel.text = "EASING  " + (key != null ? key.Ease.ToString().ToUpperInvariant() : "NO KEY");
            _worldEditorMotionSmoothLabel.text = "SMOOTH PATH: " + (track?.SmoothMotionPath == true ? "ON" : "OFF");
            _worldEditorMotionOrientLabel.text = "ORIENT TO PATH: " + (track?.OrientToMotionPath == true ? "ON" : "OFF");
            // With no track the path reads SHOWN, since there is nothing to hide.
            _worldEditorMotionPathLabel.text = "PATH: " + (track == null || track.ShowMotionPath ? "SHOWN" : "HIDDEN");
            // Route + speed needs a track that already has a route.
            _worldEditorMotionRouteButton.interactable = track?.Route != null;
        }

        /// <summary>
        /// Returns a new list each call, empty when there is no project or no track list. Null
        /// tracks are skipped.
        /// </summary>
        internal List<DemoTimelineTrack> GetWorldObjectAnimationTracks()
            => _project?.Tracks?.Where(track => track != null && track.Kind == DemoTrackKind.WorldObject).ToList() ?? new List<DemoTimelineTrack>();

        /// <summary>
        /// Map tools follow the edit mode: shown while editing unless the user closed them, hidden
        /// otherwise. Entering edit mode brings a closed toolbar back.
        /// </summary>
        private void UpdateWorldEditorToolbar()
        {
            if (_worldEditorToolbar == null) return;
            bool editing = SPTVFXWorldEditorController.IsEditMode;
            // ClosedByUser is cleared only when edit mode is first entered, so closing the toolbar
            // while editing keeps it closed until the next entry.
            if (editing && !_worldEditorToolbarEditMode)
            {
                WorkspaceWindow window = _workspaceWindows.Find(w => w.Panel == _worldEditorToolbar);
                if (window != null) window.ClosedByUser = false;
            }
            // The mode is stored so the next call can detect the switch into edit mode.
            _worldEditorToolbarEditMode = editing;
            bool shown = editing && IsOpen && !IsWorkspacePanelClosed(_worldEditorToolbar);
            // Checking activeSelf first avoids calling SetActive with the same state on every
            // call.
            if (_worldEditorToolbar.gameObject.activeSelf != shown) _worldEditorToolbar.gameObject.SetActive(shown);
            if (_worldEditorModeButtonLabel != null)
            {
                string mode = editing ? "Editing" : "Map edit";
                // Text is compared before it is assigned, so unchanged labels are not reset on
                // each call.
                if (_worldEditorModeButtonLabel.text != mode) _worldEditorModeButtonLabel.text = mode;
                _worldEditorModeButtonLabel.color = editing ? Accent : TextColor;
            }
            // The explorer's status is refreshed only while that window is open.
            if (_worldEditorExplorerStatus != null && _worldEditorExplorer.gameObject.activeSelf)
            {
                string status = SPTVFXWorldEditorController.EditCount + " map edits  /  " + SPTVFXWorldEditorController.LightCount + " lights\n" + SPTVFXWorldEditorController.Status;
                if (_worldEditorExplorerStatus.text != status) _worldEditorExplorerStatus.text = status;
            }
            // The selection and key labels are skipped while the toolbar is hidden.
            if (!shown) return;
            string selection = SPTVFXWorldEditorController.Selection;
            string transform = SPTVFXWorldEditorController.SelectionTransform;
            string text = string.IsNullOrEmpty(transform) ? selection : selection + "   " + transform;
            if (_worldEditorSelectionLabel.text != text) _worldEditorSelectionLabel.text = text;
            DemoTimelineTrack track = GetSelectedWorldObjectAnimationTrack();
            // The key button reads "Update key" when a key lies within 0.0005 of the playhead, and
            // "Key object" otherwise.
            string key = track?.Keys != null && track.Keys.Any(k => Mathf.Abs(k.Time - _playhead) < 0.0005f) ? "Update key" : "Key object";
            if (_worldEditorKeyButtonLabel.text != key) _worldEditorKeyButtonLabel.text = key;
        }

        /// <summary>
        /// Builds the project objects window once: search box, category buttons, 20 pooled rows
        /// with icons and tools, a scrollbar, paging text, add-light and save buttons and a status
        /// line. The window starts hidden.
        /// </summary>
        private void BuildWorldEditorExplorer()
        {
            _worldEditorExplorer = Top("Project objects", _canvasObject.transform, 264f, 76f, 420f, 640f);
            Image(_worldEditorExplorer, EditorPanel, true);
            BuildWorkspaceWindowHeader(_worldEditorExplorer, "PROJECT OBJECTS", () => CloseWorkspacePanel(_worldEditorExplorer));
            _worldEditorExplorerSearch = TextInput(_worldEditorExplorer, "Search objects, lights and actors", 12f, 50f, 396f, BoneCamRowHeight);
            // Any search change returns to the first page before the scene list refreshes.
            _worldEditorExplorerSearch.onValueChanged.AddListener(_ => { _worldEditorExplorerPage = 0; RefreshWorkspaceScene(true); });
            string[] categories = { "ALL", "OBJECTS", "LIGHTS", "DELETED" };
            for (int c = 0; c < categories.Length; c++)
            {
                string category = categories[c];
                // The category string is copied per iteration, so each button passes its own name
                // to SetSceneBrowserCategory.
                _explorerCategoryButtons.Add(Button(_worldEditorExplorer, category, 12f + c * 100f, 86f, 96f, 28f, () => SetSceneBrowserCategory(category, true), false, true));
            }
            _worldEditorExplorerRows = Top("Explorer rows", _worldEditorExplorer, 12f, 122f, 388f, 416f);
            // Rows are pooled and reused with a scroll offset; SceneVisibleRows uses only as many
            // as fit the rect.
            for (int r = 0; r < 20; r++)
            {
                // slot copies the loop variable so each click and tool callback gets its own row
                // index.
                int slot = r;
                Button row = Button(_worldEditorExplorerRows, string.Empty, 0f, r * 32, 388f, BoneCamRowHeight, () => ClickSceneRow(slot, true), false, true);
                TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.MidlineLeft;
                // The 34-pixel left margin keeps the label clear of the 16-pixel type icon at x 8.
                label.margin = new Vector4(34f, 0f, 8f, 0f);
                label.overflowMode = TextOverflowModes.Ellipsis;
                Graphic icon = Top("Type", row.transform, 8f, 7f, 16f, 16f).gameObject.AddComponent<EditorIconGraphic>();
                // With raycasts off, a click on the icon falls through to the row button.
                icon.raycastTarget = false;
                icon.color = Muted;
                _explorerButtons.Add(row);
                // The trailing true passed here and to the scrollbar and menu builders marks these
                // parts as belonging to the explorer window.
                BuildSceneRowTools(row, slot, true);
            }
            _explorerScrollbar = BuildSceneScrollbar(_worldEditorExplorerRows, true);
            BuildSceneBackgroundMenu(_worldEditorExplorer, true);
            _worldEditorExplorerPageLabel = Text("Rows", _worldEditorExplorer, string.Empty, 10, FontStyle.Normal, Muted, 12f, 544f, 396f, 20f);
            // New cinematic lights go two metres in front of the camera and are selected.
            Button(_worldEditorExplorer, "+ Point light", 12f, 568f, 96f, 28f, () => { SPTVFXWorldEditorController.AddPointLight(); RefreshWorkspaceScene(true); }, false, true);
            Button(_worldEditorExplorer, "+ Spot light", 112f, 568f, 96f, 28f, () => { SPTVFXWorldEditorController.AddSpotLight(); RefreshWorkspaceScene(true); }, false, true);
            Button(_worldEditorExplorer, "+ Fixture", 212f, 568f, 96f, 28f, () => { SPTVFXWorldEditorController.AddFixtureLight(); RefreshWorkspaceScene(true); }, false, true);
            Button(_worldEditorExplorer, "Pick center", 312f, 568f, 96f, 28f, () =>
            {
                // PickCenterObject returns false when nothing is picked, and the controller's
                // Status is then shown instead.
                if (!SPTVFXWorldEditorController.PickCenterObject()) ShowEditorNotification(SPTVFXWorldEditorController.Status, false);
            }, false, true);
            Button(_worldEditorExplorer, "Save edits", 12f, 602f, 96f, 28f, () =>
            {
                // The notification shows a saved message on success and the controller's Status
                // otherwise. Its second argument is the inverse of CanEdit.
                ShowEditorNotification(SPTVFXWorldEditorController.SaveNow() ? "World edits saved." : SPTVFXWorldEditorController.Status, !SPTVFXWorldEditorController.CanEdit);
            }, false, true);
            _worldEditorExplorerStatus = Text("Status", _worldEditorExplorer, string.Empty, 9, FontStyle.Normal, Muted, 116f, 600f, 292f, 32f);
            _worldEditorExplorerStatus.enableWordWrapping = true;
            _worldEditorExplorerStatus.overflowMode = TextOverflowModes.Ellipsis;
            _worldEditorExplorer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Toggles the explorer. If it is open, it closes through CloseWorkspacePanel. Otherwise it
        /// clears the user-closed mark, activates the window, brings it forward, lays it out and
        /// fills its rows, in that order.
        /// </summary>
        private void ToggleWorldEditorExplorer()
        {
            if (_worldEditorExplorer == null) return;
            if (_worldEditorExplorer.gameObject.activeSelf)
            {
                CloseWorkspacePanel(_worldEditorExplorer);
                return;
            }
            WorkspaceWindow window = _workspaceWindows.Find(w => w.Panel == _worldEditorExplorer);
            if (window != null) window.ClosedByUser = false;
            _worldEditorExplorer.gameObject.SetActive(true);
            FocusWorkspacePanel(_worldEditorExplorer);
            LayoutWorkspacePanel(_worldEditorExplorer);
            RefreshWorkspaceScene(true);
        }

        /// <summary>
        /// Lock and unlock entries of the scene context menu. A folder or group row acts on
        /// itself, other rows on the selection. A lock inherited from a folder or group above is
        /// named so it can be released on its own.
        /// </summary>
        private void AddSceneLockChoices(List<KeyValuePair<string, Action>> items, WorkspaceSceneEntry entry, string[] ids)
        {
            // A folder or group row locks its own id. Any other row, or a null entry, uses the
            // selected ids.
            string[] keys = entry?.ContainerId != null ? new[] { entry.Id } : ids;
            if (keys.Length == 0) return;
            // Lock is offered while at least one key is unlocked.
            if (keys.Any(id => !Organization.IsLocked(id)))
                items.Add(Choice(keys.Length > 1 ? "Lock selection" : "Lock", () => EditSceneOrganization("Lock scene selection", org => org.SetLocked(keys, true))));
            // LockSources gives the ids whose locks hold these keys. An empty result means nothing
            // can be unlocked, so no unlock entries are added.
            string[] sources = Organization.LockSources(keys);
            if (sources.Length == 0) return;
            // This entry releases every source at once, including folders and groups above.
            items.Add(Choice(keys.Length > 1 ? "Unlock selection" : "Unlock", () => EditSceneOrganization("Unlock scene selection", org => org.SetLocked(sources, false))));
            // When every source is one of the keys themselves, the entry above already covers them
            // all and no named entries are added.
            if (sources.All(keys.Contains)) return;
            foreach (string id in sources)
            {
                // "folder:" is 7 characters and "group:" 6, so the Substring calls strip the
                // prefix: "folder:abc" looks up folder "abc". An id that is not found shows empty
                // quotes.
                string name = id.StartsWith("folder:", StringComparison.Ordinal) ? "folder \"" + Organization.Folders.FirstOrDefault(f => f.Id == id.Substring(7))?.Name + "\""
                    : id.StartsWith("group:", StringComparison.Ordinal) ? "group \"" + Organization.Groups.FirstOrDefault(g => g.Id == id.Substring(6))?.Name + "\""
                    : "\"" + Organization.Label(id, _sceneSubjects.FirstOrDefault(e => e.Id == id)?.Name ?? id) + "\"";
                // Each named entry unlocks only its own source and leaves any other locks in
                // place.
                items.Add(Choice("Unlock " + name, () => EditSceneOrganization("Unlock scene selection", org => org.SetLocked(new[] { id }, false))));
            }
        }
    }
}
