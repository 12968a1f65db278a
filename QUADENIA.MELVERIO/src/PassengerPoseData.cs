/*
 * Converts passenger poses between frames. Rebase takes a key pose out of its old base's frame and
 * writes it into a copy of the seated pose. ToWorld then places a pose on a car, changing it in
 * place by scaling, rotating and offsetting it.
 */
using System;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class PassengerPoseData
    {
        /// <summary>Re-expresses a key pose, relative to its old base, in the seated pose's basis.</summary>
        internal static DemoActorPoseState Rebase(DemoActorPoseState seated, DemoActorPoseState oldBase, DemoActorPoseState key)
        {
            // Starts from seated.Copy(). A null key returns that copy unchanged.
            var result = seated.Copy(); if (key == null) return result;
            result.Visible = key.Visible;
            // Removes the old base's offset by subtracting its position, then undoes its rotation
            // by applying the inverse rotation.
            result.Position = (DemoVector3)(LightAttachmentMath.Inverse((Quaternion)oldBase.Rotation) * ((Vector3)key.Position - (Vector3)oldBase.Position));
            result.Rotation = (DemoQuaternion)(LightAttachmentMath.Inverse((Quaternion)oldBase.Rotation) * (Quaternion)key.Rotation);
            // Scale becomes a ratio to the old base, with the divisor floored at 0.0001. A zero
            // base scale with key scale 2 gives 2 / 0.0001 = 20000 instead of a division by zero.
            result.Scale = key.Scale / Math.Max(.0001f, oldBase.Scale);
            var oldBones = oldBase.BoneLookup(); var keyBones = key.BoneLookup();
            // Only bones already in the seated pose are updated. Key bones it lacks are ignored,
            // and seated bones missing from the key keep their values.
            foreach (var bone in result.Bones)
            {
                if (!keyBones.TryGetValue(bone.Path, out var target)) continue;
                // If the old base has this bone, the key's change from it is applied to the seated
                // bone. Otherwise there is no change to take, and the key's values are copied
                // directly.
                if (oldBones.TryGetValue(bone.Path, out var oldBone))
                {
                    // Position adds the difference, and rotation becomes seated * inverse(old) *
                    // key. Scale uses a per-axis ratio, so seated x 1, key 1.5 and old 0.5 give 3.
                    bone.Position = (DemoVector3)((Vector3)bone.Position + (Vector3)target.Position - (Vector3)oldBone.Position);
                    bone.Rotation = (DemoQuaternion)((Quaternion)bone.Rotation * LightAttachmentMath.Inverse((Quaternion)oldBone.Rotation) * (Quaternion)target.Rotation);
                    var scale = (Vector3)bone.Scale; var targetScale = (Vector3)target.Scale; var oldScale = (Vector3)oldBone.Scale;
                    bone.Scale = (DemoVector3)new Vector3(scale.x * targetScale.x / Math.Max(.0001f, oldScale.x), scale.y * targetScale.y / Math.Max(.0001f, oldScale.y), scale.z * targetScale.z / Math.Max(.0001f, oldScale.z));
                }
                else { bone.Position = target.Position; bone.Rotation = target.Rotation; bone.Scale = target.Scale; }
            }
            return result;
        }

        internal static void ToWorld(DemoActorPoseState pose, Vector3 origin, Quaternion rotation, Quaternion carRotation, float carScale, float bodyScale)
        {
            if (pose == null) return;
            // Position is scaled by carScale, rotated by carRotation and offset by origin.
            // Rotation instead uses the separate rotation argument. Body scale multiplies only the
            // pose's own scale.
            pose.Position = (DemoVector3)(origin + carRotation * ((Vector3)pose.Position * carScale));
            pose.Rotation = (DemoQuaternion)(rotation * (Quaternion)pose.Rotation);
            pose.Scale *= bodyScale * carScale; pose.Grounded = false;
        }
    }
}
