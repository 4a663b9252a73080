using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.ItIsle
{
    // One island shape, built from overlapping round lobes with a noise wash over their edge and
    // measured once onto a grid as a signed distance to the shore. Over it stands a meadow with a
    // beach and a road, or, for a mountain, a cliff-ringed summit with a road climbing round it.
    internal sealed class LevCastleShape : LevShape
    {
        internal const float Top = 4f;
        internal const float Meadow = 3.2f;
        internal const float BeachHalf = 18f;
        internal const float BeachFrom = 42f;

        private const float Shore = 0.3f;
        private const float Rim = -4f;
        private const float RimRun = 8f;
        private const float Blend = 6f;
        // Where the beach front closes the island.
        private const float Front = 57.5f;

        internal readonly int Half;
        private readonly List<Lobe> lobes =
            new List<Lobe>();
        private readonly int side;
        private readonly float[] coast;
        private readonly float noiseX;
        private readonly float noiseZ;
        /// <summary>
        /// The mouth's centre line, drawn in [-3, 3] so Rough and Beach both bow around it and the
        /// beach shifts slightly each run.
        /// </summary>
        private readonly float beachX;          // where the beach mouth sits this run
        private readonly List<Vector2> road = new List<Vector2>();
        private readonly float grow;
        private readonly float coastGrow;
        private readonly float apron;           // how far the skin runs past the shore

        internal readonly bool Mountain;
        private readonly bool swamp;

        // A mountain's shaping: a summit plateau, a cliff round it and a road climbing from the
        // cliff's foot to the rim.
        internal const float Summit = 30f;
        private const float Foot = 6f;          // the height at the cliff's foot
        private readonly List<Vector2> climb = new List<Vector2>();
        internal readonly List<Vector3> CabinPads = new List<Vector3>();
        internal Vector3 GardenPad;
        private const float Apron = 38f;
        private readonly LevLayout layout;

        internal readonly float[] HarbourYaw = new float[3];
        internal readonly Vector3[] HarbourCentre = new Vector3[3];

        internal LevCastleShape(int seed, LevLayout layout, bool mountain, bool swamp = false)
        {
            mountain &= !layout.Flat;
            this.layout = layout;
            Mountain = mountain;
            this.swamp = swamp && !mountain;
            grow = layout.Grow;
            coastGrow = grow + (mountain ? layout.Swell : 0f);
            apron = mountain ? layout.MountainApron
                             : layout.Apron > 0f ? layout.Apron : Apron;

            Half = mountain ? 127 : layout.Half;
            side = Half * 2 + 1;
            coast = new float[side * side];
            Width = Half * 2;
            Reach = 90f + coastGrow;
            BodyScale = 0f;
            // The paired isle keeps only a thin ledge of sand.
            Sand = layout.TwoIslands ? 0.6f : 1.6f;
            var rng = new System.Random(seed);
            Func<float, float, float> between = (a, b) =>
                a + (b - a) * (float)rng.NextDouble();

            lobes.Add(new Lobe(0, 0, 34));                   // the core
            lobes.Add(new Lobe(-26, 6, 19));                 // west of the fort
            lobes.Add(new Lobe(27, 8, 19));                  // east, across the beach
            lobes.Add(new Lobe(0, -27, 26));                 // the north reach, behind the fort
            lobes.Add(new Lobe(24, -15, 16));                // the north-east shoulder
            lobes.Add(new Lobe(-23, -15, 15));               // the north-west shoulder
            lobes.Add(new Lobe(0, Summit, 25));              // the summit
            lobes.Add(new Lobe(-9f, 43f, 17f));
            lobes.Add(new Lobe(9f, 43f, 17f));
            for (int sign = -1; sign <= 1; sign += 2)
            {
                lobes.Add(new Lobe(sign * between(25f, Summit), between(Summit, 36f), between(13f, 16f)));
                lobes.Add(new Lobe(sign * between(28f, 36f), between(47f, 54f), between(9f, 13f)));
            }
            // A few small lobes round the cliff, wide enough to hold a pad or nothing at all.
            int blobs = 3 + rng.Next(3);
            for (int i = 0; i < blobs; i++)
            {
                float angle = between(70f, 290f) * Mathf.Deg2Rad;
                float reach = between(Summit, BeachFrom);
                lobes.Add(new Lobe(Mathf.Sin(angle) * reach, Mathf.Cos(angle) * reach,
                                   between(8f, 14f)));
            }

            noiseX = between(0f, 500f);
            noiseZ = between(0f, 500f);
            beachX = between(-3f, 3f);

            // A grown coast: the core widens, every other lobe moves outward.
            if (coastGrow > 0f)
                for (int i = 0; i < lobes.Count; i++)
                {
                    Lobe lobe = lobes[i];
                    Vector2 centre = new Vector2(lobe.X, lobe.Z);
                    // A lobe at the origin cannot be pushed along a direction, so it is widened
                    // instead; normalizing a zero vector would leave it where it is.
                    if (centre.sqrMagnitude < 1f) lobe.R += coastGrow;
                    else centre += centre.normalized * coastGrow;
                    lobes[i] = new Lobe(centre.x, centre.y, lobe.R);
                }

            // A round ground of its own, added before the measure so the coast field includes it.
            if (layout.Disc > 0f)
                lobes.Add(new Lobe(0f, 0f, layout.Disc));

            // Measure must run after every lobe is added and before CoastPoint, LayPads and the
            // road, which all read the coast field.
            Measure();

            // Three harbours, one near each quarter bearing, a little out from the coast.
            if (layout.MistKeep)
            {
                // A second generator keeps the harbour bearings apart from the main rng's draws,
                // so adding harbours does not shift the lobes or noise.
                var reef = new System.Random(seed * 31 + 515);
                for (int tower = 0; tower < 3; tower++)
                {
                    // The bearings are 90, 180 and 270 degrees, each moved by a jitter drawn from
                    // [-9, 9] (BeachHalf is 18).
                    float deg = 90f * (tower + 1) + (float)reef.NextDouble() * BeachHalf - 9f;
                    Vector3 dir = Quaternion.Euler(0, deg, 0) * Vector3.forward;
                    HarbourYaw[tower] = deg;
                    // Four units out from the last inland point along the bearing.
                    HarbourCentre[tower] = CoastPoint(dir) + dir * 4f;
                }
            }

            // The climb must exist before LayPads, because Rise flattens the road by ClimbDistance
            // while the pads read their height.
            if (mountain) { LayClimb(); LayPads(); }
            else LayRoad();
        }

        // The field a height is measured in: a plain radius for the castle layout, and a
        // rounded square for every other.
        private float Out(float x, float z)
        {
            // For the rounded square, a point at 45 degrees sits farther out than on a plain
            // radius: (x, x) measures x * 2^0.25, about 1.19x.
            if (layout == LevLayout.Castle) return Mathf.Sqrt(x * x + z * z);
            return Mathf.Pow(x * x * x * x + z * z * z * z, 0.25f);
        }

        // The summit's rim on a bearing: the plateau's reach with a noisy wander.
        private float TopEdge(float angle)
        {
            float wander = Noise(Mathf.Sin(angle) * 20f, Mathf.Cos(angle) * 20f, 0.11f, 131f);
            return layout.Plateau + wander * 5f;
        }

        private float CliffWidth(float angle)
        {
            return 6f + Noise(Mathf.Sin(angle) * 20f, Mathf.Cos(angle) * 20f, 0.09f, 171f) * 4f;
        }

        // The point out on a bearing at a distance given in the roof's own measure.
        private Vector2 Round(float angle, float far)
        {
            Vector2 direction = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
            // Dividing by Out of the unit direction places the point exactly at distance far in
            // the Out measure, so rings in Round follow the same shape Rise tests against.
            return direction * (far / Out(direction.x, direction.y));
        }

        // One road up the cliff, winding round through 300 degrees from just outside the
        // cliff's foot to just inside the rim.
        private void LayClimb()
        {
            const float Bearing = 300f;
            // 241 samples over 300 degrees, about 1.25 degrees apart; ClimbPoint and ClimbDistance
            // turn an index into a share of the 240 steps.
            for (int i = 0; i <= 240; i++)
            {
                float share = i / 240f;
                float a = share * Bearing * Mathf.Deg2Rad;
                // Two units outside the cliff's foot at the start.
                float from = TopEdge(a) + CliffWidth(a) + 2f;
                float toward = Mathf.Lerp(from, TopEdge(a) - 1.5f, share);  // a breath inside the rim
                climb.Add(Round(a, toward));
            }
        }

        // The climb itself, at a share of it with the altitude laid on - for the pieces that
        // follow the road up rather than stand beside it.
        internal Vector3 ClimbPoint(float share)
        {
            if (climb.Count == 0) return Vector3.zero;
            // The nearest sample rather than a blend, so the result steps between samples.
            Vector2 d = climb[Mathf.Clamp(Mathf.RoundToInt(share * (climb.Count - 1)), 0, climb.Count - 1)];
            return new Vector3(d.x, Mathf.Lerp(Foot, Summit, share), d.y);
        }

        // Distance out to the climb, measured segment by segment, so the corners between its
        // sample points count as road too. Sets the share where the nearest stretch is.
        private float ClimbDistance(float x, float z, out float share)
        {
            share = 0f;
            float best = 10000f;
            var p = new Vector2(x, z);
            for (int i = 0; i < climb.Count - 1; i++)
            {
                Vector2 a = climb[i];
                // Segments whose start lies more than 10 units away are skipped for speed; beyond
                // about 10 the result reads 100, the square root of the 10000 starting value.
                if ((x - a.x) * (x - a.x) + (z - a.y) * (z - a.y) > 100f) continue;
                Vector2 b = climb[i + 1] - a;
                // A zero-length segment would divide by zero, so its start point is used.
                float t = b.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector2.Dot(p - a, b) / b.sqrMagnitude) : 0f;
                float d = (p - a - b * t).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    // The share along the whole climb, 0 at the foot and 1 at the rim, with t
                    // placing it within the segment.
                    share = (i + t) / (climb.Count - 1);
                }
            }
            return Mathf.Sqrt(best);
        }

        // Four pads on four bearings, each halfway between the cliff's foot and the point where
        // the ground comes within eight of the shore; the last bearing's pad is the garden.
        private void LayPads()
        {
            // The order matters: the fourth bearing, 140, becomes the garden and the first three
            // go to CabinPads.
            float[] bearings = { 100, 180, 260, 140 };
            for (int i = 0; i < bearings.Length; i++)
            {
                float deg = bearings[i];
                float a = deg * Mathf.Deg2Rad;
                float from = TopEdge(a) + CliffWidth(a) + 10f;
                float far = from;
                // Walks outward one unit at a time, stopping before the ground comes within eight
                // of the shore, and no farther than 120.
                while (far < 120f)
                {
                    Vector2 p = Round(a, far + 1f);
                    if (Inland(p.x, p.y) < 8f) break;
                    far++;
                }
                Vector2 centre = Round(a, (from + far) / 2f);
                // Measured with pads off, since the pads are being placed and must not flatten
                // toward themselves.
                var pad = new Vector3(centre.x, Rise(centre.x, centre.y, Base(centre.x, centre.y), false), centre.y);
                // Exact compare is sound here because deg is read straight from the array literal.
                if (deg == 140f) GardenPad = pad;
                else CabinPads.Add(pad);
            }
        }

        // The one place the summit's height is made: the plateau, the cliff, the road folded
        // along the rock and, when asked, the pads flattened into it.
        private float Rise(float x, float z, float low, bool pads)
        {
            float reach = Out(x, z);
            float angle = Mathf.Atan2(x, z);
            float topEdge = TopEdge(angle);
            float spine = CliffWidth(angle);
            float height;
            if (reach <= topEdge)
            {
                height = Summit;
            }
            else if (reach < topEdge + spine)
            {
                // The cliff's own face, with a noisy bulge across the width of it.
                float along = (reach - topEdge) / spine;
                float wave = 3.1415927f * along;
                // The sine is zero at both edges of the face, so the noisy bulge never breaks the
                // joins with the plateau or the foot.
                height = Mathf.Lerp(Summit, Foot, Smooth(along))
                    + (Noise(x, z, 0.35f, 101f) - 0.5f) * 3f * Mathf.Sin(wave);
            }
            else
            {
                // Beyond the cliff the height eases from Foot to the bay ground over eight units.
                height = Mathf.Lerp(Foot, low, Smooth((reach - topEdge - spine) / 8f));
            }

            // Lowered to the bay's own ground near the shore.
            float inland = Inland(x, z);
            // Within four of the shore the mountain gives way to the base ground, so the cliff
            // never stands in the sea.
            if (inland < 4f) height = Mathf.Lerp(low, height, Smooth(inland / 4f));

            // The road carries its own height up the cliff, from Foot to Summit.
            if (reach > topEdge - 6f && reach < topEdge + spine + 8f)
            {
                float share;
                float toRoad = ClimbDistance(x, z, out share);
                // Full road height within 2.5 units, fading to the terrain's height by 4.
                if (toRoad < 4f)
                    height = Mathf.Lerp(height, Mathf.Lerp(Foot, Summit, share),
                        toRoad <= 2.5f ? 1f : 1f - (toRoad - 2.5f) / 1.5f);
            }

            // The ground flattened to each pad's own height round it.
            if (pads)
            {
                Vector3 gardenPad = GardenPad;
                // One pass past the cabin pads handles the garden pad; a zero pad (not yet laid)
                // is skipped.
                for (int i = 0; i <= CabinPads.Count; i++)
                {
                    Vector3 pad = i < CabinPads.Count ? CabinPads[i] : gardenPad;
                    if (pad == Vector3.zero) continue;
                    // Cabins flatten 8 units round, the garden 6, each with a four-unit fade.
                    float radius = i < CabinPads.Count ? 8f : 6f;
                    float miss = new Vector2(x - pad.x, z - pad.z).magnitude;
                    if (miss >= radius + 4f) continue;
                    height = Mathf.Lerp(height, pad.y,
                        miss <= radius ? 1f : 1f - Smooth((miss - radius) / 4f));
                }
            }
            return height;
        }

        // The ring atop, for the trees that stand on it.
        internal bool OnSummit(float x, float z)
        {
            // One unit inside the rim, so trees keep off the very edge.
            return Mountain && Out(x, z) <= TopEdge(Mathf.Atan2(x, z)) - 1f;
        }

        // The cliff's spine, where the ground runs at its steepest - the trees lean off it.
        internal bool Steep(float x, float z)
        {
            if (!Mountain) return false;
            float reach = Out(x, z);
            float angle = Mathf.Atan2(x, z);
            float topEdge = TopEdge(angle);
            return reach > topEdge - 1f && reach < topEdge + CliffWidth(angle) + 2f;
        }

        // Land is every grid cell where the lobes and their noise stand above zero; the coast
        // field holds the signed distance to the shore, positive inland.
        private void Measure()
        {
            bool[] land = new bool[side * side];
            for (int j = 0; j < side; j++)
                for (int i = 0; i < side; i++)
                    land[j * side + i] = Rough(i - Half, j - Half) > 0f;

            // Distance from sea cells is zero on sea and grows inland; distance from land cells
            // grows out to sea. Both are needed because each is zero on one side of the shore.
            float[] toLand = Distance(land, false);
            float[] toSea = Distance(land, true);
            for (int n = 0; n < coast.Length; n++)
                coast[n] = (land[n] ? toLand[n] - 0.5f : 0.5f - toSea[n]);
        }

        // Chamfer distance transform: straights cost 1, diagonals sqrt 2, in two sweeps. An
        // approximation of true Euclid.
        private float[] Distance(bool[] land, bool target)
        {
            float[] d = new float[side * side];
            // 1000 stands for unreached; it must exceed any distance the grid can hold, and with
            // Half at most 127 the largest chamfer path is well under it.
            for (int n = 0; n < d.Length; n++) d[n] = land[n] == target ? 0f : 1000f;
            // The forward pass reads only the left, upper and upper-right neighbours already
            // settled; the backward pass mirrors it. Both passes are needed or distances could
            // only grow one way across the grid.
            for (int pass = 0; pass < 2; pass++)
            {
                int direction = pass == 0 ? 1 : -1;
                int start = pass == 0 ? 0 : side - 1;
                for (int j = start; j >= 0 && j < side; j += direction)
                    for (int i = start; i >= 0 && i < side; i += direction)
                    {
                        int n = j * side + i;
                        // The neighbours are taken against the sweep, so on the backward pass they
                        // lie right and below.
                        int ii = i - direction, nj = j - direction;
                        bool hi = ii >= 0 && ii < side, hj = nj >= 0 && nj < side;
                        if (hi) d[n] = Mathf.Min(d[n], d[n - direction] + 1f);
                        if (hj) d[n] = Mathf.Min(d[n], d[nj * side + i] + 1f);
                        if (hi && hj) d[n] = Mathf.Min(d[n], d[nj * side + ii] + 1.414f);
                        int ki = i + direction;
                        if (hj && ki >= 0 && ki < side) d[n] = Mathf.Min(d[n], d[nj * side + ki] + 1.414f);
                    }
            }
            return d;
        }

        internal override bool Meshed(float x, float z)
        {
            // Inside the canvas and no further out past the shore than the apron.
            return Mathf.Abs(x) < Half - 1 && Mathf.Abs(z) < Half - 1 && Inland(x, z) >= -apron;
        }

        internal override float GroundHeight(float x, float z, float floor)
        {
            float inland = Inland(x, z);
            // Within eight of the shore Height is used; it returns NaN only beyond that or outside
            // the 84 radius.
            if (inland >= -8f) return Height(x, z);
            if (!Meshed(x, z)) return float.NaN;
            // Out across the apron the ground runs from the rim to half a unit under the floor.
            return Mathf.Lerp(Rim, floor - 0.5f, Smooth((-inland - 8f) / (apron - 8f)));
        }

        // Signed distance to the shore, positive inland: bilinear across the four cells round
        // the point, clamped to the canvas.
        internal float Inland(float x, float z)
        {
            // Clamped to side - 1.001 so i + 1 and j + 1 stay inside the array; points off the
            // canvas read the value at its edge.
            float gx = Mathf.Clamp(x + Half, 0f, side - 1.001f);
            float gz = Mathf.Clamp(z + Half, 0f, side - 1.001f);
            int i = (int)gx, j = (int)gz;
            float fx = gx - i, fz = gz - j;
            float north = Mathf.Lerp(coast[j * side + i], coast[j * side + i + 1], fx);
            float south = Mathf.Lerp(coast[(j + 1) * side + i], coast[(j + 1) * side + i + 1], fx);
            return Mathf.Lerp(north, south, fz);
        }

        private void LayRoad()
        {
            for (int i = 0; i < Way.Length - 1; i++)
            {
                // Catmull-Rom through Way, with the end points doubled so the curve starts and
                // ends on them.
                Vector2 p0 = Way[Mathf.Max(0, i - 1)], p1 = Way[i];
                Vector2 p2 = Way[i + 1], p3 = Way[Mathf.Min(Way.Length - 1, i + 2)];
                // Eight samples per span and t never reaches 1, so the last point of Way is never
                // added itself.
                for (int s = 0; s < 8; s++)
                {
                    float t = s / 8f, t2 = t * t, t3 = t2 * t;
                    Vector2 p = 0.5f * (2f * p1 + (p2 - p0) * t
                        + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
                    // The wobble depends only on z, so the road shifts sideways by up to 0.9
                    // without twisting.
                    p.x += (Noise(0f, p.y, 0.17f, 23f) - 0.5f) * 1.8f;
                    road.Add(p);
                }
            }
        }

        internal float RoadDistance(float x, float z)
        {
            // The two-island shape lays no mansion road.
            if (layout.TwoIslands) return 100f;

            if (Mountain)
            {
                // The climb, and a wandering run from its foot out to the bay.
                float row;
                float d0 = ClimbDistance(x, z, out row);
                Vector2 base0 = climb.Count > 0 ? climb[0] : Vector2.zero;
                float bayEnd = 52f + coastGrow;
                // The straight run from the climb's foot toward the bay, its sideways bow growing
                // in over the first six units.
                if (z >= base0.y - 1f && z <= bayEnd)
                {
                    float bow = (Noise(0f, z, 0.12f, 211f) - 0.5f) * 4f * Mathf.Clamp01((z - base0.y) / 6f);
                    d0 = Mathf.Min(d0, Mathf.Abs(x - base0.x - bow));
                }
                return d0;
            }

            // The mansion's own road, winding from the approach down to the gate, over a
            // coast grown the same way the court's was.
            if (x < -14f || x > 22f || z < 4f + grow || z > 58f + grow) return 100f;
            Vector2 p = new Vector2(x, z - grow);
            float best = 10000f;
            for (int i = 0; i < road.Count - 1; i++)
            {
                Vector2 segment = road[i + 1] - road[i];
                float t = segment.sqrMagnitude > 0.0001f
                    ? Mathf.Clamp01(Vector2.Dot(p - road[i], segment) / segment.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (p - road[i] - segment * t).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }

        internal Color Paint(float x, float z)
        {
            Color none = new Color(0, 0, 0, 1);
            // Nothing painted off the court (a mountain keeps all of it) or near the shore.
            if (!Mountain && (Mathf.Abs(x) > Summit + grow || z < -30f - grow || z > 60f + grow) || Inland(x, z) < 1f) return none;

            // Ground: a noisy box round the court.
            float bump = Noise(x, z, 0.16f, 3f);
            float fine = Noise(x, z, 0.55f, 41f);
            float box = layout.DirtX > 0f ? Mathf.Max(Mathf.Abs(x) - layout.DirtX, Mathf.Abs(z) - layout.DirtZ)
                                          : Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) - 16f - grow;
            // Positive box is outside the dirt rectangle; the noise moves its edge by up to about
            // 5.5 units either way.
            float reference = Smooth(((bump - 0.5f) * 8f + (fine - 0.5f) * 3f - box) / 3f);

            // Ragged edges that break the box's straight lines.
            if (box > -4f && fine > 0.66f) reference *= 0.25f;

            float road = RoadDistance(x, z);
            float path = 1.2f + (Noise(x, z, 0.21f, 63f) - 0.5f) * 0.8f;
            float lift = Smooth((path + 0.6f - road) / 0.9f);
            // Past the middle of the path, noisy specks thin the lift so the edge breaks up.
            if (road > path * 0.45f && Noise(x, z, 0.62f, 87f) > 0.6f) lift *= 0.25f;

            // Dashes of a second layer along the road, in noisy patches.
            float ogham = lift * Smooth((Noise(x, z, Shore, 19f) - 0.4f) / 0.18f);
            // Red takes the larger of ground and road, both reduced where the second layer (blue)
            // shows; alpha is always 1.
            return new Color(Mathf.Max(reference * (1 - ogham), lift * (1 - ogham)), 0, ogham, 1);
        }

        // Above zero on land: the smooth union of the lobes, washed with noise, then the beach
        // front laid over the south and, for two islands, the cut and the islet.
        private float Rough(float x, float z)
        {
            float reach = 1000f;
            // The lobes blended with a fillet, so the seams between them close up rounded.
            foreach (Lobe lobe in lobes)
            {
                float dx = x - lobe.X, dz = z - lobe.Z;
                float distance = Mathf.Sqrt(dx * dx + dz * dz) - lobe.R;
                // The smooth minimum with radius 6: lobes closer than 6 apart blend, and the term
                // subtracted pulls the seam outward by at most 1.5 at k = 0.5.
                float k = Mathf.Clamp01(0.5f + 0.5f * (reach - distance) / 6f);
                reach = Mathf.Lerp(reach, distance, k) - 6f * k * (1f - k);
            }
            float relief = (Mathf.PerlinNoise(x * 0.07f + noiseX, z * 0.07f + noiseZ) - 0.5f) * 9f
                + (Mathf.PerlinNoise(x * 0.19f + noiseZ, z * 0.19f + noiseX) - 0.5f) * 3f;
            // Negated so that land, inside a lobe, reads positive.
            float rough = -(reach + relief);

            // The beach front: a gently bowed, noisy line across the mouth.
            if (z > 36f + coastGrow)
            {
                // The mouth is full within 13 of the centre line and fades out by 26, and grows in
                // over 14 units north of 36.
                float mouth = (1f - Smooth((Mathf.Abs(x - beachX) - 13f) / 13f))
                    * Smooth((z - 36f - coastGrow) / 14f);
                float front = Front + coastGrow + (x - beachX) * (x - beachX) / 90f
                    + (Noise(x, 0f, 0.11f, 5f) - 0.5f) * 6f + (Noise(x, 0f, 0.33f, 17f) - 0.5f) * 2f;
                // Inside the mouth the front line replaces the lobes, so the shore follows the
                // bowed front there.
                rough = Mathf.Lerp(rough, front - z, mouth);
            }

            // Two islands: the main one cut off along a line, and a round islet beside it.
            if (layout.TwoIslands)
            {
                // Minimum cuts land away north of CutZ; maximum then adds the islet, so the islet
                // survives the cut.
                rough = Mathf.Min(rough, layout.CutZ - z + (Noise(x, 0f, 0.2f, 41f) - 0.5f) * 1.5f);
                float ix = x - layout.Islet.x, iz = z - layout.Islet.y;
                rough = Mathf.Max(rough, layout.IsletRadius - Mathf.Sqrt(ix * ix + iz * iz) + relief * 0.25f);
            }
            return rough;
        }

        // How much beach there is under the point, and where its back line runs at this x.
        private float Beach(float x, float z, out float back)
        {
            float mouth = (x - beachX) / 20f;
            back = 41f + coastGrow + mouth * mouth * 6f + (Noise(x, 0f, 0.13f, 31f) - 0.5f) * 6f;
            float half = 15f + Noise(0f, z, 0.11f, 77f) * 7f;
            return (1f - Smooth((Mathf.Abs(x - beachX) - half) / 9f))
                * Smooth((z - (back - 4f)) / 5f)
                * Smooth((z - 40f - coastGrow) / 4f);
        }

        private float Noise(float x, float z, float scale, float shift)
        {
            return Mathf.PerlinNoise(x * scale + noiseX + shift, z * scale + noiseZ + shift);
        }

        // Land on the beach whose ground stands no higher than the sand.
        internal bool OnBeach(float x, float z)
        {
            float back;
            // The z test and the Beach weight keep points off the front; ground above the sand
            // plus 0.1 is not beach.
            if (z < 41f + coastGrow || Inland(x, z) < 0f || Beach(x, z, out back) < 0.5f) return false;
            float ground = Height(x, z);
            return !float.IsNaN(ground) && ground <= Sand + 0.1f;
        }

        internal override float Height(float x, float z)
        {
            // A hard radius outside which there is no ground at all.
            if (x * x + z * z > (84f + coastGrow) * (84f + coastGrow)) return float.NaN;

            float inland = Inland(x, z);
            // Nothing further than eight out past the shore.
            if (inland < -8f) return float.NaN;

            // Under the sea, the ground falls from the shore down to the rim.
            if (inland < 0f)
                return Mathf.Lerp(Shore, Rim, Smooth(-inland / 8f));

            if (!Mountain) return Base(x, z);
            return Rise(x, z, Base(x, z), true);
        }

        // The ground without the mountain: shore, meadow, beach and relief.
        private float Base(float x, float z)
        {
            float inland = Inland(x, z);
            if (inland < 0f) return Mathf.Lerp(Shore, Rim, Smooth(-inland / 8f));

            // With a grown coast the meadow's ring is measured as a square.
            float reach = grow > 0f ? Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) - grow : Mathf.Sqrt(x * x + z * z);
            float meadowEdge = layout.TwoIslands ? layout.Low : (swamp ? 2.5f : 4f);
            float meadowEnd = layout.TwoIslands ? layout.Low : (swamp ? 1.8f : Meadow);
            float meadow = Mountain ? Meadow : (reach <= 16)
                ? meadowEdge
                : Mathf.Lerp(meadowEdge, meadowEnd, Smooth((reach - 16f) / 7f));

            // The shore climbs from the water to the meadow over a ragged run.
            float shoreRun = layout.TwoIslands
                ? layout.ShoreRun + (Noise(x, z, 0.06f, 11f) - 0.5f) * 2f
                : 4f + Noise(x, z, 0.06f, 11f) * 10f;
            float ground = inland < shoreRun
                ? Mathf.Lerp(Shore, meadow, Smooth(inland / shoreRun))
                : meadow;

            // The beach dips the meadow rather than replacing it.
            float back;
            float beach = Beach(x, z, out back);
            if (beach > 0f)
            {
                float pad = Mathf.Lerp(2.3f, 1.1f, Smooth((z - back) / 7f));
                // The min keeps the beach from ever raising the ground.
                ground = Mathf.Lerp(ground, Mathf.Min(ground, pad), beach);
            }

            // A gentle rolling over the beach and the shore run.
            float swell = Mathf.Max(beach, 1f - Smooth((inland - shoreRun * 0.5f) / (shoreRun * 0.7f)))
                * Smooth(inland / 2f);
            ground += ((Noise(x, z, 0.21f, 53f) - 0.5f) * 0.55f
                + (Noise(x, z, 0.55f, 91f) - 0.5f) * 0.2f) * swell;
            // Scattered buildings stand on meadow-edge ground round them.
            if (layout.Scattered && !Mountain)
                ground = Mathf.Lerp(ground, meadowEdge,
                    1f - Smooth((layout.FromBuilding(x, z) - 3f) / 4f));

            if (!layout.MistKeep) return ground;

            return MistRelief(x, z, ground, inland, beach);
        }

        // Hills raised outside the box and off the road, cleared round the dig site and the
        // bridge pads, then the walled bank and the harbours.
        private float MistRelief(float x, float z, float baseHeight, float inland, float beach)
        {
            float box = Mathf.Max(Mathf.Abs(x) - layout.BoxX, Mathf.Abs(z) - layout.BoxZ);
            float peak = Smooth((inland - 8f) / 12f);
            // Hills rise only outside the box and at least two units off any road, full by 11
            // outside the box and 7 off the road.
            float open = Smooth((box - 1f) / 10f) * Smooth((RoadDistance(x, z) - 2f) / 5f);
            // Folded noise: ridges where the noise crosses 0.5.
            float wave = 1f - Mathf.Abs(2f * Noise(x, z, 0.052f, 71f) - 1f);
            float rise = 10f * wave * wave + (Noise(x, z, 0.08f, 35f) - 0.55f) * 7f - 2f;
            float clear = Smooth((Vector2.Distance(new Vector2(x, z), DigSite) - 14f) / 6f);
            foreach (Vector2 pad in MistBridgePads)
                clear *= Smooth((Vector2.Distance(new Vector2(x, z), pad) - 20f) / 8f);
            // Beach removes the hills, so the sand stays low.
            float ground = baseHeight + rise * open * peak * clear * (1f - beach);
            if (layout == LevLayout.Mistvale)
                ground = MistvaleBank(x, z, ground);
            return HarbourGround(x, z, ground);
        }

        // The last point still inland along a direction, by halving.
        internal Vector3 CoastPoint(Vector3 direction)
        {
            float inner = 0f, outer = Half - 1f;
            // Ten halvings of about 126 units leave the shore within a few tenths; a bearing whose
            // origin is sea returns the centre.
            for (int i = 0; i < 10; i++)
            {
                float mid = (inner + outer) * 0.5f;
                if (Inland(direction.x * mid, direction.z * mid) >= 0f) inner = mid;
                else outer = mid;
            }
            return direction * inner;
        }

        // Each harbour cuts a quay at 1.15 into the coast along its bearing, with a shorter,
        // slightly wider slot that only ever lowers the ground.
        private float HarbourGround(float x, float z, float ground)
        {
            foreach (Vector3 centre in HarbourCentre)
            {
                Vector2 outward = new Vector2(centre.x, centre.z).normalized;
                Vector2 offset = new Vector2(x - centre.x, z - centre.z);
                float across = Mathf.Abs(offset.x * outward.y - offset.y * outward.x);
                float along = Vector2.Dot(offset, outward);
                // The quay covers 7 either side of the bearing, from 26 inland to 11 out, eased
                // over four units.
                float quay = Mathf.Max(across - 7f, Mathf.Max(-26f - along, along + 11f));
                ground = Mathf.Lerp(1.15f, ground, Smooth(quay / 4f));
                float slot = Mathf.Max(across - 8f, Mathf.Max(-13f - along, along - 5f));
                // Min means the slot only lowers ground to 1.15, never raises it.
                ground = Mathf.Lerp(Mathf.Min(ground, 1.15f), ground, Smooth(slot / 4f));
            }
            return ground;
        }

        private static readonly Vector2[] Way =
        {
            // The road from the approach to the gate.
            new Vector2(0f, 11f), new Vector2(0.5f, 16f), new Vector2(4f, 21f),
            new Vector2(8f, 27f), new Vector2(9f, 34f), new Vector2(7.5f, 40f),
            new Vector2(3.5f, 45f), new Vector2(1.5f, 49f), new Vector2(2f, 51f)
        };

        internal static readonly Vector2 DigSite = new Vector2(36f, 28f);

        private static readonly Vector2[] MistvaleWall = {
            new Vector2(0f, 7.62f), new Vector2(-0.16f, 5.89f), new Vector2(0.18f, 4.16f),
            new Vector2(1.17f, 2.69f), new Vector2(2.64f, 1.7f), new Vector2(4.37f, 1.36f),
            new Vector2(6.1f, 1.7f), new Vector2(7.57f, 2.69f), new Vector2(8.55f, 4.16f),
            new Vector2(8.9f, 5.89f), new Vector2(10.9f, 7.3f), new Vector2(14.4f, 14.6f),
            new Vector2(16.1f, 16.8f), new Vector2(14.6f, 18.5f), new Vector2(12f, 22f),
            new Vector2(9.1f, 25.4f), new Vector2(8.4f, 25.7f), new Vector2(1.4f, 22.4f),
            new Vector2(0f, 21.3f)
        };

        private static readonly Vector2[] MistBridgePads =
        {
            new Vector2(-30f, 36f), new Vector2(25f, -36f)
        };

        // The Mistvale bank outside its wall, in the layout's blueprint coordinates: a flat at
        // harbour level over the box's own square, and a ramp-and-flat promontory off the
        // north-east corner.
        private float MistvaleBank(float x, float z, float ground)
        {
            var at = new Vector2(x + layout.BlueprintOrigin.x,
                z + layout.BlueprintOrigin.z);
            // Outside this rectangle the bank leaves the ground alone; inside the wall it also
            // does.
            if (at.x < -25f || at.x > 54f || at.y < -25f || at.y > 52f) return ground;
            Vector2 where;
            if (WallDistance(at, out where) < 0f) return ground;

            // The harbour's flat, fading out away from the box's own edges.
            float inward = Mathf.Max(Mathf.Max(-1f - at.x, at.x - 27f), Mathf.Max(-1f - at.y, at.y - 27f));
            float harbourMask = 1f - Smooth((inward - 4f) / 13f);

            var harbour = new Vector2(3.344f, 24.844f);
            float harbourLevel = Mathf.Lerp(13.5f, 15.8f,
                Smooth((Vector2.Distance(at, harbour) - 7f) / 5f));
            // The harbour level is absolute; subtracting the origin's height gives this mesh's
            // local height.
            float harbour23Pad = 4f + harbourLevel - layout.BlueprintOrigin.y;
            float quarryAbsolute = Mathf.Lerp(ground, harbour23Pad, harbourMask);

            // The promontory climbs three units outward along its axis.
            var promontory = new Vector2(13.28f, 21.72f);
            var promontoryOut = new Vector2(4.24f, -4.24f);
            float promontoryAlong = Vector2.Dot(at - promontory, promontoryOut) / promontoryOut.sqrMagnitude;
            // The promontory's profile climbs three units only across the zero-to-one stretch of
            // its axis.
            float bankZoneAlong = Mathf.Clamp01(promontoryAlong);
            float localFromBlueprintSource = layout.BlueprintOrigin.y;
            // The ramp runs 2.7 axis lengths back from the promontory's base.
            float promontoryStaircase = Mathf.Clamp(promontoryAlong, -2.7f, 1f);
            float promontoryReach = Vector2.Distance(at, promontory + promontoryStaircase * promontoryOut);
            // The absolute height less this mesh's local origin.
            float promontoryProfile = 16f + 3f * bankZoneAlong - localFromBlueprintSource;
            float promontoryLevel = Mathf.Lerp(ground, promontoryProfile,
                Smooth((promontoryAlong + 2.7f) / 2.7f));
            float promontoryMask = 1f - Smooth((promontoryReach - 1.7f) / 2.4f);
            return Mathf.Lerp(quarryAbsolute, promontoryLevel, promontoryMask);
        }

        // Distance to the wall's own outline, negative inside: closest point on any of the
        // loop's segments, inside decided by one horizontal ray across it.
        private static float WallDistance(Vector2 p, out Vector2 closest)
        {
            bool inside = false;
            float best = float.MaxValue;
            closest = p;
            for (int i = 0; i < MistvaleWall.Length; i++)
            {
                Vector2 a = MistvaleWall[i];
                Vector2 b = MistvaleWall[(i + 1) % MistvaleWall.Length];
                if ((a.y > p.y) != (b.y > p.y)
                    && p.x < a.x + (p.y - a.y) * (b.x - a.x) / (b.y - a.y))
                    inside = !inside;
                Vector2 d = b - a;
                // Nearest point on the segment, clamped to its ends.
                Vector2 c = a + d * Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
                float dd = (p - c).sqrMagnitude;
                if (dd < best) { closest = c; best = dd; }
            }
            return (inside ? -1f : 1f) * Mathf.Sqrt(best);
        }

        // How far a point near the wall is pulled toward it, so pieces close to the wall sink
        // into it rather than standing beside it.
        internal Vector3 MistvaleWallOffset(Vector3 local)
        {
            // The probe shifts by the blueprint origin before reading the wall.
            var at = new Vector2(local.x + layout.BlueprintOrigin.x,
                local.z + layout.BlueprintOrigin.z);

            if (at.x < -5f || at.x > 21f || at.y < -4f || at.y > 31f) return Vector3.zero;
            float across;
            Vector2 wall;

            across = Mathf.Abs(WallDistance(at, out wall));
            if (across >= 2.83f) return Vector3.zero;
            // At 1.415 or nearer the pull is 0.98 of the way to the wall, fading to nothing at
            // 2.83.
            float lean = 0.98f * (1f - Smooth((across - 1.415f) / 1.415f));
            Vector2 sinkInto = (wall - at) * lean;
            return new Vector3(sinkInto.x, 0f, sinkInto.y);
        }

        internal Color MistPaint(float x, float z)
        {
            float road = Smooth((RoadDistance(x, z) - 1.6f) / 2f);
            float sand = Smooth(Inland(x, z) / 5f) * road
                * Mathf.Clamp01(0.5f + (Noise(x, z, 0.076f, 112f) - 0.5f) * 2.8f);
            if (Mathf.Abs(x) < layout.BoxX && Mathf.Abs(z) < layout.BoxZ) sand = 0f;

            // Cleared round the dig site.
            float up = Smooth((Vector2.Distance(new Vector2(x, z), DigSite) - 8f) / 4f);

            // Red keeps the ground away from the road and the dig site; alpha carries the sand
            // layer.
            return new Color(1f - Mathf.Min(road, up), 0f, 0f, sand * up);
        }

        private struct Lobe
        {
            internal float X;
            internal float Z;
            internal float R;

            internal Lobe(float x, float z, float r)
            {
                X = x;
                Z = z;
                R = r;
            }
        }
    }
}
