using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// The trophies of the bosses that Items does not make itself (Draugmar, Isvard), their drops, the
    /// looks of the boss trophies, and the check that they are still in ObjectDB after it is rebuilt.
    /// </summary>
    internal static class Trophies
    {
        /// <summary>The trophies made here; Items adds them to ObjectDB and forgets them on release.</summary>
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();

        // boss, its trophy, the game trophy it is cloned from, name and description
        private static readonly string[][] Made =
        {
            new[] { Items.Warrior, Host.Id("TD_TrophyWarrior"), "TrophySkeleton", "Draugmar trophy", "The helm of the Hollow Knight. Embers still stir behind the visor." },
            new[] { Items.FrostGuardian, Host.Id("TD_TrophyFrostGuardian"), "TrophyCultist", "Isvard trophy", "The frozen head of the Rimeguard." },
        };

        internal static void Register(ZNetScene scene, GameObject storage)
        {
            Prefabs.Clear();
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            foreach (string[] t in Made)
            {
                GameObject original = scene.GetPrefab(t[2]);
                ItemDrop drop = original != null ? original.GetComponent<ItemDrop>() : null;
                if (drop == null) { Host.Log.LogWarning("IT dung: " + t[2] + " is not in the game, " + t[1] + " is not made."); continue; }
                GameObject trophy = Object.Instantiate(original, storage.transform, false);
                trophy.name = t[1];
                ItemDrop mine = trophy.GetComponent<ItemDrop>();
                mine.m_itemData = drop.m_itemData.Clone();
                var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
                shared.m_name = Host.T(t[3]);
                shared.m_description = Host.T(t[4]);
                mine.m_itemData.m_shared = shared;
                mine.m_itemData.m_dropPrefab = trophy;
                named[t[1].GetStableHashCode()] = trophy;
                if (!scene.m_prefabs.Contains(trophy)) scene.m_prefabs.Add(trophy);
                Enlarge(trophy, 2f);
                Prefabs.Add(trophy);
                Host.Log.LogInfo("IT dung: the trophy " + t[1] + " (from " + t[2] + ") is made.");
            }
        }

        /// <summary>Each boss drops its trophy once (bosses made after Register, by the creature pipeline, too).</summary>
        internal static void AddDrops(ZNetScene scene)
        {
            foreach (string[] t in Made)
            {
                GameObject boss = scene.GetPrefab(t[0]), trophy = scene.GetPrefab(t[1]);
                CharacterDrop drops = boss != null ? boss.GetComponent<CharacterDrop>() : null;
                if (drops == null || trophy == null) continue;
                if (drops.m_drops.Exists(d => d.m_prefab == trophy)) continue;
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
                Host.Log.LogInfo("IT dung: " + t[0] + " drops " + t[1] + ".");
            }
        }

        /// <summary>The Colossus's trophy: a swamp-green sheen and a green aura.</summary>
        internal static void Colossus(GameObject trophy)
        {
            Enlarge(trophy, 1.5f);
            foreach (Renderer r in trophy.GetComponentsInChildren<Renderer>(true))
            {
                Material[] own = r.sharedMaterials;
                for (int i = 0; i < own.Length; i++)
                {
                    if (own[i] == null) continue;
                    own[i] = new Material(own[i]);
                    if (own[i].HasProperty("_Color")) own[i].color = own[i].color * new Color(0.55f, 1f, 0.6f, 1f);
                }
                r.sharedMaterials = own;
            }
            TrophyAura aura = trophy.GetComponent<TrophyAura>() ?? trophy.AddComponent<TrophyAura>();
            aura.Colour = new Color(0.3f, 1f, 0.38f);
        }

        /// <summary>The trophy made larger by the factor, its collider with it.</summary>
        internal static void Enlarge(GameObject trophy, float factor) => trophy.transform.localScale *= factor;

        /// <summary>
        /// After ObjectDB is built again, puts back any trophy that is no longer in it; reports the
        /// missing ones, and with fix set adds them and rebuilds the registers.
        /// </summary>
        internal static int Verify(ZNetScene scene, ObjectDB db, bool fix)
        {
            if (db == null || db.m_items == null) return 0;
            int missing = 0;
            foreach (GameObject trophy in Prefabs)
            {
                if (trophy == null || db.m_items.Contains(trophy)) continue;
                missing++;
                Host.Log.LogWarning("IT dung: the trophy " + trophy.name + " was missing from ObjectDB" + (fix ? "; put back." : "."));
                if (fix) db.m_items.Add(trophy);
            }
            if (missing > 0 && fix) AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
            return missing;
        }
    }
}
