using System;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // A lever kept in the room's shared state. A toggle stores its
    // position; a spring lever stores the moment it was pulled, and every
    // client shows it thrown for a short while after that stamp before it
    // springs back on its own.
    public sealed class Lever : MonoBehaviour
    {
        // Rest and thrown angles of the arm, for wall and floor levers.
        private const float WallUp = 40f;
        private const float WallDown = 140f;
        private const float FloorBack = -35f;
        private const float FloorForward = 35f;

        internal RoomState State;
        internal string Id = "";
        // Overrides flag switching: the level sets it from whatever drives
        // the lever, and the switch then tracks that.
        internal Func<float> Drive;
        private float shown = float.NaN;
        private float lastGoal = float.NaN;

        // Builds a lever facing outward from its wall and wires its hover
        // text and use to the given callbacks.
        internal static Lever Make(Transform parent, string model, Vector3 localPosition,
            Vector3 outward, RoomState state, string id, string title,
            Func<string> text, Func<Humanoid, bool> action)
        {
            // Flattened onto the ground plane so the lever always stands upright; a vector with
            // next to no horizontal length faces forward instead.
            outward = new Vector3(outward.x, 0f, outward.z);
            outward = outward.sqrMagnitude < 0.0001f ? Vector3.forward : outward.normalized;
            var shelf = new GameObject("Lever_" + id);
            shelf.transform.SetParent(parent, false);
            shelf.transform.localPosition = localPosition;
            // Square to the wall.
            shelf.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);

            var lever = shelf.AddComponent<Lever>();
            lever.State = state;
            lever.Id = id;
            lever.floor = model == "floor";
            // Only these models spring back; every other model, floor and wall included, is a
            // toggle.
            lever.spring = model == "pull" || model == "lever_a" || model == "lever_b"
                || model == "throttle";
            lever.Build();

            // Named for what it moves, and pressable from beside it.
            Use.Make(shelf.transform, title,
                lever.floor ? new Vector3(0f, 0.65f, 0f) : new Vector3(0f, 0f, 0.35f),
                lever.floor ? new Vector3(0.9f, 1.3f, 0.9f) : new Vector3(0.8f, 1.1f, 0.7f),
                text,
                user =>
                {
                    // The shared state only changes when the action accepts the use.
                    if (!action(user)) return false;
                    lever.Moved();
                    return true;
                }, null);

            return lever;
        }

        internal static Lever MakeFlood(Transform parent, Vector3 localPosition,
            Quaternion localRotation, FloodVolume flood, string label)
        {
            // A wall lever facing along the given rotation, showing whether
            // the flood is up.
            var outward = localRotation * Vector3.forward;
            var lever = Make(parent, "wall", localPosition, outward, null, "flood",
                Host.T("Flood lever"), () =>
                    flood == null ? "" : flood.Target > 0.5f
                        ? Host.F("Drain {0}", Host.T(label))
                        : Host.F("Flood {0}", Host.T(label)), user =>
                {
                    // The flood lever changes the flood itself; because Drive is set, Moved writes
                    // nothing, and the arm follows the flood's target.
                    if (flood != null) flood.Request(flood.Target > 0.5f ? 0f : 1f, 0f);
                    return true;
                });

            lever.Drive = () => flood != null && flood.Target > 0.5f ? 1f : 0f;
            return lever;
        }

        private bool floor, spring;

        // The axle the handle turns on.
        private Transform arm;

        private void Build()
        {
            // A base and a beam holding the axle, then the handle and its
            // grip on the axle.
            var axle = new GameObject("Axle").transform;
            axle.SetParent(transform, false);
            float swing;

            if (floor)
            {
                Scenery.Decor("StoneKit_int_floor_2x2", transform,
                    new Vector3(0f, 0.17f, 0f), Quaternion.identity,
                    new Vector3(0.36f, 0.34f, 0.30f));
                Scenery.Decor("woodiron_beam", transform,
                    new Vector3(0f, 0.42f, 0f), Quaternion.identity,
                    new Vector3(0.36f, 0.6f, 0.6f));
                axle.localPosition = new Vector3(0f, 0.42f, 0.0f);
                swing = 1.05f;
            }
            else
            {
                Scenery.Decor("iron_wall_1x1", transform,
                    new Vector3(0f, -0.30f, 0.03f), Quaternion.identity,
                    new Vector3(0.42f, 0.55f, 1.00f));
                Scenery.Decor("woodiron_beam", transform,
                    new Vector3(0f, 0.0f, 0.12f), Quaternion.identity,
                    new Vector3(0.22f, 0.6f, 0.6f));
                axle.localPosition = new Vector3(0f, 0f, 0.14f);
                swing = 0.8f;
            }

            arm = axle;
            // The handle runs from the axle up the length of the swing, with the grip placed at
            // its far end.
            var barHeight = swing;
            // When the pole prefab cannot be found, a plain box stands in as the handle.
            if (Scenery.Decor("woodiron_pole", axle, new Vector3(0f, barHeight / 2f, 0f),
                Quaternion.identity, new Vector3(0.5f, barHeight / 2.01f, 0.5f)) == null)
                Scenery.Box("Handle", axle, new Vector3(0f, barHeight / 2f, 0f),
                    new Vector3(0.12f, barHeight, 0.12f), "piece_nonsolid", false);
            Scenery.Decor("woodiron_beam", axle, new Vector3(0f, barHeight, 0f), Quaternion.identity,
                new Vector3(0.14f, 0.45f, 0.45f));
        }

        private void Moved()
        {
            // A lever with Drive takes its position from elsewhere, so nothing is stored for it.
            if (State == null || !State.Valid || Drive != null) return;
            if (spring)
                State.Set(State.K(Id, "lvt"), RoomState.Now());
            else
                State.Set(State.K(Id, "lvs"), 1 - State.GetInt(State.K(Id, "lvs")));
        }

        private float Goal()
        {
            if (Drive != null) return Drive();
            if (State == null || !State.Valid) return 0f;
            if (spring)
                return RoomState.Since(State.GetLong(State.K(Id, "lvt"))) < 0.45 ? 1f : 0f;
            return State.GetInt(State.K(Id, "lvs")) == 1 ? 1f : 0f;
        }

        private void Update()
        {
            if (arm == null) return;
            var value = Goal();
            // The first frame snaps to the stored position, so a lever that is already thrown does
            // not swing into place as the room loads.
            if (float.IsNaN(shown)) shown = value;

            // A heavy click the instant the control is pulled. A spring
            // lever is not heard coming back.
            if (!float.IsNaN(lastGoal) && value != lastGoal && (!spring || value > lastGoal))
                Fx.Play("sfx_build_hammer_metal", transform.position, Quaternion.identity, 3f, 1f, null);
            lastGoal = value;

            // A spring lever moves quicker than a toggle.
            var speed = spring ? 6f : 3f;
            shown = Mathf.MoveTowards(shown, value, speed * Time.deltaTime);
            // The arm eases in and out. A toggle takes a third of a second to cross, and a spring
            // lever a sixth.
            var t = Mathf.SmoothStep(0f, 1f, shown);
            var pitch = floor ? Mathf.Lerp(FloorBack, FloorForward, t)
                : Mathf.Lerp(WallUp, WallDown, t);
            arm.localRotation = Quaternion.AngleAxis(pitch, Vector3.right);
        }
    }

    // Sparks at a set interval until the room flag is set.
    public sealed class LeverSparks : MonoBehaviour
    {
        internal RoomState State;
        internal string Flag = "";
        internal float Every = 2f;
        internal Func<bool> Active;
        private float next;

        private void Update()
        {
            // Sparks stop for good once the flag is 1; Active can pause them meanwhile.
            if (State == null || !State.Valid || State.GetInt(Flag) == 1
                || Time.time < next) return;
            if (Active != null && !Active()) return;
            // The timer moves on even when the player is too far away, so spark checks happen at
            // most once per interval.
            next = Time.time + Every;

            // Nobody nearby should pay for a spark they cannot see.
            var player = Player.m_localPlayer;
            if (player != null && (player.transform.position - transform.position).sqrMagnitude > 45f * 45f)
                return;

            Fx.Play("vfx_HitSparks", transform.position + Vector3.up * 0.9f,
                Quaternion.identity, 3f, 1.8f, null);
        }
    }
}
