/*
 * Geometric tests that decide whether a target box could be seen from the camera through a large,
 * flat-ish opening box. DistanceSquared measures how far a point lies outside an axis-aligned box.
 * Structural filters out boxes whose two largest edges are too small. ThroughOpening combines both
 * with finiteness checks and a 20-unit reach limit, then compares the view cones of the two boxes'
 * bounding spheres.
 */
using EFT;
using UnityEngine;

namespace QUADENIA.MELVERIO;

internal static class DeletedOccluderPolicy
{
	internal const float CameraReach = 20f;

	internal static float DistanceSquared(Vector3 point, Bounds bounds)
	{
		// Each axis contributes only the part of the offset beyond the half-extent, so a point
		// inside the box gives 0. Example: centre at origin, extents (1,1,1), point (3,0,0) gives
		// dx=2 and a result of 4.
		Vector3 local = point - bounds.center;
		Vector3 extents = bounds.extents;
		float dx = Mathf.Max(0f, Mathf.Abs(local.x) - extents.x);
		float dy = Mathf.Max(0f, Mathf.Abs(local.y) - extents.y);
		float dz = Mathf.Max(0f, Mathf.Abs(local.z) - extents.z);
		return dx * dx + dy * dy + dz * dz;
	}

	internal static bool Structural(Bounds bounds)
	{
		if (!SPTVFXReplayVisibility.FiniteBounds(bounds)) return false;
		Vector3 size = bounds.size;
		float longestEdge = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
		float sum = size.x + size.y + size.z;
		float shortestEdge = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
		// Sum minus the largest and smallest leaves the middle edge. Example: size (4, 0.1, 1)
		// gives longest 4, shortest 0.1 and second 1.
		float secondEdge = sum - longestEdge - shortestEdge;
		// Continuing the example: second 1 ≥ 0.75 and 4×1 ≥ 2, so the box counts. A long thin rod
		// fails the first test however long it is.
		return secondEdge >= 0.75f && longestEdge * secondEdge >= 2f;
	}

	// Conservative test on bounding spheres: the target counts as seen through
	// the opening when their view cones from the camera overlap.
	internal static bool ThroughOpening(Vector3 camera, Bounds opening, Bounds target)
	{
		if (!CameraVisibilityPolicy.Finite(camera) || !Structural(opening) || !SPTVFXReplayVisibility.FiniteBounds(target)) return false;
		// Squared distances are compared, so the 20-unit reach becomes 400 and no square root is
		// needed.
		if (DistanceSquared(camera, opening) > CameraReach * CameraReach) return false;
		Vector3 openingVector = opening.center - camera;
		Vector3 targetVector = target.center - camera;
		float openingDistance = openingVector.magnitude;
		float targetDistance = targetVector.magnitude;
		float openingRadius = opening.extents.magnitude;
		float targetRadius = target.extents.magnitude;
		// The far side of the target sphere is nearer than the near side of the opening sphere, so
		// the target sits in front of the opening.
		if (targetDistance + targetRadius < openingDistance - openingRadius) return false;
		// With the camera inside either sphere the half-angle is undefined, so this case counts as
		// visible.
		if (openingDistance <= openingRadius || targetDistance <= targetRadius) return true;
		// Each sphere subtends a half-angle of asin(radius/distance); the cones
		// overlap when the angle between centres is at most the sum of both.
		float sinOpening = Mathf.Min(1f, openingRadius / openingDistance);
		float sinTarget = Mathf.Min(1f, targetRadius / targetDistance);
		float minimumCosine = Mathf.Sqrt(1f - sinOpening * sinOpening) *
			Mathf.Sqrt(1f - sinTarget * sinTarget) - sinOpening * sinTarget;
		// The minimum cosine is cos(a+b) = cos a·cos b − sin a·sin b. The normalised dot product
		// is the cosine of the angle between the centres, and a larger cosine means a smaller
		// angle.
		return Vector3.Dot(openingVector, targetVector) / (openingDistance * targetDistance) >= minimumCosine;
	}
}
