/*
 * Keeps the local character's records apart per world by routing custom-data and unique keys
 * through a tag for the current world. Told stores what a client was told, tied to the current
 * ZNet instance. State turns that, or the server's own WorldScope answer, into Known, Old or
 * Unknown. Ensure runs before every read or write through KeyNow: the first time a character meets
 * a known world it writes a marker, and if that world keeps old records it copies the character's
 * old-form tallies and held keys into the tagged form. Writes fall back to the bare key when no
 * tagged key is given, while reads treat that case as absent.
 */
using BepInEx.Logging;
using HarmonyLib;
using ObriNia;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImmersiveTrader
{
    internal static class CharacterScope
    {
        /// <summary>
        /// Scoped per tag, so the marker's presence in custom data means the set-up in Ensure has
        /// already run for that world on this character.
        /// </summary>
        private const string MarkerKey = "IT_scope";
        /// <summary>
        /// Only custom-data entries with this prefix are copied into a kept world; other entries
        /// are left in their old form.
        /// </summary>
        private const string TallyPrefix = "IT_tally_";
        /// <summary>
        /// State compares this with the live ZNet instance, so a Told from an earlier connection is
        /// not used for the current one.
        /// </summary>
        private static ZNet _toldFor;
        private static string _toldTag = string.Empty;
        private static bool _toldKeeps = true;
        /// <summary>
        /// Ensure remembers the last player and tag it finished for, so the repeated calls from
        /// KeyNow return at once.
        /// </summary>
        private static Player _ensuredFor;
        private static string _ensuredTag = string.Empty;

        internal static void Told(string tag, string kind)
        {
            _toldFor = ZNet.instance;
            // A tag that fails WorldTag.IsTag is stored as empty, which State later reports as Old
            // rather than Known.
            _toldTag = WorldTag.IsTag(tag) ? tag : string.Empty;
            // Any kind other than exactly "new", null included, counts as a world that keeps the
            // character's earlier records.
            _toldKeeps = kind != "new";
            if (_toldTag.Length > 0)
            {
                WorldTag.SetClient(_toldTag);
            }
        }

        internal static WorldScopeRules.Knowledge State(out string tag, out bool keeps)
        {
            tag = string.Empty;
            keeps = true;
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return WorldScopeRules.Knowledge.Unknown;
            }
            if (net.IsServer())
            {
                // On the server the tag comes from WorldScope.Own, and a null there means the
                // world is not yet known.
                string own = WorldScope.Own();
                if (own == null)
                {
                    return WorldScopeRules.Knowledge.Unknown;
                }
                tag = own;
                keeps = WorldScope.Keeps();
                return WorldScopeRules.Knowledge.Known;
            }
            // A client with no Told for this connection stays Unknown, even if a Told arrived in
            // an earlier session.
            if (_toldFor != net)
            {
                return WorldScopeRules.Knowledge.Unknown;
            }
            // Told did arrive for this connection but carried no valid tag, so records are read in
            // the old form.
            if (_toldTag.Length == 0)
            {
                return WorldScopeRules.Knowledge.Old;
            }
            tag = _toldTag;
            keeps = _toldKeeps;
            return WorldScopeRules.Knowledge.Known;
        }

        internal static string ReportedFor()
        {
            string tag;
            bool keeps;
            // Gives an empty string for Old and Unknown alike.
            return State(out tag, out keeps) == WorldScopeRules.Knowledge.Known ? tag : string.Empty;
        }

        /// <summary>
        /// May a record in the old form still be read?
        /// </summary>
        internal static bool OldWays
        {
            get
            {
                string tag;
                bool keeps;
                return State(out tag, out keeps) == WorldScopeRules.Knowledge.Old;
            }
        }

        internal static bool TakesOld
        {
            get
            {
                string tag;
                bool keeps;
                WorldScopeRules.Knowledge state = State(out tag, out keeps);
                // True for Old, or for a Known world that keeps; false for Unknown and for a Known
                // new world.
                return state == WorldScopeRules.Knowledge.Old || (state == WorldScopeRules.Knowledge.Known && keeps);
            }
        }

        /// <summary>
        /// Marks this world as one the character has seen, once; in a world that was there before, the records
        /// the character held so far are copied into it, in a new world they start from zero.
        /// </summary>
        internal static void Ensure(Player player)
        {
            // Only the local player is set up; any other player is left untouched.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            string tag;
            bool keeps;
            // Nothing is marked or cached until the world is Known, so later calls try again once
            // it is.
            if (State(out tag, out keeps) != WorldScopeRules.Knowledge.Known)
            {
                return;
            }
            if (ReferenceEquals(_ensuredFor, player) && _ensuredTag == tag)
            {
                return;
            }
            try
            {
                string marker = WorldScopeRules.Scoped(MarkerKey, tag);
                // The marker lives in the character's own data, so the copy happens once per
                // character per world even after the in-memory cache resets.
                if (!player.m_customData.ContainsKey(marker))
                {
                    int copied = 0;
                    if (keeps)
                    {
                        // The query is turned into a list first so the loop can add new keys to
                        // the same dictionary it is filtering.
                        foreach (KeyValuePair<string, string> entry in player.m_customData
                            .Where(p => p.Key.StartsWith(TallyPrefix, StringComparison.Ordinal) && WorldScopeRules.IsOld(p.Key))
                            .ToList())
                        {
                            player.m_customData[WorldScopeRules.Scoped(entry.Key, tag)] = entry.Value;
                            copied++;
                        }
                        // Only keys the character does not yet hold in tagged form are added and
                        // counted in copied.
                        foreach (string word in ProgressionGate.HeldBeforeWorlds(player))
                        {
                            string scoped = WorldScopeRules.Scoped(word, tag);
                            if (!player.HaveUniqueKey(scoped))
                            {
                                player.AddUniqueKey(scoped);
                                copied++;
                            }
                        }
                    }
                    // The marker's value records which branch ran, "kept" or "new".
                    player.m_customData[marker] = keeps ? "kept" : "new";
                    Plugin.Log.LogInfo(keeps
                        ? string.Format("World {0}: it was there before, the character starts with what it held ({1} record(s) copied) and counts apart from now on.", tag, copied)
                        : "World " + tag + ": a new world, the character starts from nothing here (finished contracts and shipments, boss keys, access to traders).");
                }
                // The cache is set only after the set-up succeeds, so a failure is retried on the
                // next call.
                _ensuredFor = player;
                _ensuredTag = tag;
            }
            catch (Exception ex)
            {
                LogLimit.Warn(Plugin.Log, "characterscope", "The character's records of this world were not set up: " + ex.Message);
            }
        }

        private static string KeyNow(Player player, string key)
        {
            Ensure(player);
            string tag;
            bool keeps;
            // KeyToUse may return null. TryData and HasUnique then report nothing held, while the
            // write methods fall back to the bare key.
            return WorldScopeRules.KeyToUse(State(out tag, out keeps), key, tag);
        }

        internal static bool TryData(Player player, string key, out string value)
        {
            value = string.Empty;
            if (player == null)
            {
                return false;
            }
            string scopedKey = KeyNow(player, key);
            // When the dictionary lookup misses, value ends as null rather than empty; it stays
            // empty only when no key is given.
            return scopedKey != null && player.m_customData.TryGetValue(scopedKey, out value);
        }

        internal static void SetData(Player player, string key, string value)
        {
            if (player == null)
            {
                return;
            }
            // With no tagged key the value is written under the bare key.
            player.m_customData[KeyNow(player, key) ?? key] = value;
        }

        internal static bool HasUnique(Player player, string key)
        {
            string scopedKey = player != null ? KeyNow(player, key) : null;
            // Unlike the write methods, a missing tagged key is not replaced by the bare key here;
            // it simply gives false.
            return scopedKey != null && player.HaveUniqueKey(scopedKey);
        }

        internal static void AddUnique(Player player, string key)
        {
            if (player == null)
            {
                return;
            }
            string scopedKey = KeyNow(player, key) ?? key;
            if (!player.HaveUniqueKey(scopedKey))
            {
                player.AddUniqueKey(scopedKey);
            }
        }

        internal static void RemoveUnique(Player player, string key)
        {
            if (player == null)
            {
                return;
            }
            // Removal uses the same fallback as AddUnique, so it removes the key AddUnique would
            // have added.
            player.RemoveUniqueKey(KeyNow(player, key) ?? key);
        }
    }
}
