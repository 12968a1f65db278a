/*
 * Per-wheel record with plain mutable fields and no behaviour. Radius, Friction, Width and
 * MaxCompression start at 0.32, 1, 0.22 and 0.18. Every other field starts at zero, false or a
 * zero vector until code outside this class writes it.
 */
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal sealed class DriveWheel
    {
        internal float Radius = .32f;
        internal float Friction = 1f;
        internal Vector3 Center;
        internal Vector3 Point;
        internal Vector3 Normal;
        internal Vector3 Forward;
        internal Vector3 Side;
        internal Vector3 SurfaceVelocity;
        internal float Compression;
        internal float Load;
        internal float Omega;
        internal float Spin;
        internal float LongImpulse;
        internal float SideImpulse;
        internal float BrakeImpulse;
        internal float BrakeLimit;
        internal float InverseInertia;
        internal float LongSoftness;
        internal float SideSoftness;
        internal float LongDenominator;
        internal float SideDenominator;
        internal float SpringBias;
        internal float SpringSoftness;
        internal float SpringDenominator;
        internal float LongBodyInverse;
        internal float SideBodyInverse;
        internal float CrossBodyInverse;
        internal float Width = .22f;
        internal float MaxCompression = .18f;
        internal bool Contact;
        internal float Smoke;
        internal bool SquealSurface;
    }
}
