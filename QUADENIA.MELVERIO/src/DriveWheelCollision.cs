/*
 * Models a drive wheel as seven capsules and answers collision questions with them. Capsule builds
 * one slice in wheel-local space, and Top finds the highest capsule surface over a lateral and
 * forward offset. Penetration measures how far a placed capsule collider overlaps an obstacle.
 * LimitContact uses SuspensionContact to turn an upward-facing hit below the hub into a
 * straight-up contact at the bottom of the tire.
 */
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class DriveWheelCollision
    {
        /// <summary>
        /// Capsule spreads slice indices 0 to Slices - 1 evenly across the wheel.
        /// </summary>
        internal const int Slices = 7;

        internal static bool Penetration(CapsuleCollider shape, Vector3 position, Quaternion rotation,
            Collider obstacle, out Vector3 normal, out float depth)
        {
            // A disabled shape is enabled only for the query and disabled again in finally, even
            // if the call throws.
            bool disabled = !shape.enabled;
            try
            {
                if (disabled) shape.enabled = true;
                return Physics.ComputePenetration(shape, position, rotation, obstacle,
                    obstacle.transform.position, obstacle.transform.rotation, out normal, out depth);
            }
            finally { if (disabled) shape.enabled = false; }
        }

        internal static DriveTireCapsule Capsule(float radius, float width, int slice)
        {
            // The capsule radius is half the width, at least 0.02 and never above the wheel
            // radius. Example: radius 0.35 and width 0.2 give a clip radius of 0.1 and a hubByTire
            // of 0.25. Slice 0 then sits at z -0.25 with y 0, and slice 3 sits at z 0 with y
            // ±0.25, so the chord ends trace a circle.
            float clipRadius = Mathf.Min(radius, Mathf.Max(0.020f, width * 0.5f));
            float hubByTire = radius - clipRadius;
            float x = hubByTire * (2f * slice / (Slices - 1) - 1f);
            float y = Mathf.Sqrt(Mathf.Max(0f, hubByTire * hubByTire - x * x));
            return new DriveTireCapsule { A = new Vector3(0f, -y, x), B = new Vector3(0f, y, x), Radius = clipRadius };
        }

        internal static bool SuspensionContact(Vector3 point, Vector3 normal, Vector3 hub, Vector3 up, float radius)
        {
            return Vector3.Dot(normal, up) > 0.35f && Vector3.Dot(hub - point, up) > radius * 0.2f;
        }

        internal static float Top(float radius, float width, float x, float z)
        {
            float top = float.NegativeInfinity;
            for (int i = 0; i < Slices; i++)
            {
                var c = Capsule(radius, width, i);
                float az = z - c.B.z;
                float height = c.Radius * c.Radius - x * x - az * az;
                // Only the upper end sphere of each capsule is tested. A point that no capsule
                // covers leaves the result at negative infinity.
                if (height >= 0f) top = Mathf.Max(top, c.B.y + Mathf.Sqrt(height));
            }
            return top;
        }

        internal static float BumpRoom(DriveWheel wheel)
        {
            return Mathf.Max(0f, wheel.MaxCompression - wheel.Compression);
        }

        internal static DriveSweepHit LimitContact(Vector3 point, Vector3 normal, Vector3 hub, Vector3 up, float radius, float depth, float distance = 0f)
        {
            var hit = new DriveSweepHit { Point = point, Normal = normal, Depth = depth, Distance = distance };
            if (up.y > 0.7f && SuspensionContact(point, normal, hub, up, radius))
            {
                // Converts depth along the hit normal into depth along up. SuspensionContact
                // requires a dot above 0.35, which keeps the divisor away from zero. Example:
                // depth 0.01 with a dot of 0.5 gives 0.02.
                hit.Depth = depth / Vector3.Dot(normal, up);
                hit.Normal = up;
                hit.Point = hub - up * radius;
                hit.SuspensionLimit = true;
            }
            return hit;
        }
    }
}
