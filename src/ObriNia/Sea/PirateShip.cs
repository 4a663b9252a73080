/*
 * Drives one raider hull for a Valheim mod. Most lasting state sits in the hull's networked ZDO:
 * tier, style, crew slot ids, and flags such as aware, fight, captured, free and the harpoon keys.
 * Other peers read those flags. On the owning peer, Update runs Think every 0.2 s to pick a Mode
 * and to set a wished course and sail, and then steers that course clear of obstacles. Step, given
 * a time step, writes sail and rudder into the game's Ship by reflection, runs the game's own
 * control updates, and on the owner adds buoyancy, damping, wind, helm and harpoon-rope forces. A
 * harpoon runs StartHook, then the ThrowRoutine coroutine, then ThinkHook, which lands, pulls,
 * locks and ties the rope before Board sends the crew across. Non-owning peers only keep the
 * anchor, draw the rope and, if they own the held ship, lay it alongside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// Sits on a ship prefab beside the Ship, ZNetView, Rigidbody and WearNTear components that
    /// Awake fetches. Fields that are not restored from the ZDO in Awake start fresh on every peer
    /// and whenever the hull is loaded again.
    /// </summary>
    public sealed class PirateShip : MonoBehaviour
    {
        Ship ship;
        ZNetView view;
        Rigidbody body;
        WearNTear wear;
        /// <summary>
        /// Per-prefab numbers used for circling and turning: Ring, Cruise, Turn and OrbitHelm.
        /// </summary>
        HullProfile profile;
        /// <summary>
        /// Read from the ZDO in Awake, default 1. It scales ram damage through SeaTiers and appears
        /// in log lines.
        /// </summary>
        int tier;
        /// <summary>
        /// Style 1 in the ZDO: the hull comes alongside and uses the harpoon instead of ramming.
        /// </summary>
        bool alongsideFirst;
        /// <summary>
        /// Style 2 in the ZDO: the hull circles its target. Style 0 leaves both flags false, which
        /// gives the ramming hunter.
        /// </summary>
        bool circling;
        Mode mode;
        /// <summary>
        /// Time the current mode was entered. Away gives up after 15 s and Backoff after 7 s, both
        /// counted from here.
        /// </summary>
        float modeSince;
        /// <summary>
        /// Starts far in the past so the 3 s ram cooldown in OnCollisionEnter never blocks the
        /// first knock.
        /// </summary>
        float lastHit = -99f;
        /// <summary>
        /// Think runs at most every 0.2 s. BoardAtOnce sets this to 0 to force an immediate think.
        /// </summary>
        float nextThink;
        /// <summary>
        /// ShouldRelease is checked at most every 2 s.
        /// </summary>
        float nextRelease;
        /// <summary>
        /// -1 means "not idle". It is set only when no player ship is found anywhere in range, and
        /// ShouldRelease counts from it.
        /// </summary>
        float idleSince = -1f;
        int rams;
        Ship prey;
        /// <summary>
        /// This hull's own rudder, eased toward a target in Step and written into the Ship's
        /// private m_rudderValue.
        /// </summary>
        float rudderValue;
        /// <summary>
        /// Oar state kept between Trim calls, so the switch between sail and oars has a dead band.
        /// </summary>
        bool rowing;
        /// <summary>
        /// SmoothDamp state for the wind push; sailVelocity is the damper's rate term and must
        /// persist between calls.
        /// </summary>
        Vector3 sailForce;
        Vector3 sailVelocity;
        /// <summary>
        /// Boarding happens once per prey. Both fields reset when Think sees a different prey.
        /// </summary>
        bool boarded;
        Ship boardedPrey;

        /// <summary>
        /// The Ship's private m_speed, read and written as a Ship.Speed value.
        /// </summary>
        static readonly FieldInfo FSpeed = AccessTools.Field(typeof(Ship), "m_speed");
        /// <summary>
        /// Open delegates over the Ship's own private control routines. Each is null if the method
        /// lookup fails, and Step checks for null before calling.
        /// </summary>
        static readonly Action<Ship, float> UpdateControls =
            Bind(typeof(Action<Ship, float>), "UpdateControlls",
                 new[] { typeof(float) }) as Action<Ship, float>;
        static readonly Action<Ship, float, bool> UpdateSail =
            Bind(typeof(Action<Ship, float, bool>), "UpdateSail",
                 new[] { typeof(float), typeof(bool) }) as Action<Ship, float, bool>;
        static readonly Action<Ship, float, bool> UpdateRudder =
            Bind(typeof(Action<Ship, float, bool>), "UpdateRudder",
                 new[] { typeof(float), typeof(bool) }) as Action<Ship, float, bool>;
        /// <summary>
        /// Looks the method up by name and argument types. It returns null instead of throwing when
        /// nothing matches, so a missing method only turns off that one call.
        /// </summary>
        static Delegate Bind(Type type, string method, Type[] args)
        {
            var info = AccessTools.Method(typeof(Ship), method, args);
            return info == null ? null : Delegate.CreateDelegate(type, info);
        }
        static readonly FieldInfo FRudder = AccessTools.Field(typeof(Ship), "m_rudderValue");
        /// <summary>
        /// Wraps the Ship's private HaveControllingPlayer. Yielded, Think, Capture and InTheWay use
        /// it to tell whether a player holds the helm.
        /// </summary>
        static readonly Func<Ship, bool> Controlled =
            AccessTools.MethodDelegate<Func<Ship, bool>>(AccessTools.Method(typeof(Ship), "HaveControllingPlayer"));
        /// <summary>
        /// Hulls that are not freed. Awake and Update keep membership in step with the Free flag.
        /// Wrecked and HookedTogether walk this list.
        /// </summary>
        internal static readonly List<PirateShip> All = new List<PirateShip>();
        /// <summary>
        /// Every hull of this kind from Awake to OnDestroy, freed or not.
        /// </summary>
        internal static readonly List<PirateShip> Hulls = new List<PirateShip>();
        /// <summary>
        /// HalfWidth results keyed by prefab name and shared by all hulls, so each prefab is
        /// measured by raycasts only once.
        /// </summary>
        static readonly Dictionary<string, float> Widths = new Dictionary<string, float>();
        /// <summary>
        /// The course Think wishes for. Update copies it into steerDir and may turn that aside in
        /// Clear.
        /// </summary>
        Vector3 wantDir = Vector3.forward;
        Ship.Speed wantSail = Ship.Speed.Half;
        /// <summary>
        /// Fraction of the crew alive, 0 to 1, refreshed at the start of each think.
        /// </summary>
        float alive = 1f;
        /// <summary>
        /// False when no living crewman is seated, or when a player or nobody controls the hull.
        /// Step then stops the sail and centres the rudder.
        /// </summary>
        bool manned = true;
        /// <summary>
        /// The sail setting actually applied. Step copies wantSail into it only while manned, and
        /// then may force it to Stop.
        /// </summary>
        Ship.Speed sailSet = Ship.Speed.Half;

        // The harpoon rope: one throw, one rope, through the thrower's hand.
        const float HookReach = 8f;
        const float HookSnap = 11f;   // rope lost if they part beyond this before it holds
        const float HookPull = 6f;
        /// <summary>
        /// Seconds after the spear lands during which the rope pulls. Once the prey stays within
        /// reach that long, the rope locks and no longer snaps.
        /// </summary>
        const float HookLock = 6f;
        /// <summary>
        /// Seconds after a Snap before another throw is allowed.
        /// </summary>
        const float HookRetry = 10f;
        Ship hookPrey;
        /// <summary>
        /// Stays at float.MaxValue until the spear lands, so the pull fraction stays at 0 before
        /// that.
        /// </summary>
        float hookPullStart;
        /// <summary>
        /// Default slack. AttachRope replaces it with the Harpooned status effect's maximum line
        /// slack.
        /// </summary>
        float hookSlackMax = 0.3f;
        /// <summary>
        /// Up to four descriptions of hard contacts, gathered for the current 0.5 s diagnostic
        /// window.
        /// </summary>
        readonly List<string> diagTouches = new List<string>();
        float hookRetryAt;
        string trimText = "";
        /// <summary>
        /// -1 until the crew is found dead. Capture follows DeadFor seconds later.
        /// </summary>
        float deadSince = -1f;
        /// <summary>
        /// The course actually steered. Step turns the rudder toward it.
        /// </summary>
        Vector3 steerDir = Vector3.forward;
        /// <summary>
        /// When players left the deck during a player-started fight. The fight ends 3 s later if
        /// nobody returns.
        /// </summary>
        float deckEmptySince = -1f;
        float hookSide;          // +1 the spear waits under the other ship's right rail, -1 its left.
        /// <summary>
        /// Lateral distance across the prey's side axis at the moment of the throw. The hook
        /// standoff eases from this value to FinalLat.
        /// </summary>
        float hookLat0;
        /// <summary>
        /// Start of the throw attempt. ThrowRoutine resets it when the spear leaves and sets it to
        /// -99 on failure, so the timeouts in ThinkHook fire at once.
        /// </summary>
        float hookStart;
        /// <summary>
        /// Horizontal rope length, mast to rail, when the spear lands. It is the starting length
        /// for the pull and for the slack curve.
        /// </summary>
        float hookLen0;
        /// <summary>
        /// Time of the next five-second status log line.
        /// </summary>
        float nextStatus;
        /// <summary>
        /// The hook advances through thrown, then landed, then locked. Snap and DropHook clear all
        /// three together.
        /// </summary>
        bool hookThrown;
        bool hookLanded;
        bool hookLocked;
        /// <summary>
        /// Summed crew health from the last FeelCrew. -1 means no earlier sum, so the first reading
        /// cannot raise an alarm.
        /// </summary>
        float crewHealth = -1f;
        string circleText = "";
        float hookHitSeen = -1f;
        /// <summary>
        /// True while the game's LineConnect rope is attached. DrawRope then hides the hand-drawn
        /// line.
        /// </summary>
        bool ropeReal;
        /// <summary>
        /// True when this hull heads against the prey's direction of travel. AlongsideCourse then
        /// lies alongside facing the other way and does not match the prey's speed.
        /// </summary>
        bool counter;
        bool counterSet;
        LineConnect lineConnect;
        /// <summary>
        /// Per crew id, the time a follow order takes effect. The same man is not ordered again
        /// within 3 s of that.
        /// </summary>
        readonly Dictionary<ZDOID, float> followOrdered = new Dictionary<ZDOID, float>();

        // Lying parallel beside a held ship: both lose their way.
        const float TiedDecel = 1.5f;
        /// <summary>
        /// The keels count as parallel within this many degrees. HullAngle folds opposite headings,
        /// so this also covers ships lying nose to tail.
        /// </summary>
        const float ParallelMax = 10f;
        /// <summary>
        /// TurnToParallel caps its yaw rate at this many rad/s and uses the same figure as its yaw
        /// acceleration. The gain turns a heading error in radians into a wished rate.
        /// </summary>
        const float ParallelTurnRate = 0.12f;
        const float ParallelTurnGain = 0.8f;
        const float RowingRudderMax = 0.5f;
        /// <summary>
        /// Set once the hulls are drawn together and parallel. It stops the sail, holds the rudder
        /// at centre and turns off course avoidance until Snap or DropHook.
        /// </summary>
        bool tied;

        // What other forces move this hull through the boarding battle?
        Vector3 diagEndVelocity;
        Vector3 diagOwnDv;   // what our own forces set this hull up to accelerate
        /// <summary>
        /// Velocity change over the current 0.5 s window that gravity and this hull's own forces do
        /// not explain.
        /// </summary>
        Vector3 diagUnexplained;
        bool diagHaveEnd;
        float diagWindowEnd;
        float diagNextLog;
        float diagNextWait;
        /// <summary>
        /// Log lines written so far. DiagEnd stops logging after 120.
        /// </summary>
        int diagLines;
        float diagTouchImpulse;

        /// <summary>
        /// Child transform the game's LineConnect finds by AnchorName to tie the far end of the
        /// rope. KeepAnchor places it on every peer from the ZDO.
        /// </summary>
        Transform anchor;
        const string AnchorName = "SeaHarpoonAnchor";
        /// <summary>
        /// The chosen rail point on the prey, in the prey's local space, so it moves with that
        /// hull.
        /// </summary>
        Vector3 hookLocal;
        /// <summary>
        /// The mast tie point in this hull's local space, mirrored in the ZDO as minex, miney and
        /// minez.
        /// </summary>
        Vector3 hookMine;
        GameObject hookSpear;
        LineRenderer rope;
        /// <summary>
        /// One material shared by every hand-drawn rope, created on first use.
        /// </summary>
        static Material ropeMaterial;

        // What has been heard and where the ship is going.
        const float Guard = 30f;
        const float DeadFor = 2f;
        /// <summary>
        /// Look-ahead distance in metres for Blocked: the length of the sphere cast and the
        /// furthest depth probe.
        /// </summary>
        const float Look = 30f;
        const float Shallow = 2f;
        /// <summary>
        /// Clear tries 15, 30, 45, 60, 75 and 90 degrees, which is six turns on each side of the
        /// wished course.
        /// </summary>
        const int TurnStep = 15;
        const int TurnMost = 90;
        /// <summary>
        /// Physics layer mask for Blocked, built on first use and shared by all hulls.
        /// </summary>
        static int solidMask;
        float nextAvoidLog;
        /// <summary>
        /// The sea event this hull belongs to. 0 means none, which turns off GoesHome and makes the
        /// hull eligible for release.
        /// </summary>
        int eventIndex;
        /// <summary>
        /// The spawn point from the ZDO. Roaming circles it and the return trip heads back to it.
        /// </summary>
        Vector3 start;
        Vector3 heardAt;
        bool aware;
        /// <summary>
        /// Set in the ZDO. A hunter is always aware, and without prey it heads for the closest
        /// player.
        /// </summary>
        bool hunter;
        float born;
        /// <summary>
        /// The hull steers for heardAt until this time. A fresh noise sets it Searches seconds
        /// ahead.
        /// </summary>
        float heardUntil;
        /// <summary>
        /// Past this distance from start, Roam heads straight back. RoamCircle is the radius Roam
        /// circles at. Step also uses RoamCircle as the angle, in degrees, that gives full rudder.
        /// </summary>
        const float RoamRing = 60f;
        const float RoamCircle = 45f;
        const float Searches = 50f;   // How long a noise keeps the ship coming back to it.
        Player swimmer;
        /// <summary>
        /// Alongside hulls stop their sail within this many metres of a swimmer.
        /// </summary>
        const float SwimmerStop = 12f;
        /// <summary>
        /// CircleCourse counts the hull as on its circle within ring × 1.3. Beyond that it makes
        /// for the circle at full sail.
        /// </summary>
        const float OnOrbit = 1.3f;
        /// <summary>
        /// Circling direction, +1 or -1. 0 means not yet chosen.
        /// </summary>
        int orbit;
        bool onOrbit;
        /// <summary>
        /// Until this time, a ramming hunter keeps hunting even when it cannot turn onto its
        /// target.
        /// </summary>
        float huntCommitUntil;
        /// <summary>
        /// Expected arrival time of the thrown spear plus 0.15 s. At this point ThinkHook lands the
        /// spear even without a recorded hit.
        /// </summary>
        float hookArriveAt;
        /// <summary>
        /// Target water gap in metres between the hulls when tied. HullGapDone is the largest gap
        /// that still counts as drawn together.
        /// </summary>
        const float HullGap = 0.2f;
        const float HullGapDone = 0.5f;
        /// <summary>
        /// Rail points on each side of the prey, found by PreyRail when the throw starts. The has
        /// flags say whether each one was found.
        /// </summary>
        Vector3 hookRight;
        Vector3 hookLeft;
        bool hasRight;
        bool hasLeft;
        float nextFollow;

        /// <summary>
        /// Reports the target position for callers outside this class: a swimmer first, then the
        /// hooked ship while hooking, else the current prey. It returns false when there is none.
        /// </summary>
        internal bool PreyAt(out Vector3 at)
        {
            at = Vector3.zero;
            if (swimmer)
            {
                at = swimmer.transform.position;
                return true;
            }

            var p = mode == Mode.Hook && hookPrey ? hookPrey : prey;
            if (p == null) return false;
            at = p.transform.position;
            return true;
        }

        /// <summary>
        /// Creates the anchor child on first use, then only moves it.
        /// </summary>
        void PlaceAnchor(Vector3 local)
        {
            if (anchor == null)
            {
                var go = new GameObject(AnchorName);
                go.transform.SetParent(transform, false);
                anchor = go.transform;
            }
            anchor.localPosition = local;
        }
        /// <summary>
        /// Runs on every peer each frame. While the ZDO names a hook prey, it sets the anchor from
        /// the owner's saved mast point, so the rope end matches on every peer.
        /// </summary>
        void KeepAnchor()
        {
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || zdo.GetZDOID(SeaNames.Key("hookprey")).IsNone()) return;
            PlaceAnchor(new Vector3(zdo.GetFloat(SeaNames.Key("minex"), 0f),
                                    zdo.GetFloat(SeaNames.Key("miney"), 1f),
                                    zdo.GetFloat(SeaNames.Key("minez"), 0f)));
        }

        /// <summary>
        /// True only on the peer that owns this hull's ZDO. Thinking and forces run only there.
        /// </summary>
        internal bool Owner => view != null && view.IsValid() && view.IsOwner();
        /// <summary>
        /// True while the view is valid and at least one listed crewman is alive.
        /// </summary>
        internal bool CrewAlive => view != null && view.IsValid() && Alive() > 0f;
        /// <summary>
        /// One-line summary that Think logs every 5 s: mode, prey, crew percentage, rams, sail,
        /// rudder, speed, wind and sail trim.
        /// </summary>
        internal string Status() =>
            Utils.GetPrefabName(gameObject) + " tier " + tier + ": " + mode
            + (prey != null ? " after " + Utils.GetPrefabName(prey.gameObject) : ", no prey")
            + ", crew " + Mathf.RoundToInt(alive * 100f) + "%"
            + ", rams " + rams + ", sail " + sailSet + ", rudder " + rudderValue.ToString("0.00")
            + ", " + (body != null ? body.linearVelocity.magnitude.ToString("0.0") : "?") + " m/s"
            + ", wind " + (EnvMan.instance != null ? EnvMan.instance.GetWindIntensity().ToString("0.00") : "?")
            + ", " + trimText
            + (circling ? ", " + circleText : "")
            + (manned ? "" : ", NOBODY AT THE HELM");
        /// <summary>
        /// Reads tier, style, event, start point and flags from the ZDO and picks the opening mode:
        /// Circle for style 2, Alongside for style 1, else Hunt. Freed hulls join Hulls but not
        /// All. Subscribes to its own destruction and registers the wreck RPC when the view is
        /// valid.
        /// </summary>
        void Awake()
        {
            ship = GetComponent<Ship>(); view = GetComponent<ZNetView>(); body = GetComponent<Rigidbody>();
            wear = GetComponent<WearNTear>();
            var zdo = view != null ? view.GetZDO() : null;
            tier = zdo != null ? zdo.GetInt(SeaNames.Key("tier"), 1) : 1;
            var style = zdo != null ? zdo.GetInt(SeaNames.Key("style"), 0) : 0;
            alongsideFirst = style == 1;
            circling = style == 2;
            var name = Utils.GetPrefabName(gameObject);
            profile = HullProfile.Named(name);
            mode = circling ? Mode.Circle : alongsideFirst ? Mode.Alongside : Mode.Hunt;
            modeSince = Time.time;
            Hulls.Add(this);
            if (!Free)
            {
                All.Add(this);  // A freed ship pays for no further thought at all.
                SeaStraumr.Ensure();
                SeaDiag.Ensure();
            }
            // An event index of 0 means the hull belongs to no event.
            eventIndex = zdo != null ? zdo.GetInt(SeaKeys.Event, 0) : 0;
            // Falls back to the current position when no start point was saved.
            start = zdo != null ? zdo.GetVec3(SeaKeys.Start, transform.position) : transform.position;
            aware = zdo != null && zdo.GetInt(SeaNames.Key("aware"), 0) == 1;
            hunter = zdo != null && zdo.GetInt(SeaNames.Key("hunter"), 0) == 1;
            born = Time.time;
            if (wear != null) wear.m_onDestroyed += OnHullDestroyed;
            // Registered only if the view is valid at Awake.
            if (view != null && view.IsValid())
                view.Register<ZDOID>(WreckedRpc, PreyWrecked);
        }

        /// <summary>
        /// The ZDO "fight" flag. While it is 1, Step drops the sail, centres the rudder and bleeds
        /// speed, and OnCollisionEnter does no ram damage.
        /// </summary>
        bool Fight() => view != null && view.IsValid() && view.GetZDO().GetInt(SeaNames.Key("fight"), 0) == 1;
        /// <summary>
        /// Leaves both lists and reports the hull's position to the wreck watch. Destroying the
        /// spear is wrapped in a try so errors during teardown are swallowed.
        /// </summary>
        void OnDestroy() {
            All.Remove(this);
            Hulls.Remove(this);
            SeaWreckWatch.HullGone(transform.position);
            try { if (hookSpear != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(hookSpear); }
            catch (Exception) { }
        }

        /// <summary>
        /// A pirate hull that is not freed. A captured and freed hull returns false and can then be
        /// prey for other pirates.
        /// </summary>
        internal static bool Is(Ship ship)
        {
            if (ship == null) return false;
            var view = ship.GetComponent<ZNetView>();
            return view != null && view.IsValid()
                && view.GetZDO().GetInt(SeaNames.Key("pirate"), 0) == 1
                && view.GetZDO().GetInt(SeaKeys.Free, 0) != 1;
        }
        /// <summary>
        /// True for a marked pirate hull that still has a living crewman, in slots 0 to 4, within
        /// Guard metres of its float box centre. It uses the loaded instance's position when there
        /// is one, else the position stored in the crewman's ZDO.
        /// </summary>
        internal static bool Guarded(Ship ship)
        {
            if (!HasMark(ship)) return false;
            if (ZDOMan.instance == null) return false;
            var zdo = ship.GetComponent<ZNetView>().GetZDO();
            var f = ship.m_floatCollider;
            var center = f != null ? f.transform.TransformPoint(f.center) : ship.transform.position;
            for (int i = 0; i < 5; i++)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i));
                if (id.IsNone()) continue;
                var crew = ZDOMan.instance.GetZDO(id);
                if (crew == null || crew.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                var p = go != null ? go.transform.position : crew.GetPosition();
                if (Vector3.Distance(p, center) <= Guard) return true;
            }
            return false;
        }

        /// <summary>
        /// The pirate mark alone, whether freed or not.
        /// </summary>
        internal static bool HasMark(Ship ship)
        {
            var view = ship != null ? ship.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid()
                && view.GetZDO().GetInt(SeaNames.Key("pirate"), 0) == 1;
        }
        internal bool Taken => view != null && view.IsValid() && view.GetZDO().GetInt(SeaKeys.Captured, 0) == 1;
        bool Free => view != null && view.IsValid() && view.GetZDO().GetInt(SeaKeys.Free, 0) == 1;
        /// <summary>
        /// Freed, or a player holds the helm. Such a hull does no ramming.
        /// </summary>
        internal bool Yielded => Free || Controlled(ship);

        /// <summary>
        /// True if any listed crewman is alive and not flagged "off".
        /// </summary>
        bool CrewAboard()
        {
            var zdo = view.GetZDO();
            for (int i = 0; i < 5; i++)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i));
                if (id.IsNone()) continue;
                var crew = ZDOMan.instance.GetZDO(id);
                if (crew == null || crew.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
                if (crew.GetInt(SeaNames.Key("off"), 0) == 1) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs once: later calls see Taken and return. It marks the hull captured and persistent,
        /// clears the event and return flags so GoesHome stops acting, and also makes persistent
        /// those crew ZDOs this peer owns.
        /// </summary>
        void Take(string why)
        {
            if (Taken) return;
            var zdo = view.GetZDO();
            zdo.Set(SeaKeys.Captured, 1);
            zdo.Persistent = true;
            zdo.Set(SeaKeys.Event, 0);
            zdo.Set(SeaKeys.Return, 0);
            eventIndex = 0;
            for (int i = 0; i < 5; i++)
            {
                var crewId = zdo.GetZDOID(SeaNames.Key("crew" + i));
                var crew = crewId.IsNone() ? null : ZDOMan.instance.GetZDO(crewId);
                if (crew != null && crew.IsOwner()) crew.Persistent = true;
            }
            SeaEventNet.Captured(zdo.m_uid);
            SeaLog.Info("pirates: the " + Utils.GetPrefabName(gameObject) + " is taken (" + why
                + "): she stays while a player is within " + 1000f.ToString("0") + " m.");
        }

        /// <summary>
        /// Runs once the whole crew has been dead for DeadFor seconds. It lets go of the hook and
        /// ends fight and awareness. Unless a player holds the helm, it also stops the sail and
        /// centres the rudder. It then marks the hull taken and freed and drops any contract cargo.
        /// </summary>
        void Capture()
        {
            DropHook();
            var zdo = view.GetZDO();
            zdo.Set(SeaNames.Key("fight"), 0);
            zdo.Set(SeaNames.Key("aware"), 0);
            if (!Controlled(ship))
            {
                sailSet = Ship.Speed.Stop;
                rudderValue = 0f;
                FSpeed.SetValue(ship, Ship.Speed.Stop);
                FRudder.SetValue(ship, 0f);
            }
            Take("the whole crew is dead");
            zdo.Set(SeaKeys.Free, 1);
            DropContractCargo();
        }

        /// <summary>
        /// The owner turns the helm toward steerDir: rudder target = signed heading error / 45°,
        /// clamped to ±1, or ±0.5 when rowing. A 30° error gives 0.67. The rudder eases toward it
        /// at m_rudderSpeed, scaled from 0.5 to 1 by how far it is already over. It always returns
        /// true.
        /// </summary>
        internal bool Step(float dt)
        {
            if (ship == null || body == null || ship.m_floatCollider == null) return true;
            var owner = Owner;
            if (owner)
            {
                DiagBegin(dt);
                if (manned)
                {
                    sailSet = wantSail;
                    var rel = Vector3.SignedAngle(SeaWater.Flat(ship.transform.forward), steerDir, Vector3.up);
                    // On Slow the rudder is limited to half travel.
                    var limit = sailSet == Ship.Speed.Slow ? 0.5f : 1f;
                    var rudder = Mathf.Clamp(rel / RoamCircle, -limit, limit);
                    rudderValue = Mathf.MoveTowards(rudderValue, rudder,
                        ship.m_rudderSpeed * Mathf.Lerp(0.5f, 1f, Mathf.Abs(rudderValue)) * dt);
                }
                var fight = Fight();
                var quit = !manned;
                var pinned = mode == Mode.Hook && hookLocked;
                // Tied, fighting, unmanned or locked: the sail is forced to Stop and the rudder
                // drifts back to centre. Only fighting or unmanned hulls also bleed speed
                // directly.
                if (tied || fight || quit || pinned) sailSet = Ship.Speed.Stop;
                if (tied || fight || quit || pinned) rudderValue = Mathf.MoveTowards(rudderValue, 0f, ship.m_rudderSpeed * dt);
                if (fight || quit) LoseWay(body, dt);
                FSpeed.SetValue(ship, sailSet);
                FRudder.SetValue(ship, rudderValue);
            }
            // The game's own control updates run on every peer, owner or not. UpdateRudder is told
            // the hull is rowing when the sail is on Slow.
            if (UpdateControls != null) UpdateControls(ship, dt);
            if (UpdateSail != null) UpdateSail(ship, dt, false);
            if (UpdateRudder != null) UpdateRudder(ship, dt, sailSet == Ship.Speed.Slow);
            // A non-owner only helps lay a held ship alongside when it owns that ship.
            if (!owner) { DrawMine(dt); return true; }
            Float(dt);
            if (mode == Mode.Hook) HookTick(dt);
            DiagEnd(dt);
            return true;
        }
        /// <summary>
        /// Works out how much the velocity changed since the last DiagEnd that gravity and this
        /// hull's own recorded dv do not account for. Nothing is measured until one DiagEnd has
        /// run, and nothing while diagnostics are paused.
        /// </summary>
        void DiagBegin(float dt)
        {
            if (SeaDiag.Paused || !diagHaveEnd) { diagOwnDv = Vector3.zero; return; }
            var gravity = body.useGravity ? Physics.gravity * dt : Vector3.zero;
            diagUnexplained += body.linearVelocity - diagEndVelocity - diagOwnDv - gravity;
            diagOwnDv = Vector3.zero;
        }
        /// <summary>
        /// Closes 0.5 s windows. It logs at most once a second and at most 120 lines in all, and
        /// only when the unexplained change is at least 1 m/s sideways or 3 m/s vertically. The
        /// push is given in the hull's own frame: along, side and up.
        /// </summary>
        void DiagEnd(float dt)
        {
            if (SeaDiag.Paused) return;
            diagEndVelocity = body.linearVelocity; diagHaveEnd = true;
            if (Time.time < diagWindowEnd) return;
            diagWindowEnd = Time.time + 0.5f;
            var push = diagUnexplained; diagUnexplained = Vector3.zero;
            var touch = diagTouchImpulse;
            var touched = diagTouches.Count > 0 ? string.Join("; ", diagTouches.ToArray()) : "nothing touched the hull";
            diagTouches.Clear(); diagTouchImpulse = 0f;
            if (diagLines >= 120) return;
            if (Time.time < diagNextLog) return;
            var level = new Vector3(push.x, 0f, push.z);
            if (level.magnitude < 1f && Mathf.Abs(push.y) < 3f) return;
            diagNextLog = Time.time + 1f; diagLines++;
            var local = ship.transform.InverseTransformDirection(push);
            SeaLog.Info("diag PUSH: " + Utils.GetPrefabName(gameObject) + " " + mode
                + (manned ? "" : ", nobody at the helm")
                + (Fight() ? ", fight" : "") + (tied ? ", tied" : "")
                + " | velocity gained that nothing of ours explains in 0.5 s: along "
                + local.z.ToString("0.00") + ", side " + local.x.ToString("0.00")
                + ", up " + push.y.ToString("0.00") + " m/s"
                + " | hull " + body.linearVelocity.magnitude.ToString("0.0") + " m/s"
                + " | strongest touch " + touch.ToString("0") + " Ns"
                + " | touched: " + touched);
        }
        /// <summary>
        /// Records the strongest contact impulse in the window, and describes at most four contacts
        /// of 50 Ns or more.
        /// </summary>
        void DiagTouch(Collision c)
        {
            if (SeaDiag.Paused || c == null || c.collider == null) return;
            var impulse = c.impulse.magnitude;
            if (impulse > diagTouchImpulse) diagTouchImpulse = impulse;
            if (impulse < 50f || diagTouches.Count >= 4) return;
            var col = c.collider;
            var attached = col.attachedRigidbody != null ? col.attachedRigidbody.name : "no body";
            diagTouches.Add(col.name + " L" + LayerMask.LayerToName(col.gameObject.layer)
                + " of " + attached + " " + impulse.ToString("0")
                + " Ns, relative speed " + c.relativeVelocity.magnitude.ToString("0.0"));
        }
        void OnCollisionStay(Collision c) { DiagTouch(c); }

        /// <summary>
        /// Debug text toward the hook prey or prey: distance, bearing, the helm's wished angle,
        /// keel angle and gap.
        /// </summary>
        internal string DiagText()
        {
            var ahead = mode == Mode.Hook && hookPrey != null ? hookPrey : prey;
            if (ahead == null) return "no prey";
            var to = ahead.transform.position - transform.position; to.y = 0f;
            var bearing = Vector3.SignedAngle(SeaWater.Flat(ship.transform.forward), to, Vector3.up);
            var wished = Vector3.SignedAngle(SeaWater.Flat(ship.transform.forward), wantDir, Vector3.up);
            return "prey " + to.magnitude.ToString("0") + " m, bearing " + bearing.ToString("0")
                + " deg, helm wants " + wished.ToString("0") + " deg"
                + ", keels " + HullAngle(ahead).ToString("0") + " deg off parallel"
                + ", gap " + Gap(ahead).ToString("0.0") + " m";
        }
        /// <summary>
        /// Angle between the keels, folded to 0 to 90, so heading either way counts the same. For
        /// example, 170° becomes 10°.
        /// </summary>
        float HullAngle(Ship other)
        {
            var off = Vector3.Angle(SeaWater.Flat(ship.transform.forward),
                                    SeaWater.Flat(other.transform.forward));
            return Mathf.Min(off, 180f - off);
        }

        /// <summary>
        /// The owner's own buoyancy and handling. It samples the water at the centre of mass and at
        /// the four ends of the float box. It lifts toward the mean level, damps motion, adds a
        /// lift at each corner, then the wind, the helm and, when rowing, the oars. Impulses scale
        /// by dt × 50, and each dv it sets up is added to diagOwnDv.
        /// </summary>
        void Float(float dt)
        {
            var f = ship.m_floatCollider;
            var centerOfMass = body.worldCenterOfMass;
            var t = f.transform; var size = f.size;
            var pos = t.position; var fw = t.forward; var right = t.right;
            Vector3 f1 = pos + fw * size.z * 0.5f, f2 = pos - fw * size.z * 0.5f;
            Vector3 s1 = pos - right * size.x * 0.5f, s2 = pos + right * size.x * 0.5f;
            var water = Water(centerOfMass);
            var waterLeft = Water(s1); var waterRight = Water(s2);
            var waterForward = Water(f1); var waterBack = Water(f2);
            if (water < -5000f) return;  // No wave height known here: keep what we have.
            var level = (water + waterLeft + waterRight + waterForward + waterBack) / 5f;
            var diff = centerOfMass.y - level - ship.m_waterLevelOffset;
            // A hull standing higher than the Ship's disable level above the water gets no forces
            // at all that step, including sail and helm.
            if (diff > ship.m_disableLevel) return;
            const float PiratesScrewsUpLuck = 50f;
            body.WakeUp();
            var dtPirates = dt * PiratesScrewsUpLuck;
            // 0 at rest depth, rising to 1 when the hull is m_forceDistance or more away from it.
            // The Max guards against a zero distance.
            var mul = Mathf.Clamp01(Mathf.Abs(diff) / Mathf.Max(0.01f, ship.m_forceDistance));
            body.AddForceAtPosition(Vector3.up * ship.m_force * mul * (body.mass * dtPirates), centerOfMass, ForceMode.Impulse);
            diagOwnDv += Vector3.up * (ship.m_force * mul * dtPirates);
            var vel = body.linearVelocity;
            var right2 = ship.transform.right; var forward = ship.transform.forward;
            var foV = Vector3.Dot(vel, forward); var leftV = Vector3.Dot(vel, right2);
            // Quadratic damping along each axis, each term capped at 1 m/s per step. The check
            // below ensures damping can only slow the hull, never speed it up.
            var uD = vel.y * vel.y * Mathf.Sign(vel.y) * ship.m_damping * mul;
            var fD = foV * foV * Mathf.Sign(foV) * ship.m_dampingForward * mul;
            var lD = leftV * leftV * Mathf.Sign(leftV) * ship.m_dampingSideway * mul;
            vel.y -= Mathf.Clamp(uD, -1f, 1f); vel -= forward * Mathf.Clamp(fD, -1f, 1f);
            vel -= right2 * Mathf.Clamp(lD, -1f, 1f);
            if (vel.magnitude > body.linearVelocity.magnitude) vel = vel.normalized * body.linearVelocity.magnitude;
            body.linearVelocity = vel;
            body.angularVelocity -= body.angularVelocity * ship.m_angularDamping * mul;
            // Each corner lifts by the square of 0.15 × its water depth, keeping the sign. A depth
            // of 2 m gives 0.09. The cap of 0.25 is reached at about 3.3 m.
            var c1 = Corner(waterForward - f1.y); var c2 = Corner(waterBack - f2.y);
            var c3 = Corner(waterLeft - s1.y); var c4 = Corner(waterRight - s2.y);
            body.AddForceAtPosition(Vector3.up * body.mass * c1 * dtPirates, f1, ForceMode.Impulse);
            body.AddForceAtPosition(Vector3.up * body.mass * c2 * dtPirates, f2, ForceMode.Impulse);
            body.AddForceAtPosition(Vector3.up * body.mass * c3 * dtPirates, s1, ForceMode.Impulse);
            body.AddForceAtPosition(Vector3.up * body.mass * c4 * dtPirates, s2, ForceMode.Impulse);
            diagOwnDv += Vector3.up * ((c1 + c2 + c3 + c4) * dtPirates);
            // Full sail uses all the wind push, Half uses half, and Slow or Stop use none.
            var sails = sailSet == Ship.Speed.Full ? 1f : sailSet == Ship.Speed.Half ? 0.5f : 0f;
            var push = SailForce(sails);
            body.AddForceAtPosition(push * body.mass, centerOfMass + ship.transform.up * ship.m_sailForceOffset, ForceMode.Impulse);
            diagOwnDv += push;
            var turnCenter = ship.transform.position + ship.transform.forward * ship.m_stearForceOffset;
            // While circling on its ring, the helm force is scaled by the profile's OrbitHelm.
            var helmOrbit = onOrbit ? profile.OrbitHelm : 1f;
            body.AddForceAtPosition(body.mass * (foV * ship.m_stearVelForceFactor * helmOrbit)
                * (0f - rudderValue) * dt * right2, turnCenter, ForceMode.Impulse);
            diagOwnDv += right2 * (foV * ship.m_stearVelForceFactor * helmOrbit * (0f - rudderValue) * dt);
            // On oars, forward thrust falls with rudder travel and is gone at full rudder. A
            // sideways helm force is added at the steering point.
            if (sailSet == Ship.Speed.Slow)
            {
                var backward = forward * (ship.m_backwardForce * (1f - Mathf.Abs(rudderValue)))
                             + right2 * (ship.m_stearForce * helmOrbit * (0f - rudderValue));
                body.AddForceAtPosition(backward * (body.mass * dt), turnCenter, ForceMode.Impulse);
                diagOwnDv += backward * dt;
            }
        }

        // The wind push on the sail, smoothed toward whatever the weather now asks for.
        Vector3 SailForce(float size)
        {
            var env = EnvMan.instance;
            if (env == null) return Vector3.zero;
            var wind = ship.GetWindAngleFactor() * Mathf.Lerp(0.25f, 1f, env.GetWindIntensity());
            var target = Vector3.Normalize(env.GetWindDir() + ship.transform.forward)
                       * (wind * ship.m_sailForceFactor * size * SeaSettings.PirateSpeed);
            sailForce = Vector3.SmoothDamp(sailForce, target, ref sailVelocity, 1f, 99f);
            return sailForce;
        }

        /// <summary>
        /// Signed quadratic response with a magnitude capped at 0.25.
        /// </summary>
        static float Corner(float d) { var a = Mathf.Clamp(d * 0.15f, -0.5f, 0.5f); return Mathf.Sign(a) * Mathf.Abs(a * a); }
        /// <summary>
        /// Water surface height at a point. Float treats anything below -5000 as unknown.
        /// </summary>
        static float Water(Vector3 p) => Floating.GetLiquidLevel(p, 1f, LiquidType.Water);

        /// <summary>
        /// Every peer keeps list membership, the anchor, the rope and any boarding hand-over up to
        /// date. Only the owner then thinks, every 0.2 s. onOrbit is cleared before each think, so
        /// only CircleCourse can set it. Course avoidance is skipped for unmanned, Lost or tied
        /// hulls. If it throws, the wished course is steered as is.
        /// </summary>
        void Update()
        {
            // A freed hull leaves All, and its hand rope is hidden on the frame it leaves.
            if (Free) { if (All.Remove(this) && rope != null) rope.enabled = false; }
            else if (!All.Contains(this)) All.Add(this);
            KeepAnchor();
            DrawRope();
            BoardAtOnce();
            if (!Owner || Time.time < nextThink) return;
            nextThink = Time.time + 0.2f;
            onOrbit = false;
            Think();
            steerDir = wantDir;
            if (manned && mode != Mode.Lost && !tied)
            {
                try { steerDir = Clear(wantDir); }
                catch (Exception e) { SeaLog.Limited("sea.pirates.avoid",
                    "pirates: looking for a clear course failed: " + e.Message); }
            }
        }

        // Turns the wished course aside in steps, right or left, until the way ahead is clear.
        Vector3 Clear(Vector3 want)
        {
            want = SeaWater.Flat(want);
            if (!Blocked(want)) return want;
            var ahead = SeaWater.Flat(ship.transform.forward);
            for (int turn = TurnStep; turn <= TurnMost; turn += TurnStep)
            {
                var right = Quaternion.Euler(0f, turn, 0f) * want;
                var left = Quaternion.Euler(0f, -turn, 0f) * want;
                var rightOpen = !Blocked(right);
                var leftOpen = !Blocked(left);
                if (!rightOpen && !leftOpen) continue;
                var goRight = rightOpen && (!leftOpen || Vector3.Angle(ahead, right) <= Vector3.Angle(ahead, left));
                if (Time.time >= nextAvoidLog)
                {
                    nextAvoidLog = Time.time + 5f;
                    SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " keeps clear: " + turn
                        + " deg to the " + (goRight ? "right" : "left") + " of her course.");
                }
                return goRight ? right : left;
            }
            return want;
        }

        // Whether something solid or shallow water lies on the course within the look-ahead.
        bool Blocked(Vector3 course)
        {
            if (solidMask == 0)
                solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "item");
            var f = ship.m_floatCollider;
            var halfLength = f.size.z * 0.5f * Mathf.Abs(f.transform.lossyScale.z);
            var halfBeam = HalfBeam(ship);
            var bow = f.transform.TransformPoint(f.center) + course * halfLength;
            // The cast starts just above the sea surface, whatever the hull's pitch.
            bow.y = SeaWater.Level + 0.5f;
            foreach (var hit in Physics.SphereCastAll(bow, halfBeam, course, Look, solidMask, QueryTriggerInteraction.Ignore))
                if (InTheWay(hit.collider)) return true;
            var side = Vector3.Cross(Vector3.up, course);
            for (float ahead = 5f; ahead <= Look; ahead += 5f)
            {
                for (int lane = -1; lane <= 1; lane++)
                {
                    var point = bow + course * ahead + side * (halfBeam * lane);
                    float height;
                    if (!Heightmap.GetHeight(point, out height))
                    {
                        if (SeaWater.Depth(point.x, point.z) < Shallow) return true;
                    }
                    else if (SeaWater.Level - height < Shallow) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ignores this hull's own colliders. Alongside hulls avoid every ship except their prey
        /// and hook prey. Circling hulls avoid every ship. Ramming hulls avoid only ships
        /// RowanFisher.Is accepts and drifting pirate hulls (no player at the helm, no player
        /// aboard), and never their prey. Leviathans block. Characters, gibbers, terrain, birds,
        /// projectiles and item drops do not. Anything else solid blocks.
        /// </summary>
        bool InTheWay(Collider c)
        {
            if (c == null || c.attachedRigidbody == body || c.transform.IsChildOf(transform)) return false;
            var other = c.GetComponentInParent<Ship>();
            if (other != null)
            {
                if (other == ship) return false;
                if (alongsideFirst) return other != prey && other != hookPrey;
                if (circling) return true;
                return (RowanFisher.Is(other) || (Is(other) && !Controlled(other) && !other.HasPlayerOnboard()))
                    && other != prey;
            }
            if (c.GetComponentInParent<Leviathan>() != null) return true;
            if (c.GetComponentInParent<Character>() != null || c.GetComponentInParent<Gibber>() != null
                || c.GetComponentInParent<Heightmap>() != null) return false;
            if (c.GetComponentInParent<RandomFlyingBird>() != null || c.GetComponentInParent<Projectile>() != null) return false;
            return c.GetComponentInParent<ItemDrop>() == null;
        }

        // A client chosen to board the crew takes the hull over at once.
        void BoardAtOnce()
        {
            if (view == null || !view.IsValid() || view.IsOwner() || ZDOMan.instance == null) return;
            var zdo = view.GetZDO();
            if (zdo.GetInt(SeaNames.Key("pending"), 0) != 1 || zdo.HasOwner()
                || zdo.GetLong(SeaNames.Key("boarder"), 0L) != ZDOMan.GetSessionID()) return;
            if (Time.time - born < 0.5f) return;
            view.ClaimOwnership();
            nextThink = 0f;
        }

        /// <summary>
        /// The local player counts only when standing on this ship. Another player inside the boat
        /// counts at once on most hulls. On the Drakkar, a ray cast 1.15 m down from 0.35 m above
        /// their feet must hit this ship's vehicle collider.
        /// </summary>
        bool PlayerOnDeck()
        {
            if (!ship.HasPlayerOnboard()) return false;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || !ship.IsPlayerInBoat(player)) continue;
                if (player.GetStandingOnShip() == ship) return true;
                if (player == Player.m_localPlayer) continue;
                if (profile != HullProfile.Drakkar) return true;
                RaycastHit hit;
                if (Physics.Raycast(player.transform.position + Vector3.up * 0.35f, Vector3.down, out hit, 1.15f,
                        LayerMask.GetMask("vehicle"), QueryTriggerInteraction.Ignore)
                    && hit.collider.GetComponentInParent<Ship>() == ship) return true;
            }
            return false;
        }

        /// <summary>
        /// Sight and hearing ranges in metres, chosen by the other ship's prefab name. Any other
        /// prefab gets 90 and 140.
        /// </summary>
        static void Senses(Ship other, out float sight, out float hearing)
        {
            var name = Utils.GetPrefabName(other.gameObject);
            if (name == "Raft") { sight = 70f; hearing = 110f; return; }
            if (name == "Karve") { sight = 80f; hearing = 120f; return; }
            if (name == "VikingShip_Ashlands") { sight = 100f; hearing = 150f; return; }
            sight = 90f; hearing = 140f;
        }

        /// <summary>
        /// Hearing scale by the other ship's speed setting: Full 1, Half 0.7, Stop 0, anything else
        /// 0.35. A Karve on Half is heard within 120 × 0.7 = 84 m.
        /// </summary>
        static float Noise(Ship other)
        {
            switch (other.GetSpeedSetting())
            {
                case Ship.Speed.Full: return 1f;
                case Ship.Speed.Half: return 0.7f;
                case Ship.Speed.Stop: return 0f;
                default: return 0.35f;
            }
        }

        /// <summary>
        /// Runs on the owner only, once per awakening, and never while returning home. It saves
        /// awareness to the ZDO and restarts the style's opening mode.
        /// </summary>
        internal void Alarm(string why)
        {
            if (aware || !Owner || returning()) return;
            aware = true;
            view.GetZDO().Set(SeaNames.Key("aware"), 1);
            mode = circling ? Mode.Circle : alongsideFirst ? Mode.Alongside : Mode.Hunt;
            modeSince = Time.time;
            SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " " + why + ": it attacks.");
        }

        bool returning() => view != null && view.IsValid() && view.GetZDO().GetInt(SeaKeys.Return, 0) == 1;

        /// <summary>
        /// Returns the ship to chase, or null with swimmer or heardAt set instead. An aware hull
        /// takes the nearer of swimmer and nearest player ship. Failing both, a hunter heads for
        /// the closest player and any other hull drops awareness. An unaware hull looks only if
        /// some player ship is within 450 m. The first ship within sight raises the alarm and
        /// becomes prey. Ships it only hears send it to look for Searches seconds.
        /// </summary>
        Ship Sense()
        {
            aware = hunter || view.GetZDO().GetInt(SeaNames.Key("aware"), 0) == 1;
            swimmer = null;
            var found = FindPrey();
            if (aware)
            {
                var man = FindSwimmer();
                if (man != null && (found == null
                    || (man.transform.position - transform.position).sqrMagnitude
                       < (found.transform.position - transform.position).sqrMagnitude))
                {
                    swimmer = man;
                    return null;
                }
                if (found != null) return found;
                if (hunter)
                {
                    var closest = Player.GetClosestPlayer(transform.position, 100000f);
                    if (closest != null)
                    {
                        heardAt = closest.transform.position;
                        heardUntil = Time.time + 1f;
                    }
                    return null;
                }
                aware = false;
                view.GetZDO().Set(SeaNames.Key("aware"), 0);
                return null;
            }
            if (found == null) return null;
            foreach (var instance in Ship.Instances)
            {
                var other = instance as Ship;
                if (other == null || other == ship || !other.HasPlayerOnboard() || Is(other)) continue;
                var to = other.transform.position - transform.position; to.y = 0f;
                float sight, hearing;
                Senses(other, out sight, out hearing);
                if (to.magnitude <= sight)
                {
                    Alarm("sees " + Utils.GetPrefabName(other.gameObject) + " at " + to.magnitude.ToString("0") + " m");
                    return other;
                }
                var noise = Noise(other);
                if (noise > 0f && to.magnitude <= hearing * noise)
                {
                    // The hearing is logged only when nothing was being searched for, so a repeat
                    // noise does not flood the log.
                    if (Time.time >= heardUntil)
                        SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " hears "
                            + Utils.GetPrefabName(other.gameObject) + " at " + to.magnitude.ToString("0")
                            + " m: it goes to look.");
                    heardAt = other.transform.position;
                    heardUntil = Time.time + Searches;
                }
            }
            return null;
        }

        internal Player Swimmer => swimmer;

        /// <summary>
        /// Nearest living player within 450 m (202500 = 450²) who is swimming or more than 0.5 m
        /// below the surface.
        /// </summary>
        Player FindSwimmer()
        {
            Player best = null;
            float bestSqr = 202500f;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                var p = player.transform.position;
                if (!player.IsSwimming() && p.y > SeaWater.Surface(p) - 0.5f) continue;
                var sqr = (p - transform.position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = player; }
            }
            return best;
        }

        /// <summary>
        /// RPC handler, acted on only by the owner of a hull that is not freed. If the wreck was
        /// the hooked or boarded ship, it lets go of the hook. If it was the boarded ship, it also
        /// ends the fight. In every case the hull becomes aware and marks a wreck hunt, which makes
        /// it circle a swimmer.
        /// </summary>
        void PreyWrecked(long sender, ZDOID wreck)
        {
            if (!Owner || Free) return;
            var zdo = view.GetZDO();
            var wasBoarded = zdo.GetZDOID(SeaNames.Key("boardedship")) == wreck;
            if (wasBoarded || zdo.GetZDOID(SeaNames.Key("hookprey")) == wreck)
            {
                DropHook();
                if (mode == Mode.Hook) { mode = Mode.Circle; modeSince = Time.time; }
            }
            if (wasBoarded)
            {
                zdo.Set(SeaNames.Key("fight"), 0);
                zdo.Set(SeaNames.Key("fightbyplayer"), 0);
                zdo.Set(SeaNames.Key("boardingdone"), 0);
                zdo.Set(SeaNames.Key("boardedship"), ZDOID.None);
                boarded = false;
            }
            aware = true;
            zdo.Set(SeaNames.Key("aware"), 1);
            zdo.Set(SeaNames.Key("wreckhunt"), 1);
            SeaLog.Warn("pirates: " + Utils.GetPrefabName(gameObject) + ": the ship of a player is destroyed: she goes round him.");
        }

        static string WreckedRpc => SeaNames.Key("wrecked");

        /// <summary>
        /// Subscribes a ship's WearNTear destruction to Wrecked. The lambda keeps the ship
        /// reference.
        /// </summary>
        internal static void Watch(Ship ship)
        {
            var wearNTear = ship != null ? ship.GetComponent<WearNTear>() : null;
            if (wearNTear == null) return;
            wearNTear.m_onDestroyed += () => Wrecked(ship);
        }

        /// <summary>
        /// Only a ship that is not an unfreed pirate hull and that has a player aboard when
        /// destroyed counts. Each pirate in All within 450 m gets the wreck RPC with the wreck's
        /// ZDO id.
        /// </summary>
        static void Wrecked(Ship ship)
        {
            var wreckView = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (wreckView == null || !wreckView.IsValid() || Is(ship) || !ship.HasPlayerOnboard()) return;
            foreach (var pirate in All)
            {
                if (pirate == null || pirate.ship == ship || pirate.view == null || !pirate.view.IsValid()) continue;
                if ((pirate.transform.position - ship.transform.position).sqrMagnitude <= 202500f)
                    pirate.view.InvokeRPC(WreckedRpc, wreckView.GetZDO().m_uid);
            }
        }

        /// <summary>
        /// Circling hulls, and hulls on a wreck hunt, circle the swimmer. Alongside hulls head
        /// straight at him, stopping the sail within 12 m and using Half within 24 m. Ramming hulls
        /// head straight at him until the commit time passes and the turn no longer fits. They then
        /// sail away for up to 15 s, or until the turn fits again with a 1.6 margin.
        /// </summary>
        void HuntSwimmer(Player man)
        {
            var to = man.transform.position - transform.position; to.y = 0f;
            var dist = to.magnitude;
            if (circling || view.GetZDO().GetInt(SeaNames.Key("wreckhunt"), 0) == 1)
            {
                mode = Mode.Circle;
                CircleCourse(man.transform.position, to, dist, Vector3.zero);
                return;
            }
            if (alongsideFirst)
            {
                mode = Mode.Alongside;
                wantDir = SeaWater.Flat(to);
                wantSail = dist <= SwimmerStop ? Ship.Speed.Stop : dist <= 24f ? Ship.Speed.Half : Ship.Speed.Full;
                return;
            }
            wantSail = Ship.Speed.Full;
            var ahead = SeaWater.Flat(ship.transform.forward);
            if (mode == Mode.Away)
            {
                wantDir = Vector3.Dot(ahead, to) < 0f ? ahead : SeaWater.Flat(-to);
                if (CanLineUp(man.transform.position, 1.6f, 0.5f) || Time.time - modeSince > 15f)
                {
                    mode = Mode.Hunt; modeSince = Time.time; huntCommitUntil = Time.time + 25f;
                }
                return;
            }
            mode = Mode.Hunt;
            wantDir = SeaWater.Flat(to);
            if (Time.time > huntCommitUntil && !CanLineUp(man.transform.position, 1f, 0.5f))
            {
                mode = Mode.Away; modeSince = Time.time;
            }
        }

        // A drop in the crew's summed health means someone struck them.
        void FeelCrew()
        {
            var zdo = view.GetZDO();
            float total = 0f;
            for (int i = 0; i < 5; i++)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i));
                var crew = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
                if (crew != null)
                    total += Mathf.Max(0f, crew.GetFloat(ZDOVars.s_health, crew.GetFloat(ZDOVars.s_maxHealth, 0f)));
            }
            if (crewHealth >= 0f && total < crewHealth - 0.5f) Alarm("its crew is struck");
            crewHealth = total;
        }

        /// <summary>
        /// Heads for a heard noise at Full. Past 60 m from start it heads back. Otherwise it
        /// follows the 45 m circle at Half: lean = (distance − 45) / 45, clamped to −0.5 to 1, ×
        /// 90°. At 60 m that leans 30° inward. At 22.5 m or closer it leans 45° outward. The
        /// circling direction follows the current heading.
        /// </summary>
        void Roam()
        {
            var ahead = SeaWater.Flat(ship.transform.forward);
            if (Time.time < heardUntil)
            {
                wantDir = SeaWater.Flat(heardAt - transform.position);
                wantSail = Ship.Speed.Full;
                return;
            }
            var off = transform.position - start; off.y = 0f;
            var dist = off.magnitude;
            var outward = dist > 0.1f ? off / dist : ahead;
            if (dist > RoamRing)
            {
                wantDir = -outward;
                wantSail = Ship.Speed.Full;
                return;
            }
            var tangent = Vector3.Cross(Vector3.up, outward);
            var turn = Vector3.Dot(ahead, tangent) >= 0f ? 1f : -1f;
            var lean = Mathf.Clamp((dist - RoamCircle) / RoamCircle, -0.5f, 1f) * 90f * Mathf.Deg2Rad;
            wantDir = (tangent * turn * Mathf.Cos(lean) - outward * Mathf.Sin(lean)).normalized;
            wantSail = Ship.Speed.Half;
        }

        /// <summary>
        /// Only event hulls go home. Once their event is over, they turn back when they or the
        /// closest player are more than 1000 m from start. This drops awareness and any rope. They
        /// then sail for start and roam there. A true result makes Think stop for this cycle.
        /// </summary>
        bool GoesHome()
        {
            if (eventIndex == 0) return false;
            var zdo = view.GetZDO();
            if (zdo.GetInt(SeaKeys.Return, 0) != 1)
            {
                if (!SeaEventClient.Over(eventIndex)) return false;
                var fromStart = transform.position - start; fromStart.y = 0f;
                var closest = Player.GetClosestPlayer(transform.position, 100000f);
                var playerFromStart = closest != null ? closest.transform.position - start : Vector3.zero;
                playerFromStart.y = 0f;
                if (fromStart.magnitude <= 1000f && playerFromStart.magnitude <= 1000f) return false;
                zdo.Set(SeaKeys.Return, 1);
                zdo.Set(SeaNames.Key("aware"), 0);
                aware = false;
                if (mode == Mode.Hook) Snap(float.MaxValue, "it turns back");
                SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " turns back to where it came from.");
            }
            var home = start - transform.position; home.y = 0f;
            if (home.magnitude > RoamRing)
            {
                wantDir = SeaWater.Flat(home);
                wantSail = Ship.Speed.Full;
            }
            else Roam();
            return true;
        }

        /// <summary>
        /// Runs on the owner every 0.2 s. Steps in order: pending boarding; capture and free flags;
        /// the deck fight; death and capture; taken or freed hulls copy the game's controls;
        /// release; following after boarding; the rope's reach; the helm; going home; a running
        /// hook; sensing; then the mode's course, with Trim last.
        /// </summary>
        void Think()
        {
            if (view.GetZDO().GetInt(SeaNames.Key("pending"), 0) == 1)
            {
                // Boarding waits 0.5 s after Awake. After a failed try, born is moved 5 s ahead,
                // so the next try comes 5.5 s later.
                if (Time.time - born < 0.5f) return;
                if (PirateSpawner.Board(ship, view, tier, view.GetZDO().GetInt(SeaNames.Key("style"), 0)))
                    view.GetZDO().Set(SeaNames.Key("pending"), 0);
                else born = Time.time + 5f;
                return;
            }
            alive = Alive();
            var controlled = Controlled(ship);
            if (controlled) Take("a player holds the helm");
            if (Taken)
            {
                eventIndex = 0;
                // A taken hull with living crew is freed only while none of them is aboard.
                if (alive > 0f) view.GetZDO().Set(SeaKeys.Free, CrewAboard() ? 0 : 1);
            }
            var deckFight = controlled || PlayerOnDeck();
            if ((Taken || profile == HullProfile.Drakkar) && Fight() && deckFight)
                view.GetZDO().Set(SeaNames.Key("fightbyplayer"), 1);
            // A player on deck starts a fight. A fight a player started ends once the deck has
            // been free of players for 3 s in a row.
            if (alive > 0f && mode != Mode.Lost && !Fight() && deckFight)
            {
                view.GetZDO().Set(SeaNames.Key("fight"), 1);
                view.GetZDO().Set(SeaNames.Key("fightbyplayer"), 1);
                deckEmptySince = -1f;
                SeaLog.Info("pirates: a player is on the deck of " + Utils.GetPrefabName(gameObject)
                    + ": the fight is on, the captain stands up, the ship loses her way."); }
            else if (Fight() && view.GetZDO().GetInt(SeaNames.Key("fightbyplayer"), 0) == 1)
            {
                if (deckFight) deckEmptySince = -1f;
                else if (deckEmptySince < 0f) deckEmptySince = Time.time;
                else if (Time.time - deckEmptySince >= 3f)
                {
                    view.GetZDO().Set(SeaNames.Key("fight"), 0);
                    view.GetZDO().Set(SeaNames.Key("fightbyplayer"), 0);
                    deckEmptySince = -1f;
                    SeaLog.Info("pirates: the deck of " + Utils.GetPrefabName(gameObject)
                        + " is empty of players: the fight is over, the helm is manned again"
                        + ", the ship sails on."); }
            }

            // With the whole crew dead, the hull goes Lost and forgets its targets. Unless already
            // freed, it is captured after DeadFor seconds.
            if (alive <= 0f)
            {
                if (mode != Mode.Lost)
                {
                    mode = Mode.Lost; modeSince = Time.time;
                    view.GetZDO().Set(SeaNames.Key("hookprey"), ZDOID.None);
                    hookPrey = null;
                    swimmer = null;
                }
                manned = false;
                if (Free) return;
                if (deadSince < 0f) deadSince = Time.time;
                else if (Time.time - deadSince >= DeadFor) Capture();
                return;
            }
            deadSince = -1f;
            if (mode == Mode.Lost)
            {
                mode = circling ? Mode.Circle : alongsideFirst ? Mode.Alongside : Mode.Hunt;
                modeSince = Time.time;
            }
            if (deckFight) Alarm("a player is on its deck");
            FeelCrew();
            // The game's current sail and rudder are copied back into this hull's fields, so Step
            // writes the same values instead of fighting the player.
            if (controlled || Free)
            {
                if (mode == Mode.Hook)
                    Snap(float.MaxValue, controlled ? "a player holds the helm" : "no pirate is aboard");
                sailSet = (Ship.Speed)FSpeed.GetValue(ship);
                rudderValue = (float)FRudder.GetValue(ship);
                manned = false;
                return;
            }

            // Release is considered only for hulls that are neither taken nor part of an event,
            // and at most every 2 s.
            if (!Taken && eventIndex == 0 && Time.time >= nextRelease)
            {
                nextRelease = Time.time + 2f;
                if (ShouldRelease()) { Release(); return; }
            }
            if (alongsideFirst) FollowPlayer();
            if (mode == Mode.Hook)
            {
                var g = Gap(hookPrey);
                // Before the lock, a prey more than HookSnap metres away breaks the rope.
                if (hookPrey == null || (!hookLocked && g > HookSnap))
                    Snap(g, "the other ship is out of the rope's reach");
            }
            if (Time.time >= nextStatus) { nextStatus = Time.time + 5f; SeaLog.Info("pirates: " + Status()); }
            manned = HelmManned();
            if (!manned) return;
            if (GoesHome()) { prey = null; Trim(); return; }
            // A running hook skips sensing, so the hull stays on the hooked ship even when another
            // is nearer.
            if (mode == Mode.Hook && hookPrey != null && !tied)
            {
                prey = hookPrey; swimmer = null; idleSince = -1f;
                if (prey != boardedPrey) { boarded = false; boardedPrey = prey; }
                ThinkHook();
                return;
            }
            prey = Sense();
            if (swimmer != null)
            {
                if (mode == Mode.Hook) Snap(float.MaxValue, "the player is in the water");
                idleSince = -1f; HuntSwimmer(swimmer); Trim(); return;
            }
            if (prey == null)
            {
                if (mode == Mode.Hook) Snap(float.MaxValue, "the other ship is gone");
                // idleSince starts only when no player ship is within range at all, not when one
                // is merely unseen.
                if (FindPrey() == null) { if (idleSince < 0f) idleSince = Time.time; }
                else idleSince = -1f;
                Roam();
                Trim();
                return;
            }
            idleSince = -1f;
            if (view.GetZDO().GetInt(SeaNames.Key("wreckhunt"), 0) == 1)
            { view.GetZDO().Set(SeaNames.Key("wreckhunt"), 0); }
            if (!circling && mode == Mode.Circle) { mode = alongsideFirst ? Mode.Alongside : Mode.Hunt; modeSince = Time.time; }
            if (prey != boardedPrey) { boarded = false; boardedPrey = prey; }
            if (mode == Mode.Hook) { ThinkHook(); return; }
            // An alongside hull that has not yet boarded throws when the retry time has passed,
            // the prey is within HookReach, and at least one boarder is available.
            if (alongsideFirst && !boarded && (mode == Mode.Hunt || mode == Mode.Alongside))
            {
                if (Time.time >= hookRetryAt && Gap(prey) <= HookReach
                    && BoarderZdos().Count > 0) { StartHook(); return; }
            }
            var preyBody = prey.GetComponent<Rigidbody>();
            var preyVel = preyBody != null ? preyBody.linearVelocity : Vector3.zero; preyVel.y = 0f;
            var to = prey.transform.position - transform.position; to.y = 0f;
            var dist = to.magnitude;
            // Whether to lie against the prey's travel direction is decided the first time, and
            // again whenever the prey is more than 25 m off. Close in, the choice holds and does
            // not flip back and forth.
            if ((mode == Mode.Hunt || mode == Mode.Alongside) && (!counterSet || dist > 25f))
            {
                var aft = preyVel.sqrMagnitude > 1f ? preyVel.normalized : SeaWater.Flat(prey.transform.forward);
                counter = Vector3.Dot(SeaWater.Flat(ship.transform.forward), aft) < 0f;
                counterSet = true;
            }

            switch (mode)
            {
                case Mode.Hunt:
                    // Lead time = distance / own speed, with speed counted as at least 3 and the
                    // result clamped to 0 to 5 s. At 20 m and 8 m/s it aims 2.5 s of prey travel
                    // ahead.
                    var lead = Mathf.Clamp(dist / Mathf.Max(3f, body.linearVelocity.magnitude), 0f, 5f);
                    var where = prey.transform.position + preyVel * lead;
                    wantDir = SeaWater.Flat(where - transform.position);
                    wantSail = Ship.Speed.Full;
                    // Only ramming hulls give up the run. Once the commit time has passed and the
                    // lead point lies inside the turning circle, they sail away to come back.
                    if (!alongsideFirst && Time.time > huntCommitUntil && !CanLineUp(where, 1f, HalfBeam(prey)))
                    { mode = Mode.Away; modeSince = Time.time;
                        SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " cannot turn onto "
                            + Utils.GetPrefabName(prey.gameObject) + " from here (" + dist.ToString("0")
                            + " m, the turn takes " + TurnRadius().ToString("0")
                            + " m): it sails off to come back at him."); }
                    break;
                // Sails away until the lead point clears the turning circle with a 1.6 margin, or
                // for at most 15 s. The hunt is then committed for 25 s.
                case Mode.Away:
                    {
                        var ahead = SeaWater.Flat(ship.transform.forward);
                        wantDir = Vector3.Dot(ahead, to) < 0f ? ahead : SeaWater.Flat(-to);
                        wantSail = Ship.Speed.Full;
                        var aheadLead = Mathf.Clamp(dist / Mathf.Max(3f, body.linearVelocity.magnitude), 0f, 5f);
                        if (CanLineUp(prey.transform.position + preyVel * aheadLead, 1.6f, HalfBeam(prey)) || Time.time - modeSince > 15f)
                        {
                            mode = Mode.Hunt; modeSince = Time.time; huntCommitUntil = Time.time + 25f;
                            SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " turns back at "
                                + Utils.GetPrefabName(prey.gameObject) + " (" + dist.ToString("0") + " m).");
                        }
                        break;
                    }
                // Entered after a ram. The hull flees until 7 s pass or it is more than 55 m off.
                case Mode.Backoff:
                    wantDir = SeaWater.Flat(-to);
                    wantSail = Ship.Speed.Full;
                    if (Time.time - modeSince > 7f || dist > 55f)
                    { mode = alongsideFirst ? Mode.Alongside : Mode.Hunt; modeSince = Time.time;
                        huntCommitUntil = Time.time + 25f; }
                    break;
                // A hull about to throw closes to half beams plus 3 m. Any other alongside hull
                // keeps 13 m off.
                case Mode.Alongside:
                    var standoff = alongsideFirst && !boarded && BoarderZdos().Count > 0
                        ? HalfBeam(ship) + HalfBeam(prey) + 3f : 13f;
                    AlongsideCourse(prey, standoff);
                    break;
                case Mode.Circle:
                    CircleCourse(prey.transform.position, to, dist, preyVel);
                    break;
            }
            Trim();
        }

        /// <summary>
        /// Inside the ring it sails straight out. Outside, it steers along the tangent to the ring:
        /// the course is asin(ring / distance) off the bearing. With ring 40 at 80 m that is 30°.
        /// At the ring itself it is 90°, a pure circle. Far out it aims at the lead point, if that
        /// is still outside the ring.
        /// </summary>
        void CircleCourse(Vector3 other, Vector3 to, float distance, Vector3 preyVel)
        {
            var ahead = SeaWater.Flat(ship.transform.forward);
            var outward = distance > 0.1f ? -to / distance : ahead;
            var ring = profile.Ring;
            if (distance < ring)
            {
                orbit = 0;
                wantDir = outward; wantSail = Ship.Speed.Full;
                circleText = "gets away (" + distance.ToString("0") + " m, ring " + ring.ToString("0") + " m)";
                return;
            }
            // Aim where the target will be, but only while there is distance enough for that.
            var far = distance > ring * OnOrbit;
            var toMine = to;
            if (far)
            {
                var lead = Mathf.Clamp(distance / Mathf.Max(3f, body.linearVelocity.magnitude), 0f, 5f);
                var ahead2 = other + preyVel * lead - transform.position; ahead2.y = 0f;
                if (ahead2.magnitude > ring) toMine = ahead2;
            }
            var d = toMine.magnitude;
            var outMine = -toMine / d;
            var look = Vector3.Cross(Vector3.up, outMine);
            // The direction of the circle is fixed by the current heading. It is chosen again only
            // while unset or when more than two rings away.
            if (orbit == 0 || distance > ring * 2f) orbit = Vector3.Dot(ahead, look) >= 0f ? 1 : -1;
            var turn = Mathf.Asin(Mathf.Clamp01(ring / d));
            wantDir = (look * orbit * Mathf.Sin(turn) - outMine * Mathf.Cos(turn)).normalized;
            wantSail = far ? Ship.Speed.Full : Ship.Speed.Half;
            onOrbit = !far;
            circleText = (far ? "makes for the circle (" : "circles (")
                + distance.ToString("0") + " m, ring " + ring.ToString("0") + " m" + ")";
        }

        // The hull's turning radius, from its own cruise speed and turn rate.
        float TurnRadius() => profile.Cruise / (profile.Turn * Mathf.Deg2Rad);

        // Whether the point lies outside the turning circle on its side, so the hull can still turn onto it.
        bool CanLineUp(Vector3 point, float margin, float targetRadius)
        {
            var radius = TurnRadius();
            var forward = SeaWater.Flat(ship.transform.forward).normalized;
            var right = new Vector3(forward.z, 0f, -forward.x);
            var rel = point - transform.position; rel.y = 0f;
            var side = Vector3.Dot(rel, right);
            var along = Vector3.Dot(rel, forward);
            var from = (side >= 0f ? 1f : -1f) * radius;
            return Mathf.Sqrt((side - from) * (side - from) + along * along) + targetRadius >= radius * margin;
        }

        // Whether the wind can carry the ship, or the crew must take to the oars.
        void Trim()
        {
            var env = EnvMan.instance;
            var push = env != null
                ? ship.GetWindAngleFactor() * Mathf.Lerp(0.25f, 1f, env.GetWindIntensity())
                    * ship.m_sailForceFactor * SeaSettings.PirateSpeed
                : 0f;
            var cost = ship.m_backwardForce * Time.fixedDeltaTime;
            rowing = rowing ? push < cost * 1.25f : push < cost * 0.8f;
            if (rowing && wantSail != Ship.Speed.Stop) wantSail = Ship.Speed.Slow;
            trimText = "sail pull " + (push * 1000f).ToString("0.0") + ", oars " + (cost * 1000f).ToString("0.0") + (rowing ? " (ROWING)" : "");
        }

        /// <summary>
        /// Aims at a point standoff metres off the other hull's side: the nearer side, or the
        /// forced one. The heading blends from the other hull's travel direction (reversed when
        /// counter) toward that point, fully parallel within 6 m and fully direct beyond 46 m. The
        /// wished speed is the other's speed, or 0 when counter, plus 0.22 × the distance, clamped
        /// to −2 to 6. With the hooked flag, only the distance along the travel direction counts.
        /// Sail: Full if that speed exceeds ours by 0.4, Half down to 0.8 below, else Stop.
        /// </summary>
        void AlongsideCourse(Ship other, float standoff, float forcedSide = 0f, bool hooked = false)
        {
            var otherBody = other.GetComponent<Rigidbody>();
            var v = otherBody != null ? otherBody.linearVelocity : Vector3.zero; v.y = 0f;
            var rel = other.transform.position - transform.position; rel.y = 0f;
            var otherRight = SeaWater.Flat(other.transform.right).normalized;
            var side = forcedSide != 0f ? forcedSide : Vector3.Dot(-rel, otherRight) >= 0f ? 1f : -1f;
            var want = other.transform.position + otherRight * side * standoff - transform.position; want.y = 0f;
            var aft = v.sqrMagnitude > 1f ? v.normalized : SeaWater.Flat(other.transform.forward);
            if (counter) aft = -aft;
            var blend = Mathf.Clamp01((want.magnitude - 6f) / 40f);
            wantDir = Vector3.Slerp(aft, want.normalized, blend).normalized;
            var alongside = hooked ? Vector3.Dot(want, aft) : want.magnitude;
            var wanted = (counter ? 0f : v.magnitude) + Mathf.Clamp(alongside * 0.22f, -2f, 6f);
            var riding = Vector3.Dot(body.linearVelocity, SeaWater.Flat(ship.transform.forward));
            wantSail = wanted > riding + 0.4f ? Ship.Speed.Full : wanted > riding - 0.8f
                ? Ship.Speed.Half : Ship.Speed.Stop;
        }

        /// <summary>
        /// Reads the projectile's private m_attachParent through the field ref below. A null
        /// projectile gives null.
        /// </summary>
        static GameObject AttachParent(Projectile projectile)
            => projectile != null ? AttachParentField(projectile) : null;

        /// <summary>
        /// Maps each flying harpoon projectile to the ship that threw it. Entries are removed when
        /// the spear lands, and destroyed keys are pruned before each new throw.
        /// </summary>
        internal static readonly Dictionary<Projectile, Ship> HarpoonShip = new Dictionary<Projectile, Ship>();
        /// <summary>
        /// True when a hooking pirate in All holds either ship with a rope to the other, whichever
        /// threw.
        /// </summary>
        internal static bool HookedTogether(Ship a, Ship b)
        {
            foreach (var p in All)
            {
                if (p == null || p.mode != Mode.Hook || p.hookPrey == null) continue;
                if ((p.ship == a && p.hookPrey == b) || (p.ship == b && p.hookPrey == a)) return true;
            }
            return false;
        }
        static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        static readonly AccessTools.FieldRef<Projectile, GameObject> AttachParentField = AccessTools.FieldRefAccess<Projectile, GameObject>("m_attachParent");

        /// <summary>
        /// Prefers the first boarder. Otherwise any living crewman in slots 1 to 4, so slot 0 is
        /// never chosen.
        /// </summary>
        ZDO ThrowerZdo()
        {
            var fighters = BoarderZdos();
            if (fighters.Count > 0) return fighters[0];
            var zdo = view.GetZDO();
            for (int i = 1; i < 5; i++)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i));
                if (id.IsNone()) continue;
                var crew = ZDOMan.instance.GetZDO(id);
                if (crew != null && crew.GetFloat(ZDOVars.s_health, 1f) > 0f) return crew;
            }
            return null;
        }

        // Where the man's hand is (the spear flies from there, with a fallback).
        static Vector3 HandOf(GameObject man)
        {
            if (man == null) return Vector3.zero;
            var vis = man.GetComponent<VisEquipment>();
            if (vis == null || vis.m_rightHand == null) return man.transform.position + Vector3.up * 1.3f;
            return vis.m_rightHand.position;
        }

        /// <summary>
        /// Centre-to-centre distance across the ships when tied: both half widths plus the 0.2 m
        /// water gap.
        /// </summary>
        float FinalLat() => HalfWidth(ship) + HalfWidth(hookPrey != null ? hookPrey : prey) + HullGap;

        // Half the width of a hull at its planks, measured once per prefab.
        static float HalfWidth(Ship s)
        {
            if (s == null) return 2f;
            var prefab = Utils.GetPrefabName(s.gameObject);
            float cached;
            if (Widths.TryGetValue(prefab, out cached)) return cached;
            float deckY;
            // Without a ready deck grid it returns the half beam but caches nothing, so a later
            // call measures again.
            if (!Planks(s, 0f, 0f, out deckY)) return HalfBeam(s);
            cached = 0f;
            var across = s.transform.right;
            foreach (var along in new[] { -2f, -1f, 0f, 1f, 2f })
            foreach (var height in new[] { -0.3f, 0f, 0.3f, 0.6f })
            foreach (var sign in new[] { -1f, 1f })
            {
                var from = s.transform.TransformPoint(new Vector3(sign * 8f, deckY + height, along));
                foreach (var hit in Physics.RaycastAll(from, -across * sign, 8f, -1, QueryTriggerInteraction.Ignore))
                    if (hit.collider != null && hit.collider.GetComponentInParent<Ship>() == s
                        && hit.collider.GetComponentInParent<Character>() == null)
                        cached = Mathf.Max(cached, Mathf.Abs(s.transform.InverseTransformPoint(hit.point).x) * s.transform.lossyScale.x);
            }
            if (cached < 0.5f) cached = HalfBeam(s);
            Widths[prefab] = cached;
            SeaLog.Info("pirates: the hull of " + prefab + " is " + (cached * 2f).ToString("0.00")
                + " m wide at its planks (its float box " + (HalfBeam(s) * 2f).ToString("0.00") + " m).");
            return cached;
        }

        // How much water lies between the two hulls, broadside.
        float WaterBetween(Ship other)
        {
            var fwd = SeaWater.Flat(ship.transform.forward);
            var right = new Vector3(fwd.z, 0f, -fwd.x);
            var rel = other.transform.position - transform.position; rel.y = 0f;
            return Mathf.Abs(Vector3.Dot(rel, right)) - HalfWidth(ship) - HalfWidth(other);
        }

        // The deck height nearest to a local point of the hull.
        static bool Planks(Ship s, float x, float z, out float y)
        {
            y = 0f;
            var grid = DeckGrid.For(s, s.transform);
            if (grid == null || !grid.Ready) return false;
            return grid.NearestWalkable(x, z, out _, out _, out y, out _);
        }

        // A point on the other hull's rail on the given side, in its local space.
        static bool PreyRail(Ship other, float side, out Vector3 point)
        {
            point = Vector3.zero;
            var right = SeaWater.Flat(other.transform.right);
            var fwd = SeaWater.Flat(other.transform.forward);
            var tryHalf = HalfBeam(other);
            foreach (var longitudinal in new[] { 0f, 1.5f, -1.5f, 3f, -3f })
            {
                float y;
                if (!Planks(other, side * 1f, longitudinal, out y)) return false;
                var deckY = other.transform.TransformPoint(new Vector3(side * 1f, y, longitudinal)).y;
                foreach (var lift in new[] { 0.45f, 0.2f, 0.7f })
                {
                    var from = other.transform.position + right * side * (tryHalf + 3f) + fwd * longitudinal;
                    from.y = deckY + lift;
                    var best = float.MaxValue; var at = Vector3.zero;
                    foreach (var hit in Physics.RaycastAll(from, -right * side, tryHalf + 3.5f, -1, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.collider == null || hit.collider.GetComponentInParent<Ship>() != other) continue;
                        if (hit.distance >= best) continue;
                        var n = hit.collider.name.ToLowerInvariant();
                        if (n.Contains("mast") || n.Contains("sail") || n.Contains("rudder") || n.Contains("rope")) continue;
                        best = hit.distance; at = hit.point;
                    }
                    if (best < float.MaxValue) { point = other.transform.InverseTransformPoint(at); return true; }
                }
            }
            return false;
        }

        // Where the rope is tied on our own hull: at the mast, two metres above the deck.
        Vector3 MastPoint()
        {
            var top = ship.m_mastObject != null ? ship.m_mastObject.transform.position : transform.position;
            var deckHere = transform.InverseTransformPoint(top);
            float wallY;
            var deckY = Planks(ship, deckHere.x + 1f, deckHere.z, out wallY)
                ? transform.TransformPoint(new Vector3(deckHere.x, wallY, deckHere.z)).y : top.y;
            return new Vector3(top.x, deckY + 2f, top.z);
        }
        // The end of a spear's meshes furthest from its origin, along its length.
        static Vector3 TailOf(GameObject spear)
        {
            float back = 0f, forward = 0f;
            foreach (var mf in spear.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    var z = spear.transform.InverseTransformPoint(mf.transform.TransformPoint(corner)).z;
                    back = Mathf.Min(back, z); forward = Mathf.Max(forward, z);
                }
            }
            return new Vector3(0f, 0f, -back >= forward ? back : forward);
        }

        // Moves the harpoon to the other ship's side that we now lie on.
        void FollowSide()
        {
            var here = transform.position - hookPrey.transform.position; here.y = 0f;
            var direction = Vector3.Dot(here, SeaWater.Flat(hookPrey.transform.right));
            if (Mathf.Abs(direction) < 1f) return;
            var side = direction > 0f ? 1f : -1f;
            if (side == hookSide || !(side > 0f ? hasRight : hasLeft)) return;
            hookSide = side; hookLocal = side > 0f ? hookRight : hookLeft;
            var zdo = view.GetZDO();
            zdo.Set(SeaNames.Key("hookx"), hookLocal.x); zdo.Set(SeaNames.Key("hooky"), hookLocal.y);
            zdo.Set(SeaNames.Key("hookz"), hookLocal.z);
            if (hookLanded && hookSpear != null) hookSpear.transform.position = hookPrey.transform.TransformPoint(hookLocal);
            SeaLog.Info("pirates: the rope moves to the " + (side > 0f ? "right" : "left") + " side of the other ship (we lie on that side now).");
        }

        /// <summary>
        /// Needs a thrower with a loaded instance, and a valid prey view; otherwise it retries in 5
        /// s. A DeckPost that is not ready is asked again in 0.5 s. It aims at the prey's rail on
        /// the side facing this hull, or retries in 5 s if none was found. It saves prey, thrower
        /// and both rope ends to the ZDO, takes the thrower's ZDO if another peer holds it, and
        /// starts the throw.
        /// </summary>
        void StartHook()
        {
            var man = ThrowerZdo(); var targetZdo = prey != null ? prey.GetComponent<ZNetView>() : null;
            var manInstance = man != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(man.m_uid) : null;
            if (man == null || manInstance == null || targetZdo == null || !targetZdo.IsValid())
            { hookRetryAt = Time.time + 5f; return; }
            var post = manInstance.GetComponent<DeckPost>();
            if (post != null && !post.ReadyToThrow(prey.transform.position)) { hookRetryAt = Time.time + 0.5f; return; }
            if (post != null) post.HoldStill(1.55f);
            var rel = transform.position - prey.transform.position; rel.y = 0f;
            var sideAxis = SeaWater.Flat(prey.transform.right);
            hookSide = Vector3.Dot(rel, sideAxis) >= 0f ? 1f : -1f;
            hookLat0 = Mathf.Abs(Vector3.Dot(rel, sideAxis));
            hasRight = PreyRail(prey, 1f, out hookRight);
            hasLeft = PreyRail(prey, -1f, out hookLeft);
            if (!(hookSide > 0f ? hasRight : hasLeft)) { hookRetryAt = Time.time + 5f;
                SeaLog.Info("pirates: no place found for the harpoon in the side of "
                    + Utils.GetPrefabName(prey.gameObject)
                    + " that faces us: no throw now."); return; }
            hookLocal = hookSide > 0f ? hookRight : hookLeft;
            var target = prey.transform.TransformPoint(hookLocal);
            hookMine = transform.InverseTransformPoint(MastPoint());
            PlaceAnchor(hookMine);
            hookPrey = prey;
            hookThrown = false; hookLanded = false; hookLocked = false;
            hookSpear = null;
            // No pull until the spear lands.
            hookStart = Time.time; hookPullStart = float.MaxValue;
            mode = Mode.Hook; modeSince = Time.time;
            var zdo = view.GetZDO();
            zdo.Set(SeaNames.Key("hookprey"), targetZdo.GetZDO().m_uid);
            zdo.Set(SeaNames.Key("hookman"), man.m_uid);
            zdo.Set(SeaNames.Key("hookspear"), ZDOID.None); zdo.Set(SeaNames.Key("hookx"), hookLocal.x);
            zdo.Set(SeaNames.Key("hooky"), hookLocal.y); zdo.Set(SeaNames.Key("hookz"), hookLocal.z);
            zdo.Set(SeaNames.Key("minex"), hookMine.x); zdo.Set(SeaNames.Key("miney"), hookMine.y);
            // hookat stays 0 until the spear leaves, so DrawRope shows nothing before the throw.
            zdo.Set(SeaNames.Key("minez"), hookMine.z); zdo.Set(SeaNames.Key("hookat"), 0L);
            zdo.Set(SeaNames.Key("hookholds"), 0);
            if (!man.IsOwner()) man.SetOwner(ZDOMan.GetSessionID());
            StartCoroutine(ThrowRoutine(man.m_uid, target));
            SeaLog.Info("pirates: a raider takes up the harpoon (SpearChitin) against "
                + Utils.GetPrefabName(prey.gameObject) + ", " + Gap(prey).ToString("0.0") + " m away.");
        }

        /// <summary>
        /// Waits up to 2 s (20 × 0.1 s) for the thrower to load. It puts a chitin spear in his
        /// inventory, equips it and turns him toward the target. The throw animation starts after
        /// 0.4 s and the projectile after another 0.45 s, but only while still hooking. After 0.7 s
        /// more, the spear is removed and his former right-hand item comes back. A failure sets
        /// hookStart to −99, so ThinkHook gives up at its next check.
        /// </summary>
        IEnumerator ThrowRoutine(ZDOID who, Vector3 at)
        {
            // The thrower may not be loaded yet, so wait for him a little.
            GameObject man = null;
            for (int i = 0; i < 20 && man == null; i++)
            {
                man = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(who) : null;
                if (man == null) yield return new WaitForSeconds(0.1f);
            }
            var human = man != null ? man.GetComponent<Humanoid>() : null;
            var scene = ZNetScene.instance;
            var item = scene != null ? scene.GetPrefab("SpearChitin") : null;
            var projectilePrefab = scene != null ? scene.GetPrefab("projectile_chitinharpoon") : null;
            if (human == null || item == null || projectilePrefab == null)
            { SeaLog.Warn("pirates: no harpoon thrown ("
                + (human == null ? "no man" : "no SpearChitin or projectile in the game") + ")."); hookStart = -99f; yield break; }
            var inventory = human.GetInventory();
            var beforeRun = human.RightItem;
            var spear = inventory.AddItem("SpearChitin", 1, 1, 0, 0L, "", false, false);
            if (spear == null)
            { SeaLog.Warn("pirates: the raider has no room for the harpoon."); hookStart = -99f; yield break; }
            human.EquipItem(spear, false);
            var aimAt = at - human.GetEyePoint(); aimAt.y = 0f;
            if (aimAt.sqrMagnitude > 0.01f) human.SetLookDir(aimAt.normalized, 0f);
            yield return new WaitForSeconds(0.4f);
            var anim = man.GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetTrigger(string.IsNullOrEmpty(spear.m_shared.m_attack.m_attackAnimation) ? "spear_throw" : spear.m_shared.m_attack.m_attackAnimation);
            yield return new WaitForSeconds(0.45f);
            // this != null also catches a hull whose Unity object was destroyed while the
            // coroutine waited.
            if (human != null && !human.IsDead() && this != null && mode == Mode.Hook)
            {
                var muzzle = HandOf(man);
                var speed = Mathf.Max(5f, spear.m_shared.m_attack.m_projectileVel);
                var spearInstance = Instantiate(projectilePrefab, muzzle, Quaternion.identity);
                var arrow = spearInstance.GetComponent<Projectile>();
                foreach (var key in new List<Projectile>(HarpoonShip.Keys)) if (key == null) HarpoonShip.Remove(key);
                HarpoonShip[arrow] = ship; hookHitSeen = -1f;
                var targetBody = hookPrey != null ? hookPrey.GetComponent<Rigidbody>() : null;
                var aimPoint = at;
                // Two passes of lead: flight time from the distance, then the aim point moved by
                // the target's point velocity over that time.
                for (int i = 0; i < 2; i++)
                    aimPoint = at + (targetBody != null ? targetBody.GetPointVelocity(at) : Vector3.zero)
                             * (Vector3.Distance(muzzle, aimPoint) / speed);
                var flightTime = Vector3.Distance(muzzle, aimPoint) / speed;
                hookArriveAt = Time.time + flightTime + 0.15f;
                // Raised by ½ × gravity × t² to offset the drop. At 10 m and 20 m/s (t = 0.5 s)
                // and a gravity of 5, that is 0.625 m.
                var dir = (aimPoint + Vector3.up * (0.5f * arrow.m_gravity * flightTime * flightTime)
                           - muzzle).normalized;
                spearInstance.transform.rotation = Quaternion.LookRotation(dir);
                arrow.m_stayAfterHitStatic = true;
                arrow.m_stayAfterHitDynamic = true;
                arrow.m_attachToRigidBody = true; arrow.m_stayTTL = 90f;
                var hit = new HitData(); hit.SetAttacker(human); hit.m_hitType = HitData.HitType.EnemyHit;
                arrow.Setup(human, dir * speed, 0f, hit, null, null);
                hookSpear = spearInstance;
                AttachRope(spearInstance, human);
                var spearView = spearInstance.GetComponent<ZNetView>();
                var zdo = view.GetZDO();
                if (spearView != null && spearView.IsValid())
                    zdo.Set(SeaNames.Key("hookspear"), spearView.GetZDO().m_uid);
                // Network time in ticks. Every peer's DrawRope shows the rope from this moment on.
                zdo.Set(SeaNames.Key("hookat"), ZNet.instance.GetTime().Ticks);
                hookThrown = true;
                // The throw's lifetime is counted from the throw, not from the moment the run-up started.
                hookStart = Time.time;
            }
            yield return new WaitForSeconds(0.7f);
            if (human != null)
            {
                human.UnequipItem(spear, false);
                inventory.RemoveItem(spear);
                if (beforeRun != null && inventory.ContainsItem(beforeRun)) human.EquipItem(beforeRun, false);
            }
        }

        /// <summary>
        /// Ends the hook if the prey changed or, before the lock, drifted past HookSnap. A spear
        /// not landed 5 s after its throw, or a throw that never came within 6 s, also ends it. The
        /// lock comes after HookLock seconds of pull. The standoff then eases toward FinalLat and
        /// the rope slackens. Close, abreast and parallel hulls are tied, and the boarders go over
        /// once.
        /// </summary>
        void ThinkHook()
        {
            var g = Gap(prey);
            if (prey == null || prey != hookPrey) { Snap(g, "the other ship changed"); return; }
            if (!hookLocked && g > HookSnap) { Snap(g, hookLanded ? "the other ship got away within " + HookLock.ToString("0") + " s" : "the other ship is out of reach"); return; }
            FollowSide();
            if (!hookLanded)
            {
                var arrow = hookSpear != null ? hookSpear.GetComponent<Projectile>() : null;
                if (hookThrown)
                {
                    if (hookSpear == null || Time.time - hookStart > 5f) { Snap(g, "the spear missed"); return; }
                }
                else if (Time.time - hookStart > 6f) { Snap(g, "no throw"); return; }
                // Lands by time or by a recorded hit. The spear is placed on the chosen rail
                // point, not where it struck. Its physics and colliders are turned off and it is
                // held to the prey's transform.
                if (hookThrown && hookSpear != null
                    && (Time.time >= hookArriveAt || (arrow != null && DidHit(arrow))))
                {
                    // The spear is set at the chosen point on the rail, pointing along the rope.
                    var ends = hookPrey.transform.TransformPoint(hookLocal);
                    if (arrow != null) { arrow.enabled = false; HarpoonShip.Remove(arrow); }
                    hookSpear.transform.position = ends;
                    var facing = ends - transform.TransformPoint(hookMine);
                    if (facing.sqrMagnitude > 0.01f) hookSpear.transform.rotation = Quaternion.LookRotation(facing);
                    var collisionBody = hookSpear.GetComponent<Rigidbody>();
                    if (collisionBody != null) collisionBody.isKinematic = true;
                    foreach (var localCollider in hookSpear.GetComponentsInChildren<Collider>()) localCollider.enabled = false;
                    SeaHeld.Hold(hookSpear, hookPrey.transform);
                    hookLanded = true; hookPullStart = Time.time;
                    var out0 = ends - transform.TransformPoint(hookMine);
                    out0.y = 0f; hookLen0 = out0.magnitude;
                    SeaLog.Info("pirates: the harpoon is in the other ship's rail; the rope runs "
                        + hookLen0.ToString("0.0") + " m from the mast, the pull begins.");
                }
            }
            else if (!hookLocked && Time.time - hookPullStart >= HookLock)
            {
                hookLocked = true;
                SeaLog.Info("pirates: the other ship stayed within " + HookSnap.ToString("0")
                    + " m for " + HookLock.ToString("0") + " s: the rope holds now.");
            }
            // Smoothstep of the pull fraction. At 3 s of 6 that is 0.5 → 0.5; at 1.5 s it is 0.25
            // → 0.156.
            var pull = hookLanded ? Mathf.Clamp01((Time.time - hookPullStart) / HookLock) : 0f;
            pull = pull * pull * (3f - 2f * pull);
            AlongsideCourse(prey, Mathf.Lerp(hookLat0, FinalLat(), pull), hookSide, true);
            Trim();
            // The rope slackens as the ships draw together.
            if (lineConnect != null && hookLanded)
            { var rel = prey.transform.TransformPoint(hookLocal) - transform.TransformPoint(hookMine); rel.y = 0f;
                var d = rel.magnitude;
                // No slack at the landed length, growing to full slack once the rope is at half
                // that length or shorter.
                lineConnect.SetSlack((1f - Utils.LerpStep(hookLen0 * 0.5f, hookLen0, d)) * hookSlackMax); }
            var relP = prey.transform.position - transform.position; relP.y = 0f;
            var along = Mathf.Abs(Vector3.Dot(relP, SeaWater.Flat(ship.transform.forward)));
            var gap = WaterBetween(prey);
            // Held means: locked, the pull finished, at most 0.5 m of water between the hulls, and
            // the middles within 2 m of abreast.
            var held = hookLocked && Time.time >= hookPullStart + HookLock && gap <= HullGapDone && along <= 2f;
            if (hookLocked && Time.time >= hookPullStart + HookLock && !held
                && Time.time >= diagNextWait)
            { diagNextWait = Time.time + 2f;
                SeaLog.Info("pirates: the pull is over but the ships are not drawn together yet: "
                    + gap.ToString("0.00")
                    + " m of water between the hulls (" + HullGapDone.ToString("0.0") + " m at most),"
                    + " the middles " + along.ToString("0.0") + " m off abreast (2 m at most)."); }
            var angle = HullAngle(hookPrey);
            var parallel = angle <= ParallelMax;
            if (held && !parallel && Time.time >= diagNextWait)
            { diagNextWait = Time.time + 2f;
                SeaLog.Info("pirates: the ships are close (" + gap.ToString("0.00")
                    + " m) but not side by side yet:the keels are " + angle.ToString("0")
                    + " deg off parallel (the limit is " + ParallelMax.ToString("0") + ")."); }
            if (held && parallel && !tied)
            {
                tied = true;
                SeaLog.Info("pirates: the two ships are drawn together and tied: the sails "
                    + "are furled, both lose their way.");
            }
            // Boarding happens only once per prey; the boarded flag resets when the prey changes.
            if (!boarded && held && parallel && BoarderZdos().Count > 0) { Board(prey); boarded = true; }
        }

        // The rope is gone (too far, or the far ship slipped free).
        void Snap(float gap, string why)
        {
            SeaLog.Info("pirates: the harpoon rope is gone (" + why + (gap >= 1e6f ? "" : ", " + gap.ToString("0.0") + " m apart") + "); they throw again in " + HookRetry.ToString("0") + " s.");
            var zdo = view.GetZDO();
            zdo.Set(SeaNames.Key("hookprey"), ZDOID.None); zdo.Set(SeaNames.Key("hookholds"), 0);
            if (hookSpear != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(hookSpear);
            hookSpear = null; hookPrey = null;
            hookRetryAt = Time.time + HookRetry;
            hookLanded = false; hookThrown = false; hookLocked = false;
            lineConnect = null; ropeReal = false; tied = false;
            mode = Mode.Alongside; modeSince = Time.time;
        }

        // Ties the game's own harpoon rope from the spear's tail to the anchor on our hull.
        void AttachRope(GameObject spear, Humanoid thrower)
        {
            ropeReal = false; lineConnect = null;
            var status = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Harpooned")) as SE_Harpooned : null;
            if (status == null) { SeaLog.Warn("pirates: the game has no Harpooned status effect: the rope is drawn by hand."); return; }
            hookSlackMax = status.m_maxLineSlack;
            foreach (var effect in status.m_startEffects.m_effectPrefabs)
            {
                if (effect == null || effect.m_prefab == null) continue;
                if (effect.m_prefab.GetComponent<LineConnect>() == null) continue;
                var tail = TailOf(spear);
                SeaLog.Info("pirates: the rope is tied " + Mathf.Abs(tail.z).ToString("0.0")
                    + " m behind the head of the spear.");
                var ropeObject = Instantiate(effect.m_prefab, spear.transform.TransformPoint(tail), spear.transform.rotation);
                var ropeView = ropeObject.GetComponent<ZNetView>();
                if (ropeView != null && ropeView.IsValid()) ropeView.GetZDO().Persistent = false;
                SeaHeld.Hold(ropeObject, spear.transform);
                var line = ropeObject.GetComponent<LineConnect>();
                line.SetPeer(view);
                line.m_childObject = AnchorName;
                line.m_centerOfCharacter = false;
                lineConnect = line; ropeReal = true;
                return;
            }
            SeaLog.Warn("pirates: the harpoon's start effect has no rope in it: the rope is drawn by hand.");
        }

        // On a client that owns the held ship but not this hull, that ship is still laid alongside.
        void DrawMine(float dt)
        {
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // hookholds is 1 only while the owner's hook is tied or locked.
            if (zdo == null || zdo.GetInt(SeaNames.Key("hookholds"), 0) != 1) return;
            if (ZNetScene.instance == null) return;
            var preyId = zdo.GetZDOID(SeaNames.Key("hookprey"));
            var other = preyId.IsNone() ? null : ZNetScene.instance.FindInstance(preyId);
            if (other == null) return;
            var otherShip = other.GetComponent<Ship>();
            var otherBody = other.GetComponent<Rigidbody>();
            var otherView = other.GetComponent<ZNetView>();
            if (otherShip == null || otherBody == null || otherView == null || !otherView.IsValid()
                || !otherView.IsOwner()) return;
            LayAlongside(otherShip, otherBody, true, dt);
        }

        /// <summary>
        /// Saves hookholds to the ZDO, then works only once the spear has landed. It claims the
        /// prey if no peer owns it. Locked or tied hulls are laid alongside. Before that, the hulls
        /// turn toward parallel and the rope acts as a one-way spring.
        /// </summary>
        void HookTick(float dt)
        {
            var zdo = view.GetZDO();
            var level = hookPrey != null && (tied || hookLocked) ? 1 : 0;
            if (zdo.GetInt(SeaNames.Key("hookholds"), 0) != level) zdo.Set(SeaNames.Key("hookholds"), level);
            if (hookPrey == null || !hookLanded) return;
            var prey = hookPrey;
            var preyBody = prey.GetComponent<Rigidbody>();
            var preyView = preyBody != null ? preyBody.GetComponent<ZNetView>() : null;
            if (preyView != null && preyView.IsValid() && !preyView.GetZDO().HasOwner()) preyView.ClaimOwnership();
            var theirsToo = preyView != null && preyView.IsValid() && preyView.IsOwner();
            if (tied || hookLocked) { LayAlongside(prey, preyBody, theirsToo, dt); return; }
            TurnToParallel(prey, dt);
            var mineEnd = transform.TransformPoint(hookMine);
            var preyEnd = prey.transform.TransformPoint(hookLocal);
            var away = preyEnd - mineEnd; away.y = 0f;
            var stretch = away.magnitude;
            if (stretch < 0.05f) return;
            var dir = away / stretch;
            // The rope shortens through the pull seconds; only what it is overstretched pulls.
            var relaxed = Mathf.Clamp01((Time.time - hookPullStart) / HookLock);
            relaxed = relaxed * relaxed * (3f - 2f * relaxed);
            var length = Mathf.Lerp(hookLen0, HalfWidth(ship) + HullGap, relaxed);
            // Only overstretch pulls, capped at 4 m. The force is mass × 0.25 × overstretch, so 2
            // m over gives 0.5 m/s². The prey gets the opposite force only when this peer owns it.
            var over = Mathf.Min(Mathf.Max(0f, stretch - length), 4f);
            if (over <= 0f) return;
            const float pull = 0.25f;
            var force = body.mass * pull * over;
            body.AddForce(dir * force, ForceMode.Force);
            diagOwnDv += dir * (pull * over * dt);
            if (theirsToo) preyBody.AddForce(-dir * force, ForceMode.Force);
        }

        // Draws the two hulls side by side and turns them parallel.
        void LayAlongside(Ship other, Rigidbody otherBody, bool theirsToo, float dt)
        {
            var fwd = SeaWater.Flat(ship.transform.forward);
            var right = new Vector3(fwd.z, 0f, -fwd.x);
            var rel = other.transform.position - transform.position; rel.y = 0f;
            var offAxis = Vector3.Dot(rel, right);
            var alongAxis = Vector3.Dot(rel, fwd);
            var side = HalfWidth(ship) + HalfWidth(other) + HullGap;
            var toSide = (offAxis >= 0f ? side : -side) - offAxis;
            var ahead = Mathf.Abs(offAxis) < side - 0.5f ? 0f : -alongAxis;
            var step = Vector3.ClampMagnitude((right * toSide + fwd * ahead) / TiedDecel, 3f);
            var otherView = otherBody != null ? otherBody.GetComponent<ZNetView>() : null;
            var ownedElsewhere = !theirsToo && otherView != null && otherView.IsValid() && otherView.GetZDO().HasOwner();
            var pull = theirsToo || ownedElsewhere ? 0.5f : 0f;
            if (Owner) Drive(body, -step * (1f - pull), dt);
            if (theirsToo)
            {
                Drive(otherBody, step * pull, dt);
                FSpeed.SetValue(other, Ship.Speed.Stop);
            }
            var gap = Vector3.SignedAngle(fwd, SeaWater.Flat(other.transform.forward), Vector3.up);
            // Headings more than 90° apart are folded, so hulls can lie nose to tail.
            if (Mathf.Abs(gap) > 90f) gap = gap > 0f ? gap - 180f : gap + 180f;
            var off = Mathf.Clamp(gap * Mathf.Deg2Rad / TiedDecel, -0.5f, 0.5f);
            if (Owner) Turn(body, off * (1f - pull), dt);
            if (theirsToo) Turn(otherBody, -off * pull, dt);
        }

        /// <summary>
        /// Moves horizontal velocity toward the target by at most 4 m/s² and leaves the vertical
        /// alone.
        /// </summary>
        static void Drive(Rigidbody b, Vector3 flat, float dt)
        {
            var v = b.linearVelocity;
            var target = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), flat, 4f * dt);
            b.linearVelocity = new Vector3(target.x, v.y, target.z);
        }
        /// <summary>
        /// Moves the yaw rate toward the target by at most 1 rad/s².
        /// </summary>
        static void Turn(Rigidbody b, float rate, float dt)
        {
            var a = b.angularVelocity;
            a.y = Mathf.MoveTowards(a.y, rate, 1f * dt);
            b.angularVelocity = a;
        }

        /// <summary>
        /// Leaves errors of 5° or less alone. Otherwise it wishes 0.8 × the error in radians per
        /// second, capped at 0.12 rad/s, and changes yaw by at most 0.12 rad/s².
        /// </summary>
        void TurnToParallel(Ship other, float dt)
        {
            var gap = Vector3.SignedAngle(SeaWater.Flat(ship.transform.forward), SeaWater.Flat(other.transform.forward), Vector3.up);
            if (Mathf.Abs(gap) > 90f) gap = gap > 0f ? gap - 180f : gap + 180f;
            if (Mathf.Abs(gap) <= 5f) return;
            var rate = Mathf.Clamp(gap * Mathf.Deg2Rad * ParallelTurnGain, -ParallelTurnRate, ParallelTurnRate);
            var a = body.angularVelocity; a.y = Mathf.MoveTowards(a.y, rate, ParallelTurnRate * dt); body.angularVelocity = a;
        }

        /// <summary>
        /// Slows horizontal motion by 1.5 m/s², so 6 m/s comes to rest in 4 s. Vertical motion is
        /// untouched.
        /// </summary>
        static void LoseWay(Rigidbody b, float dt)
        {
            var v = b.linearVelocity;
            var flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, TiedDecel * dt);
            b.linearVelocity = new Vector3(flat.x, v.y, flat.z);
        }

        // A hand-drawn rope for when the game's own rope could not be tied.
        void DrawRope()
        {
            if (ropeReal)
            {
                if (rope != null) rope.enabled = false;
                return;
            }
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var preyId = zdo != null ? zdo.GetZDOID(SeaNames.Key("hookprey")) : ZDOID.None;
            var thrownAt = zdo != null ? zdo.GetLong(SeaNames.Key("hookat"), 0L) : 0L;
            if (preyId.IsNone() || thrownAt == 0L || ZNet.instance == null || ZNetScene.instance == null
                || ZNet.instance.GetTime().Ticks < thrownAt)
            {
                if (rope != null) rope.enabled = false;
                return;
            }
            var other = ZNetScene.instance.FindInstance(preyId);
            if (other == null)
            {
                if (rope != null) rope.enabled = false;
                return;
            }
            var spear = ZNetScene.instance.FindInstance(zdo.GetZDOID(SeaNames.Key("hookspear")));
            var from = anchor != null ? anchor.position : transform.position + Vector3.up * 2.2f;
            var to = spear != null
                ? spear.transform.TransformPoint(TailOf(spear))
                : other.transform.TransformPoint(new Vector3(zdo.GetFloat(SeaNames.Key("hookx"), 0f),
                    zdo.GetFloat(SeaNames.Key("hooky"), 0f), zdo.GetFloat(SeaNames.Key("hookz"), 0f)));
            if (rope == null)
            {
                var go = new GameObject("SeaHarpoonRope");
                go.transform.SetParent(transform, false);
                rope = go.AddComponent<LineRenderer>();
                rope.positionCount = 7;
                rope.useWorldSpace = true;
                rope.numCapVertices = 2;
                rope.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rope.widthMultiplier = 0.09f;
                if (ropeMaterial == null)
                    ropeMaterial = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.35f, 0.27f, 0.18f) };
                rope.sharedMaterial = ropeMaterial;
            }
            rope.enabled = true;
            var sag = Mathf.Clamp(1.4f - Vector3.Distance(from, to) * 0.08f, 0.15f, 1.4f);
            for (int i = 0; i < 7; i++)
            {
                var t = i / 6f;
                rope.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.down * sag * 4f * t * (1f - t));
            }
        }

        /// <summary>
        /// Half the float box width in world scale. 2 m when there is no ship or float box.
        /// </summary>
        internal static float HalfBeam(Ship s)
        {
            var f = s != null ? s.m_floatCollider : null;
            if (f == null) return 2f;
            return f.size.x * 0.5f * Mathf.Abs(f.transform.lossyScale.x);
        }

        // Horizontal distance between the two hulls' float boxes.
        float Gap(Ship other)
        {
            var mine = ship.m_floatCollider;
            var theirs = other != null ? other.m_floatCollider : null;
            if (mine == null || theirs == null) return float.MaxValue;
            var a = mine.ClosestPoint(other.transform.position);
            var b = theirs.ClosestPoint(a);
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // Living crew that can go over: not at the helm, not already over, no archers or mages.
        List<ZDO> BoarderZdos()
        {
            var list = new List<ZDO>();
            var zdo = view.GetZDO();
            for (int i = 1; i < 5; i++)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i));
                if (id.IsNone()) continue;
                var crew = ZDOMan.instance.GetZDO(id);
                if (crew == null || crew.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
                if (crew.GetInt(SeaNames.Key("boarded"), 0) == 1 || crew.GetInt(SeaNames.Key("seated"), 0) == 1) continue;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(crew.GetPrefab()) : null;
                if (prefab == null || prefab.name.IndexOf("Archer", StringComparison.Ordinal) >= 0
                    || prefab.name.IndexOf("Mage", StringComparison.Ordinal) >= 0) continue;
                list.Add(crew);
            }
            return list;
        }

        /// <summary>
        /// Marks the fight and the boarded ship in the ZDO and adds a living captain from slot 0
        /// who has not boarded. Each man's ZDO is taken over and given the prey and a boarding
        /// time. Times are staggered by a random 0.35 to 0.9 s each, converted to 100 ns ticks (×
        /// 1e7).
        /// </summary>
        void Board(Ship preyShip)
        {
            var boarders = BoarderZdos();
            var preyView = preyShip != null ? preyShip.GetComponent<ZNetView>() : null;
            if (boarders.Count == 0 || preyView == null || !preyView.IsValid() || ZNet.instance == null) return;
            var now = ZNet.instance.GetTime().Ticks;
            float delay = 0f;
            view.GetZDO().Set(SeaNames.Key("fight"), 1);
            view.GetZDO().Set(SeaNames.Key("boardingdone"), 1);
            view.GetZDO().Set(SeaNames.Key("boardedship"), preyView.GetZDO().m_uid);
            var captainId = view.GetZDO().GetZDOID(SeaNames.Key("crew0"));
            var captain = captainId.IsNone() ? null : ZDOMan.instance.GetZDO(captainId);
            if (captain != null && captain.GetFloat(ZDOVars.s_health, 1f) > 0f
                && captain.GetInt(SeaNames.Key("boarded"), 0) != 1 && !boarders.Contains(captain))
                boarders.Add(captain);
            foreach (var crew in boarders)
            {
                if (!crew.IsOwner()) crew.SetOwner(ZDOMan.GetSessionID());
                crew.Set(SeaNames.Key("prey"), preyView.GetZDO().m_uid);
                crew.Set(SeaNames.Key("boardAt"), now + (long)(delay * 1e7f));
                delay += UnityEngine.Random.Range(0.35f, 0.9f);
            }
            SeaLog.Info("boarding: " + boarders.Count + " man/men of a pirate ship go over to "
                + Utils.GetPrefabName(preyShip.gameObject) + ".");
        }

        // After a boarding, crew on the other deck follows a player who crosses between the ships.
        void FollowPlayer()
        {
            if (Time.time < nextFollow) return;
            nextFollow = Time.time + 0.5f;
            var zdo = view.GetZDO();
            if (zdo.GetInt(SeaNames.Key("boardingdone"), 0) != 1 || ZNet.instance == null || ZNetScene.instance == null) return;
            var boardedId = zdo.GetZDOID(SeaNames.Key("boardedship"));
            var boardedGo = boardedId.IsNone() ? null : ZNetScene.instance.FindInstance(boardedId);
            var boardedShip = boardedGo != null ? boardedGo.GetComponent<Ship>() : null;
            if (boardedShip == null) return;
            Ship standing = null;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                var on = player.GetStandingOnShip();
                if (on != ship && on != boardedShip) continue;
                standing = on;
                if (player == Player.m_localPlayer) break;
            }
            var standingView = standing != null ? standing.GetComponent<ZNetView>() : null;
            if (standingView == null || !standingView.IsValid()) return;
            var now = ZNet.instance.GetTime().Ticks;
            float delay = 0f;
            int sent = 0;
            // Walks from slot 4 down to the captain in slot 0.
            for (int i = 4; i >= 0; i--)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i));
                if (id.IsNone()) continue;
                var crew = ZDOMan.instance.GetZDO(id);
                var go = crew != null ? ZNetScene.instance.FindInstance(id) : null;
                var man = go != null ? go.GetComponent<Character>() : null;
                if (man == null || man.IsDead() || crew.GetLong(SeaNames.Key("boardAt"), 0L) != 0L) continue;
                float orderedAt;
                if (followOrdered.TryGetValue(id, out orderedAt) && Time.time - orderedAt < 3f) continue;
                var deck = DeckPost.DeckOf(man);
                if (deck == null || deck == standing) continue;
                if (!crew.IsOwner()) crew.SetOwner(ZDOMan.GetSessionID());
                crew.Set(SeaNames.Key("prey"), standingView.GetZDO().m_uid);
                crew.Set(SeaNames.Key("boardAt"), now + (long)(delay * 1e7f));
                followOrdered[id] = Time.time + delay;
                delay += UnityEngine.Random.Range(0.35f, 0.9f);
                sent++;
            }
            if (sent > 0)
                SeaLog.Info("boarding: " + sent + " man/men follow the player to the "
                    + (standing == ship ? "pirate ship" : "boarded ship") + ".");
        }

        /// <summary>
        /// Nearest ship with a player aboard within 450 m that Is does not reject. A freed pirate
        /// hull with a player aboard can therefore be prey.
        /// </summary>
        Ship FindPrey()
        {
            Ship best = null;
            float bestSqr = 202500f;
            foreach (var instance in Ship.Instances)
            {
                var other = instance as Ship;
                if (other == null || other == ship || !other.HasPlayerOnboard() || Is(other)) continue;
                var sqr = (other.transform.position - transform.position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = other; }
            }
            return best;
        }

        /// <summary>
        /// True while any listed crewman in slots 0 to 4 is alive and seated.
        /// </summary>
        bool HelmManned()
        {
            var zdo = view.GetZDO();
            for (int i = 0; i < 5; i++)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i));
                if (id.IsNone()) continue;
                var crew = ZDOMan.instance.GetZDO(id);
                if (crew != null && crew.GetFloat(ZDOVars.s_health, 1f) > 0f && crew.GetInt(SeaNames.Key("seated"), 0) == 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Living crew over the spawned crew count in the ZDO. With 5 spawned and 2 alive it gives
        /// 0.4. A count of 0 gives 0, which Think treats as a dead crew.
        /// </summary>
        float Alive()
        {
            var zdo = view.GetZDO();
            var count = zdo.GetInt(SeaNames.Key("crewn"), 0);
            if (count <= 0) return 0f;
            int living = 0;
            for (int i = 0; i < 5; i++)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i));
                if (id.IsNone()) continue;
                var crew = ZDOMan.instance.GetZDO(id);
                if (crew != null && crew.GetFloat(ZDOVars.s_health, 1f) > 0f) living++;
            }
            return Mathf.Clamp01((float)living / count);
        }

        /// <summary>
        /// True when the nearest player is beyond the release setting, which also holds when no
        /// player exists. Also true after 75 s with no prey in range when the nearest player is
        /// more than 120 m off.
        /// </summary>
        bool ShouldRelease()
        {
            float nearest = float.MaxValue;
            foreach (var player in Player.GetAllPlayers())
            {
                var d = Vector3.Distance(player.transform.position, transform.position);
                if (d < nearest) nearest = d;
            }
            if (nearest > SeaSettings.Release) return true;
            if (idleSince > 0f && Time.time - idleSince > 75f && nearest > 120f) return true;
            return false;
        }

        // Ramming: a hard enough knock damages the other hull, then the ship backs off.
        void OnCollisionEnter(Collision c)
        {
            DiagTouch(c);
            if (!Owner || Yielded || mode == Mode.Lost || mode == Mode.Hook || circling || returning() || Fight() || !manned) return;
            var other = c.collider != null ? c.collider.GetComponentInParent<Ship>() : null;
            if (other == null || other == ship || Is(other)) return;
            if (Time.time - lastHit < 3f) return;
            var speed = c.relativeVelocity.magnitude;
            if (speed < 1.6f) return;
            lastHit = Time.time;
            var otherWear = other.GetComponent<WearNTear>();
            if (otherWear != null)
            {
                var share = Mathf.Clamp(0.035f * speed / 4f, 0.02f, 0.1f) * SeaSettings.PirateHullDamage * SeaTiers.Of(tier).Ram;
                var hit = new HitData();
                hit.m_damage.m_blunt = otherWear.m_health * share;
                hit.m_point = c.contactCount > 0 ? c.GetContact(0).point : other.transform.position;
                hit.m_dir = (other.transform.position - transform.position).normalized;
                hit.m_pushForce = 0f;
                otherWear.Damage(hit);
            }
            rams++;
            mode = Mode.Backoff;
            modeSince = Time.time;
        }

        /// <summary>
        /// Lets go of any hook. Only the owner drops the contract cargo.
        /// </summary>
        void OnHullDestroyed()
        {
            DropHook();
            if (Owner) DropContractCargo();
        }

        /// <summary>
        /// Drops the cargo at most once per ZDO, guarded by the ContractDropped flag. An empty
        /// contract drops nothing.
        /// </summary>
        void DropContractCargo()
        {
            if (view == null || !view.IsValid()) return;
            var zdo = view.GetZDO();
            var contract = zdo.GetString(SeaKeys.Contract, "");
            if (contract.Length == 0 || zdo.GetInt(SeaKeys.ContractDropped, 0) == 1) return;
            zdo.Set(SeaKeys.ContractDropped, 1);
            SeaContractCargo.Drop(transform.position, contract, zdo.GetLong(SeaKeys.ContractOwner, 0L),
                zdo.GetInt(SeaKeys.ContractBarrel, 0) == 1);
        }

        /// <summary>
        /// Only the owner clears the ZDO hook keys. Errors during the clearing are swallowed. Local
        /// hook state and the hand rope are reset on every peer. Unlike Snap, it leaves the mode
        /// and the retry time alone.
        /// </summary>
        void DropHook()
        {
            try
            {
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    var zdo = view.GetZDO();
                    zdo.Set(SeaNames.Key("hookprey"), ZDOID.None);
                    zdo.Set(SeaNames.Key("hookat"), 0L);
                    zdo.Set(SeaNames.Key("hookholds"), 0);
                }
                if (hookSpear != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(hookSpear);
            }
            catch (Exception) { }
            hookSpear = null; hookPrey = null;
            hookLanded = false; hookThrown = false; hookLocked = false;
            lineConnect = null; ropeReal = false; tied = false;
            if (rope != null) rope.enabled = false;
        }

        /// <summary>
        /// The crew goes first, while the hull's ZDO still lists them, then the hull itself.
        /// </summary>
        void Release()
        {
            SeaLog.Info("pirates: a ship of tier " + tier + " is let go (no one near).");
            DestroyCrew();
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// A loaded crewman is destroyed through the scene. One that is not loaded has its ZDO
        /// destroyed directly.
        /// </summary>
        void DestroyCrew()
        {
            var zdo = view.GetZDO();
            for (int i = 0; i < 5; i++)
            {
                var id = zdo.GetZDOID(SeaNames.Key("crew" + i)); if (id.IsNone()) continue;
                var go = ZNetScene.instance.FindInstance(id);
                if (go != null) ZNetScene.instance.Destroy(go);
                else { var crew = ZDOMan.instance.GetZDO(id); if (crew != null) ZDOMan.instance.DestroyZDO(crew); }
            }
        }

        /// <summary>
        /// Hunt runs at the target. Backoff flees after a ram. Alongside lies beside it. Lost means
        /// the whole crew is dead. Hook holds a harpoon rope. Away opens distance so the turn fits.
        /// Circle keeps to the profile's ring.
        /// </summary>
        enum Mode
        {
            Hunt,
            Backoff,
            Alongside,
            Lost,
            Hook,
            Away,
            Circle,
        }
    }
}
