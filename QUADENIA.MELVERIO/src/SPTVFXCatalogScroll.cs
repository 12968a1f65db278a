/*
 * Pages a catalog list that shows a fixed number of slots, using both the mouse wheel and a
 * vertical scrollbar along the right edge. The owner pushes the item count and current offset
 * through SetState, which never raises the callback. Wheel and bar input go through Move, which
 * clamps the offset and calls the changed callback only when the offset actually differs. Until
 * SetState has supplied a count, every move clamps to 0.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

internal sealed class SPTVFXCatalogScroll : MonoBehaviour, IScrollHandler
{
    private Scrollbar _bar;
    private Action<int> _changed;
    private int _count;
    private int _slots;
    private int _offset;

    internal static SPTVFXCatalogScroll Create(RectTransform root, int slots, Action<int> changed)
    {
        SPTVFXCatalogScroll scroll = root.gameObject.AddComponent<SPTVFXCatalogScroll>();
        scroll._slots = slots;
        scroll._changed = changed;
        // The transparent background is a raycast target, so wheel events over empty parts of the
        // root still reach OnScroll.
        Image background = root.gameObject.AddComponent<Image>();
        background.color = Color.clear;
        background.raycastTarget = true;
        RectTransform track = SPTVFXUIOverflow.Rect(root, "Catalog scrollbar",
            root.rect.width - 10f, 0, 8, root.rect.height);
        Image trackImage = track.gameObject.AddComponent<Image>();
        trackImage.color = SPTVFXUITheme.Header;
        SPTVFXUITheme.Track(trackImage, trackImage.color);
        RectTransform handle = SPTVFXUIOverflow.Rect(track, "Handle", 0, 0, 8, root.rect.height);
        Image handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = SPTVFXUITheme.Muted;
        SPTVFXUITheme.Track(handleImage, handleImage.color);
        scroll._bar = track.gameObject.AddComponent<Scrollbar>();
        scroll._bar.handleRect = handle;
        scroll._bar.targetGraphic = handleImage;
        scroll._bar.direction = Scrollbar.Direction.TopToBottom;
        scroll._bar.navigation = new Navigation { mode = Navigation.Mode.None };
        // The bar value 0..1 is scaled by the number of hidden items. For example, with 25 items
        // and 10 slots, a value of 0.4 gives round(0.4 × 15) = 6.
        scroll._bar.onValueChanged.AddListener(value => scroll.Move(Mathf.RoundToInt(value * Mathf.Max(0, scroll._count - slots))));
        return scroll;
    }

    internal void SetState(int count, int offset)
    {
        _count = count;
        // The offset is kept in 0..count − slots. With 8 items and 10 slots that range is just 0.
        _offset = Mathf.Clamp(offset, 0, Mathf.Max(0, count - _slots));
        _bar.gameObject.SetActive(count > _slots);
        // The handle size is the visible fraction, for example 10/25 = 0.4. A count of 0 gives a
        // full-size handle instead of dividing by zero.
        _bar.size = count == 0 ? 1 : Mathf.Min(1, (float)_slots / count);
        // The value is set without notifying, so pushing state from the owner does not loop back
        // through onValueChanged into Move.
        _bar.SetValueWithoutNotify(count <= _slots ? 0 : (float)_offset / (count - _slots));
    }

    private void Move(int offset)
    {
        offset = Mathf.Clamp(offset, 0, Mathf.Max(0, _count - _slots));
        if (offset != _offset)
        {
            _offset = offset;
            _changed(offset);
        }
    }

    public void OnScroll(PointerEventData e)
    {
        // Each wheel step moves three items. Scrolling up (positive y) moves toward the start of
        // the list.
        Move(_offset + (e.scrollDelta.y > 0 ? -1 : 1) * 3);
        e.Use();
    }
}
