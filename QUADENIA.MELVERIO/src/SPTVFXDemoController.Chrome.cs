using TMPro;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    // Workspace chrome: the command bar's show/hide widget and slide, and menus placed under
    // (or over) the button that opened them.
    public sealed partial class SPTVFXDemoController
    {
        private void BuildControlWidget()
        {
            RectTransform widget = Rect("Command bar toggle", _canvasObject.transform, Vector2.one, Vector2.one, new Vector2(120f, 24f), new Vector2(-80f, -14f));
            Image(widget, EditorPanel, true);
            _controlWidgetLabel = Button(widget, _controlsExpanded ? "HIDE BAR" : "SHOW BAR", 0f, 0f, 120f, 24f, ToggleControlsExpanded, false, false).GetComponentInChildren<TextMeshProUGUI>();
            _controlWidget = widget.gameObject;
            _controlWidget.SetActive(false);
        }

        private void ToggleControlsExpanded()
        {
            _controlsExpanded = !_controlsExpanded;
            if (_controlWidgetLabel != null) _controlWidgetLabel.text = _controlsExpanded ? "HIDE BAR" : "SHOW BAR";
            if (_controlsWindow != null) LayoutCinematicWorkspace();
        }

        // Slides the command bar towards its shown or hidden place and keeps the widget under it.
        private void UpdateControlsSlide()
        {
            if (_controlsWindow == null || !IsOpen) return;
            Vector2 position = _controlsWindow.anchoredPosition;
            float target = _controlsExpanded ? _controlsShownY : _controlsHiddenY;
            if (Mathf.Abs(position.y - target) > 0.01f)
            {
                position.y = Mathf.MoveTowards(position.y, target, Time.unscaledDeltaTime * 600f);
                _controlsWindow.anchoredPosition = position;
            }
            if (_controlWidget != null && _controlWidget.transform is RectTransform widget)
                widget.anchoredPosition = new Vector2(-80f, _controlsExpanded ? position.y - _controlsWindow.rect.height * 0.5f - 10f : -14f);
        }

        // Puts the menu's top-left corner under the button (or its bottom-left over it), in the
        // menu parent's own scale, and keeps it on the canvas.
        private static void AlignScaledMenu(RectTransform menu, RectTransform button, bool above)
        {
            if (menu == null || button == null || menu.parent == null) return;
            var corners = new Vector3[4];
            button.GetWorldCorners(corners);
            Transform parent = menu.parent;
            Vector2 bottomLeft = parent.InverseTransformPoint(corners[0]);
            Vector2 topLeft = parent.InverseTransformPoint(corners[1]);
            Vector2 size = menu.rect.size;
            Vector2 menuTopLeft = above ? topLeft + new Vector2(0f, size.y + 4f) : bottomLeft - new Vector2(0f, 4f);
            menu.localPosition = menuTopLeft + new Vector2(menu.pivot.x * size.x, (menu.pivot.y - 1f) * size.y);
            EditorModalFit.ClampToParent(menu);
        }

        // True while the vehicle setup (garage) of the driven or parked car is open.
        private bool sessionSetupVisible()
        {
            DriveSession session = VehicleSetupSession;
            return session != null && session.SetupOpen;
        }
    }
}
