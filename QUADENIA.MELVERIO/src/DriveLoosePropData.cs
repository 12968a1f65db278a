using System;
using UnityEngine;

namespace QUADENIA.MELVERIO;

internal static class DriveLoosePropData
{
    internal static bool Cone(string name)
    {
        string lower = (name ?? "").ToLowerInvariant();
        // Fixture/lamp names contain "cone" but are not loose traffic props.
        if (lower.Contains("light") || lower.Contains("fixture")) return false;
        return lower.Contains("road_cone") || lower.Contains("roadcone") || lower.Contains("traffic_cone") ||
            lower.Contains("trafficcone") || lower == "cone" || lower.StartsWith("cone_");
    }
    internal static void Push(DriveRigidBody car, DriveRigidBody prop, Vector3 point, Vector3 normal)
    {
        // Closing speed along the normal; zero or positive means the bodies are separating, so no
        // push.
        float relative = Vector3.Dot(car.PointVelocity(point) - prop.PointVelocity(point), normal);
        if (relative >= 0) return;
        // Respect both masses and cap the impulse relative to the prop's own mass.
        float impulse = Math.Min(prop.Mass * 18, -relative / (car.EffectiveInverseMass(point, normal) + prop.EffectiveInverseMass(point, normal)));
        car.Impulse(normal * impulse, point);
        prop.Impulse(-normal * impulse, point);
    }
}
