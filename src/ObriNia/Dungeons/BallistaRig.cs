using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons;

/// <summary>
/// A ballista that, once loaded with a rope item and fired, strings a rope to the room's anchor point. Players
/// can then be carried across it, hanging from the rope.
/// </summary>
public sealed class BallistaRig : MonoBehaviour
{
    /// <summary>
    /// Shared room state: the loaded flag, the strung flag and the shot time live here, so every
    /// client sees the same ballista; every entry point returns early while it is null or not
    /// valid.
    /// </summary>
    internal RoomState State;
    internal Vector3 Base, Anchor;          // the piece's feet and its aim point, level with the rope end
    internal string Id = "ballista", RopeItem = "Chain";

    // Where the bolt leaves the weapon and where the bridge rope hangs, in the weapon's own frame.
    private static readonly Vector3 Muzzle = new Vector3(0f, 1.85f, 0.75f);
    /// <summary>
    /// How far below the rope the player hangs, and how far along the rope the outward grip place
    /// sits from the muzzle end.
    /// </summary>
    private const float Hang = 1.8f;
    /// <summary>
    /// Metres per second along the rope; a 10 m rope takes about 4.5 seconds.
    /// </summary>
    private const float CrossSpeed = 2.2f;

    // While carried, the ground-touch timer is reset and the air altitude held at the present height, so the
    // crossing is not counted as a fall. A field that is not found is simply skipped.
    private static readonly FieldInfo GroundTouch = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
    private static readonly FieldInfo AirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
    private bool crossing;

    // The bolt mesh's turn and offset so that it points along its flight.
    private static readonly Quaternion BoltTurn = Quaternion.Euler(0f, 180f, 0f);
    private static readonly Vector3 BoltShaft = new Vector3(0f, 0.245f, 0.0f);

    /// <summary>
    /// Loaded and strung are read from the shared state each time, never cached, so a load or shot
    /// by another player shows here.
    /// </summary>
    private bool Loaded => State.GetInt(State.K(Id, "ld"), 0) == 1;
    private bool Strung => State.GetInt(State.K(Id, "rope"), 0) == 1;

    private Transform yaw;
    private GameObject model, loadedBolt, bolt, rope;
    /// <summary>
    /// The last shot value handled, so a shot triggers the flight once per client.
    /// </summary>
    private string seen = "";
    /// <summary>
    /// Far in the past so that no flight is in progress before the first shot is seen.
    /// </summary>
    private float flightStart = -1000f;
    private Vector3 boltFrom, boltTo;
    private bool started, builtRope;

    private void Start()
    {
        // The weapon turns about its own vertical axis to face the rope end, as a turret yaws.
        yaw = new GameObject("BallistaYaw").transform;
        yaw.SetParent(transform, false);
        yaw.localPosition = Base;
        Vector3 flat = Anchor - Base; flat.y = 0f;
        // A rope end straight above or below the feet gives no direction to face, so the weapon
        // keeps its default facing.
        yaw.localRotation = flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat.normalized) : Quaternion.identity;

