using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Storms;

/// <summary>
/// The client half of the storms. The server sends which storms there are, each with an
/// origin on the sea and whether it discharges.
///
/// On each machine this class:
/// - draws the storms that are near the player;
/// - reports the player's cargo and ship on the player's own ZDO;
/// - wears down owned ships that are inside a storm;
/// - strikes lightning round the player's ship in a storm that discharges.
/// </summary>
public sealed class StormClient : MonoBehaviour
{
    internal static StormClient Instance;
    private readonly Dictionary<int, StormView> views = new Dictionary<int, StormView>();
    /// <summary>
    /// Shared by every instance and kept after one is destroyed; SetStorms replaces the whole set,
    /// so a storm the server leaves out is dropped at the next evaluation.
    /// </summary>
    private static readonly Dictionary<int, StormSite> known = new Dictionary<int, StormSite>();
    /// Test of the storm's cargo stage: the client counts the player as carrying cargo,
    /// so the server sends the events with no real cargo. Off = the real cargo in the inventory.
    internal static bool PretendCargo;

    /// The storm the player is in, or -1.
    private int insideBand = -1;
    /// What this client last wrote to its own player's ZDO, so it writes only when it
    /// changes.
    private int reportedCargo = -1;
    private ZDOID reportedShip = ZDOID.None;
    private float nextEval;
    private float nextStrike;
    private float nextReport;

