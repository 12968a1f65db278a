/*
 * Converts points between a camera's render-target pixels and the window's Screen pixels by
 * scaling each axis around the camera's pixelRect origin, with z passed through unchanged.
 * ToRender inverts ToDisplay. The three one-line helpers wrap Unity's world and screen projections
 * in these conversions, so callers work only in display coordinates.
 */
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class ScreenCoordinates
    {
        internal static Vector3 ToDisplay(Camera camera, Vector3 renderPoint)
        {
            var view = camera.pixelRect;
            // Render-target pixels may be 16:10 while the window/IMGUI surface is 16:9.
            return new Vector3((renderPoint.x - view.x) * Screen.width / Mathf.Max(1, camera.pixelWidth),
                               (renderPoint.y - view.y) * Screen.height / Mathf.Max(1, camera.pixelHeight),
                               renderPoint.z);
        }

        internal static Vector3 ToRender(Camera camera, Vector3 displayPoint)
        {
            var view = camera.pixelRect;
            // Example: with pixelWidth 1920, Screen.width 1280 and pixelRect x 0, display x 640
            // maps to render x 960. Mathf.Max(1, …) keeps a zero size from dividing by zero.
            return new Vector3(view.x + displayPoint.x * camera.pixelWidth / Mathf.Max(1, Screen.width),
                               view.y + displayPoint.y * camera.pixelHeight / Mathf.Max(1, Screen.height),
                               displayPoint.z);
        }

        internal static Vector3 WorldToDisplay(Camera camera, Vector3 world) => ToDisplay(camera, camera.WorldToScreenPoint(world));
        internal static Ray DisplayRay(Camera camera, Vector3 display) => camera.ScreenPointToRay(ToRender(camera, display));
        internal static Vector3 DisplayToWorld(Camera camera, Vector3 display) => camera.ScreenToWorldPoint(ToRender(camera, display));
    }
}
