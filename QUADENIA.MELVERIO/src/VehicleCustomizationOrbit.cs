/*
 * Holds orbit camera state and advances it per frame. Dragging turns yaw and pitch, and after 1.8
 * idle seconds with Auto and allowAuto set, yaw spins at 9°/s. Zoom scales distance exponentially
 * within 0.8–30. Fit gives a distance that frames a sphere of the given radius.
 */
using System;

namespace QUADENIA.MELVERIO {
    internal sealed class VehicleCustomizationOrbit {
        internal float Yaw = 145f, Pitch = 14f, Distance = 8f, Idle;
        internal bool Auto = true;

        internal void Step(float dt, float dx, float dy, float zoom, bool dragging, bool allowAuto) {
            dt = Math.Max(0f, Math.Min(0.05f, dt));
            Idle = dragging || zoom != 0f ? 0f : Idle + dt;
            if (dragging) {
                Yaw += dx * 0.22f;
                Pitch = Math.Max(-10f, Math.Min(70f, Pitch - dy * 0.18f));
            } else if (Auto && allowAuto && Idle >= 1.8f) Yaw += dt * 9f;
            Yaw = (Yaw % 360f + 360f) % 360f;
            // Zoom multiplies by exp(-0.15·zoom): zoom 1 turns 8 into about 6.89, and zoom -1
            // turns 8 into about 9.29.
            Distance = Math.Max(0.8f, Math.Min(30f, Distance * (float)Math.Exp(-zoom * 0.15f)));
        }

        internal static float Fit(float radius, float fov, float aspect, float visibleWidth) {
            var half = Math.Atan(Math.Tan(fov * Math.PI / 360) * Math.Min(1f, aspect * Math.Max(0.15f, visibleWidth)));
            return Math.Max(2f, (float)(radius / Math.Sin(half)) * 1.15f);
        }
    }
}
