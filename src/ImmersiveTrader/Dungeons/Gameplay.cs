using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons {
#if ITD_TWIN // RoomEnvironment: the ObriNia.Dungeons copy is built
  // ===== presentation: environment ======================================
  public sealed class RoomEnvironment : MonoBehaviour {
    EnvZone zone;
    static readonly FieldInfo triggered = AccessTools.Field(typeof(EnvZone), "s_triggered");

    // a copy of the environment with thinner fog, made once per factor and kept in EnvMan,
    // where it is found again by its name.
    static string Thin(string environment, float factor) {
      // A factor of 0.99 or above leaves the environment as it is; a missing environment also
      // comes back unchanged.
      if (factor >= 0.99f || EnvMan.instance == null) return environment;
      // The name holds the factor as a percentage, so 0.4 gives "_td_fog40"; two factors that
      // round to the same percentage share one copy.
      string name = environment + "_td_fog" + Mathf.RoundToInt(factor * 100f);
      foreach (var candidate in EnvMan.instance.m_environments)
        if (candidate != null && candidate.m_name == name) return name;
      EnvSetup original = null;
      foreach (var candidate in EnvMan.instance.m_environments)
        if (candidate != null && candidate.m_name == environment) { original = candidate; break; }
      if (original == null) return environment;
      EnvSetup thin = original.Clone();
      thin.m_name = name;
      thin.m_fogDensityDay *= factor;
      thin.m_fogDensityNight *= factor;
      thin.m_fogDensityMorning *= factor;
      thin.m_fogDensityEvening *= factor;
      // The copy is added only after the name search fails, so EnvMan never gets the same copy
      // twice.
      EnvMan.instance.AppendEnvironment(thin);
      return name;
    }

    // EnvZone forces the environment while its volume holds the player.
    internal static void Make(Transform root, Vector3 centre, Vector3 size, string environment, bool quiet = false, float fog = 1f) {
      environment = Thin(environment, fog);
      var volume = new GameObject("Environment");
      volume.transform.SetParent(root, false);
      volume.transform.localPosition = centre;
      int trigger = LayerMask.NameToLayer("character_trigger");
      if (trigger >= 0) volume.layer = trigger;
      var col = volume.AddComponent<BoxCollider>();
      col.isTrigger = true;
      col.size = size;
      var zone = volume.AddComponent<EnvZone>();
      zone.m_environment = environment;
      zone.m_force = true;
      volume.AddComponent<RoomEnvironment>().zone = zone;
    }

    void OnDestroy() {
      try {
        // The forced environment is cleared only when this zone is the one last triggered;
        // otherwise another room's forcing would be cut off.
        if (triggered != null && triggered.GetValue(null) == zone) {
          triggered.SetValue(null, null);
          if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
        }
      } catch (Exception e) { Host.Log.LogWarning("IT dung room environment: " + e.Message); }
    }
  }
#endif

  // ===== difficulty ======================================================
  // The four levels a room can run at, and what each changes.
  internal static class Difficulty
  {
    internal const string LevelKey = "tdr_level", PowerKey = "td_power";
    internal static readonly string Boss = Items.Warden; // the bosses go by their Host.Id names
    internal const float MireBlows = 1.6f, WraithBlows = 1.2f; // extra blow factors of the boss's other forms

    // display names of the levels
    internal static readonly string[] Names = { Host.N("Easy"), Host.N("Medium"), Host.N("Hard"), Host.N("Overwhelming") };

    // stars of a monster at a level, from the stars it would otherwise have
    internal static int Stars(int level, int stars)
    {
      // Easy takes all stars away, Hard adds one up to a cap of 2, Overwhelming always gives 2,
      // and Medium or any other level keeps the stars.
      switch (level) { case 1: return 0; case 3: return Mathf.Min(stars + 1, 2); case 4: return 2; default: return stars; }
    }
    // stars of the boss at a level
    internal static int BossStars(int level) { return Mathf.Clamp(level, 1, 4) - 1; }
    /// <summary>
    /// The Mire form gets at most 2 stars, so Overwhelming gives 2 where BossStars gives 3.
    /// </summary>
    internal static int MireStars(int level) { return Mathf.Min(2, Mathf.Clamp(level, 1, 4) - 1); }
    /// <summary>
    /// These name checks begin with the Boss prefix, so the forms also count as the boss for
    /// IsBoss.
    /// </summary>
    internal static bool IsWraith(Character character) { return character != null && character.name.StartsWith(Items.Wraith, StringComparison.Ordinal); }
    internal static bool IsMire(Character character) { return character != null && character.name.StartsWith(Items.Mire, StringComparison.Ordinal); }
    internal static float BossPower(int level) {
      switch (level) { case 1: return 1f; case 2: return 1.15f; case 3: return 1.3f; default: return 1.5f; }
    }
    internal static bool IsBoss(Character character) { return character != null && (character.name.StartsWith(Boss, StringComparison.Ordinal) || character.name.StartsWith("ITD_CryptWarden", StringComparison.Ordinal)
      || IsMire(character) || character.name.StartsWith(Items.Warrior, StringComparison.Ordinal) || character.name.StartsWith(Items.FrostGuardian, StringComparison.Ordinal)); }
    /// <summary>
    /// Traps are half strength at level 1 and double at level 4; values outside the range are
    /// clamped to it.
    /// </summary>
    internal static float TrapScale(int level) { return Mathf.Clamp(level, 1, 4) / 2f; }

    // Stores the boss's power on its ZDO and scales its health to it.
    internal static void Empower(Character character, float power)
    {
      if (character == null) return;
      ZNetView view = character.GetComponent<ZNetView>();
      if (view == null || !view.IsValid()) return;
      // The power is kept on the ZDO, so other clients and later health setups read the same
      // value.
      view.GetZDO().Set(PowerKey, power);
      character.SetMaxHealth(character.GetMaxHealthBase() * power);
      character.SetHealth(character.GetMaxHealth());
    }

    internal static float PowerOf(Character character)
    {
      if (character == null) return 1f;
      ZNetView view = character.GetComponent<ZNetView>();
      // The stored power is never allowed below 1, so a difficulty never weakens the boss.
      return view != null && view.IsValid() ? Mathf.Max(1f, view.GetZDO().GetFloat(PowerKey, 1f)) : 1f;
    }

    // every blow of the boss is scaled by its own power
    internal static void Scale(HitData hit) {
      if (hit == null) return;
      Character attacker = hit.GetAttacker();
      if (attacker == null || attacker.IsPlayer() || !IsBoss(attacker)) return;

      float blow = PowerOf(attacker);
      if (IsMire(attacker)) blow *= MireBlows;
      else if (IsWraith(attacker)) blow *= WraithBlows;
      // With power 1.3, a Mire blow is scaled by 2.08; a factor of exactly 1 is skipped.
      if (blow > 1f) hit.ApplyModifier(blow);
    }

    // The colours of a boss's level, left to right along its health bar (BossHud); null for any other creature.
    private static readonly Color[][] LevelColours = {
      new[] { new Color(0.35f, 0.85f, 0.35f), new Color(0.3f, 0.75f, 0.9f) },
      new[] { new Color(1f, 0.85f, 0.25f), new Color(1f, 0.55f, 0.15f) },
      new[] { new Color(1f, 0.5f, 0.1f), new Color(0.9f, 0.12f, 0.1f) },
      new[] { new Color(0.9f, 0.1f, 0.15f), new Color(0.6f, 0.15f, 0.95f), new Color(0.25f, 0.05f, 0.6f) } };
    internal static Color[] NameColours(Character character) =>
      IsBoss(character) ? LevelColours[Mathf.Clamp(character.GetLevel(), 1, 4) - 1] : null;

    // 0..1 and back, about once a second: the beat the bar's colours brighten with.
    internal static float Pulse() => 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);

    // The colour at t (0 left .. 1 right) of the colours spread evenly, brightened by the pulse.
    internal static Color Along(Color[] colours, float t, float pulse) {
      if (colours == null || colours.Length == 0) return Color.white;
      float at = Mathf.Clamp01(t) * (colours.Length - 1);
      int i = Mathf.Min((int)at, colours.Length - 2 < 0 ? 0 : colours.Length - 2);
      Color c = colours.Length == 1 ? colours[0] : Color.Lerp(colours[i], colours[i + 1], at - i);
      return Color.Lerp(c, Color.white, 0.25f * Mathf.Clamp01(pulse));
    }

    // the boss's stars as a row of text under its name, in place of the stock star icons;
    // refreshed with the hud's own updates.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class BossStarsPatch {
      static readonly FieldInfo huds = AccessTools.Field(typeof(EnemyHud), "m_huds");

      static void Postfix(EnemyHud __instance) {
        try {
          var container = huds != null ? huds.GetValue(__instance) as System.Collections.IDictionary : null;
          if (container == null) return;
          foreach (System.Collections.DictionaryEntry entry in container) {
            var character = entry.Key as Character;
            // The Mire form is left out here; its bar is handled by ColossusHudPatch.
            if (character == null || !IsBoss(character) || IsMire(character)) continue;
            var gui = AccessTools.Field(entry.Value.GetType(), "m_gui").GetValue(entry.Value) as GameObject;
            if (gui == null) continue;
            // the health bar in the colours of the boss's level (BossHud), once per hud
            if (gui.transform.Find(BossHud.HostName) == null) {
              var host = new GameObject(BossHud.HostName);
              host.transform.SetParent(gui.transform, false);
              host.AddComponent<BossHud>().Boss = character;
            }

            // A level-1 monster has no stars, so stars is GetLevel minus 1 and never below 0.
            int stars = Mathf.Max(0, character.GetLevel() - 1);
            // hide the stock star icons
            foreach (string level in new[] { "level_2", "level_3" }) {
              Transform piece = gui.transform.Find(level);
              if (piece != null) piece.gameObject.SetActive(false);
            }

            const string name = "ITD_Stars";
            Transform found = gui.transform.Find(name);
            // The label is created once per hud and found again by its name on every later update.
            if (found == null) {
              var font = Jotunn.Managers.GUIManager.Instance != null ? Jotunn.Managers.GUIManager.Instance.TMP_AveriaSansLibre : null;
              var anchor = gui.transform.Find("Name") as RectTransform;
              if (font == null || anchor == null) continue;
              var made = new GameObject(name, typeof(RectTransform));
              made.transform.SetParent(gui.transform, false);
              var rt = (RectTransform)made.transform;
              rt.anchorMin = anchor.anchorMin; rt.anchorMax = anchor.anchorMax; rt.pivot = anchor.pivot;
              rt.anchoredPosition = anchor.anchoredPosition + new Vector2(0f, -anchor.rect.height * 0.9f - 4f);
              rt.sizeDelta = new Vector2(200f, 26f);
              var label = made.AddComponent<TMPro.TextMeshProUGUI>();
              label.font = font;
              label.fontSize = 22f;
              label.alignment = TMPro.TextAlignmentOptions.Center;
              label.raycastTarget = false;
              label.enableWordWrapping = false;
              label.color = new Color(1f, 0.82f, 0.25f, 1f);
              found = made.transform;
            }
            var text = found.GetComponent<TMPro.TextMeshProUGUI>();
            if (text != null) text.text = new string('★', stars);
            // The label is hidden at zero stars, so no empty row shows.
            found.gameObject.SetActive(stars > 0);
          }
        } catch (Exception e) { Host.Log.LogWarning("IT dung boss stars: " + e.Message); }
      }
    }

    // the Colossus's enemy bar gets its name in green
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class ColossusHudPatch
    {
      static readonly FieldInfo huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
      static bool told;

      static void Postfix(EnemyHud __instance, Character c)
      {
        try {
          if (c == null || huds == null || !IsMire(c)) return;
          var container = huds.GetValue(__instance) as System.Collections.IDictionary;
          if (container == null || !container.Contains(c)) return;
          object hud = container[c];
          var gui = AccessTools.Field(hud.GetType(), "m_gui").GetValue(hud) as GameObject;
          // The component is added only once per bar.
          if (gui == null || gui.GetComponent<ColossusHud>() != null) return;
          gui.AddComponent<ColossusHud>();
          if (!told) { told = true; Host.Log.LogInfo("IT dung: the Colossus's enemy bar has its name in green."); }
        } catch (Exception e) { Host.Log.LogWarning("IT dung Colossus bar: " + e.Message); }
      }
    }

    // the boss's blows ignore its stars; its power scales them instead
    [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    internal static class StarDamagePatch
    {
      static readonly FieldInfo owner = AccessTools.Field(typeof(Attack), "m_character");

      static void Postfix(Attack __instance, ref float __result) {
        // A factor of 1 cancels the star bonus, so the boss's damage comes only from the power
        // applied in Scale.
        if (owner != null && IsBoss(owner.GetValue(__instance) as Character)) __result = 1f;
      }
    }

    // after SetupMaxHealth, put the boss's max health back to its power.
    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    internal static class HealthPatch {
      static void Postfix(Character __instance) {
        try {
          // SetupMaxHealth would otherwise reset the boss to its stock health and drop the
          // difficulty bonus.
          if (IsBoss(__instance)) __instance.SetMaxHealth(__instance.GetMaxHealthBase() * PowerOf(__instance));
        } catch (Exception e) { Host.Log.LogWarning("IT dung difficulty: " + e.Message); }
      }
    }
  }

#if ITD_TWIN // Cell: the ObriNia.Dungeons copy is built
  internal sealed class Cell {
    internal int X, Z;
    internal string Kind = "hall";
    internal int Doors;
  }
#endif
}
