/*
 * Suppresses the Unity lifecycle callbacks of the sky, weather, ambient-light and environment
 * components that belong to registered scenes, so those scenes can load without their environment
 * code running. Begin installs the Harmony prefixes once and registers a scene path, and End
 * unregisters it. On every patched call, the prefix looks up the component's scene path in the
 * shared set.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class CatalogSceneIsolation
    {
        /// <summary>
        /// Paths are compared case-insensitively. Registering a path twice stores it once, so a
        /// single End removes it however many Begin calls came before.
        /// </summary>
        private static readonly HashSet<string> Sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool _patched;
        internal static bool Contains(Component component)
        {
            return component != null && Sources.Contains(component.gameObject.scene.path);
        }
        /// <summary>
        /// When a bool prefix returns false, Harmony skips the original method, so a component in a
        /// registered scene never runs the patched callback.
        /// </summary>
        private static bool AllowLifecycle(Component __instance)
        {
            return !Contains(__instance);
        }
        internal static void Begin(string path)
        {
            if (!_patched)
            {
                var harmony = new Harmony("com.quadenia.melverio.catalog-environment");
                try
                {
                    var types = new[] { typeof(LevelSettings), typeof(EnvironmentManagerBase), typeof(EFT.EnvironmentEffect.EnvironmentManager), typeof(TOD_Sky), typeof(AmbientLight), typeof(EFT.Weather.WeatherController) };
                    var methods = new[] { "Awake", "OnEnable", "Start", "OnDisable", "OnDestroy" };
                    foreach (var type in types)
                        foreach (var name in methods)
                        {
                            // DeclaredMethod only finds methods the type declares itself, so a
                            // missing name is skipped instead of patching an inherited method.
                            var method = AccessTools.DeclaredMethod(type, name);
                            if (method != null)
                                harmony.Patch(method, prefix: new HarmonyMethod(typeof(CatalogSceneIsolation), nameof(AllowLifecycle)));
                        }
                    _patched = true;
                }
                catch
                {
                    // If any patch fails, this removes the patches already applied and rethrows.
                    // _patched stays false, so a later Begin tries again, and the path is not
                    // registered.
                    harmony.UnpatchSelf();
                    throw;
                }
            }
            Sources.Add(path);
        }
        internal static void End(string path)
        {
            Sources.Remove(path);
        }
    }
}
