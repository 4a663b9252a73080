using UnityEngine;

namespace ObriNia.ItIsle
{
    /// <summary>
    /// One kind of castle island: its written file (embedded "ImmersiveTrader.Dens."+File), the
    /// measures of its ground and its building box. There are four, compared by reference.
    /// </summary>
    internal sealed class LevLayout
    {
        internal static readonly LevLayout Castle = new LevLayout { Id = 0, File = "castle.den", Swell = 20f };
        internal static readonly LevLayout Belmont = new LevLayout
        {
            Id = 1, File = "belmont.den", Grow = 40f, TwoIslands = true, CutZ = 20f, Islet = new Vector2(0f, 62f),
            IsletRadius = 18f, Low = 2f, ShoreRun = 6f
        };
        internal static readonly LevLayout Mistvale = new LevLayout { Id = 2, File = "mistvale.den", MistKeep = true, Flat = true, BoxX = 30f, BoxZ = 30f };
        internal static readonly LevLayout Shadow = new LevLayout { Id = 3, File = "shadow.den", Scattered = true };
        private static readonly LevLayout[] ById = { Castle, Belmont, Mistvale, Shadow };

        internal int Id;
        internal string File;
        internal int ShapeVersion = 1;
        internal float Grow, Swell, BoxX = 24f, BoxZ = 24f, Apron, MountainApron = 38f, Disc, Plateau = 22f,
            DirtX, DirtZ, CutZ, Low, ShoreRun, IsletRadius;
        internal int Half = 112;
        internal Vector2 Islet;
        internal Vector3 BlueprintOrigin;
        internal bool Flat, TwoIslands, MistKeep, NoGround, Scattered;

        /// <summary>The layout written on a castle's record; one written before the layout was
        /// kept is the castle.</summary>
        internal static LevLayout Of(ZDO castle)
        {
            int id = castle != null ? castle.GetInt(LevCastle.K("layout"), 0) : 0;
            return id >= 0 && id < ById.Length ? ById[id] : Castle;
        }

        /// <summary>Whether a point of the castle's own axes is inside the building's box.</summary>
        internal bool InBuilding(Vector3 local) => Mathf.Abs(local.x) < BoxX && Mathf.Abs(local.z) < BoxZ;

        /// <summary>How far a point is outside the building's box (negative inside).</summary>
        internal float FromBuilding(float x, float z) => Mathf.Max(Mathf.Abs(x) - BoxX, Mathf.Abs(z) - BoxZ);
    }
}
