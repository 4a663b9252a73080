using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    // During a melee swing by a player or a corsair, the solid colliders of nearby ships are
    // moved to layer 2 (IgnoreRaycast) so the strike's ray passes through the hull and reaches
    // the crew. The original layers are put back once the attack is done.
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    internal static class BlowThroughHull
    {
        static void Prefix(Attack __instance, ref List<KeyValuePair<GameObject, int>> __state)
        {
            // Null tells the finalizer there is nothing to restore; it stays null on every early
            // return and on an exception thrown before the list exists.
            __state = null;
            try
            {
                Character who = PirateHits.AttackerField(__instance);
                if (who == null)
                    return;
                bool player = who.IsPlayer();
                if (!player && who.GetComponent<SeaCorsair>() == null)
                    return;

                // Ships whose hulls could block the strike: the one the player stands on, any
                // whose crew is in reach, and every ship close by when an opponent is in reach.
                HashSet<Ship> ships = new HashSet<Ship>();
                if (player)
                {
                    foreach (PirateShip pship in PirateShip.All)
                    {
                        if (pship != null && pship.CrewAlive)
                        {
                            Ship tship = pship.GetComponent<Ship>();
                            if (tship != null && (who.GetStandingOnShip() == tship || CrewInReach(tship, who, __instance)))
                                ships.Add(tship);
                        }
                    }
                }
                if (OpponentInReach(who, __instance, player))
                    foreach (IMonoUpdater instance in Ship.Instances)
                        if (instance is Ship tship && tship != null && Vector3.Distance(tship.transform.position, who.transform.position) < 40f)
                            ships.Add(tship);
                if (ships.Count == 0)
                    return;

                // The list is created before any layer changes, so if an exception stops the loop
                // partway, the layers already changed are still recorded and restored.
                __state = new List<KeyValuePair<GameObject, int>>();
                foreach (Ship ship in ships)
                    foreach (Collider col in ship.GetComponentsInChildren<Collider>())
                    {
                        // Skipping objects already on layer 2 means each GameObject is recorded
                        // once with its real layer. A second collider on the same object would
                        // otherwise record 2, and the restore would leave the hull ignored.
                        if (col == null || col.isTrigger || col.gameObject.layer == 2)
                            continue;
                        __state.Add(new KeyValuePair<GameObject, int>(col.gameObject, col.gameObject.layer));
                        col.gameObject.layer = 2;
                    }
            }
            catch (Exception ex)
            {
                // Logging goes through SeaLog.Limited under a fixed key rather than on every
                // swing.
                SeaLog.Limited("sea.blow.hull", "blow through hull: " + ex.Message);
            }
        }

        // Whether a living opponent is within the attack's range, measured from the attacker's
        // strike height: corsair crew for a player, players for a corsair.
        static bool OpponentInReach(Character who, Attack attack, bool player)
        {
            // With m_attackHeight 1.5, distances are measured from 1.5 m above the attacker's
            // position.
            Vector3 point = who.transform.position + Vector3.up * attack.m_attackHeight;
            if (player)
            {
                foreach (SeaCorsair corsair in SeaCorsair.All)
                    if (corsair != null && corsair.Crew && corsair.Human != null && !corsair.Human.IsDead()
                        && Vector3.Distance(point, corsair.Human.GetCenterPoint()) - corsair.Human.GetRadius() <= attack.m_attackRange)
                        return true;
                return false;
            }
            foreach (Player other in Player.GetAllPlayers())
                if (other != null && !other.IsDead()
                    && Vector3.Distance(point, other.GetCenterPoint()) - other.GetRadius() <= attack.m_attackRange)
                    return true;
            return false;
        }

        static bool CrewInReach(Ship ship, Character who, Attack attack)
        {
            Vector3 point = who.transform.position + Vector3.up * attack.m_attackHeight;
            foreach (Character crewman in PirateHits.Crew(ship))
                if (Vector3.Distance(point, crewman.GetCenterPoint()) - crewman.GetRadius() <= attack.m_attackRange)
                    return true;
            return false;
        }

        /// <summary>
        /// A finalizer runs even when DoMeleeAttack throws, so the hull layers are put back after a
        /// failed attack as well.
        /// </summary>
        static void Finalizer(List<KeyValuePair<GameObject, int>> __state)
        {
            if (__state == null)
                return;
            for (int i = __state.Count - 1; i >= 0; i--)
                if (__state[i].Key != null)
                    __state[i].Key.layer = __state[i].Value;
        }
    }
}
