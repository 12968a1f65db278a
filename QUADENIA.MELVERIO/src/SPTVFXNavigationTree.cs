/*
 * Gives keyboard navigation to a list of editor buttons. Update acts only while one of Items is
 * selected and text input does not own the keyboard: Up, Down, Home and End move the selection,
 * and Left and Right call Expand. IsTabStop lets one button at a time act as the list's tab stop.
 * CatalogScrollRect is a separate scroll view that keeps a minimum thumb size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EFT.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    /// <summary>Owns keyboard list navigation for an editor tree.</summary>
    internal sealed class SPTVFXNavigationTree : MonoBehaviour
    {
        internal readonly List<Button> Items = new List<Button>();
        internal Func<Button> Current;
        internal Action<Button, bool> Expand;
        /// <summary>
        /// The tab stop is the selected button if it belongs to Items, otherwise whatever Current
        /// returns.
        /// </summary>
        internal bool IsTabStop(Selectable item)
        {
            var active = EventSystem.current?.currentSelectedGameObject?.GetComponent<Button>();
            return item == (active != null && Items.Contains(active) ? active : Current?.Invoke());
        }
        /// <summary>
        /// Steps among active items only, clamping at both ends. With nothing selected the index is
        /// -1, so Down selects the first item and Up also clamps to it.
        /// </summary>
        internal void Move(int direction)
        {
            var events = EventSystem.current;
            if (events == null)
            {
                return;
            }
            var items = Items.Where(b => b.gameObject.activeInHierarchy).ToArray();
            if (items.Length == 0)
            {
                return;
            }
            var index = Array.FindIndex(items, b => b.gameObject == events.currentSelectedGameObject);
            events.SetSelectedGameObject(items[Mathf.Clamp(index + direction, 0, items.Length - 1)].gameObject);
        }
        private void Update()
        {
            var current = EventSystem.current?.currentSelectedGameObject?.GetComponent<Button>();
            if (current == null || !Items.Contains(current) || EditorTextInput.OwnsKeyboard)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                Move(1);
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                Move(-1);
            }
            if (Input.GetKeyDown(KeyCode.Home))
            {
                // Moving by the full count always clamps to the first or last active item.
                Move(-Items.Count);
            }
            if (Input.GetKeyDown(KeyCode.End))
            {
                Move(Items.Count);
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                Expand?.Invoke(current, false);
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                Expand?.Invoke(current, true);
            }
        }
    }

    /// <summary>ScrollRect that keeps the scrollbar thumb at a minimum size after each layout pass.</summary>
    internal sealed class CatalogScrollRect : ScrollRect
    {
        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (verticalScrollbar != null && viewport != null)
            {
                // Keeps the thumb at least 24 units of viewport height: a 600-high viewport gives
                // a minimum of 0.04. Below 24 the limit is capped at 1, and Max(1, height) avoids
                // dividing by zero.
                verticalScrollbar.size = Mathf.Max(verticalScrollbar.size, Mathf.Min(1f, 24f / Mathf.Max(1f, viewport.rect.height)));
            }
        }
    }
}
