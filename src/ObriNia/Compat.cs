/*
 * Describes other mods that one of our mods reacts to, and reports which of them are present. Each
 * Table entry is detected either by its BepInEx plugin GUID or, when it has no GUID, by a type
 * name searched in the loaded assemblies. Report writes one log line per detected mod that the
 * named mod of ours handles. Lines builds text for every detected mod across all of ours. Both add
 * a note when the matching [Compatibility] option in our plugin's config is set to false, which
 * Off reads through OurGuids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ObriNia
{
    internal static class Compat
    {
        /// <summary>
        /// Kind is only stored in the entries and printed by its enum name in Lines; no shown code
        /// branches on it.
        /// </summary>
        internal enum Kind { CompatMode, Info, Option, Resolved }

        /// <summary>
        /// One table entry; the keys of Does and Toggle are the short names of our mods, the same
        /// keys OurGuids uses.
        /// </summary>
        internal sealed class Known
        {
            public string Guid;               // null: found by TypeName instead
            /// <summary>
            /// Full type name looked up with FindType, and only consulted when Guid is null.
            /// </summary>
            public string TypeName;
            public string Name;
            public Kind Kind;
            public Dictionary<string, string> Does;   // per one of our mods: what that mod does with it
            public Dictionary<string, string> Toggle; // per our mod: the key in our mod's [Compatibility] config that turns this off
        }

        /// <summary>
        /// Shared texts, so the COAH and AdvancedBackpacks entries of one mod print the same
        /// description.
        /// </summary>
        private const string Backpack = "the backpack's rows and its portal/ship dock follow SeneaL's layout, and the inventory is saved around SeneaL's own saving (no items lost at a save)";
        private const string BackpackSlots = "the backpack's rows go right after the player's own rows, before Extra Slots' special slots";
        private const string BackpackArchery = "the backpack's row goes above Better Archery's quiver rows, and the portal/ship dock leaves the quiver where it is";

        /// <summary>
        /// Report and Lines print entries in this order. Entries without Toggle never get an "off"
        /// note, because Off returns "" for them.
        /// </summary>
        internal static readonly Known[] Table =
        {
            new Known
            {
                Guid = "seneaL.valheim.ui", Name = "SeneaL UI", Kind = Kind.CompatMode,
                Does   = new Dictionary<string, string>
                         {
                             { "COAH",              Backpack },
                             { "AdvancedBackpacks", Backpack }
                         },
                Toggle = new Dictionary<string, string>
                         {
                             { "COAH",              "SeneaLUI" },
                             { "AdvancedBackpacks", "SeneaLUI" }
                         }
            },
            new Known
            {
                Guid = "seneaL.valheim.api", Name = "SeneaL API", Kind = Kind.Info,
                Does   = new Dictionary<string, string>
                         {
                             { "ImmersiveTrader", "the Quest Log gets a tab in SeneaL's character window" }
                         },
                Toggle = new Dictionary<string, string>
                         {
                             { "ImmersiveTrader", "SeneaLQuestLogTab" }
                         }
            },
            new Known
            {
                Guid = "shudnal.ExtraSlots", Name = "Extra Slots", Kind = Kind.CompatMode,
                Does   = new Dictionary<string, string>
                         {
                             { "COAH",              BackpackSlots },
                             { "AdvancedBackpacks", BackpackSlots }
                         },
                Toggle = new Dictionary<string, string>
                         {
                             { "COAH",              "ExtraSlots" },
                             { "AdvancedBackpacks", "ExtraSlots" }
                         }
            },
            new Known
            {
                Guid = "ishid4.mods.betterarchery", Name = "Better Archery", Kind = Kind.CompatMode,
                Does   = new Dictionary<string, string>
                         {
                             { "COAH",              BackpackArchery },
                             { "AdvancedBackpacks", BackpackArchery }
                         },
                Toggle = new Dictionary<string, string>
                         {
                             { "COAH",              "BetterArchery" },
                             { "AdvancedBackpacks", "BetterArchery" }
                         }
            },
            new Known
            {
                TypeName = "ValheimProfessions.ProfessionManager", Name = "ValheimProfessions", Kind = Kind.Option,
                Does   = new Dictionary<string, string>
                         {
                             { "ImmersiveTrader", "traders, boards and caravans turn away a player with a profession when [Compatibility] BlockPlayersWithProfession is on" }
                         },
                Toggle = new Dictionary<string, string>
                         {
                             { "ImmersiveTrader", "BlockPlayersWithProfession" }
                         }
            },
            new Known
            {
                Guid = "goldenrevolver.quick_stack_store", Name = "Quick Stack Store", Kind = Kind.Info,
                Does   = new Dictionary<string, string>
                         {
                             { "SortByQoL", "works with it: when it refreshes the crafting list, the sorting and the filters are applied again" }
                         }
            },
            new Known
            {
                Guid = "welbevik.coah", Name = "Children of the Ancient Heart", Kind = Kind.Resolved,
                Does   = new Dictionary<string, string>
                         {
                             { "AdvancedBackpacks", "Advanced Backpacks is switched off (COAH has the same backpacks); the Advanced Backpacks a player carries become COAH backpacks with what they hold" },
                             { "AdvancedPortal",    "the Advanced Portal is no longer in the hammer (COAH's Heart Portal is the same); the ones standing keep working" }
                         }
            }
        };

        /// <summary>
        /// Maps our short names to plugin GUIDs so Off can find that plugin's loaded instance and
        /// its ConfigFile; a short name missing here also gives no "off" note.
        /// </summary>
        private static readonly Dictionary<string, string> OurGuids = new Dictionary<string, string>
        {
            { "ImmersiveTrader",   "welbevik.immersivetrader" },
            { "COAH",              "welbevik.coah" },
            { "AdvancedBackpacks", "welbevik.advancedbackpacks" },
            { "AdvancedPortal",    "welbevik.advancedportal" },
            { "SortByQoL",         "welbevik.sortbyqol" }
        };

        /// <summary>
        /// Returns the first match in assembly load order, or null if no loaded assembly has the
        /// type.
        /// </summary>
        internal static Type FindType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // An exception from one assembly is swallowed so the search goes on with the rest.
                try
                {
                    var t = assembly.GetType(fullName, false);
                    if (t != null)
                        return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// A GUID, when set, decides alone and the type name is then ignored; only GUID matches
        /// yield a version, and type matches return true with version "". Any exception reports the
        /// mod as not installed.
        /// </summary>
        internal static bool Installed(Known known, out string version)
        {
            version = "";
            try
            {
                if (known.Guid != null)
                {
                    if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(known.Guid, out BepInEx.PluginInfo info) || info == null)
                        return false;
                    // Callers test version.Length, so a missing Metadata or Version leaves ""
                    // rather than null.
                    version = info.Metadata != null && info.Metadata.Version != null ? info.Metadata.Version.ToString() : "";
                    return true;
                }
                return known.TypeName != null && FindType(known.TypeName) != null;
            }
            catch { return false; }
        }

        private static string Off(Known known, string ours) // " (off: [Compatibility] Key = false)", or "" when the option is on or there is none
        {
            try
            {
                // Needs three lookups to succeed: the entry has a toggle for this mod of ours,
                // that mod has a known GUID, and the plugin is loaded with a live Instance.
                if (known.Toggle == null || !known.Toggle.TryGetValue(ours, out string key) || !OurGuids.TryGetValue(ours, out string gid))
                    return "";
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(gid, out BepInEx.PluginInfo info) ||
                    info == null || info.Instance == null)
                    return "";
                ConfigFile file = info.Instance.Config;
                var definition = new ConfigDefinition("Compatibility", key);
                // A missing key or a non-bool value counts as no option, so the text reads as if
                // the feature were on.
                if (file == null || !file.ContainsKey(definition) || !(file[definition].BoxedValue is bool))
                    return "";
                // For example, Extra Slots checked for "COAH" with ExtraSlots = false gives "
                // (off: [Compatibility] ExtraSlots = false)"; a true value gives "".
                return (bool)file[definition].BoxedValue ? "" : " (off: [Compatibility] " + key + " = false)";
            }
            catch { return ""; }
        }

        /// <summary>
        /// ours is one of our short names. Entries whose Does lacks that name, or that are not
        /// installed, are skipped. For example, ours = "ImmersiveTrader" with ValheimProfessions
        /// found only by type logs "Detected ValheimProfessions: traders, boards and caravans turn
        /// away ... is on." with no version, followed by the off note if the option is false.
        /// </summary>
        internal static void Report(ManualLogSource log, string ours)
        {
            if (log == null)
                return;
            foreach (Known known in Table)
            {
                if (known.Does == null || !known.Does.TryGetValue(ours, out string what) || !Installed(known, out string version))
                    continue;
                log.LogInfo("Detected " + known.Name + (version.Length > 0 ? " " + version : "") + ": " + what + Off(known, ours) + ".");
            }
        }

        /// <summary>
        /// Unlike Report, this lists every installed entry whatever our mod is, and it reads Does
        /// without a null check, so every Table entry must have Does.
        /// </summary>
        internal static List<string> Lines()
        {
            var lines = new List<string>();
            foreach (Known known in Table)
            {
                // Each line has the name, an optional version, the GUID or else the type name, the
                // Kind, and then every Does pair joined with "; ", each carrying its own off note.
                if (Installed(known, out string version))
                    lines.Add(known.Name + (version.Length > 0 ? " " + version : "") + " (" +
                              (known.Guid ?? known.TypeName) + ", " + known.Kind + "): " +
                              string.Join("; ", known.Does.Select(p => p.Key + " - " + p.Value + Off(known, p.Key)).ToArray()));
            }
            return lines;
        }
    }
}
