/*
 * Tracks which players damaged a boss and, when it dies, drops bonus trophies and sends quest
 * credit to nearby damagers. The damage patch appends each attacker's player ID to a
 * comma-separated list in the boss' ZDO. The death patch reads that list and passes it to
 * QuestBossTrophies.Drop, then to QuestBossNet.Report. Report forwards it to the server, whose
 * Handle credits the host's player and sends an RPC to each qualifying peer. QuestBossNet.Init
 * must register the RPC before a client reports, and Mark must have flagged the quest players'
 * ZDOs before Drop can count them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // Every player who hit a boss, once each, kept in the boss' ZDO.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class QuestBossDamagePatch
    {
        static void Postfix(Character __instance, HitData hit)
        {
            // Any failure is swallowed, so a bad read never breaks the game's damage RPC.
            try
            {
                // Only bosses hit by a player matter; damage from creatures or the environment
                // leaves the list alone.
                if (!__instance || hit == null || !__instance.IsBoss()) return;
                if (!(hit.GetAttacker() is Player attacker)) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only the owner writes the ZDO, so the list has a single writer.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO zdo = nv.GetZDO();
                string id = attacker.GetPlayerID().ToString();
                string list = zdo.GetString("it_dmg");
                // An ID already in the list is not added again. An empty list splits into one
                // empty entry, which never matches an ID. For example, ID 12 turns "" into "12",
                // and then ID 34 gives "12,34".
                if (list.Split(',').Contains(id)) return;
                zdo.Set("it_dmg", list.Length == 0 ? id : list + "," + id);
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class QuestBossDeathPatch
    {
        /// <summary>
        /// Runs as a prefix, so the ZDO list and the position are read before the game's own death
        /// handling.
        /// </summary>
        static void Prefix(Character __instance)
        {
            try
            {
                if (!__instance || !__instance.IsBoss()) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Without a valid view the damager list is empty, so no trophies and no credit
                // follow.
                string damagers = nv && nv.IsValid() ? nv.GetZDO().GetString("it_dmg") : "";
                string prefab   = Utils.GetPrefabName(__instance.gameObject);
                Plugin.Instance.LoggerGarden(
                    "Quest boss kill: " + prefab + " fell at " + __instance.transform.position.ToString("F0")
                    + ", hit by [" + damagers + "].");
                QuestBossTrophies.Drop(__instance, prefab, damagers);
                QuestBossNet.Report(prefab, __instance.transform.position, damagers);
            }
            catch (Exception e) { Plugin.Instance.LoggerGarden("Quest boss patch: " + e.Message); }
        }
    }

    // Extra trophies: when two or more marked players on the quest hit the
    // boss and stand within reach, one more trophy drops for each beyond the
    // first.
    internal static class QuestBossTrophies
    {
        private const string Key = "it_quest_bonemass";
        private const string Quest = "garvinia_05_proof_of_worth";
        private const string Boss = "Bonemass";
        private const string Trophy = "TrophyBonemass";
        private const float Reach = 100f;

        /// <summary>
        /// Runs on the owning machine and stores in the player's ZDO whether the quest is active,
        /// so the machine running Drop can read it for every player. It writes only when the value
        /// changes.
        /// </summary>
        internal static void Mark(Player player)
        {
            ZNetView nv = player ? player.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            QuestDef q = QuestCatalog.Get(Quest);
            bool active = q != null && QuestProgress.GetState(q) == QuestState.Active;
            if (nv.GetZDO().GetBool(Key) != active) nv.GetZDO().Set(Key, active);
        }

        internal static void Drop(Character boss, string prefab, string damagers)
        {
            if (prefab != Boss || ObjectDB.instance == null) return;
            // The damager list becomes a set of ID strings, with empty entries dropped.
            HashSet<string> who = new HashSet<string>((damagers ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
            int count = 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView nv = p ? p.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(Key)) continue;
                // A player counts only if marked, listed as a damager and within Reach metres of
                // the boss.
                if (who.Contains(p.GetPlayerID().ToString())
                    && Vector3.Distance(p.transform.position, boss.transform.position) <= Reach)
                    count++;
            }
            GameObject prefabTrophy = ObjectDB.instance.GetItemPrefab(Trophy);
            // The extra trophies number count minus one: three such players drop two more, and a
            // player alone drops none.
            if (count < 2 || !prefabTrophy) return;
            List<KeyValuePair<GameObject, int>> item = new List<KeyValuePair<GameObject, int>>
            {
                new KeyValuePair<GameObject, int>(prefabTrophy, count - 1)
            };
            CharacterDrop.DropItems(item, boss.GetCenterPoint(), 0.5f, false);
            Plugin.Instance.LoggerGarden(
                "Quest boss trophies: " + count + " players on the quest hit " + prefab + ", "
                + (count - 1) + " more dropped.");
        }
    }

    // The kill report travels to the server, which credits its own player
    // and every peer near the boss who hit it.
    internal static class QuestBossNet
    {
        private const float Radius = 100f;
        private static CustomRPC rpc;

        internal static void Init()
        {
            // Registers one RPC with OnServer as its server side and OnClient as its client side;
            // Report on a client needs this done first.
            rpc = NetworkManager.Instance.AddRPC("IT_BossDeath", OnServer, OnClient);
        }

        internal static void Report(string prefab, Vector3 at, string damagers)
        {
            if (ZNet.instance == null) return;
            // On the server the report is handled at once, with no network hop.
            if (ZNet.instance.IsServer()) { Handle(prefab, at, damagers); return; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // With no server peer the report is dropped.
            if (server == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(prefab);
            pkg.Write(at);
            pkg.Write(damagers ?? "");
            rpc.SendPackage(server.m_uid, pkg);
        }

        private static void Handle(string prefab, Vector3 at, string damagers)
        {
            HashSet<string> who = new HashSet<string>((damagers ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
            Player local = Player.m_localPlayer;
            // The host's own player is credited here directly, because the server sends no RPC to
            // itself.
            if (local && Vector3.Distance(local.transform.position, at) <= Radius
                && who.Contains(local.GetPlayerID().ToString()))
                QuestSites.CreditBoss(prefab);

            if (ZDOMan.instance == null) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers without a character are skipped; each peer's position and ID come from its
                // character ZDO.
                if (peer == null || peer.m_characterID.IsNone()) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null || Vector3.Distance(zdo.GetPosition(), at) > Radius) continue;
                // IDs are compared as decimal strings, matching how the damage patch wrote them.
                if (!who.Contains(zdo.GetLong("playerID", 0L).ToString())) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(prefab);
                // Only the prefab name is sent to the client.
                rpc.SendPackage(peer.m_uid, pkg);
            }
        }

        private static System.Collections.IEnumerator OnServer(long sender, ZPackage pkg)
        {
            // Ignored unless this is the server and the sender is a known peer; the fields are
            // read in the order Report wrote them.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) == null)
                yield break;
            string prefab = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            string damagers = pkg.ReadString();
            Handle(prefab, at, damagers);
        }

        private static System.Collections.IEnumerator OnClient(long sender, ZPackage pkg)
        {
            // The client credits the boss named in the package without further checks.
            QuestSites.CreditBoss(pkg.ReadString());
            yield break;
        }
    }
}
