/*
 * Holds rigid-body state and the quaternion and vector helpers that move it. DriveMath supplies
 * clamping, axis-angle turns, heading and plane projection. DriveRigidBody keeps linear and
 * angular velocity about its world centre of mass. It applies impulses at world points through a
 * diagonal inertia expressed in body axes. It also steps orientation while holding angular
 * momentum fixed.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class DriveMath
    {
        internal static float Clamp(float v, float min, float max) { return Math.Max(min, Math.Min(max, v)); }
        internal static float Move(float a, float b, float delta) { return a + Clamp(b - a, -delta, delta); }
        internal static Quaternion Normalize(Quaternion q)
        {
            float s = 1f / (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x * s, q.y * s, q.z * s, q.w * s);
        }
        /// <summary>
        /// Conjugate only, which is the inverse just for unit quaternions; Normalize is applied
        /// whenever Rotation is updated here.
        /// </summary>
        internal static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }
        /// <summary>
        /// Converts a rotation vector, axis times angle in radians, to a quaternion; near-zero
        /// angles return identity to avoid dividing by zero.
        /// </summary>
        internal static Quaternion Turn(Vector3 rotation)
        {
            float angle = rotation.magnitude;
            if (angle < 1e-8f) return Quaternion.identity;
            float scale = (float)Math.Sin(angle * .5) / angle;
            return new Quaternion(rotation.x * scale, rotation.y * scale, rotation.z * scale, (float)Math.Cos(angle * .5));
        }
        internal static float Yaw(Quaternion q) { Vector3 v = q * Vector3.forward; return (float)Math.Atan2(v.x, v.z); }
        /// <summary>
        /// Strips the component along normal, which must be unit length; for example, (1,2,0) with
        /// up gives (1,0,0).
        /// </summary>
        internal static Vector3 Plane(Vector3 v, Vector3 normal) { return v - normal * Vector3.Dot(v, normal); }
    }
    internal sealed class DriveRigidBody
    {
        internal Vector3 Position = Vector3.zero;
        internal Quaternion Rotation = Quaternion.identity;
        internal Vector3 Velocity = Vector3.zero;
        internal Vector3 AngularVelocity = Vector3.zero;
        internal float Mass = 1200f;
        internal Vector3 Inertia = new Vector3(1600f, 1900f, 550f);
        internal Vector3 Center = Vector3.zero;
        /// <summary>
        /// Position is the centre of mass; Origin is the body-frame origin found by removing the
        /// rotated Center offset, and setting it moves Position to match.
        /// </summary>
        internal Vector3 Origin { get { return Position - Rotation * Center; }
            set { Position = value + Rotation * Center; } }
        internal readonly DriveSweepHit[] Contacts = new DriveSweepHit[64];

        internal Vector3 PointVelocity(Vector3 point) { return Velocity + Vector3.Cross(AngularVelocity, point - Position); }
        /// <summary>
        /// Rotates into body axes, divides by each diagonal inertia term and rotates back, giving
        /// inverse inertia times a world vector.
        /// </summary>
        internal Vector3 InverseInertia(Vector3 world)
        {
            Vector3 local = DriveMath.Inverse(Rotation) * world;
            return Rotation * new Vector3(local.x / Inertia.x, local.y / Inertia.y, local.z / Inertia.z);
        }

        /// <summary>
        /// Inverse mass felt along direction at point: 1/Mass plus the rotational share from the
        /// lever arm r.
        /// </summary>
        internal float EffectiveInverseMass(Vector3 point, Vector3 direction)
        {
            Vector3 r = point - Position;
            return 1f / Mass + Vector3.Dot(direction, Vector3.Cross(InverseInertia(Vector3.Cross(r, direction)), r));
        }

        internal void Impulse(Vector3 impulse, Vector3 point)
        {
            Velocity += impulse / Mass;
            AngularVelocity += InverseInertia(Vector3.Cross(point - Position, impulse));
        }

        /// <summary>
        /// Computes world angular momentum first. It rotates half a step, reads angular velocity
        /// from that momentum in the half-step frame, and takes the full step with it. It then
        /// rederives angular velocity from the same momentum, so spin about unequal axes changes
        /// direction as the body turns.
        /// </summary>
        internal void AdvanceRotation(float dt)
        {
            Vector3 oldLocal = DriveMath.Inverse(Rotation) * AngularVelocity;
            Vector3 angularMomentum = Rotation * Vector3.Scale(Inertia, oldLocal);
            Quaternion half = DriveMath.Normalize(DriveMath.Turn(AngularVelocity * (dt * .5f)) * Rotation);
            Vector3 localMomentum = DriveMath.Inverse(half) * angularMomentum;
            Vector3 midpointLocal = half * new Vector3(localMomentum.x / Inertia.x,
                localMomentum.y / Inertia.y, localMomentum.z / Inertia.z);
            Rotation = DriveMath.Normalize(DriveMath.Turn(midpointLocal * dt) * Rotation);
            AngularVelocity = InverseInertia(angularMomentum);
        }

        /// <summary>
        /// Translational plus rotational kinetic energy, with angular velocity taken into body axes
        /// so the diagonal inertia applies.
        /// </summary>
        internal double Energy
        {
            get
            {
                Vector3 angular = DriveMath.Inverse(Rotation) * AngularVelocity;
                return .5 * (Mass * Velocity.sqrMagnitude + Vector3.Dot(angular, Vector3.Scale(Inertia, angular)));
            }
        }
    }
}
