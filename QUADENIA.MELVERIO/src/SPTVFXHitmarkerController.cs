using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace QUADENIA.MELVERIO
{
	/// <summary>
	/// Controller responsible for displaying hitmarkers on the screen when the player hits an enemy.
	/// </summary>
	public sealed class SPTVFXHitmarkerController : MonoBehaviour
	{
		private const float FadeDuration = 0.45f;

		private static SPTVFXHitmarkerController _instance;
		private static Texture2D _pixel;
		/// <summary>
		/// Starts far in the past so that nothing is drawn before the first hit.
		/// </summary>
		private float _hitTime = -100f;
		private bool _wasKill;
		private Vector3 _hitWorldPoint;

		/// <summary>
		/// Unity callback on initialization: register the singleton instance and create the 1x1 texture used to render the lines.
		/// </summary>
		[UsedImplicitly]
		private void Awake()
		{
			_instance = this;

			// The texture is static and replaced on every Awake, so only the most recent
			// controller's texture is tracked.
			_pixel = new Texture2D(1, 1);
			_pixel.SetPixel(0, 0, Color.white);
			_pixel.Apply();
		}

		/// <summary>
		/// Asks the controller to show a hitmarker on the next frame. Supports double hits (kill) superseding a regular hit.
		/// </summary>
		public static void Trigger(bool kill, Vector3 worldPoint)
		{
			if (_instance == null) return;

			float now = Time.unscaledTime;
			// A kill always sets the kill state. A plain hit clears it only once the earlier
			// marker has fully faded, so a hit arriving in the middle of a kill marker does not
			// turn the colour back to the hit colour.
			if (kill)
			{
				_instance._wasKill = true;
			}
			else if (now - _instance._hitTime > FadeDuration)
			{
				_instance._wasKill = false;
			}

			_instance._hitTime = now;
			_instance._hitWorldPoint = worldPoint;
		}

		/// <summary>
		/// Unity callback for drawing: produces an "X" centered on the cursor with an opacity based on elapsed time.
		/// </summary>
		[UsedImplicitly]
		private void OnGUI()
		{
			if (_pixel == null || MELVERIOPlugin.GameplayDrawHitmarkers == null || !MELVERIOPlugin.GameplayDrawHitmarkers.Value) return;
			if (SPTMVMUI.IsOverlayOpen) return;

			float elapsed = Time.unscaledTime - _hitTime;
			// A negative elapsed time could only come from an unscaled clock reset; either way,
			// outside the 0.45 s window nothing is drawn.
			if (elapsed < 0f || elapsed > FadeDuration) return;

			Camera camera = Camera.main;
			if (camera == null) return;

			Vector3 projected = ScreenCoordinates.WorldToDisplay(camera, _hitWorldPoint);
			// A point behind the camera projects with z <= 0 and would otherwise show up mirrored.
			if (projected.z <= 0f) return;

			float x = projected.x;
			// GUI coordinates start at the top-left, while screen coordinates start at the
			// bottom-left.
			float y = Screen.height - projected.y;
			if (x < 0f || x > Screen.width || y < 0f || y > Screen.height) return;

			float fade = 1f - elapsed / FadeDuration;
			// The marker starts 35% larger and shrinks to normal size over the first 0.1 s; at
			// 0.05 s the scale is 1.175.
			float punch = Mathf.Lerp(1.35f, 1f, Mathf.Clamp01(elapsed / 0.1f));
			Color color = _wasKill ? VisualSettings.KillColor.Value : VisualSettings.HitColor.Value;
			color.a *= fade;

			float half = 5f * punch;
			float reach = 9f * punch;

			// Each arm begins half pixels off the centre in both axes, leaving a gap of about 10
			// px at normal scale across the middle of the cross.
			DrawLine(new Vector2(x - half, y - half), new Vector2(x - half - reach, y - half - reach), color, 2f);
			DrawLine(new Vector2(x + half, y - half), new Vector2(x + half + reach, y - half - reach), color, 2f);
			DrawLine(new Vector2(x - half, y + half), new Vector2(x - half - reach, y + half + reach), color, 2f);
			DrawLine(new Vector2(x + half, y + half), new Vector2(x + half + reach, y + half + reach), color, 2f);
		}

		/// <summary>
		/// Draws a stretched line (from <paramref name="a"/> to <paramref name="b"/>) using the 1-pixel texture and the GUI's rotation matrix.
		/// </summary>
		private static void DrawLine(Vector2 a, Vector2 b, Color color, float width)
		{
			// The GUI matrix and colour are global state, so they are restored after each line to
			// stop the rotation and tint carrying into later GUI drawing.
			Matrix4x4 original = GUI.matrix;
			Color originalColor = GUI.color;

			float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
			float length = Vector2.Distance(a, b);

			GUIUtility.RotateAroundPivot(angle, a);
			GUI.color = color;
			GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, length, width), _pixel);

			GUI.color = originalColor;
			GUI.matrix = original;
		}

		/// <summary>
		/// Unity callback on disposal: release the singleton and the texture's GPU resources.
		/// </summary>
		[UsedImplicitly]
		private void OnDestroy()
		{
			if (_instance != this) return;
			_instance = null;
			if (_pixel != null) Destroy(_pixel);
			_pixel = null;
		}
	}
}