    /// Owned hulls are struck every two seconds while they are inside a storm.
    private readonly Dictionary<Ship, float> nextHit = new Dictionary<Ship, float>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        ClearAll();
    }

    /// <summary>The number of the storm the player is in, or -1.</summary>
    internal int Inside => insideBand;

    internal static void SetStorms(List<StormSite> storms)
    {
        known.Clear();
        foreach (var site in storms) known[site.Index] = site;
    }

    internal static bool IsDischarge(int index)
    {
        return known.TryGetValue(index, out var s) && s.Discharges;
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        // With no player, scene or water the list the server sent is thrown away too, so nothing
        // is drawn or struck from a stale list until the server sends it again.
        if (player == null || !ZNetScene.instance || !StormWater.Ready) { known.Clear(); ClearAll(); return; }
        // The report runs even when high up; only the drawing below needs the water.
        if (Time.time >= nextReport) { nextReport = Time.time + 1f; try { Report(player); } catch (System.Exception ex) { StormLog.Limited("storm.report", "the report to the server failed: " + ex.Message); } }
        // High in the sky the player is far from the sea storms.
        if (player.transform.position.y > StormWater.Level + 400f) { ClearAll(); return; }
        if (Time.time >= nextEval)
        {
            nextEval = Time.time + 0.5f;
            // The exception is logged whole; evaluation runs twice a second, and the limited log
            // keeps a repeating failure from flooding.
            try { Evaluate(player); } catch (System.Exception ex) { StormLog.Limited("storm.eval", "evaluating the storms failed: " + ex); }
        }
        try
        {
            foreach (var view in views.Values) view.Update(player);
            Strikes(player);
            Hulls();
            StormWeatherExit.Tick();
        }
        catch (System.Exception ex)
        {
            StormLog.Limited("storm.update", "drawing the storms failed: " + ex);
        }
    }

    /// <summary>Writes whether the player carries cargo and which ship the player is on to the
    /// player's own ZDO, only when it changed.</summary>
    private void Report(Player player)
    {
        var view = player.GetComponent<ZNetView>();
        var mine = view != null && view.IsValid() ? view.GetZDO() : null;
        if (mine == null || !mine.IsOwner()) return;
        int cargo = PretendCargo || Carries(player) ? 1 : 0;
        var ship = Ship.GetLocalShip();
        var shipView = ship != null ? ship.GetComponent<ZNetView>() : null;
        var shipId = shipView != null && shipView.IsValid() ? shipView.GetZDO().m_uid : ZDOID.None;
        // The ZDO's own value is checked as well, so a value lost or overwritten on the ZDO is
        // written again even when the cached one matches.
        if (cargo != reportedCargo || mine.GetInt("it_storm_cargo", -1) != cargo)
        {
            mine.Set("it_storm_cargo", cargo);
            reportedCargo = cargo;
        }
        if (!shipId.Equals(reportedShip) || !mine.GetZDOID("it_storm_ship").Equals(shipId))
        {
            mine.Set("it_storm_ship", shipId);
            reportedShip = shipId;
        }
    }

    internal static bool Carries(Player player)
    {
        // Any failure in counting the inventory counts as no cargo, so the report and the status
        // line never throw from here.
        try { return InventoryTreasureService.Count(player) > 0; }
        catch (System.Exception) { return false; }
    }

    private void Evaluate(Player player)
    {
        var p = player.transform.position;
        int inside = -1;
        // Drop what left the server's list, then keep, create or drop the rest.
        foreach (var gone in views.Keys.Where(k => !known.ContainsKey(k)).ToList())
        {
            views[gone].Destroy();
            views.Remove(gone);
        }
        foreach (var site in known.Values)
        {
            int index = site.Index;
            var band = StormBand.Of(site);
            float outside = band.Outside(p);
            // Within 3500 m of the storm's edge it is drawn; else the view goes.
            if (outside <= 3500f)
            {
                if (!views.TryGetValue(index, out var view)) { view = new StormView(index, site); views[index] = view; }
            }
            else if (views.ContainsKey(index)) { views[index].Destroy(); views.Remove(index); }
            // Inside only counts at sea level: 80 m above the water the player is treated as out
            // of the storm, while the hulls below still take wear.
            if (outside <= 0f && p.y < StormWater.Level + 80f) inside = index;
        }
        // Logged only when the storm changes, not on each evaluation.
        if (inside != insideBand) StormLog.Info(inside >= 0 ? $"storm #{inside}: you are in it." : "you are out of the storm.");
        insideBand = inside;
    }

    private void Hulls()
    {
        foreach (var mono in Ship.Instances)
        {
            var ship = mono as Ship;
            // Only the owner applies the wear, so a ship is worn once and not once per machine
            // that sees it.
            if (ship == null || !ship.IsOwner()) continue;
            bool any = false;
            foreach (var site in known.Values)
            {
                if (StormBand.Of(site).Inside(ship.transform.position, 0f)) { any = true; break; }
            }
            if (!any) { nextHit.Remove(ship); continue; }
            // A ship that just entered waits two seconds before its first blow.
            if (!nextHit.TryGetValue(ship, out var at)) { nextHit[ship] = Time.time + 2f; continue; }
            if (Time.time < at) continue;
            nextHit[ship] = Time.time + 2f;
            var wear = ship.GetComponent<WearNTear>();
            if (wear == null) continue;
            // Damage is a share of the current health, so it shrinks as the hull wears. With
            // HullFactor 1 each blow takes 0.4 % of what is left, e.g. 2 of 500 health.
            wear.ApplyDamage(wear.m_health * 0.2f * StormProgress.HullFactor() * 0.01f * 2f, null);
        }
        // Forget ships that no longer exist.
        List<Ship> destroyed = null;
        foreach (var ship in nextHit.Keys)
        {
            // A destroyed Unity object compares equal to null, yet stays a key, so it is removed
            // after the loop.
            if (ship == null) (destroyed ??= new List<Ship>()).Add(ship);
        }
        if (destroyed != null)
        {
            foreach (var ship in destroyed) nextHit.Remove(ship);
        }
    }

    /// For a storm that discharges and the player inside it: a bolt every 2.5 to 5 seconds,
    /// 14 to 40 m round the player's ship (or the player).
    private void Strikes(Player player)
    {
        if (insideBand < 0 || !IsDischarge(insideBand)) return;
        if (Time.time < nextStrike) return;
        // The next time is set before the bolt, so a failure below does not retry at once.
        nextStrike = Time.time + Random.Range(2.5f, 5f);
        var ship = Ship.GetLocalShip();
        var p = ship != null ? ship.transform.position : player.transform.position;
        float ang = Random.Range(0f, Mathf.PI * 2f);
        float r = Random.Range(14f, 40f);
        var at = p + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
        // The bolt lands on the moving water surface, not the flat sea level.
        at.y = StormWater.Surface(at);
        StartCoroutine(Hit(at, Vector3.Distance(player.transform.position, at)));
    }

    internal Vector3? LastDischarge;
    internal static int Bolts;
    internal static int Discharges;
    internal static int BoltsMissing;

    /// One bolt: the game's flash over the spot, and a moment later the storm's own
    /// discharge spot on the water.
    internal System.Collections.IEnumerator Hit(Vector3 at, float distance, bool thunder = false)
    {
        // Kept so the game's own flash patch can move its flash over this spot.
        LastDischarge = at;
        Bolts++;
        if (!StormLightning.Strike(at, distance, thunder))
        {
            // No Thunder object of the game's yet: this discharge has no lightning.
            BoltsMissing++;
            StormLog.Limited("storm.bolt", "the game's thunderstorm has no thunder object yet (the weather is not the thunderstorm): this discharge has no lightning.");
        }
        yield return new WaitForSeconds(0.2f);
        // The discharge spot comes even when the flash was missing.
        ObriNia.Dungeons.StormSpot.Spawn(at, 0.35f, 0.5f);
        Discharges++;
    }

    internal void ClearAll()
    {
        foreach (var view in views.Values) view.Destroy();
        views.Clear();
        // The player is counted as out of every storm once the views are gone.
        insideBand = -1;
    }

    internal string Describe(Vector3 from)
    {
        var line = new System.Text.StringBuilder();
        // The counters are reported even with no storm, since they stay static across storms.
        if (known.Count == 0) return "no storm is told of by the server now (lightning so far: " + Bolts + " bolts, " + Discharges + " discharges, " + BoltsMissing + " bolts without their effect).";
        foreach (var site in known.Values)
        {
            line.Append("storm #").Append(site.Index).Append(": ");
            var band = StormBand.Of(site);
            line.Append(site.Pos.x.ToString("0")).Append(", ").Append(site.Pos.z.ToString("0"));
            line.Append(" (").Append(Mathf.Round(StormWater.Distance2D(new Vector3(from.x, 0, from.z), new Vector3(site.Pos.x, 0, site.Pos.z)))).Append(" m from you, edge ").Append(band.Outside(from).ToString("0")).Append(" m)");
            line.Append(views.ContainsKey(site.Index) ? ", drawn" : "");
            line.Append(site.Discharges ? ", with discharges" : ", normal");
            line.Append(site.Index == insideBand ? ", YOU ARE INSIDE" : "");
            line.Append('\n');
        }
        line.Append("\nlightning so far: ").Append(Bolts).Append(" bolts, ").Append(Discharges).Append(" discharges, ").Append(BoltsMissing).Append(" bolts without their effect.");
        // TrimEnd removes the trailing newline of the last line.
        return line.ToString().TrimEnd();
    }
}
