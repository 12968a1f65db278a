/*
 * Answers a drive session's collision questions against the Unity physics scene: ground rays,
 * straight and rotating hull sweeps, penetration at a pose, and tire capsule contacts. Body
 * queries start with a broad overlap box (BodyNearby or a per-part box), keep only colliders that
 * pass the owner's DriveObstacle, then keep the nearest hit or the deepest overlap. Terrain
 * colliders met along the way go into an eight-slot ring with matching patches, which later
 * terrain passes reuse. Before calling into DriveBodyCollision, the code sets _surfaceTerrain and
 * _surfaceBounds so that Surface can answer that helper's height callbacks, and clears them
 * afterwards. While SweepRotation runs a part sweep, it fills _rotationBounds so that CastPoint
 * can skip rays that miss every nearby obstacle.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private sealed partial class DriveSceneQuery : IDriveCollisionQuery, IDriveContactQuery, IDriveRoadQuery, IDriveWheelQuery,
            IDriveRotationQuery, IDrivePointCastQuery, IDriveTerrainSurface
        {
            /// <summary>
            /// Broadphase test: builds one oriented box that covers the body's half extents at both
            /// the start and the end of the motion, plus padding, centred at the midpoint of the
            /// motion. For example, motion (0,0,2) with no rotation gives localSkew (0,0,1), so the
            /// box grows by 1 on z and sits 1 ahead of origin. Returns true if any overlapped
            /// collider passes DriveObstacle, and tracks any terrain among them.
            /// </summary>
            private bool BodyNearby(
                Vector3 origin,
                Quaternion rotation,
                Vector3 motion,
                float padding)
            {
                // Half the motion in body space; each absolute component is how far the box must
                // stretch on that axis to enclose both end poses.
                Vector3 localSkew = DriveMath.Inverse(rotation) * motion * 0.5f;
                Vector3 broadHalf = _s.Half + new Vector3(Math.Abs(localSkew.x), Math.Abs(localSkew.y), Math.Abs(localSkew.z))
                    + Vector3.one * padding;
                OverlapQueries++;
                // Triggers are included here, and DriveObstacle decides which overlaps count as
                // obstacles.
                int count = Physics.OverlapBoxNonAlloc(
                    origin + motion * 0.5f + rotation * _s.Center,
                    broadHalf,
                    _nearBody,
                    rotation,
                    _s.CollisionMask,
                    QueryTriggerInteraction.Collide);
                // A completely filled buffer may mean some results were dropped, so the query
                // throws rather than return a partial answer.
                if (count == _nearBody.Length)
                    throw new InvalidOperationException("Vehicle broadphase query is full.");
                bool nearby = false;
                for (int i = 0; i < count; i++)
                {
                    // Every obstacle is visited, not just the first one, so that all nearby
                    // terrain is tracked for the terrain passes that follow.
                    if (!_owner.DriveObstacle(_s, _nearBody[i])) continue;
                    TrackTerrain(_nearBody[i]);
                    nearby = true;
                }
                return nearby;
            }
            /// <summary>
            /// Ring of recently seen terrain colliders; the same slot in _terrainPatches holds each
            /// collider's patch.
            /// </summary>
            private readonly TerrainCollider[] _terrain = new TerrainCollider[8];
            private readonly DriveTerrainPatch[] _terrainPatches = new DriveTerrainPatch[8];
            /// <summary>
            /// Expanded obstacle bounds gathered by SweepRotation for one hull part; a count of -1
            /// means no rotation sweep is active, so CastPoint does no culling.
            /// </summary>
            private readonly Bounds[] _rotationBounds = new Bounds[128];
            private int _rotationBoundsCount = -1;
            private readonly DriveSweepHit[] _contacts = new DriveSweepHit[64];
            /// <summary>
            /// Shared broadphase buffer; like the other 128-slot buffers, a query that fills it
            /// throws instead of using the results.
            /// </summary>
            private readonly Collider[] _nearBody = new Collider[128];
            private readonly DriveSurfaceAudio _surfaces = new DriveSurfaceAudio();
            private readonly RaycastHit[] _wheelHits = new RaycastHit[128];
            private readonly RaycastHit[] _wheelBumpHits = new RaycastHit[128];
            private readonly Collider[] _wheelOverlaps = new Collider[128];
            /// <summary>
            /// Road collider found for each wheel by the last Wheel call; TirePenetration runs its
            /// recovery cast only against this collider.
            /// </summary>
            private readonly Collider[] _wheelRoadColliders = new Collider[4];
            private readonly RaycastHit[] _wheelSupportHits = new RaycastHit[128];
            internal DriveSceneQuery(SPTVFXDemoController owner, DriveSession session)
            {
                _owner = owner; _s = session;
            }
            /// <summary>
            /// Adds a terrain collider to the ring unless it is already there; once all eight slots
            /// are used, the slot at _nextTerrain and its patch are overwritten in turn. Colliders
            /// that are not terrain are ignored.
            /// </summary>
            private void TrackTerrain(Collider collider)
            {
                var terrain = collider as TerrainCollider;
                if (terrain == null) return;
                for (int i = 0; i < _terrain.Length; i++) if (_terrain[i] == terrain) return;
                _terrain[_nextTerrain] = terrain;
                _terrainPatches[_nextTerrain] = new DriveTerrainPatch(terrain);
                _nextTerrain = (_nextTerrain + 1) % _terrain.Length;
            }
            /// <summary>
            /// With culling off, returns the whole terrain's bounds; otherwise makes sure the
            /// terrain is tracked and asks its patch for bounds limited to region, and falls back
            /// to the full bounds if no slot matches.
            /// </summary>
            private Bounds TerrainBounds(TerrainCollider terrain, Bounds region)
            {
                if (!CullQueries) return terrain.bounds;
                TrackTerrain(terrain);
                for (int i = 0; i < _terrain.Length; i++)
                    if (_terrain[i] == terrain) return _terrainPatches[i].Bounds(region);
                return terrain.bounds;
            }
            /// <summary>
            /// Records the obstacle and a name/layer label on the session only when the obstacle
            /// changes, and writes the log line at most once per unscaled second.
            /// </summary>
            private void Remember(Collider collider)
            {
                if (_s.LastObstacle == collider) return;
                _s.LastObstacle = collider; _s.LastContact = collider.name + " / " + LayerMask.LayerToName(collider.gameObject.layer);
                if (Time.unscaledTime < _nextContactLog) return;
                _nextContactLog = Time.unscaledTime + 1f;
                DemoLog("Driving contact | " + _s.LastContact + " | " + collider.GetType().Name + " | "
                    + SPTVFXWorldEditorController.DescribeDriveObstacle(collider));
            }
            /// <summary>
            /// Single raycast that returns the nearest hit that passes DriveObstacle and whose
            /// normal faces back along the ray, with a cosine of at least 0.25 against -direction
            /// (about 75.5 degrees). Triggers are ignored.
            /// </summary>
            public bool Road(Vector3 origin, Vector3 direction, float length, out DriveRoadHit hit)
            {
                hit = default(DriveRoadHit);
                // Starting above length lets the first hit within the cast range be accepted.
                float best = length + 1.0f;
                bool found = false;
                RoadQueries++;
                int count = Physics.RaycastNonAlloc(
                    origin,
                    direction,
                    _owner._driveHits,
                    length,
                    _s.CollisionMask,
                    QueryTriggerInteraction.Ignore);
                if (count == _owner._driveHits.Length)
                    throw new InvalidOperationException("Vehicle suspension query is full.");
                for (int i = 0; i < count; i++)
                {
                    RaycastHit roadHit = _owner._driveHits[i];
                    // Surfaces struck almost side-on, such as walls, fail the 0.25 test and cannot
                    // become road.
                    if (roadHit.distance >= best || Vector3.Dot(roadHit.normal, -direction) < 0.25f
                        || !_owner.DriveObstacle(_s, roadHit.collider)) continue;
                    TrackTerrain(roadHit.collider);
                    best = roadHit.distance; found = true;
                    hit = new DriveRoadHit
                    {
                        Point = roadHit.point,
                        Normal = roadHit.normal,
                        Distance = roadHit.distance,
                        Squeal = _surfaces.AllowsSqueal(roadHit.collider, roadHit.point)
                    };
                }
                return found;
            }
            /// <summary>
            /// Returns the point of the box that lies furthest against normal: on each body axis it
            /// takes -sign*half, or 0 when that axis contributes 0.015 or less (|n|*2*half), so
            /// axes nearly perpendicular to the normal stay at the face centre. For example, a
            /// local normal (0,1,0) with half (1,0.5,2) gives local point (0,-0.5,0), the centre of
            /// the bottom face.
            /// </summary>
            private static Vector3 FacePoint(Vector3 center, Vector3 half, Quaternion rotation, Vector3 normal)
            {
                Vector3 local = DriveMath.Inverse(rotation) * normal;
                return center + rotation * new Vector3(Support(local.x, half.x), Support(local.y, half.y), Support(local.z, half.z));
            }
            private static float Support(float direction, float half)
            {
                return Math.Abs(direction) * half * 2f <= 0.015f ? 0f : -Math.Sign(direction) * half;
            }
            /// <summary>
            /// Finds the deepest overlap of the hull at one pose in three passes: per-part boxes
            /// tested with DriveConvexQuery against obstacles that are not terrain, then terrain
            /// heights per part, then tire capsules. Every accepted contact goes to AddContact; hit
            /// gets the deepest one, and found is true only if a contact is deeper than 0.001.
            /// </summary>
            public bool Penetration(Vector3 origin, Quaternion rotation, out DriveSweepHit hit)
            {
                // Resets the contact list so it holds only this pose's contacts.
                hit = default(DriveSweepHit); _contactCount = 0;
                float best = 0.001f; bool found = false;
                bool cachedTerrain = false;
                // If the broadphase finds nothing, the part loop is skipped, but the terrain pass
                // below can still run when the body is tilted.
                if (BodyNearby(origin, rotation, Vector3.zero, 0.015f))
                foreach (DriveHullPart part in _s.Hull)
                {
                    Vector3 worldCenter = origin + rotation * part.Center;
                    // With _collectNear set, each query grows by 0.015 so that near-touching
                    // contacts are found; that margin is taken back out of the depth below.
                    float contactMargin = _collectNear ? 0.015f : 0.0f;
                    Vector3 queryHalf = part.Half + Vector3.one * contactMargin;
                    // Convex parts use their own margin bounds instead of the box half extents.
                    if (part.Convex != null)
                    {
                        Bounds margined = part.Convex.MarginBounds(contactMargin);
                        worldCenter = origin + rotation * margined.center;
                        queryHalf = margined.extents;
                    }
                    OverlapQueries++;
                    int count = Physics.OverlapBoxNonAlloc(
                        worldCenter,
                        queryHalf,
                        _owner._driveOverlaps,
                        rotation,
                        _s.CollisionMask,
                        QueryTriggerInteraction.Collide);
                    if (count == _owner._driveOverlaps.Length)
                        throw new InvalidOperationException("Vehicle overlap query is full.");
                    Collider convexCollider = PartShape(part, contactMargin, out Vector3 convexLocal);
                    for (int i = 0; i < count; i++)
                    {
                        Collider collider = _owner._driveOverlaps[i];
                        if (!_owner.DriveObstacle(_s, collider)) continue;
                        // Terrain is handled in the later pass by height queries, so here it is
                        // only cached and flagged.
                        if (collider is TerrainCollider) { TrackTerrain(collider); cachedTerrain = true; continue; }
                        Vector3 normal;
                        float depth;
                        if (!DriveConvexQuery.Penetration(convexCollider, origin + rotation * convexLocal, rotation,
                            collider, collider.transform.position, collider.transform.rotation, out normal, out depth)) continue;
                        Vector3 localNormal = DriveMath.Inverse(rotation) * normal;
                        // Removes the margin's share of the depth along the normal; for a box
                        // inflated by m this is m times the sum of the absolute normal components.
                        // For example, with m = 0.015 a normal along one axis removes 0.015, while
                        // (0.707,0.707,0) removes about 0.0212.
                        depth -= part.Convex != null
                            ? part.Convex.MarginDepth(localNormal, contactMargin)
                            : contactMargin * (Math.Abs(localNormal.x) + Math.Abs(localNormal.y) + Math.Abs(localNormal.z));
                        // With _collectNear, contacts down to 0.015 of separation (negative depth)
                        // are kept; otherwise only overlaps deeper than 0.001 count.
                        if (depth <= (_collectNear ? -0.015f : 0.001f)) continue;
                        // The contact point is the part's support point pushed out by depth along
                        // the normal, then snapped onto the obstacle's surface.
                        Vector3 point = collider.ClosestPoint(
                            DriveBodyCollision.SupportPoint(part, origin, rotation, normal) + normal * depth);
                        // Colliders the owner treats as loose props are pushed instead of becoming
                        // contacts.
                        if (_owner.PushLooseDriveProp(_s, collider, point, normal)) continue;
                        DriveSweepHit contact = new DriveSweepHit { Normal = normal, Depth = depth, Point = point };
                        AddContact(contact);
                        // A contact is recorded even when it is shallower than best; only the
                        // reported hit must be deeper.
                        if (depth <= best) continue;
                        best = depth; found = true; hit = contact; Remember(collider);
                    }
                }
                // The terrain pass runs when terrain was overlapped or the body's up axis has y
                // below 0.7 (a tilt of about 45.6 degrees or more). It walks the whole ring, so
                // terrain cached by earlier queries is tested as well.
                if (cachedTerrain || (rotation * Vector3.up).y < 0.7f) for (int i = 0; i < _terrain.Length; i++)
                {
                    TerrainCollider collider = _terrain[i];
                    if (!_owner.DriveObstacle(_s, collider)) continue;
                    // TerrainPenetration calls back into Surface, which reads _surfaceTerrain and
                    // _surfaceBounds, so both must be set before each call.
                    _surfaceTerrain = collider; foreach (DriveHullPart part in _s.Hull)
                    {
                    // The region is a cube centred on the part, with an edge equal to the part's
                    // diagonal plus 0.1; for example, half (1,0.5,2) has magnitude of about 2.29,
                    // which gives an edge of about 4.68.
                    _surfaceBounds = TerrainBounds(collider, new Bounds(origin + rotation * part.Center,
                        Vector3.one * (part.Half.magnitude * 2f + 0.1f)));
                    DriveSweepHit contact;
                    if (!DriveBodyCollision.TerrainPenetration(part, origin, rotation, this, out contact))
                        continue;
                    AddContact(contact);
                    if (contact.Depth <= best) continue;
                    hit = contact; best = contact.Depth; found = true; Remember(collider);
                }}
                // Cleared so that Surface answers false outside these terrain passes.
                _surfaceTerrain = null;
                DriveSweepHit tire;
                // Tire contacts were already added to the list by WheelPenetration; the tire
                // result replaces hit only if it is deeper than the body's best.
                if (WheelPenetration(origin, rotation, out tire) && tire.Depth > best) { hit = tire; found = true; }
                return found;
            }
            /// <summary>
            /// Terrain height callback: answers only for the current _surfaceTerrain, and only when
            /// the point lies inside _surfaceBounds horizontally and not above its top. It casts
            /// straight down from 1 above the bounds top to 0.002 below the point, so ground both
            /// above the point and just under it is found.
            /// </summary>
            public bool Surface(Vector3 point, out Vector3 surface, out Vector3 normal)
            { surface = normal = default(Vector3); TerrainCollider terrain = _surfaceTerrain;
                Bounds b = _surfaceBounds;
                if (terrain == null || point.x < b.min.x || point.x > b.max.x
                    || point.z < b.min.z || point.z > b.max.z || point.y > b.max.y) return false;
                if (CullQueries && point.y > b.max.y + 0.002f) return false;
                float top = b.max.y + 1f;
                TerrainQueries++;
                RaycastHit down;
                // For example, with a bounds top of 10 and point.y of 3, the ray starts at y 11
                // and has length 8.002, ending at 2.998.
                if (!terrain.Raycast(new Ray(new Vector3(point.x, top, point.z), Vector3.down), out down,
                    top - point.y + 0.002f)) return false;
                surface = down.point; normal = down.normal; return true;
            }
            /// <summary>
            /// Casts a point along motion and returns the nearest obstacle hit that faces against
            /// the motion, within the motion length plus 0.015. While a rotation sweep is active,
            /// it first rejects rays whose segment misses every gathered obstacle bound, which
            /// saves the physics call.
            /// </summary>
            public bool CastPoint(
                Vector3 origin,
                Vector3 motion,
                out DriveSweepHit hit)
            {
                float distance = motion.magnitude;
                hit = default(DriveSweepHit);
                float best = distance + 0.015f;
                bool found = false;
                if (CullQueries && _rotationBoundsCount >= 0)
                {
                    bool covered = false;
                    // Stretches the segment to the full cast length so that the cull covers the
                    // same reach as the ray.
                    Vector3 scaledMotion = motion * (best / distance);
                    for (int i = 0; i < _rotationBoundsCount; i++)
                        if (DriveQueryBounds.Segment(_rotationBounds[i], origin, scaledMotion)) { covered = true; break; }
                    if (!covered) return false;
                }
                RotationQueries++;
                int count = Physics.RaycastNonAlloc(
                    origin,
                    motion / distance,
                    _owner._driveHits,
                    best,
                    _s.CollisionMask,
                    QueryTriggerInteraction.Collide);
                if (count == _owner._driveHits.Length)
                    throw new InvalidOperationException("Vehicle rotation query is full.");
                for (int i = 0; i < count; i++)
                {
                    RaycastHit pointHit = _owner._driveHits[i];
                    // A dot product of -1e-7 or more means the surface is edge-on or faces away,
                    // as when leaving through a back face, so such hits do not block the point.
                    if (pointHit.distance > best || Vector3.Dot(motion, pointHit.normal) >= -1e-7f
                        || !_owner.DriveObstacle(_s, pointHit.collider)
                        || _owner.PushLooseDriveProp(_s, pointHit.collider, pointHit.point, pointHit.normal)) continue;
                    TrackTerrain(pointHit.collider);
                    best = pointHit.distance; found = true;
                    hit = new DriveSweepHit
                    {
                        Distance = pointHit.distance,
                        Point = pointHit.point,
                        Normal = pointHit.normal
                    };
                    Remember(pointHit.collider);
                }
                return found;
            }
            /// <summary>
            /// Sweeps the hull from one pose to another, including rotation, and returns the
            /// earliest hit fraction over all parts. Each part's box is padded by the chord its
            /// furthest point can travel, and the obstacle bounds gathered here are what CastPoint
            /// culls against during that part's SweepPart.
            /// </summary>
            public bool SweepRotation(
                Vector3 origin,
                Quaternion rotation,
                Vector3 endOrigin,
                Quaternion endRotation,
                out float fraction,
                out DriveSweepHit hit)
            {
                fraction = 1f;
                hit = default(DriveSweepHit);
                bool found = false;
                Quaternion delta = endRotation * DriveMath.Inverse(rotation);
                // The vector part of the delta quaternion has length sin(θ/2); 2*r*sin(θ/2) is the
                // chord a point at radius r sweeps. For example, r = 2 and θ = 90 degrees give
                // about 2*2*0.707 ≈ 2.83 of padding.
                float angle = (float)Math.Sqrt(delta.x * delta.x + delta.y * delta.y + delta.z * delta.z);
                // Moves with negligible rotation and a translation under 0.15 (0.0225 squared)
                // report no hit and leave fraction at 1.
                if (angle < 1e-6f && (endOrigin - origin).sqrMagnitude < 0.0225f) return false;
                if (!BodyNearby(origin, rotation, endOrigin - origin,
                    2f * (_s.Center.magnitude + _s.Half.magnitude) * angle + 0.015f)) return false;
                Vector3 localSkew = DriveMath.Inverse(rotation) * (endOrigin - origin) * 0.5f;
                Vector3 skewHalf = new Vector3(Math.Abs(localSkew.x), Math.Abs(localSkew.y), Math.Abs(localSkew.z));
                foreach (DriveHullPart part in _s.Hull)
                {
                    // The 0.001 floor keeps some padding even when the rotation is negligible.
                    float arc = Math.Max(0.001f, 2f * (part.Center.magnitude + part.Half.magnitude) * angle);
                    OverlapQueries++;
                    int count = Physics.OverlapBoxNonAlloc(
                        (origin + endOrigin) * 0.5f + rotation * part.Center,
                        part.Half + skewHalf + Vector3.one * (arc + 0.015f),
                        _owner._driveOverlaps,
                        rotation,
                        _s.CollisionMask,
                        QueryTriggerInteraction.Collide);
                    if (count == _owner._driveOverlaps.Length)
                        throw new InvalidOperationException("Vehicle rotation overlap query is full.");
                    // The count is reset per part so that CastPoint culls only against this part's
                    // obstacles.
                    bool possible = false; _rotationBoundsCount = 0;
                    // Cubic region that bounds the part's swept volume, used to limit terrain
                    // patch bounds.
                    Bounds rotationRegion = new Bounds((origin + endOrigin) * 0.5f + rotation * part.Center,
                        Vector3.one * (part.Half.magnitude + skewHalf.magnitude + arc + 0.015f) * 2f);
                    for (int i = 0; i < count; i++)
                    {
                        if (!_owner.DriveObstacle(_s, _owner._driveOverlaps[i])) continue;
                        Collider obstacle = _owner._driveOverlaps[i];
                        TrackTerrain(obstacle); possible = true;
                        Bounds obstacleBounds = obstacle is TerrainCollider terrain
                            ? TerrainBounds(terrain, rotationRegion) : obstacle.bounds;
                        // The 0.03 slack keeps rays that only graze an obstacle from being culled.
                        obstacleBounds.Expand(0.03f);
                        _rotationBounds[_rotationBoundsCount++] = obstacleBounds;
                    }
                    try
                    {
                        float partFraction;
                        DriveSweepHit partHit;
                        // A part is swept only if some obstacle is near it, and the earliest
                        // fraction across parts wins.
                        if (possible
                            && DriveBodyCollision.SweepPart(
                                part,
                                origin,
                                rotation,
                                endOrigin,
                                endRotation,
                                this,
                                out partFraction,
                                out partHit)
                            && (!found || partFraction < fraction))
                        {
                            found = true;
                            fraction = partFraction;
                            hit = partHit;
                        }
                    }
                    finally
                    {
                        // Restored to -1 even if SweepPart throws, so later CastPoint calls are
                        // not culled against stale bounds.
                        _rotationBoundsCount = -1;
                    }
                }
                return found;
            }
            /// <summary>
            /// Straight-line sweep of the hull; hit.Distance starts at the cast limit (length +
            /// 0.015) and serves as the running best. Convex parts go through ConvexSweep, box
            /// parts through BoxCast, and wheels are swept last.
            /// </summary>
            public bool Sweep(Vector3 origin, Vector3 motion, Quaternion rotation, out DriveSweepHit hit)
            {
                float distance = motion.magnitude;
                hit = default(DriveSweepHit);
                hit.Distance = distance + 0.015f;
                bool found = false;
                // Zero-length motion reports no hit, which also avoids dividing by distance below.
                if (distance < 1e-7f) return false;
                if (BodyNearby(origin, rotation, motion, 0.015f))
                foreach (DriveHullPart part in _s.Hull)
                {
                    if (part.Convex != null)
                    {
                        DriveSweepHit convex;
                        if (ConvexSweep(part, origin, motion, rotation, out convex) && convex.Distance < hit.Distance)
                        { hit = convex; found = true; }
                        continue;
                    }
                    Vector3 worldCenter = origin + rotation * part.Center;
                    SweepQueries++;
                    int count = Physics.BoxCastNonAlloc(
                        worldCenter,
                        part.Half,
                        motion / distance,
                        _owner._driveHits,
                        rotation,
                        distance + 0.015f,
                        _s.CollisionMask,
                        QueryTriggerInteraction.Collide);
                    if (count == _owner._driveHits.Length)
                        throw new InvalidOperationException("Vehicle sweep query is full.");
                    for (int i = 0; i < count; i++)
                    {
                        RaycastHit sweepHit = _owner._driveHits[i];
                        if (!_owner.DriveObstacle(_s, sweepHit.collider) || sweepHit.distance >= hit.Distance) continue;
                        TrackTerrain(sweepHit.collider);
                        Vector3 normal = sweepHit.normal;
                        Vector3 contactPoint = sweepHit.point;
                        // Terrain box casts may report the first axis face at a contact
                        // which is already over distant ground. Project the rotated half
                        // extents along the true normal just as the touching case does.
                        if (sweepHit.collider is TerrainCollider && sweepHit.distance >= 0.001f)
                            contactPoint = DriveBodyCollision.SupportPoint(part, origin + motion / distance * sweepHit.distance, rotation, normal);
                        // Unity reports boxes that already overlap at the start as hits at
                        // distance zero without a usable normal, so the normal and point are
                        // recomputed here from penetration.
                        if (sweepHit.distance < 0.001f)
                        {
                            Collider obstacle = sweepHit.collider;
                            // The shared box shape is resized to this part before
                            // ComputePenetration uses it.
                            _s.Shape.size = part.Half * 2f;
                            TerrainCollider terrain = obstacle as TerrainCollider;
                            if (terrain != null)
                            {
                                _surfaceTerrain = terrain;
                                // Here Surface may sample the whole terrain rather than a culled
                                // patch.
                                _surfaceBounds = terrain.bounds;
                                DriveSweepHit terrainHit;
                                bool penetrating = DriveBodyCollision.TerrainPenetration(
                                    part, origin, rotation, this, out terrainHit);
                                _surfaceTerrain = null;
                                if (!penetrating) continue;
                                normal = terrainHit.Normal;
                                contactPoint = terrainHit.Point;
                            }
                            else
                            {
                                float depth;
                                if (!Physics.ComputePenetration(
                                        _s.Shape,
                                        worldCenter,
                                        rotation,
                                        obstacle,
                                        obstacle.transform.position,
                                        obstacle.transform.rotation,
                                        out normal,
                                        out depth)) continue;
                                contactPoint = obstacle.ClosestPoint(
                                    FacePoint(worldCenter, part.Half, rotation, normal) + normal * depth);
                            }
                        }
                        // Normals that do not oppose the motion do not block it, so the body can
                        // slide along surfaces or move away from them.
                        if (Vector3.Dot(motion, normal) >= -1e-6f) continue;
                        if (_owner.PushLooseDriveProp(_s, sweepHit.collider, contactPoint, normal)) continue;
                        hit = new DriveSweepHit { Distance = sweepHit.distance, Normal = normal, Point = contactPoint };
                        found = true; Remember(sweepHit.collider);
                    }
                }
                DriveSweepHit wheel;
                if (WheelSweep(origin, motion, rotation, out wheel) && wheel.Distance < hit.Distance) { hit = wheel; found = true; }
                return found;
            }
            /// <summary>
            /// Sizes the shared tire capsule to match a tire capsule; the height spans both end
            /// caps, so it is the segment length plus the diameter (radius 0.3 and segment 0.2 give
            /// 0.8). It must run before DriveWheelCollision.Penetration reads _s.TireShape.
            /// </summary>
            private void TireShape(DriveTireCapsule capsule)
            {
                _s.TireShape.radius = capsule.Radius;
                _s.TireShape.height = (capsule.B - capsule.A).magnitude + capsule.Radius * 2f;
                _s.TireShape.center = Vector3.zero;
            }
            /// <summary>
            /// Finds suspension ground for one wheel: each of seven capsules from
            /// DriveWheelCollision.Capsule is cast down 2*travel from the hub raised by travel,
            /// then overlapped in place. The nearest accepted contact wins; the returned Distance
            /// adds the wheel radius, and the collider is stored for TirePenetration.
            /// </summary>
            public bool Wheel(int index, Vector3 hub, Quaternion rotation, float travel,
                out DriveRoadHit hit)
            {
                hit = default(DriveRoadHit);
                // Cleared first so that a miss leaves no stale road collider behind.
                _wheelRoadColliders[index] = null;
                DriveWheel wheel = _s.Sim.Wheels[index];
                Vector3 up = rotation * Vector3.up;
                Vector3 center = hub + up * travel;
                float best = travel * 2f + 0.001f;
                bool found = false;
                for (int quarter = 0; quarter < 7; quarter++)
                {
                    DriveTireCapsule capsule = DriveWheelCollision.Capsule(wheel.Radius, wheel.Width, quarter);
                    Vector3 a = center + rotation * capsule.A;
                    Vector3 b = center + rotation * capsule.B;
                    RoadQueries++;
                    int count = Physics.CapsuleCastNonAlloc(
                        a, b,
                        capsule.Radius,
                        -up,
                        _wheelHits,
                        travel * 2f,
                        _s.CollisionMask,
                        QueryTriggerInteraction.Ignore);
                    if (count == _wheelHits.Length)
                        throw new InvalidOperationException("Wheel suspension query is full.");
                    for (int i = 0; i < count; i++)
                    {
                        RaycastHit roadHit = _wheelHits[i];
                        // Hits at near-zero distance are overlaps at the start; the overlap pass
                        // below handles those.
                        if (roadHit.distance < 0.0001f || roadHit.distance >= best
                            || !_owner.DriveObstacle(_s, roadHit.collider)) continue;
                        if (!DriveWheelCollision.SuspensionContact(roadHit.point, roadHit.normal,
                            center - up * roadHit.distance, up, wheel.Radius)) continue;
                        TrackTerrain(roadHit.collider);
                        best = roadHit.distance; found = true; _wheelRoadColliders[index] = roadHit.collider;
                        hit = new DriveRoadHit { Point = roadHit.point, Normal = roadHit.normal,
                            Distance = roadHit.distance + wheel.Radius,
                            Squeal = _surfaces.AllowsSqueal(roadHit.collider, roadHit.point) };
                    }
                    OverlapQueries++;
                    count = Physics.OverlapCapsuleNonAlloc(a, b, capsule.Radius, _wheelOverlaps,
                        _s.CollisionMask, QueryTriggerInteraction.Ignore);
                    if (count == _wheelOverlaps.Length)
                        throw new InvalidOperationException("Wheel suspension overlap query is full.");
                    TireShape(capsule);
                    for (int i = 0; i < count; i++)
                    {
                        Collider collider = _wheelOverlaps[i];
                        if (!_owner.DriveObstacle(_s, collider)) continue;
                        Vector3 tireNormal;
                        float tireDepth;
                        if (!DriveWheelCollision.Penetration(
                                _s.TireShape,
                                (a + b) * 0.5f,
                                rotation,
                                collider,
                                out tireNormal,
                                out tireDepth))
                            continue;
                        Vector3 tirePoint = TirePoint(a, b, capsule.Radius, tireNormal);
                        if (!DriveWheelCollision.SuspensionContact(tirePoint, tireNormal, center, up, wheel.Radius)) continue;
                        // Turns penetration depth into a negative distance along up by dividing by
                        // the normal's up component, clamped to at least 0.35 so that steep
                        // normals cannot inflate it. For example, depth 0.02 with a cosine of 0.5
                        // gives -0.04, which beats any cast hit.
                        float tireDistance = -tireDepth / Math.Max(0.35f, Vector3.Dot(tireNormal, up));
                        if (tireDistance >= best) continue;
                        TrackTerrain(collider);
                        best = tireDistance; found = true; _wheelRoadColliders[index] = collider;
                        hit = new DriveRoadHit { Point = tirePoint, Normal = tireNormal,
                            Distance = tireDistance + wheel.Radius,
                            Squeal = _surfaces.AllowsSqueal(collider, tirePoint) };
                    }
                }
                return found;
            }
            /// <summary>
            /// Picks the capsule surface point deepest against normal: the axis end lying lower
            /// along the normal, or the midpoint when the axis is within 0.015 of perpendicular,
            /// moved by -normal*radius. For example, a=(0,0,0), b=(0,0,0.2) and normal (0,0,1) give
            /// offset 0.2, so a is chosen and the point is a minus radius along z.
            /// </summary>
            private static Vector3 TirePoint(Vector3 a, Vector3 b, float radius, Vector3 normal)
            {
                float offset = Vector3.Dot(b - a, normal);
                Vector3 axisPoint = Math.Abs(offset) < 0.015f ? (a + b) * 0.5f
                    : offset < 0f ? b : a;
                return axisPoint - normal * radius;
            }
            /// <summary>
            /// Tries direct penetration first. Failing that, it recovers only against the wheel's
            /// current road collider, when that collider is a mesh or terrain, the wheel is in
            /// contact, and the wheel's normal has a cosine above 0.35 with up. It then casts the
            /// capsule down from a wheel diameter plus 0.015 above and keeps the deepest support
            /// depth.
            /// </summary>
            private bool TirePenetration(int wheelIndex, Vector3 a, Vector3 b, float radius,
                Quaternion rotation, Collider collider, out Vector3 normal, out float depth)
            {
                if (DriveWheelCollision.Penetration(_s.TireShape, (a + b) * 0.5f, rotation, collider,
                    out normal, out depth)) return true;
                DriveWheel wheel = _s.Sim.Wheels[wheelIndex];
                Vector3 up = rotation * Vector3.up;
                if (!wheel.Contact || collider != _wheelRoadColliders[wheelIndex]
                    || (!(collider is MeshCollider) && !(collider is TerrainCollider))
                    || Vector3.Dot(wheel.Normal, up) <= 0.35f) return false;
                float query = wheel.Radius * 2f + 0.015f;
                Vector3 start = up * query;
                SweepQueries++;
                int count = Physics.CapsuleCastNonAlloc(a + start, b + start, radius, -up, _wheelSupportHits,
                    query, _s.CollisionMask, QueryTriggerInteraction.Ignore);
                if (count == _wheelSupportHits.Length)
                    throw new InvalidOperationException("Wheel road recovery query is full.");
                bool found = false;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit support = _wheelSupportHits[i];
                    float cosine = Vector3.Dot(support.normal, up);
                    if (support.collider != collider || support.distance < 0.0001f || cosine <= 0.35f) continue;
                    // Depth is the overlap of the cast, projected onto the normal; for example,
                    // radius 0.3 gives query 0.615, and distance 0.5 with cosine 1 gives a depth
                    // of 0.115.
                    float depthFromSupport = (query - support.distance) * cosine;
                    if (depthFromSupport <= 0.001f || found && depthFromSupport <= depth) continue;
                    normal = support.normal; depth = depthFromSupport; found = true;
                }
                return found;
            }
            /// <summary>
            /// For each of the four wheels and its seven tire capsules at the compressed hub,
            /// collects tire penetrations. A suspension contact on a wheel with bump room is tested
            /// again with the capsule raised by that room, so that only the depth the suspension
            /// cannot absorb counts. Contacts are passed through LimitContact and added, and the
            /// deepest is returned.
            /// </summary>
            private bool WheelPenetration(Vector3 origin, Quaternion rotation, out DriveSweepHit hit)
            {
                hit = default(DriveSweepHit);
                // Returns no tire contacts when no tire shape exists or during a loose-prop query.
                if (_s.TireShape == null || _s.LoosePropQuery) return false;
                float best = 0.001f; bool found = false; Vector3 direction = rotation * Vector3.up;
                for (int wheelIndex = 0; wheelIndex < 4; wheelIndex++)
                {
                    DriveWheel wheel = _s.Sim.Wheels[wheelIndex];
                    // Only wheels 0 and 1 are turned by the steering angle.
                    Quaternion wheelRotation = rotation * DriveMath.Turn(Vector3.up * (wheelIndex < 2 ? _s.Sim.Steering : 0f));
                    Vector3 hub = origin + rotation * (wheel.Center + Vector3.up * wheel.Compression);
                    for (int quarter = 0; quarter < 7; quarter++)
                    {
                        DriveTireCapsule capsule = DriveWheelCollision.Capsule(wheel.Radius, wheel.Width, quarter);
                        Vector3 a = hub + wheelRotation * capsule.A;
                        Vector3 b = hub + wheelRotation * capsule.B;
                        OverlapQueries++;
                        int count = Physics.OverlapCapsuleNonAlloc(a, b, capsule.Radius, _wheelOverlaps,
                            _s.CollisionMask, QueryTriggerInteraction.Collide);
                        if (count == _wheelOverlaps.Length)
                            throw new InvalidOperationException("Wheel collision overlap query is full.");
                        TireShape(capsule);
                        for (int i = 0; i < count; i++)
                        {
                            Collider collider = _wheelOverlaps[i];
                            if (!_owner.DriveObstacle(_s, collider)) continue;
                            Vector3 normal;
                            float depth;
                            if (!TirePenetration(wheelIndex, a, b, capsule.Radius, wheelRotation,
                                collider, out normal, out depth)) continue;
                            Vector3 point = TirePoint(a, b, capsule.Radius, normal);
                            Vector3 contactCenter = hub;
                            float clearance = DriveWheelCollision.BumpRoom(wheel);
                            if (clearance > 0.0001f
                                && DriveWheelCollision.SuspensionContact(point, normal, hub, direction, wheel.Radius))
                            {
                                Vector3 raised = direction * clearance;
                                if (!TirePenetration(wheelIndex, a + raised, b + raised, capsule.Radius,
                                    wheelRotation, collider, out normal, out depth)) continue;
                                point = TirePoint(a + raised, b + raised, capsule.Radius, normal);
                                contactCenter += raised;
                            }
                            // Depths of 0.001 or less are ignored, and loose props are pushed
                            // instead of being reported.
                            if (depth <= 0.001f || _owner.PushLooseDriveProp(_s, collider, point, normal)) continue;
                            DriveSweepHit limited = DriveWheelCollision.LimitContact(point, normal,
                                contactCenter, direction, wheel.Radius, depth, 0f);
                            AddContact(limited);
                            if (limited.Depth <= best) continue;
                            best = limited.Depth; hit = limited; found = true;
                            // Terrain is tracked only for contacts that became the deepest so far.
                            TrackTerrain(collider); Remember(collider);
                        }
                    }
                }
                return found;
            }
        }
    }
}
