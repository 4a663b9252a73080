/*
 * Provides three helpers: config entries bound to a separate file in the temp folder, translation
 * of game text through a `Localization` type found by reflection, and a per-world ledger of boss
 * kills kept in a tab-separated file under the BepInEx config folder. The ledger loads its file
 * lazily once, adds to a count on each kill and saves, then marks a composite contract target
 * unavailable once any of its bosses has been killed as many times as its dungeon appears in the
 * world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ImmersiveTrader
{
    internal static class FixedSettings
    {
        /// <summary>
        /// Setting `SaveOnConfigSet` to false means values assigned at runtime are not written back
        /// to this file on each set.
        /// </summary>
        private static readonly ConfigFile File = new ConfigFile(
            Path.Combine(Path.GetTempPath(), "ImmersiveTrader-fixed-settings.cfg"), false)
        { SaveOnConfigSet = false };
        /// <summary>
        /// The given value is the default, used when the file holds no value for this section and
        /// key.
        /// </summary>
        internal static ConfigEntry<T> Of<T>(string section, string key, T value)
        {
            return File.Bind(section, key, value);
        }
    }
    /// <summary>Resolves game text tokens to the client's active language.</summary>
    internal static class GameText
    {
        private static bool _resolved;
        private static System.Reflection.PropertyInfo _instance;
        private static System.Reflection.FieldInfo _instanceField;
        private static System.Reflection.MethodInfo _localize;

        /// <summary>
        /// Null becomes an empty string, and empty text is returned as is; any reflection failure
        /// falls back to the untranslated text.
        /// </summary>
        internal static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            try
            {
                Resolve();
                if (_localize == null) return text;
                // A static `instance` property is preferred, with a static field as the fallback.
                object component = _instance != null ? _instance.GetValue(null) : _instanceField?.GetValue(null);
                return component == null ? text : _localize.Invoke(component, new object[] { text }) as string ?? text;
            }
            catch { return text; }
        }

        /// <summary>
        /// `_resolved` is set before the search, so a missing `Localization` type is looked up only
        /// once and later calls return the text unchanged.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            Type type = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            { type = assembly.GetType("Localization", false); if (type != null) break; }
            if (type == null) return;
            _instance = type.GetProperty("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // The field is tried as `instance` first, then as `m_instance`.
            _instanceField = _instance != null ? null : type.GetField("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                ?? type.GetField("m_instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            _localize = type.GetMethod("Localize", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(string) }, null);
        }
    }
    internal static class HildirBossLedger
    {
        /// <summary>
        /// Keys join a world id and a boss prefab name with '|'.
        /// </summary>
        private static readonly Dictionary<string, int> Killed = new Dictionary<string, int>(StringComparer.Ordinal);
        private static bool _loaded;
        private static string FilePath => Path.Combine(Paths.ConfigPath, "ImmersiveTrader-hildir-bosses.txt");
        private static void Load()
        {
            // Lines that do not have exactly three tab-separated fields, or whose count is not an
            // integer, are skipped; a later line with the same world and boss overwrites an
            // earlier one.
            if (_loaded) return; _loaded = true;
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var parts = line.Split('\t');
                int n;
                if (parts.Length == 3 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    Killed[parts[0] + "|" + parts[1]] = n;
            }
        }
        /// <summary>
        /// Each key is split at its first '|' back into world id and boss, so the file keeps the
        /// same three-column layout that `Load` reads.
        /// </summary>
        private static void Save() { File.WriteAllLines(FilePath, Killed.Select(k => { int i = k.Key.IndexOf('|'); return k.Key.Substring(0, i) + "\t" + k.Key.Substring(i + 1) + "\t" + k.Value.ToString(CultureInfo.InvariantCulture); })); }
        private static int Count(string boss)
        {
            int count;
            // Returns the count that `WorldScopeRules.Find` yields over the ids from
            // `WorldScope.ReadIds`, where each id is checked for a ledger entry for this boss, or
            // 0 when nothing is found.
            return WorldScopeRules.Find<int>(WorldScope.ReadIds(), id => { int n; return new KeyValuePair<bool, int>(Killed.TryGetValue(id + "|" + boss, out n), n); }, out count) ? count : 0;
        }
        internal static void RegisterKill(string prefab)
        {
            // Strips Unity's "(Clone)" suffix so instance names match the keys of `BossDungeons`.
            string boss = prefab.Replace("(Clone)", string.Empty).Trim();
            if (!ContractTargets.BossDungeons.ContainsKey(boss)) return;
            // The new count is one above what `Count` finds and is stored under the current world
            // id; if `Count` returns 2, this world's entry becomes 3.
            Load(); string key = WorldScope.Id() + "|" + boss; Killed[key] = Count(boss) + 1;
            // A failed save only logs a warning, and the count stays in memory.
            try { Save(); } catch (Exception e) { Plugin.Log.LogWarning("Hildir boss ledger not saved: " + e.Message); }
            Plugin.Log.LogInfo(string.Format("Hildir boss killed: {0} ({1}/{2} in this world).", boss, Killed[key], Dungeons(ContractTargets.BossDungeons[boss])));
        }
        internal static bool Available(string target)
        {
            if (!ContractTargets.IsComposite(target)) return true;
            // With 2 matching dungeons, 2 kills of a boss make the target unavailable; without a
            // `ZoneSystem`, `Dungeons` returns 0, so every composite target reads as unavailable.
            Load(); foreach (var boss in ContractTargets.Bosses(target)) if (Count(boss) >= Dungeons(ContractTargets.BossDungeons[boss])) return false;
            return true;
        }
        private static int Dungeons(string location)
        {
            // Counts location instances whose prefab name starts with the given location name,
            // ignoring case.
            return ZoneSystem.instance == null ? 0 : ZoneSystem.instance.m_locationInstances.Values.Count(i => (i.m_location?.m_prefabName ?? string.Empty).StartsWith(location, StringComparison.OrdinalIgnoreCase));
        }
    }
}
