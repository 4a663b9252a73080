/*
 * Draws this peer's view of the server's sea events and keeps the local player's state on the
 * player's ZDO. Told replaces the static event list, which the static queries and the monster and
 * shoal code read. Each frame Update reports once a second, re-evaluates storm views, fogs and
 * shoals every half second by distance, fades them by event strength, eases the storm weather
 * share, and rolls lightning strikes and hull damage. Losing the player, scene or water clears the
 * list and every object; flying 400 m above the sea clears only the objects.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea;

public sealed class SeaEventClient : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component, so a
    /// newer client's registration survives an older one being destroyed.
    /// </summary>
    internal static SeaEventClient Instance;

    /// <summary>
    /// Events keyed by their Index. The dictionary is static so static queries work without an
    /// instance; Told replaces it wholesale.
    /// </summary>
    private static readonly Dictionary<int, SeaEvent> known = new();
    /// <summary>
    /// False until a list arrives after a reset, so Over reports no event as over before the first
    /// list.
    /// </summary>
    private static bool told;

    private readonly Dictionary<int, SeaStormView> views = new();
    private readonly Dictionary<int, SeaFog> fogs = new();
    private readonly Dictionary<int, SeaShoal> shoals = new();
    /// <summary>
    /// Time of each ship's next storm damage roll; a ship has an entry only while a storm holds it.
    /// </summary>
    private readonly Dictionary<Ship, float> nextHit = new();

    private float nextEval;
    private float nextStrike;
    private float nextReport;
    /// <summary>
    /// -1 means the player is inside no storm.
    /// </summary>
    private int insideStorm = -1;
    /// <summary>
    /// Storm weather share from 0 to 1, eased toward its target in Weigh.
    /// </summary>
    private float weather;
    internal Vector3? LastDischarge;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        ClearAll();
    }

    internal int Inside => insideStorm;
    internal static float Weather => Instance != null ? Instance.weather : 0f;

    internal static SeaEvent Get(int index) => known.TryGetValue(index, out SeaEvent e) ? e : null;
    internal static bool Told_ => told;
    internal static bool Over(int index)
    {
        // Once a list has arrived, an index missing from it counts as over, as does an ended
        // event.
        if (!told) return false;
        SeaEvent e = Get(index);
        return e == null || e.Ended;
    }

    internal static void Told(ZPackage p)
    {
        // The whole list is read before the old one is cleared, so a read that throws leaves the
        // previous list in place; a repeated index keeps its last entry.
        int count = p.ReadInt();
        var fresh = new List<SeaEvent>();
        for (int i = 0; i < count; i++) fresh.Add(SeaEvent.Read(p));
        known.Clear();
        foreach (SeaEvent e in fresh) known[e.Index] = e;
        told = true;
    }

    internal static void HadToday(int day)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // The key carries the world id, so a day recorded in one world does not count in another;
        // Report sends it on its next pass.
        player.m_customData[DayName()] = day.ToString();
        SeaLog.Info("events: you have had your event of day " + day + ".");
    }

    private static string DayName()
    {
        // Without a network instance the id is 0.
        long id = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
        return SeaKeys.Day + "_" + id;
    }

    internal static bool ShoalRuns
    {
        get
        {
            foreach (SeaEvent e in known.Values)
                if (e.Kind == SeaKind.Shoal && !e.Ended) return true;
            return false;
        }
    }

    internal static bool InShoal(Vector3 at, float reach)
    {
        foreach (SeaEvent e in known.Values)
            if (e.Kind == SeaKind.Shoal && !e.Ended && Flat(at, e.Pos) <= reach)
                return true;
        return false;
    }

    internal static bool IsDischarge(int index)
    {
        SeaEvent e = Get(index);
        return e != null && e.Storm && e.Discharges && e.Strength > 0.5f;
    }

    private void Update()
    {
        SeaEventNet.Ensure();

        Player player = Player.m_localPlayer;
        // Without a player, scene or water everything is dropped, including the list, so events
        // are only shown after a fresh Told.
        if (player == null || ZNetScene.instance == null || !SeaWater.Ready)
        {
            known.Clear();
            told = false;
            ClearAll();
            return;
        }

        if (Time.time >= nextReport)
        {
            nextReport = Time.time + 1f;
            try { Report(player); }
            catch (System.Exception e) { SeaLog.Limited("sea.events.report", "events: the report to the server failed: " + e.Message); }
        }

        // High above the sea only the drawn objects are cleared; the list is kept for reporting
        // and queries.
        if (player.transform.position.y > SeaWater.Level + 400f)
        {
            ClearAll();
            return;
        }

        try
        {
            if (Time.time >= nextEval)
            {
                nextEval = Time.time + 0.5f;
                Evaluate(player);
            }
            // Weigh runs every frame because it eases the weather by the frame's deltaTime.
            Weigh(player);

            var keys = Keys(views);
            foreach (int key in keys)
            {
                SeaEvent e = Get(key);
                if (e != null)
                {
                    // A view whose event has vanished is skipped here and removed at the next
                    // Evaluate.
                    views[key].Fade(e.Strength);
                    views[key].Update(player);
                }
            }

            foreach (int key in Keys(fogs))
            {
                SeaEvent e = Get(key);
                // Fog of a vanished event fades to nothing.
                fogs[key].Fade(e != null ? e.Strength : 0f);
            }

            foreach (int key in Keys(shoals))
                shoals[key].Tick(player, Get(key));
            ShoalSplash.Tick();

            Strikes(player);
            Hulls();
        }
        catch (System.Exception e)
        {
            SeaLog.Limited("sea.events.client", "events: drawing failed: " + e);
        }
    }

    private static void Report(Player player)
    {
        ZNetView view = player.GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        // Only the owner of the player's ZDO writes, and each key is set only when its value
        // changed.
        if (zdo == null || !zdo.IsOwner()) return;

        int cargo = Carries(player) ? 1 : 0;
        Ship ship = Ship.GetLocalShip();
        ZNetView shipView = ship != null ? ship.GetComponent<ZNetView>() : null;
        // A pirate ship is reported as no ship.
        ZDOID ship_id = shipView != null && shipView.IsValid() && !PirateShip.Is(ship) ? shipView.GetZDO().m_uid : ZDOID.None;
        // -1 when no day was recorded or the stored text is not a number.
        int day = player.m_customData.TryGetValue(DayName(), out string word) && int.TryParse(word, out int done) ? done : -1;

        if (zdo.GetInt(SeaKeys.Cargo, -1) != cargo) zdo.Set(SeaKeys.Cargo, cargo);
        if (!zdo.GetZDOID(SeaKeys.Ship).Equals(ship_id)) zdo.Set(SeaKeys.Ship, ship_id);
        if (zdo.GetInt(SeaKeys.Day, -1) != day) zdo.Set(SeaKeys.Day, day);
    }

    internal static bool Carries(Player player)
    {
        if (SeaHost.PretendCargo) return true;
        System.Func<ItemDrop.ItemData, bool> check = SeaHost.IsCargo;
        if (check == null) return false;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (check(item)) return true;
        return false;
    }

    private void Evaluate(Player player)
    {
        Vector3 at = player.transform.position;

        foreach (SeaEvent e in known.Values)
        {
            // far is the distance outside the event's band; Weigh treats 0 or less as inside.
            SeaBand band = SeaBand.Of(e);
            float far = band.Outside(at);
            float flat = Flat(at, e.Pos);

            // Storm weather is kept for 20 s after the event ends so its view can fade.
            bool weather = e.Storm && (!e.Ended || Time.time - e.Over < 20f);
            bool needed = (weather && far <= 3500f)
                || (e.Drowned && far <= 230f);
            bool have = views.TryGetValue(e.Index, out SeaStormView view);

            // A cloudy view is rebuilt once the weather is gone. Example: a drowned storm that
            // ended 25 s ago within 230 m is still needed, so its cloudy view is replaced by one
            // built from the calmed copy.
            if (have && (!needed || (view.Cloudy && !weather)))
            {
                view.Destroy();
                views.Remove(e.Index);
            }
            if (needed && !views.ContainsKey(e.Index))
                views[e.Index] = new SeaStormView(e.Index, e.Storm && !weather ? Calmed(e) : e);
            // Views of events that are not drowned drop their drowned part.
            if (views.TryGetValue(e.Index, out view) && !e.Drowned)
                view.DropDrowned();

            // Fog shows within 600 m of the event and for up to 20 s after it ends.
            bool wantFog = e.Fog && (!e.Ended || Time.time - e.Over < 20f) && flat < 600f;
            if (wantFog && !fogs.ContainsKey(e.Index))
                fogs[e.Index] = SeaFog.Create(e.Pos);
            else if (!wantFog && fogs.TryGetValue(e.Index, out SeaFog haze))
            {
                haze.Destroy();
                fogs.Remove(e.Index);
            }

            bool done = e.Ended && Time.time - e.Over > 20f;
            // Shoals appear within 320 m but go only beyond 400 m, so a player at the edge does
            // not make them flicker.
            if (e.Kind == SeaKind.Shoal && !shoals.ContainsKey(e.Index) && flat < 320f && !done)
                shoals[e.Index] = new SeaShoal(e);
        }

        // Views and fogs of events no longer in the list are destroyed.
        foreach (int index in Keys(views))
            if (!known.ContainsKey(index)) { views[index].Destroy(); views.Remove(index); }
        foreach (int index in Keys(fogs))
            if (!known.ContainsKey(index)) { fogs[index].Destroy(); fogs.Remove(index); }
        foreach (int index in Keys(shoals))
        {
            SeaEvent e = Get(index);
            // A shoal whose event vanished stays until it reports itself done.
            if (shoals[index].Done || (e != null && Flat(at, e.Pos) >= 400f))
            {
                shoals[index].Destroy();
                shoals.Remove(index);
            }
        }
    }

    /// <summary>
    /// A copy that is no storm, drowned and ended; Strength is not copied.
    /// </summary>
    private static SeaEvent Calmed(SeaEvent e)
    {
        return new SeaEvent
        {
            Index = e.Index, Storm = false, Kind = e.Kind, Pos = e.Pos, Yaw = e.Yaw,
            Drowned = true, Fader = e.Fader, Born = e.Born, Ended = true, Over = e.Over
        };
    }

    /// <summary>
    /// A copy of the keys, so loops over it may remove entries from the map.
    /// </summary>
    private static List<int> Keys<T>(Dictionary<int, T> map) => new(map.Keys);

    /// <summary>
    /// Horizontal distance; height is ignored.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private void Weigh(Player player)
    {
        Vector3 at = player.transform.position;
        float target = 0f;
        int drawing = -1;
        foreach (SeaEvent e in known.Values)
        {
            if (!e.Storm) continue;
            float far = SeaBand.Of(e).Outside(at);
            float strength = e.Strength;
            // Drawing needs the player inside the band, strength above half and less than 80 m
            // above the water; when several storms qualify, the last one enumerated wins.
            if (far <= 0f && strength > 0.5f && at.y < SeaWater.Level + 80f) drawing = e.Index;
            // Example: 50 m outside a storm of strength 0.8 gives (1 - 0.5) * 0.8 = 0.4; at 0.5
            // per second the share climbs from 0 to 0.4 in 0.8 s.
            target = Mathf.Max(target, Mathf.Clamp01(1f - far / 100f) * strength);
        }
        weather = Mathf.MoveTowards(weather, target, Time.deltaTime * 0.5f);
        if (drawing != insideStorm)
            SeaLog.Info(drawing >= 0
                ? "events: you are in the storm of event #" + drawing + "."
                : "events: you are out of the storm.");
        insideStorm = drawing;
    }

    private void Hulls()
    {
        if (SeaSettings.StormDamagePercent <= 0f) return;
        foreach (IMonoUpdater updater in Ship.Instances)
        {
            // Only ships this peer owns are damaged, so a ship takes each roll on one peer.
            if (updater is not Ship ship || ship == null || !ship.IsOwner()) continue;

            bool caught = false;
            foreach (SeaEvent e in known.Values)
                if (e.Storm && !e.Ended && e.Strength > 0.5f
                    && SeaBand.Of(e).Inside(ship.transform.position)) { caught = true; break; }
            if (!caught) { nextHit.Remove(ship); continue; }

            if (!nextHit.TryGetValue(ship, out float due))
            {
                // The first mark is a full interval away: a ship that drifts
                // into a running storm is not rolled as it crosses the rim.
                nextHit[ship] = Time.time + SeaSettings.StormHitSeconds;
                continue;
            }
            if (Time.time < due) continue;
            nextHit[ship] = Time.time + SeaSettings.StormHitSeconds;

            WearNTear wear = ship.GetComponent<WearNTear>();
            if (wear == null) continue;
            // Each roll takes percent * tier factor / 100 of wear.m_health per second of the
            // interval. Example: 1000 health, 2 percent, factor 1, 5 s gives 100 damage.
            wear.ApplyDamage(wear.m_health * SeaSettings.StormDamagePercent
                * SeaTiers.Of(SeaProgress.Tier()).Storm * 0.01f * SeaSettings.StormHitSeconds, null);
        }
        List<Ship> gone = null;
        // Destroyed ships are collected first, since the dictionary cannot change while it is
        // enumerated.
        foreach (Ship ship in nextHit.Keys)
            if (ship == null) { (gone ??= new List<Ship>()).Add(ship); }
        if (gone != null) foreach (Ship ship in gone) nextHit.Remove(ship);
    }

    private void Strikes(Player player)
    {
        // Strikes fall every 2.5 to 5 s, only while the player is inside a discharging storm.
        if (insideStorm < 0 || !IsDischarge(insideStorm) || Time.time < nextStrike) return;
        nextStrike = Time.time + Random.Range(2.5f, 5f);

        // The bolt lands on the water around the local ship, or around the
        // player when there is none.
        Ship ship = Ship.GetLocalShip();
        Vector3 around = ship != null ? ship.transform.position : player.transform.position;
        // A random angle over a full turn in radians and a radius of 14 to 40 m.
        float turn = Random.Range(0f, 6.2831855f);
        float reach = Random.Range(14f, 40f);
        Vector3 at = around + new Vector3(Mathf.Cos(turn) * reach, 0f, Mathf.Sin(turn) * reach);
        // The point is lifted onto the water surface.
        at.y = SeaWater.Surface(at);
        StartCoroutine(Hit(at, Vector3.Distance(player.transform.position, at)));
    }

    internal IEnumerator Hit(Vector3 at, float distance, bool thunder = false)
    {
        // Recorded before the flash, so it is set even when no lightning can be drawn.
        LastDischarge = at;
        // Without the game's thunder object there is no lightning to draw;
        // the discharge still lands.
        if (!SeaStormLightning.Strike(at, distance, thunder))
            SeaLog.Limited("sea.events.bolt", "events: the game's thunderstorm has no thunder object yet: this discharge has no lightning.");
        // The strike spot follows the flash.
        yield return new WaitForSeconds(0.2f);
        StormSpot.Spawn(at, 0.35f, 0.5f);
    }

    /// <summary>
    /// Leaves the event list alone; only drawn objects, the inside index and the weather share are
    /// reset.
    /// </summary>
    internal void ClearAll()
    {
        foreach (SeaStormView view in views.Values) view.Destroy();
        views.Clear();
        foreach (SeaFog fog in fogs.Values) fog.Destroy();
        fogs.Clear();
        foreach (SeaShoal shoal in shoals.Values) shoal.Destroy();
        shoals.Clear();
        ShoalSplash.Clear();
        insideStorm = -1;
        weather = 0f;
    }

    /// <summary>
    /// Builds a readable status: whether events are open, the cargo state, and each event's
    /// distance from the given point and the seconds since it began or ended.
    /// </summary>
    internal string Report_(Vector3 from)
    {
        Player player = Player.m_localPlayer;
        var text = new StringBuilder();
        text.Append("events: ").Append(SeaProgress.Open ? "open" : "only shoals (Eikthyr is not beaten)")
            .Append("; cargo: ").Append(player != null && Carries(player) ? (SeaHost.PretendCargo ? "TEST ON" : "you carry some") : "you carry none");
        if (known.Count == 0) text.Append("\nno event runs.");
        foreach (SeaEvent e in known.Values)
        {
            text.Append('\n').Append(e).Append(", ")
                .Append(Flat(from, e.Pos).ToString("0")).Append(" m from you, ")
                .Append(e.Ended ? "over for " : "since ").Append((Time.time - (e.Ended ? e.Over : e.Born)).ToString("0")).Append(" s");
        }
        return text.ToString();
    }
}
