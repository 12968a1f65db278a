/*
 * A fixed list of layer names. Includes tests a name by exact match, and Mask builds a LayerMask
 * from the whole list through LayerMask.GetMask.
 */
using UnityEngine;

namespace QUADENIA.MELVERIO {
    internal static class DriveCollisionLayers {
        internal static readonly string[] Names = {
            "Default", "HighPolyCollider", "Terrain", "TransparentCollider",
            "DoorLowPolyCollider", "Interactive", "Loot",
        };

        internal static bool Includes(string name) {
            return System.Array.IndexOf(Names, name) >= 0;
        }

        internal static int Mask() { return LayerMask.GetMask(Names); }
    }
}
