/*
 * Builds a floodable stone room from copied building pieces and attaches controls that all drive
 * the same FloodVolume. It also provides a floor plate that raises or lowers that water, and a
 * four-torch order puzzle. Chamber lays the floor and walls when it wakes, adds the volume, and
 * then, by Falls and DrainOnLeave, adds a lever, a plate and a falling wall. FloodPlate samples
 * the space above it every physics step and turns a change between occupied and empty into a level
 * request. It sends that request only where the volume reports ownership. TorchPuzzle keeps its
 * progress in a shared RoomState under keys built from its Id; Press writes that state and Update
 * reads it back each frame to drive flames, lights, torch heights, effects and the delayed gate
 * opening.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // A stone room that floods; a lever or a floor plate raises the water.
    public sealed class Chamber : MonoBehaviour
    {
        /// <summary>
        /// Half of the floor's 8 m width; the lever sits at x = 4 - 0.15 = 3.85, near the +x wall.
        /// </summary>
        private const float Half = 4f;

        /// <summary>
        /// Falls, Speed and DrainOnLeave are read only in Build, which runs from Awake, so changing
        /// them afterwards does not alter the built room.
        /// </summary>
        public bool Falls;
        public float Speed;
        public bool DrainOnLeave;

        /// <summary>
        /// Assigned in Build; stays null if Build returns early for lack of a scene or throws
        /// before the volume is added.
        /// </summary>
        internal FloodVolume Flood;

        private void Awake()
        {
            // An exception is logged and swallowed, so a partly built room can remain with Flood
            // unset.
            try { Build(); }
            catch (Exception ex) { Host.Log.LogError("IT dung chamber: " + ex); }
        }

        private void Build()
        {
            // Without the network scene no prefab can be looked up, so nothing is built and Flood
            // stays null.
            if (ZNetScene.instance == null) return;
            // x and z step through -3, -1, 1 and 3, giving 16 tiles of 2 × 2 m that cover -4..4 on
            // both axes.
            for (int x = -3; x <= 3; x += 2)
                for (int z = -3; z <= 3; z += 2)
                    Scenery.Piece("stone_floor_2x2", transform, new Vector3(x, -0.5f, z), Quaternion.identity);

            // The middle course of the -z wall leaves an opening at x = 0.
            float[] rows = { -1f, 1f, 3f };
            for (int course = 0; course < rows.Length; course++)
            {
                float y = rows[course];
                // Two 4 m pieces centred at x -2 and 2 span the whole +z side, from -4 to 4.
                Scenery.Piece("stone_wall_4x2", transform, new Vector3(-2f, y, 4.5f), Quaternion.identity);
                Scenery.Piece("stone_wall_4x2", transform, new Vector3(2f, y, 4.5f), Quaternion.identity);
                if (course != 1)
                {
                    Scenery.Piece("stone_wall_4x2", transform, new Vector3(-2f, y, -4.5f), Quaternion.identity);
                    Scenery.Piece("stone_wall_4x2", transform, new Vector3(2f, y, -4.5f), Quaternion.identity);
                }
                else foreach (float seg in new[] { -3f, 3f })
                    {
                        // The 2 × 1 pieces at x ±3 cover only -4..-2 and 2..4, stacked at y - 0.5
                        // and y + 0.5, so the gap in course 1 is 4 m wide and 2 m high.
                        Scenery.Piece("stone_wall_2x1", transform, new Vector3(seg, y - 0.5f, -4.5f), Quaternion.identity);
                        Scenery.Piece("stone_wall_2x1", transform, new Vector3(seg, y + 0.5f, -4.5f), Quaternion.identity);
                    }
                // Side walls are turned 90° so they run along z: the 4 m pieces at z -3 and 1 span
                // -5..3, and the two stacked 2 m pieces at z 4 cover 3..5.
                Quaternion side = Quaternion.Euler(0f, 90f, 0f);
                foreach (float wall in new[] { -4.5f, 4.5f })
                {
                    Scenery.Piece("stone_wall_4x2", transform, new Vector3(wall, y, -3f), side);
                    Scenery.Piece("stone_wall_4x2", transform, new Vector3(wall, y, 1f), side);
                    Scenery.Piece("stone_wall_2x1", transform, new Vector3(wall, y - 0.5f, 4f), side);
                    Scenery.Piece("stone_wall_2x1", transform, new Vector3(wall, y + 0.5f, 4f), side);
                }
            }

            // The volume is 8 × 8 m to match the floor and 4 m tall; every control below is handed
            // this same instance.
            GameObject floodGo = new GameObject("Flood");
            floodGo.transform.SetParent(transform, false);
            Flood = floodGo.AddComponent<FloodVolume>();
            Flood.Width = 8f;
            Flood.Length = 8f;
            Flood.Height = 4f;
            Flood.Origin = Vector3.zero;

            if (!Falls)
            {
                // Without Falls there is a lever just inside the +x wall, turned to face the room.
                FloodLever.Make(transform, new Vector3(Half - 0.15f, 1.3f, 0f),
                    Quaternion.Euler(0f, -90f, 0f), Flood, "the room");

                // The plate at z -7.5 lies beyond the -z wall's opening; it is unlatched,
                // requesting 1 while occupied and 0 when left.
                FloodPlate.Make(transform, new Vector3(0f, 0f, -7.5f), Flood, 1f, 0f);
            }
            else
            {
                // With Falls, a WallFall is added together with a latched plate inside the room
                // that requests 0.85 at Speed and never lowers the water again.
                WallFall.Make(transform, 0f, Flood, DrainOnLeave);
                FloodPlate.Make(transform, new Vector3(-2.5f, 0f, -2.5f), Flood, 0.85f, 0f, true, Speed);

                // With DrainOnLeave set no lever is added, leaving only the plate and the WallFall
                // to act on the water.
                if (!DrainOnLeave)
                    FloodLever.Make(transform, new Vector3(Half - 0.15f, 1.3f, 0f),
                        Quaternion.Euler(0f, -90f, 0f), Flood, "the room");
            }
        }
    }

    public static class FloodLever
    {
        internal static Lever Make(Transform parent, Vector3 localPosition, Quaternion localRotation, FloodVolume flood, string label = "the room")
        {
            return Lever.MakeFlood(parent, localPosition, localRotation, flood, label);
        }
    }

    // A plate in the floor: standing on it raises the water, stepping off
    // lowers it unless it latches.
    public sealed class FloodPlate : MonoBehaviour
    {
        /// <summary>
        /// When set, only Player characters count as standing on the plate.
        /// </summary>
        internal bool PlayersOnly;
        /// <summary>
        /// Invoked on the owner each time the plate sends its raise request.
        /// </summary>
        internal Action OnFlood;
        /// <summary>
        /// While this returns false the plate neither samples nor changes its pressed state, so it
        /// keeps whatever state it last had.
        /// </summary>
        internal Func<bool> Armed;

        /// <summary>
        /// Zero means not yet computed; it is filled on the first FixedUpdate and shared by all
        /// plates.
        /// </summary>
        private static int characterMask;
        /// <summary>
        /// Shared by all plates; at most 16 colliders are seen per check, and one living character
        /// is enough to press.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[16];

        private FloodVolume flood;
        private float onLevel = 1f;
        private float offLevel = 0f;
        private Transform visual;
        private float speed;
        private bool latch;
        /// <summary>
        /// Last sampled occupancy; requests go out only when this changes.
        /// </summary>
        private bool pressed;
        /// <summary>
        /// Current visual sink of the slab, between 0 and 0.10 m.
        /// </summary>
        private float depth;

        internal static FloodPlate Make(Transform parent, Vector3 localPosition, FloodVolume flood, float onLevel, float offLevel, bool latch = false, float metresPerSecond = 0f)
        {
            GameObject go = new GameObject("FloodPlate");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;

            // The slab is 2.2 m square and 0.18 m thick, and keeps its collider so it can be stood
            // on.
            GameObject visualGo = Scenery.Box("Slab", go.transform, new Vector3(0f, 0.09f, 0f), new Vector3(2.2f, 0.18f, 2.2f), "piece", keepCollider: true);
            FloodPlate plate = go.AddComponent<FloodPlate>();
            plate.flood = flood;
            plate.visual = visualGo.transform;
            plate.onLevel = onLevel;
            plate.offLevel = offLevel;
            plate.latch = latch;
            plate.speed = metresPerSecond;
            return plate;
        }

        private void FixedUpdate()
        {
            if (characterMask == 0)
                characterMask = LayerMask.GetMask("character", "character_net", "character_ghost");

            if (Armed != null && !Armed()) return;

            // The test box spans 2 × 2 m and runs from 0.15 to 0.95 m above the plate; the slab is
            // on the piece layer, which is outside the mask.
            Vector3 centre = transform.TransformPoint(new Vector3(0f, 0.55f, 0f));
            int n = Physics.OverlapBoxNonAlloc(centre, new Vector3(1.0f, 0.4f, 1.0f), buffer,
                transform.rotation, characterMask, QueryTriggerInteraction.Ignore);
            bool nowPressed = false;
            for (int i = 0; i < n && !nowPressed; i++)
            {
                // A hit collider may sit on a child object, so the Character is looked for upward;
                // dead characters do not press.
                Character c = buffer[i] != null ? buffer[i].GetComponentInParent<Character>() : null;
                if (c != null && !c.IsDead() && (!PlayersOnly || c is Player)) nowPressed = true;
            }

            // Only a change between occupied and empty acts, so someone standing still sends no
            // repeated requests.
            if (nowPressed == pressed) return;
            pressed = nowPressed;
            // pressed is updated before the ownership check, so a non-owner tracks occupancy but
            // never sends requests.
            if (flood == null || !flood.IsOwner) return;
            if (pressed)
            {
                // A latched plate raises only while the target is below onLevel: once the target
                // is 0.85, stepping on again sends nothing and OnFlood does not fire.
                if (!latch || flood.Target < onLevel)
                {
                    flood.Request(onLevel, speed);
                    if (OnFlood != null) OnFlood();
                }
            }
            else if (!latch) flood.Request(offLevel, speed);
        }

        private void Update()
        {
            // The slab sinks up to 0.10 m at 0.5 m/s, taking 0.2 s, and rises back the same way;
            // pressed itself is sampled in FixedUpdate.
            depth = Mathf.MoveTowards(depth, pressed ? 0.10f : 0f, 0.5f * Time.deltaTime);
            if (visual != null) visual.localPosition = new Vector3(0f, 0.09f - depth, 0f);
        }
    }

    // Four torches that must be lit in a set order; solving the sequence
    // opens a gate.
    public sealed class TorchPuzzle : MonoBehaviour
    {
        /// <summary>
        /// Prefixes every state key through State.K, so puzzles sharing one RoomState need
        /// different Ids.
        /// </summary>
        internal string Id = "torch";
        internal string Sequence = "123443211234";
        internal string GateId = "";
        internal float OpenDelay = 3f;
        internal float Sunk = 1.2f;       // metres below the floor, at rest
        internal string Model = "";       // "green", or the iron torch otherwise
        /// <summary>
        /// With this null or not Valid, Press and Update do nothing.
        /// </summary>
        internal RoomState State;
        internal Dictionary<string, Mover> Movers;
        /// <summary>
        /// When set, Add creates no use prompt, so presses arrive only through direct calls to
        /// Press.
        /// </summary>
        internal bool LeverInput;
        private sealed class Spot
        {
            internal Transform Root;
            internal Transform Visual;
            internal GameObject Flame;
            internal Light Lamp;
            internal Light Glow;
            /// <summary>
            /// Timestamp of the last press Update has handled; a different stored value means a new
            /// press.
            /// </summary>
            internal long Seen;
            internal float NextSpark = 0f;
            /// <summary>
            /// NaN marks a torch not yet placed, so the first Update snaps it to its rest height
            /// instead of animating.
            /// </summary>
            internal float Height = float.NaN;
        }

        private const float Burn = 1f;     // seconds a pressed torch stays lit
        private const float Foot = 0.65f;
        /// <summary>
        /// Metres per second of Visual moving toward rest; the RiseSpeed value also serves as the
        /// height of the glow light and the use box.
        /// </summary>
        private const float RiseSpeed = 0.9f;
        private const float DropSpeed = 4f;

        /// <summary>
        /// Indexed by torch number 1 to 4; slot 0 stays empty.
        /// </summary>
        private readonly Spot[] spots = new Spot[5];
        private long seenFail;
        private bool wasDone;
        /// <summary>
        /// False only during the first Update, so timestamps already in the state are not replayed
        /// as effects.
        /// </summary>
        private bool started;

        internal void Add(int n, Transform parent, Vector3 position, Quaternion rotation)
        {
            // Numbers outside 1 to 4 are ignored; adding the same number again replaces the slot,
            // and the earlier objects are no longer updated.
            if (n < 1 || n > 4) return;
            Spot spot = new Spot();
            GameObject root = new GameObject("Torch" + n);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = position;
            root.transform.localRotation = rotation;
            spot.Root = root.transform;

            // Only Visual rises and sinks; the prompt stays on the root.
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(root.transform, false);
            spot.Visual = visual.transform;

            bool green = Model == "green";
            GameObject mesh = Scenery.Decor(green ? "CastleKit_groundtorch_green" : "CastleKit_metal_groundtorch_unlit", visual.transform,
                new Vector3(0f, green ? 0.04f : Foot, 0f), Quaternion.identity, Vector3.one);
            // The child named _enabled is taken as the flame and hidden; if none is found, Flame
            // stays null and only the lamp shows the torch lit.
            if (mesh != null)
                foreach (Transform t in mesh.GetComponentsInChildren<Transform>(true))
                    if (t.name == "_enabled")
                    {
                        spot.Flame = t.gameObject;
                        spot.Flame.SetActive(false);
                        break;
                    }

            // The lamp sits under Visual so it rises and sinks with the torch; it stays off until
            // lit.
            Light lamp = new GameObject("Lamp").AddComponent<Light>();
            lamp.transform.SetParent(visual.transform, false);
            lamp.transform.localPosition = new Vector3(0f, green ? 1.5f : 1.7f, 0f);
            lamp.type = LightType.Point;
            lamp.range = 8f;
            lamp.intensity = 1.3f;
            lamp.color = green ? new Color(0.71f, 1.0f, 0.48f) : new Color(1.0f, 0.72f, 0.40f);
            lamp.shadows = LightShadows.None;
            lamp.enabled = false;
            spot.Lamp = lamp;

            if (green)
            {
                // The glow hangs on the root rather than Visual, so it stays in place while the
                // torch moves.
                Light junction = new GameObject("StumpGlow").AddComponent<Light>();
                junction.transform.SetParent(root.transform, false);
                junction.transform.localPosition = new Vector3(0f, RiseSpeed, 0f);
                junction.type = LightType.Point;
                junction.range = 7f;
                junction.intensity = 2.5f;
                junction.shadows = LightShadows.None;
                junction.color = new Color(0.45f, 1.0f, 0.50f);
                spot.Glow = junction;
            }

            spots[n] = spot;

            if (!LeverInput)
            {
                int number = n;
                // Once solved the prompt has no text; the action reports the use as handled.
                Use.Make(root.transform, Host.F("Torch {0}", n), new Vector3(0f, RiseSpeed, 0f), new Vector3(0.7f, 1.8f, 0.7f),
                    () => Solved ? "" : Host.F("Light the torch ({0})", number),
                    (Humanoid user) => { Press(number); return true; });
            }
        }

        internal bool Solved
        {
            get { return State != null && State.GetInt(State.K(Id, "done"), 0) == 1; }
        }

        internal void Press(int n)
        {
            // A solved puzzle ignores further presses.
            if (State == null || !State.Valid || Solved) return;
            // Every press is stamped, right or wrong, so the torch flares for Burn seconds even on
            // a wrong press.
            State.Set(State.K(Id, "t" + n), RoomState.Now());

            int step = State.GetInt(State.K(Id, "p"), 0);
            // A stored step at or past the sequence end is treated as 0.
            if (step >= Sequence.Length) step = 0;

            // With "123443211234", step 4 expects '4': pressing 4 moves p to 5, while pressing 3
            // resets p to 0 and stamps fail.
            if (Sequence[step] - '0' == n)
            {
                step++;
                State.Set(State.K(Id, "p"), step);
                if (step >= Sequence.Length)
                {
                    State.Set(State.K(Id, "done"), 1);
                    State.Set(State.K(Id, "dt"), RoomState.Now());
                }
            }
            else
            {
                // The wrong press is not counted as a new first step; at step 3 of "1234...",
                // pressing 1 leaves p at 0, so 1 must be pressed again.
                State.Set(State.K(Id, "p"), 0);
                State.Set(State.K(Id, "fail"), RoomState.Now());
            }
        }

        // Share of this torch's steps in the sequence already pressed.
        private float Out(int n, int pressed)
        {
            // Torch 1 occurs at indices 0, 7 and 8, so total is 3; with pressed = 8 only indices 0
            // and 7 count, giving 2/3.
            int total = 0, lit = 0;
            for (int i = 0; i < Sequence.Length; i++)
                if (Sequence[i] - '0' == n)
                {
                    total++;
                    if (i < pressed) lit++;
                }
            return total == 0 ? 0f : (float)lit / total;
        }

        // Opens the gate once, OpenDelay seconds after the sequence was solved.
        private void OpenGates()
        {
            string key = State.K(Id, "opened");
            // The opened flag is set before the gate moves, so repeated calls from Update open it
            // only once, OpenDelay seconds after dt.
            if (State.GetInt(key, 0) == 1 || RoomState.Since(State.GetLong(State.K(Id, "dt"), 0L)) < OpenDelay) return;
            State.Set(key, 1);
            Mover.OpenSpec(GateId, Movers);
        }

        private void Update()
        {
            if (State == null || !State.Valid) return;

            bool done = Solved;
            if (done) OpenGates();

            int pressed = State.GetInt(State.K(Id, "p"), 0);
            for (int n = 1; n <= 4; n++)
            {
                Spot spot = spots[n];
                if (spot == null) continue;

                long t = State.GetLong(State.K(Id, "t" + n), 0L);
                // A torch is lit while the puzzle is solved or for Burn (1 s) after its last
                // press.
                bool lit = done || RoomState.Since(t) < Burn;

                if (spot.Flame != null && spot.Flame.activeSelf != lit) spot.Flame.SetActive(lit);
                spot.Lamp.enabled = lit;
                // The glow drops to 0.6 when lit and 2.5 otherwise, scaled by a 0.8 to 1.0 pulse
                // phased by n so the torches do not pulse together.
                if (spot.Glow != null)
                    spot.Glow.intensity = (lit ? 0.6f : 2.5f) * (0.8f + 0.2f * Mathf.Sin(Time.time * 2.2f + n));

                // Occasional sparks over an unlit green torch.
                if (Model == "green" && !lit && !done && Time.time >= spot.NextSpark)
                {
                    // The next spark comes 1.6 to 3.2 s later, 1.4 m above the torch's current
                    // height.
                    spot.NextSpark = Time.time + UnityEngine.Random.Range(1.6f, 3.2f);
                    Vector3 at = spot.Root.position + Vector3.up * (spot.Height + 1.4f);
                    Fx.Play("vfx_HitSparks", at, Quaternion.identity, 3f, 0.8f);
                    Fx.Play("fx_ItemSparkles", at + Vector3.up * 0.3f, Quaternion.identity, 4f, 1f);
                }

                // Solved gives 0; a share of 2/3 with Sunk 1.2 gives -0.4, and a share of 0 gives
                // -1.2.
                float rest = -Sunk * (1f - (done ? 1f : Out(n, pressed)));
                // The torch rises at 0.9 m/s and drops at 4 m/s, so a reset from -0.4 to -1.2
                // takes 0.2 s and the climb back takes about 0.9 s.
                if (float.IsNaN(spot.Height)) spot.Height = rest;
                else spot.Height = Mathf.MoveTowards(spot.Height, rest, (rest > spot.Height ? RiseSpeed : DropSpeed) * Time.deltaTime);
                spot.Visual.localPosition = new Vector3(0f, spot.Height, 0f);

                // Effects only for a new press, not on the first frame.
                if (t != spot.Seen)
                {
                    spot.Seen = t;
                    // Only a press seen after the first frame and still within Burn plays effects.
                    if (started && RoomState.Since(t) < Burn)
                    {
                        Fx.Play("vfx_groundtorch_addFuel", spot.Root.position + Vector3.up * 1.0f, Quaternion.identity, 5f, 1f);
                        Fx.Play("sfx_torch_swing", spot.Root.position, Quaternion.identity, 4f, 1f);
                    }
                }
            }

            long fail = State.GetLong(State.K(Id, "fail"), 0L);
            // A new fail timestamp plays the failure effects on every placed torch.
            if (fail != seenFail)
            {
                seenFail = fail;
                if (started && RoomState.Since(fail) < Burn)
                    for (int n = 1; n <= 4; n++)
                        if (spots[n] != null)
                        {
                            Fx.Play("vfx_clubhit", spots[n].Root.position + Vector3.up * 0.4f, Quaternion.identity, 2f, 1f);
                            Fx.Play("sfx_rock_hit", spots[n].Root.position, Quaternion.identity, 3f, 1f);
                        }
            }

            // The crumble sound plays once, on the change to solved after the first frame.
            if (done && !wasDone && started)
                Fx.Play("sfx_rock_wall_crumble", transform.position, Quaternion.identity, 8f, 1f);
            wasDone = done;
            // Set last, so the whole first frame is treated as loading.
            started = true;
        }
    }
}
