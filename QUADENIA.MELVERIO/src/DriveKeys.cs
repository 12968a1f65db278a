/*
 * Held, Down and Match forward BepInEx KeyboardShortcut queries unchanged to ShortcutInput, and
 * Match also passes the caller's edge flag and per-key held and down callbacks.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO;

internal static class DriveKeys
{
    internal static bool Held(KeyboardShortcut binding) { return ShortcutInput.Held(binding); }
    internal static bool Down(KeyboardShortcut binding) { return ShortcutInput.Down(binding); }
    internal static bool Match(KeyboardShortcut binding, bool edge, Func<KeyCode, bool> held, Func<KeyCode, bool> down)
    { return ShortcutInput.Match(binding, edge, held, down); }
}
