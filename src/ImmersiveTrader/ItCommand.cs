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
            };

        private static readonly List<Func<IEnumerable<string>>> Usage = new List<Func<IEnumerable<string>>>
        {
        };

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

        private static string At(string[] words, int i) => i < words.Length ? words[i] : null;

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
