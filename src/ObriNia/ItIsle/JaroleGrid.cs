using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ObriNia.Sea;

namespace ObriNia.ItIsle
{
    /// <summary>
    /// A grid of a space's floor — a castle's hall, a wider place, or one structure's deck —
    /// to walk the walkers around on. Each cell is walkable when a flat floor with room above
    /// it is found under it.</summary>
    internal sealed class LevGrid
    {
        private readonly Transform root;
        private readonly float cell;
        private readonly float fromX, fromZ;
        private readonly int nx, nz;
        private readonly bool[] walk;
        private readonly float[] level;
        private readonly System.Collections.Generic.List<int> open = new System.Collections.Generic.List<int>();

        private float rise = 1.2f;   // the most a stroll steps up or down between cells

        private LevGrid(Transform root, float cell, float fromX, float fromZ, float toX, float toZ)
        {
            this.root = root;
            this.cell = cell;
            this.fromX = fromX;
            this.fromZ = fromZ;
            // Cells run from the low corner to the high one inclusive, so a span of 13.2 at 0.4
            // gives 33 + 1 = 34 cells a side.
            nx = Mathf.CeilToInt((toX - fromX) / cell) + 1;
            nz = Mathf.CeilToInt((toZ - fromZ) / cell) + 1;
            walk = new bool[nx * nz];
            level = new float[nx * nz];
            Built = Time.time;
        }
        internal readonly float Built;
        internal int Count { get { return open.Count; } }

