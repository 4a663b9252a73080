/*
 * Defines the ship upgrades that scrolls teach and carries them from item to ship. All lists every
 * tier of every upgrade. Register turns each upgrade into one consumable scroll item once vanilla
 * prefabs exist. ConsumePatch records a read scroll's tier in the local player's custom data, and
 * Fit and UpgradeTo store each part's fitted tier there too. When that player builds a Karve or
 * VikingShip, StampPatch writes the fitted tiers as a text stamp into the ship's ZDO.
 * ShipUpgradeState then parses that stamp on every client and scales the ship's forces, health,
 * impact reduction and ram damage from remembered base values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ImmersiveTrader.Models;
using ImmersiveTrader.Quests;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ImmersiveTrader
{
  // Ship upgrades: sail, oar, hull, bow ram and bow lantern scrolls. Reading a scroll unlocks the upgrade; the
  // fitted upgrades are stamped onto every upgradable ship the player builds.
  internal static class ShipUpgrades
  {
    internal const string Prefix = "IT_Ship_";
    internal const string KitPrefab = "IT_ShipRepairKit";
    /// <summary>
    /// ZDO key under which a built ship carries its stamp; StampPatch writes it and
    /// ShipUpgradeState polls it, so both must use this same key.
    /// </summary>
    internal const string StampKey = "it_shipup";
    /// <summary>
    /// Prefix of the per-part slots in the player's custom data, completed with the ShipPart name,
    /// for example "it.shipup.Hull".
    /// </summary>
    private const string CustomKey = "it.shipup.";
    /// <summary>
    /// Sail and oar effect per tier as a fraction: a speed sail at tier 3 gets 0.04 × 3 = 0.12,
    /// shown as +12%.
    /// </summary>
    internal const float SailOarsPerLevel = 0.04f;
    /// <summary>
    /// Hull effect per tier; a balanced hull splits it, so balanced tier 2 gives 0.075 × 2 / 2 =
    /// 0.075 to both hitpoints and impact.
    /// </summary>
    internal const float HullPerLevel = 0.075f;
    internal const float RamPerLevel = 0.075f;
    private const int KitPrice = 100;
    private const int KitReputation = 1;
    private const int LanternPrice = 300;
    private const int LanternReputation = 2;
    /// <summary>
    /// Placeholder left in a scroll's description; LevelTooltipPatch swaps it for the effect lines
    /// of the shown tier, so it must not appear in any real text.
    /// </summary>
    private const string LevelMarker = "@@IT_LEVEL@@";
    /// <summary>
    /// Holds the ';'-separated Ids of every unlocked tier in the player's custom data.
    /// </summary>
    private const string UnlockedKey = "it.shipup.unlocked";

    /// <summary>
    /// Cache for WallLanternLight; with the flag below, a lantern without a light is remembered as
    /// null instead of being searched again.
    /// </summary>
    private static (float range, float intensity)? _wallLantern;
    private static bool _wallLanternRead;

    /// <summary>
    /// Yields each tier in a fixed order: sails per biome, then oars, hull, bow ram and lanterns.
    /// That is 7 × 3 × 3 = 63 sails, 9 oars, 9 hulls, 3 rams and 3 × 2 = 6 lanterns, 90 in all.
    /// Only sails carry a biome; the others get an empty string, which Encode leaves out. It reads
    /// the variant and biome arrays, so those arrays must be initialized before it runs.
    /// </summary>
    internal static IEnumerable<ShipUpgrade> All()
    {
      foreach (string biome in Biomes)
      {
        foreach (string variant in SailOarsVariants)
        {
          for (int level = 1; level <= 3; level++)
            yield return new ShipUpgrade(ShipPart.Sail, variant, level, biome);
        }
      }
      foreach (string variant in SailOarsVariants)
      {
        for (int level = 1; level <= 3; level++)
          yield return new ShipUpgrade(ShipPart.Oars, variant, level, "");
      }
      foreach (string variant in HullVariants)
      {
        for (int level = 1; level <= 3; level++)
          yield return new ShipUpgrade(ShipPart.Hull, variant, level, "");
      }
      for (int level = 1; level <= 3; level++)
        yield return new ShipUpgrade(ShipPart.Bow, "ram", level, "");
      foreach (string variant in LanternVariants)
      {
        // Lanterns stop at MaxLevel, which is 2, while every other part runs to tier 3.
        for (int level = 1; level <= MaxLevel(ShipPart.Lantern); level++)
          yield return new ShipUpgrade(ShipPart.Lantern, variant, level, "");
      }
    }

    // The vanilla prefab a lantern scroll is built on.
    internal static string VanillaLantern(string variant) =>
      variant == "dn" ? "Lantern_DN" : variant == "hooded" ? "Lantern_hooded" : "Lantern";

    // Every part has three tiers, the lantern two (plain and with wisps).
    internal static int MaxLevel(ShipPart part) =>
      part == ShipPart.Lantern ? 2 : 3;

    // How far the lantern pushes the mist away, per variant.
    internal static int LanternMistRadius(string variant) =>
      variant == "dn" ? 5 : variant == "hooded" ? 6 : 4;

    /// <summary>
    /// Multiplier on a lantern's light radius and intensity: 1.6 for "dn", 1.2 for the others.
    /// </summary>
    internal static float LightFactor(string variant) => variant == "dn" ? 1.6f : 1.2f;

    // The range and intensity of the game's Dvergr wall lantern, read once.
    internal static (float range, float intensity)? WallLanternLight()
    {
      // Once a lookup has finished, its result is returned from the cache, even when that result
      // is null.
      if (_wallLanternRead) return _wallLantern;
      GameObject piece = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("piece_dvergr_lantern") : null;
      // When the prefab manager or the prefab is not there yet, null is returned without setting
      // the flag, so a later call tries again.
      if (piece == null) return null;
      // Of all lights on the piece, inactive ones included, the one with the largest range is
      // taken.
      Light light = piece.GetComponentsInChildren<Light>(true).OrderByDescending(l => l.range).FirstOrDefault();
      // From here on the lookup counts as done, so a prefab without a light logs its warning once
      // and then yields null for good.
      _wallLanternRead = true;
      if (light == null)
      {
        Plugin.Log.LogWarning("Ship lanterns: the game's piece_dvergr_lantern has no light; the plain and the Dverger lantern keep a 4 m light.");
        return null;
      }
      _wallLantern = (light.range, light.intensity);
      Plugin.Log.LogDebug(string.Format("Ship lanterns: the Dvergr wall lantern (piece_dvergr_lantern) shines {0:0.0} m at intensity {1:0.00}.", light.range, light.intensity));
      return _wallLantern;
    }

    /// <summary>
    /// Hooded lanterns use a fixed 11 m base, so RoundToInt(11 × 1.2) = 13. The others use the wall
    /// lantern's range, or 4 m when it can't be read. With 4 m the plain lantern gives
    /// RoundToInt(4.8) = 5 and "dn" gives RoundToInt(6.4) = 6.
    /// </summary>
    internal static int LanternRadius(string variant)
    {
      if (variant == "hooded") return Mathf.RoundToInt(11f * LightFactor(variant));
      (float range, float intensity)? wall = WallLanternLight();
      return Mathf.RoundToInt((wall.HasValue ? wall.Value.range : 4f) * LightFactor(variant));
    }

    /// <summary>
    /// Uses the wall lantern's intensity when it was read, else the caller's own value, and then
    /// applies the variant's factor. The hooded lantern takes the wall intensity as well, although
    /// its radius ignores the wall range.
    /// </summary>
    internal static float LanternIntensity(string variant, float own)
    {
      (float range, float intensity)? wall = WallLanternLight();
      return (wall.HasValue ? wall.Value.intensity : own) * LightFactor(variant);
    }

    internal static int LanternWisps(string variant) => variant == "dn" ? 3 : variant == "hooded" ? 4 : 2;

    /// <summary>
    /// Passes the vanilla lantern's item name through Localize. It falls back to the fixed "Bow
    /// lantern" text when the prefab, its ItemDrop or the localization instance is missing, or when
    /// the name is empty.
    /// </summary>
    internal static string LanternName(string variant)
    {
      GameObject prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(VanillaLantern(variant)) : null;
      string name = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? "" : "";
      return name.Length > 0 && Localization.instance != null ? Localization.instance.Localize(name) : Tr.T("Bow lantern");
    }

    /// <summary>
    /// Looks a prefab name up in ById; null and unknown names both give null.
    /// </summary>
    internal static ShipUpgrade Find(string prefab) => prefab != null && ById.TryGetValue(prefab, out ShipUpgrade u) ? u : null;

    /// <summary>
    /// Any level other than 1 or 2 prints as "III".
    /// </summary>
    internal static string Roman(int level) => level == 1 ? "I" : level == 2 ? "II" : "III";
    /// <summary>
    /// An unknown biome, including the empty biome of non-sail parts, makes IndexOf return -1. That
    /// is clamped to 0, so the first name, Meadows, is used.
    /// </summary>
    internal static string BiomeName(string biome) => Tr.T(BiomeNames[Math.Max(0, Array.IndexOf(Biomes, biome))]);

    /// <summary>
    /// Full display name: the ram and lanterns have their own forms, sails add the biome to the
    /// "part: variant tier" pattern, and lantern tier 2 gets the wisps wording.
    /// </summary>
    internal static string NameOf(ShipUpgrade u)
    {
      switch (u.Part)
      {
        case ShipPart.Bow:
          return Tr.F("Bow ram {0}", Roman(u.Level));
        case ShipPart.Lantern:
          return u.Level >= 2 ? Tr.F("{0} with wisps", LanternName(u.Variant)) : LanternName(u.Variant);
        case ShipPart.Sail:
          return Tr.F("{0}: {1} {2} ({3})", Tr.T(PartNames[u.Part]), Tr.T(VariantNames[u.Variant]), Roman(u.Level), BiomeName(u.Biome));
        default:
          return Tr.F("{0}: {1} {2}", Tr.T(PartNames[u.Part]), Tr.T(VariantNames[u.Variant]), Roman(u.Level));
      }
    }

    // The part's own name, without variant or tier.
    internal static string PartName(ShipPart part) => Tr.T(PartNames[part]);

    // The core prefab of the given biome.
    private static string CorePrefab(string biome) =>
      RelicCatalog.All.Where(c => c.Kind == RelicKind.Core).FirstOrDefault(c => string.Equals(
          c.Id.Substring(0, c.Id.Length - "Core".Length), biome, StringComparison.OrdinalIgnoreCase))?.Prefab;

    // The reputation each tier costs.
    internal static int Reputation(ShipPart part, int level) => part == ShipPart.Lantern
      ? LanternReputation
      : new[] { 2, 3, 5 }[Math.Max(1, Math.Min(3, level)) - 1];

    // Where the scroll sells: the sail's own biome, the mistlands for the lantern, the black forest for the rest.
    internal static string SellerBiome(ShipUpgrade u) =>
      u.Part == ShipPart.Sail ? u.Biome
      : u.Part == ShipPart.Lantern ? "mistlands"
      : "blackforest";

    // Oars tier 3 asks two cores instead of three.
    private static int CoreAmount(ShipUpgrade u, int level) => u.Part == ShipPart.Oars && level == 3 ? 2 : level;

    // Where a tier's core comes from.
    internal static string CoreBiome(ShipUpgrade u, int level)
    {
      // Clamps the tier to 1..3 and turns it into a 0-based index, so an out-of-range level picks
      // the first or last biome.
      int each = Math.Max(1, Math.Min(3, level)) - 1;
      switch (u.Part)
      {
        // A sail takes its core from its own biome at every tier.
        case ShipPart.Sail: return u.Biome;
        case ShipPart.Lantern: return "mistlands";
        case ShipPart.Oars: return new[] { "blackforest", "mountains", "mistlands" }[each];
        case ShipPart.Hull: return new[] { "blackforest", "swamp", "mountains" }[each];
        // Only the bow ram reaches the default branch.
        default: return new[] { "blackforest", "mountains", "plains" }[each];
      }
    }

    // The biomes whose traders may sell a tier: the scroll's own and the core's.
    internal static List<string> AllowedBiomes(ShipUpgrade u, int level) =>
      new[] { SellerBiome(u), CoreBiome(u, level) }.Distinct().ToList();

    // What each tier costs: the core of its biome, the materials and the coins.
    internal static List<(string item, int[] costs)> CostsFor(ShipUpgrade u)
    {
      var costs = new List<(string item, int[] costs)>();
      // Adds an amount to one item's tier column. On an item's first use it creates a zero row of
      // three, so an item used at several tiers keeps one row, in order of first use. Writing
      // through costs[i].costs works although the list indexer returns a tuple copy, because the
      // copy still refers to the same int array. level must be 1..3.
      void Cost(string prefab, int level, int amount)
      {
        int i = costs.FindIndex(c => c.item == prefab);
        if (i < 0) { costs.Add((prefab, new int[3])); i = costs.Count - 1; }
        costs[i].costs[level - 1] += amount;
      }
      // A lantern's tier 1 costs no core; its cores start at tier 2, where CoreAmount gives 2
      // mistlands cores.
      for (int level = u.Part == ShipPart.Lantern ? 2 : 1;
        level <= MaxLevel(u.Part); level++)
      {
        // CorePrefab takes the Core relic whose Id, with its last four characters cut off, equals
        // the biome ignoring case. When none matches, the core cost is left out without any
        // message.
        string core = CorePrefab(CoreBiome(u, level));
        if (core != null) Cost(core, level, CoreAmount(u, level));
      }

      switch (u.Part)
      {
        case ShipPart.Sail:
          (string item, int l1, int l2, int l3)[] sail =
          {
            ("DeerHide", 20, 20, 20),
            ("LeatherScraps", 10, 0, 0),
            ("BronzeNails", 15, 0, 0),
            ("WolfPelt", 0, 15, 0),
            ("IronNails", 0, 20, 0),
            ("LoxPelt", 0, 0, 15),
            ("LinenThread", 0, 0, 20)
          };
          // Only nonzero amounts are added, so an item creates no entry for a tier it is absent
          // from. Sail tier 1, for example, costs its biome's core ×1, 20 DeerHide, 10
          // LeatherScraps, 15 BronzeNails and 150 coins.
          foreach (var row in sail)
          {
            if (row.l1 > 0) Cost(row.item, 1, row.l1);
            if (row.l2 > 0) Cost(row.item, 2, row.l2);
            if (row.l3 > 0) Cost(row.item, 3, row.l3);
          }
          break;

        case ShipPart.Oars:
          (string item, int l1, int l2, int l3)[] oars =
          {
            ("RoundLog", 40, 40, 0),
            ("Tin", 10, 10, 0),
            ("Bronze", 10, 0, 0),
            ("Silver", 0, 10, 10),
            ("YggdrasilWood", 0, 0, 30),
            ("Sap", 0, 0, 10)
          };
          // Oars tier 3 costs 2 mistlands cores (from CoreAmount), 10 Silver, 30 YggdrasilWood, 10
          // Sap and 450 coins.
          foreach (var row in oars)
          {
            if (row.l1 > 0) Cost(row.item, 1, row.l1);
            if (row.l2 > 0) Cost(row.item, 2, row.l2);
            if (row.l3 > 0) Cost(row.item, 3, row.l3);
          }
          break;

        case ShipPart.Lantern:
          (string item, int l1, int l2, int l3)[] lantern = { ("Wisp", 0, 15, 0) };
          // Only tier 2 has a material, 15 Wisp, and lanterns get no coin cost below.
          foreach (var row in lantern)
          {
            if (row.l1 > 0) Cost(row.item, 1, row.l1);
            if (row.l2 > 0) Cost(row.item, 2, row.l2);
            if (row.l3 > 0) Cost(row.item, 3, row.l3);
          }
          break;

        case ShipPart.Hull:
          (string item, int l1, int l2, int l3)[] hull =
          {
            ("ShieldBronzeBuckler", 4, 0, 0),
            ("ShieldIronBuckler", 0, 4, 0),
            ("ShieldSilver", 0, 0, 4),
            ("BronzeNails", 30, 0, 0),
            ("IronNails", 0, 30, 50),
            ("RoundLog", 20, 0, 0),
            ("ElderBark", 0, 20, 0),
            ("Obsidian", 0, 0, 15)
          };
          // Hull tier 3 costs 3 mountains cores, 4 ShieldSilver, 50 IronNails, 15 Obsidian and 450
          // coins.
          foreach (var row in hull)
          {
            if (row.l1 > 0) Cost(row.item, 1, row.l1);
            if (row.l2 > 0) Cost(row.item, 2, row.l2);
            if (row.l3 > 0) Cost(row.item, 3, row.l3);
          }
          break;

        default:
          (string item, int l1, int l2, int l3)[] bow =
          {
            ("Bronze", 20, 0, 0),
            ("BronzeNails", 20, 0, 0),
            ("RoundLog", 20, 20, 0),
            ("FineWood", 0, 0, 20),
            ("Silver", 0, 20, 0),
            ("IronNails", 0, 20, 20),
            ("BlackMetal", 0, 0, 20)
          };
          // Bow ram tier 2 costs 2 mountains cores, 20 RoundLog, 20 Silver, 20 IronNails and 300
          // coins.
          foreach (var row in bow)
          {
            if (row.l1 > 0) Cost(row.item, 1, row.l1);
            if (row.l2 > 0) Cost(row.item, 2, row.l2);
            if (row.l3 > 0) Cost(row.item, 3, row.l3);
          }
          break;
      }

      // Every part but the lantern pays SailCoins per tier: 150, 300 and 450.
      if (u.Part != ShipPart.Lantern)
        for (int tier = 1; tier <= 3; tier++) Cost("Coins", tier, SailCoins[tier - 1]);

      return costs;
    }

    /// <summary>
    /// Label for a list of choices within one part, so the part name is dropped, except for the
    /// ram, which has no variant to show.
    /// </summary>
    internal static string ChoiceLabel(ShipUpgrade u)
    {
      switch (u.Part)
      {
        case ShipPart.Bow:
          return Tr.F("Bow ram {0}", Roman(u.Level));
        case ShipPart.Lantern:
          return NameOf(u);
        case ShipPart.Sail:
          return Tr.T(VariantNames[u.Variant]) + " " + Roman(u.Level) + " (" + BiomeName(u.Biome) + ")";
        default:
          return Tr.T(VariantNames[u.Variant]) + " " + Roman(u.Level);
      }
    }

    /// <summary>
    /// Fractions that ShipUpgradeState adds on top of 1. Impact is the share of collision damage
    /// removed, and Ram the share of the bow's impact damage dealt again.
    /// </summary>
    internal struct Effects
    {
      internal float SailSpeed, SailTurn, OarSpeed, OarTurn, Health, Impact, Ram;

      /// <summary>
      /// Sums field by field so several upgrades can be folded together; two upgrades touching the
      /// same field add up rather than multiply.
      /// </summary>
      public static Effects operator +(Effects a, Effects b) => new Effects
      {
        SailSpeed = a.SailSpeed + b.SailSpeed,
        SailTurn = a.SailTurn + b.SailTurn,
        OarSpeed = a.OarSpeed + b.OarSpeed,
        OarTurn = a.OarTurn + b.OarTurn,
        Health = a.Health + b.Health,
        Impact = a.Impact + b.Impact,
        Ram = a.Ram + b.Ram
      };
    }

    // The percentage effects of one upgrade at its tier.
    internal static Effects EffectsOf(ShipUpgrade u)
    {
      // The result depends only on part, variant and tier; a sail's biome changes only its seller
      // and core.
      var e = new Effects();
      float per = SailOarsPerLevel * u.Level;
      float perHull = HullPerLevel * u.Level;
      switch (u.Part)
      {
        case ShipPart.Sail:
          // "speed" puts the whole share on speed, "maneuver" puts it on turning, and "balanced"
          // puts half on each. A balanced sail at tier 3 thus gets 0.12 / 2 = 0.06 for both.
          if (u.Variant != "maneuver") e.SailSpeed = u.Variant == "balanced" ? per / 2f : per;
          if (u.Variant != "speed") e.SailTurn = u.Variant == "balanced" ? per / 2f : per;
          break;
        case ShipPart.Oars:
          if (u.Variant != "maneuver") e.OarSpeed = u.Variant == "balanced" ? per / 2f : per;
          if (u.Variant != "speed") e.OarTurn = u.Variant == "balanced" ? per / 2f : per;
          break;
        case ShipPart.Hull:
          // "health" and "impact" take the whole hull share; "balanced" splits it between them.
          if (u.Variant != "impact") e.Health = u.Variant == "balanced" ? perHull / 2f : perHull;
          if (u.Variant != "health") e.Impact = u.Variant == "balanced" ? perHull / 2f : perHull;
          break;
        case ShipPart.Bow:
          e.Ram = RamPerLevel * u.Level;
          break;
        // A lantern changes no handling number.
      }
      return e;
    }

    /// <summary>
    /// Formats a fraction as a percent with at most one decimal, using the invariant culture so the
    /// decimal sign doesn't depend on locale; 0.075 prints as 7.5.
    /// </summary>
    private static string Pct(float v) => (v * 100f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Yields one coloured line per positive field, so fields a variant leaves at zero print
    /// nothing. Impact gets a minus sign because it lowers damage taken.
    /// </summary>
    internal static IEnumerable<string> EffectLines(Effects e)
    {
      if (e.SailSpeed > 0f) yield return Tr.T("Sailing speed") + ": <color=yellow>+" + Pct(e.SailSpeed) + "%</color>";
      if (e.SailTurn > 0f) yield return Tr.T("Sailing manoeuvrability") + ": <color=yellow>+" + Pct(e.SailTurn) + "%</color>";
      if (e.OarSpeed > 0f) yield return Tr.T("Rowing speed") + ": <color=yellow>+" + Pct(e.OarSpeed) + "%</color>";
      if (e.OarTurn > 0f) yield return Tr.T("Rowing manoeuvrability") + ": <color=yellow>+" + Pct(e.OarTurn) + "%</color>";
      if (e.Health > 0f) yield return Tr.T("Hitpoints") + ": <color=yellow>+" + Pct(e.Health) + "%</color>";
      if (e.Impact > 0f) yield return Tr.T("Collision damage taken") + ": <color=yellow>-" + Pct(e.Impact) + "%</color>";
      if (e.Ram > 0f) yield return Tr.T("Ramming damage") + ": <color=yellow>+" + Pct(e.Ram) + "%</color>";
    }

    // The vanilla lantern's item name, else the upgrade's own name.
    private static string LanternItemName(ShipUpgrade u) => PrefabManager.Instance.GetPrefab(VanillaLantern(u.Variant))?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? NameOf(u);

    /// <summary>
    /// Item name without a tier, since one item carries all tiers as its quality. Sails add their
    /// biome, and the ram is just the part name.
    /// </summary>
    internal static string ItemNameOf(ShipUpgrade u)
    {
      switch (u.Part)
      {
        case ShipPart.Lantern:
          return NameOf(u);
        case ShipPart.Bow:
          return PartName(u.Part);
        case ShipPart.Sail:
          return PartName(u.Part) + ": " + Tr.T(VariantNames[u.Variant]) + " (" + BiomeName(u.Biome) + ")";
        default:
          return PartName(u.Part) + ": " + Tr.T(VariantNames[u.Variant]);
      }
    }

    // The effects of all three tiers side by side.
    private static IEnumerable<string> LevelLines(ShipUpgrade u)
    {
      // e[0] is u's own effects, while tiers 2 and 3 are built fresh. Lines appear for the fields
      // set in e[0], and their values are joined, so a tier 1 speed sail reads "+4% / +8% / +12%".
      var e = new[] { EffectsOf(u), EffectsOf(new ShipUpgrade(u.Part, u.Variant, 2, u.Biome)), EffectsOf(new ShipUpgrade(u.Part, u.Variant, 3, u.Biome)) };
      string worst(Func<Effects, float> pick, string sign) => string.Join(" / ", e.Select(x => sign + Pct(pick(x)) + "%"));
      if (e[0].SailSpeed > 0f) yield return Tr.T("Sailing speed") + ": <color=yellow>" + worst(x => x.SailSpeed, "+") + "</color>";
      if (e[0].SailTurn > 0f) yield return Tr.T("Sailing manoeuvrability") + ": <color=yellow>" + worst(x => x.SailTurn, "+") + "</color>";
      if (e[0].OarSpeed > 0f) yield return Tr.T("Rowing speed") + ": <color=yellow>" + worst(x => x.OarSpeed, "+") + "</color>";
      if (e[0].OarTurn > 0f) yield return Tr.T("Rowing manoeuvrability") + ": <color=yellow>" + worst(x => x.OarTurn, "+") + "</color>";
      if (e[0].Health > 0f) yield return Tr.T("Hitpoints") + ": <color=yellow>" + worst(x => x.Health, "+") + "</color>";
      if (e[0].Impact > 0f) yield return Tr.T("Collision damage taken") + ": <color=yellow>" + worst(x => x.Impact, "-") + "</color>";
      if (e[0].Ram > 0f) yield return Tr.T("Ramming damage") + ": <color=yellow>" + worst(x => x.Ram, "+") + "</color>";
    }

    // The lantern's block is its light and nothing else.
    internal static string LanternEffect(ShipUpgrade u) => u.Variant == "hooded"
      ? Tr.F("Beam ahead: {0} m", LanternRadius(u.Variant))
      : Tr.F("Light all round: {0} m", LanternRadius(u.Variant));

    /// <summary>
    /// Lanterns show their light text; every other part shows its effect lines joined by newlines.
    /// </summary>
    internal static string ShortInfo(ShipUpgrade u) => u.Part == ShipPart.Lantern ? LanternEffect(u) : string.Join("\n", EffectLines(EffectsOf(u)));

    // What moving from one tier to the next changes.
    internal static IEnumerable<string> DeltaLines(ShipUpgrade now, ShipUpgrade next)
    {
      // Lines follow the fields set in next; for a lantern all fields are zero, so only the wisps
      // line is yielded.
      Effects a = EffectsOf(now), b = EffectsOf(next);
      if (b.SailSpeed > 0f) yield return Delta(Tr.T("Sailing speed"), a.SailSpeed, b.SailSpeed, "+");
      if (b.SailTurn > 0f) yield return Delta(Tr.T("Sailing manoeuvrability"), a.SailTurn, b.SailTurn, "+");
      if (b.OarSpeed > 0f) yield return Delta(Tr.T("Rowing speed"), a.OarSpeed, b.OarSpeed, "+");
      if (b.OarTurn > 0f) yield return Delta(Tr.T("Rowing manoeuvrability"), a.OarTurn, b.OarTurn, "+");
      if (b.Health > 0f) yield return Delta(Tr.T("Hitpoints"), a.Health, b.Health, "+");
      if (b.Impact > 0f) yield return Delta(Tr.T("Collision damage taken"), a.Impact, b.Impact, "-");
      if (b.Ram > 0f) yield return Delta(Tr.T("Ramming damage"), a.Ram, b.Ram, "+");
      // A lantern's rise moves no handling number.
      if (now.Part == ShipPart.Lantern) yield return Tr.T("Wisps push the mist away");
    }

    /// <summary>
    /// Shows both values side by side, for example "+4% &gt; +8%" for a speed sail moving from tier
    /// 1 to tier 2.
    /// </summary>
    internal static string Delta(string label, float from, float to, string sign) =>
      label + ": <color=yellow>" + sign + Pct(from) + "% > " + sign + Pct(to) + "%</color>";

    // The ingredients of one tier.
    internal static List<(string item, int count)> CostOf(ShipUpgrade u, int level) =>
      CostsFor(u).Where(c => c.costs[Math.Max(0, Math.Min(2, level - 1))] > 0)
        .Select(c => (c.item, c.costs[Math.Max(0, Math.Min(2, level - 1))])).ToList();

    // The non-legendary traders of a biome, for the lore text: "A and B".
    private static string TraderNames(string biome)
    {
      // A biome's index doubles as the traders' BiomeTier; an unknown biome maps to tier 0.
      int tier = Math.Max(0, Array.IndexOf(Biomes, biome));
      List<string> names = TraderRegistry.Traders.Where(t => !t.IsLegendary && t.BiomeTier == tier).Select(t => t.Name).ToList();
      // Exactly two names are joined as "A and B", any other count is comma-joined, and no traders
      // give an empty string.
      return names.Count == 2 ? Tr.F("{0} and {1}", names[0], names[1]) : string.Join(", ", names);
    }

    private static string SailLore(string biome)
    {
      switch (biome)
      {
        case "meadows": return Tr.T("The first sail a young captain trusts to the wind: plain hide, honest stitches.");
        case "blackforest": return Tr.T("Dark hide and tarred thread, made to run before the storms of the forest coast.");
        case "swamp": return Tr.T("A sail stained green by the marsh, damp and stubborn, that still catches every breath of wind.");
        case "mountains": return Tr.T("Stiff, frost-bitten hide that sings in the wind off the high peaks.");
        case "plains": return Tr.T("Wide, sun-scorched hide stitched by caravan hands used to long roads and long crossings.");
        case "mistlands": return Tr.T("Fine, light cloth woven in the mist, thin as a rumour and as fast.");
        // The default covers ashlands and any other value.
        default: return Tr.T("A scorched, sooty sail that does not fear the burning coast.");
      }
    }

    internal static string LoreOf(ShipUpgrade u)
    {
      switch (u.Part)
      {
        case ShipPart.Sail:
          // Appends the biome's non-legendary traders to the sail's lore.
          return SailLore(u.Biome) + " " + Tr.F("The traders of the {0}, {1}, teach it.", BiomeName(u.Biome), TraderNames(u.Biome));
        case ShipPart.Oars:
          return Tr.T("Long oars of seasoned wood, balanced by hands that know the swell. A steady stroke is half the voyage.");
        case ShipPart.Hull:
          return Tr.T("Bucklers bolted along the planking, so that the hull takes the blow before the crew does.");
        case ShipPart.Bow:
          return Tr.T("A beak of metal on the stem. A ship that wears it does not go around what stands in its way.");
        default:
          // The default is the lantern, the one part not named above.
          return Tr.T("A light on a post at the bow, for the nights when the sea gives nothing but fog.");
      }
    }

    // The item description; the marker is replaced by the tier's effects when the tooltip is built.
    private static string DescriptionOf(ShipUpgrade u) =>
      LoreOf(u) + "\n\n" + (u.Part == ShipPart.Lantern ? LanternEffect(u) : LevelMarker) + "\n\n" + Tr.T("Using the scroll teaches you this ship upgrade.");

    // The scroll's item tooltip at the given tier, without the learn line, weight and crafter lines.
    internal static bool TooltipOf(ShipUpgrade u, out string topic, out string text)
    {
      // Both outs are set empty first, so a false return leaves them empty.
      topic = text = "";
      // Every tier shares the tier-1 item, so a tier-1 upgrade is built to find its prefab. The
      // method returns false when ObjectDB isn't ready or the item isn't registered.
      GameObject source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(new ShipUpgrade(u.Part, u.Variant, 1, u.Biome).Prefab) : null;
      ItemDrop drop = source != null ? source.GetComponent<ItemDrop>() : null;
      if (drop == null) return false;

      // Works on a clone so that setting the quality leaves the prefab's own item data alone.
      ItemDrop.ItemData shown = drop.m_itemData.Clone();
      shown.m_dropPrefab = source;
      // The tooltip reads the tier from the quality.
      shown.m_quality = Math.Max(1, Math.Min(MaxLevel(u.Part), u.Level));
      topic = shown.m_shared.m_name;

      string learn = Tr.T("Using the scroll teaches you this ship upgrade.");
      // Drops the learn sentence, matched by the same text DescriptionOf put there, along with the
      // weight and crafter lines, matched by their tokens.
      var lines = shown.GetTooltip(-1).Split('\n').Where(l => !l.Contains(learn) && !l.Contains("$item_weight") && !l.Contains("$item_crafter") && !l.Contains("$item_crafted")).ToList();
      while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
      // After trailing blanks are removed, runs of blank lines shrink to one. Walking backwards
      // keeps RemoveAt from shifting lines not yet checked.
      for (int i = lines.Count - 1; i > 0; i--)
        if (lines[i].Trim().Length == 0 && lines[i - 1].Trim().Length == 0) lines.RemoveAt(i);
      text = string.Join("\n", lines);
      return true;
    }


    private static Color TintOf(ShipUpgrade u) => ShipIcons.ColourOf(u);

    // Speed and health take the first colour, manoeuvre and impact the second, balanced the third.
    internal static Color VariantColor(string variant, Color first, Color second, Color third) =>
      variant == "speed" || variant == "health" ? first : variant == "maneuver" || variant == "impact" ? second : third;

    // --- wiring ---------------------------------------------------------------------------------------------

    internal static void Start(Plugin plugin)
    {
      // Registration waits for the vanilla prefabs because Register clones them.
      PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    /// <summary>
    /// Builds one scroll item from a source prefab and returns it, or null when the item manager
    /// rejects it.
    /// </summary>
    private static GameObject Clone(GameObject source, string prefab, string name, string description, Color tint, ShipUpgrade upgrade = null)
    {
      GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefab, source);
      // Lanterns keep the vanilla lantern's own physics.
      if (upgrade == null || upgrade.Part != ShipPart.Lantern) WorldItemPhysics.NormalizeClone(clone);

      ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData();
      // A shallow copy of every SharedData field by reflection: reference members such as arrays
      // still point at the source's objects until replaced, as m_icons is below.
      foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
               BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
        field.SetValue(shared, field.GetValue(source.GetComponent<ItemDrop>().m_itemData.m_shared));

      // A fresh ItemData, so the clone shares no instance data with the source. Its drop prefab
      // points at the clone itself, whose name Find and the patches use to recognize the scroll.
      clone.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData
      {
        m_shared = shared,
        m_dropPrefab = clone
      };

      shared.m_name = name;
      shared.m_description = description;
      // A single-stack consumable with no value, no movement penalty and no status effect, so
      // using it is handled by ConsumePatch.
      shared.m_maxStackSize = 1;
      shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
      shared.m_value = 0;
      shared.m_movementModifier = 0f;
      shared.m_consumeStatusEffect = null;
      ItemKit.Apply(shared, prefab, ItemRole.Loot);
      // The upgrade's own ship-part icon where there is one, else the letter icon tinted.
      Sprite icon = upgrade != null ? ShipIcons.Of(upgrade) : null;
      if (icon != null) shared.m_icons = new[] { icon };
      else if (shared.m_icons != null && shared.m_icons.Length > 0)
        shared.m_icons = new[] { QuestItems.LetterIcon(tint, shared.m_icons[0]) };

      // The quality stars tell the tier.
      shared.m_maxQuality = upgrade != null ? MaxLevel(upgrade.Part) : 1;
      // The lantern keeps its own vanilla look; the other scrolls glow.
      if (upgrade == null || upgrade.Part != ShipPart.Lantern)
        QuestItems.ScrollGlow(clone, tint, Color.Lerp(tint, Color.white, 0.4f));

      // A false result from AddItem becomes null, which Register logs as rejected.
      return ItemManager.Instance.AddItem(new CustomItem(clone, false)) ? clone : null;
    }

    private static void Register()
    {
      // Unsubscribes first, so registration runs once even if the event fires again.
      PrefabManager.OnVanillaPrefabsAvailable -= Register;

      // Every non-lantern scroll, and any lantern whose vanilla prefab is missing, is copied from
      // this existing scroll item.
      GameObject copy = PrefabManager.Instance.GetPrefab("ImmersiveTrader_EnhancementScroll_embers");
      if (copy == null || copy.GetComponent<ItemDrop>() == null)
      {
        Plugin.Log.LogError("Ship upgrades: the scroll to copy is missing.");
        return;
      }

      int total = 0;
      foreach (ShipUpgrade u in All())
      {
        // One item per upgrade; higher tiers are its quality levels.
        if (u.Level > 1) continue;
        // A try per upgrade keeps one failing clone from stopping the rest. With tier 1 only, that
        // is 21 sails, 3 oars, 3 hulls, 1 ram and 3 lanterns, 31 items.
        try
        {
          // A lantern scroll is built on the vanilla lantern itself.
          GameObject original = u.Part == ShipPart.Lantern ? (PrefabManager.Instance.GetPrefab(VanillaLantern(u.Variant)) ?? copy) : copy;
          // Lanterns keep the vanilla item's raw name from LanternItemName; the others get the
          // tierless ItemNameOf.
          GameObject scroll = Clone(original, u.Prefab, u.Part == ShipPart.Lantern ? LanternItemName(u) : ItemNameOf(u), DescriptionOf(u), TintOf(u), u);
          if (scroll != null) total++;
          else Plugin.Log.LogError("Ship upgrade registration rejected: " + u.Prefab);
        }
        catch (Exception ex) { Plugin.Log.LogError("Ship upgrade " + u.Prefab + ": " + ex); }
      }

      try
      {
        // The repair kit counts towards the logged total when its own registration succeeds.
        if (ShipRepairKit.Register()) total++;
      }
      catch (Exception ex) { Plugin.Log.LogError("Ship repair kit: " + ex); }

      Plugin.Log.LogDebug(string.Format("Ship upgrades registered: {0}.", total));
    }

    // The legendary trader sells the hooded lantern and the repair kit.
    internal static void AddOffers(List<TraderOfferDefinition> list)
    {
      // Of all upgrades, only the hooded lantern at tier 1 is offered here, at LanternPrice and
      // LanternReputation.
      foreach (ShipUpgrade u in All())
      {
        if (u.Part == ShipPart.Lantern && u.Variant == "hooded" && u.Level == 1)
          list.Add(new TraderOfferDefinition("legendary_mieteg", u.Prefab, LanternPrice, 1, 0, NameOf(u), LanternReputation));
      }
      list.Add(new TraderOfferDefinition("legendary_mieteg", KitPrefab, KitPrice, 1, 0, Tr.T("Ship repair kit"), KitReputation));
    }

    // The fitted upgrade of a part, kept in the player's custom data.
    private static ShipUpgrade Fitted(Player player, ShipPart part)
    {
      // Missing custom data, a missing key or an empty value all mean nothing is fitted on that
      // part.
      if (player.m_customData == null || !player.m_customData.TryGetValue(CustomKey + part.ToString(), out string value) || string.IsNullOrEmpty(value))
        return null;
      return ParseOne(part, value);
    }

    private static ShipUpgrade ParseOne(ShipPart part, string value)
    {
      // The format is "variant:level[:biome]", for example "speed:2:swamp". Fewer than two fields
      // or a non-numeric level give null. Levels clamp to 1..3, so "balanced:7" parses as tier 3
      // with no biome.
      string[] f = value.Split(':');
      if (f.Length < 2 || !int.TryParse(f[1], out int level)) return null;
      return new ShipUpgrade(part, f[0], Math.Max(1, Math.Min(3, level)), f.Length > 2 ? f[2] : "");
    }

    /// <summary>
    /// The inverse of ParseOne; the biome field is written only for sails.
    /// </summary>
    private static string Encode(ShipUpgrade u) =>
      u.Variant + ":" + u.Level + (u.Biome.Length > 0 ? ":" + u.Biome : "");

    private static void Fit(Player player, ShipUpgrade u)
    {
      // Overwrites the part's single slot, so one upgrade is fitted per part.
      player.m_customData[CustomKey + u.Part.ToString()] = Encode(u);
    }

    private static HashSet<string> UnlockedIds(Player player)
    {
      // Compares ordinally and drops empty entries, so a leading or doubled ';' is harmless.
      var ids = new HashSet<string>(StringComparer.Ordinal);
      if (player.m_customData != null && player.m_customData.TryGetValue(UnlockedKey, out string value) && !string.IsNullOrEmpty(value))
      {
        foreach (string id in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
          ids.Add(id);
      }
      return ids;
    }

    internal static bool IsUnlocked(Player player, ShipUpgrade u) => UnlockedIds(player).Contains(u.Id);

    /// <summary>
    /// The set makes a repeated unlock a no-op; the whole list is rewritten each time, in set
    /// order.
    /// </summary>
    private static void Unlock(Player player, ShipUpgrade u)
    {
      HashSet<string> ids = UnlockedIds(player);
      ids.Add(u.Id);
      player.m_customData[UnlockedKey] = string.Join(";", ids);
    }

    // The unlocked upgrades of a part, the highest tier of each variant.
    internal static List<ShipUpgrade> Choices(Player player, ShipPart part)
    {
      HashSet<string> ids = UnlockedIds(player);
      return All().Where(u => u.Part == part && ids.Contains(u.Id))
        .GroupBy(u => (u.Variant, u.Biome))
        .Select(g => g.OrderByDescending(u => u.Level).First())
        .ToList();
    }

    // Unlocks a tier; a fitted lower tier of the same upgrade is raised to it.
    internal static void UpgradeTo(Player player, ShipUpgrade baseUpgrade, int level)
    {
      // The level is clamped to the part's MaxLevel, so lanterns stop at 2.
      var u = new ShipUpgrade(baseUpgrade.Part, baseUpgrade.Variant, Math.Max(1, Math.Min(MaxLevel(baseUpgrade.Part), level)), baseUpgrade.Biome);
      Unlock(player, u);
      ShipUpgrade fitted = Fitted(player, u.Part);
      // Raises the fitted tier only when variant and biome match and the new tier is higher; a
      // different fitted upgrade stays as it is.
      if (fitted != null && fitted.Variant == u.Variant && fitted.Biome == u.Biome && fitted.Level < u.Level)
        Fit(player, u);
    }

    internal static ShipUpgrade FittedOf(Player player, ShipPart part) => Fitted(player, part);

    internal static void Choose(Player player, ShipUpgrade u)
    {
      // Locked upgrades are ignored without any message.
      if (!IsUnlocked(player, u)) return;
      Fit(player, u);
    }

    internal static void Remove(Player player, ShipPart part)
    {
      // Clears the part's slot; StampOf then leaves that part out.
      player.m_customData.Remove(CustomKey + part.ToString());
    }

    /// <summary>
    /// Adds up the effects of each part's fitted upgrade over every ShipPart value.
    /// </summary>
    internal static Effects TotalOf(Player player)
    {
      var total = new Effects();
      foreach (ShipPart part in Enum.GetValues(typeof(ShipPart)))
      {
        ShipUpgrade u = Fitted(player, part);
        if (u != null) total += EffectsOf(u);
      }
      return total;
    }

    // The stamp written onto a ship: part=variant:level[:biome] entries joined by ';'.
    internal static string StampOf(Player player)
    {
      // Builds a stamp such as "sail=speed:2:swamp;hull=health:1", or an empty string when nothing
      // is fitted.
      var parts = new List<string>();
      foreach (ShipPart part in Enum.GetValues(typeof(ShipPart)))
      {
        ShipUpgrade u = Fitted(player, part);
        if (u != null) parts.Add(part.ToString().ToLowerInvariant() + "=" + Encode(u));
      }
      return string.Join(";", parts);
    }
    /// <summary>
    /// Matches part names ignoring case, so StampOf's lowercase names round-trip. Entries without
    /// exactly one '=', with unknown parts or with bad values are skipped, and null gives an empty
    /// list.
    /// </summary>
    internal static List<ShipUpgrade> Parse(string stamp)
    {
      var list = new List<ShipUpgrade>();
      foreach (string entry in (stamp ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string[] kv = entry.Split('=');
        if (kv.Length != 2 || !Enum.TryParse(kv[0], true, out ShipPart part)) continue;
        ShipUpgrade u = ParseOne(part, kv[1]);
        if (u != null) list.Add(u);
      }
      return list;
    }

    // Only the Karve and the Longship take upgrades.
    internal static bool IsUpgradable(GameObject ship)
    {
      // Compares the ship's prefab name against the two upgradable hulls.
      string prefab = Utils.GetPrefabName(ship);
      return prefab == "Karve" || prefab == "VikingShip";
    }

    // --- price economics ------------------------------------------------------------------------------------
    internal static readonly int[] SailCoins = { 150, 300, 450 };

    /// <summary>
    /// The index order matters: it is the traders' BiomeTier in TraderNames, and it must line up
    /// with BiomeNames and BiomeColors.
    /// </summary>
    internal static readonly string[] Biomes = { "meadows", "blackforest", "swamp", "mountains", "plains", "mistlands", "ashlands" };

    internal static readonly string[] BiomeNames =
    {
      Tr.N("Meadows"), Tr.N("Black Forest"), Tr.N("Swamp"),
      Tr.N("Mountains"), Tr.N("Plains"), Tr.N("Mistlands"), Tr.N("Ashlands")
    };

    // The icon tints of each biome.
    internal static readonly Color[] BiomeColors =
    {
      new Color32(0x56, 0x7b, 0x3e, 0xff), new Color32(0x1a, 0x41, 0x40, 0xff), new Color32(0x53, 0x59, 0x30, 0xff),
      new Color32(0x4d, 0x7d, 0xa4, 0xff), new Color32(0xa6, 0x71, 0x2e, 0xff), new Color32(0x4e, 0x46, 0x78, 0xff),
      new Color32(0x9b, 0x38, 0x31, 0xff)
    };

    internal static readonly string[] SailOarsVariants = { "speed", "maneuver", "balanced" };
    internal static readonly string[] HullVariants = { "health", "impact", "balanced" };

    private static readonly Dictionary<ShipPart, string> PartNames = new Dictionary<ShipPart, string>
    {
      [ShipPart.Sail] = Tr.N("Sail"),
      [ShipPart.Oars] = Tr.N("Oars"),
      [ShipPart.Hull] = Tr.N("Hull"),
      [ShipPart.Bow] = Tr.N("Bow ram"),
      [ShipPart.Lantern] = Tr.N("Bow lantern")
    };

    /// <summary>
    /// The keys cover every sail, oar and hull variant, which NameOf, ChoiceLabel and ItemNameOf
    /// look up without a check; lantern variants never reach them.
    /// </summary>
    private static readonly Dictionary<string, string> VariantNames = new Dictionary<string, string>
    {
      ["speed"] = Tr.N("Speed"),
      ["maneuver"] = Tr.N("Manoeuvrability"),
      ["balanced"] = Tr.N("Balanced"),
      ["health"] = Tr.N("Hitpoints"),
      ["impact"] = Tr.N("Impact resistance")
    };

    internal static readonly string[] LanternVariants = { "lantern", "dn", "hooded" };

    /// <summary>
    /// Declared after the arrays All reads, because static initializers run in textual order;
    /// placed earlier, All would meet null arrays. ToDictionary throws on a repeated key, so every
    /// yielded upgrade needs a distinct Prefab.
    /// </summary>
    private static readonly Dictionary<string, ShipUpgrade> ById =
      All().ToDictionary(u => u.Prefab, StringComparer.Ordinal);

    // --- patches --------------------------------------------------------------------------------------------

    // Replaces the level marker in a scroll's description with the effects of the shown tier.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class LevelTooltipPatch
    {
      private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
      {
        // Only non-lantern scroll descriptions contain the marker, so every other tooltip returns
        // at once.
        if (item?.m_dropPrefab == null || __result == null || !__result.Contains(LevelMarker)) return;
        ShipUpgrade upgrade = Find(item.m_dropPrefab.name);
        if (upgrade == null) return;
        // Builds the shown tier from the quality level, clamped to 1..3.
        var tier = new ShipUpgrade(upgrade.Part, upgrade.Variant, Math.Max(1, Math.Min(3, qualityLevel)), upgrade.Biome);
        __result = __result.Replace(LevelMarker, string.Join("\n", EffectLines(EffectsOf(tier))));
      }
    }

    // Reading a scroll unlocks its upgrade at the scroll's tier.
    [HarmonyPatch]
    internal static class ConsumePatch
    {
      /// <summary>
      /// Patches every declared ConsumeItem overload that returns bool and takes both an ItemData
      /// and an Inventory, found by reflection instead of a fixed signature.
      /// </summary>
      private static IEnumerable<MethodBase> TargetMethods() =>
        typeof(Player).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
          .Where(m => m.Name == "ConsumeItem" && m.ReturnType == typeof(bool)
            && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))
            && m.GetParameters().Any(p => p.ParameterType == typeof(Inventory)));

      /// <summary>
      /// When no overload matches, Harmony skips this patch instead of failing.
      /// </summary>
      private static bool Prepare() => TargetMethods().Any();

      private static bool Prefix(Player __instance, object[] __args, ref bool __result)
      {
        // Other players' calls run the original method.
        if (__instance != Player.m_localPlayer) return true;
        // Arguments are picked by type, since the matched overloads are not tied to one parameter
        // order.
        ItemDrop.ItemData item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
        string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (item == null || prefab == null) return true;
        // Falls back to the player's own inventory when no Inventory argument is found.
        Inventory inventory = __args.OfType<Inventory>().FirstOrDefault() ?? __instance.GetInventory();
        ShipUpgrade upgrade = Find(prefab);
        if (upgrade == null) return true;
        // A scroll's quality is its tier, capped at the part's MaxLevel.
        if (item.m_quality > upgrade.Level)
          upgrade = new ShipUpgrade(upgrade.Part, upgrade.Variant, Math.Min(MaxLevel(upgrade.Part), item.m_quality), upgrade.Biome);

        // Returning false skips the original for scrolls, and __result tells the caller whether
        // the scroll was used.
        __result = false;
        // An upgrade already unlocked leaves the scroll in the inventory and reports false.
        if (IsUnlocked(__instance, upgrade))
        {
          __instance.Message(MessageHud.MessageType.Center, Tr.T("You have unlocked this upgrade already."), 0, null, false);
          return false;
        }
        // The tier is unlocked first, then exactly one scroll is removed.
        Unlock(__instance, upgrade);
        inventory.RemoveOneItem(item);
        __instance.Message(MessageHud.MessageType.Center, Tr.F("You learned {0}", NameOf(upgrade)), 0, null, false);
        __result = true;
        return false;
      }
    }

    // Reading a scroll plays the forge hammer's sound instead of the consume effect.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class ForgeSoundPatch
    {
      private static EffectList _forge;
      private static GameObject _holder;

      private static EffectList Forge()
      {
        // The effect list is built once and then reused.
        if (_forge != null) return _forge;
        // Looks in the prefab manager first and in ZNetScene second; while neither has the prefab
        // it returns null, and the consume effect stays unchanged.
        GameObject source = (PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("fx_forge_hammer") : null)
          ?? (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_forge_hammer") : null);
        if (source == null) return null;
        // An inactive holder kept across scene loads: a child created under it stays inactive in
        // the hierarchy, so the copy acts as a template rather than playing where it sits.
        if (_holder == null)
        {
          _holder = new GameObject("IT_ForgeStrike");
          _holder.SetActive(false);
          UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        // Only the sound: the particles are stripped.
        GameObject fx = UnityEngine.Object.Instantiate(source, _holder.transform);
        fx.name = "IT_ForgeStrike_fx";
        // DestroyImmediate removes the particle renderers and then the particle systems at once,
        // before the effect list ever hands the object out.
        foreach (ParticleSystemRenderer renderer in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
          UnityEngine.Object.DestroyImmediate(renderer);
        foreach (ParticleSystem particles in fx.GetComponentsInChildren<ParticleSystem>(true))
          UnityEngine.Object.DestroyImmediate(particles);
        fx.SetActive(true);
        _forge = new EffectList
        {
          m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx, m_enabled = true } }
        };
        return _forge;
      }

      private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out EffectList __state)
      {
        __state = null;
        // Only the local player using a recognized scroll gets the swap; the old list is kept in
        // __state.
        if (__instance != Player.m_localPlayer || item?.m_dropPrefab == null || Find(item.m_dropPrefab.name) == null) return;
        EffectList forge = Forge();
        if (forge == null) return;
        // Stores the player's own list so the finalizer can restore it.
        __state = __instance.m_consumeItemEffects;
        __instance.m_consumeItemEffects = forge;
      }

      private static void Finalizer(Humanoid __instance, EffectList __state)
      {
        // Harmony runs a finalizer even when UseItem throws, so the player's own list is put back;
        // a null state means nothing was swapped.
        if (__state != null) __instance.m_consumeItemEffects = __state;
      }
    }

    // A higher-tier scroll shows that tier's icon.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
    internal static class QualityIconPatch
    {
      private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
      {
        // Quality 1 keeps the registered icon.
        if (__instance.m_quality <= 1 || __instance.m_dropPrefab == null) return;
        ShipUpgrade upgrade = Find(__instance.m_dropPrefab.name);
        if (upgrade == null) return;
        // The tier is capped at MaxLevel; when no icon exists for that tier, the original one
        // stays.
        Sprite icon = ShipIcons.Of(new ShipUpgrade(upgrade.Part, upgrade.Variant, Math.Min(MaxLevel(upgrade.Part), __instance.m_quality), upgrade.Biome));
        if (icon != null) __result = icon;
      }
    }

    // A ship the local player builds gets the player's fitted upgrades stamped on it.
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class StampPatch
    {
      private static void Postfix(Piece __instance, long uid)
      {
        Player player = Player.m_localPlayer;
        // Works only when the local player is the creator and the piece is a Karve or VikingShip.
        if (player == null || uid != player.GetPlayerID() || !IsUpgradable(__instance.gameObject)) return;
        string stamp = StampOf(player);
        ZNetView view = __instance.GetComponent<ZNetView>();
        // Only the ZDO owner writes. An empty stamp is skipped, and the ship keeps its base
        // values.
        if (stamp.Length == 0 || view == null || !view.IsValid() || !view.IsOwner()) return;
        view.GetZDO().Set(StampKey, stamp);
        // Refreshes at once instead of waiting for the next repeating call.
        __instance.GetComponent<ShipUpgradeState>()?.Refresh();
      }
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class ShipAwakePatch
    {
      private static void Postfix(Ship __instance)
      {
        // Each upgradable ship gets one state component, stamped or not, so a stamp written by
        // another client is also picked up here.
        if (IsUpgradable(__instance.gameObject) && __instance.GetComponent<ShipUpgradeState>() == null)
          __instance.gameObject.AddComponent<ShipUpgradeState>();
      }
    }

    // The hull upgrade reduces collision damage.
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class ImpactPatch
    {
      private static void Prefix(WearNTear __instance, HitData hit)
      {
        // Only impact hits are changed; a piece without the component or with zero reduction takes
        // full damage.
        if (hit == null || hit.m_hitType != HitData.HitType.Impact) return;
        ShipUpgradeState state = __instance.GetComponent<ShipUpgradeState>();
        // The reduction is capped at 0.9, so at least 10% of the damage remains. An impact hull at
        // tier 2 (0.15) scales the damage by 0.85.
        if (state != null && state.ImpactReduction > 0f)
          hit.m_damage.Modify(1f - Mathf.Min(0.9f, state.ImpactReduction));
      }
    }

    // Applies a ship's stamped upgrades on every client and re-applies them when the stamp changes.
    internal sealed class ShipUpgradeState : MonoBehaviour
    {
      private Ship _ship;
      private WearNTear _wnt;
      private ZNetView _view;
      private ImpactEffect _impact;
      /// <summary>
      /// The last applied stamp; it starts as null, so even an empty stamp is applied once and base
      /// values are set.
      /// </summary>
      private string _applied;
      /// <summary>
      /// Base values read in Awake; Apply always multiplies these, so reapplying never compounds.
      /// </summary>
      private float _sail;
      private float _stearVel;
      private float _backward;
      private float _stear;
      private float _health;
      private ShipLooks.Handle _looks;
      private ShipRam _ram;

      /// <summary>
      /// Read by ImpactPatch; set to the summed Impact of the applied stamp.
      /// </summary>
      internal float ImpactReduction { get; private set; }

      private void Awake()
      {
        _ship = GetComponent<Ship>();
        _wnt = GetComponent<WearNTear>();
        _view = GetComponent<ZNetView>();
        _impact = GetComponent<ImpactEffect>();
        // Without a Ship or WearNTear the component disables itself, and Refresh is never
        // scheduled.
        if (_ship == null || _wnt == null)
        {
          enabled = false;
          return;
        }
        _sail = _ship.m_sailForceFactor;
        _stearVel = _ship.m_stearVelForceFactor;
        _backward = _ship.m_backwardForce;
        _stear = _ship.m_stearForce;
        _health = _wnt.m_health;
        // Polls once per second from 0.5 s on, so a stamp set later or by another client is picked
        // up.
        InvokeRepeating("Refresh", 0.5f, 1f);
      }

      internal void Refresh()
      {
        try
        {
          if (_view == null || !_view.IsValid() || _view.GetZDO() == null) return;
          string stamp = _view.GetZDO().GetString(StampKey, "");
          // An unchanged stamp does nothing.
          if (stamp == _applied) return;
          Apply(stamp);
          _applied = stamp;
        }
        catch (Exception ex)
        {
          Plugin.Log.LogWarning("Ship upgrades: " + ex);
          // Marks a failing stamp as applied so it isn't retried and logged every second; it is
          // tried again only when the stamp changes.
          _applied = _view?.GetZDO()?.GetString(StampKey, "") ?? "";
        }
      }

      private void Apply(string stamp)
      {
        List<ShipUpgrade> upgrades = Parse(stamp);
        var total = new Effects();
        // An empty or unparsable stamp sums to zero, which restores every base value.
        foreach (ShipUpgrade u in upgrades) total += EffectsOf(u);

        // Sail speed scales the sail force factor, sail turn the steer velocity factor, oar speed
        // the backward force and oar turn the steer force. A sail speed of 0.08 makes the sail
        // force 1.08 times base.
        _ship.m_sailForceFactor = _sail * (1f + total.SailSpeed);
        _ship.m_stearVelForceFactor = _stearVel * (1f + total.SailTurn);
        _ship.m_backwardForce = _backward * (1f + total.OarSpeed);
        _ship.m_stearForce = _stear * (1f + total.OarTurn);
        ImpactReduction = total.Impact;

        // A base of 1000 with Health 0.15 gives 1150.
        float health = _health * (1f + total.Health);
        if (!Mathf.Approximately(_wnt.m_health, health))
        {
          // A ship at full health stays at full health.
          if (_view.IsOwner())
          {
            // Only the owner writes, reading the ZDO health with −1 for a missing value, so a
            // missing value is never raised. With an old maximum of 1000, a current 999.6 is at
            // least 999.5 and becomes 1150; a damaged ship keeps its current value.
            float current = _view.GetZDO().GetFloat(ZDOVars.s_health, -1f);
            if (current >= _wnt.m_health - 0.5f) _view.GetZDO().Set(ZDOVars.s_health, health);
          }
          // The new maximum is set after the check, because the check compares against the old
          // one.
          _wnt.m_health = health;
        }

        // The ram component is added once and reused; a zero Ram leaves it inactive through its
        // bonus check.
        if (_ram == null) _ram = gameObject.AddComponent<ShipRam>();
        ShipLooks.HullBox(_ship, out ShipLooks.Hull hull);
        // The bow line lies 1.5 below the hull box's largest z.
        _ram.Setup(_impact, total.Ram, hull.Max.z - 1.5f);

        // The old looks are removed before new ones are built, so they never stack.
        _looks?.Remove();
        _looks = ShipLooks.Build(_ship, upgrades);
      }

      private void OnDestroy()
      {
        // Removes the looks with the ship.
        _looks?.Remove();
      }
    }

    // Extra ramming damage dealt by the bow.
    internal sealed class ShipRam : MonoBehaviour
    {
      private ImpactEffect _impact;
      private ZNetView _view;
      private float _bonus;
      private float _bowZ;
      private float _next;

      /// <summary>
      /// Called by Apply on each stamp change, replacing the previous bonus and bow line.
      /// </summary>
      internal void Setup(ImpactEffect impact, float bonus, float bowZ)
      {
        _impact = impact;
        _bonus = bonus;
        _bowZ = bowZ;
        _view = GetComponent<ZNetView>();
      }

      private void OnCollisionEnter(Collision info)
      {
        // Only the ZDO owner deals ram damage, at most once per ImpactEffect interval tracked by
        // _next.
        if (_bonus <= 0f || _impact == null || _view == null || !_view.IsValid() || !_view.IsOwner() || info.contactCount == 0 || Time.time < _next) return;
        // The other collider's layer must be in ImpactEffect's trigger mask.
        if ((_impact.m_triggerMask.value & (1 << info.collider.gameObject.layer)) == 0) return;
        // ShipRamHitbox.TryContact must yield a contact, given the bow line; otherwise nothing
        // happens.
        if (!ShipRamHitbox.TryContact(info, transform, _bowZ, out ContactPoint contact)) return;
        float speed = info.relativeVelocity.magnitude;
        // Collisions below ImpactEffect's minimum velocity deal no extra damage.
        if (speed < _impact.m_minVelocity) return;
        GameObject target = Projectile.FindHitObject(contact.otherCollider);
        if (target == null || target == gameObject) return;
        IDestructible destructible = target.GetComponent<IDestructible>();
        if (destructible == null) return;
        // Players and fish are hit only when ImpactEffect's own settings allow it.
        if (destructible is Character character && character.IsPlayer() && !_impact.m_damagePlayers) return;
        if (!_impact.m_damageFish && target.GetComponent<Fish>() != null) return;

        // The cooldown starts only once a valid target has been found.
        _next = Time.time + _impact.m_interval;
        var hit = new HitData
        {
          m_point = contact.point,
          m_dir = -info.relativeVelocity.normalized,
          m_hitCollider = info.collider,
          m_toolTier = (short)_impact.m_toolTier,
          m_hitType = _impact.m_hitType
        };
        // Clones ImpactEffect's damages so the component's own values stay unchanged. The copy is
        // scaled by bonus times Utils.LerpStep of the speed between minimum and maximum velocity,
        // so for ram tier 3 (0.225) a LerpStep of 1 gives 0.225 times the damages.
        hit.m_damage = _impact.m_damages.Clone();
        hit.m_damage.Modify(_bonus * Utils.LerpStep(_impact.m_minVelocity, _impact.m_maxVelocity, speed));
        destructible.Damage(hit);
      }
    }
  }
}
