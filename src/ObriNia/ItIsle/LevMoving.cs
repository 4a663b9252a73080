/*
 * Moves groups of already-built castle pieces when their levers are pulled. Each Group pairs a
 * lever with a Takes test that claims pieces by prefab name and castle-local position, and a Move
 * that gives a piece's pose at progress s from 0 to 1; Init adds a raising gate and two swinging
 * bridge halves, and Sinking and Part add more. Every 5 s Update re-runs Find to gather the pieces
 * near the castle record, and each frame it turns time since each pull into s, plays sounds, and
 * calls Place when s changes. A stopper collider blocks the gate while groups[0] is under half
 * raised.
 */
using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using ObriNia.Sea;
using UnityEngine;

namespace ObriNia.ItIsle
{
    internal sealed class LevMoving : MonoBehaviour
    {
        /// <summary>
        /// when set, Find also applies LevSteady to every loaded piece it claims.
        /// </summary>
        internal bool Steady;

        readonly List<Group> groups = new List<Group>();
        LevCastle castle;
        GameObject stopper;
        float refresh;

        /// <summary>
        /// Along and Across are perpendicular horizontal directions used by the bridge halves;
        /// GateRun is the gate's run and GateMiddle its centre.
        /// </summary>
        static readonly Vector3 Along = new Vector3(0.981f, 0, 0.192f);
        static readonly Vector3 Across = new Vector3(-0.192f, 0, 0.981f);
        static readonly Vector3 GateMiddle = new Vector3(9.61f, 0, 14.19f);
        static readonly Vector3 GateRun = new Vector3(0.832f, 0, -0.555f);
        const string Grinding = "sfx_stonedoor_sliding_open";
        const string Landing = "sfx_rock_destroyed";
        internal const float GateRise = 3.5f;

        /// <summary>
        /// pieces claimed by takes sink straight down by depth × s over seconds; control is where
        /// the lever's sound also plays.
        /// </summary>
        internal void Sinking(LevCastle owner, int lever, Vector3 control, Vector3 middle, Func<string, Vector3, bool> takes, float depth, float seconds)
        {
            castle = owner;
            groups.Add(new Group
            {
                Lever = lever,
                Seconds = seconds,
                Middle = middle,
                Control = control,
                Takes = takes,
                Move = (p, s) => new KeyValuePair<Vector3, Quaternion>(p + Vector3.down * (depth * s), Quaternion.identity)
            });
        }

        /// <summary>
        /// move gets a piece's rest position in castle space and s, and returns its new position
        /// and the rotation to apply on top of its stored one; silent turns the sounds off.
        /// </summary>
        internal void Part(LevCastle owner, int lever, Vector3 control, Vector3 middle, float seconds, bool silent, Func<string, Vector3, bool> takes, Func<Vector3, float, KeyValuePair<Vector3, Quaternion>> move)
        {
            castle = owner;
            groups.Add(new Group { Lever = lever, Seconds = seconds, Middle = middle, Control = control, Silent = silent, Takes = takes, Move = move });
        }

        /// <summary>
        /// groups[0], [1] and [2] below are the gate and the two bridge halves only when Init runs
        /// before any Sinking or Part call adds a group, and the stopper relies on the same order.
        /// </summary>
        internal void Init(LevCastle owner, Vector3 puzzle, Vector3 bridgeLever)
        {
            castle = owner;
            groups.Add(new Group
            {
                Lever = 1,
                Seconds = 3f,
                Middle = GateMiddle + Vector3.up * 8f,
                Takes = (name, p) =>
                {
                    if (name == "wood_beam_1" || name == "wood_pole" || name == "wood_pole2")
                    {
                        // a gate piece lies 5 to 12.6 up, within 0.35 of the gate's line across
                        // its run and within 1.9 of its middle along it.
                        if (p.y > 5f && p.y < 12.6f &&
                            Mathf.Abs(Vector3.Dot(p - GateMiddle, new Vector3(-GateRun.z, 0, GateRun.x))) < 0.35f)
                        {
                            return Mathf.Abs(Vector3.Dot(p - GateMiddle, GateRun)) < 1.9f;
                        }
                    }

                    return false;
                },
                Move = (p, s) => new KeyValuePair<Vector3, Quaternion>(p + Vector3.up * (GateRise * s), Quaternion.identity)
            });
            groups.Add(Hanging(-6.79f, 9.9f, 20.11f, Along));
            groups.Add(Hanging(8.53f, 11.9f, 20.08f, -Along));
            groups[0].Control = puzzle;
            groups[1].Control = bridgeLever;
            groups[2].Silent = true;
            // a box along the gate's run, 4.8 above the lifted base; Update keeps it on until the
            // gate is half up.
            stopper = new GameObject("grate stopper");
            stopper.transform.SetParent(transform, false);
            stopper.transform.localPosition = new Vector3(GateMiddle.x, 4.8f + castle.Lift, GateMiddle.z);
            stopper.transform.localRotation = Quaternion.FromToRotation(Vector3.right, GateRun);
            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0)
            {
                stopper.layer = layer;
            }

