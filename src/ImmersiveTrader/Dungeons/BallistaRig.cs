using System.Reflection;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // The ballista, set at the chasm's side. Loaded with the rope item and fired, it shoots a bolt
    // across to the wall opposite, and that strings a rope over the chasm to be crossed hand over
    // hand. What the player sees is rebuilt from the room's synced state, which every player polls
    // rather than trusting a change event, so everyone in the room sees the same shot and rope.
    public sealed class BallistaRig : MonoBehaviour
    {
        internal RoomState State;
        internal string Id = "ballista";
        /// <summary>
        /// Compared against the drop prefab's name of the carried item.
        /// </summary>
        internal string RopeItem = "Chain";
        // The turret's own place, and where its rope reaches the wall opposite.
        internal Vector3 Base;
        internal Vector3 Anchor;

        private const float Hang = 1.8f;
        private const float CrossSpeed = 2.2f;
        private bool crossing;

        private Transform yaw;
        private GameObject model;
        private GameObject loadedBolt;
        private GameObject bolt;
        private GameObject rope;
        /// <summary>
        /// Starting far in the past means any age computed before a shot is already past a full
        /// flight.
        /// </summary>
        private float flightStart = -1000f;
        private Vector3 boltFrom;
        private Vector3 boltTo;
        /// <summary>
        /// Starts empty, the same as the default for an unset shot, so a room never fired sees no
        /// change.
        /// </summary>
        private string seen = "";
        /// <summary>
        /// The first Update only records the shot already stored, so joining a room later does not
        /// replay an old shot.
        /// </summary>
        private bool started;
        private bool builtRope;

        private static readonly Vector3 Muzzle = new Vector3(0f, 1.85f, 0.75f);
        private static readonly FieldInfo GroundTouch = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
        private static readonly FieldInfo AirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

        // The turret's bolt prefab is turned around so the nose leads, and shifted along its own
        // Y axis so its shaft rather than its pivot sits on the line.
        private static readonly Quaternion BoltTurn = Quaternion.Euler(0f, 180f, 0f);
        private static readonly Vector3 BoltShaft = new Vector3(0f, 0.245f, 0f);

        /// <summary>
        /// 1 means loaded; any other value, or none, is unloaded.
        /// </summary>
        private bool Loaded { get { return State.GetInt(State.K(Id, "ld"), 0) == 1; } }
        /// <summary>
        /// Once strung it stays strung here: nothing in this class sets the key back to 0.
        /// </summary>
        private bool Strung { get { return State.GetInt(State.K(Id, "rope"), 0) == 1; } }

        private void Start()
        {
            // The turret model is parented under a yaw turned at its base to face the rope's far end.
            yaw = new GameObject("BallistaYaw").transform;
            yaw.SetParent(transform, false);
            // Base and Anchor are in this GameObject's own coordinates.
            yaw.localPosition = Base;
            Vector3 ahead = Anchor - Base;
            ahead.y = 0f;
            // Turned only about the vertical; with Anchor straight above or on Base it keeps its
            // default facing.
            yaw.localRotation = ahead.sqrMagnitude > 0.01f ? Quaternion.LookRotation(ahead.normalized) : Quaternion.identity;
            model = Scenery.Decor("piece_turret", yaw, Vector3.zero, Quaternion.identity, Vector3.one);
            // Only the black metal bolt is kept, to show while the ballista is loaded.
            if (model != null)
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                {
                    // Those bolts are hidden so only the black metal one can show when loaded.
                    if (t.name == "Bolt Wood" || t.name == "Bolt Flametal" || t.name == "Bolt Bloodgold")
                        t.gameObject.SetActive(false);
                    else if (t.name == "Bolt Black Metal")
                        loadedBolt = t.gameObject;
                }
            // An interaction box around the turret's body.
            GameObject body = Scenery.Body("BallistaBody", yaw, new Vector3(0f, 1f, 0.3f), new Vector3(3f, 2.2f, 2.8f), "piece");
            Use.On(body, Host.T("Ballista"), HoverText, Interact, LoadItem);
        }

        private string HoverText()
        {
            // Nothing is shown once the rope is up; the rope's own grab points take over.
            if (Strung) return "";
            if (Loaded) return Host.T("Fire the ballista");
            return Use.Carried(Player.m_localPlayer, RopeItem) != null
                ? Host.F("Load the rope ({0})", RopeItem) : Host.F("Load the rope (carry a {0} here)", RopeItem);
        }

        private bool Interact(Humanoid user)
        {
            // Returning false after stringing lets the turret be used no further.
            if (State == null || !State.Valid || Strung) return false;
            if (Loaded)
            {
                Fire(user);
                return true;
            }
            ItemDrop.ItemData item = Use.Carried(user, RopeItem);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center,
                    Host.F("The ballista needs a rope to shoot: find a {0}.", RopeItem));
                return true;
            }
            return LoadItem(user, item);
        }

        private bool LoadItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (Strung || item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != RopeItem)
                return false;
            if (Loaded)
            {
                user.Message(MessageHud.MessageType.Center, Host.T("Already loaded."));
                return true;
            }
            // The rope is only marked loaded after the item is actually removed, so a failed
            // removal loads nothing.
            if (!user.GetInventory().RemoveOneItem(item)) return false;
            State.Set(State.K(Id, "ld"), 1);
            Fx.Play("fx_turret_reload", yaw.position + Vector3.up * 2f, Quaternion.identity);
            return true;
        }

        // Only the player who fires writes the shot time; every player's Update sees it and flies
        // the same bolt.
        private void Fire(Humanoid user)
        {
            if (State == null || !State.Valid || Strung) return;
            if (!Loaded)
            {
                user.Message(MessageHud.MessageType.Center, Host.T("No rope is loaded."));
                return;
            }
            // Unloading happens before the shot time is written, so one load makes one shot.
            State.Set(State.K(Id, "ld"), 0);
            // The time is stored as invariant text so every client parses it the same.
            State.Set(State.K(Id, "sh"), RoomState.Now().ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void Update()
        {
            if (State == null || !State.Valid || yaw == null) return;
            string fired = State.GetString(State.K(Id, "sh"), "");
            if (fired != seen)
            {
                seen = fired;
                // A shot more than 20 seconds old is not flown; the rope is built straight from
                // the strung state instead.
                if (started && long.TryParse(fired, out long at) && RoomState.Since(at) < 20.0)
                {
                    // The flight is timed from the moment it was fired.
                    flightStart = Time.time - (float)RoomState.Since(at);
                    boltFrom = yaw.TransformPoint(Muzzle);
                    boltTo = transform.TransformPoint(RopeEnd);
                    // A bolt already in flight is abandoned and a new one started.
                    if (bolt != null) Destroy(bolt);
                    bolt = Scenery.Decor("TurretBolt", transform, Vector3.zero, Quaternion.identity, Vector3.one);
                    Fx.Play("fx_turret_fire", boltFrom, Quaternion.identity);
                    Fx.Shake(boltFrom, 20f, 0.08f);
                }
            }
            started = true;

            // The loaded bolt shows while the ballista is loaded and the rope is not yet strung.
            if (loadedBolt != null) loadedBolt.SetActive(Loaded && !Strung);

            // The flight lasts 0.6 seconds; a late joiner within 20 seconds sees the bolt already
            // part way or at its end.
            float age = Time.time - flightStart;
            if (bolt != null && !Strung)
            {
                float through = Mathf.Clamp01(age / 0.6f);
                bolt.transform.position = Vector3.Lerp(boltFrom, boltTo, through);
                Vector3 heading = (boltTo - boltFrom).normalized;
                if (heading.sqrMagnitude > 0f) bolt.transform.rotation = Quaternion.LookRotation(heading) * BoltTurn;
                // Shifted so the bolt's shaft, not its pivot, sits on the line.
                bolt.transform.position -= bolt.transform.rotation * BoltShaft;
                // Every client that flies the bolt to its end writes the strung flag, so it is set
                // even if the firer has left.
                if (through >= 1f) State.Set(State.K(Id, "rope"), 1);
            }
            // Built at most once per client; a client that saw no flight builds the rope with a
            // bolt set into the wall.
            if (Strung && !builtRope) BuildRope();
        }

        private Vector3 RopeFrom { get { return yaw.localPosition + yaw.localRotation * Muzzle; } }
        // The far end sits at the anchor on the wall opposite, level with the muzzle.
        private Vector3 RopeEnd
        {
            get
            {
                // Before Start, yaw is null, so the height is computed from Base and Muzzle.
                return new Vector3(Anchor.x, yaw != null ? RopeFrom.y : Base.y + Muzzle.y, Anchor.z);
            }
        }

        // Strings the rope from the muzzle to the far wall as a line of ashwood poles, with a grab
        // point at each end to cross from either side.
        private void BuildRope()
        {
            builtRope = true;
            Vector3 from = RopeFrom;
            Vector3 to = RopeEnd;
            Vector3 each = to - from;
            float overall = each.magnitude;
            // Guarded against a zero-length rope so the direction does not divide by zero.
            Vector3 along = each / Mathf.Max(0.01f, overall);

            if (bolt == null)
            {
                // Without a bolt in flight, one is set into the far wall at the rope's end.
                bolt = Scenery.Decor("TurretBolt", transform, to, Quaternion.identity, Vector3.one);
                if (bolt != null)
                {
                    bolt.transform.localRotation = Quaternion.LookRotation(along) * BoltTurn;
                    bolt.transform.localPosition = to - (bolt.transform.localRotation * BoltShaft);
                }
            }

            rope = new GameObject("Rope");
            rope.transform.SetParent(transform, false);
            // The 2 m poles are stretched or shrunk to fit exactly; for a 7 m rope, 4 poles each
            // 1.75 m long.
            int lengths = Mathf.CeilToInt(overall / 2f);
            float widthn = overall / lengths;
            for (int i = 0; i < lengths; i++)
                Scenery.Decor("ashwood_pole_2m", rope.transform,
                    from + along * (widthn * (i + 0.5f)),
                    Quaternion.FromToRotation(Vector3.up, along),
                    new Vector3(0.18f, widthn / 2.04f, 0.18f));

            // The grab points sit 0.6 below the rope so a player standing under it can reach them.
            Vector3 sag = Vector3.down * 0.6f;
            Use.Make(rope.transform, Host.T("Rope"), from + along * Hang + sag, new Vector3(1.4f, 1.6f, 1.4f),
                () => crossing ? "" : Host.T("Cross on the rope"), user => Cross(user, true));
            Use.Make(rope.transform, Host.T("Rope"), to - along * 1f + sag, new Vector3(1.4f, 1.6f, 1.4f),
                () => crossing ? "" : Host.T("Cross on the rope"), user => Cross(user, false));
            Fx.Play("sfx_metalgate_close", transform.TransformPoint(to), Quaternion.identity);
        }

        // Carries the local player along the rope, hanging below it, from the end they stand at
        // to the other.
        private bool Cross(Humanoid user, bool outward)
        {
            Player player = user as Player;
            // Only the local player is carried, since each client moves only its own player, and
            // one crossing at a time.
            if (player == null || player != Player.m_localPlayer || crossing || !Strung) return false;
            Vector3 from = transform.TransformPoint(outward ? RopeFrom : RopeEnd);
            Vector3 to = transform.TransformPoint(outward ? RopeEnd : RopeFrom);
            Vector3 along = (to - from).normalized;
            Vector3 hang = Vector3.down * Hang;
            // The start is taken nearer the muzzle end at 1.6 and the far end at 0.8, or the
            // reverse coming back, to match where the grab points sit.
            float back = outward ? 1.6f : 0.8f;
            float fore = outward ? 0.8f : 1.6f;
            Vector3[] way = { player.transform.position, from + along * back + hang, to - along * fore + hang };
            // Beyond 4 metres from the first hanging point the crossing is refused, so a distant
            // player is not pulled across.
            if (Vector3.Distance(way[0], way[1]) > 4f)
            {
                user.Message(MessageHud.MessageType.Center, Host.T("Too far from the rope."));
                return false;
            }
            StartCoroutine(Carry(player, way, along));
            return true;
        }

        // Ground kept out of reach, speed and fall height out of the way, facing down the rope, and the arms pulling.
        private IEnumerator Carry(Player player, Vector3[] way, Vector3 dir)
        {
            crossing = true;
            Rigidbody body = player.GetComponent<Rigidbody>();
            Vector3 look = new Vector3(dir.x, 0f, dir.z);
            RopeArms arms = player.gameObject.AddComponent<RopeArms>();
            arms.Rope = Hang;
            for (int i = 1; i < way.Length && player != null && !player.IsDead(); i++)
            {
                float length = Vector3.Distance(way[i - 1], way[i]);
                float done = 0f;
                while (done < length && player != null && !player.IsDead())
                {
                    // Moved per physics step at CrossSpeed, so a 10 m leg takes about 4.5 seconds.
                    done += CrossSpeed * Time.fixedDeltaTime;
                    arms.Travelled += CrossSpeed * Time.fixedDeltaTime;
                    arms.Along = (way[i] - way[i - 1]).normalized;
                    Vector3 at = Vector3.Lerp(way[i - 1], way[i], Mathf.Clamp01(done / Mathf.Max(length, 0.01f)));
                    body.position = at;
                    player.transform.position = at;
                    body.linearVelocity = Vector3.zero;
                    // Resetting the last ground touch keeps the player treated as off the ground
                    // while hanging.
                    if (GroundTouch != null) GroundTouch.SetValue(player, 0f);
                    // Holding the air altitude at the current height means dropping off the rope
                    // counts no fall height from before.
                    if (AirAltitude != null) AirAltitude.SetValue(player, at.y);
                    if (look.sqrMagnitude > 0.01f) player.transform.rotation = Quaternion.LookRotation(look);
                    yield return new WaitForFixedUpdate();
                }
            }
            // The arm posing stops when the crossing ends or the player dies.
            if (arms != null) Destroy(arms);
            if (player != null)
            {
                body.linearVelocity = Vector3.zero;
                // Reset again so the drop at the far end counts only from here.
                if (AirAltitude != null) AirAltitude.SetValue(player, player.transform.position.y);
            }
            crossing = false;
        }
    }
}
