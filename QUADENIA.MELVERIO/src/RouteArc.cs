/*
 * Small relay components pass Unity EventSystem pointer callbacks and the LateUpdate and OnDisable
 * messages on to assignable delegates, filtering pointer events by mouse button. SceneLight wraps
 * a Unity Light or one of the modded TubeLight, AreaLight or AdvancedLight components behind one
 * read and write surface. Callers list lights under a root or across every loaded scene, then read
 * type, intensity, color, range, angle and position. They push edited values back through Apply,
 * which writes each field only where that backend has it.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QUADENIA.MELVERIO {
internal sealed class SceneExplorerPointer : MonoBehaviour, IPointerClickHandler {
    internal Action<PointerEventData> Click;
    /// <summary>
    /// Only right-button clicks reach Click; other buttons are dropped.
    /// </summary>
    public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Right) Click?.Invoke(e); }
}
internal sealed class SceneExplorerDrag : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
    internal Action<PointerEventData> Press, Begin, Drag, End;
    public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Press?.Invoke(e); }
    /// <summary>
    /// Clearing eligibleForClick keeps the press that starts a left drag from also counting as a
    /// click on release. Non-left drags never call Begin, but Drag and End still forward for any
    /// button.
    /// </summary>
    public void OnBeginDrag(PointerEventData e) { if (e.button != PointerEventData.InputButton.Left) return; e.eligibleForClick = false; Begin?.Invoke(e); }
    public void OnDrag(PointerEventData e) { Drag?.Invoke(e); }
    public void OnEndDrag(PointerEventData e) { End?.Invoke(e); }
}
internal sealed class SceneExplorerDragPreview : MonoBehaviour {
    internal Action Tick, Cancel;
    void LateUpdate() { Tick?.Invoke(); }
    /// <summary>
    /// Cancel fires whenever the component or its object is disabled, so a preview in progress is
    /// dropped rather than left pending.
    /// </summary>
    void OnDisable() { Cancel?.Invoke(); }
}
// Uniform view over Unity and modded light components. Unity lights keep their native
// type and intensity unit; the advanced light folds its HDR color back into plain
// intensity and color, which is all the view displays or ever reapplies.
internal sealed class SceneLight {
    internal readonly Behaviour Source;
    internal SceneLight(Behaviour source) { Source = source; }
    internal string name => Source.name;
    internal Transform transform => Source.transform;
    /// <summary>
    /// Anything that is not a Light, TubeLight or AreaLight reports as Advanced, which matches the
    /// four kinds Wrap and the listing methods accept.
    /// </summary>
    internal string Backend => Source is Light ? "Unity" : Source is TubeLight ? "Tube"
                : Source is AreaLight ? "Area" : "Advanced";
    internal string Type {
        get {
            if (Source is Light unity) return unity.type.ToString();
            if (Source is AdvancedLight advanced) return "Advanced " + advanced.LightType;
            return Backend;
        }
    }
    internal bool Enabled => Source.enabled;
    internal float Intensity => Source is Light unity ? unity.intensity
                : Source is BaseLight mod ? mod.m_Intensity : Mathf.Max(0, ((AdvancedLight)Source).Color.maxColorComponent);
    internal Color Color => Source is Light unity ? unity.color
                : Source is TubeLight tube ? tube.m_Color : Source is AreaLight area ? area.m_Color
                : Intensity > 0 ? ((AdvancedLight)Source).Color / Intensity : Color.white;
    internal float Range => Source is Light unity ? unity.range
                : Source is TubeLight tube ? tube.m_Range : Source is AreaLight area ? area.depth : ((AdvancedLight)Source).Radius;
    internal float Angle => Source is Light unity ? unity.spotAngle
                : Source is AreaLight area ? area.m_Angle : 0f;
    internal Vector3 Position => Source is AdvancedLight advanced && advanced.LightPosition != null
                ? advanced.LightPosition.position : transform.position;
    internal static SceneLight Wrap(Component source) =>
        source is Light || source is AreaLight || source is TubeLight || source is AdvancedLight ? new SceneLight((Behaviour)source) : null;
    internal static SceneLight[] Children(Transform root) {
        var all = root.GetComponentsInChildren<Light>(true).Cast<Behaviour>()
            .Concat(root.GetComponentsInChildren<AreaLight>(true))
            .Concat(root.GetComponentsInChildren<TubeLight>(true))
            .Concat(root.GetComponentsInChildren<AdvancedLight>(true))
            .Where(c => c.GetComponentInParent<ScreenMediaHelper>() == null);
        return all.Select(c => new SceneLight(c)).ToArray();
    }
    // Every light in a loaded scene, not only those under one root.
    internal static SceneLight[] Loaded() {
        // FindObjectsOfTypeAll also returns assets and objects outside scenes; the scene checks
        // keep only components in a valid, loaded scene.
        var all = Resources.FindObjectsOfTypeAll<Light>().Cast<Behaviour>()
            .Concat(Resources.FindObjectsOfTypeAll<AreaLight>())
            .Concat(Resources.FindObjectsOfTypeAll<TubeLight>())
            .Concat(Resources.FindObjectsOfTypeAll<AdvancedLight>())
            .Where(c => c != null && c.gameObject.scene.IsValid() && c.gameObject.scene.isLoaded)
            .Where(c => c.GetComponentInParent<ScreenMediaHelper>() == null);
        return all.Select(c => new SceneLight(c)).ToArray();
    }
    internal void Apply(string type, float intensity, float range, float angle, Color color, bool enabled) {
        if (Source is Light unity) {
            // A type string that does not parse leaves the Unity light type as it was, while the
            // other values are still applied.
            if (Enum.TryParse(type, out LightType parsed)) unity.type = parsed;
            unity.intensity = intensity; unity.range = range; unity.spotAngle = angle; unity.color = color;
        } else if (Source is TubeLight tube) {
            tube.m_Intensity = intensity; tube.m_Range = range; tube.m_Color = color;
        } else if (Source is AreaLight area) {
            area.m_Intensity = intensity; area.depth = range; area.m_Angle = angle; area.m_Color = color;
        } else if (Source is AdvancedLight advanced) {
            advanced.Radius = range;
            // This reverses the split done by Intensity and Color: (1, 0.5, 0.25) at intensity 4
            // becomes (4, 2, 1), with the alpha kept from the existing color. Type and angle are
            // not used for this backend.
            Color hdr = color * intensity; hdr.a = advanced.Color.a;
            advanced.Color = hdr;
        }
        // Enabled is written only when it actually changes.
        if (Source.enabled != enabled) Source.enabled = enabled;
    }
}
}