        private static int Solid
        {
            // the floors to stand on: the castle's own pieces, and anything the player has built since.
            get { return LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"); }
        }
        /// <summary>
        /// Cell i sits at column i % nx and row i / nx, with the height kept from the floor found
        /// there; the point is in root's local space.
        /// </summary>
        private Vector3 Local(int i) { return new Vector3(fromX + (i % nx) * cell, level[i], fromZ + (i / nx) * cell); }
        private Vector3 World(int i) { return root.TransformPoint(Local(i)); }

        /// <summary>Something the walkers can stand on, at this column: a floor flat enough,
        /// with room for a body above it.</summary>
        private bool Floor(float x, float z, float from, float depth, float radius,
                           out RaycastHit hit)
        {
            // Only a floor with a normal whose y is at least 0.7, no steeper than about 45
            // degrees, counts as one to stand on.
            if (!Physics.Raycast(root.TransformPoint(new Vector3(x, from, z)), Vector3.down,
                out hit, depth, Solid, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f)
                return false;
            // The capsule starts radius + 0.2 above the floor so it does not touch the floor
            // itself, and reaches 1.5 up for a body's height.
            if (Physics.CheckCapsule(hit.point + Vector3.up * (radius + 0.2f),
                hit.point + Vector3.up * 1.5f, radius, Solid, QueryTriggerInteraction.Ignore))
                return false;
            return true;
        }

        /// <summary>The floors of a bigger place than a castle, where a castle's closed little
        /// hall doesn't fit: every floor close to the walking level walks.</summary>
        private static LevGrid Wide(Transform root, LevLayout layout, float top)
        {
            // The grid stops 2 short of the box's half size on each side, keeping the cells off
            // the outer walls.
            float half = layout.BoxX - 2f, halfZ = layout.BoxZ - 2f;
            LevGrid g = new LevGrid(root, 0.5f, -half, -halfZ, half, halfZ) { rise = 0.3f };
            for (int i = 0; i < g.walk.Length; i++)
            {
                float x = g.fromX + (i % g.nx) * g.cell, z = g.fromZ + (i / g.nx) * g.cell;
                RaycastHit hit;
                // The ray starts 2.1 above the walking level and reaches 3.5 down, so it finds
                // floors from 1.4 below the level up to 2.1 above it.
                if (!g.Floor(x, z, top + 2.1f, 3.5f, 0.25f, out hit)) continue;
                float lv = root.InverseTransformPoint(hit.point).y;
                // floors well below or above the walking level are left out
                if (lv <= top - 0.8f || lv >= top + 1.2f) continue;
                g.walk[i] = true; g.level[i] = lv; g.open.Add(i);
            }
            return g;
        }
        /// <summary>The walkable floors under a castle.</summary>
        internal static LevGrid Inside(Transform root, LevLayout layout, float top)
        {
            // Any layout but the castle gets the wide grid; only the castle hall is flood-filled
            // into a single room.
            if (layout != LevLayout.Castle) return Wide(root, layout, top);
            // only the hall's own floor is walked: the floors at this hall's level, walked from
            // one start, so they are all one room.
            LevGrid g = new LevGrid(root, 0.4f, -6.6f, -6.6f, 6.6f, 6.6f) { rise = 0.3f };
            float[] at = new float[g.walk.Length];
            for (int i = 0; i < g.walk.Length; i++)
            {
                at[i] = float.NaN;
                float x = g.fromX + (i % g.nx) * g.cell, z = g.fromZ + (i / g.nx) * g.cell;
                RaycastHit hit;
                if (!g.Floor(x, z, top + 2.1f, 3.5f, 0.25f, out hit)) continue;
                float l = root.InverseTransformPoint(hit.point).y;
                // A NaN in at marks a column with no floor near the hall's level; the loops below
                // skip those columns.
                if (l > top - 0.8f && l < top + 0.9f) at[i] = l;           // floors near the hall's level
            }
            System.Collections.Generic.List<float> levels = new System.Collections.Generic.List<float>();
            foreach (float a in at) { if (!float.IsNaN(a)) levels.Add(a); }
            if (levels.Count == 0) return g;                            // nothing walkable: a closed hall
            levels.Sort();
            // the hall's level: a third of the way up the floors found
            float level = levels[levels.Count / 3]; int seed = -1; float inside = float.MaxValue;
            // the walk starts at the floor on that level nearest the hall's door side
            for (int i = 0; i < at.Length; i++)
            {
                if (float.IsNaN(at[i]) || System.Math.Abs(at[i] - level) > 0.2f) continue;
                // The z is shifted by 2 so the nearest cell to the origin is the one toward the
                // low-z side of the hall.
                float x = g.fromX + (i % g.nx) * g.cell, z = g.fromZ + (i / g.nx) * g.cell + 2f;
                if (x * x + z * z < inside) { inside = x * x + z * z; seed = i; }
            }
            if (seed < 0) return g;                                      // nothing at that level: a closed hall
            // walk out from the seed over the floors near the hall's level
            System.Collections.Generic.Queue<int> todo = new System.Collections.Generic.Queue<int>();
            // Only the seed and the cells reached from it are marked walkable, so floors at the
            // right height that are cut off stay out.
            todo.Enqueue(seed); g.walk[seed] = true; g.level[seed] = at[seed]; g.open.Add(seed);
            while (todo.Count > 0)
            {
                int i = todo.Dequeue();
                foreach (int j in g.Around(i))
                {
                    // The 0.35 limit bounds drift from the hall's level; the 0.25 limit on the
                    // step from the last cell stops the fill climbing stairs one cell at a time.
                    if (g.walk[j] || float.IsNaN(at[j]) || System.Math.Abs(at[j] - level) > 0.35f) continue;
                    if (System.Math.Abs(at[j] - g.level[i]) > 0.25f) continue;   // a stair's rise is not room to walk
                    g.walk[j] = true; g.level[j] = at[j]; g.open.Add(j); todo.Enqueue(j);
                }
            }
            return g;
        }

        /// <summary>The floors at one level round a centre, so a grid over one structure walks
        /// only that structure's deck. <paramref name="requireFloor"/> keeps only cells over a
        /// networked object whose name holds "floor".</summary>
        internal static LevGrid High(Transform root, Vector3 centre, float radius, bool requireFloor = false)
        {
            // The grid is a square round the centre; the circle test below drops its corners.
            LevGrid g = new LevGrid(root, 0.5f, centre.x - radius, centre.z - radius, centre.x + radius, centre.z + radius) { rise = 0.3f };
            for (int i = 0; i < g.walk.Length; i++)
            {
                float x = g.fromX + (i % g.nx) * g.cell, z = g.fromZ + (i / g.nx) * g.cell;
                if ((x - centre.x) * (x - centre.x) + (z - centre.z) * (z - centre.z) > radius * radius) continue;
                RaycastHit hit;
                if (!g.Floor(x, z, centre.y + 2f, 3f, 0.25f, out hit)) continue;
                float lv = root.InverseTransformPoint(hit.point).y;
                if (Mathf.Abs(lv - centre.y) > 0.8f) continue;
                if (requireFloor)
                {
                    ZNetView zn = hit.collider.GetComponentInParent<ZNetView>();
                    if (zn == null || zn.name.IndexOf("floor", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                g.walk[i] = true; g.level[i] = lv; g.open.Add(i);
            }
            return g;
        }

        /// <summary>The ground round the castle, outside its walls: terrain only.</summary>
        internal static LevGrid Outside(Transform root, LevCastleShape shape, LevLayout layout)
        {
            // On a mountain the ground spreads further out and the rays start higher, at 58 rather
            // than 30.
            float half = 66f + layout.Grow + (shape.Mountain ? layout.Swell : 0f);
            float top = shape.Mountain ? 58f : 30f;
            LevGrid g = new LevGrid(root, 1f, -half, -half, half, half);
            for (int i = 0; i < g.walk.Length; i++)
            {
                float x = g.fromX + (i % g.nx) * g.cell, z = g.fromZ + (i / g.nx) * g.cell;
                if (Mathf.Abs(x) < layout.BoxX && Mathf.Abs(z) < layout.BoxZ) continue;     // inside the walls
                // Columns closer than 3 to the shore by the shape's measure are left out.
                if (shape.Inland(x, z) < 3f) continue;                                      // not far enough inland
                RaycastHit hit;
                if (!g.Floor(x, z, top, top + 10f, 0.4f, out hit)) continue;
                // Only hits on a Heightmap count, so the castle's pieces and built floors outside
                // the walls are not walked.
                if (hit.collider.GetComponent<Heightmap>() == null) continue;                // the build's own pieces, not the ground
                g.walk[i] = true; g.level[i] = root.InverseTransformPoint(hit.point).y; g.open.Add(i);
            }
            return g;
        }

        /// <summary>
        /// Only the four side neighbours are given, so paths never cut corners diagonally; edge
        /// cells get fewer.
        /// </summary>
        private System.Collections.Generic.IEnumerable<int> Around(int i)
        {
            int x = i % nx, z = i / nx;
            if (x > 0) yield return i - 1;
            if (x < nx - 1) yield return i + 1;
            if (z > 0) yield return i - nx;
            if (z < nz - 1) yield return i + nx;
        }

        /// <summary>The walkable floor closest under (or beside) a world spot, within two cells —
        /// the floor a walker is standing on; -1 when there is none.</summary>
        internal int Here(Vector3 world)
        {
            // The search is a 5 by 5 block round the nearest cell, skipping floors more than 0.9
            // above or below the spot.
            Vector3 l = root.InverseTransformPoint(world);
            int cx = Mathf.RoundToInt((l.x - fromX) / cell), cz = Mathf.RoundToInt((l.z - fromZ) / cell);
            int best = -1; float bestD = float.MaxValue;
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -2; dx <= 2; dx++)       // a wide net: a foot between cells finds one
                {
                    int x = cx + dx, z = cz + dz;
                    if (x < 0 || z < 0 || x >= nx || z >= nz) continue;
                    int i = z * nx + x;
                    if (!walk[i] || Mathf.Abs(level[i] - l.y) > 0.9f) continue;
                    Vector3 c = Local(i);
                    float d = (c.x - l.x) * (c.x - l.x) + (c.z - l.z) * (c.z - l.z);
                    if (d < bestD) { bestD = d; best = i; }
                }
            return best;
        }

        /// <summary>Spots spread over the walkable ground, at least <paramref name="apart"/> from
        /// each other, the gap shrinking when the spots run out. <paramref name="usable"/>
        /// filters the ones that can be used.</summary>
        internal System.Collections.Generic.List<Vector3> Spread(int count, float apart, System.Predicate<Vector3> usable = null)
        {
            System.Collections.Generic.List<Vector3> got = new System.Collections.Generic.List<Vector3>();
            if (usable != null)
            {
                // walk the floor in a RANDOM order: filling it in array order would crowd the
                // spots into the cells the array enumerates first.
                System.Collections.Generic.List<int> order = new System.Collections.Generic.List<int>(open);
                // A Fisher-Yates shuffle of a copy, so open keeps its order for the other methods.
                for (int i = order.Count - 1; i > 0; i--)
                {
                    int j = UnityEngine.Random.Range(0, i + 1);
                    int t = order[i]; order[i] = order[j]; order[j] = t;
                }
                // Each pass shrinks the gap by 0.6, for example 15, 9, 5.4, 3.24, 1.94, 1.17, and
                // stops once it would drop to 0.9 or less.
                for (float gap = apart; gap > 0.9f; gap *= 0.6f)
                    foreach (int i in order)
                    {
                        Vector3 p = Local(i);
                        // A spot already taken is skipped on later, narrower passes too, since it
                        // is within any gap of itself.
                        if (got.Exists(q => (q - p).sqrMagnitude < gap * gap)) continue;
                        if (!usable(p)) continue;
                        got.Add(p);
                        if (got.Count == count) return got;
                    }
                return got;
            }
            // narrow the gap until enough places are found (a small hall is not fifteen metres round)
            for (float gap = apart; got.Count < count && gap > 0.9f; gap *= 0.6f)
                for (int tries = 0; tries < 400 && got.Count < count && open.Count > 0; tries++)
                {
                    // Picks are random and may repeat; 400 tries a pass bound the work when the
                    // floor has fewer spots than asked for.
                    Vector3 c = Local(open[UnityEngine.Random.Range(0, open.Count)]);
                    if (!got.Exists(q => (q - c).sqrMagnitude < gap * gap)) got.Add(c);
                }
            return got;
        }

        /// <summary>A random walkable floor in world space, or <paramref name="otherwise"/> when
        /// there is none.</summary>
        internal Vector3 Any(Vector3 otherwise)
        {
            return open.Count == 0 ? otherwise : World(open[UnityEngine.Random.Range(0, open.Count)]);
        }

        /// <summary>A stroll from a spot: pick a floor a few steps away, and give the way there,
        /// following floors only. Null when nothing is in reach.</summary>
        internal System.Collections.Generic.List<Vector3> Stroll(int from, float reach)
        {
            // With fewer than two floors there is nowhere to walk to.
            if (open.Count < 2) return null;
            Vector3 here = Local(from);
            int goal = -1;
            // At most 30 random picks; a goal must lie beyond 1.2 and within reach, measured flat.
            for (int tries = 0; tries < 30 && goal < 0; tries++)
            {
                int i = open[UnityEngine.Random.Range(0, open.Count)];
                Vector3 c = Local(i);
                float d = new Vector2(c.x - here.x, c.z - here.z).magnitude;
                if (d > 1.2f && d <= reach) goal = i;
            }
            if (goal < 0) return null;
            // a breadth-first walk over neighbouring floors until the goal is reached
            System.Collections.Generic.Dictionary<int, int> came = new System.Collections.Generic.Dictionary<int, int> { { from, from } };
            System.Collections.Generic.Queue<int> q = new System.Collections.Generic.Queue<int>();
            q.Enqueue(from);
            // The search stops after 6000 cells, so a goal far across a large grid may come back
            // as no path.
            while (q.Count > 0 && !came.ContainsKey(goal) && came.Count < 6000)
            {
                int at = q.Dequeue();
                foreach (int n in Around(at))
                {
                    // only a real rise keeps neighbouring floors apart
                    if (!walk[n] || came.ContainsKey(n) || Mathf.Abs(level[n] - level[at]) > rise) continue;
                    came[n] = at; q.Enqueue(n);
                }
            }
            if (!came.ContainsKey(goal)) return null;
            System.Collections.Generic.List<int> cells = new System.Collections.Generic.List<int>();
            for (int i = goal; i != from; i = came[i]) cells.Add(i);
            cells.Reverse();
            // keep the corners (and the last cell): a straight run of floors needs its direction, the ends don't
            System.Collections.Generic.List<Vector3> way = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i < cells.Count; i++)
                if (i == cells.Count - 1 || (i > 0 && cells[i + 1] - cells[i] != cells[i] - cells[i - 1]))
                    way.Add(World(cells[i]));
            return way;
        }
    }

    /// <summary>A walker heading for a point along the game's pathfinding, the path asked for
    /// again every few seconds or when the point moves.</summary>
    internal sealed class LevWay
    {
        private readonly System.Collections.Generic.List<Vector3> path = new System.Collections.Generic.List<Vector3>();
        private float findAt;
        private Vector3 goal;

        /// <summary>One step toward a point, or standing still when there is no way left.</summary>
        internal void Step(BaseAI ai, Vector3 to)
        {
            Vector3 mine = ai.transform.position;
            // A new path is asked for every 3 seconds, or at once when the target moves more than
            // 0.5.
            if (Time.time >= findAt || (goal - to).sqrMagnitude > 0.25f)
            {
                findAt = Time.time + 3f; goal = to;
                // no pathfinding, or no path found: head straight for the point
                if (Pathfinding.instance == null || !Pathfinding.instance.GetPath(mine, to, path, ai.m_pathAgentType))
                    path.Clear();
            }
            // Points already passed are dropped; the last one needs to be within 0.25, the others
            // within 0.5.
            while (path.Count > 0 && Flat(path[0] - mine) < (path.Count == 1 ? 0.25f : 0.5f))
                path.RemoveAt(0);
            Vector3 step = path.Count > 0 ? path[0] : to;
            // With no path, the walker only heads straight for a target between 0.2 and 1.5 away
            // and within 1.2 in height; otherwise it stands still.
            if (path.Count == 0 && (Flat(to - mine) < 0.2f || Flat(to - mine) > 1.5f
                                    || Mathf.Abs(to.y - mine.y) > 1.2f))
                { ai.StopMoving(); return; }
            Vector3 dir = step - mine; dir.y = 0f;
            ai.MoveTowards(dir.normalized, false);
        }

        private static float Flat(Vector3 v) { return Mathf.Sqrt(v.x * v.x + v.z * v.z); }
    }

    /// <summary>A person who lives in a castle and paces its floors. Off the floors he heads
    /// for <see cref="Home"/> first, then for floors picked at random until he stands on one
    /// again; a ranged one is sent home-bound instead.</summary>
    public sealed class LevWalker : UnityEngine.MonoBehaviour
    {
        private const float HomeSeconds = 25f;
        private const float HomeNear = 4f;
        private const float HomeRest = 6f;

        internal LevCastle Castle;
        internal int Area;
        internal Vector3 Home;
        private readonly LevWay back = new LevWay();
        private System.Collections.Generic.List<Vector3> way;
        private int step;
        private float rest, checkAt;
        private float glanceAt;
        /// <summary>
        /// otherAt is the time of the next random pick; zero means no time is set and the next one
        /// goes home first.
        /// </summary>
        private float otherAt;                      // 0: on their own floors
        private Vector3 checkFrom, goal;
        private bool told;
        private ObriNia.Sea.SeaCorsair ranged;    // while home-bound, told not to aim
        private ZNetView view;
        private bool strayed;                       // home-bound off the floors: home as soon as any floor is reached
        private float boundUntil, boundRest;                  // a deadline, and a rest before the next time home-bound
        internal bool HomeBound { get; private set; }
        internal bool Mine
        {
            get
            {
                if (view == null) view = GetComponent<ZNetView>();
                return view != null && view.IsValid() && view.IsOwner();
            }
        }

        private void Update()
        {
            // This runs once, as soon as the SeaCorsair's brain exists; until then Update keeps
            // checking.
            if (told) return;
            ObriNia.Sea.SeaCorsair sc = GetComponent<ObriNia.Sea.SeaCorsair>();
            if (sc == null || sc.Brain == null) return;
            sc.Brain.OwnWalk = true;                    // the walking is done here
            told = true;
            if (sc.Brain.Ashore)
            {
                ranged = sc;
                // Only a brain that is ashore gets the home-bound hook; walkers without it are
                // never sent home-bound.
                sc.Brain.LedHome = () => Bound(false);
            }
        }

        private void Bound(bool offGround)
        {
            if (ranged == null || ranged.Brain == null) return;
            HomeBound = true;
            strayed = offGround;
            boundUntil = Time.time + HomeSeconds;
            goal = Home;
            // Home is tried for 20 seconds before random floors are picked.
            otherAt = Time.time + 20f; way = null;
            ranged.Brain.Away = true;
            ranged.CancelAim();                     // away: the man stops aiming to shoot
        }

        /// <summary>Pushes the time limit for getting home back.</summary>
        internal void Delayed() { boundUntil = Time.time + HomeSeconds; }

        internal void HomeStep(BaseAI ai)
        {
            float now = Time.time;
            LevGrid grid = Castle != null ? Castle.Grid(Area) : null;
            Vector3 toHome = Home - transform.position;
            // home when back on a floor (strayed) or near home, or when the time is up
            if ((strayed ? grid != null && grid.Here(transform.position) >= 0
                         : toHome.x * toHome.x + toHome.z * toHome.z < HomeNear * HomeNear
                           && Mathf.Abs(toHome.y) < 1.2f) || now >= boundUntil)
            {
                HomeBound = false;
                // After a home-bound trip, 6 seconds pass before going off the floors sends him
                // home-bound again.
                boundRest = now + HomeRest;            // a rest before being sent home again
                otherAt = 0f;
                ai.StopMoving();
                if (ranged != null && ranged.Brain != null) ranged.Brain.Away = false;
                return;
            }
            if (now >= otherAt && grid != null)
            {
                goal = grid.Any(Home);                 // then a floor at random
                otherAt = now + 20f;
            }
            back.Step(ai, goal);
        }

        internal void Walk(BaseAI ai, float dt)
        {
            LevGrid grid = Castle != null ? Castle.Grid(Area) : null;
            if (grid == null || grid.Count == 0) { ai.StopMoving(); return; }
            float now = Time.time;
            int here = grid.Here(transform.position);
            if (here < 0)
            {
                // A ranged walker off the floors is made home-bound, so he stops aiming, unless he
                // is still resting from the last trip.
                if (ranged != null && now >= boundRest) { Bound(true); return; }
                way = null;                                // off the floors: find the way back
                if (otherAt == 0f) { goal = Home; otherAt = now + 20f; }   // first thing: home
                else if (now >= otherAt) { goal = grid.Any(Home); otherAt = now + 20f; }   // and then between floors
                back.Step(ai, goal);
                return;
            }
            otherAt = 0f;
            if (way == null || step >= way.Count)
            {
                // walked the last way (or none): stand a while, looking about, then another way
                ai.StopMoving();
                if (now < rest) { Glance(ai, now); return; }
                // The lower area walks up to 18 per stroll; the castle hall only 7.
                way = grid.Stroll(here, Area == 1 ? 18f : 7f);
                step = 0; checkAt = now + 1.5f; checkFrom = transform.position;
                if (way == null) rest = now + 2f;
                return;
            }
            Vector3 d = way[step] - transform.position; d.y = 0f;
            if (d.magnitude < 0.35f)
            {
                if (++step >= way.Count) { rest = now + UnityEngine.Random.Range(2f, 6f); glanceAt = now + 0.5f; ai.StopMoving(); }
                return;
            }
            ai.MoveTowards(d.normalized, false);
            if (now >= checkAt)
            {
                // Moving less than 0.3 in 1.5 seconds counts as stuck: the way is dropped and he
                // rests a second.
                if ((transform.position - checkFrom).sqrMagnitude < 0.09f) { way = null; rest = now + 1f; }
                checkAt = now + 1.5f; checkFrom = transform.position;
            }
        }

        private void Glance(BaseAI ai, float now)
        {
            if (now < glanceAt) return;
            glanceAt = now + UnityEngine.Random.Range(1.5f, 3f);
            // The look turns up to 100 degrees either side of facing.
            ai.LookTowards(Quaternion.Euler(0f, UnityEngine.Random.Range(-100f, 100f), 0f) * transform.forward);
        }
    }

    /// <summary>A lead pinned to a floor point: near it they are held there, further off they
    /// walk back; while a player is near they are let free.</summary>
    public sealed class LevPost : UnityEngine.MonoBehaviour
    {
        private const float Near = 6f;
        private const float Floor = 1.8f;
        private const float Linger = 3f;

        internal Vector3 At;                    // the floor point the lead is tied to (0, 0, 0 until then)
        internal bool Pinned { get; private set; }
        internal bool Returning { get; private set; }
        internal readonly LevWay Back = new LevWay();
        internal bool Mine
        { get { return view != null && view.IsValid() && view.IsOwner(); } }
        private ZNetView view;
        private Character man;
        private Rigidbody body;
        private MonsterAI mind;
        private ObriNia.Sea.SeaCorsair corsair;
        private float speed, walk, run, jump;   // a body's own speeds, kept before the lead holds them
        private float lastReached;           // when anyone was near enough to walk free
        private bool kept;
        private bool free;                   // a player is near (or was, a moment ago)
        private void Awake()
        {
            view = GetComponent<ZNetView>();
            man = GetComponent<Character>();
            body = GetComponent<Rigidbody>();
            mind = GetComponent<MonsterAI>();
            corsair = GetComponent<ObriNia.Sea.SeaCorsair>();
            Pinned = true;
        }

        /// <summary>A living player is near the post, on about its level.</summary>
        private bool Reached()
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || p.InGhostMode()) continue;
                Vector3 d = p.transform.position - At;
                if (Mathf.Abs(d.y) < Floor && d.x * d.x + d.z * d.z < Near * Near) return true;
            }
            return false;
        }

