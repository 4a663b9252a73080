using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>One spot of a rune board.</summary>
    internal sealed class RuneBoardSpot
    {
        internal Vector3 Position;
        internal Quaternion Rotation;
        /// <summary>
        /// Per-spot settings start at these defaults and are overwritten where the board's template
        /// gives values.
        /// </summary>
        internal float Drop = 2.6f;
        internal string Colour = "blue";
        internal string Open = "";
        internal float Depth = 0.6f;
        internal bool Backing = true;
        internal string With = "";
    }

    /// <summary>The spots of one rune board, where they meet, and its key.</summary>
    internal sealed class RuneBoardSet
    {
        /// <summary>
        /// Sorted by index, so the spots are walked in index order.
        /// </summary>
        internal readonly System.Collections.Generic.SortedDictionary<int, RuneBoardSpot> Spots =
            new System.Collections.Generic.SortedDictionary<int, RuneBoardSpot>();
        internal Vector3 Meet;
        internal string Key = "";
    }
}
