/*
 * Builds the default shop list once from a fixed table of rows, one row per trader and item, and
 * caches it. Each row becomes an offer that also carries its trader's land number, found in
 * TraderRegistry by trader id. ShipUpgrades.AddOffers is then handed the list before it is cached.
 */
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;

namespace ImmersiveTrader
{
    /// <summary>What the traders sell by default (the server owner's files add items and change prices).</summary>
    internal static class TraderShopRegistry
    {
        // trader, item, price, stack, reputation level, label
        private static readonly (string, string, int, int, int, string)[] Rows =
        {
            ("midka", "Honey", 20, 1, 1, "Honey"), ("midka", "MeadHealthMinor", 60, 1, 2, "Minor healing mead"),
            ("troldad", "Wood", 10, 10, 1, "Wood"), ("troldad", "Resin", 15, 5, 2, "Resin"),
            ("grimvald", "FishingBait", 10, 20, 1, "Fishing bait"), ("grimvald", "FishingRod", 350, 1, 2, "Fishing rod"),
            ("rudy_warg", "ArrowFlint", 20, 20, 1, "Flint arrows"), ("rudy_warg", "DeerHide", 15, 2, 2, "Deer hide"),
            ("mokra_dzika", "Thistle", 15, 5, 1, "Thistle"), ("mokra_dzika", "Guck", 40, 2, 2, "Guck"),
            ("garvinia", "Ooze", 20, 5, 1, "Ooze"), ("garvinia", "IronNails", 50, 10, 2, "Iron nails"),
            ("hrothgar", "Obsidian", 20, 5, 1, "Obsidian"), ("hrothgar", "Silver", 100, 1, 3, "Silver"),
            ("ylva_frost", "OnionSeeds", 30, 5, 1, "Onion seeds"), ("ylva_frost", "FreezeGland", 40, 2, 2, "Freeze gland"),
            ("bjarki_goldtooth", "Barley", 15, 5, 1, "Barley"), ("bjarki_goldtooth", "Flax", 15, 5, 2, "Flax"),
            ("ragnar_turnipson", "BarleyFlour", 30, 5, 1, "Barley flour"), ("ragnar_turnipson", "LoxMeat", 40, 2, 2, "Lox meat"),
            ("cmok", "Sap", 30, 5, 1, "Sap"), ("cmok", "Softtissue", 60, 2, 2, "Soft tissue"),
            ("grelka", "RoyalJelly", 40, 5, 1, "Royal jelly"), ("grelka", "BlackMarble", 20, 5, 2, "Black marble"),
            ("spalony_zenek", "Grausten", 10, 10, 1, "Grausten"), ("spalony_zenek", "FlametalNew", 150, 1, 3, "Flametal"),
            ("skjold_cinderborn", "Blackwood", 15, 10, 1, "Ashwood"), ("skjold_cinderborn", "CeramicPlate", 60, 5, 2, "Ceramic plate"),
        };

        /// <summary>
        /// Null until BaseOffers is first read; from then on the same list object is returned every
        /// time.
        /// </summary>
        private static List<TraderOfferDefinition> _offers;

        internal static IEnumerable<TraderOfferDefinition> BaseOffers
        {
            get
            {
                if (_offers != null) return _offers;
                // The reputation level moves from the row's fifth place to the offer's last
                // argument, after the trader's land number and the label. For example,
                // ("grimvald", "FishingRod", 350, 1, 2, "Fishing rod") becomes (grimvald,
                // FishingRod, 350, 1, 1, Fishing rod, 2), since grimvald's land number is 1.
                var list = Rows.Select(r => new TraderOfferDefinition(r.Item1, r.Item2, r.Item3, r.Item4,
                    TraderRegistry.Traders.First(t => t.Id == r.Item1).BiomeTier, r.Item6, r.Item5)).ToList();
                // Runs only on the first read, and whatever it puts into the list is part of every
                // later result.
                ShipUpgrades.AddOffers(list);
                return _offers = list;
            }
        }
    }
}
