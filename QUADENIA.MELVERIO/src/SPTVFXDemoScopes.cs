using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// State shared by reference between the animator header helpers: the header's child rects.
    /// </summary>
    internal struct AnimatorHeaderScope
    {
        internal RectTransform[] header;
    }

    /// <summary>
    /// State shared by reference between the world-overlay drawing helpers: the camera that
    /// projects world points and the path graphic the lines go into.
    /// </summary>
    internal struct OverlayScope
    {
        internal Camera camera;
        internal DollyPathGraphic graphic;
    }
}
