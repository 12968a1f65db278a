/*
 * Rejects an actor-pose track's attachment when its kind, keys, string lengths, or reference and
 * offset transforms fall outside accepted limits.
 */
using UnityEngine;

namespace QUADENIA.MELVERIO {
	internal static class ActorAttachmentData {
		internal static void Validate(DemoTimelineTrack track) {
			var a = track.ActorAttachment; if (a == null) return;
			if (track.Kind != DemoTrackKind.ActorPose || string.IsNullOrEmpty(track.TargetKey) || (a.Kind != "World" && !VehicleDriverData.IsObject(a)) || (VehicleDriverData.IsObject(a) && string.IsNullOrEmpty(a.ObjectKey)) || VehicleSeatData.IsSeated(a.Kind) && !a.FollowRotation || a.ObjectKey?.Length>4096 || a.ObjectPath?.Length>4096 || a.TargetName?.Length>512 || !SPTVFXDemoController.FinitePoseVector((Vector3)a.ReferencePosition) || !SPTVFXDemoController.FinitePoseVector((Vector3)a.OffsetPosition) || !ValidRotation(a.ReferenceRotation) || !ValidRotation(a.OffsetRotation)) throw new System.IO.InvalidDataException("Invalid actor attachment.");
		}
		private static bool ValidRotation(DemoQuaternion q) {
			// The sum is taken in double so large components cannot overflow. The quaternion need
			// not be unit length; its squared norm only has to lie between 1e-6 and 100.
			double n=(double)q.X*q.X+(double)q.Y*q.Y+(double)q.Z*q.Z+(double)q.W*q.W; return !double.IsNaN(n)&&!double.IsInfinity(n)&&n>1e-6&&n<100.0;
		}
	}
}
