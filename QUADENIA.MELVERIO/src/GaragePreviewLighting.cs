/*
 * Builds a hidden studio lighting rig from three directional lights and a reflection probe fed by
 * a cubemap painted in code. Capture moves a car's mesh renderers onto the preview layer so that
 * only this rig lights them while a caller-supplied draw callback runs. Before changing anything
 * it saves the per-renderer state and the global render and quality settings, and a finally block
 * restores all of it. The constructor must succeed before Capture is called, and a failed
 * constructor disposes whatever it had already built.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO
{
	/// <summary>A local studio lighting rig that exists only while the garage preview is being rendered.</summary>
	internal sealed class GaragePreviewLighting : IDisposable
	{
		private GameObject _root;
		private Cubemap _environment;
		private Light _key;
		private Light _fill;
		private Light _rim;

		/// <summary>
		/// NameToLayer returns -1 when no layer has this name, and the lookup runs again on every
		/// access.
		/// </summary>
		internal static int Layer => LayerMask.NameToLayer("Weapon Preview");

		internal GaragePreviewLighting()
		{
			try
			{
				// CreateLight builds its culling mask by shifting 1 by this index, so a missing
				// layer has to stop construction here.
				if (Layer < 0)
				{
					throw new InvalidOperationException("Tarkov's preview render layer is unavailable.");
				}

				_root = new GameObject("Garage photograph lighting")
				{
					hideFlags = HideFlags.HideAndDontSave
				};
				// The root starts inactive, so its lights and probe stay off until Capture
				// switches them on.
				_root.SetActive(false);

				// Mutually independent directions, all rays confined to the preview layer so the rig cannot
				// relight the raid world and the world cannot light it.
				_key = CreateLight("Key", 1.35f, true);
				_fill = CreateLight("Fill", 0.65f, false);
				_rim = CreateLight("Rim", 0.9f, false);
				_environment = CreateEnvironment();

				var probe = _root.AddComponent<ReflectionProbe>();
				probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Custom;
				probe.customBakedTexture = _environment;
				// Capture places the root at the car, so this 100-unit box is centred on the car,
				// and the very high importance makes the probe outrank any overlapping scene
				// probes.
				probe.size = Vector3.one * 100.0f;
				probe.blendDistance = 0.0f;
				probe.importance = 10000;
				probe.intensity = 1.0f;
				probe.boxProjection = false;
			}
			catch
			{
				// Dispose checks each field for null, so it can safely tear down a rig that was
				// only partly built.
				Dispose();
				throw;
			}
		}

		private Light CreateLight(string name, float intensity, bool shadow)
		{
			var go = new GameObject(name);
			go.transform.SetParent(_root.transform, false);
			var light = go.AddComponent<Light>();
			light.type = LightType.Directional;
			light.intensity = intensity;
			light.color = Color.white;
			// The mask holds only the preview layer's bit; for example, layer 10 gives 1024.
			light.cullingMask = 1 << Layer;
			light.renderMode = LightRenderMode.ForcePixel;
			light.shadows = shadow ? LightShadows.Soft : LightShadows.None;
			light.shadowStrength = 0.8f;
			light.shadowBias = 0.025f;
			light.shadowNormalBias = 0.15f;
			return light;
		}

		/// <summary>Renders the preview inside the rig: everything on its own layer, lit only by the rig.</summary>
		internal void Capture(Transform car, Camera camera, Action draw)
		{
			// Passing true includes inactive children, so renderers that switch on during draw are
			// also restored afterwards.
			var surfaces = car.GetComponentsInChildren<MeshRenderer>(true).Select(r => new Surface
			{
				Renderer = r,
				Layer = r.gameObject.layer,
				Diffuse = r.lightProbeUsage,
				Reflection = r.reflectionProbeUsage,
				Anchor = r.probeAnchor
			}).ToArray();
			// The rig's root is still inactive at this point, so its own lights are not collected
			// here and are not re-enabled as outdoor lights later.
			var outdoor = Object.FindObjectsOfType<Light>().Where(l => l.isActiveAndEnabled).ToArray();
			var ambientMode = RenderSettings.ambientMode;
			var ambient = RenderSettings.ambientLight;
			var ambientSky = RenderSettings.ambientSkyColor;
			var ambientEquator = RenderSettings.ambientEquatorColor;
			var ambientGround = RenderSettings.ambientGroundColor;
			var ambientProbe = RenderSettings.ambientProbe;
			var ambientIntensity = RenderSettings.ambientIntensity;
			var reflectionIntensity = RenderSettings.reflectionIntensity;
			var fog = RenderSettings.fog;
			var sun = RenderSettings.sun;
			var pixelLights = QualitySettings.pixelLightCount;
			var shadows = QualitySettings.shadows;
			var shadowDistance = QualitySettings.shadowDistance;

			try
			{
				_root.transform.position = car.position;
				// Lights are oriented to camera space; positions are never sent across spaces.
				_key.transform.rotation = camera.transform.rotation * Quaternion.Euler(35.0f, -35.0f, 0.0f);
				_fill.transform.rotation = camera.transform.rotation * Quaternion.Euler(-10.0f, 65.0f, 0.0f);
				_rim.transform.rotation = camera.transform.rotation * Quaternion.Euler(25.0f, 155.0f, 0.0f);

				foreach (var light in outdoor) light.enabled = false;
				foreach (var surface in surfaces)
				{
					var r = surface.Renderer;
					r.gameObject.layer = Layer;
					r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
					r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Simple;
					// Anchoring to the root makes each renderer look up reflections from the rig's
					// probe position.
					r.probeAnchor = _root.transform;
				}

				RenderSettings.fog = false;
				RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
				RenderSettings.ambientLight = new Color(0.38f, 0.4f, 0.43f);
				RenderSettings.ambientIntensity = 1.0f;
				RenderSettings.reflectionIntensity = 1.0f;
				var probe = new UnityEngine.Rendering.SphericalHarmonicsL2();
				probe.AddAmbientLight(new Color(0.14f, 0.15f, 0.17f));
				RenderSettings.ambientProbe = probe;
				// Math.Max ensures at least four per-pixel lights, enough for all three rig
				// lights, and never lowers a higher existing setting.
				QualitySettings.pixelLightCount = Math.Max(4, pixelLights);
				QualitySettings.shadows = UnityEngine.ShadowQuality.All;
				QualitySettings.shadowDistance = 40.0f;
				_root.SetActive(true);
				RenderSettings.sun = _key;

				draw();
			}
			finally
			{
				// This block runs even if draw throws, so the scene and the renderers always get
				// their settings back.
				_root.SetActive(false);
				foreach (var surface in surfaces)
				{
					// Renderers or lights destroyed during draw compare equal to null and are
					// skipped.
					if (surface.Renderer != null)
					{
						var r = surface.Renderer;
						r.gameObject.layer = surface.Layer;
						r.lightProbeUsage = surface.Diffuse;
						r.reflectionProbeUsage = surface.Reflection;
						r.probeAnchor = surface.Anchor;
					}
				}
				foreach (var light in outdoor)
				{
					if (light != null) light.enabled = true;
				}
				QualitySettings.pixelLightCount = pixelLights;
				QualitySettings.shadows = shadows;
				QualitySettings.shadowDistance = shadowDistance;
				RenderSettings.sun = sun;
				RenderSettings.fog = fog;
				RenderSettings.ambientMode = ambientMode;
				RenderSettings.ambientLight = ambient;
				RenderSettings.ambientSkyColor = ambientSky;
				RenderSettings.ambientEquatorColor = ambientEquator;
				RenderSettings.ambientGroundColor = ambientGround;
				RenderSettings.ambientIntensity = ambientIntensity;
				RenderSettings.ambientProbe = ambientProbe;
				RenderSettings.reflectionIntensity = reflectionIntensity;
			}
		}

		private static Cubemap CreateEnvironment()
		{
			// Each face is 64 by 64 pixels in half-float RGBA, and the true argument gives the
			// cubemap mipmaps.
			var cube = new Cubemap(64, TextureFormat.RGBAHalf, true)
			{
				name = "Garage softbox reflections",
				hideFlags = HideFlags.HideAndDontSave
			};
			try
			{
				var pixels = new Color[64 * 64];
				for (int face = 0; face < 6; face++)
				{
					for (int y = 0; y < 64; y++)
					{
						for (int x = 0; x < 64; x++)
						{
							// These map pixel centres onto -1..1; x=0 gives -0.984 and x=63 gives
							// 0.984.
							float u = 2.0f * ((x + 0.5f) / 64.0f) - 1.0f;
							float v = 2.0f * ((y + 0.5f) / 64.0f) - 1.0f;
							Vector3 d;
							switch ((CubemapFace) face)
							{
								case CubemapFace.PositiveX: d = new Vector3(1.0f, -v, -u); break;
								case CubemapFace.NegativeX: d = new Vector3(-1.0f, -v, u); break;
								case CubemapFace.PositiveY: d = new Vector3(u, 1.0f, v); break;
								case CubemapFace.NegativeY: d = new Vector3(u, -1.0f, -v); break;
								case CubemapFace.PositiveZ: d = new Vector3(u, -v, 1.0f); break;
								default: d = new Vector3(-u, -v, -1.0f); break;
							}
							d.Normalize();
							// This is a dim vertical gradient: straight down (d.y=-1) gives 0.07
							// and straight up gives 0.22.
							float floor = 0.07f + 0.15f * Mathf.Clamp01(d.y * 0.5f + 0.5f);
							// Raising the cosine to a high power keeps each softbox highlight
							// tight; only directions within a few degrees of the lobe axis add
							// much light.
							float key = 2.2f * Mathf.Pow(Mathf.Max(0.0f, Vector3.Dot(d, new Vector3(-0.5f, 0.7f, -0.5f).normalized)), 28.0f);
							float fill = 1.5f * Mathf.Pow(Mathf.Max(0.0f, Vector3.Dot(d, new Vector3(0.8f, 0.35f, 0.4f).normalized)), 36.0f);
							float value = floor + key + fill;
							// Only the floor term is boosted in blue, so the background is
							// slightly cool while the highlights stay neutral.
							pixels[y * 64 + x] = new Color(value, value, floor * 1.08f + key + fill, 1.0f);
						}
					}
					// One pixel buffer serves all six faces because every face overwrites all of
					// its entries.
					cube.SetPixels(pixels, (CubemapFace) face);
				}
				// Apply(true, true) builds the mip chain and then drops the CPU-side copy, which
				// makes the cubemap unreadable from script.
				cube.Apply(true, true);
				return cube;
			}
			catch
			{
				// Destroy the half-built texture so a failure does not leave a hidden texture
				// allocated.
				UnityEngine.Object.Destroy(cube);
				throw;
			}
		}


		/// <summary>
		/// This struct holds one renderer's layer, probe usages and anchor so they can be restored
		/// after the draw.
		/// </summary>
		private struct Surface
		{
			internal MeshRenderer Renderer;
			internal int Layer;
			internal UnityEngine.Rendering.LightProbeUsage Diffuse;
			internal UnityEngine.Rendering.ReflectionProbeUsage Reflection;
			internal Transform Anchor;
		}

		/// <summary>
		/// Fields are nulled after they are destroyed, so calling Dispose again, or after a failed
		/// constructor, does nothing further.
		/// </summary>
		public void Dispose()
		{
			if (_root != null)
			{
				_root.SetActive(false);
				Object.Destroy(_root);
				_root = null;
			}
			if (_environment != null)
			{
				Object.Destroy(_environment);
				_environment = null;
			}
		}
	}
}
