using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// Pirate ships and their crews: whether a ship's crew is alive, who its crewmen are, and which
    /// of them is nearest a point.
    /// </summary>
    internal static class PirateHits
    {
        /// <summary>Attack.m_character, the attacking character.</summary>
        internal static readonly AccessTools.FieldRef<Attack, Character> AttackerField = AccessTools.FieldRefAccess<Attack, Character>("m_character");

        /// <summary>Whether the ship's pirate crew is still alive.</summary>
        internal static bool CrewUp(Ship ship)
        {
            PirateShip crew = ship != null ? ship.GetComponent<PirateShip>() : null;
            return crew != null && crew.CrewAlive;
        }

        /// <summary>The nearest of this ship's crewmen to a point, within the radius.</summary>
        internal static Character CrewNear(Ship ship, Vector3 point, float radius)
        {
            Character nearest = null;
            // Starting at the radius means only crewmen closer than it are taken; the result is
            // null when there are none.
            float best = radius;
            foreach (Character c in Crew(ship))
            {
                float d = Vector3.Distance(c.GetCenterPoint(), point);
                if (d < best) { best = d; nearest = c; }
            }
            return nearest;
        }

        /// <summary>
        /// The ship's living crew: every crew corsair whose record names this ship's hull.
        /// </summary>
        internal static List<Character> Crew(Ship ship)
        {
            List<Character> list = new List<Character>();
            ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return list;
            ZDOID id = view.GetZDO().m_uid;
            foreach (SeaCorsair c in SeaCorsair.All)
            {
                // Corsairs not in a crew, already gone or dead are skipped.
                if (c == null || !c.Crew || c.Human == null || c.Human.IsDead()) continue;
                ZNetView sailed = c.GetComponent<ZNetView>();
                // A crewman belongs to this ship when the hull key on his record holds this ship's
                // record id.
                if (sailed == null || !sailed.IsValid() || sailed.GetZDO().GetZDOID(SeaNames.Key("hull")) != id) continue;
                list.Add(c.Human);
            }
            return list;
        }
    }
}
