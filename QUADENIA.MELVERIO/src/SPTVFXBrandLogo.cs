/*
 * Loads a PNG logo from the plugin folder into a texture and a centred sprite, and frees both
 * again through Release; a failed load logs a warning and leaves both outputs null.
 */
using System;
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.UI;
using QUADENIA.MELVERIO;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO
{
	internal static class SPTVFXBrandLogo
	{
		internal static bool Load(out Texture2D texture, out Sprite sprite)
		{
			// Both outputs start null, so the early return on a missing file gives the caller
			// nothing to release.
			texture = null;
			sprite = null;

			string path = System.IO.Path.Combine(Paths.PluginPath, "SPTVFX", "Resources", "ui", "sptvfx_logo.png");
			try
			{
				if (!System.IO.File.Exists(path))
				{
					return false;
				}

				texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SPTVFX menu logo" };
				texture.wrapMode = TextureWrapMode.Clamp;
				texture.filterMode = FilterMode.Bilinear;
				// LoadImage resizes the texture to the decoded image, so the initial 2x2 size does
				// not matter; passing true makes the pixel data non-readable afterward.
				if (!ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path), true))
				{
					throw new System.IO.InvalidDataException("Logo image could not be decoded.");
				}
				sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
				return true;
			}
			catch (Exception exception)
			{
				MELVERIOPlugin.Logger.LogWarning("SPTVFX logo could not load: " + exception.Message);
			}
			// This runs only after an exception, and it destroys any texture or sprite already
			// built.
			Release(ref texture, ref sprite);
			return false;
		}

		internal static void Release(ref Texture2D texture, ref Sprite sprite)
		{
			if (sprite != null) Object.Destroy(sprite);
			if (texture != null) Object.Destroy(texture);
			// Nulling through ref clears the caller's own fields, so a second Release does
			// nothing.
			sprite = null;
			texture = null;
		}
	}
}
