/*
 * Broad-phase helpers for collider queries. DriveQueryBounds tests a swept segment against an
 * axis-aligned box with the slab method and checks containment in the XZ plane. DriveTerrainPatch
 * shrinks a terrain collider's bounds to the heightmap samples under a query region. It reuses
 * that result for the rest of the frame while later regions stay inside its expanded cover. When
 * the terrain is rotated, scaled, flat or lacks usable data, it returns the full collider bounds
 * instead.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class DriveQueryBounds
    {
        /// <summary>
        /// near and far narrow the segment parameter from 0..1 axis by axis. Example: start x -2,
        /// motion x 4 and a box from -1 to 1 give .25 to .75.
        /// </summary>
        internal static bool Segment(Bounds bounds, Vector3 start, Vector3 motion)
        {
            var minimum = bounds.min;
            var maximum = bounds.max;
            var near = 0f;
            var far = 1f;
            return Axis(start.x, motion.x, minimum.x, maximum.x, ref near, ref far) &&
                Axis(start.y, motion.y, minimum.y, maximum.y, ref near, ref far) &&
                Axis(start.z, motion.z, minimum.z, maximum.z, ref near, ref far);
        }

        private static bool Axis(float start, float motion, float min, float max, ref float near, ref float far)
        {
            // Motion that is almost zero counts as parallel, so the start must already lie inside
            // this slab.
            if (Math.Abs(motion) < 1e-8f) return start >= min && start <= max;
            var a = (min - start) / motion;
            var b = (max - start) / motion;
            if (a > b) { var swap = a; a = b; b = swap; }
            near = Math.Max(near, a);
            far = Math.Min(far, b);
            return near <= far;
        }

        /// <summary>
        /// Only X and Z are compared; Y is ignored.
        /// </summary>
        internal static bool CoversXZ(Bounds cover, Bounds region)
        {
            return region.min.x >= cover.min.x && region.max.x <= cover.max.x &&
                region.min.z >= cover.min.z && region.max.z <= cover.max.z;
        }
    }

    internal sealed class DriveTerrainPatch
    {
        private readonly TerrainCollider _terrain;
        private Bounds _cover;
        private Bounds _bounds;
        /// <summary>
        /// -1 means nothing is cached yet.
        /// </summary>
        private int _frame = -1;

        internal DriveTerrainPatch(TerrainCollider terrain) { _terrain = terrain; }

        internal Bounds Bounds(Bounds region)
        {
            // Reuses the cache only within the same frame and when the new region fits inside the
            // cover in XZ.
            if (_frame == Time.frameCount && DriveQueryBounds.CoversXZ(_cover, region)) return _bounds;
            var full = _terrain.bounds;
            var data = _terrain.terrainData;
            var transform = _terrain.transform;
            // The sample-to-world mapping below assumes no rotation and unit scale.
            if (data == null || full.size.y < .001f ||
                transform.rotation != Quaternion.identity || transform.lossyScale != Vector3.one) return full;
            var size = data.size;
            var origin = transform.position;
            var resolution = data.heightmapResolution;
            if (size.x <= 0 || size.z <= 0 || resolution < 2) return full;
            // Expanding by 4 lets nearby queries later in the frame hit the cache.
            _cover = region; _cover.Expand(4);
            // World position to sample index. Example: size 500, resolution 513 and an offset of
            // 100 give 102.4, floored to 102. The max side is ceiled so the patch encloses the
            // region.
            var minX = Math.Max(0, (int)Math.Floor((_cover.min.x - origin.x) / size.x * (resolution - 1)));
            var minZ = Math.Max(0, (int)Math.Floor((_cover.min.z - origin.z) / size.z * (resolution - 1)));
            var maxX = Math.Min(resolution - 1, (int)Math.Ceiling((_cover.max.x - origin.x) / size.x * (resolution - 1)));
            var maxZ = Math.Min(resolution - 1, (int)Math.Ceiling((_cover.max.z - origin.z) / size.z * (resolution - 1)));
            // A region entirely off the terrain in X or Z leaves an empty index range.
            if (minX > maxX || minZ > maxZ) return full;
            var heights = data.GetHeights(minX, minZ, maxX - minX + 1, maxZ - minZ + 1);
            var low = 1f;
            var high = 0f;
            // Heights are normalized 0..1 and scaled by terrain height below.
            foreach (var height in heights) { low = Math.Min(low, height); high = Math.Max(high, height); }
            var minimum = new Vector3(origin.x + minX * size.x / (resolution - 1), origin.y + low * size.y,
                origin.z + minZ * size.z / (resolution - 1));
            var maximum = new Vector3(origin.x + maxX * size.x / (resolution - 1), origin.y + high * size.y,
                origin.z + maxZ * size.z / (resolution - 1));
            _bounds = new Bounds((minimum + maximum) * .5f, maximum - minimum);
            // The pad keeps a perfectly flat patch from producing a zero-height box.
            _bounds.Expand(.002f);
            _frame = Time.frameCount;
            return _bounds;
        }
    }
}
