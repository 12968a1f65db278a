/*
 * Gets a tipped body back onto its wheels. Begin checks for ground below the body, picks an
 * upright target orientation that keeps only the current heading, and picks a height that clears
 * the hull. While Active, each Step call pulls angular velocity toward that orientation and
 * vertical velocity toward that height, with each change capped per call. Begin must run first: it
 * sets _target, _height and Age, which Step reads, and it refuses to start again while a righting
 * is still Active.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal sealed class DriveRighting
    {
        internal bool Active { get; private set; }
        internal float Age { get; private set; }

        private float _height;
        private Quaternion _target;

        /// <summary>
        /// Fails and changes nothing if a righting is already active, if hull or road is null, if a
        /// 5 m downward probe from 0.25 m above Position misses, or if the hit normal's y is below
        /// 0.3.
        /// </summary>
        internal bool Begin(DriveRigidBody body, DriveHullPart[] hull, IDriveRoadQuery road)
        {
            DriveRoadHit hit;
            if (Active || hull == null || road == null ||
                !road.Road(body.Position + Vector3.up * 0.25f, Vector3.down, 5f, out hit) || hit.Normal.y < .3f) return false;
            Vector3 forward = DriveMath.Plane(body.Rotation * Vector3.forward, Vector3.up);
            // With the nose nearly vertical, its flat projection gives no usable heading, so the
            // flattened right axis crossed with up supplies one.
            if (forward.sqrMagnitude < .05f) forward = Vector3.Cross(DriveMath.Plane(body.Rotation * Vector3.right, Vector3.up), Vector3.up);
            _target = DriveMath.Turn(Vector3.up * (float)Math.Atan2(forward.x, forward.z));
            float radius = 0f;
            foreach (DriveHullPart part in hull) for (int i = 0; i < 8; i++)
                radius = Math.Max(radius, (DriveBodyCollision.Sample(part, i) - body.Center).magnitude);
            // With the nose within 0.2 of level, the radius is measured again using only the world
            // x and y of each sample offset.
            if (Math.Abs((body.Rotation * Vector3.forward).y) < .2f)
            {
                radius = 0f;
                for (int i = 0; i < hull.Length; i++) for (int j = 0; j < 8; j++)
                {
                    Vector3 offset = DriveBodyCollision.Sample(hull[i], j) - body.Center;
                    radius = Math.Max(radius, (float)Math.Sqrt(offset.x * offset.x + offset.y * offset.y));
                }
            }
            // Never lowers the body: ground at 0 with radius 1.5 gives 1.68, but a body already at
            // 2 keeps 2.
            _height = Math.Max(body.Position.y, hit.Point.y + radius + .18f);
            Age = 0f;
            Active = true;
            return true;
        }

        internal void Step(DriveRigidBody body, float dt)
        {
            if (!Active) return;
            Age += dt;
            Quaternion error = DriveMath.Normalize(_target * DriveMath.Inverse(body.Rotation));
            // Flipping the sign picks the shorter of the two equivalent rotations, so the angle
            // below is at most pi.
            if (error.w < 0f) error = new Quaternion(-error.x, -error.y, -error.z, -error.w);
            Vector3 vector = new Vector3(error.x, error.y, error.z);
            float angle = 2f * (float)Math.Atan2(vector.magnitude, Math.Max(0f, error.w));
            // The correction is phased in: the argument is 0 at Age 0.5 s and reaches 1 at 1.1 s.
            float strength = DriveTireResponse.Smooth((Age - .5f) / .6f);
            Vector3 command = (vector.sqrMagnitude < 1e-10f ? Vector3.zero :
                vector.normalized * Math.Min(2.3f, angle * 3.5f) * strength) - body.AngularVelocity;
            float limit = 8f * dt;
            body.AngularVelocity += command * (command.magnitude > limit ? limit / command.magnitude : 1f);
            float lift = DriveMath.Clamp((_height - body.Position.y) * 4f, -1.2f, 1.8f);
            Vector3 climb = new Vector3(0f, lift, 0f) - body.Velocity;
            limit = 16f * dt;
            body.Velocity += climb * (climb.magnitude > limit ? limit / climb.magnitude : 1f);
            float horizontal = DriveMath.Plane(body.Velocity, Vector3.up).magnitude;
            // && binds tighter than ||, so this ends at 5 s regardless, or after 2 s once nearly
            // upright, barely spinning and moving under 0.35 m/s sideways.
            if (Age > 2f && angle < .025f && body.AngularVelocity.magnitude < .12f && horizontal < .35f || Age >= 5f) Active = false;
        }
    }
}
