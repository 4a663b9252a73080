using System.Collections.Generic;

using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// An event at sea, and how it is sent over the network.
    /// </summary>
    internal sealed class SeaEvent
    {
        internal int Index;
        internal bool Storm;

        internal SeaKind Kind;
        internal Vector3 Pos;

        /// <summary>Degrees, about Y.</summary>
        internal float Yaw;

        internal bool Discharges;

        internal bool Drowned;
        internal bool Fader;
        internal bool Fog;

        /// <summary>Shoal only: a fisherman rather than a wreck.</summary>
        internal bool Keeper;

        /// <summary>The set, an index into <see cref="SeaRules.PirateSets"/>.</summary>
        internal int Pirates;

        internal int Tier;

        internal bool Ended;
        internal double Start;
        internal double EndedAt;

        internal double WaveAt;

        internal bool Forced;

        internal bool WaveDone;

        internal SeaContractWish Contract;

        /// <summary>The den beside the event, if any.</summary>
        internal SeaDen Den;

        internal Vector3 Course;

        /// <summary>When the event began, on this session's clock.</summary>
        internal float Born;

        /// <summary>When the event ended, on this session's clock.</summary>
        internal float Over;

        internal ZDOID Ship = ZDOID.None;

        internal ZDOID IslandId = ZDOID.None;

        internal readonly HashSet<long> Locked = new HashSet<long>();

        /// <summary>Every mod object this event has put into the world.</summary>
        internal readonly List<ZDOID> Parts = new List<ZDOID>();

        internal Vector3 Along
        {
            get
            {
                return Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
            }
        }

        internal Vector3 Across
        {
            get
            {
                return Quaternion.Euler(0f, Yaw, 0f) * Vector3.right;
            }
        }

        /// <summary>
        /// How much of the event stands right now: it fades in after it begins and out after it ends.
        /// </summary>
        internal float Strength
        {
            get
            {
                float strength = Mathf.Clamp01((Time.time - Born) / SeaRules.Fade);
                // Example: 30 s after the start and 5 s after the end, the strength is 1 × (1 −
                // 5/20) = 0.75.
                return Ended ? strength * Mathf.Clamp01(1f - (Time.time - Over) / SeaRules.Fade) : strength;
            }
        }

        public override string ToString()
        {
            return "event #" + Index + " (" + (Storm ? "storm" : "calm") + ", "
                + Kind.ToString().ToLowerInvariant()
                + (Kind == SeaKind.Pirates ? " " + SeaRules.PirateSetNames[Pirates] : "")
                + ", tier " + Tier
                + (Storm ? (Discharges ? ", discharges" : ", normal storm") : "")
                + (Fog ? ", fog" : "")
                + (Drowned ? ", the drowned" : "") + (Fader ? " with Fader" : "")
                + (Kind == SeaKind.Shoal ? (Keeper ? ", the fisherman" : ", a wreck") : "")
                + (Den != null ? " (island" + Den.Island + ")" : "")
                + (Ended ? ", over" : "") + ") at " + Pos.x.ToString("0") + ", " + Pos.z.ToString("0");
        }

        /// <summary>
        /// The field order here must match Read exactly; both sides read fields by position.
        /// </summary>
        internal void Write(ZPackage p, double now)
        {
            p.Write(Index);
            p.Write(Storm);
            p.Write((int)Kind);
            p.Write(Pos);
            p.Write(Yaw);
            p.Write(Discharges);
            p.Write(Drowned);
            p.Write(Fader);
            p.Write(Fog);
            p.Write(Keeper);
            p.Write(Pirates);
            p.Write(Tier);
            // Only the ages are sent, as floats, so the receiver does not depend on the sender's
            // clock; −1 means the event has not ended.
            p.Write((float)(now - Start));
            // This is sent as a float, so after very long sessions the age loses precision.
            p.Write(Ended ? (float)(now - EndedAt) : -1f);
        }

        internal static SeaEvent Read(ZPackage p)
        {
            var e = new SeaEvent
            {
                Index = p.ReadInt(),
                Storm = p.ReadBool(),
                Kind = (SeaKind)p.ReadInt(),
                Pos = p.ReadVector3(),
                Yaw = p.ReadSingle(),
                Discharges = p.ReadBool(),
                Drowned = p.ReadBool(),
                Fader = p.ReadBool(),
                Fog = p.ReadBool(),
                Keeper = p.ReadBool(),
                Pirates = p.ReadInt(),
                Tier = p.ReadInt()
            };

            float elapsed = p.ReadSingle();
            float endedAgo = p.ReadSingle();

            // Born and Over are this session's own clock; only the event's age comes over the network.
            e.Born = Time.time - elapsed;
            e.Ended = endedAgo >= 0f;
            // With endedAgo of −1 the event is not ended, and Over is set to now only so that it
            // holds a value.
            e.Over = Time.time - Mathf.Max(0f, endedAgo);
            return e;
        }
    }

    /// <summary>
    /// An event's own box: an oriented rectangle of ground, in world coordinates.
    /// </summary>
    internal struct SeaBand
    {
        internal Vector3 Middle;
        internal Vector3 Along;
        internal Vector3 Across;
        internal float HalfLength;
        internal float HalfWidth;

        /// <summary>The event's rectangle.</summary>
        internal static SeaBand Of(SeaEvent site)
        {
            // Every event's box is 300 by 300 around its position, turned by its yaw.
            return new SeaBand
            {
                Middle = site.Pos,
                Along = site.Along,
                Across = site.Across,
                HalfLength = 150f,
                HalfWidth = 150f
            };
        }

        /// <summary>Where a point is, in the rectangle's own directions.</summary>
        internal void Local(Vector3 p, out float u, out float v)
        {
            Vector3 d = p - Middle;
            // Height is ignored, so the box runs from the sea floor to the sky.
            d.y = 0f;
            u = Vector3.Dot(d, Along);
            v = Vector3.Dot(d, Across);
        }

        /// <summary>Whether a point is in the rectangle.</summary>
        internal bool Inside(Vector3 p)
        {
            float u;
            float v;
            Local(p, out u, out v);
            return Mathf.Abs(u) <= HalfLength && Mathf.Abs(v) <= HalfWidth;
        }

        /// <summary>How far outside the rectangle a point is, measured flat (0: in it).</summary>
        internal float Outside(Vector3 p)
        {
            float u;
            float v;
            Local(p, out u, out v);
            float du = Mathf.Max(0f, Mathf.Abs(u) - HalfLength);
            float dv = Mathf.Max(0f, Mathf.Abs(v) - HalfWidth);
            // Outside a corner, this is the straight-line distance to that corner; example: 30
            // beyond one side and 40 beyond the other gives 50.
            return Mathf.Sqrt(du * du + dv * dv);
        }

        /// <summary>The world point a pair of its own lengths is at.</summary>
        internal Vector3 At(float u, float v)
        {
            return Middle + Along * u + Across * v;
        }
    }
}
