using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ImmersiveTrader.Storms;

/// <summary>
/// The storms: StormServer on the server, StormClient on every machine, the floating cargo
/// prefabs and the "it storm" console command.
/// </summary>
internal static class StormModule
{
    internal const string CargoName = "IT_StormCargo";
    internal const string BarrelName = "IT_StormBarrel";
    /// The share of the floating cargo that is a barrel instead of the crate.
    internal const float BarrelShare = 0.4f;

    /// The player's chat help for the storm console, in the game's own line format.
    internal const string Help =
        "it storm                  - the storms of the sea: where they are, which one you are in, what the server is doing\n" +
        "it storm cargo on|off     - a TEST: you count as carrying a trader's cargo (the server then sends the events when your ship is in a storm); off = back to what you really carry\n" +
        "it storm here [1-7] [normal|discharges] [monsters|wrecks] [fader|nofader]  - a storm NOW on the spot where your ship is (no cargo needed); 1-7 = the step of the bosses it uses (1 Eikthyr, 2 Elder, 3 Bonemass, 4 Moder, 5 Yagluth, 6 Queen, 7 Fader; none = the bosses really beaten); normal = only the game's own flashes, discharges = ours with the storm's lightning; monsters = monsters in waves + 3 wrecks + 1 cargo, wrecks = about 10 wrecks + 3 cargo (what you leave out is drawn one in two); Fader hangs under the water with his wings spread (fader = yes, nofader = no, none = one in two); the drowned, the Fuling Berserker and the Troll are always there";

    internal static void Start(GameObject host)
    {
        host.AddComponent<StormClient>();
        host.AddComponent<StormServer>();
    }

    internal static void RegisterCargo()
    {
        // The cargo: a clone of the game's CargoCrate, named "Lost Cargo".
        var pm = PrefabManager.Instance;
        var crate = pm.CreateClonedPrefab(CargoName, "CargoCrate");
        // The barrel is cloned from this crate, so without it no cargo prefab can be made.
        if (crate == null) throw new System.InvalidOperationException("the game has no CargoCrate");
        var crateContainer = crate.GetComponent<Container>() ?? crate.GetComponentInChildren<Container>(true);
        if (crateContainer != null) crateContainer.m_name = Tr.T("Lost Cargo");
        pm.AddPrefab(new CustomPrefab(crate, false));
        // The barrel: a clone of the crate with the game's barrel mesh and materials. Without
        // the barrel all the floating cargo are crates.
        var barrelPrefab = pm.GetPrefab("barrell");
        var barrelMesh = barrelPrefab != null ? barrelPrefab.GetComponentInChildren<MeshFilter>(true) : null;
        var barrelRenderer = barrelMesh != null ? barrelMesh.GetComponent<MeshRenderer>() : null;
        if (barrelMesh == null || barrelMesh.sharedMesh == null || barrelRenderer == null)
        {
            StormLog.Warn("the game has no barrel to copy: all the floating cargo are crates.");
            // The crate is already registered, so the crates still float; only the barrel is left
            // out.
            return;
        }
        var barrel = pm.CreateClonedPrefab(BarrelName, crate);
        foreach (var filter in barrel.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            if (renderer == null) continue;
            filter.sharedMesh = barrelMesh.sharedMesh;
            renderer.sharedMaterials = barrelRenderer.sharedMaterials;
            filter.transform.localScale = barrelMesh.transform.localScale;
            // The crate's box collider fitted to the barrel's shape.
            var box = filter.GetComponent<BoxCollider>();
            if (box != null)
            {
                // The bounds are the mesh's own, before the scale set on the transform above.
                box.center = barrelMesh.sharedMesh.bounds.center;
                box.size = barrelMesh.sharedMesh.bounds.size;
            }
        }
        pm.AddPrefab(new CustomPrefab(barrel, false));
    }

    private static bool Eq(string a, string b)
    {
        return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>the command: "it storm" (what the mod knows about the storms), "it storm cargo on|off"
    /// (the cargo test), and "it storm here [1-7] [normal|discharges] [monsters|wrecks]
    /// [fader|nofader]" (asks the server for a storm here; what is left out is by chance).</summary>
    internal static void Command(string[] args, Terminal context)
    {
        if (args.Length >= 2 && Eq(args[1], "here"))
        {
            int step = -1;
            // 2 means not given, left to chance on the server; the same holds for kind and fader.
            // A step of -1 means the bosses really beaten.
            int lightning = 2;
            int kind = 2;
            int fader = 2;
            for (int i = 2; i < args.Length; i++)
            {
                // A number outside 1-7 falls to the word checks and so ends in the usage line.
                if (int.TryParse(args[i], out int n) && n >= 1 && n <= 7) step = n - 1;
                else if (Eq(args[i], "normal")) lightning = 0;
                else if (Eq(args[i], "discharges")) lightning = 1;
                else if (Eq(args[i], "wrecks")) kind = 0;
                else if (Eq(args[i], "monsters")) kind = 1;
                else if (Eq(args[i], "fader")) fader = 1;
                else if (Eq(args[i], "nofader")) fader = 0;
                else { context.AddString("Usage: it storm here [1-7] [normal|discharges] [monsters|wrecks] [fader|nofader]"); return; }
            }
            bool sent = MultiplayerNetwork.RequestStormHere(step, lightning, kind, fader);
            context.AddString(sent
                ? "storm: asked for a storm here (bosses: " + (step < 0 ? "the real ones" : (step + 1).ToString()) + ", lightning: " + (lightning == 1 ? "discharges" : lightning == 0 ? "normal" : "by chance") + ", it holds: " + (kind == 1 ? "monsters" : kind == 0 ? "many wrecks" : "by chance") + ")."
                : "storm: the server could not be reached.");
            return;
        }
        // With "cargo" and no third word this falls through to the status report.
        if (args.Length >= 3 && Eq(args[1], "cargo"))
        {
            if (Eq(args[2], "on")) StormClient.PretendCargo = true;
            else if (Eq(args[2], "off")) StormClient.PretendCargo = false;
            else { context.AddString("Usage: it storm cargo on|off"); return; }
            context.AddString("storm: " + (StormClient.PretendCargo ? "you now count as carrying cargo (the test); sail into a storm on a ship." : "back to what you really carry."));
            return;
        }
        var line = new System.Text.StringBuilder();
        var player = Player.m_localPlayer;
        int stage = StormProgress.Stage();
        // Stage is zero-based, so the beaten count shown is one more.
        line.Append("storm: the events ").Append(StormProgress.Open ? "are open (Eikthyr is beaten), the bosses beaten: " + (stage + 1) : "are shut (Eikthyr is not beaten)").Append("; cargo: ").Append(StormClient.PretendCargo ? "TEST ON" : player != null && StormClient.Carries(player) ? "you carry some" : "you carry none").Append('\n');
        if (player != null && StormClient.Instance != null)
        {
            line.Append(StormClient.Instance.Describe(player.transform.position));
        }
        if (ZNet.instance != null && ZNet.instance.IsServer() && StormServer.Instance != null)
        {
            // server facts last
            line.Append('\n').Append(StormServer.Instance.Describe());
        }
        context.AddString(line.ToString());
    }
}
