using System;
using System.Collections.Generic;
using System.Linq;

namespace ImmersiveTrader
{
    /// <summary>
    /// The <c>it</c> console command: hands each sub-command to the part that handles it, in the argument form that
    /// handler expects. <c>it</c> alone or <c>it help</c> prints the usage lines the handlers hold.
    /// </summary>
    internal static class ItCommand
    {
        // args as the console gives them: args[0] is "it", args[1] the verb.
        private static readonly Dictionary<string, Action<string[], Terminal>> Routes =
            new Dictionary<string, Action<string[], Terminal>>(StringComparer.OrdinalIgnoreCase)
            {
                ["backup"] = (a, c) => Say(c, StateBackup.Handle(At(a, 2) == "list" ? "list" : "backup", null, false)),
                ["restore"] = (a, c) => Say(c, StateBackup.Handle("restore", At(a, 2), At(a, 3) == "confirm")),
                ["check"] = (a, c) => Say(c, StateBackup.Handle(At(a, 2) ?? "", At(a, 3), false)),
                // traders: it checkplayer|reset|clear|rep|stock
                ["checkplayer"] = (a, c) => Say(c, PlayerCheck.Build(Rest(a, 2))),
                ["reset"] = (a, c) => Say(c, PlayerCheck.Reset(At(a, 2) ?? "", Rest(a, 3))),
                ["clear"] = (a, c) => Say(c, PlayerCheck.Clear(At(a, 2) ?? "", At(a, 3), At(a, 4) ?? "")),
                ["rep"] = (a, c) =>
                {
                    string verb = At(a, 3), action = a.Length < 3 ? "" : verb == "add" || verb == "reset" ? verb : "show";
                    int.TryParse(verb == "add" ? At(a, 4) : null, out int points);
                    long self = Player.m_localPlayer != null && !MultiplayerNetwork.IsDedicatedServer ? Player.m_localPlayer.GetPlayerID() : 0L;
                    Say(c, PlayerCheck.Rep(action, At(a, 2), points, Rest(a, action == "add" ? 5 : action == "reset" ? 4 : 3), self));
                },
                ["stock"] = (a, c) => Say(c, CustomStock.Report().Concat(CustomPrices.Report())),
                // dungeons: Module.Command reads its own args from "dung" on (unknown sub-commands print its help)
                ["dung"] = (a, c) => Dungeons.Module.Command(a.Skip(1).ToArray(), c),
                // quests: QuestConsole, the scenery, camp-ground and goto handlers and the content check, each with the words it reads
                ["quest"] = (a, c) => Quests.QuestConsole.Handle(a.Skip(1).ToArray(), c),
                ["encounter"] = (a, c) => Quests.QuestConsole.Handle(a.Skip(1).ToArray(), c),
                // bench: it spawn relic ... (RelicCommands reads its args from "relic" on); quests: the other spawns
                // roots: the foods, plants and garden spawns and lists
                ["spawn"] = (a, c) => { if (At(a, 2) == "relic") Commands.RelicCommands.Run(a.Skip(2).ToArray(), c); else if (!Quests.QuestConsole.Handle(a.Skip(1).ToArray(), c)) RootsVerb(a, c); },
                ["list"] = (a, c) =>
                {
                    if (At(a, 2) == "quest") Quests.QuestCommand.Run(new[] { "list" }, c);
                    else if (Array.IndexOf(new[] { "food", "plants", "garden" }, At(a, 2)) < 0) Say(c, new[] { "it list quest", "it list food|plants|garden" });
                    else if (Roots.AdminGate.Allowed(c)) Roots.FoodsCommand.ListKind(a[2], c);
                },
                ["goto"] = (a, c) => { if (At(a, 2) == "quest") Quests.QuestCommand.Goto(Rest(a, 3), c); else Say(c, new[] { "Usage: it goto quest <quest>" }); },
                ["scenery"] = (a, c) => Quests.QuestMarkers.Command(a.Skip(1).ToArray(), c),
                ["content"] = (a, c) => ContentCheck.Command(a.Skip(2).ToArray(), c),
                // sea: SeaPart.Command reads args[1]; `it event x` and `it sea x` are handed on as `it x`
                ["event"] = (a, c) => SeaPart.Command(a.Skip(1).ToArray(), c),
                ["den"] = (a, c) => SeaPart.Command(a, c),
                ["ship"] = (a, c) => SeaPart.Command(a, c),
                ["sea"] = (a, c) => SeaPart.Command(a.Skip(1).ToArray(), c),
                // camps: it camp edit|save|cancel|remove|add [prefab]|undo, it blueprint build <name>, it camps force|status|build
                // pack: it camp dummy [reset] goes to DummyCommands.Save (args from "camp" on), it dummy help|place|remove|list to Handle (args from "dummy" on)
                ["camp"] = (a, c) => { if (string.Equals(At(a, 2), "dummy", StringComparison.OrdinalIgnoreCase)) AfkTraining.DummyCommands.Save(a.Skip(1).ToArray(), c); else if (!CampEditor.Command(a.Skip(1).ToArray(), c)) Say(c, CampUsage); },
                ["dummy"] = (a, c) => AfkTraining.DummyCommands.Handle(a.Skip(1).ToArray(), c),
                ["blueprint"] = (a, c) => Say(c, new[] { At(a, 2) == "build" && At(a, 3) != null && Player.m_localPlayer != null
                    ? BlueprintLibrary.Preview(Rest(a, 3), Player.m_localPlayer, 5f) : "it blueprint build <name> - preview a blueprint in front of you" }),
                // quests: "it camps ground ..." goes to GroundTools first
                ["camps"] = (a, c) => { if (!Quests.GroundTools.Command(a.Skip(2).ToArray(), c)) Say(c, (At(a, 2) ?? "").ToLowerInvariant() switch
                {
                    "force" => new[] { ExistingWorldCampGeneration.Start(m => Say(c, new[] { m })) },
                    "status" => ExistingWorldCampGeneration.Status().Split('\n'),
                    "build" => new[] { Patches.CampBuilding.Set(At(a, 3) ?? "") },
                    "refresh" => new[] { Components.TraderCampBlueprint.RebuildAll() + " loaded camps rebuilt from ImmersiveTrader-camps.cfg." },
                    _ => new[] { "it camps force|status|refresh|build [on|off]" },
                }); },
                // roots: foods, plants, garden, world refresh and the dumps, admin-only (Roots.AdminGate); handlers read args from the verb on
                ["garden"] = RootsVerb, ["status"] = RootsVerb, ["paste"] = RootsVerb, ["copyarea"] = RootsVerb,
                ["dumpnear"] = RootsVerb, ["dumploc"] = RootsVerb, ["dumpsprites"] = RootsVerb,
                ["world"] = (a, c) => { if (Roots.AdminGate.Allowed(c)) Roots.WorldRefresh.Command(a.Skip(1).ToArray(), c); },
            };

