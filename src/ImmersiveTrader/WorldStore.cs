/*
 * Keeps a copy of the mod's state files inside the world save, as string data on persistent Rock_3
 * ZDOs at two fixed anchor points. Register hands Applies, Ready, Read, Stamp, Write and Names to
 * ObriNia.StateFile.WorldCopy as its world-copy delegates. Writes go to every copy, and a missing
 * copy is created first; reads take the copy with the newest timestamp. The ServerLoadWorld
 * postfix sets LoadedFor, which Ready requires, and then resets the world-bound modules. WorldTag
 * derives the server's world id, keeps it in the same ZDOs and caches it per ZNet instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Keeps a copy of the state files inside the world: persistent Rock_3 objects at two
    /// anchors hold the text as ZDO data. Only copies in loaded sectors are found.
    /// </summary>
    internal static class WorldStore
    {
        private const string PrefabName = "Rock_3";
        private const string Prefix = "ImmersiveTrader.state.";
        private const string IndexKey = "ImmersiveTrader.state.index";
        private const string TagKey = "ImmersiveTrader.worldtag";
        private const string ReputationKey = "ImmersiveTrader.repworld";

        /// <summary>
        /// A ZDO belongs to an anchor when it lies within 2 units of it, which is a squared
        /// distance of 4. FindAll keeps at most one copy per anchor.
        /// </summary>
        private static readonly Vector3[] Anchors =
        {
            new Vector3(-15200f, 0f, 15200f),
            new Vector3(15200f, 0f, -15200f)
        };

        /// <summary>The world the state copy is loaded for.</summary>
        internal static ZNet LoadedFor;

        /// <summary>
        /// Until this runs, the world-copy delegates in ObriNia.StateFile.WorldCopy are not set by
        /// this class.
        /// </summary>
        internal static void Register()
        {
            ObriNia.StateFile.WorldCopy.Applies = Applies;
            ObriNia.StateFile.WorldCopy.Ready = Ready;
            ObriNia.StateFile.WorldCopy.Read = Read;
            ObriNia.StateFile.WorldCopy.Stamp = Stamp;
            ObriNia.StateFile.WorldCopy.Write = Write;
            ObriNia.StateFile.WorldCopy.Names = Names;
        }

        /// <summary>
        /// Only the server keeps a world copy; a client or a missing ZNet gets false.
        /// </summary>
        private static bool Applies()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// The current ZNet must be the one the ServerLoadWorld postfix recorded, so nothing is
        /// read or written before that load finishes. Nothing is read or written after a load error
        /// either.
        /// </summary>
        private static bool Ready()
        {
            return ZNet.instance != null && ZNet.instance == LoadedFor && !ZNet.m_loadError
                && ZDOMan.instance != null && ZoneSystem.instance != null;
        }

        private static int PrefabHash { get { return global::StringExtensionMethods.GetStableHashCode(PrefabName);
        } }

        /// <summary>
        /// For each anchor, this searches the anchor's zone and keeps the nearest-fitting valid
        /// Rock_3 ZDO. The result is sorted so the copy with the longest index comes first.
        /// </summary>
        private static List<ZDO> FindAll()
        {
            var found = new List<ZDO>();
            foreach (Vector3 anchor in Anchors)
            {
                var near = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(anchor), new SimulationDistance(0, 0, false), near, null);
                ZDO best = null;
                int bestIndex = -1;
                foreach (ZDO zdo in near)
                {
                    if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != PrefabHash) continue;
                    if ((zdo.GetPosition() - anchor).sqrMagnitude > 4f) continue;
                    // The length of the index string stands for fullness. For example, an index of
                    // "a\nb" (length 3) beats "a" (length 1). bestIndex starts at -1, so even a
                    // copy with an empty index is picked.
                    int index = zdo.GetString(IndexKey, "").Length;
                    if (index > bestIndex) { best = zdo; bestIndex = index; }
                }
                if (best != null) found.Add(best);
            }
            return found.OrderByDescending(z => z.GetString(IndexKey, "").Length).ToList();
        }

        private static ZDO Find() { return FindAll().FirstOrDefault(); }

        /// <summary>
        /// Returns the existing copies, plus a new one for each anchor that has none within 2
        /// units.
        /// </summary>
        private static List<ZDO> FindOrCreateAll()
        {
            List<ZDO> current = FindAll();
            var result = new List<ZDO>(current);
            foreach (Vector3 anchor in Anchors)
            {
                if (current.Any(z => (z.GetPosition() - anchor).sqrMagnitude <= 4f))
                    continue;
                if (ZNetScene.instance != null && !ZNetScene.instance.HasPrefab(PrefabHash))
                    Plugin.Log.LogWarning("WorldStore: the prefab " + PrefabName + " is not in this game; the world's copy of the state is made anyway (it is not loaded as an object unless a player goes there).");
                // The copy is marked Persistent, so it is saved with the world.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(anchor, PrefabHash);
                zdo.Persistent = true;
                zdo.SetPrefab(PrefabHash);
                zdo.Set(IndexKey, "");
                // a new copy takes over the contents of the fullest existing one
                ZDO origin = current.FirstOrDefault();
                if (origin != null)
                {
                    // Each name's text and its timestamp are copied, so the new copy ties with its
                    // origin in Newest. An empty origin index leaves the new index empty.
                    foreach (string name in IndexOf(origin))
                    {
                        zdo.Set(Prefix + name, origin.GetString(Prefix + name, ""));
                        zdo.Set(Prefix + name + ".time", origin.GetLong(Prefix + name + ".time", 0));
                        zdo.Set(IndexKey, origin.GetString(IndexKey, ""));
                    }
                }
                // The tag and the reputation kind are copied only when the origin holds a
                // non-empty value.
                if (origin != null && origin.GetString(TagKey, "").Length > 0)
                    zdo.Set(TagKey, origin.GetString(TagKey, ""));
                if (origin != null && origin.GetString(ReputationKey, "").Length > 0)
                    zdo.Set(ReputationKey, origin.GetString(ReputationKey, ""));
                WorldCheck.StateNote($"WorldStore: a copy of the state was made in the world (a persistent {PrefabName} at {anchor}; it is saved with the world).");
                result.Add(zdo);
            }
            return result;
        }

        /// <summary>
        /// An empty index gives an empty list, not a list holding one empty name.
        /// </summary>
        private static List<string> IndexOf(ZDO zdo)
        {
            string index = zdo.GetString(IndexKey, "");
            return index.Length == 0 ? new List<string>() : index.Split('\n').ToList();
        }

        /// <summary>The world's tag from the first loaded copy that holds one; null when none
        /// does.</summary>
        internal static string ReadTag()
        {
            // FindAll orders the copies fullest first, so the fullest copy's tag wins when the
            // copies disagree.
            foreach (ZDO zdo in FindAll())
            {
                string value = zdo.GetString(TagKey, "");
                if (value.Length > 0) return value;
            }
            return null;
        }

        /// <summary>The world's reputation kind from the first loaded copy that holds one;
        /// null when none does.</summary>
        internal static string ReadReputationKind()
        {
            foreach (ZDO zdo in FindAll())
            {
                string value = zdo.GetString(ReputationKey, "");
                if (value.Length > 0) return value;
            }
            return null;
        }

        internal static void WriteReputationKind(string kind)
        {
            if (!Ready()) return;
            // When the store is not Ready, nothing is written. Otherwise missing copies are
            // created, and only copies whose value differs are changed.
            foreach (ZDO zdo in FindOrCreateAll())
                if (zdo.GetString(ReputationKey, "") != kind)
                    zdo.Set(ReputationKey, kind);
        }

        internal static void WriteTag(string tag)
        {
            if (!Ready()) return;
            foreach (ZDO zdo in FindOrCreateAll())
                if (zdo.GetString(TagKey, "") != tag)
                    zdo.Set(TagKey, tag);
        }

        /// <summary>
        /// Every name any of the loaded copies has a saved version of.
        /// </summary>
        internal static List<string> Names()
        {
            // This is the union of every copy's index, in first-seen order and without duplicates.
            var names = new List<string>();
            foreach (ZDO copy in FindAll())
                foreach (string name in IndexOf(copy))
                    if (!names.Contains(name)) names.Add(name);
            return names;
        }

        /// <summary>The copy with the most recent version of the name (at a tie the fuller
        /// one - fresh copies are still empty).</summary>
        private static ZDO Newest(string name)
        {
            // A stamp of 0 means the copy has no version of the name, and such copies are skipped.
            // A tie is settled by text length: with A at stamp 100 and length 50 and B at stamp
            // 100 and length 0, A wins. Returns null when no copy has a stamp.
            ZDO best = null;
            long bestStamp = 0;
            int bestLength = -1;
            foreach (ZDO zdo in FindAll())
            {
                long stamp = zdo.GetLong(Prefix + name + ".time", 0);
                if (stamp == 0) continue;
                int length = zdo.GetString(Prefix + name, "").Length;
                if (best == null || stamp > bestStamp || (stamp == bestStamp && length > bestLength))
                { best = zdo; bestStamp = stamp; bestLength = length; }
            }
            return best;
        }

        internal static string[] Read(string name)
        {
            ZDO zdo = Newest(name);
            if (zdo == null) return null;
            string value = zdo.GetString(Prefix + name, "");
            // Returns null when no copy has a version, and an empty array when the stored text is
            // empty. A line that held its own newline when written comes back as two lines.
            return value.Length == 0 ? new string[0] : value.Split('\n');
        }

        internal static DateTime Stamp(string name)
        {
            ZDO zdo = Newest(name);
            long ticks = zdo == null ? 0 : zdo.GetLong(Prefix + name + ".time", 0);
            // Stamps are UTC ticks. A missing stamp gives DateTime.MinValue.
            return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
        }

        internal static bool Write(string name, string[] lines)
        {
            if (!Ready()) return false;
            string joined = string.Join("\n", lines);
            // One tick value goes to every copy, so the copies tie on stamp and Newest falls back
            // to length.
            long ticks = DateTime.UtcNow.Ticks;
            foreach (ZDO zdo in FindOrCreateAll())
            {
                zdo.Set(Prefix + name, joined);
                zdo.Set(Prefix + name + ".time", ticks);
                List<string> list = IndexOf(zdo);
                if (!list.Contains(name))
                {
                    list.Add(name);
                    zdo.Set(IndexKey, string.Join("\n", list));
                }
            }
            // Every missing anchor gets a copy before writing, so once Ready passes this is true.
            return true;
        }

        /// <summary>
        /// Resets everything that keeps state of the current world, so it is read again.
        /// </summary>
        internal static void ReloadModules()
        {
            // Cached reconciliation, world ids, the tag and the passport cache are cleared first;
            // then each module reloads its state.
            ObriNia.StateFile.ForgetReconciled();
            MultiplayerPlayerState.ForgetWorldIds();
            WorldTag.Forget();
            PassportService.Forget();
            TraderReputation.Reload();
            ItemPurchaseCooldown.Reload();
            DungeonCooldownMirror.Reload();
            MultiplayerProgressionLedger.Reload();
            TraderTrustReward.Reload();
            MultiplayerIssuedLedger.Reload();
        }
    }

    [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
    internal static class WorldStoreLoadedPatch
    {
        private static void Postfix(ZNet __instance)
        {
            // This is false on the first load, when LoadedFor is still null, and it only changes
            // the wording of the note.
            bool switchedWorld = WorldStore.LoadedFor != null && WorldStore.LoadedFor != __instance;
            WorldStore.LoadedFor = __instance;
            // LoadedFor is set even after a load error; Ready then rejects the store through
            // ZNet.m_loadError.
            WorldCheck.StateNote("WorldStore: the world is loaded" + (ZNet.m_loadError ? " WITH AN ERROR (the world's copy of the state is not used)" : "") + "; the state's copy inside it is " + (switchedWorld ? "merged again (another world than before)." : "merged at the first read of each file."));
            WorldStore.ReloadModules();
        }
    }

    /// <summary>The server's id for this world, kept inside the world save; a client
    /// records the one the server tells it.</summary>
    internal static class WorldTag
    {
        /// <summary>
        /// WorldScopeRules.IsOld looks for this prefix after its "@" mark.
        /// </summary>
        internal const string Prefix = "w-";
        private static string _server;
        private static ZNet _serverFor;
        private static ZNet _clientFor;

        /// <summary>
        /// The prefix check is ordinal; null or empty is never a tag.
        /// </summary>
        internal static bool IsTag(string id) { return !string.IsNullOrEmpty(id) && id.StartsWith(Prefix, StringComparison.Ordinal); }

        /// <summary>The current world's id - made on first use and written with the copy.</summary>
        internal static string Server()
        {
            ZNet zNet = ZNet.instance;
            // Returns null on a client, without a ZNet, or while StateFile reports the world is
            // not ready.
            if (zNet == null || !zNet.IsServer() || !ObriNia.StateFile.WorldReady())
                return null;
            // The cache is valid only for the ZNet it was made for; Forget or a new ZNet makes it
            // read again.
            if (_server != null && _serverFor == zNet)
                return _server;
            try
            {
                string stored = WorldStore.ReadTag();
                // A stored valid tag is kept; otherwise the tag is "w-" plus the raw world id, so
                // "1234" becomes "w-1234".
                string tag = IsTag(stored) ? stored : Prefix + MultiplayerPlayerState.RawWorldIdOrThrow();
                if (!IsTag(stored)) WorldCheck.StateNote("World tag: this world had none, it is " + tag + " from now on (kept inside the world save).");
                // This is written each time the tag is resolved uncached. WriteTag returns without
                // writing when the store is not Ready, yet the tag is still cached.
                WorldStore.WriteTag(tag);
                _server = tag;
                _serverFor = zNet;
                return tag;
            }
            catch (Exception ex)
            {
                // When the raw id throws, nothing is cached, so the next call tries again.
                ObriNia.LogLimit.Warn(Plugin.Log, "worldtag", "World tag not read: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Only the server-side cache is cleared; the client's recorded tag stays.
        /// </summary>
        internal static void Forget() { _server = null; _serverFor = null; }

        /// <summary>Records the server's id on the client.</summary>
        internal static void SetClient(string tag)
        {
            // A value that is not a tag is ignored, so an earlier client tag remains.
            if (!IsTag(tag)) return;
            _client = tag;
            // The tag is bound to this ZNet; Current ignores it once the ZNet instance changes.
            _clientFor = ZNet.instance;
        }

        internal static string Current
        {
            get
            {
                ZNet zNet = ZNet.instance;
                if (zNet == null) return "";
                // The server gives "" when its tag cannot be resolved.
                if (zNet.IsServer()) return Server() ?? "";
                // A client gives "" before SetClient has run for the current ZNet.
                return _clientFor == zNet ? _client : "";
            }
        }
        private static string _client = "";
    }
}
