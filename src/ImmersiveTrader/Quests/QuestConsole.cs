/*
 * Routes "it" console arguments to the quest handlers and returns whether any of them took the
 * command.
 */
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // The quest system's console commands.
    internal static class QuestConsole
    {
        internal const string Help =
            "it quest … (it quest) | it spawn quest [1-10] | it spawn bilewyrm [air] | it spawn seadragon | it spawn stag|greyling [1-10] | it encounter";

        internal static bool Handle(string[] args, Terminal context)
        {
            if (args.Length == 0) return false;
            if (args[0] == "quest")
            {
                // "quest" alone or "quest list" only points to the list command; any other
                // subcommand goes to QuestCommand.Run without the leading word.
                if (args.Length == 1 || args[1] == "list")
                {
                    context.AddString("The list of the quests: it list quest");
                    return true;
                }
                QuestCommand.Run(args.Skip(1).ToArray(), context);
                return true;
            }
            // The handlers are tried in order, and the first one that returns true stops the
            // chain.
            return ImmersiveTrader.Quests.Wyrm.WyrmCreatures.Command(args, context)
                || ImmersiveTrader.Quests.StoneBeasts.StoneCommand.Run(args, context)
                || QuestSpawn.Command(args, context);
        }
    }
}
