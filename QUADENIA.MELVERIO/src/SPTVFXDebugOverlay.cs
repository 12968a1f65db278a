/*
 * Shows an on-screen diagnostics panel and provides the same text for logging. Awake builds a
 * hidden screen-space canvas with a dark panel and a TextMeshPro label under this object.
 * LateUpdate shows the canvas only when the overlay setting is on, freecam is not hiding the UI
 * and a main player exists. While visible, it rebuilds the text every frame. BuildSnapshot is
 * static and appends one line per enabled config section; LogSnapshot also calls it, and its
 * look-target section is the only place a raycast runs. CopyPlayerPosition writes the player
 * position to the system clipboard.
 */
using System;
using System.Text;
using BepInEx.Logging;
using Comfort.Common;
using EFT;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
/// <summary>
/// Lightweight on-demand diagnostics for model calibration.
///
/// The overlay exposes transform, camera, raid/AI state, and the collider
/// under the active camera ray. State is refreshed while visible once the
/// main player exists; the disabled overlay performs no physics raycasts.
/// </summary>
public sealed class SPTVFXDebugOverlay : MonoBehaviour
{
	private Canvas _canvas;
	private TextMeshProUGUI _text;

	[UsedImplicitlyAttribute]
	private void Awake()
	{
		GameObject root = new GameObject("SPTVFX Debug Overlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
		// Passing false keeps the canvas's local layout instead of preserving its world position
		// under the new parent.
		root.transform.SetParent(transform, false);
		_canvas = root.GetComponent<Canvas>();
		_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		// A sorting order of 32765 places the overlay above canvases with lower orders.
		_canvas.sortingOrder = short.MaxValue - 2;
		CanvasScaler scaler = root.GetComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		// Sizes below are in 1920×1080 reference pixels and scale with the actual screen.
		scaler.referenceResolution = new Vector2(1920, 1080);

		GameObject panelObject = new GameObject("Panel", typeof(RectTransform), typeof(Image));
		panelObject.transform.SetParent(root.transform, false);
		RectTransform panel = panelObject.GetComponent<RectTransform>();
		panel.anchorMin = new Vector2(0f, 1f);
		panel.anchorMax = new Vector2(0f, 1f);
		panel.pivot = new Vector2(0f, 1f);
		// The top-left anchor and pivot, plus this offset, place the panel 20 units right of and
		// 20 units below the screen corner.
		panel.anchoredPosition = new Vector2(20f, -20f);
		// The panel has a fixed size; because overflow mode is Overflow, longer text spills past
		// it rather than being cut.
		panel.sizeDelta = new Vector2(470f, 190f);
		Image panelImage = panelObject.GetComponent<Image>();
		panelImage.color = new Color(0.01f, 0.012f, 0.014f, 0.82f);
		// With raycast targets off, the overlay never intercepts clicks meant for UI beneath it.
		panelImage.raycastTarget = false;

		GameObject textObject = new GameObject("Diagnostics", typeof(RectTransform), typeof(TextMeshProUGUI));
		textObject.transform.SetParent(panelObject.transform, false);
		RectTransform textRect = textObject.GetComponent<RectTransform>();
		textRect.anchorMin = Vector2.zero;
		textRect.anchorMax = Vector2.one;
		textRect.offsetMin = new Vector2(14f, 10f);
		// Stretches the text over the panel with 14 units of horizontal and 10 units of vertical
		// padding.
		textRect.offsetMax = new Vector2(-14f, -10f);
		_text = textObject.GetComponent<TextMeshProUGUI>();
		Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
		// Builds a TextMeshPro font asset at runtime from Unity's built-in Arial font.
		_text.font = TMP_FontAsset.CreateFontAsset(font);
		_text.fontSize = 13f;
		_text.fontStyle = FontStyles.Bold;
		_text.color = new Color(0.72f, 0.94f, 0.76f, 1f);
		_text.alignment = TextAlignmentOptions.TopLeft;
		_text.enableWordWrapping = true;
		_text.overflowMode = TextOverflowModes.Overflow;
		_text.raycastTarget = false;
		// Starts hidden; LateUpdate decides visibility from the first frame.
		_canvas.enabled = false;
	}

	[UsedImplicitlyAttribute]
	private void LateUpdate()
	{
		// The UI counts as hidden only when a freecam controller exists and reports its UI hidden.
		bool overlayHidden = MELVERIOPlugin.FreecamControllerInstance != null && MELVERIOPlugin.FreecamControllerInstance.IsUiHidden;
		GameWorld world = Singleton<GameWorld>.Instance;
		bool visible = MELVERIOPlugin.DebugOverlayEnabled.Value &&
			!overlayHidden &&
			world?.MainPlayer != null;
		_canvas.enabled = visible;
		if (!visible) return;

		// Rebuilt on every visible frame, including the raycast when the look-target section is
		// enabled.
		_text.text = BuildSnapshot(world);
	}

	/// <summary>
	/// Builds the diagnostics text shown by the overlay.
	/// </summary>
	public static string BuildSnapshot(GameWorld world = null)
	{
		// Falls back to the current world, so callers such as LogSnapshot can pass nothing.
		world ??= Singleton<GameWorld>.Instance;
		if (world?.MainPlayer == null)
			return "SPTVFX DEBUG\nawaiting raid initialization....";

		var sb = new StringBuilder("SPTVFX DEBUG\n");
		Player player = world.MainPlayer;
		if (MELVERIOPlugin.DebugShowWorldPosition.Value)
		{
			Vector3 pos = player.gameObject.transform.position;
			Vector3 rot = player.gameObject.transform.eulerAngles;
			// Only yaw is shown for the player, with two decimals for position.
			sb.AppendLine($"PLAYER  {pos.x:F2}, {pos.y:F2}, {pos.z:F2}  ROT {rot.y:F1}");
		}

		if (MELVERIOPlugin.DebugShowAiCount.Value)
		{
			int spawned = 0;
			int alive = 0;
			// Counts every AI that has existed in the world. Alive also requires a non-null health
			// controller reporting alive. Example: 5 spawned with 2 dead gives "3 alive / 5
			// spawned".
			foreach (Player candidate in world.AllPlayersEverExisted)
			{
				if (candidate == null || !candidate.IsAI) continue;
				spawned++;
				if (candidate.HealthController != null && candidate.HealthController.IsAlive) alive++;
			}
			sb.AppendLine($"AI      {alive} alive / {spawned} spawned");
		}

		if (MELVERIOPlugin.DebugShowRaidInfo.Value)
		{
			// Without a GameDateTime, a dash placeholder keeps the line's layout.
			string raidTime = world.GameDateTime != null ? world.GameDateTime.Calculate().ToString("HH:mm:ss") : "--:--:--";
			// SIM is Unity's time scale; CLOCK is the configured raid time multiplier.
			sb.AppendLine($"RAID    {world.LocationId}  {raidTime}  SIM {Time.timeScale:F2}x  CLOCK {MELVERIOPlugin.EnvironmentRaidTimeMultiplier.Value:F2}x");
		}

		// Camera.main can be null; both camera-based sections are then skipped.
		Camera camera = Camera.main;
		if (MELVERIOPlugin.DebugShowCameraInfo.Value && camera != null)
		{
			Vector3 pos = camera.transform.position;
			Vector3 rot = camera.transform.eulerAngles;
			sb.AppendLine($"CAMERA  {pos.x:F2}, {pos.y:F2}, {pos.z:F2}  ROT {rot.x:F1}/{rot.y:F1}/{rot.z:F1}  FOV {camera.fieldOfView:F1}");
		}

		if (MELVERIOPlugin.DebugShowLookTarget.Value && camera != null)
		{
			// Casts up to 1000 units along the camera's forward axis with default layers. A hit
			// reports the collider name and distance.
			string lookTarget = Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 1000f)
				? $"{hit.collider.name} @ {hit.distance:F1}m"
				: "none";
			sb.AppendLine("LOOK    " + lookTarget);
		}

		// TrimEnd drops the trailing newline left by the last AppendLine.
		return sb.ToString().TrimEnd();
	}

	/// <summary>
	/// Put the current player position on the clipboard as a C# Vector3 literal.
	/// </summary>
	public static bool CopyPlayerPosition()
	{
		Player player = Singleton<GameWorld>.Instance?.MainPlayer;
		if (player == null) return false;
		Vector3 pos = player.gameObject.transform.position;
		// Three decimals and the f suffixes make the text pasteable as a float Vector3 literal.
		GUIUtility.systemCopyBuffer = $"new Vector3({pos.x:F3}f, {pos.y:F3}f, {pos.z:F3}f)";
		return true;
	}

	/// <summary>
	/// Writes the same facts as the overlay to the log.
	/// </summary>
	public static void LogSnapshot()
	{
		// Builds from the current world even when the overlay is hidden, and runs the raycast if
		// that section is enabled.
		MELVERIOPlugin.Logger.LogInfo(BuildSnapshot());
	}
}
}
