/*
 * Holds the dungeon module's fixed settings and its links to the rest of the plugin: logging,
 * translation helpers, and the cooldown reset after a failed run. It also reads room blueprints
 * and their .gates sidecars from resources embedded in the running assembly. Templates yields each
 * blueprint lazily as a name plus its lines, with standalone TD_ prefixes rewritten to ITD_, and
 * Blueprints.Reload consumes that sequence.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Jotunn;

namespace ImmersiveTrader.Dungeons
{
    internal static class Host
    {
        internal const string KeyPrefix = "itdung_";
        internal const bool RegisterMarkers = false;
        /// <summary>
        /// Resource-name prefix shared by blueprints and sidecars; the text after it, minus the
        /// extension, is the template name.
        /// </summary>
        private const string Resources = "ImmersiveTrader.Dungeons.templates.";
        internal const bool HammerGates = false;

        internal static ManualLogSource Log { get { return Plugin.Log; } }
        internal static string TemplatesWhere { get { return "ImmersiveTrader.dll"; } }

        /// <summary>
        /// Read-only holder for a setting fixed at build time; callers read Value.
        /// </summary>
        internal sealed class Fixed<T>
        {
            internal readonly T Value;
            internal Fixed(T value) { this.Value = value; }
        }

        internal static readonly Fixed<int> MinRooms = new Fixed<int>(6);
        internal static readonly Fixed<int> MaxRooms = new Fixed<int>(10);
        internal static readonly Fixed<bool> Ceiling = new Fixed<bool>(true);
        internal static readonly Fixed<string> ChestPrefab = new Fixed<string>("TreasureChest_forestcrypt");
        internal static readonly Fixed<string> SpawnerPrefab = new Fixed<string>("Spawner_Skeleton");
        internal static readonly Fixed<float> SpawnerChance = new Fixed<float>(0.5f);
        internal static readonly Fixed<float> FillSpeed = new Fixed<float>(0.6f);
        internal static readonly Fixed<string> WaterLook = new Fixed<string>("crypt");
        internal static readonly Fixed<string> WaterStyleName = new Fixed<string>("Game");
        internal static readonly string[] RoomPrefabs = { "testdung_room", "itdung_room" };

        /// <summary>
        /// Matches "TD_" only where no letter, digit or underscore comes before it. So "TD_Wall"
        /// becomes "ITD_Wall", while "ITD_Wall" and "XTD_" stay unchanged, and a second pass
        /// changes nothing.
        /// </summary>
        private static readonly Regex TestDungNames = new Regex(
            @"(?<![A-Za-z0-9_])TD_", RegexOptions.Compiled);

        internal static string T(string english)
        {
            return Tr.T(english);
        }
        internal static string F(string english, params object[] args) { return Tr.F(english, args); }
        internal static string N(string english) { return Tr.N(english); }

        /// <summary>
        /// Maps the template to a dungeon id through Module.DungeonIdOf and resets that dungeon's
        /// cooldown for the player; a template with no id does nothing.
        /// </summary>
        internal static void RunFailed(Player player, string template)
        {
            string id = Module.DungeonIdOf(template);
            if (id != null) TraderDungeonApi.ResetCooldown(player, id);
        }

        internal static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string[]>>
            Templates()
        {
            // As an iterator, this body runs only while the caller enumerates, opening one
            // resource per yielded item.
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] all = assembly.GetManifestResourceNames();
            for (int index = 0; index < all.Length; index++)
            {
                string resource = all[index];
                // The prefix must match exactly, but the .blueprint extension may be in any case.
                // For example, "ImmersiveTrader.Dungeons.templates.crypt.Blueprint" yields the
                // name "crypt", since only the extension's length is cut off.
                if (!resource.StartsWith(Resources, StringComparison.Ordinal) ||
                    !resource.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase)) continue;
                string name = resource.Substring(Resources.Length,
                    resource.Length - Resources.Length - ".blueprint".Length);
                System.Collections.Generic.List<string> lines =
                    new System.Collections.Generic.List<string>();
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        lines.Add(TestDungNames.Replace(line, "ITD_"));
                }
                yield return new System.Collections.Generic.KeyValuePair<string, string[]>(
                    name, lines.ToArray());
            }
        }

        /// <summary>
        /// Reads the optional "&lt;template&gt;.gates" resource beside a blueprint. The name must
        /// match exactly, and a missing resource returns null. Lines come back untouched, without
        /// the TD_ rewrite.
        /// </summary>
        internal static string[] Sidecar(string template)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(
                Resources + template + ".gates"))
            {
                if (stream == null) return null;
                System.Collections.Generic.List<string> lines =
                    new System.Collections.Generic.List<string>();
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) lines.Add(line);
                }
                return lines.ToArray();
            }
        }
    }
}
