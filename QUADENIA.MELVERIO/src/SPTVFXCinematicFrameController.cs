/*
 * Draws black letterbox or pillarbox bars over the whole screen while the freecam is active and
 * the cinematic frame setting is on. Awake builds a screen-space overlay canvas with four child
 * bar images and hides it. Update shows or hides the canvas from the plugin settings every frame.
 * It re-lays the bars only when the screen size, the clamped target aspect or the opacity differs
 * from the cached values. LayoutBars then sizes either the top and bottom pair or the left and
 * right pair, and collapses the other pair to zero.
 */
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

public sealed class SPTVFXCinematicFrameController : MonoBehaviour
{
    private GameObject? _canvasObject;
    private Canvas? _canvas;
    private Image? _top;
    private Image? _bottom;
    private Image? _left;
    private Image? _right;
    private int _width;
    private int _height;
    private float _aspect;
    private float _opacity;

    [UsedImplicitly]
    private void Awake()
    {
        _canvasObject = new GameObject(
            "SPTVFX Cinematic Frame",
            typeof(RectTransform),
            typeof(Canvas),
            typeof(CanvasScaler));
        _canvasObject.transform.SetParent(transform, false);
        _canvas = _canvasObject.GetComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sort order of 20000 draws the frame above overlay canvases that use a lower sort
        // order.
        _canvas.sortingOrder = 20000;
        _canvasObject.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

        _top = CreateBar("Top");
        _bottom = CreateBar("Bottom");
        _left = CreateBar("Left");
        _right = CreateBar("Right");
        // The canvas starts hidden, and only Update turns it on once the freecam and the setting
        // are both active.
        _canvas.enabled = false;
    }

    [UsedImplicitly]
    private void Update()
    {
        // The null check comes first so IsFreecamActive is never read on a missing controller.
        var enabled = MELVERIOPlugin.FreecamControllerInstance != null &&
            MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive &&
            MELVERIOPlugin.CameraCinematicFrame.Value;
        if (_canvas!.enabled != enabled)
            _canvas.enabled = enabled;
        if (!enabled)
            return;

        var aspect = Mathf.Clamp(MELVERIOPlugin.CameraCinematicAspectRatio.Value, 1.33f, 3f);
        var opacity = Mathf.Clamp01(MELVERIOPlugin.CameraCinematicFrameOpacity.Value);
        // The cached fields start at zero, so the first enabled frame on a nonzero screen always
        // falls through to LayoutBars.
        if (_width == Screen.width && _height == Screen.height &&
            Mathf.Approximately(_aspect, aspect) && Mathf.Approximately(_opacity, opacity))
        {
            return;
        }

        _width = Screen.width;
        _height = Screen.height;
        _aspect = aspect;
        _opacity = opacity;
        LayoutBars();
    }

    private Image CreateBar(string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(_canvasObject!.transform, false);
        var image = go.GetComponent<Image>();
        // Bars ignore raycasts, so clicks pass through them to the UI underneath.
        image.raycastTarget = false;
        return image;
    }

    private void LayoutBars()
    {
        var color = new Color(0f, 0f, 0f, _opacity);
        _top!.color = _bottom!.color = _left!.color = _right!.color = color;
        // A zero height falls back to the target aspect, which sends control to the pillarbox
        // branch.
        var screenAspect = _height > 0 ? (float)_width / _height : _aspect;
        if (screenAspect < _aspect)
        {
            // A screen narrower than the target gets top and bottom bars, for example 1920x1080 at
            // 2.39 gives (1080 - 1920 / 2.39) / 2 ≈ 138 px each.
            var size = Mathf.Max(0f, (_height - _width / _aspect) * 0.5f);
            // The anchors stretch the bar across the top edge, and with the default centre pivot
            // the -size/2 offset makes it hang from the edge down by size.
            SetRect(_top.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, size),
                new Vector2(0f, -size * 0.5f));
            SetRect(_bottom.rectTransform, Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, size),
                new Vector2(0f, size * 0.5f));
            // The unused side bars are zeroed so bars left from an earlier pillarbox layout
            // vanish.
            SetRect(_left.rectTransform, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            SetRect(_right.rectTransform, Vector2.one, Vector2.one, Vector2.zero, Vector2.zero);
            return;
        }

        // A screen wider than the target gets side bars, for example 2560x1080 at 1.78 gives (2560
        // - 1080 * 1.78) / 2 ≈ 319 px each.
        var width = Mathf.Max(0f, (_width - _height * _aspect) * 0.5f);
        SetRect(_left.rectTransform, Vector2.zero, new Vector2(0f, 1f), new Vector2(width, 0f),
            new Vector2(width * 0.5f, 0f));
        SetRect(_right.rectTransform, Vector2.one, new Vector2(1f, 0f), new Vector2(width, 0f),
            new Vector2(-width * 0.5f, 0f));
        SetRect(_top.rectTransform, Vector2.one, Vector2.one, Vector2.zero, Vector2.zero);
        SetRect(_bottom.rectTransform, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
    }

    private static void SetRect(RectTransform rect, Vector2 min, Vector2 max, Vector2 size, Vector2 position)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }

    [UsedImplicitly]
    private void OnDestroy()
    {
        // Destroying the canvas object also removes the four bar children.
        if (_canvasObject != null)
            Destroy(_canvasObject);
    }
}
