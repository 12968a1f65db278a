/*
 * Small UI helpers for the workspace windows. One component raises a callback when it is disabled;
 * one record holds a named command with optional block-reason and shortcut text; one drag handler
 * reports vertical pane resizes; another moves a window by the pointer's movement measured in its
 * parent's space.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace QUADENIA.MELVERIO;
internal sealed class VisualMenuLifetime : MonoBehaviour
{
    internal Action Closed;
    /// <summary>
    /// Unity calls OnDisable whenever the object is deactivated and also just before it is
    /// destroyed.
    /// </summary>
    private void OnDisable() => Closed?.Invoke();
}
internal sealed class SPTVFXWorkspaceCommand
{
    internal string Id, Label;
    internal Action Execute;
    internal Func<string> BlockReason, Shortcut;
}
internal sealed class SPTVFXPaneResize : MonoBehaviour, IBeginDragHandler, IDragHandler
{
    internal Action<float> Resize;
    public void OnBeginDrag(PointerEventData e) { }
    public void OnDrag(PointerEventData e)
    {
        if (e.button != PointerEventData.InputButton.Left) return;
        // Only the vertical pointer movement for this drag event is reported, in screen pixels.
        Resize?.Invoke(e.delta.y);
    }
}
internal sealed class WorkspaceWindowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
{
    public RectTransform Target;
    public Action Focus, Moved;
    private Vector2 _last;
    public void OnBeginDrag(PointerEventData e)
    {
        if (e.button != PointerEventData.InputButton.Left || !Target) return;
        Focus?.Invoke();
        // The start point is stored in the parent's local space, which is the same space as
        // anchoredPosition.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(Target.parent as RectTransform, e.position, e.pressEventCamera, out _last);
    }
    public void OnDrag(PointerEventData e)
    {
        if (e.button != PointerEventData.InputButton.Left || !Target || !RectTransformUtility.ScreenPointToLocalPointInRectangle(Target.parent as RectTransform, e.position, e.pressEventCamera, out var point)) return;
        // Each step adds only the movement since the last point. If the conversion fails, the step
        // is skipped and _last is left as it was.
        Target.anchoredPosition += point - _last;
        _last = point;
        Moved?.Invoke();
    }
}
