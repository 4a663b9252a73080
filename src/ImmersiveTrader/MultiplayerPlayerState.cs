using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ImmersiveTrader
{
    /// <summary>
    /// The id the per-player state of this world is kept under, and the keys built from it. The id
    /// an administrator chose ('it check world') is remembered per raw world uid in a state file.
    /// </summary>
    internal static class MultiplayerPlayerState
    {
        private static string chosen;
        private static string chosenFor;
        private static string FilePath => ObriNia.StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-world-ids.txt");

        // The state files whose keys begin with a world id ("<world>|<player>|...").
        private static readonly string[] Counted =
            { "ImmersiveTrader-progression.txt", "ImmersiveTrader-dungeon-cooldowns.txt", "ImmersiveTrader-cooldown-resets.txt", "ImmersiveTrader-purchase-cooldowns.txt" };

        /// <summary>The loaded world's own uid; throws when no world is loaded.</summary>
        internal static string RawWorldIdOrThrow()
        {
            World world = ZNet.World;
            if (world == null) throw new InvalidOperationException("no world is loaded");
            return world.m_uid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The id this world's state is read and written under ("0" while no world is known).</summary>
        internal static string WorldId()
        {
            string raw;
            try { raw = RawWorldIdOrThrow(); }
            catch (InvalidOperationException) { return chosen ?? "0"; }
            if (chosen != null && chosenFor == raw) return chosen;
            Stored().TryGetValue(raw, out string stored);
            chosen = WorldIdChoice.Choose(raw, stored, Counts(), out string how);
            chosenFor = raw;
            if (chosen != stored)
            {
                ObriNia.StateFile.Append(FilePath, raw + "\t" + chosen);
                Plugin.Log.LogInfo($"World id {chosen} for world {raw}: {how}.");
            }
            return chosen;
        }

        /// <summary>A state key of one player in one world: "&lt;world&gt;|&lt;player&gt;|a|b".</summary>
        internal static string KeyIn(string world, long playerId, string a, string b) =>
            world + "|" + playerId.ToString(CultureInfo.InvariantCulture) + "|" + a + "|" + b;

        /// <summary>Reads this world's state under another id from now on (an administrator's choice).</summary>
        internal static string UseWorldId(string id)
        {
            string raw;
            try { raw = RawWorldIdOrThrow(); }
            catch (InvalidOperationException) { return "ImmersiveTrader: no world is loaded here (only the server or host keeps the state)."; }
            id = id.Trim();
            Dictionary<string, int> counts = Counts();
            if (id != raw && !counts.ContainsKey(id))
                return $"ImmersiveTrader: nothing is kept under the id '{id}'. Ids: " + (counts.Count == 0 ? "none" : string.Join(", ", counts.Select(c => c.Key + " (" + c.Value + ")")));
            string before = WorldId();
            ObriNia.StateFile.Append(FilePath, raw + "\t" + id);
            WorldStore.ReloadModules();
            return $"ImmersiveTrader: this world ({raw}) reads its state under the id {id} from now on (was {before}).";
        }

        /// <summary>Forgets the chosen id, so the next use chooses again.</summary>
        internal static void ForgetWorldIds() { chosen = null; chosenFor = null; }

        // raw uid -> id remembered for it; the last line wins.
        private static Dictionary<string, string> Stored()
        {
            var all = new Dictionary<string, string>();
            foreach (string line in ObriNia.StateFile.ReadLines(FilePath))
            {
                string[] f = line.Split('\t');
                if (f.Length == 2 && f[0].Length > 0 && f[1].Length > 0) all[f[0]] = f[1];
            }
            return all;
        }

        // How many keys each world id holds in the state files.
        private static Dictionary<string, int> Counts()
        {
            var counts = new Dictionary<string, int>();
            foreach (string file in Counted)
                foreach (string line in ObriNia.StateFile.ReadLines(ObriNia.StateFile.PathOf("ImmersiveTrader", file)))
                {
                    int bar = line.IndexOf('|');
                    if (bar <= 0 || WorldTag.IsTag(line.Substring(0, bar))) continue;
                    string id = line.Substring(0, bar);
                    counts[id] = counts.TryGetValue(id, out int n) ? n + 1 : 1;
                }
            return counts;
        }
    }
}
