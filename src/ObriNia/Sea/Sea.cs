/*
 * Spawns pirate ships near a target ship, crews them with corsairs and stocks their loot, and
 * shows a debug overlay of the sea's state. Spawn chooses a hull profile from a forced name or
 * from the tier and prey, and searches bearings along the prey's course for open water. It then
 * instantiates the hull facing the prey, marks its ZDO, seats a crew through SpawnCrew and fills
 * its storage through Stock. SpawnCrew gets positions in the hull's own frame from Seats and
 * Gunwale.Slot, saves them on each corsair's ZDO together with the hull id, and saves the crew ids
 * on the hull's ZDO. Board runs the same crew and loot steps on a hull that already exists. LabHud
 * is switched on and off with Toggle and rebuilds its text twice a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia.Sea;

internal sealed class LabRunner : MonoBehaviour
{
}

// Trying out, and seeing what the sea is doing.
internal sealed class LabHud : MonoBehaviour
{
    /// <summary>
    /// The single live overlay, or null; On reports whether it exists.
    /// </summary>
    private static LabHud instance;
    internal static bool On { get { return instance != null; } }
    /// <summary>
    /// Returns the new state: it destroys an existing overlay and returns false, otherwise it
    /// creates one and returns true.
    /// </summary>
    internal static bool Toggle()
    {
        if (instance != null) { Destroy(instance.gameObject); instance = null; return false; }
        GameObject g = new GameObject("TD_SeaLabHud");
        // Keeps the overlay through scene loads, so only Toggle removes it.
        DontDestroyOnLoad(g);
        instance = g.AddComponent<LabHud>();
        return true;
    }

    private string text = "";
    /// <summary>
    /// Time.time at which the text is next rebuilt.
    /// </summary>
    private float next;

    private void Update()
    {
        // The text is rebuilt at most every half second, while OnGUI redraws the cached string
        // every frame, so the scan of corsairs and ships does not run per frame.
        if (Time.time < next) return;
        next = Time.time + 0.5f;
        Player me = Player.m_localPlayer;
        if (me == null) { text = "no player"; return; }
        StringBuilder sb = new StringBuilder();
        sb.Append("SEA LAB  ").Append(SeaProgress.Describe()).Append("\n");
        // n counts live corsairs, and bd and bn hold the nearest distance and its prefab name; bd
        // starts at MaxValue so the first corsair always replaces it, and corsairs at 120 m and 80
        // m leave bd at 80.
        int n = 0; float bd = float.MaxValue; string bn = "-";
        foreach (SeaCorsair c in SeaCorsair.All)
        {
            if (c == null) continue;
            n++;
            float d = Vector3.Distance(c.transform.position, me.transform.position);
            if (d < bd) { bd = d; bn = Utils.GetPrefabName(c.gameObject); }
        }
        sb.Append("corsairs ").Append(n);
        // Printed only when a corsair was seen, since bd is otherwise still MaxValue; the distance
        // is rounded to whole metres.
        if (n > 0) sb.Append("  nearest ").Append(bn).Append(" ").Append(bd.ToString("0")).Append(" m");
        sb.Append("\n");
        foreach (PirateShip p in PirateShip.All)
            if (p != null) sb.Append(p.Status()).Append("\n");
        SeaEventClient ev = SeaEventClient.Instance;
        // A negative Inside is treated as being in no event storm.
        if (ev != null && ev.Inside >= 0)
            sb.Append("in the storm of event #").Append(ev.Inside).Append("\n");
        // TrimEnd drops the last newline so the box has no blank bottom row.
        text = sb.ToString().TrimEnd();
    }

    private void OnGUI()
    {
        // The style is rebuilt from the box skin on every call, with no wrapping so CalcSize
        // measures the widest line.
        GUIStyle st = new GUIStyle(GUI.skin.box);
        st.alignment = TextAnchor.UpperLeft;
        st.fontSize = 13;
        st.wordWrap = false;
        GUIContent content = new GUIContent(text);
        Vector2 size = st.CalcSize(content);
        // The box sits at 10,10 and is padded by 12 px in width and 8 px in height around the
        // measured text.
        GUI.Box(new Rect(10, 10, size.x + 12, size.y + 8), content, st);
    }
}

/// <summary>
/// A hull's prefab name plus its Cruise, Turn, Ring and OrbitHelm numbers; the three static
/// profiles are shared instances, so changing a field on one changes it for every ship that uses
/// it.
/// </summary>
internal sealed class HullProfile
{
    internal string Prefab;
    internal float Cruise, Turn, Ring, OrbitHelm;

    internal static readonly HullProfile Karve = new HullProfile
    {
        Prefab = "Karve", Cruise = 6.3f, Turn = 24f, Ring = 22f, OrbitHelm = 1f
    };
    internal static readonly HullProfile Longship = new HullProfile
    {
        Prefab = "VikingShip", Cruise = 7.8f, Turn = 18f, Ring = 22f, OrbitHelm = 1.15f
    };
    internal static readonly HullProfile Drakkar = new HullProfile
    {
        Prefab = "VikingShip_Ashlands", Cruise = 7.1f, Turn = 14f, Ring = 22f, OrbitHelm = 1.3f
    };

    /// <summary>
    /// Only the Drakkar prefab name or "drakkar", in any case, returns Drakkar; any other name goes
    /// through Like, so "VikingShip" gives Longship and "karve" gives Karve.
    /// </summary>
    internal static HullProfile Named(string name)
    {
        if (string.Equals(name, Drakkar.Prefab, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "drakkar", StringComparison.OrdinalIgnoreCase))
            return Drakkar;
        return Like(name);
    }

    internal static HullProfile ForTier(int tier, Ship prey)
    {
        // A null ship passes a null name on, which Like turns into Karve.
        return ForTier(tier, prey != null ? Utils.GetPrefabName(prey.gameObject) : null);
    }

    internal static HullProfile ForTier(int tier, string prey)
    {
        // The tier's table entry names the hull; any value other than the three names copies the
        // prey's hull through Like.
        switch (SeaTiers.Of(tier).Hull)
        {
            case "drakkar": return Drakkar;
            case "karve": return Karve;
            case "longship": return Longship;
            default: return Like(prey);
        }
    }

    // The hull fitted to the ship it is hunting.
    internal static HullProfile Like(string prey)
    {
        // Matching is by lowercase substring, so "VikingShip_Ashlands" contains "ashlands" and
        // yields Longship, not Drakkar; anything unmatched yields Karve.
        if (prey == null) return Karve;
        string n = prey.ToLowerInvariant();
        return (n.Contains("vikingship") || n.Contains("longship") ||
                n.Contains("ashlands") || n.Contains("big")) ? Longship : Karve;
    }
}

/// <summary>
/// Ram, Side and Circle are the attack kinds written to the ZDO as "style"; MaxCrew bounds the crew
/// slot indices that Board reads back.
/// </summary>
internal static class PirateSpawner
{
    internal const int Ram = 0;
    internal const int Side = 1;
    internal const int Circle = 2;

    internal const int MaxCrew = 5;

    internal static int TierNow() { return SeaProgress.Tier(); }

    internal static string KindName(int kind)
    {
        // Any unknown kind reads as "ram".
        switch (kind) { case Circle: return "patrol"; case Side: return "board"; default: return "ram"; }
    }

    /// <summary>
    /// Returns false and puts the reason in why when nothing could be placed; crewKind matters only
    /// for Side, and exact turns off the distance jitter.
    /// </summary>
    internal static bool Spawn(Ship prey, int tier, int kind, float distance, string forcedHull, out string why,
        int crewKind = -1, bool exact = false)
    {
        why = null;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null || prey == null) { why = "no world or no ship"; return false; }

        HullProfile profile = forcedHull == null ? HullProfile.ForTier(tier, prey) : HullProfile.Named(forcedHull);
        GameObject prefab = scene.GetPrefab(profile.Prefab);
        if (prefab == null) { why = "the game has no hull " + profile.Prefab; return false; }

        // The prey's velocity is used as its course only above 2 m/s (squared speed over 4); a
        // slower ship is taken to be heading along its bow.
        Rigidbody body = prey.GetComponent<Rigidbody>();
        Vector3 course = (body != null && body.linearVelocity.sqrMagnitude > 4f)
            ? SeaWater.Flat(body.linearVelocity) : SeaWater.Flat(prey.transform.forward);
        Vector3 point = Vector3.zero;
        bool found = false;
        // Up to 14 tries: the first looks straight along the course, the rest bend it by up to 70°
        // either way, and unless exact is set the distance varies by 8%, so 200 m becomes 184 to
        // 216 m.
        for (int attempt = 0; attempt < 14 && !found; attempt++)
        {
            float bend = attempt == 0 ? 0f : UnityEngine.Random.Range(-70f, 70f);
            Vector3 direction = Quaternion.Euler(0f, bend, 0f) * course;
            float where = exact ? distance : distance * UnityEngine.Random.Range(0.92f, 1.08f);
            Vector3 candidate = prey.transform.position + direction * where;
            candidate.y = SeaWater.Level;
            if (SeaWater.OpenWater(candidate, 50f, 10f)) { point = candidate; found = true; }
        }
        // When no candidate passes, nothing has been created yet.
        if (!found) { why = "no open water " + distance.ToString("0") + " m ahead"; return false; }

        // The hull faces the prey from its spawn point and is placed 0.4 m above the water level.
        Vector3 heading = SeaWater.Flat(prey.transform.position - point);
        GameObject hull = UnityEngine.Object.Instantiate(prefab,
            new Vector3(point.x, SeaWater.Level + 0.4f, point.z), Quaternion.LookRotation(heading, Vector3.up));
        ZNetView view = hull.GetComponent<ZNetView>();
        Ship ship = hull.GetComponent<Ship>();
        // A prefab without a network view, ZDO or Ship component is destroyed before anything is
        // written to it.
        if (view == null || view.GetZDO() == null || ship == null)
        {
            UnityEngine.Object.Destroy(hull);
            why = "the hull prefab is not a ship";
            return false;
        }
        ZDO zdo = view.GetZDO();
        // The hull's ZDO is not saved with the world.
        zdo.Persistent = false;
        string addons = Mark(zdo, tier, kind);
        // The spawn point is recorded at water level.
        zdo.Set(SeaKeys.Start, new Vector3(point.x, SeaWater.Level, point.z));

        // Only a boarding crew picks its kind; every other attack sails with the ram crew.
        if (kind != Side) crewKind = Ram;
        else if (crewKind < 0 || crewKind > 1) crewKind = UnityEngine.Random.Range(0, 2);
        string men;
        int crewed = SpawnCrew(scene, ship, view, tier, kind, crewKind, out men);
        // A hull with no one aboard is destroyed, so a failed crew leaves no empty ship behind.
        if (crewed == 0)
        {
            UnityEngine.Object.Destroy(hull);
            why = "the corsairs of tier " + tier + " are not made (see the log)";
            return false;
        }

        Stock(ship, view, tier);

        SeaLog.Info("pirates: a " + profile.Prefab + " of tier " + tier + " with " + crewed +
            " aboard (" + men + "), " + KindName(kind) + ", addons " + (addons.Length > 0 ? addons : "none") +
            ", " + Vector3.Distance(point, prey.transform.position).ToString("0") + " m from the " +
            Utils.GetPrefabName(prey.gameObject) + ".");
        return true;
    }

    // Everything a pirate ship needs to be found again: the tier, which attack it is after, and its own age.
    internal static string Mark(ZDO zdo, int tier, int kind)
    {
        // The flag, tier, attack kind and birth time in ticks go on the ZDO; the time is 0 when
        // there is no ZNet instance.
        zdo.Set(SeaNames.Key("pirate"), 1);
        zdo.Set(SeaNames.Key("tier"), tier);
        zdo.Set(SeaNames.Key("style"), kind);
        zdo.Set(SeaNames.Key("born"), ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        // The drakkar carries no addons.
        string stamp = zdo.GetPrefab() == HullProfile.Drakkar.Prefab.GetStableHashCode()
            ? "" : PirateAddons.Stamp(tier);
        // The key is written only when the stamp has characters; the stamp is returned so that
        // Spawn can log it.
        if (stamp.Length > 0) zdo.Set(PirateAddons.Key, stamp);
        return stamp;
    }


    // Puts a crew aboard an existing hull, and stocks it when anyone came aboard.
    internal static bool Board(Ship ship, ZNetView view, int tier, int kind)
    {
        // Boarding crews pick kind 0 or 1 at random; every other attack gets the ram crew.
        string men;
        int crewed = SpawnCrew(ZNetScene.instance, ship, view, tier, kind,
            kind == Side ? UnityEngine.Random.Range(0, 2) : Ram, out men);
        // A hull that belongs to an event reports its crew to it.
        int was = view.GetZDO().GetInt(SeaKeys.Event, 0);
        // Reads back the ids that SpawnCrew stored under "crew0" to "crew4", skipping empty slots;
        // this happens only when the hull has an event id.
        for (int i = 0; was != 0 && i < PirateSpawner.MaxCrew; i++)
        {
            ZDOID mine = view.GetZDO().GetZDOID(SeaNames.Key("crew" + i));
            if (!mine.IsNone()) SeaEventNet.Made(was, mine);
        }
        SeaLog.Info("pirates: the crew boards the " + Utils.GetPrefabName(ship.gameObject) + " of tier " +
            tier + " (" + KindName(kind) + "): " + crewed + " (" + men + ").");
        // Stock runs only when at least one man came aboard.
        if (crewed > 0) Stock(ship, view, tier);
        return crewed > 0;
    }

    // The loot arrives with the ship. Once per hull.
    private static void Stock(Ship ship, ZNetView view, int tier)
    {
        ZDO zdo = view.GetZDO();
        // The "stocked" flag makes later calls on the same hull, such as Board after Spawn, do
        // nothing.
        if (zdo.GetInt(SeaNames.Key("stocked"), 0) == 1) return;
        Container chest = ship.GetComponentInChildren<Container>(true);
        Inventory inv = chest != null ? chest.GetInventory() : null;
        string name = Utils.GetPrefabName(ship.gameObject);
        // The flag is set only once an inventory is found, so a hull without storage logs this
        // warning on every call.
        if (inv == null) { SeaLog.Warn("pirates: the " + name + " has no storage: no loot aboard."); return; }
        zdo.Set(SeaNames.Key("stocked"), 1);
        string what = SeaLoot.Fill(inv, tier);
        SeaLog.Info("pirates: the storage of the " + name + " (tier " + tier + ") holds " + what + ".");
    }

    // The deck height under a world position: the highest piece of the ship's own collision under the point,
    // found with a raycast from above.
    internal static float DeckHeight(Ship ship, Vector3 world)
    {
        const float above = 4f;
        const float down = 9f;
        // The ray starts 4 m above the point and runs 9 m, covering from 4 m above to 5 m below it
        // on all layers, with triggers ignored.
        RaycastHit[] hits = Physics.RaycastAll(world + Vector3.up * above, Vector3.down, down,
            ~0, QueryTriggerInteraction.Ignore);
        float deck = float.NegativeInfinity;
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null) continue;
            // Hits on the world or on other ships are skipped, so only this hull's own colliders
            // count.
            if (hit.collider.GetComponentInParent<Ship>() != ship) continue;
            if (hit.point.y > deck) deck = hit.point.y;
        }
        // The seat is lifted 3 cm off the surface; with no hit it falls back to 1.5 m above the
        // ship's origin.
        if (!float.IsNegativeInfinity(deck)) return deck + 0.03f;
        return ship.transform.position.y + 1.5f;
    }

    // The seats are saved on each corsair in the hull's own frame, together with the hull's network id.
    private static int SpawnCrew(ZNetScene scene, Ship ship, ZNetView hullView, int tier, int kind,
        int crewKind, out string men)
    {
        bool drakkar = Utils.GetPrefabName(ship.gameObject) == HullProfile.Drakkar.Prefab;

        // Index 0 is always the captain; the drakkar carries five men, a patrol carries two
        // archers, a boarding crew of kind 1 carries two raiders, and every other crew carries a
        // raider and an archer.
        CorsairRole[] roles = drakkar
            ? new[] { CorsairRole.Captain, CorsairRole.Raider, CorsairRole.Archer,
                      CorsairRole.Archer, CorsairRole.Archer }
            : kind == Circle
            ? new[] { CorsairRole.Captain, CorsairRole.Archer, CorsairRole.Archer }
            : crewKind == 1
            ? new[] { CorsairRole.Captain, CorsairRole.Raider, CorsairRole.Raider }
            : new[] { CorsairRole.Captain, CorsairRole.Raider, CorsairRole.Archer };
        // The drakkar asks for two seats and is then resized to five, so indices 2 to 4 stay at
        // the zero vector until a walkway post fills them.
        Vector3[] seats = Seats(ship, drakkar ? 2 : 3);
        if (drakkar) Array.Resize(ref seats, roles.Length);
        Vector3[] rail = new Vector3[seats.Length];
        bool[] hasRail = new bool[seats.Length];

        // The extra men of the drakkar, and every man of a boarding crew, take a post on a walkway.
        for (int i = 1; i < seats.Length; i++)
        {
            // The check reads as (drakkar and i of 2 or more) or boarding; seat 0, the helm, is
            // never moved.
            if (!(drakkar && i >= 2 || kind == Side)) continue;
            Vector3 start;
            Vector3 end;
            // FirstSide puts drakkar post 3 and other hulls' post 2 on the +1 side, and every
            // other post on the -1 side.
            if (Gunwale.Slot(ship, i, kind == Side, Gunwale.FirstSide(drakkar, i), out start, out end))
            {
                seats[i] = start;
                rail[i] = end;
                hasRail[i] = true;
            }
            else
            {
                // Other failed posts keep their seat from Seats; on the drakkar, returning zero
                // crew makes Spawn destroy the hull.
                SeaLog.Warn("pirates: no place on the gunwale for post " + i);
                // The drakkar's extra men have no other seat.
                if (drakkar && i >= 2) { men = ""; return 0; }
            }
        }

        ZDOID parent = hullView.GetZDO().m_uid;
        List<string> names = new List<string>();
        int crewed = 0;
        for (int i = 0; i < seats.Length; i++)
        {
            CorsairRole role = roles[i];
            string prefab = role == CorsairRole.Archer
                ? SeaCorsairs.PickRanged(tier) : SeaCorsairs.Pick(tier, role);
            GameObject prefab_ = scene.GetPrefab(prefab);
            // A missing prefab leaves that index without a crew key and is not counted, so the
            // stored indices can have gaps.
            if (prefab_ == null) { SeaLog.Warn("pirates: no corsair " + prefab + ": the seat stays empty."); continue; }
            // Seats are in the hull's frame, so each man is placed at the world position of his
            // seat with the hull's rotation.
            Vector3 world = ship.transform.TransformPoint(seats[i]);
            GameObject crew = UnityEngine.Object.Instantiate(prefab_, world, ship.transform.rotation);
            ZDO zdo = crew.GetComponent<ZNetView>() != null ? crew.GetComponent<ZNetView>().GetZDO() : null;
            if (zdo == null) { UnityEngine.Object.Destroy(crew); continue; }
            // A crew born from an event is kept with it; any other crew is not saved.
            int evt = hullView.GetZDO().GetInt(SeaKeys.Event, 0);
            zdo.Persistent = evt != 0;
            if (evt != 0) zdo.Set(SeaKeys.Event, evt);
            // Each corsair records its hull, its seat index and, for walkway posts, the walkway
            // end and a gunwale flag; the seat itself is stored as three floats in the hull's
            // frame.
            zdo.Set(SeaNames.Key("hull"), parent);
            zdo.Set(SeaNames.Key("seat"), i);
            if (hasRail[i])
            {
                zdo.Set(SeaNames.Key("railEnd"), rail[i]);
                zdo.Set(SeaNames.Key("gunwale"), 1);
            }
            zdo.Set(SeaNames.Key("seatx"), seats[i].x);
            zdo.Set(SeaNames.Key("seaty"), seats[i].y);
            zdo.Set(SeaNames.Key("seatz"), seats[i].z);
            // The hull keeps each corsair's id under the same index as its seat.
            hullView.GetZDO().Set(SeaNames.Key("crew" + i), zdo.m_uid);
            names.Add(prefab);
            crewed++;
        }
        men = string.Join(", ", names.ToArray());
        // "crewn" holds the count of men placed, not the highest index, because of possible gaps.
        hullView.GetZDO().Set(SeaNames.Key("crewn"), crewed);
        // The helm in the same frame too.
        hullView.GetZDO().Set(SeaNames.Key("helmx"), seats[0].x);
        hullView.GetZDO().Set(SeaNames.Key("helmy"), seats[0].y);
        hullView.GetZDO().Set(SeaNames.Key("helmz"), seats[0].z);
        return crewed;
    }
    
    // Seats from the float collider's planform, each set on the deck below it; the first one is the helm
    // when the ship has one.
    internal static Vector3[] Seats(Ship ship, int count)
    {
        // Without a float collider, a box 4 m across, 2 m high and 10 m long is assumed.
        const float across = 4f;
        const float stretch = 10f;
        BoxCollider box = ship.m_floatCollider;
        Vector3 c = box != null ? box.center : Vector3.zero;
        Vector3 s = box != null ? box.size : new Vector3(across, 2f, stretch);
        // Offsets are fractions of the collider's width and length: seat 0 lies 0.3 of the length
        // astern on the centreline, seats 1 and 2 lie 0.17 of the width to either side slightly
        // forward, and seat 3 lies 0.27 forward; on a 4 by 10 box, seats 1 and 2 sit at x ±0.68
        // and z +0.6.
        Vector2[] dirs = { new Vector2(0f, -0.3f), new Vector2(-0.17f, 0.06f), new Vector2(0.17f, 0.06f), new Vector2(0f, 0.27f) };
        // Clamped to 1 to 4 because there are only four offsets.
        Vector3[] seats = new Vector3[Mathf.Clamp(count, 1, 4)];
        for (int n = 0; n < seats.Length; n++)
        {
            Vector3 raw = c + new Vector3(dirs[n].x * s.x, 0f, dirs[n].y * s.z);
            Vector3 world = box != null ? box.transform.TransformPoint(raw) : ship.transform.TransformPoint(raw);
            // The seat's height is replaced with the deck found under it.
            world.y = DeckHeight(ship, world);
            seats[n] = ship.transform.InverseTransformPoint(world);
        }
        // When the ship has a helm attach point, seat 0 is moved onto it.
        ShipControlls wheel = ship.GetComponentInChildren<ShipControlls>();
        if (wheel != null && wheel.m_attachPoint != null)
            seats[0] = ship.transform.InverseTransformPoint(wheel.m_attachPoint.position);
        return seats;
    }

}

// The walkways on each side of a hull, where men of the crew take their posts.
internal static class Gunwale
{
    // How far either side of a post's centre its two ends stand.
    private const float HalfStretch = 0.8f;
    // How far each end of a walkway is pulled in.
    private const float Margin = 0.45f;

    // The side of the ship a post stands on, by its index in the crew.
    internal static float FirstSide(bool drakkar, int index)
    {
        // +1 selects walkways under "platformR" and -1 selects those under "platformL".
        if (drakkar ? index != 3 : index != 2) return -1f;
        return +1f;
    }

    // Fractions along the float collider for posts on a hull without walkways.
    private static readonly float[] Along = { -0.30f, 0.27f, 0.06f };

    /// <summary>
    /// Collects enabled boxes named "platform…" whose direct parent is that side's root, sorted by
    /// the ship-space z of their centres, lowest first.
    /// </summary>
    private static List<BoxCollider> Walkways(Ship ship, float side)
    {
        string root = side > 0f ? "platformR" : "platformL";
        List<BoxCollider> rows = new List<BoxCollider>();
        foreach (BoxCollider b in ship.GetComponentsInChildren<BoxCollider>())
        {
            if (!b.enabled) continue;
            if (!b.name.StartsWith("platform", StringComparison.Ordinal)) continue;
            Transform p = b.transform.parent;
            if (p == null || p.name != root) continue;
            rows.Add(b);
        }
        rows.Sort(delegate (BoxCollider x, BoxCollider y)
        {
            Vector3 a = ship.transform.InverseTransformPoint(x.transform.TransformPoint(x.center));
            Vector3 b = ship.transform.InverseTransformPoint(y.transform.TransformPoint(y.center));
            return a.z.CompareTo(b.z);
        });
        return rows;
    }

    // The two ends of a walkway box, down its middle, on top of it, in ship space; the one further astern
    // comes back as aft.
    private static bool Ends(Ship ship, BoxCollider box, out Vector3 aft, out Vector3 fore)
    {
        aft = fore = Vector3.zero;
        // The centre of the box's top face, in the box's own space.
        Vector3 c = box.center + Vector3.up * (box.size.y * 0.5f);
        float along = box.size.z * 0.5f;
        float pull = Margin;
        // The margin is in world metres, so it is divided by the world length of the box's forward
        // axis; with no scaling, a box 3 m long keeps ends 2.1 m apart, and a box 0.8 m long
        // returns false.
        Vector3 axis = box.transform.TransformVector(Vector3.forward);
        float forAxis = axis.magnitude;
        float shorter = along - pull / forAxis;
        if (shorter <= 0f) return false;
        aft = ship.transform.InverseTransformPoint(box.transform.TransformPoint(c - Vector3.forward * shorter));
        fore = ship.transform.InverseTransformPoint(box.transform.TransformPoint(c + Vector3.forward * shorter));
        // The swap makes aft always the end with the lower z.
        if (aft.z > fore.z) { Vector3 t = aft; aft = fore; fore = t; }
        return true;
    }

    // The start and end of a post in ship space: on a walkway when the hull has enough of them, otherwise
    // on the deck around a fraction of the float collider. False when nothing fits.
    internal static bool Slot(Ship ship, int index, bool boarding, float side,
        out Vector3 start, out Vector3 end)
    {
        start = end = Vector3.zero;
        List<BoxCollider> rows = Walkways(ship, side);
        // Walkway posts are used only when the side has at least three walkways.
        if (rows.Count >= 3)
        {
            Ship deck = ship;
            List<BoxCollider> pair = rows;
            // Post 2 takes the last row, posts 1 and 3 take the second row and every other post
            // takes the first; with four rows, post 2 lands on row 3.
            int row = index == 2 ? rows.Count - 1 : (index == 1 || index == 3 ? 1 : 0);
            if (!Ends(deck, pair[row], out start, out end)) return false;
            // Boarding men share the walkway, each on one half of it.
            if (boarding && (index == 1 || index == 3))
            {
                Vector3 half = (start + end) * 0.5f;
                // Post 1 keeps the half from the middle forward and post 3 the half from aft to
                // the middle.
                if (index == 1) start = half; else end = half;
            }
            return true;
        }
        // Otherwise the post spans 1.6 m centred at a fraction of the collider's length; with a 10
        // m collider, index 1 centres 2.7 m forward of its centre, and both ends must find a
        // standing point.
        BoxCollider body = ship.m_floatCollider;
        if (body == null) return false;
        float along = ship.transform.InverseTransformPoint(body.transform.TransformPoint(
                           body.center + new Vector3(0f, 0f, Along[
                               Mathf.Clamp(index, 0, Along.Length - 1)] * body.size.z))).z;
        return Point(ship, side, along - HalfStretch, out start) &&
               Point(ship, side, along + HalfStretch, out end);
    }

    // A standing point at a ship-space z: the nearest spot on a walkway of that side, or else the highest
    // deck found walking inboard from beyond the beam.
    internal static bool Point(Ship ship, float side, float z, out Vector3 point)
    {
        point = Vector3.zero;
        if (ship == null || ship.m_floatCollider == null) return false;
        // Any walkway on this side answers here, even a single one, so the deck walk below runs
        // only when there is none; z is clamped into each walkway's span, and on a tie the
        // earlier, lower-z walkway stays.
        float fit = float.MaxValue;
        foreach (BoxCollider box in Walkways(ship, side))
        {
            Vector3 aft;
            Vector3 fore;
            if (!Ends(ship, box, out aft, out fore)) continue;
            float at = Mathf.Clamp(z, aft.z, fore.z);
            if (Mathf.Abs(at - z) >= fit) continue;
            fit = Mathf.Abs(at - z);
            point = Vector3.Lerp(aft, fore, Mathf.InverseLerp(aft.z, fore.z, at));
        }
        if (fit < float.MaxValue) return true;

        BoxCollider body = ship.m_floatCollider;
        Transform t = ship.transform;
        const float frame = 1.2f;
        const float above = 4f;
        const float down = 8f;
        const float step = 0.08f;
        const float inboard = 0.4f;
        const float reach = 0.35f;
        // The walk starts 1.2 m outside the half beam and casts down 8 m from 4 m above the float
        // collider's centre height.
        float outboard = PirateShip.HalfBeam(ship) + frame;
        float bow = t.InverseTransformPoint(body.transform.TransformPoint(body.center)).y + above;
        // Walk inboard until a floor comes back, and keep the highest one within reach of the first.
        float first = float.NaN;
        float floor = float.NegativeInfinity;
        // Steps inboard 8 cm at a time and stops 0.4 m from the centreline.
        for (float half = outboard; half >= inboard; half -= step)
        {
            Vector3 world = t.TransformPoint(new Vector3(side * half, bow, z));
            float deck = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(world, -t.up, down, ~0, QueryTriggerInteraction.Ignore))
            {
                // Only colliders that DeckGrid.Counts accepts for this ship are kept, and ones
                // named with "ladder" or "control" are skipped.
                if (!DeckGrid.Counts(hit.collider, ship)) continue;
                string name = hit.collider.name.ToLowerInvariant();
                if (name.Contains("ladder") || name.Contains("control")) continue;
                deck = Mathf.Max(deck, t.InverseTransformPoint(hit.point).y);
            }
            if (float.IsNegativeInfinity(deck)) continue;
            if (float.IsNaN(first)) first = half;
            // After the first floor is hit, the walk goes only 0.35 m further inboard; a first hit
            // at 2.8 m stops it below 2.45 m, keeping the highest floor seen.
            if (half < first - reach) break;
            if (deck > floor) { floor = deck; point = new Vector3(side * half, deck, z); }
        }
        // False when none of the rays found a floor.
        return !float.IsNegativeInfinity(floor);
    }
}
