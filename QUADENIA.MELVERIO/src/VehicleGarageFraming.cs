/*
 * Finds the camera distance at which a box with half extents x, y, z fits the view at the given
 * yaw and pitch. Each of the 8 corners is rotated into camera space. The distance must put the
 * corner inside the half-FOV tangent, scaled by the width and height fractions. The result is at
 * least 0.8, gains a 6% margin and is capped at 30.
 */
using System;

namespace QUADENIA.MELVERIO {
    internal static class VehicleGarageFraming {
        internal static float Distance(float x, float y, float z, float yaw, float pitch,
                                       float fov, float aspect, float width, float height) {
            var sy = Math.Sin(yaw * Math.PI / 180); var cy = Math.Cos(yaw * Math.PI / 180);
            var sp = Math.Sin(pitch * Math.PI / 180); var cp = Math.Cos(pitch * Math.PI / 180);
            var tan = Math.Tan(fov * Math.PI / 360);
            var hFov = tan * Math.Max(0.1, aspect * width);
            var vFov = tan * Math.Max(0.1, height);
            double d = 0.8;
            // Bit 0 of i picks the sign of x, bit 1 the sign of y and bit 2 the sign of z, so i =
            // 5 is corner (x, -y, z).
            for (var i = 0; i < 8; i++) {
                var px = i % 2 == 0 ? -x : x;
                var py = (i & 2) == 0 ? -y : y;
                var pz = (i & 4) == 0 ? -z : z;
                var rx = cy * px - sy * pz;
                var ry0 = sy * px + cy * pz;
                var ry = cp * py + sp * ry0;
                var rz = -sp * py + cp * ry0;
                d = Math.Max(d, Math.Max(Math.Abs(rx) / hFov - rz, Math.Abs(ry) / vFov - rz));
            }
            return (float)Math.Min(30, d * 1.06); // 6% margin
        }
    }
}
