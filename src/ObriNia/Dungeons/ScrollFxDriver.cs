using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Realises the declared scroll effects, with no patch of the game's own code.
    //
    // Every frame it compares the local player with the shared effect list on
    // ScrollFx. Each active effect gets its rigs built for the player, and an
    // effect that leaves the list has its rigs removed. A build that yields no
    // rigs is retried a second later.
    internal sealed class ScrollFxDriver : MonoBehaviour
    {
        sealed class Entry
        {
            internal Player Owner;
            internal float RetryAt;
            internal bool Built;
            internal readonly List<FxRig> Rigs = new List<FxRig>();
        }

        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        // Removes the rigs built for the named effect.
        internal void Forget(string name)
        {
            // An unknown name is ignored, so calling this twice or for an effect never built does
            // nothing.
            if (!entries.TryGetValue(name, out Entry old)) return;
            for (int i = 0; i < old.Rigs.Count; i++)
                if (old.Rigs[i] != null) Destroy(old.Rigs[i].gameObject);
            entries.Remove(name);
        }

        void LateUpdate()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            List<string> active = ScrollFx.Active;
            List<string> stale = null;

            // Stale names are gathered first and removed afterwards because Forget changes the
            // dictionary, which cannot be modified while its keys are being enumerated.
            foreach (string name in entries.Keys)
            {
                if (!active.Contains(name))
                {
                    stale = stale ?? new List<string>();
                    stale.Add(name);
                }
            }
            if (stale != null)
                foreach (string name in stale) Forget(name);

            for (int i = 0; i < active.Count; i++)
            {
                ScrollFx.Def def = ScrollFx.Find(active[i]);
                // An effect with no definition or no build callback is skipped and gets no entry,
                // so it is never built or retried.
                if (def == null || def.Build == null) continue;

                if (!entries.TryGetValue(def.Name, out Entry entry))
                    entries[def.Name] = entry = new Entry();

                // Any of these forces a rebuild: never built, a different local player instance,
                // no rigs, or a rig destroyed elsewhere (Unity's null check also catches destroyed
                // objects).
                bool rebuild =
                    !(entry.Built
                      && entry.Owner == player
                      && entry.Rigs.Count > 0
                      && entry.Rigs.TrueForAll(delegate(FxRig r) { return r != null; }));

                if (!rebuild) continue;
                // The retry gate only delays rebuilds; a healthy entry has already continued
                // above.
                if (Time.time < entry.RetryAt) continue;

                // Surviving rigs from a partial set are destroyed before rebuilding, so a rebuild
                // never leaves duplicates alongside the new rigs.
                for (int j = 0; j < entry.Rigs.Count; j++)
                    if (entry.Rigs[j] != null) Destroy(entry.Rigs[j].gameObject);
                entry.Rigs.Clear();

                entry.Owner = player;
                entry.Rigs.AddRange(ScrollFx.BuildRigs(def, player));
                // A build is counted only if it yielded at least one rig; an empty result waits
                // one second before the next attempt, so a failing build is not rerun every frame.
                entry.Built = entry.Rigs.Count > 0;
                if (!entry.Built) entry.RetryAt = Time.time + 1f;
            }
        }
    }

    // Runs in LateUpdate and places itself at the followed transform plus an
    // offset, turned with the owner's heading when Yaw is set, then runs its
    // ticks. A tick that throws is dropped.
    //
    // Fixed = true keeps the rig where it is and only levels its rotation.
    internal sealed class FxRig : MonoBehaviour
    {
        internal Character Owner;
        internal Transform Follow;
        internal Vector3 Offset;
        internal bool Yaw;
        internal bool Fixed;
        internal string Effect = "";
        internal readonly List<Action<float>> Ticks = new List<Action<float>>();

        void LateUpdate()
        {
            // A fixed rig skips the follow and owner checks, so it outlives its owner and must be
            // removed by whoever keeps it.
            if (Fixed)
            {
                transform.rotation = Quaternion.identity;
                float now0 = Time.time;
                for (int j = 0; j < Ticks.Count; j++)
                {
                    try { Ticks[j](now0); }
                    catch (Exception) { Ticks.RemoveAt(j); j--; }
                }
                return;
            }
            // A rig whose followed transform or owner has been destroyed removes itself; the
            // driver then sees a null rig and rebuilds.
            if (Follow == null || Owner == null)
            {
                Destroy(gameObject);
                return;
            }
            // Only the heading is taken from the owner, so the offset turns with the character but
            // never tilts with pitch or roll.
            Quaternion yaw = Yaw
                ? Quaternion.Euler(0f, Owner.transform.eulerAngles.y, 0f)
                : Quaternion.identity;
            transform.position = Follow.position + yaw * Offset;
            transform.rotation = yaw;

            float now = Time.time;
            // After removing a throwing tick the index steps back so the tick that slid into its
            // slot still runs this frame.
            for (int i = 0; i < Ticks.Count; i++)
            {
                try { Ticks[i](now); }
                catch (Exception) { Ticks.RemoveAt(i); i--; }
            }
        }
    }

    // Building blocks for the scroll effects: gradients, ribbon materials,
    // trails and the spinning rings that carry them.
    internal static class FxKit
    {
        // The try point every build callback goes through, so a piece that
        // throws costs only that piece rather than the whole effect.
        internal static void Try(string who, string what, Action build)
        {
            try { build(); }
            catch (Exception error)
            { Host.Log.LogWarning("ScrollFx " + who + " / " + what + ": " + error); }
        }

        // The same hue faded to nothing, so paint never has a box behind it.
        internal static Gradient Soft(Color c, float alpha)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[]
                {
                    new GradientAlphaKey(alpha, 0f),
                    new GradientAlphaKey(alpha * 0.6f, 0.45f),
                    new GradientAlphaKey(0f, 1f)
                });
            return g;
        }

        // Ribbon stock with a fallback: the trail material, else the disc material.
        internal static Material Ribbons()
        {
            return WeaponKit.Trail() ?? WeaponKit.Disc();
        }

        // Soft stock for ribbons, again with a fallback, used wherever a ribbon is
        // wanted so it does not read as a sharp line of light.
        internal static Material SoftRibbons()
        {
            return WeaponKit.Disc() ?? WeaponKit.Trail();
        }

        internal static TrailRenderer Trail(Transform at, Material material, Gradient colour, float seconds, float width, bool guard = true)
        {
            // A missing material throws here, which the Try wrapper turns into a logged warning
            // for just this piece.
            if (material == null) throw new InvalidOperationException("the game's ribbon material was not found");

            TrailRenderer t = at.gameObject.AddComponent<TrailRenderer>();
            t.sharedMaterial = material;
            t.time = seconds;
            t.minVertexDistance = 0.02f;
            t.startWidth = width;
            // The ribbon narrows to nothing at its tail, matching the alpha fade of Soft.
            t.endWidth = 0f;
            t.colorGradient = colour;
            t.numCapVertices = 2;
            t.numCornerVertices = 2;
            t.alignment = LineAlignment.View;
            t.textureMode = LineTextureMode.Stretch;
            t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            t.receiveShadows = false;
            t.emitting = true;
            // The renderer is kept after its points expire, so the ribbon resumes when the anchor
            // moves again.
            t.autodestruct = false;
            // The guard clears the trail when its anchor jumps, so no ribbon is
            // left stretched across the jump.
            if (guard) at.gameObject.AddComponent<TrailGuard>().Trail = t;
            return t;
        }

        // A tilted holder at the given height and a spinning child of it, so the
        // ribbons it carries travel in the plane of the tilted ring rather than
        // lying flat or standing upright.
        internal static Transform Pivot(Transform parent, Vector3 at, float tiltDegrees, float radPerSecond)
        {
            GameObject tilt = new GameObject("TD tilt");
            tilt.transform.SetParent(parent, false);
            tilt.transform.localPosition = at;
            tilt.transform.localRotation = Quaternion.Euler(tiltDegrees, 0f, 0f);
            GameObject wire = new GameObject("TD pivot");
            wire.transform.SetParent(tilt.transform, false);
            Spinner s = wire.AddComponent<Spinner>();
            // The spinner works in degrees, so the radian rate is converted here; 3.14 rad/s gives
            // about 180 degrees per second.
            s.DegPerSecond = radPerSecond * Mathf.Rad2Deg;
            return wire.transform;
        }

        // A child that eases toward its parent's position with time constant tau,
        // so what hangs from it lags a little behind the parent's movement.
        internal static Transform Lag(Transform parent, float tau)
        {
            GameObject g = new GameObject("TD lag");
            g.transform.SetParent(parent, false);
            SoftFollow s = g.AddComponent<SoftFollow>();
            s.Target = parent;
            s.Tau = tau;
            return g.transform;
        }

        // One band or several, the same wirek with one ribbon each. Each does
        // its own soft bob out of phase with the others.
        internal static void Wirek(Transform parent, Material material, Gradient colour, int count, float radius, float height, float radPerSecond, float seconds, float width, float tiltDegrees, float bob)
        {
            // A count of zero or less still yields one band.
            Gradient[] all = new Gradient[Mathf.Max(1, count)];
            for (int i = 0; i < all.Length; i++) all[i] = colour;
            Wirek(parent, material, all, radius, height, radPerSecond, seconds, width, tiltDegrees, bob);
        }

        internal static void Wirek(Transform parent, Material material, Gradient[] colours, float radius, float height, float radPerSecond, float seconds, float width, float tiltDegrees, float bob)
        {
            Transform axis = Pivot(parent, new Vector3(0f, height, 0f), tiltDegrees, radPerSecond);
            int n = colours.Length;
            for (int i = 0; i < n; i++)
            {
                GameObject t = new GameObject("TD ribbon " + i);
                t.transform.SetParent(axis, false);
                // Ribbons are spaced evenly round the ring: with three ribbons they sit at 0, 120
                // and 240 degrees at the given radius.
                t.transform.localPosition = Quaternion.Euler(0f, 360f * i / Mathf.Max(1, n), 0f) * new Vector3(radius, 0f, 0f);
                Trail(t.transform, material, colours[i], seconds, width);
                if (bob > 0f)
                {
                    Bob b = t.AddComponent<Bob>();
                    b.Base = t.transform.localPosition;
                    b.Amp = bob;
                    // Frequency and phase differ per ribbon, so ribbon 0 bobs at 2.3 with phase 0
                    // and ribbon 1 at 2.75 with phase 2.1, keeping them out of step.
                    b.Freq = 2.3f + 0.45f * i;
                    b.Phase = i * 2.1f;
                }
            }
        }
    }

    // Turns the object it is on. Used for the wirek, which spins about the axis of
    // the ring it draws, so the ribbons it carries travel in that ring's plane
    // rather than staying flat or standing upright the way they would if they
    // were only turned about the vertical.
    internal sealed class Spinner : MonoBehaviour
    {
        internal float DegPerSecond = 300f;
        private void Update()
        {
            transform.Rotate(0f, DegPerSecond * Time.deltaTime, 0f, Space.Self);
        }
    }

    // A ribbon bobs gently on its own, each out of phase with the rest, so a wirek
    // ribbon sometimes bulges upward and does not hold one flat ring forever.
    internal sealed class Bob : MonoBehaviour
    {
        internal Vector3 Base;
        internal float Amp = 0.10f;
        internal float Freq = 2.0f;
        internal float Phase;
        private void Update()
        {
            transform.localPosition = Base + new Vector3(0f, Amp * Mathf.Sin(Time.time * Freq + Phase), 0f);
        }
    }

    // An anchor pulled toward its target by an exponential amount, in late update,
    // so whatever hangs from it follows a slightly older, steadier position.
    [DefaultExecutionOrder(100)]
    internal sealed class SoftFollow : MonoBehaviour
    {
        internal Transform Target;
        internal float Tau = 0.07f;
        private Vector3 smoothed;
        private bool has;
        private void LateUpdate()
        {
            if (Target == null) return;
            Vector3 p = Target.position;
            // Nine is three metres squared; comparing squared lengths avoids a square root.
            if (!has || (smoothed - p).sqrMagnitude > 9f)
            {
                // A jump of more than three metres snaps the anchor rather than
                // easing it across the distance.
                smoothed = p;
                has = true;
            }
            else
            {
                // The easing factor is frame-rate independent: with tau 0.07 and a 1/60 s frame, k
                // is about 0.21 of the remaining gap per frame. Tau is floored so zero does not
                // divide by zero.
                float k = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.0001f, Tau));
                smoothed = Vector3.Lerp(smoothed, p, k);
            }
            transform.position = smoothed;
        }
    }

    // Keeps a trail at its target's position. Once the target is gone it stays
    // where it was and removes itself after the linger time, so the trail can
    // finish fading on its own.
    internal sealed class TrailFollower : MonoBehaviour
    {
        internal Transform Target;
        internal float Linger = 1.0f;
        private bool released;
        private void LateUpdate()
        {
            if (released) return;
            if (Target != null) transform.position = Target.position;
            else
            {
                released = true;
                // The extra 0.3 seconds gives the trail a margin beyond the linger time before the
                // object is removed.
                Destroy(gameObject, Linger + 0.3f);
            }
        }
    }

    // Clears its trail when the object it is on moves more than three metres in
    // one frame, so a teleport does not leave a ribbon stretched across the jump.
    internal sealed class TrailGuard : MonoBehaviour
    {
        internal TrailRenderer Trail;
        private Vector3 last;
        private bool has;
        private void LateUpdate()
        {
            Vector3 p = transform.position;
            // The first frame only records the position, so a trail is never cleared on its
            // initial placement.
            if (has && Trail != null && (p - last).sqrMagnitude > 9f) Trail.Clear();
            last = p;
            has = true;
        }
    }

    // Stops the particle effects under it emitting after a set time, then removes
    // the object once its life is over.
    internal sealed class Timed : MonoBehaviour
    {
        float born;
        bool stopped;
        float emitFor = 3f;
        float life = 6f;

        internal Timed Setup(float emitSeconds, float lifeSeconds)
        {
            // The clock starts at Setup; without Setup, born is zero, so age runs from the start
            // of the game rather than from when the component was added.
            born = Time.time;
            emitFor = emitSeconds;
            life = lifeSeconds;
            return this;
        }

        void Update()
        {
            float age = Time.time - born;
            if (!stopped && age >= emitFor)
            {
                stopped = true;
                ParticleSystem[] all = GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < all.Length; i++)
                    all[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (age >= life) Destroy(gameObject);
        }
    }
}
