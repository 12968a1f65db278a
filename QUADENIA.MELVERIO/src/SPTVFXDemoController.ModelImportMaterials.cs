/*
 * Drives the model importer and the animation importer windows. It picks source files through a
 * helper executable, edits per-material texture bindings, lays out the importer panel, and runs
 * imports or places results in the scene. Each async operation keeps its own
 * CancellationTokenSource in a field, and callbacks check that field to decide whether they still
 * own the UI. When an import or file read finishes, is canceled or fails, the field is cleared and
 * controls are re-enabled only if it still refers to that operation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EFT;
using EFT.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Newtonsoft.Json;
using TMPro;
using BepInEx;
using BepInEx.Configuration;
using Comfort.Common;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Runs the file picker helper on a worker thread and returns the chosen path. The helper
        /// gets "--pick-" plus kind and writes its answer to a fresh temp JSON file. Because the
        /// task is started with the token, a token canceled before the task runs cancels it without
        /// starting the helper.
        /// </summary>
        private static Task<string> PickImportPath(string kind, CancellationToken cancellation)
        {
            string helper = Path.Combine(ModelImporterDirectory, "SPTVFX.ModelImporter.exe");
            return Task.Run(() =>
            {
                // The helper is looked up under ModelImporterDirectory; without it the returned
                // task faults with FileNotFoundException.
                if (!File.Exists(helper)) throw new FileNotFoundException("The model importer component is missing.");
                // A new GUID in "N" format gives each call its own output file, so concurrent
                // pickers never read each other's answer.
                string output = Path.Combine(Path.GetTempPath(),
                    "sptvfx-model-picker-" + Guid.NewGuid().ToString("N") + ".json");
                try
                {
                    using (Process picker = new Process())
                    {
                        picker.StartInfo = new ProcessStartInfo(helper, "--pick-" + kind + " " +
                            ModelImportService.QuoteArgument(output))
                        {
                            WorkingDirectory = ModelImporterDirectory,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        picker.Start();
                        try
                        {
                            // Polls every 100 ms instead of blocking, so a cancellation request is
                            // noticed within about one polling interval while the dialog stays
                            // open.
                            while (!picker.WaitForExit(100))
                                cancellation.ThrowIfCancellationRequested();
                            // A cancel that arrives in the same interval as the exit still wins,
                            // so the path is discarded.
                            cancellation.ThrowIfCancellationRequested();
                        }
                        finally
                        {
                            // Runs on both normal exit and cancellation; a picker still running
                            // after cancellation is killed and given up to 5000 ms to end before
                            // the output checks below.
                            if (!picker.HasExited)
                            {
                                picker.Kill();
                                picker.WaitForExit(5000);
                            }
                        }
                        // A nonzero exit code, a missing answer file, or one over 65536 bytes (64
                        // * 1024) all surface as IOException, so the caller never parses oversized
                        // output.
                        if (picker.ExitCode != 0 || !File.Exists(output) ||
                            new FileInfo(output).Length > 64 * 1024)
                            throw new IOException("Windows could not open the file picker.");
                    }
                    // The output is a flat JSON object, and the result is its "Path" entry. A JSON
                    // literal null makes this return null rather than throw.
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        File.ReadAllText(output))?["Path"];
                }
                finally { if (File.Exists(output)) File.Delete(output); }
            }, cancellation);
        }
        /// <summary>
        /// Builds the progress sink for one import. Progress&lt;T&gt; runs the handler through the
        /// synchronization context captured here, so UI fields are touched from that context.
        /// Updates from a superseded or canceled operation are dropped.
        /// </summary>
        private IProgress<ModelImportProgress> ModelImportProgressFor(CancellationTokenSource operation)
        {
            return new Progress<ModelImportProgress>(update =>
            {
                if (!ModelImportOperationCurrent(operation)) return;
                _modelImportStatus.text = update.Message;
                // The bar is 776 units at full width; a fraction of 0.5 gives 388, and values
                // outside 0 to 1 are clamped first.
                _modelImportProgressFill.sizeDelta =
                    new Vector2(776f * Mathf.Clamp01(update.Fraction), 3f);
            });
        }
        /// <summary>
        /// An operation is current only while it is the stored one, is not canceled, and the
        /// importer window is still open.
        /// </summary>
        private bool ModelImportOperationCurrent(CancellationTokenSource operation)
        {
            return _modelImportCancellation == operation && !operation.IsCancellationRequested
                && ModelImporterOpen;
        }
        /// <summary>
        /// Disposes the operation in every case but clears the busy state only if no newer
        /// operation has replaced it. Otherwise a finished old import would unlock the UI while a
        /// newer one runs.
        /// </summary>
        private void FinishModelImportOperation(CancellationTokenSource operation)
        {
            if (_modelImportCancellation == operation)
            {
                _modelImportCancellation = null;
                SetModelImportBusy(false);
            }
            operation.Dispose();
        }
        private void SetModelImportError(string message)
        {
            _modelImportStatus.text = message;
            _modelImportStatus.color = Accent;
        }
        /// <summary>
        /// Returns null when nothing is inspected or the selected index is out of range, for
        /// example -1 before any material is chosen.
        /// </summary>
        private ModelImportMaterialInspection CurrentModelImportMaterial()
        {
            return _modelImportInspection?.Materials != null && _modelImportSelectedMaterial >= 0
                && _modelImportSelectedMaterial < _modelImportInspection.Materials.Count
                ? _modelImportInspection.Materials[_modelImportSelectedMaterial] : null;
        }
        /// <summary>
        /// A binding must match both material index and name, so renamed or reordered materials
        /// from a new inspection do not pick up old bindings.
        /// </summary>
        private ModelImportMaterialBinding ModelImportBinding(ModelImportMaterialInspection material)
        {
            var bindings = _modelImportOptions.TextureBindings;
            return bindings?.FirstOrDefault(binding =>
                binding.MaterialIndex == material.MaterialIndex && binding.MaterialName == material.Name);
        }
        /// <summary>
        /// Maps channel numbers 0 to 5 to Albedo, Normal, Height, Metallic, Roughness and Opacity.
        /// Any other value reads Emission.
        /// </summary>
        private static string ModelImportBindingValue(ModelImportMaterialBinding binding, int channel)
        {
            if (binding == null) return null;
            switch (channel)
            {
                case 0: return binding.Albedo;
                case 1: return binding.Normal;
                case 2: return binding.Height;
                case 3: return binding.Metallic;
                case 4: return binding.Roughness;
                case 5: return binding.Opacity;
                default: return binding.Emission;
            }
        }
        /// <summary>
        /// Sets one channel of a material's binding. Null means Automatic and an empty string means
        /// explicitly no texture. Any change marks the review stale.
        /// </summary>
        private void SetModelImportBinding(ModelImportMaterialInspection material, int channel, string path)
        {
            _modelImportReviewCurrent = false;
            if (_modelImportOptions.TextureBindings == null)
                _modelImportOptions.TextureBindings = new List<ModelImportMaterialBinding>();
            ModelImportMaterialBinding binding = ModelImportBinding(material);
            if (binding == null)
            {
                // Bindings are created lazily and keyed the same way ModelImportBinding looks them
                // up.
                binding = new ModelImportMaterialBinding
                    { MaterialIndex = material.MaterialIndex, MaterialName = material.Name };
                _modelImportOptions.TextureBindings.Add(binding);
            }
            switch (channel)
            {
                case 0: binding.Albedo = path; break;
                case 1: binding.Normal = path; break;
                case 2: binding.Height = path; break;
                case 3: binding.Metallic = path; break;
                case 4: binding.Roughness = path; break;
                case 5: binding.Opacity = path; break;
                default: binding.Emission = path; break;
            }
            // A binding whose channels are all null has no overrides left, so it is removed from
            // the list. Empty strings count as overrides and keep it.
            if (Enumerable.Range(0, ModelImportChannels.Length)
                .All(i => ModelImportBindingValue(binding, i) == null))
                _modelImportOptions.TextureBindings.Remove(binding);
            RefreshModelImportMaterials();
        }
        /// <summary>
        /// Applies a dropdown choice. The index points into the same list that
        /// RefreshModelImportMaterials built for that channel, so index 0 stores null (Automatic)
        /// and 1 stores "" (No texture).
        /// </summary>
        private void ChooseModelImportMap(int channel, int index)
        {
            if (_modelImportBusy) return;
            var material = CurrentModelImportMaterial();
            if (material == null)
                return;
            var choices = _modelImportMapPaths[channel];
            if (index < 0 || index >= choices.Count)
                return;
            SetModelImportBinding(material, channel, choices[index]);
            // SetModelImportBinding marked the review stale, so the review is run again right
            // away.
            ReviewModelImport();
        }
        /// <summary>
        /// Shortens a path for display. Null and empty come back as "", and a leading "*" is shown
        /// as an embedded texture.
        /// </summary>
        private string ModelImportPathLabel(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path ?? "";
            if (path.StartsWith("*", StringComparison.Ordinal))
                return "Embedded texture";
            foreach (var root in new[] { _modelImportOptions.TextureDirectory,
                _modelImportOptions.PackageDirectory })
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                // Trimming and then adding one separator makes "C:\Tex" and "C:\Tex\" produce the
                // same prefix. "C:\Tex\wood\a.png" is then shown as "wood\a.png", matched
                // case-insensitively.
                string prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return path.Substring(prefix.Length);
            }
            return path;
        }
        /// <summary>
        /// Only rooted file paths are offered as dropdown files. Embedded ("*") entries, empty
        /// values and paths that Path.IsPathRooted rejects with ArgumentException are excluded.
        /// </summary>
        private static bool ModelImportFileCandidate(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith("*", StringComparison.Ordinal))
                return false;
            try { return Path.IsPathRooted(path); }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Rebuilds the material section from the current inspection and bindings. It also fills
        /// _modelImportMapPaths, which ChooseModelImportMap later indexes, then re-lays out the
        /// window.
        /// </summary>
        private void RefreshModelImportMaterials()
        {
            if (_modelImportMaterialPanel == null) return;
            var materials = _modelImportInspection?.Materials;
            var material = CurrentModelImportMaterial();
            bool showMaterial = material != null;
            // Shows a material count when a material is selected. Otherwise it asks for a model
            // choice when several models exist and none is picked, or gives the generic hint.
            _modelImportMaterialSummary.text = showMaterial
                ? materials.Count + " material" + (materials.Count == 1 ? "" : "s") +
                  ". Automatic finds matching maps; choose a file to resolve a missing or ambiguous match."
                : _modelImportModels.Length > 1 && _modelImportSelectedModel < 0
                ? "Choose a model from this folder to review its materials."
                : "Choose a model to review its textures. Nested texture folders are searched automatically.";
            // Unnamed materials are labelled by position, so index 2 becomes "Material 3". Surface
            // counts use N0 formatting with thousands separators.
            if (showMaterial)
                SetVehicleChoices(_modelImportMaterialsDropdown, materials.Select((item, index) =>
                    (string.IsNullOrEmpty(item.Name) ? "Material " + (index + 1).ToString()
                        : item.Name) + " · " + item.Parts.ToString("N0") + " surfaces").ToArray(),
                    _modelImportSelectedMaterial);
            _modelImportMaterialsDropdown.gameObject.SetActive(showMaterial);
            for (int i = 0; i < ModelImportChannels.Length; i++)
            {
                bool show = showMaterial;
                _modelImportMapChoices[i].gameObject.SetActive(show);
                _modelImportMapBrowse[i].gameObject.SetActive(show);
                _modelImportMapStatus[i].gameObject.SetActive(show);
                // Each channel's label object is found by the name "Channel " plus the channel
                // name, so those object names must stay in step with ModelImportChannels.
                _modelImportMaterialPanel.Find("Channel " + ModelImportChannels[i]).gameObject.SetActive(show);
                if (!show) continue;
                var channel = material.Textures?.FirstOrDefault(candidate => candidate.Channel == ModelImportChannels[i]);
                string current = ModelImportBindingValue(ModelImportBinding(material), i);
                var options = _modelImportMapPaths[i];
                // Slot 0 (null) and slot 1 ("") are fixed, so dropdown indices 0 and 1 always mean
                // Automatic and No texture. A non-empty user choice follows at index 2.
                options.Clear();
                options.Add(null);
                options.Add("");
                if (!string.IsNullOrEmpty(current))
                    options.Add(current);
                string[] availableFiles = channel?.Candidates ?? Array.Empty<string>();
                // The resolved path is appended to the candidates so the automatic pick is
                // selectable even when it is not a candidate. Duplicates of the current choice are
                // skipped regardless of case.
                foreach (var option in availableFiles.Concat(new[] { channel?.ResolvedPath })
                    .Where(ModelImportFileCandidate))
                    if (!options.Contains(option, StringComparer.OrdinalIgnoreCase))
                        options.Add(option);
                var labels = new List<string>
                {
                    current == null && !string.IsNullOrEmpty(channel?.ResolvedPath)
                        ? "Automatic · " + ModelImportPathLabel(channel.ResolvedPath) : "Automatic",
                    "No texture"
                };
                // Only entries past the two fixed slots are paths, so only those go through the
                // path label.
                labels.AddRange(options.Skip(2).Select(ModelImportPathLabel));
                // Chooses the shown item: null selects 0, "" selects 1, and otherwise the
                // case-insensitive match. For example, current "D:\a.png" with options [null, "",
                // "D:\a.png"] selects 2.
                SetVehicleChoices(_modelImportMapChoices[i], labels,
                    current == null ? 0 : current.Length == 0 ? 1 : options.FindIndex(
                        candidate => string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase)));
                string status = string.IsNullOrEmpty(channel?.Status) ? "" : channel.Status + " · ";
                // The status message follows a precedence: textures disabled globally, then
                // disabled for this material, then automatic (the resolved path, or the channel
                // status or a hint when nothing resolved), then the explicit selection.
                _modelImportMapStatus[i].text = !_modelImportOptions.ImportTextures ? "Textures are turned off in Advanced options."
                    : current == "" ? "Disabled for this material."
                    : current == null
                        ? (string.IsNullOrEmpty(channel?.ResolvedPath)
                            ? channel?.Status ?? "No map found. Use Automatic, choose a candidate, or browse for a file."
                            : status + ModelImportPathLabel(channel.ResolvedPath))
                        : status + "Selected: " + ModelImportPathLabel(current);
            }
            _modelImportReviewWarnings.text = _modelImportInspection == null ? "" :
                string.Join("\n", _modelImportInspection.Warnings ?? Array.Empty<string>());
            LayoutModelImporter();
            // Called with the current busy value so the controls shown above pick up the busy
            // state again.
            SetModelImportBusy(_modelImportBusy);
        }
        /// <summary>
        /// Stacks the importer panels top to bottom and sizes the scroll content. With models
        /// listed, the name panel sits at 76 and materials at 152. A material height of 522 with no
        /// warnings puts Advanced at 686.
        /// </summary>
        private void LayoutModelImporter()
        {
            bool multiple = _modelImportModels.Length > 0;
            _modelImportModelPanel.gameObject.SetActive(multiple);
            float y = multiple ? 76f : 0f;
            SetPanelRect(_modelImportNamePanel, 0f, y, 752f, 66f);
            y += 76f;
            bool materialOptions = CurrentModelImportMaterial() != null;
            // The warnings block is measured at 752 wide and padded by 12, with at least 22. With
            // no warnings it takes no space.
            float mapsHeight = string.IsNullOrEmpty(_modelImportReviewWarnings.text) ? 0f
                : Mathf.Max(22f, _modelImportReviewWarnings.GetPreferredValues(_modelImportReviewWarnings.text, 752f, 0f).y + 12f);
            float mapsY = materialOptions ? 522f : 76f;
            float materialHeight = mapsY + mapsHeight;
            SetPanelRect(_modelImportMaterialPanel, 0f, y, 752f, materialHeight);
            SetPanelRect(_modelImportReviewWarnings.rectTransform, 0f, mapsY, 752f, mapsHeight);
            y += materialHeight + 12f;
            SetPanelRect((RectTransform)_modelImportAdvanced.transform, 0f, y, 752f, 32f);
            _modelImportAdvanced.GetComponentInChildren<TextMeshProUGUI>().text =
                _modelImportAdvancedOpen ? "Advanced options  ▾" : "Advanced options  ▸";
            y += WorkspaceHeaderHeight;
            _modelImportAdvancedPanel.gameObject.SetActive(_modelImportAdvancedOpen);
            SetPanelRect(_modelImportAdvancedPanel, 0f, y, 752f, 246f);
            if (_modelImportAdvancedOpen) y += 246f;
            // The content is at least 458 tall, the viewport height used here. The scroll position
            // is clamped so it never passes the bottom, for example at most 242 when y is 692.
            _modelImportContent.sizeDelta = new Vector2(752f, Mathf.Max(458f, y + 8f));
            _modelImportContent.anchoredPosition = new Vector2(0f,
                Mathf.Clamp(_modelImportContent.anchoredPosition.y, 0f,
                    Mathf.Max(0f, y + 8f - 458f)));
        }
        /// <summary>
        /// The primary button has three roles. After a successful import it places the result in
        /// the scene. When the review is stale it runs the review instead. Otherwise it starts the
        /// import.
        /// </summary>
        private async void ImportModelOrPlace()
        {
            if (_modelImportBusy) return;
            if (_modelImportResult != null)
            {
                // Placement needs the same project the import ran in, a ready world, and the
                // editor accepting imported models; otherwise the user is told the model stays in
                // the library.
                if (_project != _modelImportProject || !_replayWorldReady ||
                    !SPTVFXWorldEditorController.CanAddImportedModel)
                {
                    SetModelImportPlacementMessage("Model saved in your library. Open a scene and use NEW OBJECT → IMPORTED to place it.");
                    return;
                }
                try
                {
                    var template = SPTVFXWorldEditorController.RefreshImportedModelLibrary(_modelImportResult.Id);
                    if (template == null)
                        throw new InvalidOperationException("The imported model is no longer in the library.");
                    // Edit mode is switched on before creating the object. A false result from
                    // CreateTemplateAt is turned into an exception carrying the editor's status
                    // text.
                    SPTVFXWorldEditorController.SetEditMode(true);
                    if (!SPTVFXWorldEditorController.CreateTemplateAt(template, _modelImportContextPosition))
                        throw new InvalidOperationException(SPTVFXWorldEditorController.Status);
                    CloseModelImporter();
                    ShowEditorNotification("Added " + template.Name + ". Use the level editor controls to move, rotate and scale it.", false);
                }
                catch (Exception exception)
                {
                    SetModelImportPlacementMessage("Could not add model: " + exception.Message);
                }
                return;
            }
            if (!_modelImportReviewCurrent)
            {
                ReviewModelImport();
                return;
            }
            // Stops when RefreshModelImportName returns false, before options are updated or the
            // import starts.
            if (!RefreshModelImportName()) return;
            _modelImportOptions.Name = _modelImportName.text;
            _modelImportOptions.TextureDirectory = _modelImportTextures.text;
            // The new source becomes the current operation; progress, result and error handling
            // compare against it to tell whether this import still owns the window.
            var operation = new CancellationTokenSource();
            _modelImportCancellation = operation;
            SetModelImportBusy(true); _modelImportStatus.text = "Importing model…";
            try
            {
                var result = await ModelImportService.ImportAsync(_modelImportOptions,
                    SPTVFXWorldEditorController.UserModelsDirectory, ModelImporterDirectory,
                    ModelImportProgressFor(operation), operation.Token);
                // The library is refreshed even when the window has moved on, so a finished model
                // remains listed for later placement.
                SPTVFXWorldEditorController.RefreshImportedModelLibrary(result.Id);
                if (ModelImportOperationCurrent(operation))
                    ShowModelImportResult(result);
            }
            catch (OperationCanceledException)
            {
                // A canceled import only reports when the window is still open. This check does
                // not require the operation to be current.
                if (ModelImporterOpen)
                    _modelImportStatus.text = "Import canceled.";
            }
            catch (Exception exception)
            {
                if (ModelImportOperationCurrent(operation))
                    SetModelImportError("Could not import: " + exception.Message);
            }
            finally { FinishModelImportOperation(operation); }
        }
        /// <summary>
        /// Rebuilds the report from the stored result and then prepends the message, so repeated
        /// calls replace the earlier message instead of stacking.
        /// </summary>
        private void SetModelImportPlacementMessage(string message)
        {
            ShowModelImportResult(_modelImportResult);
            _modelImportReport.text = message + "\n\n" + _modelImportReport.text;
            ResizeModelImportReport();
        }
        /// <summary>
        /// ForceMeshUpdate runs before measuring so the height reflects the new text. The report is
        /// at least WorkspaceTimelineHeight + 82 tall and scrolls back to the top.
        /// </summary>
        private void ResizeModelImportReport()
        {
            _modelImportReport.ForceMeshUpdate(true, true);
            float reportHeight = Mathf.Max(WorkspaceTimelineHeight + 82f,
                _modelImportReport.GetPreferredValues(_modelImportReport.text, 752f, float.PositiveInfinity).y + 12f);
            SetPanelRect(_modelImportReport.rectTransform, 0f, 0f, 752f, reportHeight);
            _modelImportReportContent.sizeDelta = new Vector2(752f, reportHeight);
            _modelImportReportContent.anchoredPosition = Vector2.zero;
        }
        /// <summary>
        /// Switches the window from the form to the report view, relabels the buttons to "Add to
        /// scene" and "Done", and stores the result so the next primary click places it.
        /// </summary>
        private void ShowModelImportResult(ModelImportResult result)
        {
            // If the name field still held the suggested name, the suggestion moves to the result
            // name, so the field still counts as not edited by the user.
            bool suggestedName = _modelImportName.text == _modelImportSuggestedName;
            _modelImportName.SetTextWithoutNotify(result.Name); _modelImportOptions.Name = result.Name;
            if (suggestedName) _modelImportSuggestedName = result.Name;
            _modelImportResult = result;
            _modelImportProgressFill.sizeDelta = new Vector2(776f, 3f);
            string summary = result.Name + " · " + result.Triangles.ToString("N0") + " triangles · " + result.Parts.ToString() + " surfaces";
            if (result.Animations > 0) summary += " · " + result.Animations.ToString() + (result.Animations == 1 ? " animation clip" : " animation clips");
            var skinDetails = new List<string>();
            if (result.SkinnedParts > 0) skinDetails.Add(result.SkinnedParts.ToString() + (result.SkinnedParts == 1 ? " skinned surface" : " skinned surfaces"));
            if (result.MorphTargets > 0) skinDetails.Add(result.MorphTargets.ToString() + (result.MorphTargets == 1 ? " morph target" : " morph targets"));
            string outcome = string.Join("\n", result.Warnings ?? Array.Empty<string>());
            _modelImportStatus.text = summary;
            // Any result warning colors the status with the accent and replaces the success line
            // in the report.
            _modelImportStatus.color = outcome.Length == 0 ? TextColor : Accent;
            _modelImportReport.text = summary + (skinDetails.Count > 0 ? "\n" + string.Join(" · ", skinDetails) : "") + "\n\n" +
                (outcome.Length == 0 ? "Materials and geometry imported successfully." : outcome) +
                (result.Animations > 0 ? "\n\nSelect the placed model and open Animation to choose a clip and adjust playback." : "") +
                "\n\nAdd to scene places this model at your right-click location. Done keeps it in NEW OBJECT → IMPORTED for later.";
            _modelImportBody.gameObject.SetActive(false);
            _modelImportReportPanel.gameObject.SetActive(true);
            ResizeModelImportReport(); _modelImportPrimaryLabel.text = "Add to scene"; _modelImportCancelLabel.text = "Done";
        }
        private bool MotionImporterOpen
        {
            get { return _motionImportWindow != null && _motionImportWindow.gameObject.activeInHierarchy; }
        }
        /// <summary>
        /// Opens only while the animator is open, not on the imported animator and not busy. When
        /// the confirm helper returns true, opening is left to it through the callback; otherwise
        /// it opens at once.
        /// </summary>
        private void OpenMotionImporter()
        {
            if (!_animatorOpen || ImportedAnimatorOpen || _animatorBusy) return;
            if (ConfirmDiscardAnimatorChanges(OpenMotionImporterConfirmed)) return;
            OpenMotionImporterConfirmed();
        }
        private void OpenMotionImporterConfirmed()
        {
            // Any existing window and its read are torn down first, and playback, pose editing and
            // curve drags are ended before the modal is built.
            CloseMotionImporter();
            _animatorPlaying = false;
            EndPoseManipulation();
            EndAnimatorCurveDrag();
            _motionImportWindow = BuildEditorModal("Animation importer", new Vector2(720f, 480f),
                "Import character animation", CloseMotionImporter, out var body, true);
            Text("Formats", body, "FBX / GLB · humanoid animation, with or without a mesh", 13, FontStyle.Normal, Muted, 22f, 50f, 676f, AnimatorRowHeight);
            _motionImportPath = TextInput(body, "Choose a downloaded animation…", 22f, 86f, 466f, 34f);
            _motionImportPath.characterLimit = 4096;
            // Editing the path discards any loaded source, so Import stays disabled until the file
            // is read again.
            _motionImportPath.onValueChanged.AddListener(_ => { _motionImportSource = null; RefreshMotionImport(); });
            _motionImportBrowse = Button(body, "Browse…", 500f, 86f, 94f, 34f, () => ReadMotionImport(true));
            _motionImportRead = Button(body, "Read file", 604f, 86f, 94f, 34f, () => ReadMotionImport(false));
            Text("Clip label", body, "Animation clip", 12, FontStyle.Bold, TextColor, 22f, 138f, 676f, 22f);
            _motionImportClips = VehicleDropdown(body, "Source animation", 22f, 164f, 676f, _ => RefreshMotionImport());
            Text("FPS label", body, "Sample rate", 12, FontStyle.Bold, TextColor, 22f, 216f, 310f, 22f);
            Text("Root label", body, "Movement", 12, FontStyle.Bold, TextColor, 358f, 216f, WorkspaceTimelineHeight, 22f);
            _motionImportFps = VehicleDropdown(body, "Animation FPS", 22f, 242f, 310f, _ => RefreshMotionImport());
            // The order of these options must match the array in MotionImportFps.
            _motionImportFps.AddOptions(new List<string> { "30 fps", "60 fps", "24 fps" });
            _motionImportRoot = VehicleDropdown(body, "Root motion", 358f, 242f, WorkspaceTimelineHeight, _ => { });
            _motionImportRoot.AddOptions(new List<string> { "Keep travel motion", "Play in place" });
            _motionImportStatus = Text("Animation import status", body, "Select a file. Matching uses connected body and limb chains; uncertain mappings can be reviewed before import.",
                13, FontStyle.Normal, Muted, 22f, 298f, 676f, 100f);
            _motionImportStatus.enableWordWrapping = true; _motionImportStatus.richText = false;
            _motionImportStatus.overflowMode = TextOverflowModes.Ellipsis;
            Button(body, "Cancel", 22f, 424f, 144f, 34f, CloseMotionImporter);
            _motionImportApply = Button(body, "Import & preview", 478f, 424f, AnimatorChannelWidth, 34f, ApplyMotionImport, true);
            RefreshMotionImport();
        }
        /// <summary>
        /// Canceling and clearing the field makes a running ReadMotionImport treat its operation as
        /// stale; it disposes its own source without refreshing the destroyed window.
        /// </summary>
        private void CloseMotionImporter()
        {
            _motionImportCancellation?.Cancel(); _motionImportCancellation = null;
            _motionImportSource = null;
            if (_motionImportWindow != null) { _motionImportWindow.gameObject.SetActive(false); Destroy(_motionImportWindow.gameObject); _motionImportWindow = null; }
        }
        private int MotionImportFps
        {
            // Dropdown index 0, 1 or 2 maps to 30, 60 or 24 fps; out-of-range values are clamped
            // to those ends.
            get { return new[] { 30, 60, 24 }[Mathf.Clamp(_motionImportFps.value, 0, 2)]; }
        }
        /// <summary>
        /// Path and buttons are enabled only when no read is running, and clip choice and Import
        /// also need a loaded source. With a source, the status shows clip length, joint count,
        /// mapped joints and whether review is needed.
        /// </summary>
        private void RefreshMotionImport()
        {
            if (_motionImportApply == null || !MotionImporterOpen) return;
            bool idle = _motionImportCancellation == null;
            bool loaded = _motionImportSource != null;
            _motionImportRead.interactable = _motionImportBrowse.interactable = _motionImportPath.interactable = idle;
            _motionImportClips.interactable = idle && loaded;
            _motionImportApply.interactable = idle && loaded;
            if (!loaded) return;
            var data = _motionImportSource.Data;
            var clip = data.Clips[Mathf.Clamp(_motionImportClips.value, 0, data.Clips.Count - 1)];
            var detection = HumanoidRetargeter.DetectSource(data);
            _motionImportStatus.text = clip.Duration.ToString("0.##") + " seconds · " +
                data.Nodes.Count.ToString() + " joints · " + detection.Map.Count.ToString() +
                " mapped\n" + (detection.Ready
                    ? "Ready to retarget to the selected character."
                    : "Import will open the bone mapping for review.") + "\n" + string.Join(" ", _motionImportSource.Warnings);
        }
        /// <summary>
        /// Reads an animation, either from the picker or from the typed path. Only one read runs at
        /// a time, and the loaded source is cleared first so Import is disabled meanwhile.
        /// </summary>
        private async void ReadMotionImport(bool browse)
        {
            if (!MotionImporterOpen || _motionImportCancellation != null) return;
            var operation = new CancellationTokenSource();
            _motionImportCancellation = operation;
            _motionImportSource = null;
            RefreshMotionImport();
            try
            {
                string path = browse ? await PickImportPath("model", operation.Token) : _motionImportPath.text;
                // After each await the window may have closed or the read been canceled, so the
                // result is dropped in those cases.
                if (operation.IsCancellationRequested || !MotionImporterOpen) return;
                if (string.IsNullOrWhiteSpace(path)) return;
                // Set without notify, because the change listener would clear the source and
                // refresh mid-read.
                _motionImportPath.SetTextWithoutNotify(path);
                _motionImportStatus.text = "Reading animation…";
                // Textures are switched off because only animation data is used. No progress sink
                // is passed.
                var result = await ModelImportService.ImportMotionAsync(new ModelImportOptions
                    { SourcePath = path, ImportTextures = false }, ModelImporterDirectory, null, operation.Token);
                if (operation.IsCancellationRequested || !MotionImporterOpen) return;
                HumanoidRetargeter.DetectSource(result.Data);
                _motionImportSource = result;
                _motionImportClips.ClearOptions();
                _motionImportClips.AddOptions(result.Data.Clips.Select(c => c.Name).ToList());
                // Picks the first clip without triggering the dropdown callback; the refresh in
                // finally updates the status for it.
                _motionImportClips.SetValueWithoutNotify(0);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (!operation.IsCancellationRequested && MotionImporterOpen)
                    _motionImportStatus.text = "Could not import: " + exception.Message;
            }
            finally
            {
                // Only the operation still stored in the field clears it and refreshes. One
                // replaced by CloseMotionImporter just disposes its source.
                if (_motionImportCancellation == operation)
                {
                    _motionImportCancellation = null;
                    RefreshMotionImport();
                }
                operation.Dispose();
            }
        }
    }
}
