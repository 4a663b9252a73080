using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
// CatapultRig.cs — the catapult testing range. Levers turn the catapult left
// and right, Power cycles the range used by the numbered markers on the
// course. A shot is computed where it is fired and crosses to every machine
// as a RoomState message, which each one animates.
namespace ImmersiveTrader.Dungeons
{
    public sealed class CatapultRig : MonoBehaviour
    {
        internal string Id = "catapult";
        internal RoomState State;
        internal Vector3 Position;
        internal Quaternion Rotation = Quaternion.identity;
        internal Vector3 Console = new Vector3(-5.6f, 0f, 1f);   // facing -x, hanging off the trench wall
        // The range of each power setting. AutoRanges recomputes all five from
        // the room geometry when a target is named.
        internal float[] Ranges = new float[]{11f, 14.5f, 18f, 21.5f, 25f};
        internal bool ThreeLevers;               // three poles with levers instead of the wall console
        internal string AmmoItem = "Catapult_ammo";
        internal string AutoTarget = "";          // the TargetZone to aim at when the prefab pose is measured
        private const float TargetHalfWidth = 0.9f;
        private const float TargetHalfHeight = 0.9f;
        private Transform yaw;
        private Transform arm;
        private Transform cup;
        private GameObject model;
        private Quaternion armBase = Quaternion.identity;
        private Transform ball;
        private float[] path;          // x,y,z,dx,dy,dz, time to impact, hit
        private string targetId = "";
        private float flightStart = -1000f;
        private bool impactDone = true;
        private bool started;
        private string seen = "";       // the last shot message applied
        // Launch angle from horizontal, and the timing of the arm's swing.
        private const float LaunchDegrees = 30f;
        private const float Swing = 0.5f;        // seconds to swing out
        private const float Back = 2.5f;         // and settle
        private const float Release = 0.32f;     // the shot leaves the cup at this point in the swing
        private float armSign = 1f;              // which way the arm swings, measured in CheckPose
        private const float ArmTravel = -230f;   // degrees the arm travels at full swing
        // The stone ball's scale, so the load ball matches it.
        private const float BallScale = 1.5f;
        private const float Gravity = 9.81f;
        private int YawDeg { get { return State.GetInt(State.K(Id, "yaw"), 0); } }
        private int Power { get { return Mathf.Clamp(State.GetInt(State.K(Id, "pow"), 3), 1, Ranges.Length); } }
        private bool Loaded { get { return State.GetInt(State.K(Id, "ld"), 0) == 1; } }

        private void Start()
        {
            yaw = new GameObject("CatapultYaw").transform;
            yaw.SetParent(transform, false);
            yaw.localPosition = Position;
            yaw.localRotation = Rotation;
            model = ThreeLevers ? Scenery.Decor("Catapult", yaw, Vector3.zero, Quaternion.identity, Vector3.one)
                : Scenery.Prop("Catapult", yaw, Vector3.zero, Quaternion.identity, Vector3.one);
            if (model != null)
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                {
                    // the arm itself is named Arm; ItemPoint is its throwing cup
                    if (arm == null && string.Equals(t.name, "Arm", StringComparison.OrdinalIgnoreCase))
                    {
                        arm = t;
                        armBase = t.localRotation;
                    }
                    if (cup == null && string.Equals(t.name, "ItemPoint", StringComparison.OrdinalIgnoreCase)) cup = t;
                }
            if (arm == null || cup == null) Host.Log.LogWarning("IT dung catapult: no Arm / ItemPoint in the prefab.");
            CheckPose();
            AutoRanges();
            BuildConsole();
        }

