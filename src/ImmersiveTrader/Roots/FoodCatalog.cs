/*
 * Defines a catalog of preserved foods and the rules that scale their bonuses by quality tier.
 * FoodCatalog.All holds tier-1 FoodDefinition entries, and WithTier derives tier 2 and 3 variants
 * from a base entry with a labeled name and a suffixed prefab. FoodRules turns a tier into extra
 * duration, a percentage bonus, tooltip text and stat reductions, and merges several items' tiers
 * into one percentage counted over the three best distinct sources. FoodCommandRequest parses
 * list, status and spawn arguments, checking any food id against the catalog.
 */
using System.Collections.Generic;
using System;

namespace ImmersiveTrader.Roots
{
    internal static class FoodCatalog
    {
        /// <summary>
        /// Every entry uses the public constructor, so each is tier 1 and its own Base. Ids skip
        /// numbers, so they are not array positions; entries are found by Id, as Parse does. Effect
        /// is a short key for the affected cost or regeneration, and any "1%" in Attribute is what
        /// FoodRules.Attribute rewrites for higher tiers.
        /// </summary>
        internal static readonly FoodDefinition[] All =
        {
            new FoodDefinition("F01", Tr.N("Smoked Boar Jerky"), "BoarJerky", "IT_F01_SmokedBoarJerky", "attack stamina", Tr.N("Attack stamina cost −1%")), new FoodDefinition("F02", Tr.N("Smoked Minced Meat Sauce"), "MinceMeatSauce", "IT_F02_SmokedMincedMeatSauce", "attack stamina", Tr.N("Attack stamina cost −1%")),
            new FoodDefinition("F03", Tr.N("Dried Queen's Jam"), "QueensJam", "IT_F03_DriedQueensJam", "run stamina", Tr.N("Run stamina cost −1%")), new FoodDefinition("F04", Tr.N("Dried Carrot Soup"), "CarrotSoup", "IT_F04_DriedCarrotSoup", "jump stamina", Tr.N("Jump stamina cost −1%")), new FoodDefinition("F05", Tr.N("Smoked Deer Stew"), "DeerStew", "IT_F05_SmokedDeerStew", "block stamina", Tr.N("Block stamina cost −1%")), new FoodDefinition("F06", Tr.N("Dried Muckshake"), "ShocklateSmoothie", "IT_F06_DriedMuckshake", "jump stamina", Tr.N("Jump stamina cost −1%")), new FoodDefinition("F07", Tr.N("Smoked Turnip Stew"), "TurnipStew", "IT_F07_SmokedTurnipStew", "block stamina", Tr.N("Block stamina cost −1%")), new FoodDefinition("F08", Tr.N("Smoked Sausages"), "Sausages", "IT_F08_SmokedSausages", "attack stamina", Tr.N("Attack stamina cost −1%")), new FoodDefinition("F09", Tr.N("Smoked Black Soup"), "BlackSoup", "IT_F09_SmokedBlackSoup", "block stamina", Tr.N("Block stamina cost −1%")),
            new FoodDefinition("F13", Tr.N("Smoked Serpent Stew"), "SerpentStew", "IT_F13_SmokedSerpentStew", "block stamina", Tr.N("Block stamina cost −1%")), new FoodDefinition("F15", Tr.N("Smoked Wolf Jerky"), "WolfJerky", "IT_F15_SmokedWolfJerky", "run stamina", Tr.N("Run stamina cost −1%")), new FoodDefinition("F16", Tr.N("Smoked Wolf Skewer"), "WolfMeatSkewer", "IT_F16_SmokedWolfMeatSkewer", "attack stamina", Tr.N("Attack stamina cost −1%")), new FoodDefinition("F17", Tr.N("Smoked Eyescream"), "Eyescream", "IT_F17_SmokedEyescream", "eitr cost", Tr.N("Eitr cost when casting −1%")),
            new FoodDefinition("F19", Tr.N("Smoked Fish Wraps"), "FishWraps", "IT_F19_SmokedFishWraps", "run stamina", Tr.N("Run stamina cost −1%")), new FoodDefinition("F20", Tr.N("Smoked Lox Meat Pie"), "LoxPie", "IT_F20_SmokedLoxPie", "block stamina", Tr.N("Block stamina cost −1%")), new FoodDefinition("F21", Tr.N("Smoked Blood Pudding"), "BloodPudding", "IT_F21_SmokedBloodPudding", "jump stamina", Tr.N("Jump stamina cost −1%")),
            new FoodDefinition("F23", Tr.N("Smoked Meat Platter"), "MeatPlatter", "IT_F23_SmokedMeatPlatter", "attack stamina", Tr.N("Attack stamina cost −1%")), new FoodDefinition("F24", Tr.N("Smoked Honey-Glazed Chicken"), "HoneyGlazedChicken", "IT_F24_SmokedHoneyGlazedChicken", "dodge stamina", Tr.N("Dodge stamina cost −1%")), new FoodDefinition("F25", Tr.N("Smoked Misthare Supreme"), "MisthareSupreme", "IT_F25_SmokedMisthareSupreme", "dodge stamina", Tr.N("Dodge stamina cost −1%")),
            new FoodDefinition("F26", Tr.N("Dried Salad"), "Salad", "IT_F26_DriedSalad", "run stamina", Tr.N("Run stamina cost −1%")), new FoodDefinition("F27", Tr.N("Smoked Mushroom Omelette"), "MushroomOmelette", "IT_F27_SmokedMushroomOmelette", "jump stamina", Tr.N("Jump stamina cost −1%")), new FoodDefinition("F28", Tr.N("Smoked Fish 'n' Bread"), "FishAndBread", "IT_F28_SmokedFishAndBread", "run stamina", Tr.N("Run stamina cost −1%")), new FoodDefinition("F29", Tr.N("Smoked Stuffed Mushroom"), "MagicallyStuffedShroom", "IT_F29_SmokedStuffedMushroom", "eitr cost", Tr.N("Eitr cost when casting −1%")),
            new FoodDefinition("F30", Tr.N("Dried Yggdrasil Porridge"), "YggdrasilPorridge", "IT_F30_DriedYggdrasilPorridge", "eitr cost", Tr.N("Eitr cost when casting −1%")), new FoodDefinition("F31", Tr.N("Smoked Seeker Aspic"), "SeekerAspic", "IT_F31_SmokedSeekerAspic", "eitr cost", Tr.N("Eitr cost when casting −1%")), new FoodDefinition("F33", Tr.N("Smoked Fiery Svinstew"), "FierySvinstew", "IT_F33_SmokedFierySvinstew", "block stamina", Tr.N("Block stamina cost −1%")), new FoodDefinition("F34", Tr.N("Smoked Mashed Meat"), "MashedMeat", "IT_F34_SmokedMashedMeat", "attack stamina", Tr.N("Attack stamina cost −1%")),
            new FoodDefinition("F35", Tr.N("Smoked Piquant Pie"), "PiquantPie", "IT_F35_SmokedPiquantPie", "dodge stamina", Tr.N("Dodge stamina cost −1%")), new FoodDefinition("F36", Tr.N("Dried Spicy Marmalade"), "SpicyMarmalade", "IT_F36_DriedSpicyMarmalade", "run stamina", Tr.N("Run stamina cost −1%")), new FoodDefinition("F37", Tr.N("Dried Scorching Medley"), "ScorchingMedley", "IT_F37_DriedScorchingMedley", "jump stamina", Tr.N("Jump stamina cost −1%")), new FoodDefinition("F38", Tr.N("Smoked Roasted Crust Pie"), "RoastedCrustPie", "IT_F38_SmokedRoastedCrustPie", "jump stamina", Tr.N("Jump stamina cost −1%")),
            new FoodDefinition("F39", Tr.N("Dried Sizzling Berry Broth"), "SizzlingBerryBroth", "IT_F39_DriedSizzlingBerryBroth", "eitr cost", Tr.N("Eitr cost when casting −1%")), new FoodDefinition("F40", Tr.N("Dried Sparkling Shroomshake"), "SparklingShroomshake", "IT_F40_DriedSparklingShroomshake", "eitr cost", Tr.N("Eitr cost when casting −1%")), new FoodDefinition("F41", Tr.N("Dried Marinated Greens"), "MarinatedGreens", "IT_F41_DriedMarinatedGreens", "dodge stamina", Tr.N("Dodge stamina cost −1%")),
            new FoodDefinition("F43", Tr.N("Smoked Seal Blubber"), "CookedSealBlubber", "IT_F43_SmokedCookedSealBlubber", "block stamina", Tr.N("Block stamina cost −1%")), new FoodDefinition("F44", Tr.N("Smoked Moose Meat"), "CookedMooseMeat", "IT_F44_SmokedCookedMooseMeat", "attack stamina", Tr.N("Attack stamina cost −1%")),
            new FoodDefinition("F45", Tr.N("Dried Kale Chips"), "KaleChips", "IT_F45_DriedKaleChips", "jump stamina", Tr.N("Jump stamina cost −1%")), new FoodDefinition("F46", Tr.N("Dried Baked Poteitr"), "BakedPoteitr", "IT_F46_DriedBakedPoteitr", "stamina regeneration", "Stamina regeneration +1%"), new FoodDefinition("F47", Tr.N("Dried Oat Milk"), "OatMilk", "IT_F47_DriedOatMilk", "stamina regeneration", "Stamina regeneration +1%"),
            new FoodDefinition("F48", Tr.N("Dried Lingonberry Juice"), "Lingondricka", "IT_F48_DriedLingondricka", "run stamina", Tr.N("Run stamina cost −1%")), new FoodDefinition("F49", Tr.N("Twice-Smoked Moose Meat"), "SmokedMooseMeat", "IT_F49_SmokedSmokedMooseMeat", "attack stamina", Tr.N("Attack stamina cost −1%")), new FoodDefinition("F50", Tr.N("Twice-Smoked Fish"), "SmokedFish", "IT_F50_SmokedSmokedFish", "dodge stamina", Tr.N("Dodge stamina cost −1%")), new FoodDefinition("F51", Tr.N("Smoked Meatballs and Poteitr"), "MeatballsMashedPoteitr", "IT_F51_SmokedMeatballsMashedPoteitr", "block stamina", Tr.N("Block stamina cost −1%")),
            new FoodDefinition("F52", Tr.N("Smoked Meat in Bread"), "MooseKebab", "IT_F52_SmokedMooseKebab", "run stamina", Tr.N("Run stamina cost −1%")), new FoodDefinition("F53", Tr.N("Smoked Fish Soup"), "FishSoup", "IT_F53_SmokedFishSoup", "dodge stamina", Tr.N("Dodge stamina cost −1%")), new FoodDefinition("F54", Tr.N("Smoked Seal Meat Soup"), "SealSoup", "IT_F54_SmokedSealSoup", "block stamina", Tr.N("Block stamina cost −1%")), new FoodDefinition("F55", Tr.N("Dried Oatmeal"), "OatmealLingonberryJam", "IT_F55_DriedOatmealLingonberryJam", "stamina regeneration", "Stamina regeneration +1%"),
            new FoodDefinition("F56", Tr.N("Smoked Pancakes"), "Pancakes", "IT_F56_SmokedPancakes", "eitr cost", Tr.N("Eitr cost when casting −1%")), new FoodDefinition("F57", Tr.N("Smoked Oven Pancake"), "OvenPancake", "IT_F57_SmokedOvenPancake", "jump stamina", Tr.N("Jump stamina cost −1%"))
        };
    }

