/*
 * Handles the 'sea' console command. Run reads the verb from the third argument and refuses island
 * verbs where the host has no sea islands. It then hands each verb to a private helper here or to
 * another sea class. Every reply goes through Say, which writes to the calling console when there
 * is one and always to the log. Helpers read their extra words from fixed argument positions, so
 * index 3 is the first word after the verb. Any exception a verb throws is caught in Run, reported
 * to the player and logged as an error, so a failing verb never escapes the command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ObriNia.Sea
{
    /// <summary>
    /// The 'sea' test commands: islands, pirate ships, corsairs and water events. Output goes to the
    /// console the command came from and to the log.
    /// </summary>
    internal static class SeaCommands
    {
        /// <summary>
        /// Each help line starts 'sea &lt;verb&gt;'. HostHelp relies on this: it splits a line on
        /// spaces and takes the second word as the verb when it filters island commands out.
        /// </summary>
        internal const string Help =
            "sea where                      - the islands of this world: where they are, how far, which are built\n" +
            "sea tp <corsair1|corsair2|corsair3|wild1|wild2|wild3|stronghold_meadows|stronghold_mountains|belmont|fort_torment> - you, 55 m off the island's dock, a few metres over the water: have a ship ready (spawn Karve)\n" +
            "sea pirates [karve|longship|drakkar] [ram|board|patrol] [tier 1-7] - a pirate ship at once, 190 m ahead of the ship you stand on (or the nearest one within 60 m)\n" +
            "sea pirate status              - what every pirate ship is doing\n" +
            "sea pirate clear               - every pirate ship and its crew gone\n" +
            "sea pirate diag [on|off]       - the diagnostics run by themselves while a pirate ship exists (log 'diag' lines: a snapshot 3 s after it appears, a summary every second, the last three seconds of a man who falls into the water); no word = one more snapshot now; off = pause, on = resume\n" +
            "sea cargo on|off               - you count as carrying cargo whatever you carry (on a ship you then draw water events as you enter squares of the ocean: 7.5% each, once a day of the game)\n" +
            "sea corsair <1-7> <raider|archer|captain|axeman|brute|mage|boss> [kind] - one corsair 6 m ahead of you (tiers 1-2 leather and bronze, 3 Swamp/iron, 4 mountains, 5 plains, 6 Mistlands; the bear set for tiers 1-2 axeman/brute; mage at tier 6); [kind] = root, fenris, lox, vilebone, frost (see 'sea corsair list')\n" +
            "sea corsair list               - every corsair that is made: tier, role, kind and the weapons he is born with\n" +
            "sea island here <corsair1..3|wild1..3|stronghold_meadows|stronghold_mountains> - an island of that kind 60 m ahead of you, on the water (for looking; the world's own islands are at 'sea where')\n" +
            "sea restock                    - the nearest island is filled again at once (its creatures and chests)\n" +
            "sea ground [terrain|plain]     - how the grounds of the islands are drawn: no word = a report of the nearest; terrain = the game's terrain material; plain = a plain green one (if the terrain one does not show)\n" +
            "sea guards                     - the nearest island: how many of its creatures live, whether its chest is made and emptied, whether its end has begun\n" +
            "sea finale                     - the nearest island shakes at once and sinks after 60 s, as if its chest had just been emptied (a test; it cannot be undone)\n" +
            "sea save                       - writes every piece standing on the nearest island (what it was made of and what was built on it) into the island's file; the island is made from that file when it is next made afresh\n" +
            "sea island here <leviathan|belmont> [blackforest|swamp|mountains|plains] - postaw wyspe z zamkiem Leviathan lub Belmont\n" +
            "sea island here execution <blackforest|swamp|plains> - wyspa z The Execution\n" +
            "sea island here <mistvale|shadowkeep> - postaw Mistvale Keep lub The Shadow Keep na Mistlands\n" +
            "sea remove <metres>            - TestDung: every island of ours that near goes from the world for good, with all on it (players' buildings and graves too; players and ships stay); host only\n" +
            "sea level                      - what lies under and over you on the nearest island (heights of the ground, the water, every renderer that covers the place) into the console and the log\n" +
            "sea event <storm|calm> <monsters|wrecks|pirates|shoal> [ram|board|patrol|ram+patrol|board+patrol] [discharge|normal] [fog|nofog] [drowned|nodrowned] [fader|nofader] [rowan|wreck] [tier 1-7] - that water event now, 200 m ahead of you (a storm: its nearer edge); what you leave out is drawn; no cargo, day or chance; a shoal is calm only\n" +
            "sea events                     - the water events that run: what, where, how long\n" +
            "sea shoal here                 - the same as 'sea event calm shoal'\n" +
            "sea status                     - settings and counts";

        /// <summary>
        /// The verbs that need the islands of the sea: left out of the help and refused where this host
        /// has no islands.
        /// </summary>
        private static readonly string[] IslandVerbs = { "where", "tp", "island", "restock", "ground", "edit",
            "save", "level", "guards", "finale", "remove" };

        /// <summary>
        /// Builds the help the player sees: the fixed Help lines, without the island verbs when the
        /// host has none, plus the Rowan line. Each line is then passed through the host's SeaLine.
        /// </summary>
        private static string HostHelp()
        {
            // Splitting on newlines gives one entry per command, so lines can be removed one at a
            // time.
            List<string> lines = new List<string>(Help.Split('\n'));
            if (!Dungeons.Host.SeaIslands)
            {
                // A line is dropped when its second space-separated word is an island verb. For
                // example, 'sea where   - the islands...' splits into 'sea', 'where', ... and
                // 'where' is in IslandVerbs.
                lines.RemoveAll(line =>
                {
                    string[] w = line.Split(' ');
                    // The length check keeps a line with no space from throwing when w[1] is read.
                    return w.Length > 1 && Array.IndexOf(IslandVerbs, w[1]) >= 0;
                });
            }
            // Rowan's line is appended after the filter, so it shows whether or not the host has
            // islands.
            lines.Add("sea rowan                      - the fisherman Rowan on his anchored raft, on the water in front of you");
            // SeaLine is applied line by line so the host can rewrite every command line the same
            // way. The lines are then joined back with newlines.
            return string.Join("\n", lines.ConvertAll(line => Dungeons.Host.SeaLine(line)).ToArray());
        }

        private static void Say(SeaArgs args, string text)
        {
            // Context is null when the command did not come from a console. The text is then only
            // written to the log, with an 'IT sea: ' prefix.
            if (args.Context != null) args.Context.AddString(text);
            Dungeons.Host.Log.LogInfo("IT sea: " + text);
        }

        internal static void Run(SeaArgs args)
        {
            Player player = Player.m_localPlayer;
            // args[2] is the verb, so the first two arguments are the command's own prefix words.
            // With fewer than three arguments the verb is 'help'.
            string verb = args.Length > 2 ? args[2].ToLowerInvariant() : "help";
            // Help is answered before the world check, so it works even with no player loaded.
            if (verb == "help") { Say(args, HostHelp()); return; }
            // Every other verb needs a local player and a network scene, and both are checked once
            // here.
            if (player == null || ZNetScene.instance == null) { Say(args, "Enter a world first."); return; }
            try
            {
                // Island verbs are refused before the switch, so the helpers they reach can assume
                // the host has islands.
                if (!Dungeons.Host.SeaIslands && Array.IndexOf(IslandVerbs, verb) >= 0) { Say(args, "This mod has no islands of the sea."); return; }
                switch (verb)
                {
                    case "rowan":
                        Say(args, RowanFisher.Spawn(player));
                        break;
                    case "where":
                        Say(args, Where(player.transform.position));
                        break;
                    case "tp":
                        Teleport(args, player);
                        break;
                    case "pirates":
                        Pirates(args, player);
                        break;
                    case "pirate":
                        // 'pirate clear' and 'pirate diag' are matched on the fourth word. Any
                        // other word, or none, falls through to the status report.
                        if (args.Length > 3 && args[3].ToLowerInvariant() == "clear") { Say(args, ClearPirates()); break; }
                        // With no fifth word, SeaDiag.Switch gets an empty string, which the help
                        // describes as one more snapshot now.
                        if (args.Length > 3 && args[3].ToLowerInvariant() == "diag") { Say(args, SeaDiag.Switch(args.Length > 4 ? args[4].ToLowerInvariant() : "")); break; }
                        Say(args, PirateStatus());
                        break;
                    case "cargo":
                        // Cargo is on unless the next word is exactly 'off', so a bare 'sea cargo'
                        // or any other word turns it on.
                        SeaHost.PretendCargo = args.Length <= 3 || args[3].ToLowerInvariant() != "off";
                        Say(args, "cargo: " + (SeaHost.PretendCargo ? "you count as carrying some" : "only real cargo counts") + ".");
                        break;
                    case "corsair":
                        Corsair(args, player);
                        break;
                    case "island":
                        Island(args, player);
                        break;
                    case "restock":
                        Restock(args, player);
                        break;
                    case "ground":
                        // With no mode word, Land.Report gets an empty string, which the help
                        // describes as a report of the nearest ground.
                        Say(args, Land.Report(args.Length > 3 ? args[3].ToLowerInvariant() : "", player.transform.position));
                        break;
                    case "event":
                        // 3 is the argument index of storm|calm. 'shoal' passes -1 instead, so
                        // Event skips all parsing and keeps its calm-shoal defaults.
                        Event(args, player, 3);
                        break;
                    case "events":
                        // Without an event client there is nothing to report, and a plain notice
                        // is returned.
                        Say(args, SeaEventClient.Instance != null ? SeaEventClient.Instance.Report_(player.transform.position) : "no event client.");
                        break;
                    case "shoal":
                        Event(args, player, -1);
                        break;
                    case "edit":
                        // Editing stays on for any word but 'off', and a bare 'sea edit' turns it
                        // on.
                        IslandProtect.Editing = (args.Length > 3 ? args[3].ToLowerInvariant() : "on") != "off";
                        Say(args, IslandProtect.Editing
                            ? "island editing is ON: the no-build zone is off, build, move and break anything on the island; then 'sea save' (written to the config folder)."
                            : "island editing is OFF: the no-build zone is back.");
                        break;
                    case "save":
                        {
                            // Each island verb in this group finds the island around the player
                            // through SeaFinale.IslandAt and gives the same reply when none is
                            // found.
                            SeaIsland island = SeaFinale.IslandAt(player.transform.position);
                            // The save radius depends on the island's kind, through
                            // IslandPlans.Radius.
                            Say(args, island == null ? "No island is loaded within 160 m of you." : SeaPieces.Save(island, IslandPlans.Radius(island.Kind)));
                            break;
                        }
                    case "level":
                        {
                            SeaIsland island = SeaFinale.IslandAt(player.transform.position);
                            Say(args, island == null ? "No island is loaded within 160 m of you." : IslandProbe.Dump(island, player.transform.position));
                            break;
                        }
                    case "guards":
                    // 'guards' and 'finale' share one island lookup. 'finale' branches off before
                    // Describe is reached.
                    case "finale":
                        {
                            SeaIsland island = SeaFinale.IslandAt(player.transform.position);
                            if (island == null) { Say(args, "No island is loaded within 160 m of you."); break; }
                            if (verb == "finale")
                            {
                                // BeginNow returns false when the island has no record yet, and
                                // the reply then says so instead of announcing the shaking.
                                Say(args, island.BeginNow() ? island.Kind + ": the island begins to shake; it sinks in a minute." : "The island has no record yet.");
                                break;
                            }
                            Say(args, island.Describe());
                            break;
                        }
                    case "status":
                        Say(args, Status());
                        break;
                    default:
                        // An unknown verb shows the help rather than an error.
                        Say(args, HostHelp());
                        break;
                }
            }
            catch (Exception ex)
            {
                // The reply names the verb so the player sees which command failed. The full
                // exception goes to the log.
                Say(args, "sea " + verb + " failed: " + ex.Message);
                Dungeons.Host.Log.LogError(ex);
            }
        }

        /// <summary>Where the world has each island, how far it is and whether it is loaded.</summary>
        private static string Where(Vector3 from)
        {
            StringBuilder s = new StringBuilder();
            // Writes one line per site in the order of SeaWorld.Islands: its kind, x and z rounded
            // to whole metres, the flat distance from the player, and '(loaded)' when it is
            // loaded.
            foreach (SeaSite site in SeaWorld.Islands)
            {
                s.Append(site.Kind).Append(": ");
                // A site with no place found gets a line of its own with no coordinates, and the
                // loop moves on.
                if (!site.Found) { s.Append("no place found\n"); continue; }
                s.Append(site.Pos.x.ToString("0")).Append(", ").Append(site.Pos.z.ToString("0"))
                  .Append("  ").Append(SeaWorld.Distance2D(from, site.Pos).ToString("0")).Append(" m");
                bool loaded = false;
                // Loaded is matched by kind alone, so any live island of the same kind marks the
                // site as loaded.
                foreach (SeaIsland isl in SeaIsland.All) { if (isl != null && isl.Kind == site.Kind) loaded = true; }
                s.Append(loaded ? "  (loaded)" : "").Append("\n");
            }
            // TrimEnd drops the last newline.
            return s.ToString().TrimEnd();
        }

        /// <summary>
        /// Teleport to an island: you arrive off the island's dock (55 m, farther for the larger ones), a few
        /// metres over the water, facing it.
        /// </summary>
        private static void Teleport(SeaArgs args, Player player)
        {
            // Without a kind word, only the usage line is shown.
            if (args.Length < 4) { Say(args, "sea tp <corsair1..3|wild1..3|stronghold_meadows|stronghold_mountains|belmont|fort_torment>"); return; }
            string kind = args[3].ToLowerInvariant();
            Vector3 target;
            float yaw = 0f;
            SeaSite site = SeaWorld.IslandByKind(kind);
            if (site == null || !site.Found) { Say(args, "no such island."); return; }
            // The direction comes from the site's yaw: rotating world forward by Yaw gives the
            // flat line out from the site's centre along which the player is placed.
            Vector3 width = Quaternion.Euler(0f, site.Yaw, 0f) * Vector3.forward;
            // The stand-off distance depends on the kind: stronghold_meadows 100 m, belmont 110 m,
            // fort_torment 230 m, any other 55 m. For example, Yaw 90 turns forward into +x, so a
            // corsair1 site at x 1000, z 2000 gives a target at x 1055, z 2000.
            float stand = site.Kind == "stronghold_meadows" ? 100f : site.Kind == "belmont" ? 110f
                : site.Kind == "fort_torment" ? 230f : 55f;
            target = site.Pos + width * stand;
            // The height is always sea level plus 3 m, whatever the site's own height, so the
            // player drops onto the water.
            target.y = SeaWater.Level + 3f;
            yaw = site.Yaw + 180f;   // toward the island
            // TeleportTo's result only changes the reply. The target is reported either way.
            Say(args, "to " + target.ToString("0") + (player.TeleportTo(target, Quaternion.Euler(0f, yaw, 0f), true) ? "" : " (the game refused the teleport just now)"));
        }

        /// <summary>
        /// A water event now, ahead of you on the water, whatever the cargo and the day; what is left out of
        /// the command is drawn. A negative first word index asks for a calm shoal.
        /// </summary>
        private static void Event(SeaArgs args, Player player, int first)
        {
            // In every option -1 means 'not given', and the server draws that choice. set is an
            // index into SeaRules.PirateSetNames.
            bool storm = false;
            SeaKind kind = SeaKind.Shoal;
            int set = -1;
            int discharge = -1, fog = -1, drownings = -1, rowan = -1, tier = -1, fader = -1;
            // Only the typed 'sea event' parses words. The 'shoal' path (first = -1) sends calm,
            // Shoal and -1 for every option.
            if (first >= 0)
            {
                // The two words at first and first + 1 must both be there. A shorter command gets
                // the usage line.
                if (args.Length < first + 2) { Say(args, "sea event <storm|calm> <monsters|wrecks|pirates|shoal> [ram|board|patrol|ram+patrol|board+patrol] [discharge|normal] [fog|nofog] [drowned|nodrowned] [fader|nofader] [rowan|wreck] [tier 1-7]"); return; }
                string side = args[first].ToLowerInvariant();
                string what = args[first + 1].ToLowerInvariant();
                if (side != "storm" && side != "calm") { Say(args, "sea event <storm|calm> <monsters|wrecks|pirates|shoal> [ram|board|patrol|ram+patrol|board+patrol] [discharge|normal] [fog|nofog] [drowned|nodrowned] [fader|nofader] [rowan|wreck] [tier 1-7]"); return; }
                storm = side == "storm";
                if (what == "monsters") kind = SeaKind.Monsters;
                else if (what == "wrecks") kind = SeaKind.Wrecks;
                else if (what == "pirates") kind = SeaKind.Pirates;
                else if (what == "shoal") kind = SeaKind.Shoal;
                else { Say(args, "sea event <storm|calm> <monsters|wrecks|pirates|shoal> [ram|board|patrol|ram+patrol|board+patrol] [discharge|normal] [fog|nofog] [drowned|nodrowned] [fader|nofader] [rowan|wreck] [tier 1-7]"); return; }
                // A storm shoal is refused before anything is sent.
                if (storm && kind == SeaKind.Shoal) { Say(args, "a shoal is never in a storm."); return; }
                // Optional words may come in any order. When the same option is given twice, the
                // later word wins.
                for (int i = first + 2; i < args.Length; i++)
                {
                    string a = args[i].ToLowerInvariant();
                    // Tactic names are tried first, and their index in SeaRules.PirateSetNames is
                    // what goes into the package.
                    int p = Array.IndexOf(SeaRules.PirateSetNames, a);
                    if (p >= 0) { set = p; continue; }
                    if (a == "discharge" || a == "discharges") discharge = 1;
                    else if (a == "normal") discharge = 0;
                    else if (a == "fog") fog = 1;
                    else if (a == "nofog") fog = 0;
                    else if (a == "drowned") drownings = 1;
                    else if (a == "nodrowned") drownings = 0;
                    else if (a == "fader") { drownings = 1; fader = 1; }
                    else if (a == "nofader") { fader = 0; }
                    else if (a == "rowan") rowan = 1;
                    else if (a == "wreck") rowan = 0;
                    else
                    {
                        int t;
                        // Any number is taken as the tier and clamped to 1-7, so '0' becomes 1 and
                        // '12' becomes 7.
                        if (int.TryParse(a, out t)) tier = Mathf.Clamp(t, 1, 7);
                        else { Say(args, "not a word of the command: " + a + ". sea event <storm|calm> <monsters|wrecks|pirates|shoal> [ram|board|patrol|ram+patrol|board+patrol] [discharge|normal] [fog|nofog] [drowned|nodrowned] [fader|nofader] [rowan|wreck] [tier 1-7]"); return; }
                    }
                }
            }
            // The event is placed from the ship the player is on, or else from the player.
            Ship ship = Ship.GetLocalShip();
            Vector3 awayFrom = ship != null ? ship.transform.position : player.transform.position;
            // The heading comes from the same ship or player, passed through SeaWater.Flat.
            Vector3 calmAhead = SeaWater.Flat(ship != null ? ship.transform.forward : player.transform.forward);
            // The fields are written in a fixed order: position, heading, storm, kind as int, set,
            // discharge, fog, drownings, fader, rowan, tier. The side that reads this package must
            // read them in the same order.
            ZPackage p_ = new ZPackage();
            p_.Write(awayFrom);
            p_.Write(calmAhead);
            p_.Write(storm);
            p_.Write((int)kind);
            p_.Write(set);
            p_.Write(discharge);
            p_.Write(fog);
            p_.Write(drownings);
            p_.Write(fader);
            p_.Write(rowan);
            p_.Write(tier);
            SeaEventNet.Force(p_);
            // The reply only says that the request went out. Whether an event starts is decided by
            // the server.
            Say(args, "asked the server for a " + (storm ? "storm" : "calm") + " event (" + kind.ToString().ToLowerInvariant()
                + ") ahead of you; '" + Dungeons.Host.SeaLine("sea events") + "' shows what runs (none: no deep open water there, see the server's log).");
        }

        private static void Pirates(SeaArgs args, Player player)
        {
            // The ship the player stands on comes first. Failing that, the nearest ship that is
            // not a pirate is used.
            Ship ship = Ship.GetLocalShip();
            string overrideKind = null;
            int? overrideTactic = null;
            int overrideTier = -1;
            if (ship == null)
            {
                // Within 60 m will do: the nearest ship that is no pirate's.
                float best = 3600f;
                foreach (IMonoUpdater updater in Ship.Instances)
                {
                    Ship s = updater as Ship;
                    // Pirate ships are skipped, so pirates are never spawned against another
                    // pirate ship.
                    if (s == null || PirateShip.Is(s)) continue;
                    float d = (s.transform.position - player.transform.position).sqrMagnitude;
                    if (d < best) { best = d; ship = s; }
                }
            }
            if (ship == null) { Say(args, "Stand on a ship (or within 60 m of one) first: spawn Karve."); return; }
            // Words after the verb may come in any order, and unknown words are ignored without a
            // message.
            for (int i = 3; i < args.Length; i++)
            {
                string word = args[i].ToLowerInvariant();
                // 'drakkar', or the prefab name vikingship_ashlands, also sets tier 7. A number
                // typed after it overrides that, but a number typed before it is overwritten by 7.
                if (word == "drakkar" || word == "vikingship_ashlands") { overrideKind = "drakkar"; overrideTier = 7; }
                else if (word == "karve" || word == "longship" || word == "vikingship") overrideKind = word;
                else if (word == "ram") overrideTactic = (int)SeaTactic.Ram;
                else if (word == "board") overrideTactic = (int)SeaTactic.Board;
                else if (word == "patrol") overrideTactic = (int)SeaTactic.Patrol;
                else if (int.TryParse(word, out int given)) overrideTier = Mathf.Clamp(given, 1, 7);
            }
            // Without a tier word, the spawner's current tier is used.
            int tier = overrideTier >= 0 ? overrideTier : PirateSpawner.TierNow();
            // With no tactic given, board and ram are drawn about evenly, so patrol only comes
            // when it is typed. 190 is the spawn distance passed to the spawner.
            bool placed = PirateSpawner.Spawn(ship, tier, overrideTactic ?? (UnityEngine.Random.value > 0.5f ? (int)SeaTactic.Board : (int)SeaTactic.Ram), 190f, overrideKind, out string error);
            // On failure the spawner's error text is shown to the player.
            Say(args, placed ? "A pirate ship of tier " + tier + " comes for the " + Utils.GetPrefabName(ship.gameObject) + "." : "No pirates: " + error + ".");
        }

        private static string PirateStatus()
        {
            // An empty list gets a short line instead of an empty reply.
            if (PirateShip.All.Count == 0) return "No pirate ship.";
            StringBuilder s = new StringBuilder();
            // A pirate whose Owner flag is false on this client is marked '(not yours)'.
            foreach (PirateShip p in PirateShip.All) { if (p != null) s.Append(p.Status()).Append(p.Owner ? "" : " (not yours)").Append("\n"); }
            return s.ToString().TrimEnd();
        }

        /// <summary>Removes every pirate ship and every man of its crew.</summary>
        private static string ClearPirates()
        {
            int ships = 0;
            // The loop walks a copy of PirateShip.All, so it does not run over the live list while
            // ships are destroyed.
            foreach (PirateShip p in new List<PirateShip>(PirateShip.All))
            {
                if (p == null) continue;
                ZNetView view = p.GetComponent<ZNetView>();
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo != null)
                {
                    // Crew are read from the ZDO slots crew0 to crew4, so at most five crew per
                    // ship are removed here. An empty slot holds a none id and is skipped.
                    for (int i = 0; i < 5; i++)
                    {
                        ZDOID crew = zdo.GetZDOID(SeaNames.Key("crew" + i));
                        if (!crew.IsNone())
                        {
                            // A crew member with no instance found here is left alone.
                            GameObject c = ZNetScene.instance.FindInstance(crew);
                            if (c != null) ZNetScene.instance.Destroy(c);
                        }
                    }
                }
                // The ship is destroyed after its crew, and it is counted whether or not it had a
                // ZDO.
                ZNetScene.instance.Destroy(p.gameObject);
                ships++;
            }
            return ships + " pirate ship(s) removed.";
        }

        /// <summary>'sea corsair <tier> <role> [kind]' puts one corsair down 6 m ahead of you.</summary>
        private static void Corsair(SeaArgs args, Player player)
        {
            // 'list' takes the tier's place and answers with the listing only.
            if (args.Length > 3 && args[3].ToLowerInvariant() == "list") { Say(args, SeaCorsairs.Listing()); return; }
            int tier = 1;
            CorsairRole role = CorsairRole.Raider;
            // TryParse sets tier to 0 when the word is not a number. Only a missing word keeps the
            // tier at 1.
            if (args.Length > 3) int.TryParse(args[3], out tier);
            if (args.Length > 4)
            {
                string word = args[4].ToLowerInvariant();
                // 'bo' is checked first, so 'boss' is refused rather than read as 'b' for brute.
                if (word.StartsWith("bo"))
                {
                    Say(args, "The bosses are not spawned by this command any more: see them in the gallery (testdung lab pirates 2-7).");
                    return;
                }
                // Roles are matched on prefixes in this order: 'ax' comes before 'a', so axeman is
                // not read as archer. Anything unmatched becomes a raider.
                role = word.StartsWith("ax") ? CorsairRole.Axeman : word.StartsWith("a") ? CorsairRole.Archer
                     : word.StartsWith("c") ? CorsairRole.Captain : word.StartsWith("b") ? CorsairRole.Brute
                     : word.StartsWith("m") ? CorsairRole.Mage : CorsairRole.Raider;
            }
            // A sixth word picks a variant id, and otherwise the plain tier-and-role id is used.
            // Either call may return null for a combination that does not exist.
            string id = args.Length > 5 ? SeaCorsairs.IdWithVariant(tier, role, args[5]) : SeaCorsairs.IdOf(tier, role);
            if (id == null) { Say(args, "no such kind of " + role + " in tier " + tier + " (see 'sea corsair list')."); return; }
            GameObject prefab = ZNetScene.instance.GetPrefab(id);
            // The id may be known while its prefab was never registered, and the player is told
            // so.
            if (prefab == null) { Say(args, id + " is not made (see the log: 'sea:' lines at the start of the world)."); return; }
            // The point is 6 m ahead and half a metre up.
            Vector3 at = player.transform.position + player.transform.forward * 6f + Vector3.up * 0.5f;
            // A 30 m ray cast down from 10 m above the point lands it 0.2 m above ground, static
            // solids or built pieces. If the ray hits nothing, the raised point stays.
            if (Physics.Raycast(at + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"))) at.y = hit.point.y + 0.2f;
            // The corsair is turned to face back toward the player.
            UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward, Vector3.up));
            Say(args, id + " 6 m ahead.");
        }

        /// <summary>
        /// An island placed from the command line: a new island object 60 m ahead of you on the water, its dock
        /// facing you, its kind fixed and its site a random number.
        /// </summary>
        private static void Island(SeaArgs args, Player player)
        {
            // The fourth word must be 'here' and a fifth word must name the kind.
            if (args.Length < 5 || args[3].ToLowerInvariant() != "here") { Say(args, "sea island here <kind>"); return; }
            string kind = args[4].ToLowerInvariant();
            // An unknown kind gets the list of every accepted kind.
            if (Array.IndexOf(SeaWorld.IslandKinds, kind) < 0) { Say(args, "kinds: " + string.Join(", ", SeaWorld.IslandKinds)); return; }
            // The island goes 60 m along the player's flattened heading, at sea level.
            Vector3 width = SeaWater.Flat(player.transform.forward);
            Vector3 at = player.transform.position + width * 60f;
            at.y = SeaWater.Level;
            int hash = StringExtensionMethods.GetStableHashCode(SeaNames.Island);
            GameObject prefab = ZNetScene.instance.GetPrefab(SeaNames.Island);
            if (prefab == null) { Say(args, "the island prefab is not made."); return; }
            // The object is made as a ZDO and not instantiated here. It is persistent, so it stays
            // in the world's save, and it takes the prefab's network type and distant flag.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            zdo.Persistent = true;
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null) { zdo.Type = view.m_type; zdo.Distant = view.m_distant; }
            zdo.SetPrefab(hash);
            // The island's forward points back at the player, the same side Teleport stands a
            // player on.
            zdo.SetRotation(Quaternion.LookRotation(-width, Vector3.up));
            // The site number is drawn from 100 up to 100099. The kind is stored as the lower-case
            // name that was typed.
            zdo.Set(SeaNames.Key("site"), 100 + UnityEngine.Random.Range(0, 100000));
            zdo.Set(SeaNames.Key("kind"), kind);
            Say(args, kind + " made at " + at.ToString("0")
                + " (the water, 60 m ahead; its dock faces you). 'testdung sea restock' fills it; there is no command to take it away: it is a world object like the others (use the game's own 'removeobject' or a new world).");
        }

        /// <summary>Fills the nearest loaded island again now (its creatures and chests).</summary>
        private static void Restock(SeaArgs args, Player player)
        {
            SeaIsland nearest = null;
            float best = float.MaxValue;
            // The loaded island nearest by squared distance is chosen, with no range limit.
            foreach (SeaIsland isl in SeaIsland.All)
            {
                if (isl == null) continue;
                float d = (isl.transform.position - player.transform.position).sqrMagnitude;
                if (d < best) { best = d; nearest = isl; }
            }
            if (nearest == null) { Say(args, "No island is loaded near you."); return; }
            ZNetView view = nearest.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) { Say(args, "The island has no network object."); return; }
            // Ownership is claimed before writing, so the change is made by the ZDO's owner.
            if (!view.IsOwner()) view.ClaimOwnership();
            // Setting stocked to 0 marks the island as not yet filled. The reply expects it to
            // refill within seconds.
            view.GetZDO().Set(SeaNames.Key("stocked"), 0);
            // The square root of the best squared distance gives the distance in metres.
            Say(args, nearest.Kind + " " + Mathf.Sqrt(best).ToString("0") + " m away: filled again within a few seconds.");
        }

        private static string Status()
        {
            StringBuilder s = new StringBuilder();
            s.Append("pirates ").Append(SeaSettings.Pirates ? "on" : "off").Append(", cargo test ").Append(SeaHost.PretendCargo ? "ON" : "off").Append("\n");
            // The storm damage percent is written with the invariant culture, so the decimal mark
            // does not change with the system's locale.
            s.Append("islands ").Append(SeaSettings.Islands ? "on" : "off").Append(", loaded ").Append(SeaIsland.All.Count).Append("; storms ").Append(SeaSettings.Storms ? "on" : "off").Append(" (").Append(SeaSettings.StormDamagePercent.ToString(CultureInfo.InvariantCulture)).Append("%/s of the hull)\n");
            // Made over defined corsairs, so a reading of 12/14 means two definitions have no
            // prefab.
            s.Append("pirate ships ").Append(PirateShip.All.Count).Append(", corsairs made ").Append(SeaCorsairs.Prefabs.Count).Append("/").Append(SeaCorsairs.Defs.Count).Append(".");
            return s.ToString();
        }
    }
}
