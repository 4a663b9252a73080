using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ImmersiveTrader.Dungeons
{
    /// A poison vent. Cadence is read off the network clock, so every client computes the same
    /// eruption. The burst is announced by a rumble shortly before it; while it lasts, a player
    /// inside its column is poisoned.
    public sealed class PoisonVent : MonoBehaviour
    {
        internal float Period = 5f, On = 1.5f, Radius = 1.2f, Tall = 3f;
        internal float TickDamage = 3f;
        internal int Ticks = 5;
        internal float Phase;                // offset in the cycle
        private static readonly FieldInfo poisonLeft = AccessTools.Field(typeof(SE_Poison), "m_damageLeft");
        private static readonly FieldInfo poisonPerHit = AccessTools.Field(typeof(SE_Poison), "m_damagePerHit");
        private const float Warn = 1.2f;
        private bool erupting, warned;
        private float nextHit;

        private float Cycle()
        {
            // The result is wrapped into one period, so a negative Phase still gives a time from 0
            // up to Period.
            double t = ((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) / Period + Phase) % 1.0;
            if (t < 0) t += 1.0;
            return (float)(t * Period);
        }
        private void Update()
        {
            float c = Cycle();
            // With the defaults the vent is on for the first 1.5 of every 5 seconds and warns from
            // 3.8.
            bool on = c < On, soon = c >= Period - Warn;
            var p = Player.m_localPlayer;
            bool near = p != null && Vector3.Distance(p.transform.position, transform.position) < 35f;
            var up = Quaternion.LookRotation(Vector3.up, Vector3.forward);
            if (soon && !warned && near) Fx.Play("fx_footstep_mud_run", transform.position, Quaternion.identity, 2f, 1.6f);
            // Tracking the previous state means each warning and each eruption effect plays once
            // per cycle.
            warned = soon;
            if (on && !erupting && near)
            {
                Fx.Play("fx_BonemawSerpent_poisonbreath", transform.position, up, 3f, 0.8f);
                Fx.Play("sfx_skeleton_poison_attack_melee", transform.position, Quaternion.identity, 3f, 1f);
            }
            erupting = on;
            if (!on || p == null || p.IsDead() || Time.time < nextHit) return;
            var d = p.transform.position - transform.position;
            bool hit = false;
            foreach (float h in new[] { 0.3f, 0.9f, 1.5f })
            {
                var dh = d + Vector3.up * h;
                // Three heights catch a player whose feet sit slightly below or above the vent
                // base.
                if (dh.y > -0.3f && dh.y < Tall && new Vector2(dh.x, dh.z).magnitude < Radius) { hit = true; break; }
            }
            if (!hit) return;
            nextHit = Time.time + 1.5f;     // a tick each graze, not one per frame it overlaps
            SetPoisoned(p);
        }

        /// Restarts the player's poison with this vent's tick damage and tick count.
        private void SetPoisoned(global::Player player)
        {
            var effects = player.GetSEMan();
            // Removing first restarts the poison rather than stacking onto the old one.
            if (effects.HaveStatusEffect(SEMan.s_statusEffectPoison)) effects.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            var se = effects.AddStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            if (se == null || poisonLeft == null || poisonPerHit == null) return;
            se.m_damageInterval = 1f;
            se.m_ttl = Ticks * se.m_damageInterval;
            // Five ticks of 3 put 15 total damage over 5 seconds.
            poisonLeft.SetValue(se, TickDamage * Ticks);
            poisonPerHit.SetValue(se, TickDamage);
        }
    }
}