    internal sealed class FoodDefinition
    {
        /// <summary>
        /// Base points to the tier-1 catalog entry for every definition, including that entry
        /// itself, so a variant can always reach its catalog instance.
        /// </summary>
        internal readonly string Id, Name, Source, Prefab, Effect, Attribute; internal readonly int Tier; internal readonly FoodDefinition Base;
        /// <summary>
        /// BaseDuration and BaseName are the only mutable members here; they stay 0 and null unless
        /// assigned.
        /// </summary>
        internal float BaseDuration;
        internal string BaseName;
        internal FoodDefinition(string id, string name, string source, string prefab, string effect, string attribute)
        { Id = id; Name = name; Source = source; Prefab = prefab; Effect = effect; Attribute = attribute; Tier = 1; Base = this; }
        /// <summary>
        /// Copies every text field from b and marks the tier: Name gets " [" + TierLabel(tier) +
        /// "]" appended, and Prefab "IT_F05_SmokedDeerStew" becomes "IT_F05_SmokedDeerStew_T2" for
        /// tier 2.
        /// </summary>
        private FoodDefinition(FoodDefinition b, int tier)
        { Id = b.Id; Name = b.Name + " [" + FoodRules.TierLabel(tier) + "]"; Source = b.Source; Prefab = b.Prefab + "_T" + tier.ToString(); Effect = b.Effect; Attribute = b.Attribute; Tier = tier; Base = b; }
        /// <summary>
        /// Builds from Base rather than this, so calling WithTier on a variant never stacks
        /// suffixes. Tier 1 or lower returns the shared catalog instance, while each call above 1
        /// allocates a new object, so two tier-2 variants differ by reference. Tier is not capped
        /// here: WithTier(5) gets "_T5" and the label "Best".
        /// </summary>
        internal FoodDefinition WithTier(int tier)
        { return tier > 1 ? new FoodDefinition(Base, tier) : Base; }
        /// <summary>
        /// Tests the tier-1 Name, so a variant's bracket suffix does not affect the result; it is a
        /// plain prefix check on that string.
        /// </summary>
        internal bool Smoked => Base.Name.StartsWith("Smoked");
    }
    /// <summary>
    /// Tier-scaling helpers. ExtraSeconds clamps the tier to 1..3 and adds 4, giving 5, 6 or 7
    /// minutes: tier 2 gives (4+2)*60 = 360 seconds.
    /// </summary>
    internal static class FoodRules
    { internal static float ExtraSeconds(int tier) { return (4 + Math.Max(1, Math.Min(3, tier))) * 60f; }
        /// <summary>
        /// Tier 2 and above give 2%; anything else, including 0 or a negative tier, gives 1%.
        /// </summary>
        internal static float Percent(int tier) { return tier > 1 ? 0.02f : 0.01f; }
        /// <summary>
        /// Uses the same 1..3 clamp as ExtraSeconds, so tier 0 gives 1 and tier 9 gives 3.
        /// </summary>
        internal static int HealthTick(int tier) { return Math.Max(1, Math.Min(3, tier)); }
        /// <summary>
        /// Only tier 2 is Fine; tier 3 and every higher value is Best, and 1 or less is Poor.
        /// </summary>
        internal static string TierLabel(int tier) { return tier > 1 ? (tier == 2 ? Tr.N("Fine") : Tr.N("Best")) : Tr.N("Poor"); }
        /// <summary>
        /// Keeps only the highest tier seen per source key, so repeated items from one source count
        /// once.
        /// </summary>
        internal static float Percent(IEnumerable<KeyValuePair<string, int>> sourceTiers)
        { var best = new Dictionary<string,int>(); foreach (var p in sourceTiers) { int old; if (!best.TryGetValue(p.Key,out old)||p.Value>old) best[p.Key]=p.Value; }
            // Sums Percent over the three highest remaining tiers. Example:
            // (A,1),(A,3),(B,2),(C,1),(D,1) keeps A:3, B:2, C:1, D:1, takes 3, 2, 1 and returns
            // 0.02+0.02+0.01 = 0.05. Empty input returns 0.
            return System.Linq.Enumerable.Sum(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(best.Values,t=>t),3),t=>Percent(t)); }
        /// <summary>
        /// Subtracts a share of basis, not of current, with a negative percent treated as 0 and the
        /// result floored at 0: current 10, basis 20, percent 0.05 gives 10 − 1 = 9.
        /// </summary>
        internal static float Reduce(float current, float basis, float percent) { return Math.Max(0f, current - basis * Math.Max(0f, percent)); }
        /// <summary>
        /// Percent 0.05 gives 0.95, or 1.05 with increase; a negative percent is treated as 0,
        /// giving 1.
        /// </summary>
        internal static float Multiplier(float percent, bool increase=false) { return 1f + (increase ? 1f : -1f) * Math.Max(0f, percent); }
        /// <summary>
        /// Translates with Tr.T, then replaces each "1%" in that text with the tier's rounded
        /// percent, so tier 2 or 3 shows "2%" while tier 1 writes "1%" back unchanged.
        /// </summary>
        internal static string Attribute(string attribute, int tier) { return System.Text.RegularExpressions.Regex.Replace(Tr.T(attribute),"1%", Math.Round(Percent(tier)*100f).ToString()+"%"); }
        /// <summary>
        /// The red marker shows the same 5 to 7 minutes that ExtraSeconds adds for the clamped
        /// tier.
        /// </summary>
        internal static string Tooltip(string text, string duration, string attribute, int tier=1)
        { string mark="<color=#FF0000>+"+(4+Math.Max(1,Math.Min(3,tier))).ToString()+"min</color>";
            // Returning text that already carries the marker keeps repeated calls from appending
            // the bonus lines twice.
            if(text.Contains(mark)) return text;
            // Replaces only the value between the orange color tags after "$item_food_duration:"
            // with duration, then appends the marker and a new red line holding the tier-adjusted
            // attribute. If no such duration line exists, Regex.Replace returns the text unchanged
            // and no bonus appears.
            return System.Text.RegularExpressions.Regex.Replace(text,@"(\$item_food_duration:\s*<color=orange>)[^<]*(</color>)",m=>m.Groups[1].Value+duration+m.Groups[2].Value+" "+mark+"\n<color=#FF0000>"+Attribute(attribute,tier)+"</color>"); }
    }
    internal sealed class FoodCommandRequest
    {
        /// <summary>
        /// Amount and Tier default to 1 when omitted; Id stays null when no id is given, and Valid
        /// is false until Parse accepts the whole argument list.
        /// </summary>
        internal bool Valid; internal string Action; internal string Id; internal int Amount=1; internal int Tier=1;
        /// <summary>
        /// Accepts "list" or "status" alone, or "spawn [food] [Fnn] [amount] [tier]" with each part
        /// optional but in that order; the action is lower-cased, so "SPAWN" also works.
        /// </summary>
        internal static FoodCommandRequest Parse(string[] args)
        {
            var r=new FoodCommandRequest();
            // Empty args return with Valid false and Action null.
            if (args.Length==0) return r;
            r.Action=args[0].ToLowerInvariant();
            // Any extra argument after list or status makes the request invalid.
            if (r.Action=="list" || r.Action=="status") { r.Valid=args.Length==1; return r; }
            if (r.Action!="spawn") return r;
            int i=1;
            // Skipping the optional "food" keyword first keeps its leading F from being read as an
            // id.
            if (i<args.Length && args[i].Equals("food",System.StringComparison.OrdinalIgnoreCase)) i++;
            // Any token starting with F or f is taken as an id, upper-cased so "f03" matches
            // "F03".
            if (i<args.Length && args[i].StartsWith("F",System.StringComparison.OrdinalIgnoreCase))
            {
                r.Id=args[i++].ToUpperInvariant();
                // An unknown id returns early with Valid false, though Id keeps the rejected
                // value.
                if (!System.Linq.Enumerable.Any(FoodCatalog.All,d=>d.Id==r.Id)) return r;
            }
            if (i<args.Length)
            {
                // Amount must be 1..20; a non-numeric token makes TryParse write 0 into Amount
                // before the invalid return, so only Valid tells whether the fields are usable.
                if (!int.TryParse(args[i++],out r.Amount)||r.Amount<1||r.Amount>20) return r;
            }
            if (i<args.Length)
            {
                // Tier must be 1..3, the same range FoodRules clamps to.
                if (!int.TryParse(args[i++],out r.Tier)||r.Tier<1||r.Tier>3) return r;
            }
            // Valid only when every token was consumed: ["spawn","f03","5","2"] ends with i = 4 =
            // Length, giving F03, amount 5, tier 2, while a fifth token leaves i at 4 of 5 and
            // fails. "spawn 5" is valid with Id null.
            r.Valid=(i==args.Length);
            return r;
        }
    }
}
