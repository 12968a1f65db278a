using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Moves a drive rigid body through one step against the scene: contact impulses (with
    /// friction) from the contact manifold, a swept turn, a swept slide along whatever the move
    /// hits, and finally a push out of any remaining overlap.
    /// </summary>
    internal static class DriveContactSolver
    {
        private const float Skin = 0.015f;
        private const float Restitution = 0.05f;
        private const float Friction = 0.8f;
        private const int ImpulseIterations = 4;
        private const int SlideIterations = 4;
        /// <summary>At most this much overlap is removed in one step, so a deep start does not pop.</summary>
        private const float MaxPushOut = 0.12f;

        internal static void Move(DriveRigidBody body, IDriveCollisionQuery query, float dt)
        {
            if (dt <= 0f) return;
            if (query == null)
            {
                body.Position += body.Velocity * dt;
                body.AdvanceRotation(dt);
                return;
            }

            if (query is IDriveContactQuery manifold)
            {
                int count = Math.Min(body.Contacts.Length, manifold.Contacts(body.Origin, body.Rotation, body.Contacts));
                for (int iteration = 0; iteration < ImpulseIterations; iteration++)
                    for (int i = 0; i < count; i++)
                        ResolveContact(body, body.Contacts[i], dt);
            }

            Turn(body, query as IDriveRotationQuery, dt);
            Slide(body, query, dt);

            if (query.Penetration(body.Origin, body.Rotation, out DriveSweepHit overlap) && overlap.Depth > 0f)
            {
                body.Position += overlap.Normal * Math.Min(MaxPushOut, overlap.Depth);
                float into = Vector3.Dot(body.Velocity - overlap.SurfaceVelocity, overlap.Normal);
                if (into < 0f) body.Velocity -= overlap.Normal * into;
            }
        }

        /// <summary>
        /// Velocity impulse at one contact. A contact still apart by a gap lets the body close the
        /// gap this step but no more (speculative contact); an overlapping one also bounces a little.
        /// Friction is limited to the friction coefficient times the normal impulse.
        /// </summary>
        private static void ResolveContact(DriveRigidBody body, DriveSweepHit contact, float dt)
        {
            Vector3 normal = contact.Normal;
            if (normal.sqrMagnitude < 1e-8f) return;
            normal.Normalize();
            Vector3 relative = body.PointVelocity(contact.Point) - contact.SurfaceVelocity;
            float approach = Vector3.Dot(relative, normal);
            float allowed = contact.Depth < 0f ? -contact.Depth / dt : 0f;
            if (approach >= -allowed) return;
            float k = body.EffectiveInverseMass(contact.Point, normal);
            if (k <= 0f) return;
            float bounce = contact.Depth > 0f ? Restitution : 0f;
            float normalImpulse = -(approach + allowed) * (1f + bounce) / k;
            body.Impulse(normal * normalImpulse, contact.Point);

            Vector3 tangent = relative - normal * approach;
            float slip = tangent.magnitude;
            if (slip < 1e-5f) return;
            tangent /= slip;
            float kt = body.EffectiveInverseMass(contact.Point, tangent);
            if (kt <= 0f) return;
            float frictionImpulse = Math.Min(slip / kt, Friction * normalImpulse);
            body.Impulse(-tangent * frictionImpulse, contact.Point);
        }

        /// <summary>
        /// Advances the rotation; when the turn would run into something, only the free part of it
        /// is kept and the spin into the obstacle is taken out at the hit point.
        /// </summary>
        private static void Turn(DriveRigidBody body, IDriveRotationQuery query, float dt)
        {
            Quaternion start = body.Rotation;
            Vector3 startOrigin = body.Origin;
            Vector3 angular = body.AngularVelocity;
            body.AdvanceRotation(dt);
            if (query == null) return;
            Quaternion end = body.Rotation;
            Vector3 endOrigin = body.Origin;
            if (!query.SweepRotation(startOrigin, start, endOrigin, end, out float fraction, out DriveSweepHit hit)) return;
            // The turn is kept up to just short of the hit, about the centre of mass.
            body.Rotation = DriveMath.Normalize(Quaternion.Slerp(start, end, Math.Max(0f, fraction * 0.9f)));
            body.AngularVelocity = angular;
            Vector3 normal = hit.Normal.sqrMagnitude > 1e-8f ? hit.Normal.normalized : Vector3.up;
            float approach = Vector3.Dot(body.PointVelocity(hit.Point) - hit.SurfaceVelocity, normal);
            float k = body.EffectiveInverseMass(hit.Point, normal);
            if (approach < 0f && k > 0f) body.Impulse(normal * (-approach / k), hit.Point);
        }

        /// <summary>
        /// Moves the body along its velocity, stopping a skin short of each hit and sliding the rest
        /// of the move along the hit surface, which also takes the velocity into the surface away.
        /// </summary>
        private static void Slide(DriveRigidBody body, IDriveCollisionQuery query, float dt)
        {
            Vector3 motion = body.Velocity * dt;
            for (int iteration = 0; iteration < SlideIterations && motion.sqrMagnitude > 1e-12f; iteration++)
            {
                if (!query.Sweep(body.Origin, motion, body.Rotation, out DriveSweepHit hit))
                {
                    body.Position += motion;
                    return;
                }
                float length = motion.magnitude;
                float travel = Mathf.Clamp(hit.Distance - Skin, 0f, length);
                body.Position += motion * (travel / length);
                Vector3 normal = hit.Normal.sqrMagnitude > 1e-8f ? hit.Normal.normalized : -motion / length;
                float into = Vector3.Dot(body.Velocity - hit.SurfaceVelocity, normal);
                if (into < 0f) body.Velocity -= normal * (into * (1f + Restitution));
                Vector3 remaining = motion * (1f - travel / length);
                float remainingInto = Vector3.Dot(remaining, normal);
                motion = remainingInto < 0f ? remaining - normal * remainingInto : remaining;
            }
        }
    }
}