            BoxCollider col = stopper.AddComponent<BoxCollider>();
            col.size = new Vector3(3.4f, 2f, 0.25f);
        }

        /// <summary>
        /// a bridge half hinged at pivot (along on Along, hinge high) that swings from hanging down
        /// to lying out along toward; it takes wood_floor and wood_pole2 pieces between low and
        /// 19.9 high, within 0.45 of along and 16.4 to 21.4 across.
        /// </summary>
        static Group Hanging(float along, float low, float hinge, Vector3 toward)
        {
            Vector3 pivot = Along * along + Vector3.up * hinge;
            Quaternion level = Quaternion.FromToRotation(Vector3.down, toward);
            return new Group
            {
                Lever = 2,
                Seconds = 4f,
                Middle = pivot,
                Takes = (name, p) =>
                {
                    if (name == "wood_floor" || name == "wood_pole2")
                    {
                        if (p.y > low && p.y < 19.9f && Mathf.Abs(Vector3.Dot(p, Along) - along) < 0.45f && Vector3.Dot(p, Across) > 16.4f)
                        {
                            return Vector3.Dot(p, Across) < 21.4f;
                        }
                    }

                    return false;
                },
                Move = (p, s) =>
                {
                    // the offset's Across part, along the hinge line, is kept and the rest turns
                    // with q, so at s = 1 a piece hanging 5 below the pivot ends 5 out along
                    // toward at hinge height.
                    Quaternion q = Quaternion.Slerp(Quaternion.identity, level, s);
                    Vector3 v = p - pivot;
                    Vector3 lateral = Across * Vector3.Dot(v, Across);
                    return new KeyValuePair<Vector3, Quaternion>(pivot + lateral + q * (v - lateral), q);
                }
            };
        }

        void Find()
        {
            foreach (Group g in groups)
            {
                g.Parts.Clear();
            }

            ZDO root = castle.Record;
            if (root == null)
            {
                return;
            }

            Quaternion inv = Quaternion.Inverse(root.GetRotation());
            foreach (ZDO zdo in SeaPieces.Gather(root.GetPosition(), 150f))
            {
                if (!LevCastle.IsOf(zdo, castle.Site))
                {
                    continue;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null)
                {
                    continue;
                }

                // castle-local, with castle.Lift taken off; Place adds it back.
                Vector3 local = inv * (zdo.GetPosition() - root.GetPosition()) - Vector3.up * castle.Lift;
                foreach (Group g in groups)
                {
                    // the first group whose Takes accepts a piece claims it, so no piece is in two
                    // groups.
                    if (!g.Takes(prefab.name, local))
                    {
                        continue;
                    }

                    g.Parts.Add(zdo);
                    break;
                }
            }

            foreach (Group g in groups)
            {
                // Shown -1 makes the next Update place every group that has moved again, so newly
                // loaded pieces get the moved pose.
                g.Shown = -1f;
            }

            if (Steady)
            {
                foreach (Group g in groups)
                {
                    foreach (ZDO zdo in g.Parts)
                    {
                        ZNetView view = ZNetScene.instance.FindInstance(zdo);
                        if (view != null)
                        {
                            LevSteady.Apply(view.gameObject);
                        }
                    }
                }
            }
        }

