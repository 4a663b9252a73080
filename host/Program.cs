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

    // Four lines are the host's own, the rest go to the game console: "board [hull] [x z]" puts a ship on the sea
    // (the nearest deep open water unless told, heading out to sea) with the player at its helm, sailing on; "sail
    // stop|slow|half|full" sets the sail of the ship he steers; "wait <seconds>" lets game time pass; "wind [<degrees
    // off her bow> <strength 0-1> | off]" sets the wind by hand (off: the weather's again) and tells it.
    public static void Run(string line)
    {
        string[] w = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (w[0] == "board")
        {
            var at = GameWorld.DeepWater(out Vector3 heading);
            if (w.Length >= 4) at = new Vector3(float.Parse(w[2]), 0f, float.Parse(w[3]));
            System.Console.WriteLine(GameWorld.Board(w.Length > 1 ? w[1] : "Karve", at, heading) != null ? "aboard at " + at : "no such ship");
        }
        else if (w[0] == "wait" && w.Length > 1) EngineLoop.Run((int)(float.Parse(w[1]) * 60f));
        else if (w[0] == "wind")
        {
            Ship ship = Ship.GetLocalShip();
            Vector3 bow = ship != null ? ship.transform.forward : Vector3.forward;
            if (w.Length > 2) GameWorld.Wind = Quaternion.Euler(0f, float.Parse(w[1]), 0f) * bow * float.Parse(w[2]);
            else if (w.Length > 1) GameWorld.Wind = null;
            var env = EnvMan.instance;
            System.Console.WriteLine("wind " + Vector3.SignedAngle(bow, env.GetWindDir(), Vector3.up).ToString("0") + " deg off her bow, strength "
                + env.GetWindIntensity().ToString("0.00") + (ship != null ? ", her sail draws " + ship.GetWindAngleFactor().ToString("0.00") : ""));
        }
        else if (w[0] == "sail" && w.Length > 1 && Ship.GetLocalShip() != null) Ship.GetLocalShip().SetSpeed((Ship.Speed)System.Enum.Parse(typeof(Ship.Speed), w[1], true));
        else global::Console.instance.TryRunCommand(line);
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
