// The start: plays the host's part for the plug-in and no more. It loads the plug-in as BepInEx does, brings a
// world up as the game does when one is loaded, runs frames, and hands each line typed on standard input to the
// game console; what the console and the log print goes to standard output.
using UnityEngine;

public static class GameHost
{
    public static ImmersiveTrader.Plugin Start()
    {
        Jotunn.Main.Init();
        var plugin = (ImmersiveTrader.Plugin)BepInEx.Bootstrap.Chainloader.Load(typeof(ImmersiveTrader.Plugin));
        EngineLoop.Run(3);
        GameWorld.Start();
        EngineLoop.Run(30);
        return plugin;
    }

    public static void Run(string line)
    {
        global::Console.instance.TryRunCommand(line);
        EngineLoop.Run(5);
    }

    public static void Main()
    {
        Start();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0) Run(line.Trim());
        }
    }
}
