using System;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// Harmony patches for how corsairs fight.
    /// </summary>
    internal static class SeaTacticsPatches
    {
        /// <summary>
        /// What a corsair's hit keeps of its stagger on a player: nothing for archers and mages,
        /// half for the rest.
        /// </summary>
        private static float ScaleOf(Character attacker)
        {
            // A hit with no attacker, or from anything that is not a corsair, keeps its full
            // stagger.
            SeaCorsair corsair = attacker != null ? attacker.GetComponent<SeaCorsair>() : null;
            if (corsair == null) return 1f;
            if (corsair.Role == CorsairRole.Archer || corsair.IsMage) return 0f;
            return 0.5f;
        }

        /// <summary>
        /// The stagger scale of the hit being handled, 1 outside of one.
        /// </summary>
        internal static float StaggerScale = 1f;

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class LessStagger
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Reset before anything can fail or return, so a value left by an earlier hit
                // never leaks into this one.
                StaggerScale = 1f;
                try
                {
                    if (__instance == null || !__instance.IsPlayer() || hit == null) return;
                    float scale = ScaleOf(hit.GetAttacker());
                    // Full scale leaves the hit and the shared scale untouched.
                    if (scale >= 1f) return;
                    // Scales the hit's own multiplier; the shared scale below carries the same
                    // factor to stagger added without the hit.
                    hit.m_staggerMultiplier *= scale;
                    StaggerScale = scale;
                }
                catch (Exception) { }
            }

            // Calls after the hit is handled see the full stagger again.
            private static void Finalizer()
            {
                // A finalizer runs even when the damage handler throws, so the scale cannot stay
                // lowered after a failed hit.
                StaggerScale = 1f;
            }
        }

        /// <summary>
        /// Stagger added to a player without a hit while a scaled hit is handled gets the same
        /// scale.
        /// </summary>
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        internal static class LessBlockStagger
        {
            private static void Prefix(Character __instance, ref float damage, HitData hit)
            {
                // Only stagger with no hit is scaled here; a hit's stagger is already scaled
                // through its multiplier.
                if (hit == null && StaggerScale < 1f && __instance != null && __instance.IsPlayer())
                    damage = damage * StaggerScale;
            }
        }

        /// <summary>
        /// Archers never start an attack of their own, and mages only when aimed and their pause
        /// is over. Other creatures are left alone.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        internal static class MageSpacing
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                SeaCorsair corsair = __instance != null ? __instance.GetComponent<SeaCorsair>() : null;
                if (corsair == null) return true;
                if (corsair.Role == CorsairRole.Archer)
                {
                    // Archers shoot only through their own tactics; the attack reports as not
                    // started.
                    __result = false;
                    return false;
                }
                if (!corsair.IsMage) return true;
                // A mage waits until it is aimed and the pause since the last cast has run out.
                if (!corsair.Aimed || Time.time < corsair.NextCast)
                {
                    __result = false;
                    return false;
                }
                corsair.LastCast = Time.time;
                // Held until the cast ends, which sets the real pause.
                corsair.NextCast = Time.time + 30f;
                corsair.CastOpen = true;
                // Aim is spent by the cast and must be taken again before the next one.
                corsair.Aimed = false;
                corsair.AimSince = 0f;
                return true;
            }
        }

        /// <summary>
        /// Private fields of Attack, read through field references built once for all calls.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, int> Fired =
            AccessTools.FieldRefAccess<Attack, int>("m_projectileBurstsFired");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Caster =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// A mage's cast is cut off once all its bursts are fired, and its end starts the pause
        /// before the next cast.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "Update")]
        internal static class CastEnds
        {
            private static void Postfix(Attack __instance)
            {
                try
                {
                    Humanoid character = Caster(__instance);
                    SeaCorsair corsair = character != null ? character.GetComponent<SeaCorsair>() : null;
                    if (corsair == null || !corsair.IsMage) return;
                    // Single-burst attacks are left to end by themselves; only repeated bursts are
                    // cut off after the last.
                    if (__instance.m_projectileBursts > 1 && Fired(__instance) >= __instance.m_projectileBursts)
                        __instance.Abort();
                    // CastOpen makes the pause start once per cast, at the first update that sees
                    // it done.
                    if (corsair.CastOpen && __instance.IsDone())
                    {
                        corsair.CastOpen = false;
                        // Replaces the held thirty seconds: the next cast may come five seconds
                        // after this one ends.
                        corsair.NextCast = Time.time + 5f;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// An archer fires one arrow per second at most. Any further arrow within a second is
        /// destroyed, through the network scene when it is networked.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        internal static class OneArrow
        {
            private static void Postfix(Projectile __instance, Character owner)
            {
                try
                {
                    SeaCorsair corsair = owner != null ? owner.GetComponent<SeaCorsair>() : null;
                    if (corsair == null || corsair.Role != CorsairRole.Archer) return;
                    // With arrows at 0.0 s and 0.6 s, the second is removed and the next allowed
                    // arrow comes at 1.0 s or later.
                    if (Time.time - corsair.LastArrow < 1f)
                    {
                        ZNetView nview = __instance.GetComponent<ZNetView>();
                        // A networked arrow is destroyed through the network scene, so every peer
                        // loses it too.
                        if (nview != null && nview.GetZDO() != null && ZNetScene.instance != null)
                            ZNetScene.instance.Destroy(__instance.gameObject);
                        else
                            UnityEngine.Object.Destroy(__instance.gameObject);
                        SeaLog.Limited("sea.archer.second", "an archer's second arrow within a second was taken away.");
                        return;
                    }
                    // Only a kept arrow resets the clock, so removed arrows do not push the next
                    // one back.
                    corsair.LastArrow = Time.time;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// After <see cref="MonsterAI"/> has updated a ranged corsair it owns: alerts it to a
        /// player it sees or hears, and makes a pirate either retreat or stand still facing its
        /// target while it shoots. Crew members are left to their captain.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class StandsToShoot
        {
            private static void Postfix(MonsterAI __instance)
            {
                try
                {
                    SeaCorsair corsair = SeaCorsair.Of(__instance);
                    if (corsair == null || corsair.Human == null) return;
                    if (corsair.Role != CorsairRole.Archer && !corsair.IsMage) return;
                    ZNetView nview = corsair.GetComponent<ZNetView>();
                    // Only the owner drives its AI; other peers would fight the owner over move
                    // and look.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    Character target = __instance.GetTargetCreature();
                    if (target == null || target.IsDead()) return;
                    if (target is Player && !__instance.IsAlerted() &&
                        (__instance.CanSeeTarget(target) || (!corsair.Crew && __instance.CanHearTarget(target))))
                        __instance.Alert();
                    // A crew has a captain and does what it says, a pirate decides for itself.
                    if (corsair.Crew) return;
                    if (!corsair.Shooting)
                    {
                        // Not shooting: the pirate falls back from the target instead of standing.
                        corsair.Brain?.GuardRetreat(target);
                        return;
                    }
                    // Stands still while shooting; the look direction is flat so it does not tilt
                    // toward a target above or below.
                    corsair.Human.SetMoveDir(Vector3.zero);
                    Vector3 toward = target.transform.position - corsair.transform.position;
                    toward.y = 0f;
                    // A target almost straight overhead gives no usable direction, so the last
                    // look is kept.
                    if (toward.sqrMagnitude > 0.01f)
                        corsair.Human.SetLookDir(toward.normalized);
                }
                catch (Exception ex)
                {
                    SeaLog.Limited("sea.stands", "a ranged corsair standing to shoot: " + ex);
                }
            }
        }

        /// <summary>
        /// Lets a corsair's own tactics take over the AI update; when they handle it, the
        /// original update is skipped.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class Control
        {
            /// <summary>
            /// Runs before StandsToShoot's postfix; when tactics take the update, the original and
            /// its postfixes are skipped by Harmony unless they run anyway.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                SeaCorsair corsair = SeaCorsair.Of(__instance);
                if (corsair == null || corsair.Brain == null) return true;
                try
                {
                    // An exception in the tactics falls back to the original AI update rather than
                    // leaving the corsair idle.
                    if (corsair.Brain.Control(__instance, dt))
                    {
                        __result = true;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    SeaLog.Limited("sea.tactics", "corsair tactics: " + ex);
                }
                return true;
            }
        }
    }
}
