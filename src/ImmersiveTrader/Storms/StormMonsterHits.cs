/*
 * Harmony runs this void prefix before the game's own RPC_Damage, on the machine that receives the
 * blow. It only reads the hit and writes one log line, so the damage itself is never changed. Any
 * exception is swallowed, and because the prefix returns nothing the game's handler runs either
 * way.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Storms;

/// <summary>
/// Logs the blows a storm's monster takes: who struck, with what damage, where. At most 60
/// lines, and not more often than every quarter of a second.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class StormMonsterHits
{
    /// <summary>
    /// Nothing in this file resets the count, so once 60 lines are written no more are logged for
    /// the rest of the run.
    /// </summary>
    private static int logged;
    /// <summary>
    /// Blows that land within 0.25 s of this time are dropped, not queued.
    /// </summary>
    private static float last;

    private static void Prefix(Character __instance, long sender, HitData hit)
    {
        try
        {
            if (hit == null || __instance == null || logged >= 60 || Time.time - last < 0.25f) return;
            var view = __instance.GetComponent<ZNetView>();
            // Only characters whose ZDO carries it_storm set to 1 are logged; the cheaper checks
            // above run first.
            if (view == null || !view.IsValid() || view.GetZDO().GetInt("it_storm", 0) != 1) return;
            // Both the time and the count are taken before the line is built, so a later failure
            // still uses up one of the 60.
            last = Time.time;
            logged++;
            var attacker = hit.GetAttacker();
            string from;
            // When the attacker is not loaded on this machine, its ZDOID is printed instead.
            if (attacker != null) from = Utils.GetPrefabName(attacker.gameObject) + (attacker.IsPlayer() ? " (a player)" : "");
            else if (!hit.m_attacker.IsNone()) from = "an attacker that is not loaded here (" + hit.m_attacker.ToString() + ")";
            else from = "nobody (no attacker in the blow)";
            var damage = hit.m_damage;
            var parts = new StringBuilder();
            Add(parts, "blunt", damage.m_blunt);
            Add(parts, "slash", damage.m_slash);
            Add(parts, "pierce", damage.m_pierce);
            Add(parts, "chop", damage.m_chop);
            Add(parts, "pickaxe", damage.m_pickaxe);
            Add(parts, "fire", damage.m_fire);
            Add(parts, "frost", damage.m_frost);
            Add(parts, "lightning", damage.m_lightning);
            Add(parts, "poison", damage.m_poison);
            Add(parts, "spirit", damage.m_spirit);
            StormLog.Info("storm monster hit: " + Utils.GetPrefabName(__instance.gameObject) + " takes " + hit.GetTotalDamage().ToString("0.0") + " (" + parts.ToString().Trim() + ") from " + from + ", collider " + (hit.m_hitCollider != null ? hit.m_hitCollider.name : "-") + ", at " + hit.m_point.ToString("0") + ", skill " + hit.m_skill.ToString() + ", sender " + sender.ToString() + ".");
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Only positive amounts are written, each followed by a space that the caller's Trim removes
    /// at the end, e.g. blunt 12.5 and fire 3 give "blunt 12.5 fire 3.0".
    /// </summary>
    private static void Add(StringBuilder text, string name, float value)
    {
        if (value > 0f) text.Append(name).Append(' ').Append(value.ToString("0.0")).Append(' ');
    }
}
