/*
 * Registers a sea monster prefab: a cloned serpent with 1.5 times the configured wyrm health, no
 * boss flag, a frost spit weapon and a SeaDragonBrain. The spit's shared data is kept in
 * SpitShared. Volley reads it from there to give each bolt of its five-bolt fan the spit's damage.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests.Wyrm
{
    // The sea dragon: a serpent in its own body that spits frost volleys from the water.
    internal static class SeaDragon
    {
        internal const string Id = "IT_SeaDragon";
        internal static GameObject Prefab;
        internal static ItemDrop.ItemData.SharedData SpitShared;

        internal static void Register()
        {
            // Returns early once Prefab is set, so the serpent is cloned only once.
            if (Prefab) return;
            GameObject bolt = PrefabManager.Instance.GetPrefab("IT_brine_iceball");
            GameObject spit = WyrmCreatures.Item("hatchling_spit_cold", "IT_SeaDragon_spit", s =>
            {
                s.m_damages = new HitData.DamageTypes { m_pierce = 20f, m_frost = 70f };
                // No per-level damage growth.
                s.m_damagesPerLevel = default;
                s.m_aiAttackInterval = Plugin.Instance.WyrmSpitInterval.Value;
                s.m_aiAttackRange = 30f;
                s.m_aiAttackRangeMin = 6f;
                // The spit keeps its own projectile when the iceball prefab isn't there.
                if (bolt) s.m_attack.m_attackProjectile = bolt;
                // Kept by reference: the attack trigger hook knows the dragon's spit by it.
                SpitShared = s;
            });
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(Id, "Serpent");
            Humanoid h = clone.GetComponent<Humanoid>();
            h.m_name = Tr.T("Sea Dragon");
            h.m_health = Plugin.Instance.WyrmHealth.Value * 1.5f;
            h.m_boss = false;
            h.m_defeatSetGlobalKey = "";
            // Appends the spit to the serpent's existing default items, treating null as an empty
            // list.
            h.m_defaultItems = (h.m_defaultItems ?? new GameObject[0]).Concat(new[] { spit }).ToArray();
            clone.AddComponent<SeaDragonBrain>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            WyrmCreatures.Registered++;
            Prefab = clone;
        }
    }

    // The volley: a fan of frost bolts at the dragon's target each time its spit triggers.
    internal sealed class SeaDragonBrain : MonoBehaviour
    {
        internal const int Bolts = 5;
        internal const float Spread = 8f, Speed = 22f;

        internal void Volley()
        {
            MonsterAI ai = GetComponent<MonsterAI>();
            Character target = ai ? ai.GetTargetCreature() : null;
            GameObject bolt = ZNetScene.instance ? ZNetScene.instance.GetPrefab("IT_brine_iceball") : null;
            // With no target, no bolt prefab or no registered spit, nothing is fired.
            if (!target || !bolt || SeaDragon.SpitShared == null) return;
            Character self = GetComponent<Character>();
            Vector3 from = transform.position + Vector3.up * 3f;
            Vector3 aim = (target.GetCenterPoint() - from).normalized;
            for (int i = 0; i < Bolts; i++)
            {
                // Bolts / 2 is integer 2, so the five bolts turn -16, -8, 0, 8 and 16 degrees
                // about the vertical axis.
                Vector3 dir = Quaternion.Euler(0f, (i - Bolts / 2) * Spread, 0f) * aim;
                // Each bolt gets its own HitData. The attacker is ZDOID.None when there is no
                // Character.
                var hit = new HitData { m_damage = SeaDragon.SpitShared.m_damages, m_attacker = self ? self.GetZDOID() : ZDOID.None };
                GameObject go = Instantiate(bolt, from, Quaternion.LookRotation(dir));
                Projectile p = go.GetComponent<Projectile>();
                if (p) p.Setup(self, dir * Speed, -1f, hit, null, null);
            }
        }
    }
}
