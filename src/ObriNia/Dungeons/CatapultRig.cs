/*
 * Runs a catapult puzzle piece: it builds a turning mount and model, puts levers and load spots on
 * a console, and keeps aim, power, the loaded flag and the last shot in shared RoomState keys made
 * from Id. Start finds the Arm and ItemPoint children and sets the arm's swing sign and the
 * model's facing. When AutoTarget names a TargetZone, it then sizes the five ranges around that
 * zone, and only after that builds the console. Firing traces the whole trajectory with raycasts
 * at once and stores the outcome as a shot string. Update compares that string to the last one
 * seen and replays the arm swing and ball flight from it, calling OnHit on the struck zone at
 * impact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ObriNia.Dungeons
{
    public sealed class CatapultRig : MonoBehaviour
    {
        /// <summary>
        /// Prefix for every RoomState key this rig uses and for its lever names, so two rigs in one
        /// room need different Ids.
        /// </summary>
        internal string Id = "catapult";
        internal RoomState State;
        internal Quaternion Rotation = Quaternion.identity;
        internal Vector3 Position;
        /// <summary>
        /// Console offset in the rig's local frame, turned by Rotation; its x sign decides whether
        /// the console is turned +90 or -90 degrees.
        /// </summary>
        internal Vector3 Console = new Vector3(-5.6f, 0f, 1f);
        /// <summary>
        /// Horizontal distance for each power level, read as Ranges[Power - 1]; AutoRanges replaces
        /// it with five values when a target is found.
        /// </summary>
        internal float[] Ranges = new float[] { 11f, 14.5f, 18f, 21.5f, 25f };
        internal bool ThreeLevers;
        internal string AmmoItem = "Catapult_ammo";
        /// <summary>
        /// Id of a TargetZone under the parent to size the ranges for; empty leaves Ranges as set.
        /// </summary>
        internal string AutoTarget = "";
        /// <summary>
        /// Half-size of the hit box in the zone's local space, centred at local y = 1, so hits
        /// count for x in [-0.9, 0.9] and y in [0.1, 1.9].
        /// </summary>
        private const float TargetHalfWidth = 0.9f;
        private const float TargetHalfHeight = 0.9f;

        private Transform yaw;
        private Transform arm;
        /// <summary>
        /// Rest rotation of the arm; every pose is this times an extra rotation about X.
        /// </summary>
        private Quaternion armBase = Quaternion.identity;
        private Transform cup;
        private GameObject model;
        private Transform ball;
        /// <summary>
        /// Flight read from the last shot: start xyz, velocity xyz, flight duration, hit flag (1 or
        /// 0).
        /// </summary>
        private float[] path;
        private string targetId = "";
        /// <summary>
        /// Far in the past, so elapsed time starts large and the arm rests until a shot arrives.
        /// </summary>
        private float flightStart = -1000f;
        private bool impactDone = true;
        /// <summary>
        /// False until the first Update, so a shot already in state when the rig loads is recorded
        /// but not replayed.
        /// </summary>
        private bool started;
        private string seen = "";

        private const float Gravity = 9.81f;
        private const float LaunchDegrees = 30f;
        private const float Swing = 0.5f;
        private const float Back = 2.5f;
        /// <summary>
        /// Seconds into the swing when the ball leaves the cup; Fire, AutoRanges and CheckPose all
        /// pose the arm at this moment.
        /// </summary>
        private const float Release = 0.32f;
        private const float ArmTravel = -230f;
        private const float BallScale = 1.5f;
        /// <summary>
        /// Set by CheckPose to 1 or -1 so that the negative ArmTravel lifts the cup.
        /// </summary>
        private float armSign = 1f;

        private int YawDeg
        {
            get { return State.GetInt(State.K(Id, "yaw"), 0); }
        }

        private int Power
        {
            // Defaults to 3 when unset and is clamped to 1..Ranges.Length, so it is always a valid
            // index base.
            get { return Mathf.Clamp(State.GetInt(State.K(Id, "pow"), 3), 1, Ranges.Length); }
        }

        private bool Loaded
        {
            // Stored as an int: 1 means a ball is loaded, anything else means empty.
            get { return State.GetInt(State.K(Id, "ld"), 0) == 1; }
        }

        private void Start()
        {
            // The mount is a child of the rig, so setting its local rotation turns the model and
            // everything attached to it.
            yaw = new GameObject("CatapultYaw").transform;
            yaw.SetParent(transform, false);
            yaw.localPosition = Position;
            yaw.localRotation = Rotation;
            model = ThreeLevers
                ? Scenery.Decor("Catapult", yaw, Vector3.zero, Quaternion.identity, Vector3.one)
                : Scenery.Prop("Catapult", yaw, Vector3.zero, Quaternion.identity, Vector3.one);
            if (model != null)
            {
                // Takes the first child named Arm and the first named ItemPoint, ignoring case and
                // including inactive ones.
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                {
                    if (arm == null && string.Equals(t.name, "Arm", StringComparison.OrdinalIgnoreCase))
                    {
                        arm = t;
                        armBase = t.localRotation;
                    }
                    if (cup == null && string.Equals(t.name, "ItemPoint", StringComparison.OrdinalIgnoreCase))
                    {
                        cup = t;
                    }
                }
            }
            // Only a warning: Fire and Animate fall back to a fixed launch point and no swing when
            // either is missing.
            if (arm == null || cup == null)
            {
                Host.Log.LogWarning("IT dung catapult: no Arm / ItemPoint in the prefab.");
            }
            // CheckPose runs first because it may turn the model, which moves the release-pose cup
            // that AutoRanges measures. The console is built last so its labels read the final
            // ranges.
            CheckPose();
            AutoRanges();
            BuildConsole();
        }

        private void AutoRanges()
        {
            if (AutoTarget.Length == 0 || arm == null || cup == null || transform.parent == null) { return; }
            Transform target = null;
            foreach (TargetZone z in transform.parent.GetComponentsInChildren<TargetZone>(true))
            {
                if (z.Id == AutoTarget) { target = z.transform; break; }
            }
            if (target == null) { Host.Log.LogWarning("IT dung catapult: no target " + AutoTarget); return; }

            // Turns the mount straight at the target and poses the arm at release to measure where
            // the ball leaves, then puts both back before anything renders.
            Quaternion oldYaw = yaw.rotation;
            Vector3 toTarget = target.position - yaw.position;
            toTarget.y = 0f;
            // A target less than 1 m away horizontally leaves Ranges unchanged.
            if (toTarget.sqrMagnitude < 1f) { return; }
            yaw.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);

            Quaternion oldArm = arm.localRotation;
            arm.localRotation = armBase * Quaternion.Euler(ArmAngle(Release), 0f, 0f);
            Vector3 cupToTarget = target.position - cup.position;
            cupToTarget.y = 0f;
            float hCup = cup.position.y - yaw.position.y;
            arm.localRotation = oldArm;
            yaw.rotation = oldYaw;
            float dCup = cupToTarget.magnitude;
            // Aims 1.1 m above the zone origin, inside the hit box's 0.1 to 1.9 band.
            float height = target.position.y + 1.1f - yaw.position.y;

            const float ang = LaunchDegrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(ang), tan = Mathf.Tan(ang), sin = Mathf.Sin(ang);
            // Launch speed at 30 degrees that carries the ball from the cup through the target
            // point; a denominator at or below 0.1 means no usable speed, and need stays the plain
            // distance.
            float denom = 2f * cos * cos * (hCup + dCup * tan - height);
            float need = dCup;
            if (denom > 0.1f)
            {
                float speed = Mathf.Sqrt(Gravity * dCup * dCup / denom);
                // Converts that speed back to the level-ground range from the cup height, the
                // quantity Fire turns into a speed.
                need = speed * cos / Gravity * (speed * sin + Mathf.Sqrt(speed * speed * sin * sin + 2f * Gravity * Mathf.Max(0.2f, hCup)));
            }
            string ck = State.K(Id, "ck");
            int best = State.GetInt(ck, 0);
            bool fresh = best == 0;
            // The correct power (1 to 5) is chosen once and kept under "ck", so reloads and other
            // clients rebuild the same ranges.
            if (fresh) { best = UnityEngine.Random.Range(1, 6); State.Set(ck, best); }

            float[] r = new float[5];
            // The correct slot gets need and neighbours step 3.5 m, floored at 6, 8, 10, 12, 14.
            // For example, need 20 and best 3 give 13, 16.5, 20, 23.5, 27.
            for (int i = 0; i < 5; i++) { r[i] = Mathf.Max(6f + 2f * i, need + (i - (best - 1)) * 3.5f); }
            Ranges = r;
            if (fresh)
            {
                // On first setup the starting power is any level but the correct one.
                List<int> agree = new List<int>();
                for (int p = 1; p <= 5; p++)
                {
                    if (p != best) { agree.Add(p); }
                }
                State.Set(State.K(Id, "pow"), agree[UnityEngine.Random.Range(0, agree.Count)]);

                Vector3 forwardNow = yaw.parent != null ? yaw.parent.TransformDirection(Rotation * Vector3.forward) : yaw.forward;
                forwardNow.y = 0f;
                // Angle from the mount's rest forward (aim 0) to the target, the aim a player must
                // reach.
                float off = Vector3.SignedAngle(forwardNow, toTarget, Vector3.up);
                List<int> ok = new List<int>();
                // Aims are multiples of 3 from -30 to 30; a start is only picked at least 15
                // degrees from the correct one, and aim stays unchanged if none qualify.
                for (int y = -30; y <= 30; y += 3)
                {
                    if (Mathf.Abs(y - off) >= 15f) { ok.Add(y); }
                }
                if (ok.Count > 0) { State.Set(State.K(Id, "yaw"), ok[UnityEngine.Random.Range(0, ok.Count)]); }
                Host.Log.LogInfo("IT dung catapult: the right power is " + best + ", the right aim " + off.ToString("0")
                    + " degrees; it starts at power " + State.GetInt(State.K(Id, "pow"), 0) + ", aim " + State.GetInt(State.K(Id, "yaw"), 0) + ".");
            }
            Host.Log.LogInfo("IT dung catapult: target " + AutoTarget + " is " + dCup.ToString("0.0") + " m away and " + height.ToString("0.0")
                + " m up from the release point (" + hCup.ToString("0.0") + " m up): power 4 = range " + need.ToString("0.0"));
        }

        private void BuildConsole()
        {
            Transform c = new GameObject("CatapultConsole").transform;
            c.SetParent(transform, false);
            // Placed relative to the mount's rest pose, so turning the aim does not move the
            // console.
            c.localPosition = Position + Rotation * Console;
            c.localRotation = Rotation * Quaternion.Euler(0f, Console.x > 0f ? -90f : 90f, 0f);

            Func<string> loadLabel = delegate()
            {
                if (!Loaded)
                {
                    return (StoneCarry.Active || Use.Carried(Player.m_localPlayer, AmmoItem) != null) ? Host.T("Load the stone ball") : Host.T("Load (carry a stone ball here)");
                }
                return ThreeLevers ? Host.T("Fire") : Host.T("Loaded");
            };
            // With three levers there is no fire throttle; using the catapult while loaded fires
            // it instead of loading.
            Func<Humanoid, bool> loadDo = delegate(Humanoid user)
            {
                if (Loaded && ThreeLevers) { Fire(user); return true; }
                LoadFromInventory(user);
                return true;
            };

            if (ThreeLevers)
            {
                foreach (float px in new float[] { 1.1f, 0f, -1.1f })
                {
                    Scenery.Decor("woodiron_pole", c, new Vector3(px, 0f, 0f), Quaternion.identity, Vector3.one);
                    Scenery.Body("LeverPole", c, new Vector3(px, 0.5f, 0f), new Vector3(0.4f, 1f, 0.4f), "piece");
                }
                // Each lever gets its own key suffix (L, P, R, F) on Id, with a label that reads
                // current aim or power live.
                Lever.Make(c, "lever_a", new Vector3(1.1f, 0.75f, 0.19f), Vector3.forward, State, Id + "L",
                    Host.T("Lever: turn left"), delegate() { return Host.F("Turn the catapult left (aim {0})", YawDeg); }, delegate(Humanoid u) { return Button(0, u); });
                Lever.Make(c, "lever_b", new Vector3(0f, 0.75f, 0.19f), Vector3.forward, State, Id + "P",
                    Host.T("Lever: power"), delegate() { return Host.F("Power {0} of {1}: pull for more", Power, Ranges.Length); }, delegate(Humanoid u) { return Button(2, u); });
                Lever.Make(c, "lever_a", new Vector3(-1.1f, 0.75f, 0.19f), Vector3.forward, State, Id + "R",
                    Host.T("Lever: turn right"), delegate() { return Host.F("Turn the catapult right (aim {0})", YawDeg); }, delegate(Humanoid u) { return Button(1, u); });
            }
            else
            {
                Scenery.Decor("stone_wall_4x2", c, new Vector3(0f, 1.1f, 0f), Quaternion.identity, Vector3.one);
                Scenery.Body("ConsoleBody", c, new Vector3(0f, 1.1f, 0f), new Vector3(4f, 2.2f, 1f), "piece");
                Lever.Make(c, "lever_a", new Vector3(1.5f, 1.2f, 0.62f), Vector3.forward, State, Id + "L",
                    Host.T("Lever: turn left"), delegate() { return Host.F("Turn the catapult left (aim {0})", YawDeg); }, delegate(Humanoid u) { return Button(0, u); });
                Lever.Make(c, "lever_b", new Vector3(0.5f, 1.2f, 0.62f), Vector3.forward, State, Id + "P",
                    Host.T("Lever: power"), delegate() { return Host.F("Power {0} of {1}: pull for more", Power, Ranges.Length); }, delegate(Humanoid u) { return Button(2, u); });
                Lever.Make(c, "throttle", new Vector3(-0.55f, 1.1f, 0.62f), Vector3.forward, State, Id + "F",
                    Host.T("Throttle: fire"), delegate() { return Loaded ? Host.T("Fire") : Host.T("Fire (nothing loaded)"); }, delegate(Humanoid u) { return Button(4, u); });
                Lever.Make(c, "lever_a", new Vector3(-1.5f, 1.2f, 0.62f), Vector3.forward, State, Id + "R",
                    Host.T("Lever: turn right"), delegate() { return Host.F("Turn the catapult right (aim {0})", YawDeg); }, delegate(Humanoid u) { return Button(1, u); });
            }

            // The load spot hangs on the cup and so swings with the arm.
            if (cup != null)
            {
                Use.On(Scenery.Body("LoadSpot", cup, new Vector3(0f, 0.2f, 0f), new Vector3(2.2f, 2f, 2.2f), "piece_nonsolid"),
                    Host.T("Catapult"), loadLabel, loadDo, LoadItem);
            }
            if (ThreeLevers)
            {
                Use.On(Scenery.Body("CatapultUse", yaw, new Vector3(0f, 1.2f, -0.8f), new Vector3(4f, 2.4f, 6f), "piece"),
                    Host.T("Catapult"), loadLabel, loadDo, LoadItem);
            }
        }

        /// <summary>
        /// Index 0 turns left, 1 turns right, 2 steps power, and 4 fires; returns false without
        /// acting when state is not ready.
        /// </summary>
        private bool Button(int i, Humanoid user)
        {
            if (State == null || !State.Valid) { return false; }
            if (i == 0) { State.Set(State.K(Id, "yaw"), Mathf.Max(-30, YawDeg - 3)); }
            else if (i == 1) { State.Set(State.K(Id, "yaw"), Mathf.Min(30, YawDeg + 3)); }
            else if (i == 2) { State.Set(State.K(Id, "pow"), (Power % Ranges.Length) + 1); }
            else if (i == 4) { Fire(user); }
            return true;
        }

        private void LoadFromInventory(Humanoid user)
        {
            if (Loaded) { user.Message(MessageHud.MessageType.Center, Host.T("Already loaded.")); return; }
            // A carried stone is used only by the local player and only if Consume succeeds;
            // otherwise the inventory is tried.
            if (StoneCarry.Active && user == Player.m_localPlayer && StoneCarry.Consume())
            {
                State.Set(State.K(Id, "ld"), 1);
                Fx.Play("vfx_catapult_load", yaw.position + Vector3.up * BallScale, Quaternion.identity, 4f);
                Fx.Play("sfx_catapult_ammo_load", yaw.position + Vector3.up * BallScale, Quaternion.identity, 4f);
                return;
            }
            ItemDrop.ItemData item = Use.Carried(user, AmmoItem);
            if (item == null) { user.Message(MessageHud.MessageType.Center, Host.T("The catapult needs a stone ball: take one from the pile.")); return; }
            LoadItem(user, item);
        }

        private bool LoadItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Returns false for anything that is not the ammo item, so the item is left alone.
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != AmmoItem) { return false; }
            // Already loaded counts as handled and keeps the item.
            if (Loaded) { user.Message(MessageHud.MessageType.Center, Host.T("Already loaded.")); return true; }
            // The flag is set only after one item is actually removed.
            if (!user.GetInventory().RemoveOneItem(item)) { return false; }
            State.Set(State.K(Id, "ld"), 1);
            Fx.Play("vfx_catapult_load", yaw.position + Vector3.up * BallScale, Quaternion.identity, 4f);
            Fx.Play("sfx_catapult_ammo_load", yaw.position + Vector3.up * BallScale, Quaternion.identity, 4f);
            return true;
        }

        private Vector3 Forward()
        {
            // Aim is applied about the mount's rest rotation and converted to world space through
            // the rig.
            Quaternion q = Rotation * Quaternion.Euler(0f, YawDeg, 0f);
            return yaw.parent.TransformDirection(q * Vector3.forward);
        }

        private float ArmAngle(float since)
        {
            if (since <= 0f) { return 0f; }
            // Eases from 0 to 1 over the first 0.5 s, then falls linearly back to 0 over 2.5 s. At
            // Release (0.32 s) smoothstep of 0.64 gives about 0.705, so the arm is turned about
            // -162 degrees times armSign.
            float a = since < Swing ? Mathf.SmoothStep(0f, 1f, since / Swing) : 1f - Mathf.Clamp01((since - Swing) / Back);
            return ArmTravel * armSign * a;
        }

        private void CheckPose()
        {
            if (arm == null || cup == null || model == null) { return; }
            Quaternion saved = arm.localRotation;
            // Tries both 90-degree directions: if the cup sits at least as high at -90, the
            // negative travel lifts it and the sign stays 1.
            arm.localRotation = armBase * Quaternion.Euler(-90f, 0f, 0f);
            float down = cup.position.y;
            arm.localRotation = armBase * Quaternion.Euler(90f, 0f, 0f);
            float up = cup.position.y;
            armSign = down >= up ? 1f : -1f;

            arm.localRotation = armBase * Quaternion.Euler(ArmAngle(Release), 0f, 0f);
            Vector3 fromArm = cup.position - arm.position;
            fromArm.y = 0f;
            Vector3 face = yaw.parent.TransformDirection(Rotation * Vector3.forward);
            // If the release-pose cup lies behind the arm along the rest forward, the model is
            // turned 180 degrees so the ball leaves toward the front.
            if (Vector3.Dot(fromArm, face) < 0f)
            {
                model.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
            arm.localRotation = saved;
            Host.Log.LogInfo("IT dung catapult: arm sign " + armSign + ", model turned " + (Vector3.Dot(fromArm, face) < 0f));
        }

        private void Fire(Humanoid user)
        {
            if (!Loaded) { user.Message(MessageHud.MessageType.Center, Host.T("Nothing is loaded.")); return; }
            Vector3 forward = Forward();
            // Fallback launch point when the arm or cup is missing.
            Vector3 start = yaw.position + forward * 3.5f + Vector3.up * 6f;
            if (arm != null && cup != null)
            {
                Quaternion saved = arm.localRotation;
                arm.localRotation = armBase * Quaternion.Euler(ArmAngle(Release), 0f, 0f);
                start = cup.position;
                arm.localRotation = saved;
            }
            // Height to fall to the mount's base level, at least 0.5 m.
            float drop = Mathf.Max(0.5f, start.y - yaw.position.y);
            float R = Ranges[Power - 1];
            const float ang = 30f * Mathf.Deg2Rad;
            float cos = Mathf.Cos(ang), tan = Mathf.Tan(ang);
            // Speed at 30 degrees that lands the ball at range R after falling drop. For example,
            // R 20 and drop 4 give a denominator of 23.3 and a speed of about 12.97.
            float speed = Mathf.Sqrt(Gravity * R * R / (2f * cos * cos * (drop + R * tan)));
            Vector3 velocity = forward * (speed * cos) + Vector3.up * (speed * Mathf.Sin(ang));

            // Triggers are included so trigger colliders under a TargetZone also register.
            int mask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small", "piece_nonsolid", "terrain");
            float end = 8f;
            int hit = 0;
            string targetId = "";
            Vector3 prev = start;
            // Steps the arc in 0.04 s segments for up to 8 s, raycasting each segment from the
            // previous point.
            for (float t = 0.04f; t < 8f; t += 0.04f)
            {
                Vector3 p = start + velocity * t + 0.5f * Gravity * t * t * Vector3.down;
                Vector3 step = p - prev;
                RaycastHit[] hits = Physics.RaycastAll(prev, step.normalized, step.magnitude, mask, QueryTriggerInteraction.Collide);
                // RaycastAll returns hits unordered; sorting makes the nearest qualifying hit end
                // the flight.
                Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
                bool stop = false;
                foreach (RaycastHit h in hits)
                {
                    if (model != null && h.collider.transform.IsChildOf(model.transform)) { continue; }
                    if (h.collider.GetComponent<Use>() != null) { continue; }
                    // Hits in roughly the first tenth of a second are ignored, along with the
                    // catapult's own parts and interaction volumes, so the ball clears its frame.
                    if (t < 0.12f) { continue; }
                    TargetZone zone = h.collider.GetComponentInParent<TargetZone>();
                    if (zone != null)
                    {
                        Vector3 local = zone.transform.InverseTransformPoint(h.point);
                        // Only a hit inside the zone's box counts; any other surface, including a
                        // zone's edge, still ends the flight.
                        if (Mathf.Abs(local.x) <= TargetHalfWidth && Mathf.Abs(local.y - 1f) <= TargetHalfHeight)
                        {
                            hit = 1;
                            targetId = zone.Id;
                        }
                    }
                    // Flight time at the hit, interpolated inside the step: with t 1.2 and a hit
                    // halfway, end is 1.16 + 0.02 = 1.18. With no hit, end stays 8.
                    end = (t - 0.04f) + 0.04f * (h.distance / Mathf.Max(0.001f, step.magnitude));
                    stop = true;
                    break;
                }
                if (stop) { break; }
                prev = p;
            }
            // Ten fields split by ';': time, start xyz, velocity xyz, duration, hit flag, zone Id.
            // Numbers use invariant culture so every client parses them alike.
            string shot = string.Join(";", new string[] {
                RoomState.Now().ToString(CultureInfo.InvariantCulture),
                start.x.ToString("0.###", CultureInfo.InvariantCulture),
                start.y.ToString("0.###", CultureInfo.InvariantCulture),
                start.z.ToString("0.###", CultureInfo.InvariantCulture),
                velocity.x.ToString("0.###", CultureInfo.InvariantCulture),
                velocity.y.ToString("0.###", CultureInfo.InvariantCulture),
                velocity.z.ToString("0.###", CultureInfo.InvariantCulture),
                end.ToString("0.###", CultureInfo.InvariantCulture),
                hit.ToString(),
                targetId });
            // Clears the load and publishes the shot in state; the flight itself is shown from
            // Update, including on this client.
            State.Set(State.K(Id, "ld"), 0);
            State.Set(State.K(Id, "sh"), shot);
        }

        private void Update()
        {
            if (State == null || !State.Valid || yaw == null) { return; }
            // Aim is reapplied from state every frame, so every client shows the same heading.
            yaw.localRotation = Rotation * Quaternion.Euler(0f, YawDeg, 0f);
            string shot = State.GetString(State.K(Id, "sh"), "");
            if (shot != seen)
            {
                seen = shot;
                // A changed non-empty shot starts a flight, except on the first frame.
                if (started && shot.Length > 0) { BeginFlight(shot); }
            }
            started = true;
            Animate();
        }

        private void BeginFlight(string shot)
        {
            string[] f = shot.Split(';');
            if (f.Length < 10) { return; }
            long tick;
            // Shots older than 20 seconds are skipped so late joiners don't see old flights.
            if (!long.TryParse(f[0], out tick) || RoomState.Since(tick) > 20d) { return; }
            float[] p = new float[8];
            for (int i = 0; i < 8; i++) { p[i] = float.Parse(f[1 + i], CultureInfo.InvariantCulture); }
            path = p;
            targetId = f[9];
            // Backdates the start by the shot's age, so a late arrival joins the flight partway
            // through.
            flightStart = Time.time - (float)RoomState.Since(tick);
            impactDone = false;
            Fx.Play("sfx_catapult_charge", yaw.position, Quaternion.identity, 4f);
        }

        private void DropBall()
        {
            if (ball != null) { UnityEngine.Object.Destroy(ball.gameObject); }
            ball = null;
        }

        private void MakeBall()
        {
            if (ball != null) { return; }
            // The ball sits 0.25 m above the cup, or at the rig origin when there is no cup.
            GameObject b = Scenery.Decor("Catapult_ammo", cup != null ? cup : transform,
                cup != null ? new Vector3(0f, 0.25f, 0f) : Vector3.zero, Quaternion.identity, Vector3.one * BallScale);
            if (b != null) { ball = b.transform; }
        }

        private void Animate()
        {
            float t = Time.time - flightStart;
            bool flying = path != null && !impactDone;
            if (arm != null)
            {
                // With no shot yet the arm rests; after one it follows the swing curve and settles
                // back about 3 s later.
                arm.localRotation = armBase * Quaternion.Euler(ArmAngle(path == null ? -1f : t), 0f, 0f);
            }
            if (!flying)
            {
                // Between flights the ball is shown only while loaded, even though Fire already
                // cleared the flag.
                if (Loaded) { MakeBall(); }
                else { DropBall(); }
                return;
            }
            float dur = path[6];
            bool onArm = t >= Release;
            MakeBall();
            if (ball == null) { return; }
            // Until Release the ball stays in the cup and rides the arm.
            if (!onArm) { return; }
            // Reparenting keeps its world position so the ballistic path starts where the cup
            // released it.
            if (cup != null && ball.parent == cup) { ball.SetParent(transform, true); }
            // Time on the path is capped at the traced duration, so the ball stops at the impact
            // point.
            float u = Mathf.Min(t - Release, dur);
            Vector3 p = new Vector3(path[0], path[1], path[2])
                + new Vector3(path[3], path[4], path[5]) * u + 0.5f * Gravity * u * u * Vector3.down;
            ball.position = p;
            ball.rotation = Quaternion.identity;
            if (t - Release >= dur)
            {
                impactDone = true;
                Fx.Play("vfx_RockDestroyed", p, Quaternion.identity, 5f, BallScale);
                Fx.Play("sfx_rock_destroyed", p, Quaternion.identity, 4f);
                Fx.Shake(p, LaunchDegrees, 0.12f);
                DropBall();
                // Only a traced hit calls OnHit, on zones with the stored Id under this rig and
                // under its parent.
                if (path[7] > 0.5f)
                {
                    foreach (TargetZone z in GetComponentsInChildren<TargetZone>(true))
                    {
                        if (z.Id == targetId) { z.OnHit(); }
                    }
                    foreach (TargetZone z in transform.parent.GetComponentsInChildren<TargetZone>(true))
                    {
                        if (z.Id == targetId) { z.OnHit(); }
                    }
                }
            }
        }
    }
}