        // Called from Start: the cup's world position then measures where the
        // ball sits, and the target's, where it must end up.
        private void AutoRanges()
        {
            if (AutoTarget.Length == 0 || arm == null || cup == null || transform.parent == null) return;
            Transform target = null;
            foreach (var z in transform.parent.GetComponentsInChildren<TargetZone>(true))
                if (z.Id == AutoTarget) { target = z.transform; break; }
            if (target == null) { Host.Log.LogWarning("IT dung catapult: no target " + AutoTarget); return; }
            // Aim at the target, so the measured cup position is the one the
            // shot launches from.
            Quaternion yawSaved = yaw.rotation;
            Vector3 toTarget = target.position - yaw.position;
            toTarget.y = 0f;
            // A target under 1 m from the pivot gives no usable direction for LookRotation, so the
            // ranges keep their defaults.
            if (toTarget.sqrMagnitude < 1f) return;   // target inside the yaw pivot
            yaw.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            // Measured at the release, not at rest.
            Quaternion swingSaved = arm.localRotation;
            // The arm is posed at the release moment, read, and then restored along with the yaw.
            // This is the same pose Fire measures from, so the range matches the real launch
            // point.
            arm.localRotation = armBase * Quaternion.Euler(ArmAngle(Release), 0f, 0f);
            Vector3 toCup = target.position - cup.position;
            toCup.y = 0f;
            float relY = cup.position.y - yaw.position.y;   // where the ball leaves, above the pivot
            arm.localRotation = swingSaved;
            yaw.rotation = yawSaved;
            float horiz = toCup.magnitude;
            // The target's centre sits 1.1 m above its own transform. It is
            // reachable when a ball launched at 30 degrees lands on it.
            float dH = (target.position.y + 1.1f) - yaw.position.y;
            float ang = LaunchDegrees * Mathf.Deg2Rad;
            float cs = Mathf.Cos(ang), tg = Mathf.Tan(ang), sn = Mathf.Sin(ang);
            // The same formula solved for this target's height: the speed that lands the ball dH
            // above the pivot at horiz metres. If num is 0.1 or less the target cannot be reached
            // at 30 degrees, and range falls back to the plain horizontal distance.
            float num = 2f * cs * cs * (relY + horiz * tg - dH);
            float range = horiz;
            if (num > 0.1f)
            {
                float sv = Mathf.Sqrt(Gravity * horiz * horiz / num);
                // Converts that speed back into the range Fire expects, where the ball lands at
                // pivot height from relY up. Using the speed found above keeps Fire's formula in
                // step with the true target height.
                range = sv * cs / Gravity * (sv * sn + Mathf.Sqrt(sv * sn * sv * sn + 2 * Gravity * Mathf.Max(0.2f, relY)));
            }
            // Which power reaches the target is drawn once per run and kept in
            // the room state; the other ranges step 3.5 m around it.
            string ckKey = State.K(Id, "ck");
            int drawn = State.GetInt(ckKey, 0);
            bool first = drawn == 0;
            // The draw is stored under "ck" so every machine and a later Start reuse the same
            // answer instead of drawing a new one. Zero means not drawn yet, which is why the draw
            // is 1..5.
            if (first) { drawn = UnityEngine.Random.Range(1, 6); State.Set(ckKey, drawn); }
            float[] rs = new float[5];
            // The drawn power gets the computed range and each step away adds or removes 3.5 m.
            // The floor 6 + 2k keeps every range positive and rising. With range 18 and drawn 2,
            // this gives 14.5, 18, 21.5, 25, 28.5.
            for (int k = 0; k < 5; k++) rs[k] = Mathf.Max(6f + 2f * k, range + (k - (drawn - 1)) * 3.5f);
            Ranges = rs;
            if (first)
            {
                // A fresh run starts the power and the yaw somewhere else.
                var pows = new List<int>();
                // The starting power is never the right one, so a fresh run cannot be solved by
                // firing straight away.
                for (int k = 1; k <= 5; k++) if (k != drawn) pows.Add(k);
                State.Set(State.K(Id, "pow"), pows[UnityEngine.Random.Range(0, pows.Count)]);
                // The yaw's forward, read in the parent's space.
                Vector3 fwd = yaw.parent != null ? yaw.parent.TransformDirection(Rotation * Vector3.forward) : yaw.forward;
                fwd.y = 0;
                float cur = Vector3.SignedAngle(fwd, toTarget, Vector3.up);
                // A first yaw in 3 degree steps from -30 to 30, at least 15
                // degrees off the target.
                var ys = new List<int>();
                // Starting yaws within 15 degrees of the target's bearing are left out. If none
                // are left, the yaw keeps its stored value.
                for (int dg = -30; dg <= 30; dg += 3) if (Mathf.Abs(dg - cur) >= 15f) ys.Add(dg);
                if (ys.Count > 0) State.Set(State.K(Id, "yaw"), ys[UnityEngine.Random.Range(0, ys.Count)]);
                Host.Log.LogInfo("IT dung catapult: the right power is " + drawn + ", the right aim " + cur.ToString("0")
                    + " degrees; it starts at power " + State.GetInt(State.K(Id, "pow"), 0) + ", aim " + State.GetInt(State.K(Id, "yaw"), 0) + ".");
            }
            Host.Log.LogInfo("IT dung catapult: target " + AutoTarget + " is " + horiz.ToString("0.0") + " m away and "
                + dH.ToString("0.0") + " m up from the release point (" + relY.ToString("0.0") + " m up): power 4 = range " + range.ToString("0.0"));
        }

