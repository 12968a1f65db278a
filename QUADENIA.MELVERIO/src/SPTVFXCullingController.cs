/*
 * Overrides native culling while freecam is active with the culling-disable setting on, and no
 * replay world or dedicated replay session is running. Update restores native state whenever the
 * override condition fails. Otherwise it runs a discovery pass on activation, and again after a
 * scene load or a timed retry. The discovery pass records terrain draw flags, then force-enables
 * and locks culling objects and enables terrain culling groups. LateUpdate re-asserts terrain
 * visibility each frame. The three lists record exactly what was changed, so restoring undoes only
 * those objects and then clears them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using EFT;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
/// <summary>
/// SPTVFX-owned culling override.
///
/// While freecam is active with culling disabled, this controller force-enables
/// and locks all native culling objects and keeps every active terrain drawing
/// its heightmap and trees. When the override ends, the native culling state
/// and the recorded terrain draw flags are restored.
/// </summary>
public sealed class SPTVFXCullingController : MonoBehaviour
{
	/// <summary>
	/// Static, so other code can set it to make LateUpdate skip forcing terrain visible for a
	/// render pass.
	/// </summary>
	public static bool SuppressTerrainForRenderPass = false;
	private readonly List<DisablerCullingObject> _lockedObjects = new();
	private readonly List<DisablerTerrainCullingObject> _terrainObjects = new();
	private readonly List<TerrainState> _terrains = new();

	private bool _active;
	private float _nextRefresh;
	private bool _loggedTerrainCounts;
	/// <summary>
	/// While false, Update reruns discovery once Time.unscaledTime reaches _nextRefresh.
	/// </summary>
	private bool _discoveryComplete;

	private void OnEnable()
	{
		SceneManager.sceneLoaded += SceneLoaded;
	}

	private void SceneLoaded(Scene scene, LoadSceneMode mode)
	{
		// Zeroing the refresh time makes the next overriding Update rescan, so objects from the
		// newly loaded scene are picked up.
		_discoveryComplete = false;
		_nextRefresh = 0f;
	}

	/// <summary>
	/// All four conditions must hold; a failed check short-circuits the rest.
	/// </summary>
	private static bool ShouldOverride() => !SPTVFXDemoController.IsReplayWorldActive && !SPTVFXDemoController.IsDedicatedReplaySession &&
		MELVERIOPlugin.FreecamControllerInstance != null &&
		MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive &&
		MELVERIOPlugin.CameraDisableCulling.Value;

	[UsedImplicitly]
	private void Update()
	{
		if (!ShouldOverride())
		{
			// Runs every frame the override is off. The early return inside RestoreNativeCulling
			// keeps this cheap when nothing is held.
			RestoreNativeCulling();
			return;
		}

		if (!_active || (!_discoveryComplete && Time.unscaledTime >= _nextRefresh))
			EnableFullRender();
	}

	[UsedImplicitly]
	private void LateUpdate()
	{
		// LateUpdate runs after every Update of the frame, so flags changed by other scripts'
		// Update calls are reset before rendering.
		if (!_active || !ShouldOverride()) return;
		ForceTerrainVisible();
	}

	private void ForceTerrainVisible()
	{
		if (SuppressTerrainForRenderPass) return;
		// Keep the native terrain wrapper enabled during freecam even if it
		// becomes locked to the player after camera detach.
		for (int i = 0; i < _terrainObjects.Count; i++)
		{
			DisablerTerrainCullingObject disabler = _terrainObjects[i];
			if (disabler == null) continue;
			// Failures are swallowed per object, so one broken wrapper does not stop the rest.
			try { disabler.SetComponentsEnabled(true); }
			catch { }
		}

		// Direct fallback: keep heightmap and trees drawn on every tracked terrain.
		foreach (TerrainState state in _terrains)
		{
			Terrain terrain = state.Terrain;
			if (terrain == null) continue;
			// Assigns only when the flag is off, avoiding redundant writes.
			if (!terrain.drawHeightmap) terrain.drawHeightmap = true;
			if (!terrain.drawTreesAndFoliage) terrain.drawTreesAndFoliage = true;
		}
	}

	private void EnableFullRender()
	{
		// Record terrain draw state before the global object scan so it can be
		// restored when the override ends.
		foreach (Terrain terrain in Terrain.activeTerrains)
		{
			// Only the first sighting of a terrain is recorded, so later rescans never overwrite
			// the pre-override flags with the forced true values.
			if (terrain == null || _terrains.Exists(state => state.Terrain == terrain)) continue;
			_terrains.Add(new TerrainState
			{
				Terrain = terrain,
				Heightmap = terrain.drawHeightmap,
				Foliage = terrain.drawTreesAndFoliage
			});
		}

		foreach (DisablerCullingObject disabler in FindObjectsOfType<DisablerCullingObject>())
		{
			// Contains stops rescans from locking an object twice. An object is added only after
			// both calls succeed, so a failed one is not unlocked later.
			if (disabler == null || _lockedObjects.Contains(disabler)) continue;
			try
			{
				disabler.ForceEnable(true);
				disabler.LockState(true);
				_lockedObjects.Add(disabler);
			}
			catch (Exception ex)
			{
				MELVERIOPlugin.Logger.LogWarning($"SPTVFX could not lock culling volume {disabler.name}: {ex.Message}");
			}
		}

		foreach (DisablerTerrainCullingObject terrainObject in FindObjectsOfType<DisablerTerrainCullingObject>())
		{
			if (terrainObject == null || _terrainObjects.Contains(terrainObject)) continue;
			try
			{
				terrainObject.SetComponentsEnabled(true);
				_terrainObjects.Add(terrainObject);
			}
			catch (Exception ex)
			{
				MELVERIOPlugin.Logger.LogWarning($"SPTVFX could not enable terrain culling group {terrainObject.name}: {ex.Message}");
			}
		}

		_active = true;
		// A replay world that is active but not yet ready schedules another scan in 2 seconds;
		// otherwise discovery is marked complete.
		if (SPTVFXDemoController.IsReplayWorldActive && !SPTVFXDemoController.IsReplayWorldReady)
			_nextRefresh = Time.unscaledTime + 2f;
		else _discoveryComplete = true;

		// Logs once per activation, because RestoreNativeCulling clears this flag.
		if (!_loggedTerrainCounts)
		{
			_loggedTerrainCounts = true;
			int activeTerrainCount = Terrain.activeTerrains?.Length ?? 0;
			MELVERIOPlugin.Logger.LogInfo(
				$"SPTVFX culling override active | lockedCullingVolumes={_lockedObjects.Count}" +
				$" | terrainDisablers={_terrainObjects.Count}" +
				$" | activeTerrains={activeTerrainCount}" +
				$" | discoveryComplete={_discoveryComplete}");
		}
	}

	private void RestoreNativeCulling()
	{
		// Nothing has been changed since the last restore, so there is nothing to undo.
		if (!_active && _lockedObjects.Count == 0 && _terrainObjects.Count == 0) return;

		foreach (DisablerCullingObject disabler in _lockedObjects)
		{
			if (disabler == null) continue;
			try
			{
				disabler.LockState(false);
				// Unlocking, then forcing an update, lets the culling object re-evaluate its state
				// from its own logic.
				disabler.ForceUpdate();
			}
			catch { }
		}

		foreach (DisablerTerrainCullingObject terrainObject in _terrainObjects)
		{
			if (terrainObject == null) continue;
			try { terrainObject.UpdateComponentsStatusOnUpdate(); }
			catch { }
		}

		_lockedObjects.Clear();
		_terrainObjects.Clear();

		foreach (TerrainState state in _terrains)
		{
			// Terrains destroyed since they were recorded are skipped; the rest get their recorded
			// flags back.
			if (state.Terrain == null) continue;
			state.Terrain.drawHeightmap = state.Heightmap;
			state.Terrain.drawTreesAndFoliage = state.Foliage;
		}
		_terrains.Clear();

		_active = false;
		_loggedTerrainCounts = false;
		_discoveryComplete = false;
	}

	[UsedImplicitly]
	private void OnDisable()
	{
		SceneManager.sceneLoaded -= SceneLoaded;
		RestoreNativeCulling();
	}

	private struct TerrainState
	{
		internal Terrain Terrain;
		internal bool Heightmap;
		internal bool Foliage;
	}
}
}
