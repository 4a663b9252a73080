/*
 * Runs the puzzle entirely from RoomState keys under Id: "t<n>" is torch n's last touch time, "p"
 * the progress, "fail" the last wrong touch, "done" and "dt" the solve flag and time, and "opened"
 * the gate flag. Add builds each torch with an optional touch point that calls Press, and Press
 * advances or resets progress. Every frame on every client, Update reads these keys to light the
 * torches and raise each by its share of the sequence played. It also plays effects for fresh
 * events and opens the gates OpenDelay seconds after the solve.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Up to four torches, each lit for a moment by touching it. Touch them in the order
    /// of the sequence and the stumps rise as their part of the tune is played; once the
    /// whole sequence is done the gates open. A wrong touch starts the sequence over and
    /// flares at every stump.
    /// </summary>
    public sealed class TorchPuzzle : MonoBehaviour
    {
        /// <summary>
        /// Per-torch objects and local bookkeeping. Seen is the last touch time already reacted to,
        /// NextSpark the earliest next spark, and Height the current sink, which stays NaN until
        /// the first Update snaps it to its target.
        /// </summary>
        private sealed class Spot
        {
            internal Transform Root, Visual;
            internal GameObject Flame;
            internal Light Lamp, Glow;
            internal long Seen;
            internal float NextSpark;
            internal float Height = float.NaN;
        }

        private const float Burn = 1.0f;
        private const float RiseSpeed = 0.9f;
        private const float DropSpeed = 4.0f;
        internal RoomState State;
        internal Dictionary<string, Mover> Movers;
        /// <summary>
        /// Sequence holds the digits 1 to 4, naming torches in the order they must be touched.
        /// </summary>
        internal string Id = "torch", Sequence = "123443211234", GateId = "";
        internal float OpenDelay = 3f;
        internal float Sunk = 1.2f;
        internal string Model = "";
        internal bool LeverInput, SparksOnlyWhenUntouched;

        /// <summary>
        /// Indexed by torch number 1 to 4, with slot 0 left empty.
        /// </summary>
        private readonly Spot[] spots = new Spot[5];
        private long seenFail;
        private bool wasDone, started;
        private const float Foot = 0.65f;

        internal void Add(int n, Transform parent, Vector3 position, Quaternion rotation)
        {
            // Numbers outside 1 to 4 are ignored, because Update looks only at those four slots.
            if (n < 1 || n > 4) return;
            Spot spot = new Spot();
            GameObject root = new GameObject("Torch" + n);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = position;
            root.transform.localRotation = rotation;
            spot.Root = root.transform;
            GameObject v = new GameObject("Visual");
            v.transform.SetParent(root.transform, false);
            spot.Visual = v.transform;
            bool green = Model == "green";
            GameObject b = Scenery.Decor(green ? "CastleKit_groundtorch_green" : "CastleKit_metal_groundtorch_unlit",
                v.transform, new Vector3(0f, green ? 0.04f : Foot, 0f), Quaternion.identity, Vector3.one);
            // The decor child named "_enabled" is taken as the flame and hidden until Update
            // lights it; without one, only the Lamp shows that the torch is lit.
            if (b != null) foreach (Transform t in b.GetComponentsInChildren<Transform>(true)) if (t.name == "_enabled")
            {
                spot.Flame = t.gameObject;
                spot.Flame.SetActive(false);
                break;
            }
            GameObject lamp = new GameObject("Lamp");
            lamp.transform.SetParent(v.transform, false);
            lamp.transform.localPosition = new Vector3(0f, green ? 1.5f : 1.7f, 0f);
            Light lt = lamp.AddComponent<Light>();
            lt.type = LightType.Point;
            lt.range = 8f;
            lt.intensity = 1.3f;
            lt.color = green ? new Color(0.71f, 1.0f, 0.48f) : new Color(1.0f, 0.72f, 0.4f);
            lt.shadows = LightShadows.None;
            lt.enabled = false;
            spot.Lamp = lt;
            // the stump glows where it stands, so the flame being gone leaves a hole of light
            if (green)
            {
                GameObject heap = new GameObject("StumpGlow");
                heap.transform.SetParent(root.transform, false);
                heap.transform.localPosition = new Vector3(0f, 0.9f, 0f);
                Light glow = heap.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.range = 7f;
                glow.intensity = 2.5f;
                glow.shadows = LightShadows.None;
                glow.color = new Color(0.45f, 1.0f, 0.5f);
                spot.Glow = glow;
            }
            // A second Add with the same number replaces the earlier spot.
            spots[n] = spot;
            int number = n;
            // With LeverInput the torch gets no touch point, so progress comes only from calls to
            // Press. The prompt goes blank once the puzzle is solved.
            if (!LeverInput) Use.Make(root.transform, Host.F("Torch {0}", n), new Vector3(0f, 0.9f, 0f),
                new Vector3(0.7f, 1.8f, 0.7f), () => Solved ? "" : Host.F("Light the torch ({0})", number),
                delegate (Humanoid user) { Press(number); return true; });
        }

        internal bool Solved { get { return State != null && State.GetInt(State.K(Id, "done")) == 1; } }

        internal void Press(int n)
        {
            if (State == null || !State.Valid || Solved) return;
            // The touch time is stored even for a wrong touch, so the torch burns for Burn seconds
            // either way.
            State.Set(State.K(Id, "t" + n), RoomState.Now());
            int progress = State.GetInt(State.K(Id, "p"));
            // Progress left at or past the end is treated as a fresh start.
            if (progress >= Sequence.Length) progress = 0;
            // Example with "123443211234": at progress 4 the expected digit is '4', so touching
            // torch 4 moves to 5, while touching 3 resets to 0 and stamps "fail". The wrong touch
            // does not count as the first step of a new try.
            if (Sequence[progress] - '0' == n)
            {
                progress++;
                State.Set(State.K(Id, "p"), progress);
                if (progress >= Sequence.Length)
                {
                    State.Set(State.K(Id, "done"), 1);
                    State.Set(State.K(Id, "dt"), RoomState.Now());
                }
            }
            else
            {
                State.Set(State.K(Id, "p"), 0);
                State.Set(State.K(Id, "fail"), RoomState.Now());
            }
        }

        // how much of its part of the tune torch n has already played
        private float Out(int n, int p)
        {
            int total = 0, done = 0;
            // Example with the default sequence at p = 8: torch 1 appears at 0, 7 and 8, and two
            // of those are before 8, so this returns 2/3.
            for (int i = 0; i < Sequence.Length; i++) if (Sequence[i] - '0' == n)
            {
                total++;
                if (i < p) done++;
            }
            return total == 0 ? 0f : (float)done / total;
        }

        private void OpenGates()
        {
            string k = State.K(Id, "opened");
            // The flag and the delay both come from shared state, so the gates open no earlier
            // than OpenDelay seconds after "dt" and not again once any client has set "opened".
            if (State.GetInt(k) == 1 || RoomState.Since(State.GetLong(State.K(Id, "dt"))) < OpenDelay) return;
            State.Set(k, 1);
            Mover.OpenSpec(GateId, Movers);
        }

        private void Update()
        {
            if (State == null || !State.Valid) return;
            bool won = Solved;
            if (won) OpenGates();
            int progress = State.GetInt(State.K(Id, "p"));
            for (int n = 1; n <= 4; n++)
            {
                Spot s = spots[n];
                if (s == null) continue;
                long t = State.GetLong(State.K(Id, "t" + n));
                // A torch burns for Burn seconds after its last touch, and every torch burns once
                // the puzzle is solved.
                bool lit = won || RoomState.Since(t) < Burn;
                if (s.Flame != null && s.Flame.activeSelf != lit) s.Flame.SetActive(lit);
                s.Lamp.enabled = lit;
                // The stump glow wavers between 0.8 and 1.0 of its base, out of phase by torch
                // number, and its base drops from 2.5 to 0.6 while the flame is lit.
                if (s.Glow != null) s.Glow.intensity = (lit ? 0.6f : 2.5f) * (0.8f + 0.2f * Mathf.Sin(Time.time * 2.2f + n));
                // the torch rises out of the floor as its part of the tune is played
                float out01 = won ? 1f : Out(n, progress);
                // Example: with Sunk 1.2 and two thirds played, the target is -0.4 m. The torch
                // rises at 0.9 m/s but sinks at 4 m/s, so after a reset it drops back quickly.
                float target = -Sunk * (1 - out01);
                if (float.IsNaN(s.Height)) s.Height = target;
                else s.Height = Mathf.MoveTowards(s.Height, target,
                    (target > s.Height ? RiseSpeed : DropSpeed) * Time.deltaTime);
                s.Visual.localPosition = new Vector3(0f, s.Height, 0f);
                // and while it is alive and worth touching it sparks around its stump
                if (!lit && !won && (!SparksOnlyWhenUntouched || out01 == 0f) && Time.time >= s.NextSpark)
                {
                    s.NextSpark = Time.time + Random.Range(1.6f, 3.2f);
                    Vector3 at = s.Root.position + Vector3.up * (s.Height + 1.4f);
                    Fx.Play("vfx_HitSparks", at, Quaternion.identity, 3f, 0.8f);
                    Fx.Play("fx_ItemSparkles", at + Vector3.up * 0.3f, Quaternion.identity, 4f, 1f);
                }
                // Touch effects play only for a change seen after the first frame that is under a
                // second old, so a client that loads in later does not replay old touches.
                if (t != s.Seen)
                {
                    s.Seen = t;
                    if (started && RoomState.Since(t) < 1.0)
                    {
                        Fx.Play("vfx_groundtorch_addFuel", s.Root.position + Vector3.up, Quaternion.identity, 5f, 1f);
                        Fx.Play("sfx_torch_swing", s.Root.position, Quaternion.identity, 4f, 1f);
                    }
                }
            }
            long fail = State.GetLong(State.K(Id, "fail"));
            // The same rule keeps an old wrong touch from flaring again when the room loads.
            if (fail != seenFail)
            {
                seenFail = fail;
                if (started && RoomState.Since(fail) < 1.0)
                    for (int n = 1; n <= 4; n++) if (spots[n] != null)
                    {
                        Fx.Play("vfx_clubhit", spots[n].Root.position + Vector3.up * 0.4f, Quaternion.identity, 2f, 1f);
                        Fx.Play("sfx_rock_hit", spots[n].Root.position, Quaternion.identity, 3f, 1f);
                    }
            }
            // The crumble plays on the frame the solve is first seen, not when the room loads
            // already solved.
            if (won && !wasDone && started)
                Fx.Play("sfx_rock_wall_crumble", transform.position, Quaternion.identity, 8f, 1f);
            wasDone = won;
            // started stays false through the first Update, which only records what is already in
            // the state.
            started = true;
        }
    }
}
