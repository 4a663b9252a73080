using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea
{
    // Places the game's own parts the way a hand would; the land is the land's.
    internal sealed class IslandBuilder
    {
        internal readonly Transform Root;
        internal readonly System.Random Rng;
        internal readonly IslandPlan Plan = new IslandPlan();
        internal Land Ground;
        internal int Site = -1;
        private readonly List<Vector3> kept = new List<Vector3>();
        private int missing;

        internal IslandBuilder(Transform root, int seed)
        {
            Root = root;
            Rng = new System.Random(seed);
        }

        /// <summary>
        /// Returns a value in [0, 1), so Between(a, b) lies in [a, b) and never reaches b; with a
        /// greater than b it runs the other way.
        /// </summary>
        internal float Next() { return (float)Rng.NextDouble(); }
        internal float Between(float a, float b) { return a + (b - a) * Next(); }
        /// <summary>
        /// An empty list has no element to return; Random.Next(0) gives 0 and the index throws.
        /// </summary>
        internal T Pick<T>(IList<T> list) { return list[Rng.Next(list.Count)]; }

        internal GameObject Prop(string prefab, Vector3 local, float yaw, Vector3 scale)
        {
            GameObject go = Scenery.Prop(prefab, Root, local, Quaternion.Euler(0f, yaw, 0f), scale);
            // Counts every prefab the game could not supply, so Report can say how many were left
            // out.
            if (go == null) missing++;
            return go;
        }

        internal GameObject Prop(string prefab, float x, float y, float z, float yaw = 0f, float scale = 1f)
        {
            return Prop(prefab, new Vector3(x, y, z), yaw, Vector3.one * scale);
        }

        // What a model shows, without its particles, trails and lines.
        internal static Bounds Box(GameObject go)
        {
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(false);
            // With no visible renderer left, the box stays at zero size, and Fit takes that as
            // nothing to move.
            Bounds b = new Bounds();
            bool first = true;
            foreach (Renderer r in rs)
            {
                // Particles, trails and lines reach well past the hull and would throw off both
                // the size and the centre.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (first) { b = r.bounds; first = false; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        // Set it down: x and z where it should stand, and its lowest point (or,
        // for a thing hung on a wall, where its top should be) on the figure.
        internal GameObject Fit(GameObject go, float x, float z, float bottom, float top = float.NaN)
        {
            if (go == null) return null;
            Bounds b = Box(go);
            // A model with no visible mesh is left where it was spawned.
            if (b.size == Vector3.zero) return go;
            Vector3 want = Root.TransformPoint(new Vector3(x, 0f, z));
            float here = Root.position.y;
            // NaN for bottom means hanging by the top instead. Example: root at 10, top 3 and box
            // max at 14 moves it by 10 + 3 - 14 = -1.
            float dy = float.IsNaN(bottom) ? here + top - b.max.y
                                           : here + bottom - b.min.y;
            // The box centre, not the pivot, goes to x and z, because a model's pivot can sit far
            // off its middle.
            go.transform.position += new Vector3(want.x - b.center.x, dy, want.z - b.center.z);
            return go;
        }

        // Shapes the ground, records it, plans it.
        internal Land MakeLand(LandStyle style, float radius, float flat, float top, float relief,
                               bool road = false, float dirt = 0f)
        {
            Ground = new Land(Rng, style, radius, flat, top, relief) { Road = road, DirtRadius = dirt };
            Ground.Build(Root);
            Plan.Top = top;
            Plan.Ground = Ground;
            return Ground;
        }

        // If this site has real terrain, use it as the ground; otherwise the figure
        // builds its own.
        internal bool UseTerrain(float top)
        {
            if (!SeaSettings.RealTerrain || Site < 0 || !SeaTerrain.Has(Site)) return false;
            Ground = SeaTerrain.LandOf(Site);
            Plan.Top = top;
            Plan.Ground = Ground;
            Plan.RealTerrain = true;
            return true;
        }

        // Drift timbers and broken ship in the shallows off the shore, set near the
        // bottom, tilted a little, well apart from each other.
        internal void ShoreWrecks(string[] kinds, int count, Func<float, float, bool> avoid)
        {
            if (kinds == null || kinds.Length == 0 || Ground == null) return;
            List<Vector2> taken = new List<Vector2>();
            // Stops at count times 80 draws, so a crowded or small shore places fewer than asked
            // rather than looping forever.
            for (int tries = 0; tries < count * 80 && taken.Count < count; tries++)
            {
                float ang = Between(0f, 6.2832f);
                float r = Between(20f, 95f);
                float x = Mathf.Cos(ang) * r;
                float z = Mathf.Sin(ang) * r;
                float sd = Ground.ShoreDistance(x, z);
                // Only points 6 to 22 units from the shore line are kept.
                if (sd < 6f || sd > 22f) continue; // in the shallows, off the shore
                if (avoid != null && avoid(x, z)) continue;
                bool far = true;
                // 1024 is 32 squared, so no two wrecks stand closer than 32 units.
                foreach (Vector2 k in taken) if ((k.x - x) * (k.x - x) + (k.y - z) * (k.y - z) < 1024f)
                { far = false; break; }
                if (!far) continue;
                string kind = Pick(kinds);
                GameObject go = Prop(kind, new Vector3(x, 0f, z), 0f, Vector3.one);
                // The spot is taken even when the prefab is missing, so a failed pick cannot be
                // retried at once in the same place.
                taken.Add(new Vector2(x, z));
                if (go == null) continue;
                // Only kinds whose name ends in "_DN" are cleared of snow and ice.
                if (kind.EndsWith("_DN", StringComparison.Ordinal)) StripWinter(go);
                // The tilt is set before Fit, because Fit reads the tilted box.
                go.transform.localRotation = Quaternion.Euler(Between(-6f, 6f), Between(0f, 360f), Between(-8f, 8f));
                float foot = Ground.Height(x, z);
                // The lowest point rests 0.4 above the ground but never deeper than -2.2.
                Fit(go, x, z, Mathf.Max(-2.2f, foot + 0.4f));
            }
        }

        // A wreck from the northern coast carries snow or ice in its hull and rigging;
        // removed outright.
        internal static void StripWinter(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                // The root is skipped so that destroying a match cannot remove the whole wreck.
                if (t == null || t == go.transform) continue;
                string n = t.name.ToLowerInvariant();
                if (n.Contains("snow") || n.Contains("ice") || n.Contains("frost") || n.Contains("icicle"))
                    UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        internal Land MakeYardLand(YardShape yard, float flat, float top, float relief)
        {
            // Same takeover as UseTerrain; the yard shape is used only when the figure builds its
            // own ground.
            if (SeaSettings.RealTerrain && Site >= 0 && SeaTerrain.Has(Site))
            {
                Ground = SeaTerrain.LandOf(Site);
                Plan.Top = top;
                Plan.Ground = Ground;
                Plan.RealTerrain = true;
                return Ground;
            }
            Ground = new Land(Rng, LandStyle.Meadows, yard.Disc, flat, top, relief) { Yard = yard };
            Ground.Build(Root);
            Plan.Top = top;
            Plan.Ground = Ground;
            return Ground;
        }

        // A spot the flora leaves empty, set aside before anything else is planted.
        internal void Keep(float x, float z, float radius)
        {
            // Packed as x, z and radius in a Vector3; Kept reads y as z and z as the radius.
            kept.Add(new Vector3(x, z, radius));
        }

        private bool Kept(float x, float z)
        {
            foreach (Vector3 h in kept)
            {
                float dx = x - h.x, dz = z - h.y;
                // The test is strictly inside, so a point exactly on the rim is not kept clear.
                if (dx * dx + dz * dz < h.z * h.z) return true;
            }
            return false;
        }

        // Flora over the island, kept off the low ground and steep slopes, and left
        // empty where a spot is kept.
        internal void Plant(string[] kinds, int count, float from, float to, float scaleMin, float scaleMax,
                            float minHeight = 0.6f)
        {
            if (kinds == null || kinds.Length == 0) return;
            int made = 0, tries = 0;
            // Gives up after count times 12 draws, so steep, low or kept ground can leave fewer
            // plants than asked.
            while (made < count && tries++ < count * 12)
            {
                float ang = Between(0f, 6.2832f);
                float shore = Ground.Shore(ang);
                // from and to are fractions of the shore radius in that direction, not distances.
                float dist = Between(from, to) * shore;
                float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                float h = Ground.Height(x, z);
                if (h < minHeight) continue;       // too low
                if (Kept(x, z)) continue;          // the site is kept clear
                if (Ground.Slope(x, z) > 0.6f) continue;
                // Set 0.15 below the surface so the base does not float on a slope.
                if (Prop(Pick(kinds), new Vector3(x, h - 0.15f, z), Between(0f, 360f),
                         Vector3.one * Between(scaleMin, scaleMax)) != null) made++;
            }
        }

        // Big stones over the island, their own height checked against the ground
        // they stand on.
        internal void Stones(string[] kinds, int count, float from, float to,
                             float scaleMin, float scaleMax, float maxHeight, float sink)
        {
            if (kinds == null || kinds.Length == 0) return;
            int made = 0, tries = 0;
            while (made < count && tries++ < count * 12)
            {
                float ang = Between(0f, 6.2832f);
                float dist = Between(from, to) * Ground.Shore(ang);
                float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                float h = Ground.Height(x, z);
                // Water deeper than -5 is skipped.
                if (Kept(x, z) || h < -5f) continue; // not in deep water
                GameObject go = Prop(Pick(kinds), new Vector3(x, h, z), Between(0f, 360f),
                                     new Vector3(Between(scaleMin, scaleMax), Between(scaleMin, scaleMax) * 0.9f,
                                                 Between(scaleMin, scaleMax)));
                if (go == null) continue;
                Bounds b = Box(go);
                // What this stone can stand as on this ground; too tall and it is
                // brought down to it, its pieces kept, only bigger or smaller.
                float allow = maxHeight - (h - sink);
                // Scaled evenly on all axes, and only when at least 0.5 of room is left; otherwise
                // the stone keeps its size.
                if (b.size.y > allow && allow > 0.5f) go.transform.localScale *= allow / b.size.y;
                // Measured again after scaling, so the sink works from the new height.
                b = Box(go);
                // On dry ground at least 45% of the stone's height is buried; lower down only sink
                // is used.
                float p = h > 0.3f ? Mathf.Max(sink, b.size.y * 0.45f) : sink;
                Fit(go, x, z, h - p);
                made++;
            }
        }

        // Timbers and wrecks set in the water, sunk to the given depth.
        internal void Wrecks(string[] kinds, int count, float from, float to, float sink,
                             Func<float, float, bool> avoid = null)
        {
            if (kinds == null || kinds.Length == 0) return;
            List<Vector2> taken = new List<Vector2>();
            int tries = 0;
            while (taken.Count < count && tries++ < count * 40)
            {
                float ang = Between(0f, 6.2832f);
                float dist = Between(from, to);
                float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                // Only spots lower than -4 count as water here; from and to are plain distances,
                // not shore fractions.
                if (Ground.Height(x, z) > -4f) continue; // must be in the water
                if (avoid != null && avoid(x, z)) continue;
                bool far = true;
                foreach (Vector2 k in taken) if ((k.x - x) * (k.x - x) + (k.y - z) * (k.y - z) < 1024f)
                { far = false; break; }
                if (!far) continue;
                GameObject go = Prop(Pick(kinds), new Vector3(x, 0f, z), 0f, Vector3.one);
                // A missing prefab still takes its spot, so the loop goes on to other places.
                if (go == null) { taken.Add(new Vector2(x, z)); continue; }
                go.transform.localRotation = Quaternion.Euler(Between(-7f, 7f), Between(0f, 360f), Between(-9f, 9f));
                Fit(go, x, z, -sink); taken.Add(new Vector2(x, z));
            }
        }

        internal void Report(string kind)
        {
            if (missing > 0) SeaLog.Warn("island " + kind + ": " + missing + " part(s) of the game's were not found and are left out.");
        }
    }
}
