// The engine's part for UI input and output: clicks, drags and typing go through the EventSystem stand-in; `screen`
// lists the visible UI texts and control values, since nothing is drawn.
using System;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PluginHost
{
    internal static class UiHost
    {
        /// <summary>The game has an EventSystem; the host makes one if the plug-in has not.</summary>
        internal static void EnsureEventSystem()
        {
            if (EventSystem.current == null)
                new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        }

        private static GameObject Find(string label)
        {
            EnsureEventSystem();
            GameObject target = StandInPointer.FindByLabel(label);
            if (target == null) throw new InvalidOperationException("No visible UI text reads \"" + label + "\".");
            return target;
        }

        internal static void Click(string label)
        {
            // What took the press, named even when the click has destroyed it (a menu row that closes its menu).
            GameObject hit = StandInPointer.Click(Find(label));
            Console.WriteLine("[Host] click " + label + " -> " + (hit is null ? "nothing" : hit.name));
        }

        internal static void Drag(string label, float dx, float dy) => StandInPointer.Drag(Find(label), new Vector2(dx, dy));

        internal static void Type(string text)
        {
            // In a script line \n stands for Enter, \b for Backspace and \e for Escape.
            if (!StandInPointer.Type(text.Replace("\\n", "\n").Replace("\\b", "\b").Replace("\\e", "\u001b"))) Console.WriteLine("[Host] No input field has focus.");
        }

        internal static void Describe(StringBuilder text)
        {
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>().Where(c => c.isRootCanvas && c.isActiveAndEnabled))
            {
                text.Append("  UI ").Append(canvas.name).Append('\n');
                foreach (Component item in canvas.GetComponentsInChildren<Component>())
                {
                    string line = item switch
                    {
                        TMP_Text t when StandInPointer.Visible(t) && !string.IsNullOrWhiteSpace(t.text) => "\"" + t.text.Replace("\n", " ") + "\"",
                        Text t when StandInPointer.Visible(t) && !string.IsNullOrWhiteSpace(t.text) => "\"" + t.text.Replace("\n", " ") + "\"",
                        Toggle t => "[toggle " + (t.isOn ? "on" : "off") + "]",
                        Slider s => "[slider " + s.value.ToString("0.###") + " @ " + StandInPointer.CenterOf(s.gameObject).ToString("0") + "]",
                        TMP_InputField f => "[input \"" + f.text + "\"]",
                        TMP_Dropdown d => "[dropdown " + d.value + "]",
                        _ => null,
                    };
                    if (line != null) text.Append("    ").Append(line).Append('\n');
                }
            }
        }
    }
}
