using UnityEngine;

namespace ObriNia.Sea;

/// <summary>
/// Which ship tier a ruin may roll, and whether the seas are open, either from the
/// bosses the players have defeated or from a simulated tier.
/// </summary>
internal static class SeaProgress {
  internal static int? Sim = null;

  private static int NeedOf(string key) {
    foreach (TierDef tier in SeaTiers.Rows) {
      if (tier.Key == key) {
        return tier.Tier;
      }
    }

    return -1;
  }

  internal static bool Has(string key) {
    int need = NeedOf(key);
    // The simulated tier only overrides keys that appear in the tier table; any other key still
    // reads the world's global keys.
    if (Sim.HasValue && need > 0) {
      return Sim.Value >= need;
    }

    ZoneSystem zones = ZoneSystem.instance;
    return zones != null && zones.GetGlobalKey(key);
  }

  // Open once Eikthyr has fallen.
  internal static bool Open => Sim.HasValue ? Sim.Value >= 1 : Has("defeated_eikthyr");

  // The best vault tier the players have earned.
  internal static int Tier() {
    if (Sim.HasValue) {
      // A simulated tier outside 1 to 7 is pulled into that range.
      return Mathf.Clamp(Sim.Value, 1, 7);
    }

    // Scanning down from 7 returns the highest tier whose key is set; tier 1 needs none.
    for (int tier = 7; tier >= 2; tier--) {
      if (Has(SeaTiers.Of(tier).Key)) {
        return tier;
      }
    }

    return 1;
  }

  // Half the time the best tier, otherwise a lower one.
  internal static int Roll() {
    int tier = Tier();
    if (tier <= 1 || Random.value < 0.5f) {
      return tier;
    }

    // The upper bound is exclusive, so for tier 4 this gives 1, 2 or 3.
    return Random.Range(1, tier);
  }

  internal static string Describe() {
    TierDef tier = SeaTiers.Of(Tier());
    string state = (Open ? "open" : "SHUT") + ", tier " + Tier() + " (" + tier.Biome + ": " + tier.Gear + ")";
    return Sim.HasValue ? "SIMULATED " + state + " (lab tier auto = the real bosses)" : "real bosses, " + state;
  }
}
