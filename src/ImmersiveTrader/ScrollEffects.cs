/*
 * Every 0.4 seconds of unscaled time, works out which scroll effect elements the local player
 * should show and passes that set to ScrollFx.Sync. Elements come from the enhancement statuses
 * listed in Map, from "rested" under one extra condition, and from "winterpaws" together with a
 * plate count while WinterClaws are held. With no local player or the option turned off, Sync is
 * called with null once. Errors are logged and push the next check 5 seconds out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ObriNia.Dungeons;

namespace ImmersiveTrader
{
    /// <summary>
    /// Keeps the scroll visual effects in sync with the enhancement status
    /// effects the local player currently has.
    /// </summary>
    internal sealed class ScrollEffects : MonoBehaviour
    {
        /// <summary>
        /// Each pair holds the status name checked through EnhancementStatusRegistry.Has and the
        /// element name passed to ScrollFx; the ward entries are renamed, e.g. "ward_fire" becomes
        /// "fireward".
        /// </summary>
        private static readonly (string SeName, string Element)[] Map =
        {
            ("embers", "embers"), ("frost", "frost"), ("storm", "storm"), ("venom", "venom"), ("spirit", "spirit"),
            ("lumberjack", "lumberjack"), ("miner", "miner"), ("burden", "burden"),
            ("vitality", "vitality"), ("endurance", "endurance"), ("focus", "focus"),
            ("wanderer", "wanderer"), ("pathfinder", "pathfinder"), ("hunter", "hunter"),
            ("ward_slash", "slashward"), ("ward_pierce", "pierceward"), ("ward_blunt", "bluntward"),
            ("ward_fire", "fireward"), ("ward_frost", "frostward"), ("ward_lightning", "lightningward"),
            ("ward_poison", "poisonward"), ("ward_spirit", "spiritward"), ("ward_fall", "fallward")
        };

        private static readonly int RestedHash = "Rested".GetStableHashCode();

        private readonly HashSet<string> wanted = new HashSet<string>();
        private float nextCheck;
        /// <summary>
        /// Records that the last check sent a set to Sync, so the off branch sends null only once
        /// instead of on every check.
        /// </summary>
        private bool wasOn;

        internal static void Start(Plugin plugin) => plugin.gameObject.AddComponent<ScrollEffects>();

        private void Update()
        {
            // Unscaled time keeps the throttle running even when the game's time scale is zero.
            float now = Time.unscaledTime;
            if (now < nextCheck) return;
            nextCheck = now + 0.4f;
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || !Plugin.ScrollEffectsEnabled.Value)
                {
                    if (wasOn)
                    {
                        ScrollFx.Sync(null);
                        wasOn = false;
                    }
                    return;
                }
                wanted.Clear();
                SEMan se = p.GetSEMan();
                foreach ((string seName, string element) in Map)
                    if (EnhancementStatusRegistry.Has(p, seName)) wanted.Add(element);
                // rested counts only when an enhancement granted it
                if (EnhancementStatusRegistry.RestedGrantedByEnhancement && se.HaveStatusEffect(RestedHash)) wanted.Add("rested");
                if (Weapons.WinterClaws.IsHeld(p))
                {
                    wanted.Add("winterpaws");
                    // PlateCount is set here, or cleared to null in the other branch, before Sync
                    // is called.
                    ScrollFx.PlateCount = Weapons.WinterClaws.Count;
                }
                else ScrollFx.PlateCount = null;
                ScrollFx.Sync(wanted);
                wasOn = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Scroll effects: " + ex.Message);
                // A failure waits 5 seconds instead of 0.4 before the next try, so a repeating
                // error does not flood the log.
                nextCheck = now + 5f;
            }
        }
    }
}
