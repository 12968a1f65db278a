using System;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Binds a light or a pose actor to a parent: "World" (no parent), "Actor" (an actor or one of
    /// its bones), "Object" (a scene object), "Vehicle" (the driver seat of a driveable object) or a
    /// passenger seat kind (VehicleSeatData). Saved in world edits and demo projects; the Last*,
    /// Resolved and RetryAt fields are runtime state only.
    /// </summary>
    [Serializable]
    public sealed class SPTVFXLightAttachment
    {
        public string Kind = "World";
        public string ActorId;
        public string BonePath;
        public string ObjectKey;
        public string ObjectPath;
        public string TargetName;
        /// <summary>
        /// Off: only the parent's position moves the child. On: the parent's rotation turns it too.
        /// </summary>
        public bool FollowRotation;
        /// <summary>
        /// The authored pose at bind time; authored changes after binding are applied relative to it.
        /// </summary>
        public DemoVector3 ReferencePosition;
        public DemoQuaternion ReferenceRotation = (DemoQuaternion)Quaternion.identity;
        /// <summary>
        /// The bound placement in the parent's frame (position and rotation only when following
        /// rotation).
        /// </summary>
        public DemoVector3 OffsetPosition;
        public DemoQuaternion OffsetRotation = (DemoQuaternion)Quaternion.identity;

        [JsonIgnore, NonSerialized] internal Vector3 LastPosition;
        [JsonIgnore, NonSerialized] internal Quaternion LastRotation = Quaternion.identity;
        [JsonIgnore, NonSerialized] internal bool Resolved;
        [JsonIgnore, NonSerialized] internal float RetryAt;

        /// <summary>
        /// A copy for undo and project clones; the runtime resolve state starts fresh.
        /// </summary>
        internal SPTVFXLightAttachment Copy()
        {
            var copy = (SPTVFXLightAttachment)MemberwiseClone();
            copy.Resolved = false;
            copy.RetryAt = 0f;
            return copy;
        }
    }

    /// <summary>
    /// Maps between authored poses and world poses of an attached child. With parent pose (P, R),
    /// F = R when following rotation and identity otherwise, and L = F * OffsetRotation *
    /// ReferenceRotation⁻¹: world = P + F * OffsetPosition + L * (authored - ReferencePosition) and
    /// worldRotation = L * authoredRotation. Binding chooses the offsets so that the current
    /// authored pose lands exactly on the placement to keep.
    /// </summary>
    internal static class LightAttachmentMath
    {
        /// <summary>
        /// True inverse, also for the non-unit quaternions a demo file may hold; a zero quaternion
        /// gives identity.
        /// </summary>
        internal static Quaternion Inverse(Quaternion q)
        {
            float norm = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (norm <= 0f || float.IsNaN(norm) || float.IsInfinity(norm)) return Quaternion.identity;
            return new Quaternion(-q.x / norm, -q.y / norm, -q.z / norm, q.w / norm);
        }

        private static Quaternion Frame(SPTVFXLightAttachment binding, Quaternion parentRotation)
            => binding.FollowRotation ? parentRotation : Quaternion.identity;

        private static Quaternion Local(SPTVFXLightAttachment binding, Quaternion parentRotation)
            => Frame(binding, parentRotation) * (Quaternion)binding.OffsetRotation * Inverse((Quaternion)binding.ReferenceRotation);

        /// <summary>
        /// Stores the authored pose as the reference and the placement to keep as the offset from
        /// the parent. A "World" binding keeps the placement at the origin frame.
        /// </summary>
        internal static void Bind(SPTVFXLightAttachment binding, Vector3 parentPosition, Quaternion parentRotation,
            Vector3 authoredPosition, Quaternion authoredRotation, Vector3 keepPosition, Quaternion keepRotation)
        {
            if (binding.Kind == "World")
            {
                parentPosition = Vector3.zero;
                parentRotation = Quaternion.identity;
            }
            Quaternion frame = Inverse(Frame(binding, parentRotation));
            binding.ReferencePosition = authoredPosition;
            binding.ReferenceRotation = authoredRotation;
            binding.OffsetPosition = frame * (keepPosition - parentPosition);
            binding.OffsetRotation = frame * keepRotation;
            binding.LastPosition = parentPosition;
            binding.LastRotation = parentRotation;
        }

        internal static void ToWorld(SPTVFXLightAttachment binding, Vector3 parentPosition, Quaternion parentRotation,
            Vector3 authoredPosition, Quaternion authoredRotation, out Vector3 position, out Quaternion rotation)
        {
            Quaternion local = Local(binding, parentRotation);
            position = parentPosition + Frame(binding, parentRotation) * (Vector3)binding.OffsetPosition +
                local * (authoredPosition - (Vector3)binding.ReferencePosition);
            rotation = local * authoredRotation;
        }

        internal static void ToAuthored(SPTVFXLightAttachment binding, Vector3 parentPosition, Quaternion parentRotation,
            Vector3 position, Quaternion rotation, out Vector3 authoredPosition, out Quaternion authoredRotation)
        {
            Quaternion inverse = Inverse(Local(binding, parentRotation));
            authoredPosition = (Vector3)binding.ReferencePosition + inverse *
                (position - parentPosition - Frame(binding, parentRotation) * (Vector3)binding.OffsetPosition);
            authoredRotation = inverse * rotation;
        }

        /// <summary>
        /// An attached light follows its parent unless it is the selection being dragged with the
        /// gizmo, where the drag owns the transform until the button is released.
        /// </summary>
        internal static bool ShouldApplyFollow(bool attached, bool selected, bool dragging, bool mouseHeld)
            => attached && !(selected && dragging && mouseHeld);
    }
}
