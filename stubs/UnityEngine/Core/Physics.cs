// Stands in for the Unity engine's physics (Physics, Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider,
// TerrainCollider, Rigidbody, RaycastHit, Collision, LayerMask, QueryTriggerInteraction). Queries answer only from the enabled
// colliders of active GameObjects in the stand-in scene, with their real shapes; a terrain collider has no heights here and is
// never hit. Rigidbodies that are not kinematic fall under gravity; there is no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private int m_Mask;
        private static readonly string[] s_Names = BuildNames();

        private static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            // The game's own collider layers, by the names its callers use.
            names[11] = "Terrain"; names[12] = "HighPolyCollider"; names[13] = "TransparentCollider"; names[14] = "DoorLowPolyCollider";
            names[15] = "Interactive"; names[16] = "Loot";
            return names;
        }

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? string.Empty : string.Empty;
        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
    }

    // A contact report; the stand-in has no collision response, so only a caller that builds one passes it on.
    public class Collision
    {
        internal readonly System.Collections.Generic.List<ContactPoint> m_Contacts = new System.Collections.Generic.List<ContactPoint>();
        public int contactCount => m_Contacts.Count;
        public ContactPoint GetContact(int index) => m_Contacts[index];
        public ContactPoint[] contacts => m_Contacts.ToArray();
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Vector3 impulse { get; internal set; }
    }

    public sealed class PhysicMaterial : Object
    {
    }

    // A solid in world space: the closest point of it to a point (the point itself when inside) and a ray test.
    internal abstract class Shape
    {
        internal abstract Vector3 Center { get; }
        internal abstract Vector3 Closest(Vector3 p);
        internal abstract bool Raycast(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal);

        // Gap between two solids (0 when they touch or overlap), by alternating projection, exact for convex solids.
        internal static float Gap(Shape a, Shape b, out Vector3 onA, out Vector3 onB)
        {
            onA = a.Center;
            onB = b.Closest(onA);
            for (int i = 0; i < 32; i++)
            {
                onA = a.Closest(onB);
                Vector3 next = b.Closest(onA);
                bool settled = (next - onB).sqrMagnitude < 1e-12f;
                onB = next;
                if (settled) break;
            }
            return (onA - onB).magnitude;
        }

        internal static bool Overlaps(Shape a, Shape b) => Gap(a, b, out _, out _) < 1e-4f;
    }

    internal sealed class SphereShape : Shape
    {
        private readonly Vector3 m_Center;
        private readonly float m_Radius;
        internal SphereShape(Vector3 center, float radius) { m_Center = center; m_Radius = radius; }
        internal override Vector3 Center => m_Center;
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - m_Center;
            return d.sqrMagnitude <= m_Radius * m_Radius ? p : m_Center + d.normalized * m_Radius;
        }
        internal override bool Raycast(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            Vector3 m = origin - m_Center;
            float b = Vector3.Dot(m, dir), c = Vector3.Dot(m, m) - m_Radius * m_Radius;
            distance = 0f;
            normal = Vector3.zero;
            if (c > 0f && b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            distance = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            if (distance > max) return false;
            normal = (origin + dir * distance - m_Center).normalized;
            return true;
        }
    }

    internal sealed class CapsuleShape : Shape
    {
        private readonly Vector3 m_A, m_B;
        private readonly float m_Radius;
        internal CapsuleShape(Vector3 a, Vector3 b, float radius) { m_A = a; m_B = b; m_Radius = radius; }
        internal override Vector3 Center => (m_A + m_B) * 0.5f;
        internal Vector3 Axis(Vector3 p)
        {
            Vector3 ab = m_B - m_A;
            float len = ab.sqrMagnitude;
            float t = len > 0f ? Mathf.Clamp01(Vector3.Dot(p - m_A, ab) / len) : 0f;
            return m_A + ab * t;
        }
        internal override Vector3 Closest(Vector3 p) => new SphereShape(Axis(p), m_Radius).Closest(p);
        internal CapsuleShape Core => new CapsuleShape(m_A, m_B, 0f);
        internal override bool Raycast(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            // March to the surface; the capsule is convex, so the signed distance never overshoots.
            distance = 0f;
            normal = Vector3.zero;
            float t = 0f;
            for (int i = 0; i < 128 && t <= max; i++)
            {
                Vector3 p = origin + dir * t;
                float d = (p - Axis(p)).magnitude - m_Radius;
                if (d < 1e-5f)
                {
                    distance = t;
                    normal = (p - Axis(p)).normalized;
                    return true;
                }
                t += d;
            }
            return false;
        }
    }

    internal sealed class BoxShape : Shape
    {
        private readonly Vector3 m_Center, m_Half;
        private readonly Quaternion m_Rotation;
        internal BoxShape(Vector3 center, Quaternion rotation, Vector3 half)
        {
            m_Center = center;
            m_Rotation = rotation;
            m_Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
        }
        internal override Vector3 Center => m_Center;
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(m_Rotation) * (p - m_Center);
            local = Vector3.Max(-m_Half, Vector3.Min(m_Half, local));
            return m_Center + m_Rotation * local;
        }
        internal override bool Raycast(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(m_Rotation);
            Vector3 o = inv * (origin - m_Center), d = inv * dir;
            var box = new Bounds(Vector3.zero, m_Half * 2f);
            normal = Vector3.zero;
            if (!box.IntersectRay(new Ray(o, d), out distance) || distance > max) return false;
            Vector3 p = o + d.normalized * distance;
            // The face hit: the axis where the point lies on the box surface (from inside: the nearest face).
            int axis = 0;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gap = Math.Abs(Math.Abs(p[i]) - m_Half[i]);
                if (gap < best) { best = gap; axis = i; }
            }
            Vector3 n = Vector3.zero;
            n[axis] = p[axis] >= 0f ? 1f : -1f;
            normal = m_Rotation * n;
            return true;
        }
    }

    internal sealed class MeshShape : Shape
    {
        private readonly Vector3[] m_Points;
        private readonly int[] m_Triangles;
        private readonly bool m_Convex;
        private readonly Vector3 m_Center;

        internal MeshShape(Vector3[] points, int[] triangles, bool convex)
        {
            m_Points = points;
            m_Triangles = triangles;
            m_Convex = convex;
            m_Center = points.Length > 0 ? points.Aggregate(Vector3.zero, (s, p) => s + p) / points.Length : Vector3.zero;
        }

        internal override Vector3 Center => m_Center;

        private bool Inside(Vector3 p)
        {
            if (!m_Convex || m_Triangles.Length < 12) return false;
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                Vector3 a = m_Points[m_Triangles[i]], b = m_Points[m_Triangles[i + 1]], c = m_Points[m_Triangles[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                // Faces may wind either way; a face's outside is the side away from the centre.
                if (Vector3.Dot(n, m_Center - a) > 0f) n = -n;
                if (Vector3.Dot(n, p - a) > 1e-6f) return false;
            }
            return true;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            if (Inside(p)) return p;
            Vector3 best = m_Center;
            float bestSqr = float.MaxValue;
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                Vector3 q = ClosestOnTriangle(p, m_Points[m_Triangles[i]], m_Points[m_Triangles[i + 1]], m_Points[m_Triangles[i + 2]]);
                float sqr = (q - p).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = q; }
            }
            return best;
        }

        internal override bool Raycast(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            distance = float.MaxValue;
            normal = Vector3.zero;
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                Vector3 a = m_Points[m_Triangles[i]], b = m_Points[m_Triangles[i + 1]], c = m_Points[m_Triangles[i + 2]];
                Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-9f) continue;
                float inv = 1f / det;
                Vector3 tv = origin - a;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(dir, qv) * inv;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, qv) * inv;
                if (t < 0f || t > max || t >= distance) continue;
                distance = t;
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                // A triangle is hit from either side, with the normal turned to face the ray;
                // Unity's queries skip back faces by default (Physics.queriesHitBackfaces off),
                // and this stub has no such switch.
                normal = Vector3.Dot(n, dir) > 0f ? -n : n;
            }
            if (Inside(origin))
            {
                distance = 0f;
                normal = -dir;
            }
            return distance <= max;
        }

        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }

    public class Collider : Component
    {
        // Every live collider, so that a query need not walk every object of the scene.
        internal static readonly List<Collider> s_All = new List<Collider>();
        private bool m_Enabled = true;

        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            s_All.Add(this);
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            s_All.Remove(this);
        }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        /// <summary>
        /// The material is never used by any query or by the rigidbody step here, and Unity's
        /// friction and bounce settings such as dynamicFriction, staticFriction and bounciness do
        /// not exist on it.
        /// </summary>
        public PhysicMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Reading material here returns the shared instance itself; Unity's getter gives the
        /// collider its own copy when the material is shared, so a change made through it here
        /// reaches every collider that shares it.
        /// </summary>
        public PhysicMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal bool Queryable => m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        // The collider's solid in world space, at its transform or at a given pose of it.
        internal Shape WorldShape() => ShapeAt(transform.position, transform.rotation);
        internal virtual Shape ShapeAt(Vector3 position, Quaternion rotation) => null;

        // The engine's scale of a collider: the transform's lossy scale.
        internal Vector3 Scale => transform.lossyScale;

        // Bounds of a collider without a solid here (a terrain's heightfield).
        internal virtual Bounds? OwnBounds => null;

        public Bounds bounds
        {
            // Unity returns an empty box for a disabled collider or an inactive object; this
            // getter ignores enabled and activity and always builds the box from the shape or from
            // the terrain size.
            get
            {
                if (OwnBounds is Bounds own) return own;
                Shape s = WorldShape();
                if (s == null) return new Bounds(transform.position, Vector3.zero);
                // Extreme points along the world axes.
                var b = new Bounds(s.Center, Vector3.zero);
                for (int axis = 0; axis < 3; axis++)
                    foreach (float sign in new[] { -1f, 1f })
                    {
                        Vector3 far = s.Center;
                        far[axis] += sign * 1e6f;
                        b.Encapsulate(s.Closest(far));
                    }
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => WorldShape()?.Closest(position) ?? position;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Shape s = WorldShape();
            if (s == null || !s.Raycast(ray.origin, ray.direction, maxDistance, out float d, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = d, normal = n, point = ray.GetPoint(d) };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = Scale;
            return new BoxShape(position + rotation * Vector3.Scale(center, s), rotation, Vector3.Scale(size, s) * 0.5f);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = Scale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new SphereShape(position + rotation * Vector3.Scale(center, s), radius * scale);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = Scale;
            float axisScale = Math.Abs(s[direction]);
            float radiusScale = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            float r = radius * radiusScale;
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = position + rotation * Vector3.Scale(center, s);
            Vector3 dir = rotation * axis;
            return new CapsuleShape(c - dir * half, c + dir * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation
            | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            if (sharedMesh == null) return null;
            Matrix4x4 m = Matrix4x4.TRS(position, rotation, Scale);
            return new MeshShape(sharedMesh.vertices.Select(v => m.MultiplyPoint3x4(v)).ToArray(), sharedMesh.triangles, convex);
        }
    }

    [Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    // No height data exists in the stand-in, so a terrain collider is never hit.
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        internal override Bounds? OwnBounds => terrainData == null ? (Bounds?)null
            : new Bounds(transform.position + Vector3.Scale(terrainData.size, transform.lossyScale) * 0.5f, Vector3.Scale(terrainData.size, transform.lossyScale));
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // A force changes velocity at once here, so reading velocity right after AddForce
            // already shows it; in Unity the force is stored and applied only during the next
            // simulation step. The ForceMode cases follow Unity's units, and for Force the step
            // length is Time.fixedDeltaTime.
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: velocity += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }

        // Sweeps every enabled collider of this body along a direction and returns what they would hit.
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Collider[] own = GetComponentsInChildren<Collider>().Where(c => c.Queryable).ToArray();
            foreach (Collider c in own)
                hits.AddRange(Physics.Sweep(c.WorldShape(), (p, r) => c.ShapeAt(c.transform.position + p, c.transform.rotation), direction, maxDistance, -1,
                    queryTriggerInteraction, other => !other.transform.IsChildOf(transform)));
            return hits.ToArray();
        }

        // One fixed step: gravity and velocity move a body that is not kinematic.
        internal void Step(float dt)
        {
            // Unlike Unity, the step ignores constraints, centerOfMass, interpolation,
            // detectCollisions and every collider, so a falling body passes through the ground. It
            // also sends no collision or trigger messages. Drag scales velocity by 1 - drag * dt,
            // clamped at 0; with drag 2 and dt 0.02 that is 0.96 each step.
            if (isKinematic || !Object.IsAlive(this) || !gameObject.activeInHierarchy) return;
            if (useGravity) velocity += Physics.gravity * dt;
            if (drag > 0f) velocity *= Math.Max(0f, 1f - drag * dt);
            transform.position += velocity * dt;
            if (angularVelocity.sqrMagnitude > 0f)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Only a stored flag: nothing in this stub steps physics on its own, so rigidbodies move
        /// only when Simulate is called, whatever this value is.
        /// </summary>
        public static bool autoSimulation { get; set; } = true;

        // Transforms are read directly, so they are always in step.
        public static void SyncTransforms() { }

        public static void Simulate(float step)
        {
            // One call moves each found rigidbody by one step of gravity, drag and velocity;
            // unlike Unity's Simulate, there is no contact solving and no trigger or collision
            // callbacks.
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>()) body.Step(step);
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            // The colliders in loaded scenes, in the order FindObjectsOfType gives them: their GameObjects' creation order, then
            // the order of the components on each.
            return Collider.s_All.Where(c => c.Queryable && c.gameObject.scene.isLoaded && (layerMask & (1 << c.gameObject.layer)) != 0 && (hitTriggers || !c.isTrigger))
                .OrderBy(c => c.gameObject.GetInstanceID()).ThenBy(c => c.gameObject.m_Components.IndexOf(c)).ToArray();
        }

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var ray = new Ray(origin, direction);
            foreach (Collider c in Candidates(layerMask, q))
                if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            // Hits come back nearest first; Unity documents no order for RaycastAll and
            // RaycastNonAlloc, so code written against this stub can come to depend on an ordering
            // that the engine does not give.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(origin, direction, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray) => Raycast(ray.origin, ray.direction);
        public static bool Raycast(Ray ray, float maxDistance) => Raycast(ray.origin, ray.direction, maxDistance);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray.origin, ray.direction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end) => Linecast(start, end, out _);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) => Linecast(start, end, out hitInfo, DefaultRaycastLayers);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);

        public static RaycastHit[] RaycastAll(Ray ray) => RaycastAll(ray, float.PositiveInfinity);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => RaycastAll(ray, maxDistance, DefaultRaycastLayers);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => RaycastAll(ray, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int n = 0;
            foreach (T item in found)
            {
                if (n >= results.Length) break;
                results[n++] = item;
            }
            return n;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        private static IEnumerable<Collider> Overlapping(Shape query, int layerMask, QueryTriggerInteraction q)
            => Candidates(layerMask, q).Where(c => c.WorldShape() is Shape s && Shape.Overlaps(query, s));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(new SphereShape(position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlapping(new SphereShape(position, radius), layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlapping(new BoxShape(center, orientation, halfExtents), mask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlapping(new CapsuleShape(point0, point1, radius), layerMask, queryTriggerInteraction), results);

        // A sweep: the shape moved along the direction; for each collider the first distance where they touch, found by
        // stepping and then halving the interval.
        internal static List<RaycastHit> Sweep(Shape start, Func<Vector3, Quaternion, Shape> moved, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, Func<Collider, bool> accept = null)
        {
            var hits = new List<RaycastHit>();
            if (start == null || direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            float reach = float.IsInfinity(maxDistance) ? 1000f : maxDistance;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (accept != null && !accept(c)) continue;
                Shape target = c.WorldShape();
                if (target == null) continue;
                float gap = Shape.Gap(start, target, out Vector3 onA, out Vector3 onB);
                if (gap < 1e-4f)
                {
                    // As the engine reports a collider the shape overlaps at the start: distance 0, normal against the sweep, no point.
                    hits.Add(new RaycastHit { m_Collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                float t = 0f, hitAt = -1f;
                while (t < reach)
                {
                    float step = Math.Max(gap, 1e-3f);
                    t = Math.Min(reach, t + step);
                    gap = Shape.Gap(moved(dir * t, Quaternion.identity), target, out onA, out onB);
                    if (gap < 1e-4f) { hitAt = t; break; }
                    if (t >= reach) break;
                }
                if (hitAt < 0f) continue;
                float lo = Math.Max(0f, hitAt - Math.Max(1e-3f, hitAt * 0.5f)), hi = hitAt;
                for (int i = 0; i < 24; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Shape.Gap(moved(dir * mid, Quaternion.identity), target, out _, out _) < 1e-4f) hi = mid; else lo = mid;
                }
                Shape atContact = moved(dir * lo, Quaternion.identity);
                Shape.Gap(atContact, target, out onA, out onB);
                Vector3 normal = (onA - onB).sqrMagnitude > 1e-12f ? (onA - onB).normalized : -dir;
                hits.Add(new RaycastHit { m_Collider = c, distance = lo, point = onB, normal = normal });
            }
            // Cast results are sorted nearest first as well; Unity's non-allocating casts make no
            // such promise about the order of their results.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(new SphereShape(origin, radius), (p, r) => new SphereShape(origin + p, radius), direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(new CapsuleShape(point1, point2, radius), (p, r) => new CapsuleShape(point1 + p, point2 + p, radius), direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(new BoxShape(center, orientation, halfExtents), (p, r) => new BoxShape(center + p, orientation, halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // Penetration of collider A (at a given pose) into collider B (at a given pose): the shortest push of A out of B, found
        // over the face directions of both, the line between their centres and, for a capsule, the line from B to its axis.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB,
            out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null || !colliderA.enabled || !colliderB.enabled) return false;
            Shape a = colliderA.ShapeAt(positionA, rotationA), b = colliderB.ShapeAt(positionB, rotationB);
            if (a == null || b == null || !Shape.Overlaps(a, b)) return false;
            var axes = new List<Vector3>();
            foreach (Quaternion r in new[] { rotationA, rotationB })
                foreach (Vector3 axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                {
                    axes.Add(r * axis);
                    axes.Add(-(r * axis));
                }
            Vector3 between = a.Center - b.Center;
            if (between.sqrMagnitude > 1e-12f) axes.Add(between.normalized);
            // A capsule over an edge or a corner of B leaves along the line from B's nearest point to its axis.
            if (a is CapsuleShape capsule && Shape.Gap(capsule.Core, b, out Vector3 onAxis, out Vector3 onB) > 1e-4f) axes.Add((onAxis - onB).normalized);
            float best = float.MaxValue;
            foreach (Vector3 axis in axes)
            {
                float hi = 1f;
                while (Shape.Overlaps(colliderA.ShapeAt(positionA + axis * hi, rotationA), b) && hi < 1e4f) hi *= 2f;
                // The push along this axis lies between lo and hi; skip the axis only when even lo is no shorter.
                float lo = hi > 1f ? hi * 0.5f : 0f;
                if (lo >= best) continue;
                for (int i = 0; i < 24; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Shape.Overlaps(colliderA.ShapeAt(positionA + axis * mid, rotationA), b)) lo = mid; else hi = mid;
                }
                if (hi < best)
                {
                    best = hi;
                    direction = axis;
                }
            }
            distance = best;
            return best > 0f && best < float.MaxValue;
        }
    }
}
