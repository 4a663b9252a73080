using System;
using UnityEngine;

namespace ImmersiveTrader.Chains
{
    /// <summary>
    /// One chain of keychains: its tier, trophy and boss.
    /// "IT_" + Biome + "Core" is its core item.
    /// </summary>
    internal sealed class ChainDef
    {
        internal string Id = "";
        internal string Biome = "";
        internal int Tier;
        /// <summary>
        /// Trophy and Boss are read through delegates, so their names are fetched on each call.
        /// </summary>
        internal Func<string> Trophy;
        internal Func<string> Boss;

        /// <summary>
        /// The core item name is built from Biome; an empty Biome gives "IT_Core".
        /// </summary>
        internal string Core => "IT_" + Biome + "Core";
    }
}