        void Update()
        {
            if (castle == null || castle.Record == null)
            {
                return;
            }

            if (Time.time >= refresh)
            {
                // refresh is 0 only before the first search, so the piece counts are logged once.
                bool first = refresh == 0f;
                refresh = Time.time + 5f;
                Find();
                if (first)
                {
                    foreach (Group g in groups)
                    {
                        Host.Log.LogInfo("lev castle: lever " + g.Lever + " moves " + g.Parts.Count + " piece(s).");
                    }
                }
            }

            foreach (Group g in groups)
            {
                long at = castle.PulledAt(g.Lever);
                float since = at != 0 ? LevCastle.Elapsed(at) : 0f;
                // SmoothStep clamps, so s holds at 1 once Seconds have passed; a lever never
                // pulled gives 0.
                float s = at != 0 ? Mathf.SmoothStep(0f, 1f, since / g.Seconds) : 0f;
                if (at != 0 && !g.Silent)
                {
                    Hear(g, since);
                }

                if (s == g.Shown)
                {
                    continue;
                }

                // a group not placed since the last Find and still at 0 is left as found.
                if (s == 0f && g.Shown < 0f)
                {
                    continue;
                }

                g.Shown = s;
                Place(g, s);
            }

            if (stopper != null)
            {
                // Shown -1 counts as down, so the stopper stays on until the gate is placed at 0.5
                // or more.
                stopper.SetActive(groups[0].Shown < 0.5f);
            }
        }

        // the grind while it moves and a thud where it lands
        void Hear(Group g, float since)
        {
            // grinding repeats every 2 s while moving but not in the last half second, the first
            // with a 0.15 shake and the rest 0.1; the landing plays once after the move and only
            // if grinding was heard, so a pull that ended before this instance saw it is silent.
            if (since < g.Seconds)
            {
                if (since < g.Seconds - 0.5f && Time.time >= g.NextSound)
                {
                    Sounds(g, Grinding, g.Moving ? 0.1f : 0.15f);
                    g.Moving = true;
                    g.NextSound = Time.time + 2f;
                }
            }
            else if (g.Moving)
            {
                g.Moving = false;
                Sounds(g, Landing, 0.12f);
            }
        }

        // at the pieces it moves and at the lever that moves them
        void Sounds(Group g, string name, float shake)
        {
            // Middle and Control are castle-local and get castle.Lift added like the pieces; a
            // group given no Control also sounds at the castle origin's lifted point.
            foreach (Vector3 local in new[] { g.Middle, g.Control })
            {
                Vector3 at = castle.transform.TransformPoint(local + Vector3.up * castle.Lift);
                Fx.Play(name, at, Quaternion.identity, 6f, 1f, null);
                Fx.Shake(at, 35f, shake);
            }
        }

        void Place(Group g, float s)
        {
            // each pose is worked out from the ZDO's stored position and rotation, not the
            // instance's current transform, so s alone decides it; only the loaded instance's
            // transform is set.
            ZDO root = castle.Record;
            Quaternion rot = root.GetRotation();
            Quaternion inv = Quaternion.Inverse(rot);
            foreach (ZDO zdo in g.Parts)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view == null)
                {
                    continue;
                }

                Vector3 dropLocal = Vector3.up * castle.Lift;
                Vector3 local = inv * (zdo.GetPosition() - root.GetPosition()) - dropLocal;
                KeyValuePair<Vector3, Quaternion> move = g.Move(local, s);
                // Move's rotation is applied in castle space, brought into world by rot on one
                // side and inv on the other.
                view.transform.SetPositionAndRotation(root.GetPosition() + rot * (move.Key + dropLocal), rot * move.Value * inv * zdo.GetRotation());
            }
        }

        /// <summary>How far a group has moved, 0 (at rest) to 1.</summary>
        internal float Progress(int group) => Mathf.Max(0f, groups[group].Shown);

        /// <summary>
        /// Shown is the s last placed, -1 until placed after a Find; Moving and NextSound pace
        /// Hear; Parts holds the claimed ZDOs.
        /// </summary>
        class Group
        {
            internal int Lever;
            internal float Seconds;
            internal Vector3 Middle;
            internal Func<string, Vector3, bool> Takes;
            internal Func<Vector3, float, KeyValuePair<Vector3, Quaternion>> Move;
            internal Vector3 Control;
            internal bool Silent;
            internal bool Moving;
            internal float NextSound;
            internal readonly List<ZDO> Parts = new List<ZDO>();
            internal float Shown = -1f;
        }
    }
}
