/*
 * Lists every trader once as a fixed definition. Each holds an id, a shown name, a land, a number
 * for that land running from 0 in the Meadows to 6 in the Ashlands, and a role. The flags
 * LiesAboutRewards and IsLegendary are each set on one trader only.
 */
using System.Collections.Generic;
using ImmersiveTrader.Models;

namespace ImmersiveTrader
{
    /// <summary>Every trader of the mod: two a land from the Meadows to the Ashlands, and Legendary Mieteg.</summary>
    internal static class TraderRegistry
    {
        /// <summary>
        /// TraderShopRegistry's rows find their trader here by Id with First, so every id used
        /// there must exist here or that lookup throws. A duplicate id would hide the later entry.
        /// Ids need not match names: cmok is shown as Tyrron.
        /// </summary>
        internal static readonly IReadOnlyList<TraderDefinition> Traders = new[]
        {
            new TraderDefinition("midka", "Midka", "Meadows", 0, "healer"),
            new TraderDefinition("troldad", "Troldad", "Meadows", 0, "woodsman"),
            new TraderDefinition("grimvald", "Grimvald", "Black Forest", 1, "fisherman"),
            new TraderDefinition("rudy_warg", "Rudy Warg", "Black Forest", 1, "hunter"),
            new TraderDefinition("mokra_dzika", "Mokra Dzika", "Swamp", 2, "herbalist"),
            new TraderDefinition("garvinia", "Garvinia", "Swamp", 2, "soldier"),
            new TraderDefinition("hrothgar", "Hrothgar", "Mountains", 3, "quartermaster", LiesAboutRewards: true),
            new TraderDefinition("ylva_frost", "Ylva Frost", "Mountains", 3, "brewer"),
            new TraderDefinition("bjarki_goldtooth", "Bjarki Goldtooth", "Plains", 4, "farmer"),
            new TraderDefinition("ragnar_turnipson", "Ragnar Turnipson", "Plains", 4, "moonshiner"),
            new TraderDefinition("cmok", "Tyrron", "Mistlands", 5, "warrior"),
            new TraderDefinition("grelka", "Grelka", "Mistlands", 5, "tinkerer"),
            new TraderDefinition("spalony_zenek", "Spalony Zenek", "Ashlands", 6, "smith"),
            new TraderDefinition("skjold_cinderborn", "Skjold Cinderborn", "Ashlands", 6, "warrior"),
            new TraderDefinition("legendary_mieteg", "Legendary Mieteg", "Ocean", 0, "wanderer", IsLegendary: true),
        };
    }
}
