/*
 * Draws a water fall into a flood volume with three particle emitters: a dense core sheet, a wider
 * spray, and a splash where it lands. Make hangs the fall on a room wall with its own lip, while
 * MakeAt lines its pipe mouth up with a given point; both build the emitters once. Each frame
 * Update follows the FloodVolume. It retints on a style change, runs the emitters only while the
 * water rises toward a target above half, retimes particle lifetimes to the current drop and moves
 * the splash to the surface. For a draining fall it also asks the flood to empty once players have
 * been gone from its box for over 2 s; the particle material is looked up once and shared.
 */
using System;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    public sealed class WallFall : MonoBehaviour
    {
        /// <summary>
        /// The flood this fall feeds; with none, or an invalid one, Update does nothing.
        /// </summary>
        internal FloodVolume Flood;
        /// <summary>
        /// When set, the fall asks Flood to empty after players leave its box.
        /// </summary>
        internal bool Drain;

        private ParticleSystem core;
        private ParticleSystem spray;
        private ParticleSystem splash;
        /// <summary>
        /// Style name the colours were last set for; Update retints when Flood reports a different
        /// one.
        /// </summary>
        private string tintStyle = "";
        /// <summary>
        /// active turns true once a player is seen inside and makes the drain request fire once per
        /// visit; outside counts the seconds since the last sighting.
        /// </summary>
        private bool active;
        private float outside;

        internal const float Full = 0.85f;
        /// <summary>
        /// Height of the pipe mouth above the fall's origin, just under the 3.8 m lip.
        /// </summary>
        private const float Top = 3.7f;

        // downward start speeds in metres a second
        private const float CoreSpeed = 0.8f;
        private const float SpraySpeed = 1.0f;

        /// <summary>
        /// Places the fall at x along the room's local x axis, 3.75 m along z and at floor height,
        /// then builds it with its lip box.
        /// </summary>
        internal static WallFall Make(Transform room, float x, FloodVolume flood, bool drain)
        {
            var go = new GameObject("WallFall");
            go.transform.SetParent(room, false);
            go.transform.localPosition = new Vector3(x, 0f, 3.75f);
            var w = go.AddComponent<WallFall>();
            w.Flood = flood;
            w.Drain = drain;
            w.Build(true);
            return w;
        }

        // a fall without its own lip: the pipe mouth is placed at the given point, in the parent's frame
        internal static WallFall MakeAt(Transform parent, Vector3 lip, Quaternion rotation, FloodVolume flood, bool drain)
        {
            var go = new GameObject("WallFall");
            go.transform.SetParent(parent, false);
            go.transform.localRotation = rotation * Quaternion.Euler(0f, 180f, 0f);
            // shift the body so that its pipe mouth ends up on the lip
            go.transform.localPosition = lip - go.transform.localRotation * new Vector3(0f, Top, -0.15f);
            var w = go.AddComponent<WallFall>();
            w.Flood = flood;
            w.Drain = drain;
            w.Build(false);
            return w;
        }

        /// <summary>
        /// Creates the three emitters under this object, and a 2 m wide lip box at 3.8 m when lip
        /// is true. Core and spray get no start lifetime here; Update sets it from the drop.
        /// </summary>
        private void Build(bool lip)
        {
            if (lip) Scenery.Box("Lip", transform, new Vector3(0f, 3.8f, 0f), new Vector3(2.0f, 0.2f, 0.5f), "piece", true);
            var droplet = DropMaterial();

            // the pipe mouth
            core = Emitter("Core", new Vector3(0f, Top, -0.15f), 90f, droplet);
            var m = core.main;
            m.startSpeed = CoreSpeed;
            m.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.55f);
            m.gravityModifier = 1f;
            m.maxParticles = 2500;
            m.startColor = new Color(0.75f, 0.88f, 1f, 0.75f);
            var e = core.emission;
            e.rateOverTime = 500f;
            var sh = core.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            // A thin box 1.4 m wide makes a flat sheet rather than a single jet.
            sh.scale = new Vector3(1.4f, 0.08f, 0.02f);
            // Stretched particles lengthen with speed, so the drops streak as they fall.
            Stretch(core, 0.12f, 1.5f);

            // the wider, thinner spray around the sheet
            spray = Emitter("Spray", new Vector3(0f, Top, -0.2f), 90f, droplet);
            m = spray.main;
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            m.gravityModifier = 1f;
            m.maxParticles = 1500;
            m.startColor = new Color(0.8f, 0.9f, 1f, 0.45f);
            e = spray.emission;
            e.rateOverTime = 300f;
            sh = spray.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(1.7f, 0.1f, 0.02f);
            // A little random direction fans the spray out around the sheet.
            sh.randomDirectionAmount = 0.08f;
            Stretch(spray, 0.08f, 1.0f);

            // where it lands: a splash along the base, moved up with the water.
            // short lifetime and high speed, little globules leaping out, not a second curtain.
            splash = Emitter("Splash", new Vector3(0f, 0.02f, -0.15f), -90f, droplet);
            m = splash.main;
            m.startSpeed = new ParticleSystem.MinMaxCurve(1.0f, 2.5f);
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.7f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            m.gravityModifier = 1f;
            m.maxParticles = 600;
            m.startColor = new Color(Full, 0.92f, 1f, 0.6f);
            e = splash.emission;
            e.rateOverTime = 160f;
            sh = splash.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(1.4f, 0.30f, 0.02f);
            // Half random direction scatters the globules instead of sending them up in one
            // column.
            sh.randomDirectionAmount = 0.5f;
        }

        /// <summary>
        /// Each emitter is a child of the fall and moves with it. It is stopped and cleared at
        /// once, with playOnAwake off, so only Run starts it; with no material the renderer keeps
        /// its default.
        /// </summary>
        private ParticleSystem Emitter(string name, Vector3 localPosition, float pitch, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.playOnAwake = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (material != null) r.sharedMaterial = material;
            return ps;
        }

        private static void Stretch(ParticleSystem ps, float velocityScale, float lengthScale)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = velocityScale;
            r.lengthScale = lengthScale;
        }

        /// <summary>
        /// Replaces only the colour and keeps each emitter's alpha from Build; it does nothing
        /// before Build has made the core.
        /// </summary>
        private void Tint(Color c)
        {
            if (core == null) return;
            var m = core.main;
            m.startColor = new Color(c.r, c.g, c.b, 0.75f);
            m = spray.main;
            m.startColor = new Color(c.r, c.g, c.b, 0.45f);
            m = splash.main;
            m.startColor = new Color(c.r, c.g, c.b, 0.6f);
        }

        // time to fall a height d under downward speed v at the top, with g 9.81
        private static float FallTime(float v, float d) =>
            Mathf.Max(0.05f, (-v + Mathf.Sqrt(v * v + 2f * 9.81f * Mathf.Max(0f, d))) / 9.81f);

        /// <summary>
        /// Acts only on a change of state; StopEmitting lets particles already in the air finish
        /// their fall.
        /// </summary>
        private static void Run(ParticleSystem ps, bool on)
        {
            if (ps == null) return;
            if (on && !ps.isPlaying) ps.Play();
            else if (!on && ps.isPlaying) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private void Update()
        {
            if (Flood == null || !Flood.Valid) return;

            var style = Flood.StyleName();
            if (style != tintStyle)
            {
                tintStyle = style;
                Tint(WaterStyle.Get(style).Tint);
            }

            // world heights of the flood's floor and of its current water surface
            float planeTop = Flood.transform.TransformPoint(Flood.Origin).y;
            float level = planeTop + Flood.LevelMetres();

            // The drop is measured in world space from the core emitter down to the water surface.
            float drop = core.transform.position.y - level;
            // The fall runs only while filling toward a target over 0.5, while more than 0.002
            // below it, and with over 0.1 m left to fall; reaching the target stops it.
            bool falling = Flood.Target > 0.5f && Flood.Fraction() < Flood.Target - 0.002f && drop > 0.1f;
            if (falling)
            {
                // shape the flow to the actual drop: the pipe and the sheet land when the water does, not after a fixed second.
                // current emitted particles keep their lifetime, the change carries from the next wave on.
                var m = core.main;
                // E.g. a 3 m drop at 0.8 m/s: sqrt(0.64 + 58.86) ≈ 7.71, minus 0.8 gives 6.91, and
                // dividing by 9.81 gives ≈ 0.70 s; at zero drop the 0.05 s floor applies.
                m.startLifetime = FallTime(CoreSpeed, drop);
                m = spray.main;
                m.startLifetime = FallTime(SpraySpeed, drop);

                float impact = level;
                var p = transform.TransformPoint(new Vector3(0f, 0f, -0.15f));
                // The splash follows the surface but never goes lower than 2 cm above the flood
                // floor.
                p.y = Mathf.Max(impact, planeTop + 0.02f);
                splash.transform.position = p;
            }

            Run(core, falling);
            Run(spray, falling);
            Run(splash, falling);

            if (Inside())
            {
                outside = 0f;
                active = true;
            }
            else
            {
                outside += Time.deltaTime;
                // After more than 2 s with no one inside, following a visit, the drain request is
                // sent once, and only by the flood's owner while its target is still above zero.
                if (active && outside > 2f)
                {
                    active = false;
                    if (Drain && Flood.IsOwner && Flood.Target > 0f) Flood.Request(0f, 0f);
                }
            }
        }

        // whether a living player stands within the flood's box, with a small margin
        private bool Inside()
        {
            // Dead players and null entries are skipped. The local point is relative to the
            // flood's Origin in its own frame, centred on x and z and measured upward in y.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                var local = Flood.transform.InverseTransformPoint(p.transform.position) - Flood.Origin;
                // The 0.1 m margin on the sides and 0.5 m slack above and below make standing on
                // the rim count as inside.
                bool inside = Mathf.Abs(local.x) < Flood.Width / 2f + 0.1f
                           && Mathf.Abs(local.z) < Flood.Length / 2f + 0.1f
                           && local.y > -0.5f && local.y < Flood.Height + 0.5f;
                if (inside) return true;
            }
            return false;
        }

        // the falls borrow the particle material of a vanilla water splash, looked up by path first. failing that the
        // first water particle material found in the prefab list.
        private static Material dropMaterial;
        private static bool dropSearched;

        private static Material DropMaterial()
        {
            // dropSearched is set before searching, so the search runs at most once and a null
            // result is also returned on every later call.
            if (dropSearched) return dropMaterial;
            dropSearched = true;
            string found = null;
            // The paths are tried in order, and the first one with a particle material of any name
            // wins.
            string[] named = { "/vfx_watersplash_bathtub.prefab", "/vfx_water_surface.prefab", "/vfx_watersplash_karve.prefab" };
            foreach (var n in named)
            {
                GameObject source = null;
                try { source = WaterSource.LoadByPath(n); } catch (Exception e) { Host.Log.LogWarning("IT dung falls: " + n + ": " + e.Message); }
                dropMaterial = FirstParticleMaterial(source, false);
                // Substring(1) drops the leading slash for the log.
                if (dropMaterial != null) { found = n.Substring(1); break; }
            }
            var scene = ZNetScene.instance;
            // As a fallback, the first registered prefab holding a particle material named for
            // water or splash is used.
            if (dropMaterial == null && scene != null)
            {
                foreach (var prefab in scene.m_prefabs)
                {
                    dropMaterial = FirstParticleMaterial(prefab, true);
                    if (dropMaterial != null) { found = prefab.name; break; }
                }
            }
            if (dropMaterial != null) Host.Log.LogInfo("IT dung falls: drops use " + dropMaterial.name + " from " + found + ".");
            else Host.Log.LogWarning("IT dung falls: no splash material found, the drops use the default one.");
            return dropMaterial;
        }

        /// <summary>
        /// Searches inactive children too; with waterOnly it takes only materials whose lowercased
        /// name contains water or splash.
        /// </summary>
        private static Material FirstParticleMaterial(GameObject source, bool waterOnly)
        {
            if (source == null) return null;
            foreach (var r in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var material = r.sharedMaterial;
                if (material == null) continue;
                string name = material.name.ToLowerInvariant();
                if (waterOnly && !name.Contains("water") && !name.Contains("splash")) continue;
                return material;
            }
            return null;
        }
    }
}