        private void Speeds(bool on)
        {
            // the body's own speeds, walking or stopped
            man.m_speed = on ? speed : 0f;
            man.m_walkSpeed = on ? walk : 0f;
            man.m_runSpeed = on ? run : 0f;
            man.m_jumpForce = on ? jump : 0f;
        }
        private void FixedUpdate()
        {
            // A lead pinned at exactly the origin counts as not yet tied.
            if (!Mine || man == null || body == null || At == Vector3.zero) return;
            if (!kept)
            {
                kept = true;
                // The speeds are read once, before any zeroing, so letting the walker go gives
                // back the body's real speeds.
                speed = man.m_speed; walk = man.m_walkSpeed; run = man.m_runSpeed; jump = man.m_jumpForce;
            }
            Hold();
            // tell the body's own brain that the lead does the walking
            if (corsair != null && corsair.Brain != null)
            {
                corsair.Brain.OwnWalk = true;
                corsair.Brain.Posted = true;
                corsair.Brain.Held = Pinned;
                corsair.Brain.Away = Returning;
            }
        }

        private void Hold()
        {
            float now = Time.time;
            if (Reached())
            {
                lastReached = now;
                if (!free) { free = true; Pinned = false; Returning = false; Speeds(true); }
                return;
            }
            if (free)
            {
                // nobody comes near for a while: the lead holds again
                if (now - lastReached < Linger) return;
                free = false; Pinned = false; Returning = true;
                // Clearing the MonsterAI target stops a returner chasing whoever it was fighting.
                if (mind != null) Target.SetValue(mind, null);
                if (corsair != null) corsair.CancelAim();           // a returner, not a shooter
            }
            Vector3 off = body.position - At;
            float far = off.x * off.x + off.z * off.z;
            if (Returning)
            {
                Speeds(true);
                // 0.3 is the squared flat distance, about 0.55 away.
                if (far < 0.3f && Mathf.Abs(off.y) < 1.2f) { Returning = false; Pinned = true; }
                return;
            }
            // 2.25 squared is 1.5 away flat; past that, or off in height by 1.2, he walks back
            // instead of being snapped.
            if (far > 2.25f || Mathf.Abs(off.y) > 1.2f)
            {
                Pinned = false; Returning = true;
                Speeds(true);
                return;
            }
            Pinned = true;
            Speeds(false);
            if (far < 0.3f) return;
            // Within 1.5 and outside 0.55, a held body is moved onto the point and stopped.
            body.position = At; transform.position = At;
            body.linearVelocity = Vector3.zero;
        }
        private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    }
}