        private static readonly List<Func<IEnumerable<string>>> Usage = new List<Func<IEnumerable<string>>>
        {
            () => StateBackup.Handle("", null, false),
            () => PlayerCheck.Build("").Concat(PlayerCheck.Reset("", "")).Concat(PlayerCheck.Clear("cooldown", "", ""))
                .Concat(PlayerCheck.Clear("", "", "")).Concat(PlayerCheck.Rep("", "", 0, "", 0L)),
            () => new[] { "it spawn relic [list] | it spawn relic all | it spawn relic <id or prefab> [count up to the item's stack limit]" },
            () => new[] { "it event help - the sea's commands (events, pirate ships, corsairs, Rowan, dens)" },
            () => Roots.FoodsCommand.Help.Split(new[] { " | " }, StringSplitOptions.None).Append("it world refresh"),
            () => new[] { "it dummy help|place|remove|list - training dummies ('it dummy help' for more)", "it camp dummy [reset] - save the dummy next to you as the nearest camp's dummy place" },
            () => new[] { "it dung help - the dungeon runs' commands (start, back, cooldown, reset, warrior, test_brothers, test_wraith, env)" },
            () => new[] { Quests.QuestCommand.Help, Quests.QuestConsole.Help, Quests.QuestSpawn.Help, "it list quest | it goto quest <quest> | it scenery list|clear|<name>",
                Quests.GroundTools.Help, "it content [dump]   (checks the mod's items, quests and dungeon templates; dump writes BepInEx/IT-content-dump.txt)" },
            () => CampUsage.Concat(new[] { "it blueprint build <name>", "it camps force|status|refresh|build [on|off]" }),
            () => new[] { "it dung help - the dungeon runs' commands (start, back, cooldown, reset, warrior, test_brothers, test_wraith, env)" },
        };

        private static readonly string[] CampUsage = { "it camp edit|save|cancel|remove|add [prefab]|undo - edit the nearest trader camp" };

        internal static void Register()
        {
            new Terminal.ConsoleCommand("it", "it <command> - Immersive Trader's commands ('it help' lists them)", args =>
            {
                string[] words = args.Args;
                if (words.Length < 2 || At(words, 1) == "help" || !Routes.TryGetValue(words[1], out var route))
                {
                    Say(args.Context, Usage.SelectMany(u => u()));
                    return;
                }
                route(words, args.Context);
            });
        }

        private static void RootsVerb(string[] a, Terminal c)
        {
            if (!Roots.AdminGate.Allowed(c)) return;
            if (!Roots.FoodsCommand.Handle(a.Skip(1).ToArray(), c)) c.AddString(Roots.FoodsCommand.Help);
        }

        private static string At(string[] words, int i) => i < words.Length ? words[i] : null;

        // The words from i on, as one (a player's name may hold spaces).
        private static string Rest(string[] words, int i) => i < words.Length ? string.Join(" ", words.Skip(i)) : "";

        private static void Say(Terminal context, IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                if (context != null) context.AddString(line);
                else Plugin.Log.LogInfo(line);
            }
        }
    }
}
