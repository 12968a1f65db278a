/*
 * Checks BepInEx keyboard shortcuts against Unity's Input; Held and Down return false while
 * SPTMVMUI.PreferencesOwnInput or SPTVFXChoiceMenu.OwnsInput is set.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace QUADENIA.MELVERIO
{
    internal static class ShortcutInput
    {
        private static readonly System.Func<KeyCode, bool> ReadHeld = Input.GetKey;
        private static readonly System.Func<KeyCode, bool> ReadDown = Input.GetKeyDown;
        internal static bool Held(KeyboardShortcut binding) { return !SPTMVMUI.PreferencesOwnInput && !SPTVFXChoiceMenu.OwnsInput && Match(binding, false, ReadHeld, ReadDown); }
        internal static bool Down(KeyboardShortcut binding) { return !SPTMVMUI.PreferencesOwnInput && !SPTVFXChoiceMenu.OwnsInput && Match(binding, true, ReadHeld, ReadDown); }
        /// <summary>
        /// Needs the main key held, or pressed this frame when edge is set, plus every modifier
        /// held; other keys held do not block a match, and KeyCode.None never matches.
        /// </summary>
        internal static bool Match(KeyboardShortcut binding, bool edge, System.Func<KeyCode, bool> held, System.Func<KeyCode, bool> down)
        {
            if (binding.MainKey == KeyCode.None || !(edge ? down(binding.MainKey) : held(binding.MainKey))) return false;
            foreach (KeyCode modifier in binding.Modifiers) if (!held(modifier)) return false;
            return true;
        }
    }
}
