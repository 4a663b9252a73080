/*
 * Ties quest kills and loot to the player who holds the quest, sends quest events to the players
 * near them, and defines the data that quests are built from. QuestKillRange keeps the last flat
 * distance between the player and a tracked target, so a kill made far away can be taken back.
 * QuestLoot writes a quest id, or a no-loot flag, into an object's networked ZDO. The Harmony
 * patches read that tag to refuse pickups by players who don't hold the quest, keep tagged items
 * out of automatic stacking, rewrite drop lists and spawn tagged drops on death. QuestAreaNet
 * sends each event to the server, which relays it to every peer within Range, and each receiver
 * applies it according to its prefix.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>Takes a kill away if the monster died too far from the player — out of sight, or fighting
    /// something else.</summary>
    internal static class QuestKillRange
    {
        /// <summary>
        /// A horizontal distance in metres. QuestAreaNet also uses it as the radius inside which
        /// area events reach players.
        /// </summary>
        internal const float Range = 100f;

        /// <summary>
        /// Stores the flat distance under "questId.key". When PositionOf returns null, the previous
        /// reading is kept.
        /// </summary>
        internal static void Watch(Player player, QuestDef q, string key)
        {
            Vector3? at = QuestObjectives.PositionOf(q, key);
            if (at == null) return;
            last[q.Id + "." + key] = QuestObjectives.Flat(at.Value, player.transform.position);
        }

        /// <summary>
        /// A kill counts as missed when the last watched distance was over Range (130 &gt; 100
        /// misses, 100 does not), or when the quest has any "&lt;key&gt;.stolen" variable. If Watch
        /// never ran for this key, only the stolen variable decides.
        /// </summary>
        internal static bool Missed(QuestDef q, string key)
        {
            float d;
            return (last.TryGetValue(q.Id + "." + key, out d) && d > Range)
                || QuestProgress.Var(q, key + ".stolen") != null;
        }

        /// <summary>
        /// Removes the stored distance. Until Watch runs again, Missed depends only on the stolen
        /// variable.
        /// </summary>
        internal static void Forget(QuestDef q, string key) { last.Remove(q.Id + "." + key); }

        internal static void Tell(Player player)
        {
            if (player)
                player.Message(MessageHud.MessageType.Center, Tr.T("It died without you (too far from you, or to another monster). Another one comes."), 0);
        }

        /// <summary>
        /// Keyed by quest id and objective key joined with a dot. Watch, Missed and Forget all
        /// share this one table.
        /// </summary>
        private static readonly Dictionary<string, float> last = new Dictionary<string, float>();
    }

    /// <summary>A quest's loot belongs to whoever holds that quest.</summary>
    internal static class QuestLoot
    {
        internal const string NoLoot = "it_noloot";

        /// <summary>
        /// The ZDO key that holds the owning quest id. TagOf treats an empty value as untagged.
        /// </summary>
        internal const string Key = "it_quest";

        /// <summary>
        /// The id goes into the ZDO, so it travels with the object. Auto-pickup is set on this
        /// component only, to whether the local player holds the quest. Objects without a valid
        /// ZNetView, and empty ids, are left untagged.
        /// </summary>
        internal static void Tag(GameObject go, string questId)
        {
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || string.IsNullOrEmpty(questId)) return;

            view.GetZDO().Set(Key, questId);

            ItemDrop item = go.GetComponent<ItemDrop>();
            if (item) item.m_autoPickup = Mine(questId);
        }

        internal static void NoDrops(GameObject go)
        {
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            if (view && view.IsValid()) view.GetZDO().Set(NoLoot, true);
        }

        /// <summary>
        /// True only for objects flagged by NoDrops. An invalid or missing view reads as false.
        /// </summary>
        internal static bool Dropless(GameObject go)
        {
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.GetZDO().GetBool(NoLoot, false);
        }

        internal static string TagOf(GameObject go)
        {
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return null;
            string q = view.GetZDO().GetString(Key, "");
            return q.Length == 0 ? null : q;
        }

        /// <summary>
        /// Returns false when there is no local player and true when the id matches no catalogued
        /// quest. Otherwise it is true only while the quest is Active or Done.
        /// </summary>
        internal static bool Mine(string questId)
        {
            if (!Player.m_localPlayer) return false;
            QuestDef q = QuestCatalog.Get(questId);
            if (q == null) return true;

            QuestState s = QuestProgress.GetState(q);
            return s == QuestState.Active || s == QuestState.Done;
        }
    }

    /// <summary>
    /// Patches the Pickup overload that takes a GameObject and two bools.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "Pickup", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    internal static class QuestLootPickupPatch
    {
        // A tagged item whose quest the local player doesn't hold is refused: the result becomes
        // false and the original Pickup is skipped. For this quest's Ectoplasm, __state holds the
        // count before pickup plus one, so a starting count of zero still differs from the
        // untracked value 0.
        private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result, out int __state)
        {
            __state = 0;
            if (__instance != Player.m_localPlayer || !go) return true;
            string qid = QuestLoot.TagOf(go);
            if (qid == null) return true;

            if (!QuestLoot.Mine(qid))
            {
                __instance.Message(MessageHud.MessageType.Center, Tr.T("This belongs to someone else's task."), 0);
                __result = false;
                return false;
            }
            if (qid == "midka_q5_ectoplasm" && Utils.GetPrefabName(go) == "Ectoplasm")
                __state = QuestObjectives.ItemCount("Ectoplasm") + 1;
            return true;
        }

        // With 2 Ectoplasm before the pickup, __state is 3. If 3 are held afterwards, this reports
        // EctoTaken(1). Exceptions are swallowed so the pickup itself stands.
        private static void Postfix(Humanoid __instance, int __state)
        {
            if (__state <= 0) return;
            try
            {
                if (__instance != Player.m_localPlayer) return;
                QuestDungeon.EctoTaken(QuestObjectives.ItemCount("Ectoplasm") - (__state - 1));
            }
            catch (Exception) { }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class QuestLootAwakePatch
    {
        /// <summary>
        /// Tag sets m_autoPickup only on the component it was given, so each newly woken instance
        /// of a tagged drop works it out again from its ZDO.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            string qid = QuestLoot.TagOf(__instance.gameObject);
            if (qid != null) __instance.m_autoPickup = QuestLoot.Mine(qid);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    internal static class QuestLootStackPatch
    {
        /// <summary>
        /// Returning false skips AutoStackItems for any tagged item, so tagged drops never stack
        /// automatically.
        /// </summary>
        private static bool Prefix(ItemDrop __instance)
        {
            return QuestLoot.TagOf(__instance.gameObject) == null;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class QuestLootListPatch
    {
        /// <summary>
        /// Clears the list for no-loot creatures. A Ghost tagged with the ectoplasm quest drops
        /// exactly one Ectoplasm instead of its usual list, unless that prefab can't be found, in
        /// which case the list is left as it was.
        /// </summary>
        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__result == null || !__instance) return;

                if (QuestLoot.Dropless(__instance.gameObject)) { __result.Clear(); return; }

                string qid = QuestLoot.TagOf(__instance.gameObject);
                if (qid != "midka_q5_ectoplasm") return;
                if (Utils.GetPrefabName(__instance.gameObject) != "Ghost") return;

                GameObject ecto = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Ectoplasm") : null;
                if (ecto)
                {
                    __result.Clear();
                    __result.Add(new KeyValuePair<GameObject, int>(ecto, 1));
                }
            }
            catch (Exception) { }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    internal static class QuestLootDropPatch
    {
        /// <summary>
        /// Tagged creatures drop through this loop, so every spawned item can carry the creature's
        /// quest id. Untagged creatures run the original. When drops are disabled, returning false
        /// means nothing drops at all.
        /// </summary>
        private static bool Prefix(CharacterDrop __instance, bool ___m_dropsEnabled)
        {
            try
            {
                string qid = QuestLoot.TagOf(__instance.gameObject);
                if (qid == null) return true;

                if (!___m_dropsEnabled) return false;
                Character chara = __instance.GetComponent<Character>();
                Vector3 pos = chara ? chara.GetCenterPoint() : __instance.transform.position;

                // GenerateDropList is the patched method above, so the no-loot and Ghost rules
                // apply here too.
                foreach (KeyValuePair<GameObject, int> drop in __instance.GenerateDropList())
                    for (int k = 0; k < drop.Value; k++)
                    {
                        // Each copy spawns within 0.5 m of the centre point, with a random yaw.
                        GameObject spawned = UnityEngine.Object.Instantiate(drop.Key, pos + UnityEngine.Random.insideUnitSphere * 0.5f,
                            Quaternion.Euler(0f, (float)UnityEngine.Random.Range(0, 360), 0f));

                        ItemDrop item = spawned.GetComponent<ItemDrop>();
                        if (item) item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                        QuestLoot.Tag(spawned, qid);

                        Rigidbody rb = spawned.GetComponent<Rigidbody>();
                        if (rb)
                        {
                            // Taking the absolute value of y keeps every throw in the upper
                            // hemisphere, at up to 5 m/s.
                            Vector3 throwDir = UnityEngine.Random.insideUnitSphere;
                            throwDir.y = Mathf.Abs(throwDir.y);
                            rb.AddForce(throwDir * 5f, ForceMode.VelocityChange);
                        }
                    }

                return false;
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Quest drop patch: " + e.Message);
                return true;   // a problem here should cost a quest its loot, never the kill's own drops
            }
        }
    }

    /// <summary>
    /// A Jotunn RPC that carries an event string and a position, both ways between clients and the
    /// server.
    /// </summary>
    internal static class QuestAreaNet
    {
        private static Jotunn.Entities.CustomRPC rpc;

        /// <summary>
        /// Must run before Report. While rpc is null, client reports and server forwards are
        /// dropped.
        /// </summary>
        internal static void Init()
        {
            rpc = NetworkManager.Instance.AddRPC("IT_QuestArea", OnServer, OnClient);
        }

        /// <summary>
        /// A server or host relays the event at once. A client only sends it to the server and
        /// applies it when the server echoes it back, which needs the client's character to be
        /// within Range.
        /// </summary>
        internal static void Report(string what, Vector3 at)
        {
            if (ZNet.instance == null) return;

            if (ZNet.instance.IsServer())
            {
                Relay(what, at);
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || rpc == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(what);
            pkg.Write(at);
            rpc.SendPackage(server.m_uid, pkg);
        }

        private static void Relay(string what, Vector3 at)
        {
            // "nestsback" only restores nests on the server and is never forwarded. "nest" is
            // recorded on the server and then handled like any other event.
            if (what == "nestsback") { QuestNests.Restore(); return; }

            if (what == "nest") QuestNests.Record(at);

            // The server's own local player, if there is one, is checked here against the same
            // range.
            Player me = Player.m_localPlayer;
            if (me && QuestObjectives.Flat(me.transform.position, at) <= QuestKillRange.Range)
                Apply(what, at);

            if (ZDOMan.instance == null || rpc == null) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Skips peers with no character yet, or whose character ZDO isn't known here. The
                // sender is included, which is how a client's own report comes back to it.
                if (peer == null || peer.m_characterID.IsNone()) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null) continue;
                if (QuestObjectives.Flat(zdo.GetPosition(), at) > QuestKillRange.Range) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(what);
                pkg.Write(at);
                rpc.SendPackage(peer.m_uid, pkg);
            }
        }

        private static global::System.Collections.IEnumerator OnServer(long sender, ZPackage pkg)
        {
            // Ignored unless this instance is the server and the sender is a known peer.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) == null) yield break;
            string what = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            Relay(what, at);
        }

        private static global::System.Collections.IEnumerator OnClient(long sender, ZPackage pkg)
        {
            string what = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            Apply(what, at);
            yield break;
        }

        /// <summary>
        /// Does nothing without a local player and world generator, and nothing for an unknown
        /// event string.
        /// </summary>
        private static void Apply(string what, Vector3 at)
        {
            if (Player.m_localPlayer == null || WorldGenerator.instance == null) return;

            if (what == "bird") { QuestBirdCount.Count(at); return; }
            if (what == "nest") { QuestNestCount.Count(); return; }

            if (what.StartsWith("kill:"))
            {
                QuestKillCount.Count(what.Substring("kill:".Length), at);
                return;
            }

            if (what.StartsWith("qdead:"))
            {
                // "qdead:q1|x" splits into ["q1","x"] and marks q1 both killed and stolen.
                // "qdead:q1" marks it killed only.
                string[] keys = what.Substring("qdead:".Length).Split('|');
                QuestProgress.MarkKilled(keys[0]);
                if (keys.Length > 1) QuestProgress.MarkStolen(keys[0]);
                return;
            }

            if (what.StartsWith("seadied:"))
            {
                ImmersiveTrader.Quests.Wyrm.SeaEncounterRunner.Died(what.Substring("seadied:".Length));
                return;
            }

            if (what.StartsWith("tally:"))
            {
                string rest = what.Substring("tally:".Length);
                int bar = rest.IndexOf('|');
                // "tally:Troll|Parry" calls Kill("Troll","Parry",at). "tally:Troll" has no bar, so
                // the label becomes "None".
                QuestTally.Kill(bar < 0 ? rest : rest.Substring(0, bar), bar < 0 ? "None" : rest.Substring(bar + 1), at);
                return;
            }
        }
    }

    /// <summary>
    /// The data for one quest step. A definition that leaves a field unset gets these defaults,
    /// such as a 15 m radius, a count of 1, a 200 m near buffer, 50 m spacing and spawn distances
    /// of 8 to 18 m.
    /// </summary>
    internal sealed class ObjectiveDef
    {
        public string Text;
        public ObjectiveKind Kind;
        public float Radius = 15f;
        public float OffsetX;
        public float OffsetZ;
        public int Count = 1;
        public string Item;
        public string Prompt;
        public string Look;
        public string Biome;
        public string GiveItem;
        public float NearBuffer = 200f;
        public string SiteKey = "site";
        public float Spacing = 50f;
        public int GiveCount = 1;
        public string NeedItem;
        public float Seconds;
        public int DeathBackTo = -1;
        public string Group;
        public Dictionary<string, string> TextByOutcome = new Dictionary<string, string>();
        public int TrailFrom;
        public bool LockMove;
        public bool Investigate;
        public bool InDungeon;
        public bool NoModel;
        public string Creature;
        public List<string> AnyKills = new List<string>();
        public float SpawnMin = 8f;
        public float SpawnMax = 18f;
        public string ReadTitle;
        public string ReadText;
        public string[] Pages;
        public bool KeepObject;
        public bool Persist;
        public string[] NoSkills;
        public bool NeedCrouch;
        public string FailText;
        public bool Search;
        public float Wake;
        public float SpawnDelay;
        public string Shout;
        public bool Ambush;
        public bool TopUp;
        public int FleeResetsTo = -1;
        public string DeathText;
        public float Observe = 25f;
        public float FleeDistance;
        public string TargetTrader;
        public string Dialogue;
        public List<SpawnDef> Spawns = new List<SpawnDef>();
        public List<SpawnDef> Extras = new List<SpawnDef>();
        public List<TallyDef> Tallies = new List<TallyDef>();

        /// <summary>
        /// True only for a ReachNear step whose site key is neither empty nor the default "site".
        /// With SiteKey "camp", PlaceKey is "camp"; for any other step it is "t".
        /// </summary>
        public bool OwnSite
        {
            get { return Kind == ObjectiveKind.ReachNear && !string.IsNullOrEmpty(SiteKey) && SiteKey != "site"; }
        }

        public string PlaceKey { get { return OwnSite ? SiteKey : "t"; } }
        public bool NeedInterior = true;
        public bool Circle = true;
        public List<RewardDef> Needs = new List<RewardDef>();
        public List<string> TrackKeys = new List<string>();
    }

    internal sealed class SpawnDef
    {
        public string Prefab;
        public int Count;
        public int Level;

        public SpawnDef(string prefab, int count, int level) { Prefab = prefab; Count = count; Level = level; }
    }

    internal sealed class TallyDef
    {
        public string Creature;
        public string Label;
        public int Count;
        public bool Parry;

        /// <summary>
        /// The count comes before the label in this constructor, unlike the field order.
        /// </summary>
        public TallyDef(string creature, int count, string label, bool parry = false)
        { Creature = creature; Label = label; Count = count; Parry = parry; }
    }

    internal sealed class RewardDef
    {
        public string Prefab;
        public int Amount;
        public bool Keep;

        /// <summary>
        /// Amount defaults to 1 and Keep to false.
        /// </summary>
        public RewardDef(string prefab, int amount = 1, bool keep = false) { Prefab = prefab; Amount = amount; Keep = keep; }
    }

    /// <summary>
    /// A quest as the catalog holds it. Its Id is the value that QuestLoot tags and QuestKillRange
    /// keys are built from.
    /// </summary>
    internal sealed class QuestDef
    {
        public string Id;
        public string TraderId;
        public string Title;
        public string Description;
        public List<RewardDef> GiveOnAccept = new List<RewardDef>();
        public string PreReqId;
        public string LockedText;
        public int MinReputation;
        public string ProgressText;
        public string CompleteText;
        public bool LostSaid;
        public string LostText;
        public string LostEndText;
        public string IntroVariant;
        public Dictionary<string, string> CompleteVariants = new Dictionary<string, string>();
        public List<ObjectiveDef> Objectives = new List<ObjectiveDef>();
        public List<RewardDef> Rewards = new List<RewardDef>();
        public List<string> Requirements = new List<string>();
    }
}