        private void BuildConsole()
        {
            Transform panel = new GameObject("CatapultConsole").transform;
            panel.SetParent(transform, false);
            panel.localPosition = Position + Rotation * Console;
            // the panel sits off the trench wall facing along the room
            panel.localRotation = Rotation * Quaternion.Euler(0f, Console.x > 0f ? -90f : 90f, 0f);
            if (ThreeLevers)
            {
                // three poles: turn left, power, turn right
                foreach (var x in new[] { 1.1f, 0f, -1.1f })
                {
                    Scenery.Decor("woodiron_pole", panel, new Vector3(x, 0f, 0f), Quaternion.identity, Vector3.one);
                    Scenery.Body("LeverPole", panel, new Vector3(x, 0.5f, 0f), new Vector3(0.4f, 1f, 0.4f), "piece");
                }
                Lever.Make(panel, "lever_a", new Vector3(1.1f, 0.75f, 0.19f), Vector3.forward, State,
                    Id + "L", Host.T("Lever: turn left"), () => Host.F("Turn the catapult left (aim {0})", YawDeg),
                    user => Button(0, user));
                Lever.Make(panel, "lever_b", new Vector3(0f, 0.75f, 0.19f), Vector3.forward, State,
                    Id + "P", Host.T("Lever: power"), () => Host.F("Power {0} of {1}: pull for more", Power, Ranges.Length),
                    user => Button(2, user));
                Lever.Make(panel, "lever_a", new Vector3(-1.1f, 0.75f, 0.19f), Vector3.forward, State,
                    Id + "R", Host.T("Lever: turn right"), () => Host.F("Turn the catapult right (aim {0})", YawDeg),
                    user => Button(1, user));
            }
            else
            {
                // a stone wall with the turn and power levers and the fire
                // throttle across its front
                Scenery.Decor("stone_wall_4x2", panel, new Vector3(0f, 1.1f, 0f), Quaternion.identity, Vector3.one);
                Scenery.Body("ConsoleBody", panel, new Vector3(0f, 1.1f, 0f), new Vector3(4f, 2.2f, 1f), "piece");
                Lever.Make(panel, "lever_a", new Vector3(1.5f, 1.2f, 0.62f), Vector3.forward, State,
                    Id + "L", Host.T("Lever: turn left"), () => Host.F("Turn the catapult left (aim {0})", YawDeg),
                    user => Button(0, user));
                Lever.Make(panel, "lever_b", new Vector3(0.5f, 1.2f, 0.62f), Vector3.forward, State,
                    Id + "P", Host.T("Lever: power"), () => Host.F("Power {0} of {1}: pull for more", Power, Ranges.Length),
                    user => Button(2, user));
                Lever.Make(panel, "throttle", new Vector3(-0.55f, 1.1f, 0.62f), Vector3.forward, State,
                    Id + "F", Host.T("Throttle: fire"), () => Loaded ? Host.T("Fire") : Host.T("Fire (nothing loaded)"),
                    user => Button(4, user));
                Lever.Make(panel, "lever_a", new Vector3(-1.5f, 1.2f, 0.62f), Vector3.forward, State,
                    Id + "R", Host.T("Lever: turn right"), () => Host.F("Turn the catapult right (aim {0})", YawDeg),
                    user => Button(1, user));
            }
            // Using the catapult loads it; on the three-lever catapult a loaded
            // one fires.
            Func<string> loadText = () =>
            {
                if (Loaded) return ThreeLevers ? Host.T("Fire") : Host.T("Loaded");
                return StoneCarry.Active || Use.Carried(Player.m_localPlayer, AmmoItem) != null
                    ? Host.T("Load the stone ball") : Host.T("Load (carry a stone ball here)");
            };
            Func<Humanoid, bool> loadOrFire = user =>
            {
                if (Loaded && ThreeLevers) Fire(user);
                else LoadFromInventory(user);
                return true;
            };
            if (cup != null)
            {
                var loadSpot = Scenery.Body("LoadSpot", cup, new Vector3(0f, 0.2f, 0f),
                    new Vector3(2.2f, 2f, 2.2f), "piece_nonsolid");
                Use.On(loadSpot, Host.T("Catapult"), loadText, loadOrFire, LoadItem);
            }
            if (ThreeLevers)
            {
                var pullColl = Scenery.Body("CatapultUse", yaw, new Vector3(0f, 1.2f, -0.8f),
                    new Vector3(4f, 2.4f, 6f), "piece");
                Use.On(pullColl, Host.T("Catapult"), loadText, loadOrFire, LoadItem);
            }
        }

