using System;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>A creature's den in this mod.</summary>
    internal sealed class SeaDen
    {
        /// <summary>The island the den is beside.</summary>
        internal int Island;

        /// <summary>Its place.</summary>
        internal Vector3 Middle;
    }

    /// <summary>The hooks another part hangs in here for the dens.</summary>
    internal static class SeaDens
    {
        /// <summary>Finds a den's place by an island.</summary>
        internal delegate bool Finder(Vector3 from, Vector3 dir, int island, int tier, out Vector3 middle);

        internal static Finder Find;

        internal static Func<Vector3, Vector3, int, int, bool, ZDOID> Raise;
        internal static Action<Vector3> Clear;

        internal static Func<ZDOID, bool> KeeperDead;

        /// <summary>
        /// Clear is not required for the dens to be used.
        /// </summary>
        internal static bool Carried
        {
            get
            {
                return Find != null && Raise != null && KeeperDead != null;
            }
        }

        /// <summary>The furthest tier.</summary>
        internal static int MaxTier
        {
            get
            {
                return 6;
            }
        }

        /// <summary>
        /// A tier below the top draws 1 or 2, half and half; the top draws itself, the one below it, or 7,
        /// a third each.
        /// </summary>
        internal static int Draw(int tier)
        {
            if (tier >= MaxTier)
            {
                // Range(0, 3) with whole numbers gives 0, 1 or 2, each a third of the time.
                switch (UnityEngine.Random.Range(0, 3))
                {
                    case 1:
                        return MaxTier;
                    case 0:
                        return MaxTier - 1;
                    default:
                        return 7;
                }
            }

            // A tier below the top never draws anything but 1 or 2, whatever it is.
            return UnityEngine.Random.value < 0.5f ? 1 : 2;
        }
    }
}