        model = Scenery.Decor("piece_turret", yaw, Vector3.zero, Quaternion.identity, Vector3.one);
        if (model != null)
        {
            // The black metal bolt shows the loaded state; the others are switched off.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Bolt Wood" || t.name == "Bolt Flametal" || t.name == "Bolt Bloodgold") t.gameObject.SetActive(false);
                else if (t.name == "Bolt Black Metal") loadedBolt = t.gameObject;
            }
        }

        Use.On(Scenery.Body("BallistaBody", yaw, new Vector3(0, 1.0f, 0.3f), new Vector3(3f, 2.2f, 2.8f), "piece"),
            Host.T("Ballista"), HoverText, Interact, LoadItem);
    }

    private string HoverText()
    {
        if (Strung) return "";
        if (Loaded) return Host.T("Fire the ballista");
        return Use.Carried(Player.m_localPlayer, RopeItem) != null ? Host.F("Load the rope ({0})", RopeItem) : Host.F("Load the rope (carry a {0} here)", RopeItem);
    }

    private bool Interact(Humanoid user)
    {
        if (State == null || !State.Valid || Strung) return false;
        if (Loaded) { Fire(user); return true; }
        ItemDrop.ItemData carried = Use.Carried(user, RopeItem);
        if (carried == null) { user.Message(MessageHud.MessageType.Center, Host.F("The ballista needs a rope to shoot: find a {0}.", RopeItem)); return true; }
        return LoadItem(user, carried);
    }

    // Only the rope item loads the ballista, and it is taken from the player's inventory when it does.
    private bool LoadItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (Strung || item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != RopeItem) return false;
        if (Loaded) { user.Message(MessageHud.MessageType.Center, Host.T("Already loaded.")); return true; }
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        // The item is removed before the flag is set, so a failed removal leaves the ballista
        // unloaded.
        State.Set(State.K(Id, "ld"), 1);
        Fx.Play("fx_turret_reload", yaw.position + Vector3.up * 2f, Quaternion.identity);
        return true;
    }

    private void Fire(Humanoid user)
    {
        if (State == null || !State.Valid || Strung) return;
        if (!Loaded) { user.Message(MessageHud.MessageType.Center, Host.T("No rope is loaded.")); return; }
        // Loaded is cleared and the shot time written; each client then draws the flight from that
        // time in Update.
        State.Set(State.K(Id, "ld"), 0);
        State.Set(State.K(Id, "sh"), RoomState.Now().ToString(CultureInfo.InvariantCulture));
    }

    private void Update()
    {
        if (State == null || !State.Valid || yaw == null) return;
        string shot = State.GetString(State.K(Id, "sh"), "");
        // A shot value already present on the first frame only sets seen, so joining late shows no
        // flight, and the rope is built directly once strung.
        if (shot != seen)
        {
            seen = shot;
            // The flight is drawn only for a shot seen after the first frame and fired less than 20 seconds ago.
            if (started && long.TryParse(shot, out long at) && RoomState.Since(at) < 20)
            {
                // Backdating the start by the time since the shot lets clients that see it late
                // show the bolt part way along, or already landed.
                flightStart = Time.time - (float)RoomState.Since(at);
                boltFrom = yaw.TransformPoint(Muzzle);
                boltTo = transform.TransformPoint(RopeEnd);
                if (bolt != null) Object.Destroy(bolt);
                bolt = Scenery.Decor("TurretBolt", transform, Vector3.zero, Quaternion.identity, Vector3.one);
                Fx.Play("fx_turret_fire", boltFrom, Quaternion.identity);
                Fx.Shake(boltFrom, 20f);
            }
        }
        started = true;
        if (loadedBolt != null) loadedBolt.SetActive(Loaded && !Strung);

        float t = Time.time - flightStart;
        if (bolt != null && !Strung)
        {
            // The flight lasts 0.6 seconds whatever the distance.
            float u = Mathf.Clamp01(t / 0.6f);
            bolt.transform.position = Vector3.Lerp(boltFrom, boltTo, u);
            Vector3 along = (boltTo - boltFrom).normalized;
            if (along.sqrMagnitude > 0f) bolt.transform.rotation = Quaternion.LookRotation(along) * BoltTurn;
            // Shifts the bolt so its shaft, not its pivot, sits on the flight line.
            bolt.transform.position -= bolt.transform.rotation * BoltShaft;
            // Any client that draws the flight to its end can set the strung flag; setting it
            // again changes nothing.
            if (u >= 1f) State.Set(State.K(Id, "rope"), 1);
        }
        if (Strung && !builtRope) BuildRope();
    }

    // Both ends of the rope in this object's frame; the far end is level with the muzzle.
    private Vector3 RopeFrom => yaw.localPosition + yaw.localRotation * Muzzle;
    /// <summary>
    /// Before Start has made the yaw transform, the far end's height comes from the feet plus the
    /// muzzle height.
    /// </summary>
    private Vector3 RopeEnd => new Vector3(Anchor.x, yaw != null ? RopeFrom.y : Base.y + Muzzle.y, Anchor.z);

    // The bolt stays where it landed and a rope of poles runs between the two ends, with a place to take hold of
    // it near each end.
    private void BuildRope()
    {
        // Set first so the rope is built once per object, even if the strung flag is set again.
        builtRope = true;
        Vector3 a = RopeFrom, b = RopeEnd, span = b - a;
        float length = span.magnitude;
        Vector3 dir = span / Mathf.Max(0.01f, length);
        // No bolt means no flight was drawn here, so the landed bolt is placed at the far end
        // directly.
        if (bolt == null)
        {
            bolt = Scenery.Decor("TurretBolt", transform, b, Quaternion.identity, Vector3.one);
            if (bolt != null) { bolt.transform.localRotation = Quaternion.LookRotation(dir) * BoltTurn; bolt.transform.localPosition = b - bolt.transform.localRotation * BoltShaft; }
        }
        rope = new GameObject("Rope");
        rope.transform.SetParent(transform, false);
        // One pole per 2 m or less: a 5 m rope gets 3 poles of about 1.67 m, each scaled in length
        // by step over 2.04.
        int links = Mathf.CeilToInt(length / 2f);
        float step = length / links;
        for (int i = 0; i < links; i++)
            Scenery.Decor("ashwood_pole_2m", rope.transform, a + dir * (step * (i + 0.5f)), Quaternion.FromToRotation(Vector3.up, dir), new Vector3(0.18f, step / 2.04f, 0.18f));
        Vector3 sag = Vector3.down * 0.6f;
        Use.Make(rope.transform, Host.T("Rope"), a + dir * Hang + sag, new Vector3(1.4f, 1.6f, 1.4f), () => crossing ? "" : Host.T("Cross on the rope"), user => Cross(user, true));
        Use.Make(rope.transform, Host.T("Rope"), b - dir * 1f + sag, new Vector3(1.4f, 1.6f, 1.4f), () => crossing ? "" : Host.T("Cross on the rope"), user => Cross(user, false));
        Fx.Play("sfx_metalgate_close", transform.TransformPoint(b));
    }

    // Only the local player crosses, and only from close to the end it takes hold of.
    private bool Cross(Humanoid user, bool outward)
    {
        Player player = user as Player;
        // Only one crossing at a time per ballista on this client.
        if (player == null || player != Player.m_localPlayer || crossing || !Strung) return false;
        Vector3 from = transform.TransformPoint(outward ? RopeFrom : RopeEnd);
        Vector3 to = transform.TransformPoint(outward ? RopeEnd : RopeFrom);
        Vector3 dir = (to - from).normalized;
        Vector3 hang = Vector3.down * Hang;
        // The outward grip place sits 1.8 m in from the muzzle end, so the start point is 1.6 m in
        // there and 0.8 m from the far end.
        float startIn = outward ? 1.6f : 0.8f, endIn = outward ? 0.8f : 1.6f;
        Vector3[] way = { player.transform.position, from + dir * startIn + hang, to - dir * endIn + hang };
        // The player must be within 4 m of the start point under the rope.
        if (Vector3.Distance(way[0], way[1]) > 4f) { user.Message(MessageHud.MessageType.Center, Host.T("Too far from the rope.")); return false; }
        StartCoroutine(Carry(player, way, dir));
        return true;
    }

    // Moves the player along the waypoints at a steady speed each physics step, with the rope arms on.
    private IEnumerator Carry(Player player, Vector3[] way, Vector3 dir)
    {
        crossing = true;
        Rigidbody body = player.GetComponent<Rigidbody>();
        Vector3 look = new Vector3(dir.x, 0f, dir.z);
        RopeArms arms = player.gameObject.AddComponent<RopeArms>();
        arms.Rope = Hang;
        for (int i = 1; i < way.Length && player != null && !player.IsDead(); i++)
        {
            float length = Vector3.Distance(way[i - 1], way[i]), done = 0f;
            while (done < length && player != null && !player.IsDead())
            {
                // Each step advances by the fixed physics step, so speed does not depend on frame
                // rate.
                done += CrossSpeed * Time.fixedDeltaTime;
                arms.Travelled += CrossSpeed * Time.fixedDeltaTime;
                arms.Along = (way[i] - way[i - 1]).normalized;
                Vector3 p = Vector3.Lerp(way[i - 1], way[i], Mathf.Clamp01(done / Mathf.Max(length, 0.01f)));
                body.position = p;
                player.transform.position = p;
                // Body and transform are both set and velocity zeroed, so physics does not pull
                // the player off the path between steps.
                body.linearVelocity = Vector3.zero;
                // Fields looked up by name are written by reflection each step; one not found is
                // skipped.
                if (GroundTouch != null) GroundTouch.SetValue(player, 0f);
                if (AirAltitude != null) AirAltitude.SetValue(player, p.y);
                if (look.sqrMagnitude > 0.01f) player.transform.rotation = Quaternion.LookRotation(look);
                yield return new WaitForFixedUpdate();
            }
        }
        // The arms come off when the crossing ends, and the fall starts counting from where the player is.
        if (arms != null) Object.Destroy(arms);
        // A player destroyed mid-crossing is left alone; crossing is still cleared so the rope can
        // be used again.
        if (player != null)
        {
            body.linearVelocity = Vector3.zero;
            if (AirAltitude != null) AirAltitude.SetValue(player, player.transform.position.y);
        }
        crossing = false;
    }
}
