/*
 * Runs the prefab library window and the recording frame storage used by demo capture.
 * BuildPrefabManager creates a hidden window with one tab per category, a search box and a pool of
 * six row buttons. ReadPrefabLibrary loads JSON files from PrefabDirectory, and
 * RefreshPrefabManager filters them into _prefabFiltered and fills the rows from the _prefabPage
 * offset. Saving captures the current selection into a DemoPrefab, and placing inserts a copy into
 * the project at the camera's aim point. The recording helpers create disk-backed frame lists,
 * retain, release and seal them, and react when a disk writer fails. They also build the lookups,
 * cloned equipment and weapon states that replay needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using TMPro;
namespace QUADENIA.MELVERIO;

public sealed partial class SPTVFXDemoController : MonoBehaviour
{
	/// <summary>
	/// Must run before ReadPrefabLibrary or RefreshPrefabManager, which read _prefabSearch,
	/// _prefabScroll, _prefabStatus and the row and tab lists created here. Tab i is coloured by
	/// comparing PrefabData.Categories[i], so tabs must be added in category order.
	/// </summary>
	private void BuildPrefabManager()
	{
		_prefabWindow = Top("Prefab Manager", _canvasObject.transform, 0, 0, 620, 604); Image(_prefabWindow, EditorPanel, true);
		BuildWorkspaceInspectorHeader(_prefabWindow, "PREFAB MANAGER", () => CloseWorkspacePanel(_prefabWindow));
		// The category is copied into a loop-local so each tab's lambda captures its own value.
		// Tabs step 198 px apart, so the third tab sits at x = 18 + 2 * 198 = 414.
		for (int i = 0; i < PrefabData.Categories.Length; i++) { string category = PrefabData.Categories[i];
			_prefabTabs.Add(Button(_prefabWindow, category, 18 + i * 198, 54, 188, BoneCamRowHeight, () => { _prefabCategory = category; _prefabPage = 0; RefreshPrefabManager(); })); }
		_prefabSearch = TextInput(_prefabWindow, "Search prefabs", 18, 96, 584, BoneCamRowHeight); _prefabSearch.onValueChanged.AddListener(_ => { _prefabPage = 0; RefreshPrefabManager(); });
		// The six rows are a fixed pool. A click maps slot to _prefabFiltered[_prefabPage + slot],
		// so with an offset of 4, slot 2 selects item 6. Clicks on slots past the end of the list
		// do nothing.
		for (int i = 0; i < 6; i++) { int slot = i; var row = Button(_prefabWindow, "", 18, 140 + i * 38, 584, 34, () => { int real = _prefabPage + slot;
				if (real < _prefabFiltered.Count) { _prefabSelected = _prefabFiltered[real].Id; RefreshPrefabManager(); } }); row.GetComponentInChildren<TextMeshProUGUI>().alignment=TextAlignmentOptions.MidlineLeft; row.GetComponentInChildren<TextMeshProUGUI>().margin=new Vector4(12,0,12,0); _prefabRows.Add(row); }
		RectTransform prefabStage = Top("Prefab collection", _prefabWindow, WorkspaceInspectorInset, 140, 584, 228);
		// The rows are reparented into the collection stage at 38 px steps, so the scroll control
		// created next covers the same area.
		for (int i = 0; i < _prefabRows.Count; i++) { RectTransform item = (RectTransform)_prefabRows[i].transform; item.SetParent(prefabStage, false); SetPanelRect(item, 0, i * 38, 568, 34); }
		// The scroll callback passes an item offset rather than a page number. It is stored
		// directly in _prefabPage, which RefreshPrefabManager clamps.
		_prefabScroll = SPTVFXCatalogScroll.Create(prefabStage, 6, offset => { _prefabPage = offset; RefreshPrefabManager(); });
		_prefabStatus = Text("Page", _prefabWindow, "", 11, FontStyle.Normal, Muted, AnimatorRulerTop, 376, 360, 28); _prefabStatus.alignment = TextAlignmentOptions.Midline;
		_prefabDetail = Text("Prefab details", _prefabWindow, "", 11, FontStyle.Normal, Muted, 18, 416, 584, 40);
		Button(_prefabWindow, "Refresh", 18, 466, 142, 32, ReadPrefabLibrary); Button(_prefabWindow, "Place in front of camera", 170, 466, 274, 32, PlaceSelectedPrefab);
		// Delete looks the selection up in the filtered list only. A selected prefab hidden by the
		// current tab or search therefore arrives as null and produces the "Select a prefab"
		// notice.
		Button(_prefabWindow, "Delete prefab", 454, 466, 148, 32, () => DeleteLibraryPrefab(_prefabFiltered.FirstOrDefault(p => p.Id == _prefabSelected)), true, false);
		Text("Save label", _prefabWindow, "SAVE SELECTION + ATTACHMENTS", 10, FontStyle.Bold, Accent, WorkspaceInspectorInset, 516, 584, 18);
		_prefabName = TextInput(_prefabWindow, "New prefab name", 18, 542, 390, 32); _prefabName.characterLimit = 120;
		Button(_prefabWindow, "Save prefab", 418, 542, 184, 32, SaveSelectedPrefab);
		Text("Save help", _prefabWindow, "Saves to the selected category. Vehicle takes are excluded.", 10, FontStyle.Normal, Muted, 18, 580, 584, 16);
		_prefabWindow.gameObject.SetActive(false);
	}

	/// <summary>
	/// Playback is stopped and the library is reloaded from disk on every open, so files changed
	/// outside the editor appear.
	/// </summary>
	private void OpenPrefabManager() { _playing=false; ReadPrefabLibrary(); _prefabWindow.gameObject.SetActive(true); FocusWorkspacePanel(_prefabWindow); LayoutWorkspacePanel(_prefabWindow); }

	/// <summary>
	/// Rebuilds _prefabLibrary from disk. Unreadable files are counted and logged rather than
	/// aborting the load, and one warning reports the count.
	/// </summary>
	private void ReadPrefabLibrary()
	{
		_prefabLibrary.Clear();
		int skipped = 0;
		try
		{
			Directory.CreateDirectory(PrefabDirectory);
			// The marker file makes the bundled default a one-time import. Once the marker exists,
			// a deleted default is not restored, and an existing file with the sample's Id is
			// never overwritten.
			string marker = Path.Combine(PrefabDirectory, ".defaults-imported");
			if (!File.Exists(marker))
			{
				// If the embedded resource is absent, the stream is null and nothing is imported,
				// but the marker is still written afterwards.
				using (Stream manifest = typeof(PrefabData).Assembly.GetManifestResourceStream("SPTVFX.Prefabs.satari-ferrari.json"))
				if (manifest != null) using (StreamReader reader = new StreamReader(manifest))
					{
						DemoPrefab sample = JsonConvert.DeserializeObject<DemoPrefab>(reader.ReadToEnd());
						if (!File.Exists(Path.Combine(PrefabDirectory, sample.Id + ".json"))) PrefabData.Save(PrefabDirectory, sample, false);
					}
				File.WriteAllText(marker, "Default prefabs imported. Deleted defaults stay deleted.");
			}
			// At most 512 JSON files are read. Directory enumeration order is not sorted, so which
			// files fall outside the cap is not chosen by name.
			foreach (string file in Directory.EnumerateFiles(PrefabDirectory, "*.json").Take(512))
			{
				try { _prefabLibrary.Add(PrefabData.Read(file)); }
				catch (Exception exception) { skipped++; DemoLog("Prefab skipped: " + Path.GetFileName(file) + " | " + exception.Message); }
			}
			// Sorting after the load gives case-insensitive alphabetical rows regardless of file
			// order.
			_prefabLibrary = _prefabLibrary.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
			RefreshPrefabManager();
			// The outer catch covers directory creation and marker writing. Because the list was
			// cleared first, a failure there can leave the library empty or partial.
			if (skipped > 0) ShowEditorNotification(skipped + " invalid prefab files skipped; see log.", warning: true);
		}
		catch (Exception exception) { ShowEditorNotification("Cannot read prefab library: " + exception.Message, warning: true); }
	}

	private void RefreshPrefabManager() {
		// Category must match exactly. The name test is a case-insensitive substring search on the
		// trimmed text, and an empty search matches every name, including null names treated as
		// "".
		_prefabFiltered = _prefabLibrary.Where(p => p.Category==_prefabCategory&&(p.Name??"").IndexOf(_prefabSearch.text.Trim(),StringComparison.OrdinalIgnoreCase)>=0).ToList();
		// The offset is clamped so the last view still fills all six rows. With 10 results the
		// maximum offset is 4, showing items 4 to 9, and with fewer than 6 results it is 0.
		_prefabPage = Mathf.Clamp(_prefabPage, 0, Math.Max(0, _prefabFiltered.Count - 6)); _prefabScroll.SetState(_prefabFiltered.Count, _prefabPage); _prefabStatus.text = _prefabFiltered.Count + " prefabs  /  scroll to browse";
		for (int i = 0; i < _prefabTabs.Count; i++) _prefabTabs[i].targetGraphic.color = PrefabData.Categories[i] == _prefabCategory ? SPTVFXUITheme.Selected : EditorControl;
		// Rows with no matching item are hidden, and the selected prefab's row is highlighted.
		for (int i = 0; i < _prefabRows.Count; i++) { int listIndex = _prefabPage + i; var row = _prefabRows[i]; row.gameObject.SetActive(listIndex < _prefabFiltered.Count);
			if (listIndex < _prefabFiltered.Count) { DemoPrefab p = _prefabFiltered[listIndex]; row.GetComponentInChildren<TextMeshProUGUI>().text = p.Name; row.targetGraphic.color = p.Id==_prefabSelected?SPTVFXUITheme.Selected:EditorControl; } }
		DemoPrefab selected = _prefabFiltered.FirstOrDefault(p => p.Id==_prefabSelected);
		// The second detail line warns when the prefab holds an object with neither an imported
		// model id nor a primitive kind, because that geometry exists only on SourceMap.
		_prefabDetail.text = selected == null ? "Select a prefab to place it. Save a selected object or pose actor below." : selected.Actors.Count + " actors / " + selected.Lights.Count + " lights" + (selected.Vehicle != null ? " / Drive enabled" : "") + "\n" + ((selected.Object != null && string.IsNullOrEmpty(selected.Object.ImportedModelId) && string.IsNullOrEmpty(selected.Object.PrimitiveKind)) ? ("Native geometry requires " + selected.SourceMap) : "Available across projects; imported models use the installed model library.");
	}

	/// <summary>
	/// Saving requires isolated demo playback and no active Drive session.
	/// </summary>
	private void SaveSelectedPrefab()
	{
		if(!_replayWorldReady || _driveSession!=null) { ShowEditorNotification("Exit Drive and enter isolated demo playback before saving a prefab."); return; }
		try { string name=_prefabName.text.Trim(); if(name.Length==0) throw new InvalidOperationException("Enter a prefab name.");
			// By default the prefab gets the project's pose actors and tracks plus the world
			// object captured by the world editor. The anchor is returned through the out
			// parameter.
			var poses=_project.PoseActors; var tracks=_project.Tracks; Vector3 anchor; SPTVFXWorldObjectEdit source=SPTVFXWorldEditorController.CapturePrefabObject(out anchor); string actor=null;
			// In the Actors category, or when no object is captured, the prefab becomes a single
			// pose-actor copy. Its base pose is recaptured from the live visual actor and
			// ungrounded, it has no tracks, and it is anchored at that pose's position.
			if(_prefabCategory=="Actors"||source==null) { actor=SelectedVisualActorId(); DemoPoseActor local=FindPoseActor(actor); if(local==null||!TryGetVisualActor(actor,out var replay)) throw new InvalidOperationException("Select a pose actor first."); source=null;
				DemoPoseActor copy=local.Copy(); copy.BasePose=CaptureActorForPosing(replay, true); copy.BasePose.Grounded=false; poses=new List<DemoPoseActor>{copy}; tracks=new List<DemoTimelineTrack>(); anchor=copy.BasePose.Position; }
			// Only a track with a Drive section that targets the captured object is saved as the
			// object's track.
			DemoTimelineTrack objectTrack=source==null?null:tracks.FirstOrDefault(t=>t.Drive!=null&&t.TargetKey==source.TargetKey);
			DemoPrefab prefab=PrefabData.Capture(name,_prefabCategory,_project.MapId,source,objectTrack,SPTVFXWorldEditorController.PrefabLights(),poses,tracks,_project.Actors,anchor,_playhead,actor);
			// The library is reloaded so the overwrite check sees the files currently on disk. A
			// match keeps the existing Id and LibraryPath, so confirming replaces that file rather
			// than adding a second one.
			ReadPrefabLibrary(); DemoPrefab existing=PrefabData.FindOverwrite(_prefabLibrary,prefab.Name,prefab.Category,_prefabSelected);
			if(existing==null) CommitSavedPrefab(prefab,false);
			else { prefab.Id=existing.Id; prefab.LibraryPath=existing.LibraryPath; ConfirmWorkspaceAction("Overwrite prefab?","\""+existing.Name+"\" already exists in "+existing.Category+".\nReplace it with the selected object and its attachments?","Overwrite",()=>CommitSavedPrefab(prefab,true)); }
		} catch(Exception e) { ShowEditorNotification("Cannot save prefab: "+e.Message,true); }
	}

	/// <summary>
	/// Aims through the screen centre and uses the first non-trigger hit on any layer within 100 m.
	/// If nothing is hit, it uses a point 6 m along the ray.
	/// </summary>
	private void PlaceSelectedPrefab() {
		DemoPrefab prefab = _prefabFiltered.FirstOrDefault(p => p.Id==_prefabSelected); if (prefab == null) return; Camera camera = Camera.main; if (camera == null) return;
		Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f)); Vector3 where = Physics.Raycast(ray, out var hit, 100f, ~0, QueryTriggerInteraction.Ignore) ? hit.point : ray.GetPoint(6f);
		PlaceLibraryPrefab(prefab, where);
	}

	/// <summary>
	/// A drivable prefab placed without a use makes this method ask for one and re-enter itself
	/// with the choice. It returns true once the dialog is shown, even though nothing has been
	/// placed yet.
	/// </summary>
	private bool PlaceLibraryPrefab(DemoPrefab selected, Vector3 position, CarUse? use = null, bool actorSpawn = false) {
		if(!_replayWorldReady||_driveSession!=null||Camera.main==null){ ShowEditorNotification("Exit Drive and enter isolated demo playback before placing a prefab."); return false; }
		// PrefabUnavailable returns a message naming what is missing, or null when placement can
		// proceed. Either limit failure is reported through the catch below.
		try { if(_project.PoseActors.Count + selected.Actors.Count > MaximumTimelineHistoryStates) throw new InvalidOperationException("Project pose actor limit reached."); string missing=SPTVFXWorldEditorController.PrefabUnavailable(selected); if(missing!=null) throw new InvalidOperationException(missing);
				// A prefab counts as drivable if it has a vehicle track or if its object's
				// imported model id matches one of DrivableModels.
				bool drivable = selected.Vehicle != null || (selected.Object!=null && SPTVFXWorldEditorController.DrivableModels().Any(m => m.ImportedModelId==selected.Object.ImportedModelId));
				// The deferred callback places a clone taken now rather than the library entry
				// itself.
				if(drivable && !use.HasValue) { DemoPrefab source=PrefabData.Clone(selected); AskCarUse(selected.Name, choice => PlaceLibraryPrefab(source, position, choice)); return true; }
			_playing=false;
			// addedTrack marks a drivable model that had no saved vehicle track, so a Driveable
			// track is built from the object's target key, model and local transform at the
			// playhead.
			DemoPrefab instantiated=PrefabData.Instantiate(selected,position,_playhead); bool addedTrack=drivable&&instantiated.Vehicle==null;
			if(addedTrack) instantiated.Vehicle=CarSpawnerData.CreateTrack(instantiated.Object.TargetKey,instantiated.Object.ImportedModelId,instantiated.Name,instantiated.Object.LocalPosition,instantiated.Object.LocalRotation,_playhead,CarUse.Driveable);
			// A Route choice converts the vehicle track to a route. Any other choice clears the
			// route and renames the track "Drive / " plus the target name.
			if(drivable&&use==CarUse.Route) CarSpawnerData.UseRoute(instantiated.Vehicle,_playhead); else if(drivable) { instantiated.Vehicle.Route=null; instantiated.Vehicle.Name="Drive / "+instantiated.Vehicle.TargetName; }
			// The callback adds the actors, their tracks and the vehicle to the project, then
			// extends Duration to the latest clip end. For example, a clip ending at 42.5 s raises
			// a 30 s project to 42.5 s. addedTrack is also passed to InsertPrefab.
			SPTVFXWorldEditorController.InsertPrefab(instantiated, () => { _project.PoseActors.AddRange(instantiated.Actors); _project.Tracks.AddRange(instantiated.ActorTracks); if(instantiated.Vehicle!=null)_project.Tracks.Add(instantiated.Vehicle);
				foreach(DemoPoseActor poseActor in instantiated.Actors)foreach(ActorAnimationPlacement placement in poseActor.AnimationClips)_project.Duration=Mathf.Max(_project.Duration,placement.End);}, addedTrack);
			// Pose visuals are marked dirty and reconciled before the timeline is applied and
			// rebuilt, so the new actors have visuals when the timeline drives them.
			_poseVisualsDirty=true; MarkProjectEdited(); ReconcilePoseActorVisuals();
			ApplyTimeline(); RebuildTimeline(); RefreshAll(); if(drivable)SelectDrivableCar(instantiated.Vehicle); if(actorSpawn&&instantiated.Actors.Count==1)SelectPoseActor(instantiated.Actors[0].Id,false); ShowEditorNotification(actorSpawn?"Spawned "+instantiated.Name:"Placed "+instantiated.Name+". Move it with the object gizmo; Undo removes the group.");
			return true;
		} catch(Exception e){ ShowEditorNotification("Cannot place prefab: "+e.Message,true); return false; }
	}

	/// <summary>
	/// After the write, RefreshPrefabBrowsers reloads the library so the saved entry appears and
	/// can be shown as selected.
	/// </summary>
	private void CommitSavedPrefab(DemoPrefab prefab, bool overwrite){
		try { PrefabData.Save(PrefabDirectory,prefab,overwrite); _prefabSelected=prefab.Id; RefreshPrefabBrowsers(); ShowEditorNotification("Saved prefab: "+prefab.Name); }
		catch(Exception e){ ShowEditorNotification("Cannot save prefab: "+e.Message,true); }
	}

	private void DeleteLibraryPrefab(DemoPrefab prefab){
		if(prefab==null){ShowEditorNotification("Select a prefab to delete.");return;}
		// Deletion happens only after confirmation. The selection is cleared if it pointed at the
		// deleted prefab, and the delete message says placed copies stay in projects.
		ConfirmWorkspaceAction("Delete prefab?","Delete \""+prefab.Name+"\" from "+prefab.Category+"?\nObjects already placed in projects will remain.","Delete prefab",()=>{try{PrefabData.Delete(PrefabDirectory,prefab);if(_prefabSelected==prefab.Id)_prefabSelected=null;RefreshPrefabBrowsers();ShowEditorNotification("Deleted prefab: "+prefab.Name);}catch(Exception e){ShowEditorNotification("Cannot delete prefab: "+e.Message,true);}});
	}

	/// <summary>
	/// The world editor palette is rebuilt only while it is showing the PREFABS category.
	/// </summary>
	private void RefreshPrefabBrowsers(){ReadPrefabLibrary();if(_worldEditorObjectCategory=="PREFABS")RebuildWorldObjectPalette();}

	/// <summary>
	/// Reports every outcome through a DemoSaveResult instead of throwing. The elapsed time covers
	/// both the project write and the metadata sidecar, and the byte count comes from
	/// DemoProjectEdits.Save.
	/// </summary>
	private DemoSaveResult SaveProjectEditsWorker(SPTVFXDemoProject snapshot, string path)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		try
		{
			long bytes = DemoProjectEdits.Save(path, snapshot);
			WriteDemoMetadataSidecar(path, snapshot);
			return new DemoSaveResult
			{
				Success = true,
				Path = path,
				Message = "saved project edits: " + snapshot.ProjectName + " | " + FormatFileSize(bytes) + " | " + stopwatch.ElapsedMilliseconds + " ms (recorded raid unchanged)"
			};
		}
		catch (Exception exception)
		{
			return new DemoSaveResult { Success = false, Path = path, Error = exception.Message, ErrorDetails = exception.ToString() };
		}
	}

	/// <summary>
	/// Yields only the frame collections that implement IRecordingFrameStorage, in world, actor,
	/// weapon order. Plain lists and a null project yield nothing, so the Retain, Release and Seal
	/// helpers below skip them.
	/// </summary>
	private static IEnumerable<IRecordingFrameStorage> RecordingStores(SPTVFXDemoProject project)
	{
		IRecordingFrameStorage worldStore = project?.Frames as IRecordingFrameStorage;
		if (worldStore != null) yield return worldStore;
		IRecordingFrameStorage actorStore = project?.PrimaryActorFrames as IRecordingFrameStorage;
		if (actorStore != null) yield return actorStore;
		IRecordingFrameStorage weaponStore = project?.PrimaryWeaponFrames as IRecordingFrameStorage;
		if (weaponStore != null) yield return weaponStore;
	}

	private static void RetainRecordingStorage(SPTVFXDemoProject project)
	{
		foreach (IRecordingFrameStorage store in RecordingStores(project)) store.Retain();
	}

	private static void ReleaseRecordingStorage(SPTVFXDemoProject project)
	{
		foreach (IRecordingFrameStorage store in RecordingStores(project)) store.Release();
	}

	private static void SealRecordingStorage(SPTVFXDemoProject project)
	{
		foreach (IRecordingFrameStorage store in RecordingStores(project)) store.Seal();
	}

	/// <summary>
	/// Buffer recording uses ReplayBufferFrames and normal recording uses RecordingFrameList, both
	/// under the project's .recording-cache folder. Only world frames take the project's
	/// SparseWorldState flag.
	/// </summary>
	private bool InitializeRecordingStorage()
	{
		try
		{
			string cacheDirectory = Path.Combine(ProjectDirectory, ".recording-cache");
			if (_bufferRecording)
			{
				_project.Frames = new ReplayBufferFrames<DemoWorldFrame>(cacheDirectory, _project.SparseWorldState);
				_project.PrimaryActorFrames = new ReplayBufferFrames<DemoPoseFrame>(cacheDirectory, false);
				_project.PrimaryWeaponFrames = new ReplayBufferFrames<DemoPoseFrame>(cacheDirectory, false);
			}
			else
			{
				_project.Frames = new RecordingFrameList<DemoWorldFrame>(cacheDirectory, _project.SparseWorldState);
				_project.PrimaryActorFrames = new RecordingFrameList<DemoPoseFrame>(cacheDirectory, false);
				_project.PrimaryWeaponFrames = new RecordingFrameList<DemoPoseFrame>(cacheDirectory, false);
			}
			return true;
		}
		catch (Exception exception)
		{
			// RecordingStores reads the fields as they are now, so stores assigned before the
			// exception are released. In-memory lists then replace all three fields, and the false
			// return reports the failure.
			ReleaseRecordingStorage(_project);
			_project.Frames = new List<DemoWorldFrame>();
			_project.PrimaryActorFrames = new List<DemoPoseFrame>();
			_project.PrimaryWeaponFrames = new List<DemoPoseFrame>();
			SetStatus("recording could not create disk buffers: " + exception.Message);
			return false;
		}
	}

	private void CheckRecordingStorageFailure()
	{
		if (!_recording) return;
		// Takes the first non-null Failure, checking the world store, then the actor store, then
		// the weapon store.
		Exception failure = (_project?.Frames as IRecordingFrameStorage)?.Failure
			?? (_project?.PrimaryActorFrames as IRecordingFrameStorage)?.Failure
			?? (_project?.PrimaryWeaponFrames as IRecordingFrameStorage)?.Failure;
		if (failure == null) return;
		// In buffer mode, the current GameWorld is remembered as the failed world and the replay
		// buffer is stopped, skipping the recording shutdown below.
		if (_bufferRecording)
		{
			_bufferFailedWorld = Singleton<GameWorld>.Instance;
			StopReplayBuffer();
			DemoError("Replay buffer disk writer failed", failure);
			ShowDemoNotification("Replay buffer stopped: " + failure.Message, warning: true);
			return;
		}
		// A normal recording stops, restores animation culling and seals the stores so the
		// captured frames stay readable. Queued profiles are captured and the demo returns to the
		// Loaded state.
		_recording = false;
		RestoreActorAnimationCulling();
		SealRecordingStorage(_project);
		CaptureQueuedProfiles();
		_demoState = DemoModeState.Loaded;
		_lastValidationError = "recording stopped: disk writer failed; captured frames retained. " + failure.Message;
		DemoError(_lastValidationError, failure);
		ShowDemoNotification(_lastValidationError, warning: true);
		SetStatus(_lastValidationError);
	}

	/// <summary>
	/// The baseline is observed first so that sparse frames inherit earlier door and prop state.
	/// Each frame, modified in place, gets ordinal id lookups built from the accumulated snapshot,
	/// and ToDictionary throws if a snapshot holds duplicate ids.
	/// </summary>
	internal static void PrepareRecordingWorldChunk(IList<DemoWorldFrame> frames, DemoWorldFrame baseline)
	{
		RecordingWorldState state = new RecordingWorldState();
		state.Observe(baseline);
		foreach (DemoWorldFrame frame in frames)
		{
			state.Observe(frame);
			DemoWorldFrame complete = state.Snapshot();
			frame.DoorLookup = complete.Doors.ToDictionary(door => door.Id, StringComparer.Ordinal);
			frame.PropLookup = complete.Props.ToDictionary(prop => prop.Id, StringComparer.Ordinal);
			BuildFrameRuntimeLookups(frame);
		}
	}

	/// <summary>
	/// Returns null when the profile has no equipment. The clone keeps the source item ids, its
	/// grids are emptied, and the logged difference in item counts is the number of storage items
	/// left out.
	/// </summary>
	private static InventoryEquipment CreateReplayVisualEquipment(Profile profile)
	{
		InventoryEquipment sourceEquipment = profile?.Inventory?.Equipment;
		if (sourceEquipment == null) return null;

		InventoryEquipment clonedEquipment = sourceEquipment.CloneItemWithSameId();
		ClearReplayStorageGrids(clonedEquipment);
		int sourceItemCount = sourceEquipment.GetAllItems().Count();
		int cloneItemCount = clonedEquipment.GetAllItems().Count();
		DemoLog("replay visual inventory | actorId=" + profile.Id + " | sourceItems=" + sourceItemCount + " | visualItems=" + cloneItemCount + " | storageItemsOmitted=" + (sourceItemCount - cloneItemCount));
		return clonedEquipment;
	}

	/// <summary>
	/// Recurses through containers. Grids are emptied outright, while other containers are entered
	/// item by item, so slotted items keep their own non-grid contents but lose any grid contents.
	/// </summary>
	private static void ClearReplayStorageGrids(Item item)
	{
		ContainerCollection containerCollection = item as ContainerCollection;
		if (containerCollection == null) return;

		foreach (IContainer container in containerCollection.Containers)
		{
			if (container is Grid grid)
			{
				grid.RemoveAll();
				continue;
			}
			foreach (Item child in container.Items) ClearReplayStorageGrids(child);
		}
	}

	/// <summary>
	/// Maps actor id to weapon key to state. Entries come first from each actor's initial weapon,
	/// then from every world, primary actor and primary weapon frame, and the first state seen for
	/// a key is kept.
	/// </summary>
	private static Dictionary<string, Dictionary<string, DemoActorState>> BuildRecordedWeaponStates(SPTVFXDemoProject project)
	{
		Dictionary<string, Dictionary<string, DemoActorState>> result = new Dictionary<string, Dictionary<string, DemoActorState>>(StringComparer.Ordinal);
		if (project == null) return result;
		if (project.Actors != null)
		{
			foreach (DemoActorDefinition actor in project.Actors)
			{
				if (actor != null) AddRecordedWeaponState(result, new DemoActorState { Id = actor.Id, WeaponItemId = actor.InitialWeaponItemId, WeaponTemplate = actor.InitialWeaponTemplate });
			}
		}
		if (project.Frames != null)
		{
			foreach (DemoWorldFrame frame in project.Frames)
			{
				if (frame?.Actors == null) continue;
				foreach (DemoActorState actor in frame.Actors) AddRecordedWeaponState(result, actor);
			}
		}
		if (project.PrimaryActorFrames != null)
		{
			foreach (DemoPoseFrame frame in project.PrimaryActorFrames) AddRecordedWeaponState(result, frame?.Actor);
		}
		if (project.PrimaryWeaponFrames != null)
		{
			foreach (DemoPoseFrame frame in project.PrimaryWeaponFrames) AddRecordedWeaponState(result, frame?.Actor);
		}
		return result;
	}

	private static void AddRecordedWeaponState(Dictionary<string, Dictionary<string, DemoActorState>> result, DemoActorState state)
	{
		// States without an actor id or weapon template are ignored.
		if (string.IsNullOrEmpty(state?.Id) || string.IsNullOrEmpty(state.WeaponTemplate)) return;
		if (!result.TryGetValue(state.Id, out Dictionary<string, DemoActorState> states)) result[state.Id] = states = new Dictionary<string, DemoActorState>(StringComparer.Ordinal);
		string key = GetWeaponStateKey(state);
		// Only the id, weapon item id and template are copied into a new state. Later duplicates
		// of the same key never replace it.
		if (!states.ContainsKey(key)) states[key] = new DemoActorState { Id = state.Id, WeaponItemId = state.WeaponItemId, WeaponTemplate = state.WeaponTemplate };
	}

	private static async Task ReleaseReplayAssetRetainsAfterDestroy(
		List<IDisposable> retains,
		List<UnityEngine.Object> destroyedObjects = null)
	{
		// The retains are copied and the caller's list is cleared at once, so the list can be
		// reused while the release waits.
		IDisposable[] releasing = retains.ToArray();
		retains.Clear();
		if (releasing.Length == 0) return;
		// Yields at least once, then keeps yielding while any listed object still compares
		// non-null. Unity destroys objects after a delay and its null comparison turns true once
		// they are gone.
		do await Task.Yield();
		while (destroyedObjects != null && destroyedObjects.Any(value => value != null));
		foreach (IDisposable retain in releasing)
		{
			// Each retain is disposed separately, so a failure is logged and the remaining retains
			// are still released.
			try { retain?.Dispose(); }
			catch (Exception exception) { DemoWarn("replay visual bundle release failed: " + exception.Message); }
		}
	}
}