        private bool Button(int i, Humanoid user)
        {
            if (State == null || !State.Valid) return false;
            switch (i)
            {
                case 0: State.Set(State.K(Id, "yaw"), Mathf.Max(-30, YawDeg - 3)); break;       // turn left
                case 1: State.Set(State.K(Id, "yaw"), Mathf.Min(30, YawDeg + 3)); break;        // back right
                // Cycles 1..5: power 5 wraps to 1.
                case 2: State.Set(State.K(Id, "pow"), Power % Ranges.Length + 1); break;        // cycle range 1..5
                case 4: Fire(user); break;                        // shoot
            }
            return true;
        }

        /// <summary>Put one of your own Catapult_ammo into the cup.</summary>
        private bool LoadItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != AmmoItem) return false;
            if (Loaded) { user.Message(MessageHud.MessageType.Center, Host.T("Already loaded.")); return true; }
            // If the item cannot be removed, nothing is loaded and other handlers may try.
            if (!user.GetInventory().RemoveOneItem(item)) return false;
            State.Set(State.K(Id, "ld"), 1);
            Fx.Play("vfx_catapult_load", yaw.position + Vector3.up * 1.5f, Quaternion.identity, 4f);
            Fx.Play("sfx_catapult_ammo_load", yaw.position + Vector3.up * 1.5f, Quaternion.identity, 4f);
            return true;
        }

        // A carried stone ball loads first; otherwise a ball from the
        // inventory.
        private void LoadFromInventory(Humanoid user)
        {
            if (Loaded) { user.Message(MessageHud.MessageType.Center, Host.T("Already loaded.")); return; }
            // The carried stone only counts for the local player, since StoneCarry is not tied to
            // any user.
            if (StoneCarry.Active && user == Player.m_localPlayer && StoneCarry.Consume())
            {
                State.Set(State.K(Id, "ld"), 1);
                Fx.Play("vfx_catapult_load", yaw.position + Vector3.up * BallScale, Quaternion.identity, 4f, 1f);
                Fx.Play("sfx_catapult_ammo_load", yaw.position + Vector3.up * BallScale, Quaternion.identity, 4f, 1f);
                return;
            }
            var ball = Use.Carried(user, AmmoItem);
            if (ball == null) { user.Message(MessageHud.MessageType.Center, Host.T("The catapult needs a stone ball: take one from the pile.")); return; }
            LoadItem(user, ball);
        }

        // The yaw's current aim in world space.
        private Vector3 Forward()
        {
            // Needs a parent for yaw; rigs are always placed under a room transform.
            return yaw.parent.TransformDirection(Rotation * Quaternion.Euler(0f, YawDeg, 0f) * Vector3.forward);
        }

        private void Update()
        {
            if (State == null || !State.Valid || yaw == null) return;
            yaw.localRotation = Rotation * Quaternion.Euler(0f, YawDeg, 0f);
            string sh = State.GetString(State.K(Id, "sh"), "");
            if (sh != seen)
            {
                seen = sh;
                // The first frame only records the shot already there, so an
                // old shot is not replayed.
                if (started && sh.Length > 0) BeginFlight(sh);
            }
            started = true;
            Animate();
        }

        // shot = "<start seconds>;x;y;z;dx;dy;dz;<impact seconds>;<hit>;<target id>".
        // A shot whose start is more than 20 s old is ignored.
        private void BeginFlight(string shot)
        {
            string[] f = shot.Split(';');
            if (f.Length < 10) return;
            long t;
            // Shots more than 20 s old are dropped so a late joiner does not play out a stale
            // flight. The flight clock is backdated by the message's age so every machine reaches
            // the impact at the same moment.
            if (!long.TryParse(f[0], out t) || RoomState.Since(t) > 20d) return;
            float[] p = new float[8];
            // Fire writes with the invariant culture, so reading must use it too or a comma
            // decimal locale would misread the numbers.
            for (int i = 0; i < 8; i++) p[i] = float.Parse(f[1 + i], CultureInfo.InvariantCulture);
            path = p;
            targetId = f[9];
            flightStart = Time.time - (float)RoomState.Since(t);
            impactDone = false;
            Fx.Play("sfx_catapult_charge", yaw.position, Quaternion.identity, 4f, 1f);
        }

        // The ball in the arm's cup: it rides the cup up and releases during
        // the swing.
        private void DropBall()
        {
            if (ball != null) Destroy(ball.gameObject);
            ball = null;
        }
        private void MakeBall()
        {
            if (ball != null) return;
            var made = Scenery.Decor("Catapult_ammo", cup != null ? cup : transform,
                cup != null ? new Vector3(0f, 0.25f, 0f) : Vector3.zero, Quaternion.identity,
                Vector3.one * BallScale);
            if (made != null) ball = made.transform;
        }
        private void Animate()
        {
            float since = Time.time - flightStart;
            bool inFlight = path != null && !impactDone;
            if (arm != null) arm.localRotation = armBase * Quaternion.Euler(ArmAngle(path == null ? -1f : since), 0f, 0f);
            if (!inFlight)
            {
                if (Loaded) MakeBall(); else DropBall();
                return;
            }
            float t = path[6];
            bool released = since >= Release;
            MakeBall();
            if (ball == null) return;
            if (!released) return;      // still riding in the cup
            // Unparented with its world pose kept, so the ball leaves the swinging cup where it is
            // and follows the stored arc from then on.
            if (cup != null && ball.parent == cup) ball.SetParent(transform, true);
            // Capped at the impact time so the ball rests at the impact point rather than falling
            // through it.
            float fly = Mathf.Min(since - Release, t);
            Vector3 startPos = new Vector3(path[0], path[1], path[2]);
            Vector3 ground = new Vector3(path[3], path[4], path[5]);
            ball.position = startPos + ground * fly + 4.905f * fly * fly * Vector3.down;
            ball.rotation = Quaternion.identity;
            if (since - Release >= t)
            {
                impactDone = true;
                Vector3 impact = startPos + ground * t + 4.905f * t * t * Vector3.down;
                Fx.Play("vfx_RockDestroyed", impact, Quaternion.identity, 5f, BallScale);
                Fx.Play("sfx_rock_destroyed", impact, Quaternion.identity, 4f, 1f);
                Fx.Shake(impact, LaunchDegrees, 0.12f);
                DropBall();
                // The hit flag was fixed when the shot was fired.
                if (path[7] > 0.5f)
                {
                    foreach (var z in GetComponentsInChildren<TargetZone>(true))
                        if (z.Id == targetId) z.OnHit();
                    // The zone may sit under the catapult or under its parent, so both trees are
                    // searched. A zone present in both would be hit twice.
                    foreach (var z in transform.parent.GetComponentsInChildren<TargetZone>(true))
                        if (z.Id == targetId) z.OnHit();
                }
            }
        }

        // The arm's angle during a shot: it swings out, then settles back.
        private float ArmAngle(float since)
        {
            if (since <= 0f) return 0f;
            // SmoothStep out over Swing seconds, then a straight line back over Back seconds; a
            // negative time from an idle arm gives 0.
            float up = since < Swing ? Mathf.SmoothStep(0f, 1f, since / Swing) :
                1f - Mathf.Clamp01((since - Swing) / Back);
            return ArmTravel * armSign * up;
        }

        // Measures which way the arm swings, and turns the model half round
        // when the cup's wing at the release points away from the aim.
        private void CheckPose()
        {
            if (arm == null || cup == null || model == null) return;
            var savedArm = arm.localRotation;
            // Turns the arm 90 degrees each way and compares the cup's height. The side that
            // raises the cup at -90 decides the sign, so ArmTravel swings the loaded cup the right
            // way in any prefab.
            arm.localRotation = armBase * Quaternion.Euler(-90f, 0f, 0f);
            float ballUp = cup.position.y;
            arm.localRotation = armBase * Quaternion.Euler(90f, 0f, 0f);
            float cupUp = cup.position.y;
            armSign = ballUp >= cupUp ? 1f : -1f;
            // The wing's direction at the release point.
            arm.localRotation = armBase * Quaternion.Euler(ArmAngle(Release), 0f, 0f);
            Vector3 wing = cup.position - arm.position;
            wing.y = 0f;
            Vector3 fwd = yaw.parent.TransformDirection(Rotation * Vector3.forward);
            // If the cup points behind the aim at release, the model is turned 180 degrees so the
            // throw goes forward.
            if (Vector3.Dot(wing, fwd) < 0f)
                model.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            arm.localRotation = savedArm;
            Host.Log.LogInfo("IT dung catapult: arm sign " + armSign + ", model turned " + (Vector3.Dot(wing, fwd) < 0f));
        }

        // The shot itself: the arc under gravity from the yaw's current aim,
        // walked against every surface, with the result decided here and
        // carried in the message for the animation.
        private void Fire(Humanoid user)
        {
            if (!Loaded) { user.Message(MessageHud.MessageType.Center, Host.T("Nothing is loaded.")); return; }
            Vector3 aim = Forward();
            // The ball leaves the cup; without one it starts at a fixed point
            // down-range.
            Vector3 start = yaw.position + aim * 3.5f + Vector3.up * 6f;
            if (arm != null && cup != null)
            {
                var save = arm.localRotation;
                arm.localRotation = armBase * Quaternion.Euler(ArmAngle(Release), 0f, 0f);
                start = cup.position;
                arm.localRotation = save;
            }
            // Launched at LaunchDegrees, speed chosen per range.
            float relY = Mathf.Max(0.5f, start.y - yaw.position.y);
            float range = Ranges[Power - 1];
            float ang = LaunchDegrees * Mathf.Deg2Rad;
            float cs = Mathf.Cos(ang), tg = Mathf.Tan(ang);
            // Speed squared for a 30 degree launch from relY above the pivot to land range away at
            // pivot height: v² = g·r² / (2·cos²θ·(relY + r·tanθ)). For r = 18, relY = 2: 2·0.75·(2
            // + 10.39) = 18.59, and 9.81·324 / 18.59 ≈ 171, so v ≈ 13.1 m/s.
            float launchSqr = Gravity * range * range / (2f * cs * cs * (relY + range * tg));
            Vector3 vel = aim * (Mathf.Sqrt(launchSqr) * cs)
                + Vector3.up * (Mathf.Sqrt(launchSqr) * Mathf.Sin(ang));
            int mask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small", "piece_nonsolid", "terrain");
            float total = 8f; int hit = 0; string tid = "";
            Vector3 prev = start;
            for (float s = 0.04f; s < 8f; s += 0.04f)
            {
                // Position at s seconds after release under constant velocity plus gravity; 4.905
                // is Gravity / 2. Each step is 0.04 s, so the ball is walked along the arc in
                // short straight segments, each raycast from the previous point.
                Vector3 cur = start + vel * s + 4.905f * s * s * Vector3.down;
                Vector3 seg = cur - prev;
                RaycastHit[] hitsArr = Physics.RaycastAll(prev, seg.normalized, seg.magnitude, mask, QueryTriggerInteraction.Collide);
                // RaycastAll returns hits in no set order; sorting by distance makes the first
                // surface the ball meets the one that stops it.
                Array.Sort(hitsArr, (a, b) => a.distance.CompareTo(b.distance));
                bool stop = false;
                foreach (var h in hitsArr)
                {
                    // The catapult's own model and any use collider (load spot, pull box) lie
                    // along the first part of the arc and must not stop the shot.
                    if (model != null && h.collider.transform.IsChildOf(model.transform)) continue;
                    if (h.collider.GetComponent<Use>() != null) continue;
                    // The first moments of flight never stop the ball.
                    if (s < 0.12f) continue;
                    var zone = h.collider.GetComponentInParent<TargetZone>();
                    if (zone != null)
                    {
                        Vector3 local = zone.transform.InverseTransformPoint(h.point);
                        // The target's centre is 1 m above its transform in its local space; a hit
                        // counts only within 0.9 m of it either side and up or down. A hit on the
                        // zone outside that box still stops the ball, but with hit left at 0.
                        if (Mathf.Abs(local.x) <= TargetHalfWidth && Mathf.Abs(local.y - 1f) <= TargetHalfHeight)
                        {
                            hit = 1;
                            tid = zone.Id;
                        }
                    }
                    // Impact time is interpolated inside the step: the step's start time plus the
                    // hit's fraction of the segment. A hit halfway along the segment starting at s
                    // = 1.00 gives 1.00 + 0.02 = 1.02 s. This value, not the raycast, is what
                    // every machine animates to.
                    total = s - 0.04f + 0.04f * (h.distance / Mathf.Max(0.001f, seg.magnitude));
                    stop = true;
                    break;
                }
                if (stop) break;
                prev = cur;
            }
            string msg = string.Join(";",
                RoomState.Now().ToString(CultureInfo.InvariantCulture),
                start.x.ToString("0.###", CultureInfo.InvariantCulture), start.y.ToString("0.###", CultureInfo.InvariantCulture), start.z.ToString("0.###", CultureInfo.InvariantCulture),
                vel.x.ToString("0.###", CultureInfo.InvariantCulture), vel.y.ToString("0.###", CultureInfo.InvariantCulture), vel.z.ToString("0.###", CultureInfo.InvariantCulture),
                total.ToString("0.###", CultureInfo.InvariantCulture), hit.ToString(), tid);
            // The load is cleared before the shot is published, so the same ball cannot be fired
            // twice.
            State.Set(State.K(Id, "ld"), 0);
            State.Set(State.K(Id, "sh"), msg);
        }
    }
}
