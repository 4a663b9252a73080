using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Three rune boards: board 0 shows the pattern, and boards 1 and 2 are solved by swapping neighbouring blocks until they match it.
    /// Once both are solved, the boards' flames fly to the meeting point, merge into one sphere that grows and bursts, and the key falls.
    /// Every state change goes through the room's shared state.
    /// </summary>
    public sealed class RunePuzzle : MonoBehaviour
    {
        /// <summary>The glyphs painted on the blocks, by rune.</summary>
        private static readonly string[] Glyphs = { "f", "u", "th", "r", "g", "h", "t", "b", "m" };

        /// <summary>The colour of a rune whose block is not where the pattern has it.</summary>
        private static readonly Color Dim = new Color(0.86f, 0.9f, 0.95f, 1f);

        /// <summary>The colour of a rune whose block is in its right place.</summary>
        private static readonly Color Bright = new Color(0.2f, 0.78f, 1f, 1f);

        /// <summary>
        /// One board's own objects, so its blocks are not searched for by name every frame.
        /// Written by Build, read by Animate, destroyed by OnDestroy.
        /// </summary>
        private sealed class Board
        {
            /// <summary>Which board this is - 0, 1 or 2.</summary>
            internal int Index;

            /// <summary>The board's own GameObject, placed at its spot.</summary>
            internal Transform Root;

            /// <summary>The board's light, brightening with how many of its runes are in place.</summary>
            internal Light Glow;

            /// <summary>The blue flame shown once the board is solved. Null when the game has no flame FX.</summary>
            internal GameObject Orb;

            /// <summary>How lit this board is, 0..1 - the share of its runes in place.</summary>
            internal float Lit;

            /// <summary>How far the board's flame has grown, 0..1 - eased in once the board is solved.</summary>
            internal float Rise;

            /// <summary>Whether this board was solved last frame - so the cue when it is solved plays once, not every frame.</summary>
            internal bool WasLit;

            /// <summary>Each rune's block, by rune.</summary>
            internal Transform[] Blocks = new Transform[Cells];

            /// <summary>Each rune's painted material, by rune.</summary>
            internal Material[] Marks = new Material[Cells];

            /// <summary>How lit each rune is, 0..1 - fading towards bright while its block sits where the pattern has it.</summary>
            internal float[] Right = new float[Cells];
        }

        internal RoomState State;
        internal Vector3 Meet;

        internal string Id = "rb";
        internal string KeyItem = "";
        internal readonly Dictionary<int, RuneBoardSpot> Spots = new Dictionary<int, RuneBoardSpot>();

        /// <summary>One per board, in the board's own order: 0 the pattern, 1 and 2 the ones to solve.</summary>
        private readonly Board[] boards = new Board[3];

        /// <summary>Each board's current arrangement: which rune sits in each cell.</summary>
        private readonly int[][] arrangement = { new int[Cells], new int[Cells], new int[Cells] };

        private const int Cells = 9;

        /// <summary>Seconds after the finish before the flames start to fly.</summary>
        private const double Delay = 1d;

        private const double Fly = 3.2;

        private const double Hold = 1.8;

        private const double KeyAfter = 3d;

        /// <summary>When the flames have met and the sphere appears, in seconds after the finish.</summary>
        private const double Merge = 4.2;

        /// <summary>The flame's base size - grown with it as the board rises.</summary>
        private const float OrbSize = 3f;

        private const string Flame = "fx_Torch_Blue";

        /// <summary>The size of one slab piece across the wall.</summary>
        private const float MarbleXY = 1.9f;

        /// <summary>The size of one slab piece in height and depth.</summary>
        private const float MarbleStep = 2f;

        /// <summary>The game's piece the slab is cut from.</summary>
        private const string MarbleCut = "blackmarble_2x2x2";

        private bool built;

        /// <summary>Whether the flames have merged into the sphere - so it is made once, not every frame.</summary>
        private bool merged;

        /// <summary>Whether the sphere has burst - its sound and its quake firing once.</summary>
        private bool burst;

        /// <summary>The sphere's drawn centre's offset from its transform, eased along so the sphere stays centred on the meeting point.</summary>
        private Vector3 sphereShift;

        /// <summary>The merged flame, grown at the meeting point until it bursts.</summary>
        private GameObject sphere;

        /// <summary>The light running with the sphere.</summary>
        private Light sphereLight;

        private float nextTry;

        /// <summary>The space the spots and the meeting point are given in.</summary>
        private Transform space;

        /// <summary>The glyph textures, destroyed with the puzzle.</summary>
        private readonly List<Texture2D> textures = new List<Texture2D>();

        // ----- state -----

        private string K(string what)
        {
            return State.K(Id, what);
        }

        /// <summary>The save key holding a board's arrangement - the pattern keeps its own key.</summary>
        private string ArrangementKey(int n)
        {
            // Board 0's arrangement is stored under "tar", and boards 1 and 2 under "b1" and "b2".
            return n == 0 ? K("tar") : K("b" + n);
        }

        /// <summary>Whether a board is solved - the pattern board always is.</summary>
        private bool Solved(int n)
        {
            return n == 0 || State.GetLong(K("d" + n), 0L) != 0L;
        }

        /// <summary>The meeting point in world space.</summary>
        private Vector3 MeetWorld
        {
            get { return space.TransformPoint(Meet); }
        }

        private void Update()
        {
            if (State == null || !State.Valid) return;
            // Build the boards only once their arrangements have arrived from the save.
            if (!built)
            {
                if (!ReadAll())
                {
                    // A room without saved boards gets them generated by the owner of its state.
                    if (State.View.IsOwner()) Generate();
                    // Non-owners wait here, frame after frame, until the owner's generated boards
                    // arrive in the shared state.
                    return;
                }
                built = true;
                // built is set before Build runs. A Build that throws is only logged, not retried
                // every frame; boards[0] then stays null and Update returns early.
                try
                {
                    Build();
                }
                catch (Exception e)
                {
                    Host.Log.LogWarning("IT dung rune boards " + Id + ": " + e);
                }
            }

            // Re-read every frame so swaps made by other players show up.
            ReadAll();
            // Null when there is no spot 0 or Build failed part way.
            if (boards[0] == null)
                return;
            Animate();
            Finale();
        }

        /// <summary>Reads all three boards' arrangements from the save; false while any has not arrived.</summary>
        private bool ReadAll()
        {
            // Reads into fresh arrays and copies only once all three parse. If one board is
            // half-arrived or bad, the arrangements from the last good read stay, and the three
            // never mix reads.
            int[][] read = new int[3][];
            for (int n = 0; n < 3; n++)
            {
                read[n] = new int[Cells];
                if (!ParseInto(State.GetString(ArrangementKey(n), ""), read[n])) return false;
            }
            for (int n = 0; n < 3; n++)
                Array.Copy(read[n], arrangement[n], Cells);
            return true;
        }

        /// <summary>Parses a saved arrangement, rejecting one that is half-written, repeats a rune or names one off the board.</summary>
        internal static bool ParseInto(string text, int[] into)
        {
            string[] parts = text.Split(',');
            if (parts.Length != into.Length) return false;
            int[] back = new int[into.Length];
            for (int i = 0; i < back.Length; i++)
            {
                // Each entry must be a rune from 0 to 8 and no rune may appear twice. Nine such
                // entries are therefore a full permutation, so Array.IndexOf always finds every
                // rune.
                if (!int.TryParse(parts[i], out back[i]) || back[i] < 0 || back[i] >= Cells) return false;
                for (int j = 0; j < i; j++) if (back[j] == back[i]) return false;
            }
            Array.Copy(back, into, back.Length);
            return true;
        }

        /// <summary>An arrangement as its save-game string.</summary>
        internal static string Join(int[] a)
        {
            return string.Join(",", Array.ConvertAll(a, (int x) => x.ToString()));
        }

        // ----- generating -----

        /// <summary>A random arrangement of the nine runes.</summary>
        internal static int[] Shuffled()
        {
            int[] a = new int[Cells];
            for (int i = 0; i < Cells; i++) a[i] = i;
            // Random.Range with int bounds excludes the maximum, so i + 1 lets a rune stay in
            // place. This gives every arrangement an equal chance.
            for (int i = Cells - 1; i > 0; i--)
            {
                int other = UnityEngine.Random.Range(0, i + 1);
                int t = a[i];
                a[i] = a[other];
                a[other] = t;
            }
            return a;
        }

        /// <summary>How many cells two arrangements agree on.</summary>
        internal static int Same(int[] a, int[] b)
        {
            int n = 0;
            for (int i = 0; i < Cells; i++) if (a[i] == b[i]) n++;
            return n;
        }

        /// <summary>Generates the pattern and the two boards and saves them - each board shares at most two cells with the pattern
        /// and at most three with the other board, tried up to 400 times.</summary>
        private void Generate()
        {
            int[] pattern = Shuffled();
            int[] first = null;
            int[] second = null;
            // If no pair meets the limits within 400 tries, the last pair drawn is saved anyway.
            for (int tries = 0; tries < 400; tries++)
            {
                first = Shuffled();
                second = Shuffled();
                if (Same(first, pattern) <= 2 && Same(second, pattern) <= 2 && Same(first, second) <= 3) break;
            }
            State.Set(K("tar"), Join(pattern));
            State.Set(K("b1"), Join(first));
            State.Set(K("b2"), Join(second));
            Host.Log.LogInfo("IT dung rune boards " + Id + ": pattern " + Join(pattern) + "; boards " + Join(first) + " and " + Join(second) + ".");
        }

        // ----- building -----

        /// <summary>The material of the game's own black marble, with plain stone as the fallback if none is loaded.</summary>
        internal static UnityEngine.Material Marble()
        {
            ZNetScene z = ZNetScene.instance;
            GameObject model = z != null ? z.GetPrefab("blackmarble_1x1") : null;
            if (model != null)
                foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.sharedMaterial != null) return r.sharedMaterial;
            Host.Log.LogWarning("IT dung rune boards: no black marble in the game, plain stone is used.");
            return Scenery.Stone();
        }

        /// <summary>The model's bounds in another object's local space, from the corners of each of its meshes.</summary>
        private static Bounds ModelBounds(GameObject model, Transform space)
        {
            Bounds b = new Bounds(Vector3.zero, Vector3.zero);
            bool first = true;
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // Carries the mesh's local points through the world into space, so nested
                // transforms and their scales are included.
                Matrix4x4 toSpace = space.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds mb = mf.sharedMesh.bounds;
                for (int k = 0; k < 8; k++)
                {
                    // The bits of k pick the sign of each axis, so k from 0 to 7 visits all eight
                    // corners of the mesh's box.
                    Vector3 c = mb.center + Vector3.Scale(mb.extents, new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f));
                    Vector3 p = toSpace.MultiplyPoint3x4(c);
                    // Starts from the first real corner, not the origin, so a model away from the
                    // origin gets no stray point at zero.
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        /// <summary>One board block: the game's black marble fitted to the cell, with its collider; a plain box where the model is missing.</summary>
        internal static GameObject MakeBlock(Transform parent, string name, Vector3 at, Material marble)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            int piece = LayerMask.NameToLayer("piece");
            if (piece >= 0) g.layer = piece;
            GameObject m = Scenery.Decor("blackmarble_1x1", g.transform, Vector3.zero, Quaternion.identity, Vector3.one);
            Bounds b = m != null ? ModelBounds(m, g.transform) : new Bounds();
            if (m == null || b.size.sqrMagnitude < 0.0001f)
            {
                if (m != null) UnityEngine.Object.Destroy(m);
                Host.Log.LogWarning("IT dung rune boards: no blackmarble_1x1 in the game, a plain box is used.");
                GameObject box = Scenery.Box("Model", g.transform, new Vector3(0f, 0f, -0.15f), new Vector3(0.97f, 0.97f, 0.3f), "piece", false);
                if (marble != null) box.GetComponent<MeshRenderer>().sharedMaterial = marble;
            }
            else
            {
                // Turn the model so its thin side faces out of the wall.
                Vector3 size = b.size;
                // The thinnest axis, if clearly thinner than z, is turned onto z. The 0.85 margin
                // keeps a nearly cubic model as it is.
                if (size.x < size.z * 0.85f && size.x <= size.y) m.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                else if (size.y < size.z * 0.85f && size.y < size.x) m.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                b = ModelBounds(m, g.transform);
                // Bounds are measured again after each change to the transform. Scaling so the
                // larger of width and height is 0.97 leaves a small gap between neighbouring
                // cells.
                m.transform.localScale = Vector3.one * (0.97f / Mathf.Max(b.size.x, b.size.y));
                b = ModelBounds(m, g.transform);
                // Centred in x and y, with its front at the block's face.
                m.transform.localPosition = new Vector3(-b.center.x, -b.center.y, -b.max.z);
            }
            BoxCollider c = g.AddComponent<BoxCollider>();
            // The collider reaches 0.6 behind the block's origin, covering the model whose front
            // sits at the origin's plane.
            c.center = new Vector3(0f, 0f, -0.3f);
            c.size = new Vector3(0.97f, 0.97f, 0.6f);
            return g;
        }

        /// <summary>One piece of the game's model, scaled and moved to exactly fill a box; null if the model is missing or flat.</summary>
        private static GameObject FitBox(Transform parent, string prefab, Vector3 centre, Vector3 size)
        {
            GameObject m = Scenery.Decor(prefab, parent, Vector3.zero, Quaternion.identity, Vector3.one);
            if (m == null) return null;
            Bounds b = ModelBounds(m, parent);
            if (b.size.x < 0.001f || b.size.y < 0.001f || b.size.z < 0.001f)
            { UnityEngine.Object.Destroy(m); return null; }
            // Scales each axis on its own, so the piece's proportions may change to fill the box.
            m.transform.localScale = new Vector3(size.x / b.size.x, size.y / b.size.y, size.z / b.size.z);
            b = ModelBounds(m, parent);
            m.transform.localPosition = centre - b.center; // The piece's own middle lands where the box's is.
            return m;
        }

        /// <summary>The slab a board sits on, tiled from the game's marble pieces; a plain box where they are missing.</summary>
        internal static void MakeSlab(Transform root, Vector3 size, Vector3 centre, Material marble)
        {
            GameObject slab = new GameObject("Slab");
            slab.transform.SetParent(root, false);
            slab.transform.localPosition = centre;
            int piece = LayerMask.NameToLayer("piece");
            if (piece >= 0) slab.layer = piece;

            // Width uses rounding and height and depth use ceiling, so pieces are never taller or
            // deeper than 2. For example, a width of 3.6 gives 2 pieces of 1.8, and a height of
            // 2.1 gives 2 pieces of 1.05.
            int xs = Mathf.Max(1, Mathf.RoundToInt(size.x / MarbleXY));
            int ys = Mathf.Max(1, Mathf.CeilToInt(size.y / MarbleStep));
            int zs = Mathf.Max(1, Mathf.CeilToInt(size.z / MarbleStep));
            Vector3 cut = new Vector3(size.x / xs, size.y / ys, size.z / zs);
            bool fitted = true;
            for (int xi = 0; xi < xs && fitted; xi++)
                for (int yi = 0; yi < ys && fitted; yi++)
                    for (int zi = 0; zi < zs; zi++)
                    {
                        Vector3 at = new Vector3(
                            (xi + 0.5f) * cut.x - size.x / 2f,
                            (yi + 0.5f) * cut.y - size.y / 2f,
                            (zi + 0.5f) * cut.z - size.z / 2f);
                        // One missing piece stops the tiling. The outer loops check fitted to end
                        // too.
                        if (FitBox(slab.transform, MarbleCut, at, cut) == null) { fitted = false; break; }
                    }

            if (!fitted)
            {
                // A game without the model is still a game: a plain box, recoloured if the marble is there.
                Host.Log.LogWarning("IT dung rune boards: no " + MarbleCut + " in the game, a plain box is used.");
                // Destroy takes effect at the end of the frame, and the box added next is not
                // among the children listed here.
                foreach (Transform t in slab.transform) UnityEngine.Object.Destroy(t.gameObject);
                GameObject box = Scenery.Box("SlabBox", slab.transform, Vector3.zero, size, "piece", false);
                if (marble != null) box.GetComponent<MeshRenderer>().sharedMaterial = marble;
            }
            // One collider for the whole slab, whichever way it was drawn.
            slab.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>A cell's position on its board, row by row from the top left.</summary>
        private static Vector3 CellPos(int cell)
        {
            // Cells run row by row from the top left, one unit apart, with the middle cell at the
            // board's origin. Cell 0 is at (-1, 1), cell 4 at (0, 0) and cell 8 at (1, -1).
            return new Vector3(cell % 3 - 1, 1 - cell / 3, -0.15f);
        }

        /// <summary>Whether two cells are side by side or one above the other.</summary>
        internal static bool Adjacent(int a, int b)
        {
            // Adds the column gap and the row gap, so only straight neighbours give 1. Cells 2 and
            // 3 follow each other in the numbering but sit in different rows and columns, so they
            // give 3 and are not neighbours.
            return Mathf.Abs(a % 3 - b % 3) + Mathf.Abs(a / 3 - b / 3) == 1;
        }

        /// <summary>Builds each board at its spot: its slab, its nine rune blocks, its light and its flame.</summary>
        private void Build()
        {
            // Spots and the meeting point are read in the parent's space, or the puzzle's own if
            // it has none.
            space = base.transform.parent != null ? base.transform.parent : base.transform;
            Material marble = Marble();
            for (int i = 0; i < Cells; i++)
            {
                Texture2D tex = RuneWall.Glyph(Glyphs[i], 256);
                textures.Add(tex);
            }
            Shader unlit = Shader.Find("Sprites/Default");
            foreach (KeyValuePair<int, RuneBoardSpot> kv in Spots)
            {
                // Only boards 0 to 2 are built.
                int n = kv.Key;
                // Spot keys outside 0 to 2 have no arrangement and are skipped.
                if (n < 0 || n > 2) continue;
                Board bd = new Board { Index = n };
                GameObject pillar = new GameObject("RuneBoard" + n);
                pillar.transform.SetParent(space, false);
                pillar.transform.localPosition = kv.Value.Position;
                pillar.transform.localRotation = kv.Value.Rotation;
                bd.Root = pillar.transform;
                float top = 1.9f;
                // The slab reaches from 1.9 above the board down past the spot's drop, with 0.2
                // more.
                float bottom = -kv.Value.Drop - 0.2f;
                float thick = Mathf.Max(0.6f, kv.Value.Depth);
                MakeSlab(pillar.transform, new Vector3(3.6f, top - bottom, thick), new Vector3(0f, (top + bottom) / 2f, -0.3f - thick / 2f), marble);
                for (int rune = 0; rune < Cells; rune++)
                {
                    // A copy per pass, so each block's handlers keep their own rune and not the
                    // loop's last value.
                    int rune2 = rune;
                    int node = Array.IndexOf(arrangement[n], rune);
                    GameObject cell = MakeBlock(pillar.transform, "Block" + rune, CellPos(node), marble);
                    bd.Blocks[rune] = cell.transform;
                    GameObject face = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // The face's collider goes, so presses land on the block's box collider.
                    UnityEngine.Object.Destroy(face.GetComponent<Collider>());
                    face.name = "Rune";
                    face.transform.SetParent(cell.transform, false);
                    face.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    face.transform.localPosition = new Vector3(0f, 0f, 0.04f);
                    face.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
                    // Each mark carries its own rune, dim until its block sits where the pattern has it.
                    Material m = new Material(unlit) { mainTexture = textures[rune], color = Dim, name = "IT dung rune block" };
                    face.GetComponent<Renderer>().sharedMaterial = m;
                    bd.Marks[rune] = m;
                    // Board 0 only shows the pattern, and its blocks cannot be pressed.
                    if (n > 0)
                        Use.On(cell, Host.T("Rune block"),
                            () => HoverText(n, rune2),
                            (Humanoid user) => { Press(n, rune2, user); return true; },
                            null);
                }
                GameObject lampGo = new GameObject("RuneBoardLight");
                lampGo.transform.SetParent(pillar.transform, false);
                // Just above the middle of the board and in front of it.
                lampGo.transform.localPosition = new Vector3(0f, 0.6f, 2.2f);
                Light lamp = lampGo.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = new Color(0.35f, 0.7f, 1f);
                lamp.range = 9f;
                lamp.intensity = 0f;
                lamp.shadows = LightShadows.None;
                bd.Glow = lamp;
                bd.Orb = Vfx.Visual(Flame, pillar.transform.TransformPoint(OrbHome()), OrbSize);
                if (bd.Orb != null)
                    // Hidden until the board is solved.
                    bd.Orb.SetActive(false);
                else
                    Host.Log.LogWarning("IT dung rune boards: the game has no " + Flame + " for the blue flame.");
                boards[n] = bd;
            }
        }

        /// <summary>The blue flame's resting spot, above the board.</summary>
        private static Vector3 OrbHome()
        {
            return new Vector3(0f, 3.3f, 0.3f);
        }

        // ----- pressing -----

        /// <summary>A cell's hover text: what pressing it is about to do - taking the block, putting it down again,
        /// swapping the two, or that the two cannot be swapped.</summary>
        private string HoverText(int n, int rune)
        {
            if (Solved(n)) return "";
            // The "s" key holds the held cell plus one, so 0 means nothing is held. Here 0 gives
            // -1.
            int holding = State.GetInt(K("s" + n), 0) - 1;
            int node = Array.IndexOf(arrangement[n], rune);
            if (holding < 0) return Host.T("Take the block");
            if (holding == node) return Host.T("Put the block down");
            if (!Adjacent(holding, node)) return Host.T("Only a neighbour can be swapped");
            return Host.T("Swap with the block you hold");
        }

        /// <summary>Pressing a block: takes it, puts it down again, or swaps it with the held neighbour. A board that then matches the
        /// pattern is marked solved, and the finish starts once both boards are.</summary>
        private void Press(int n, int rune, Humanoid user)
        {
            if (Solved(n)) return;
            // Falls back to the puzzle's own position while the board or block is not built.
            Vector3 at = boards[n] != null && boards[n].Blocks[rune] != null ? boards[n].Blocks[rune].position : base.transform.position;
            int node = Array.IndexOf(arrangement[n], rune);
            int holding = State.GetInt(K("s" + n), 0) - 1;
            if (holding < 0)
            {
                State.Set(K("s" + n), node + 1);
                Fx.Play("sfx_rock_hit", at, Quaternion.identity, 2f, 1f, null);
                return;
            }
            if (holding == node)
            {
                State.Set(K("s" + n), 0);
                return;
            }
            if (!Adjacent(holding, node))
            {
                user.Message(MessageHud.MessageType.Center, Host.T("Only neighbouring blocks can be swapped."), 0, null, false);
                return;
            }
            // Works on a copy, so arrangement keeps what was last read from the state. The swap
            // only shows once ReadAll picks up the new save.
            int[] swapped = (int[])arrangement[n].Clone();
            int t = swapped[holding];
            swapped[holding] = swapped[node];
            swapped[node] = t;
            State.Set(ArrangementKey(n), Join(swapped));
            State.Set(K("s" + n), 0);
            Fx.Play("sfx_rock_hit", at, Quaternion.identity, 2f, 1f, null);
            // Nine matching cells means the board equals the pattern. The solve time is stored,
            // and Solved only checks that it is non-zero.
            if (Same(swapped, arrangement[0]) == Cells)
            {
                State.Set(K("d" + n), RoomState.Now());
                // The boards to solve are 1 and 2, so 3 - n gives the other one. Whoever solves
                // the second board writes the finish time.
                int other = 3 - n;
                if (Solved(other)) State.Set(K("fin"), RoomState.Now());
            }
        }

        // ----- frames, and the finish -----

        /// <summary>Every frame: the blocks travel to their cells, the runes fade to their colours, the lights follow,
        /// and the flames of solved boards rise and fly to the meeting point once the finish has begun.</summary>
        private void Animate()
        {
            float dt = Time.deltaTime;
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 3f);
            double fin = FinSince();
            for (int n = 0; n < 3; n++)
            {
                Board bd = boards[n];
                if (bd == null) continue;
                int holding = n > 0 ? State.GetInt(K("s" + n), 0) - 1 : -1;
                bool solved = Solved(n);
                // Rise takes Delay, which is one second, to go from 0 to 1.
                bd.Rise = Mathf.MoveTowards(bd.Rise, solved ? 1f : 0f, dt / (float)Delay);
                for (int rune = 0; rune < Cells; rune++)
                {
                    Transform block = bd.Blocks[rune];
                    if (block == null) continue;
                    int node = Array.IndexOf(arrangement[n], rune);
                    // The held block stands out from the board.
                    Vector3 home = CellPos(node) + (node == holding ? new Vector3(0f, 0f, 0.22f) : Vector3.zero);
                    block.localPosition = Vector3.MoveTowards(block.localPosition, home, 5f * dt);
                    // arrangement[n][node] is this rune. It is lit when the pattern has the same
                    // rune in that cell.
                    bd.Right[rune] = Mathf.MoveTowards(bd.Right[rune], arrangement[n][node] == arrangement[0][node] ? 1f : 0f, dt / 0.35f);
                    // Only red and green pulse, so the bright colour flickers while its blue stays
                    // full.
                    Color colour = Color.Lerp(Dim, new Color(Bright.r * pulse, Bright.g * pulse, Bright.b, 1f), bd.Right[rune]);
                    if (node == holding) colour = Color.Lerp(colour, new Color(0.8f, 0.95f, 1f, 1f), 0.85f);
                    bd.Marks[rune].color = colour;
                }
                float sum = 0f;
                for (int i = 0; i < Cells; i++) sum += bd.Right[i];
                bd.Lit = sum / Cells;
                if (bd.Glow != null) bd.Glow.intensity = bd.Lit * 1.6f * pulse;
                if (solved && !bd.WasLit)
                {
                    bd.WasLit = true;
                    // Only a board solved just now gets the cue, not one already solved when it loads.
                    if (n > 0 && RoomState.Since(State.GetLong(K("d" + n), 0L)) < 4d)
                        Fx.Play("sfx_weapons_lightning_enable", bd.Root.position, Quaternion.identity, 4f, 1f, null);
                }
                // If the board is ever unsolved, the cue can play again.
                if (!solved) bd.WasLit = false;

                GameObject orb = bd.Orb;
                if (orb == null) continue;
                // From the merge on, the board flames are hidden and the sphere stands in for
                // them.
                bool merging = fin >= Merge;
                bool show = bd.Rise > 0.02f && !merging;
                if (orb.activeSelf != show) orb.SetActive(show);
                if (!show) continue;
                Vector3 rest = bd.Root.TransformPoint(OrbHome()) + Vector3.up * (0.12f * Mathf.Sin(Time.time * 1.6f + n * 2.1f));
                Vector3 at = rest;
                // The flight runs from Delay to Delay + Fly, which is 1 s to 4.2 s. It ends
                // exactly at Merge, which is when the orbs are hidden and the sphere appears.
                if (fin > Delay)
                {
                    float t = Mathf.Clamp01((float)((fin - Delay) / Fly));
                    // Smoothstep: the flight eases in and out, for example t = 0.5 stays 0.5 and t
                    // = 0.25 becomes 0.156.
                    t = t * t * (3f - 2f * t);
                    at = Vector3.Lerp(rest, MeetWorld, t);
                }
                orb.transform.position = at;
                orb.transform.localScale = Vector3.one * (OrbSize * bd.Rise);
            }
        }

        /// <summary>Seconds since both boards were solved, or -1 while they are not.</summary>
        private double FinSince()
        {
            long fin = State.GetLong(K("fin"), 0L);
            return fin != 0L ? RoomState.Since(fin) : -1d;
        }

        /// <summary>The finish: the flames merge into one sphere at the meeting point, it grows, it bursts, and the key is made.
        /// The effects only play when the moment is fresh, so a player arriving later does not see them replayed.</summary>
        private void Finale()
        {
            double since = FinSince();
            // A finish time that is cleared or not yet set resets the finale, so a later finish
            // runs it again.
            if (since < 0d)
            {
                if (merged || burst)
                {
                    merged = false;
                    burst = false;
                    Wipe();
                }
                return;
            }
            double mergeAt = Merge;
            // The sphere appears at 4.2 s and bursts at 6.0 s after the finish.
            double burstAt = mergeAt + Hold;
            if (since >= mergeAt && !merged)
            {
                merged = true;
                // Effects and the sphere are only made within three seconds of the merge. Someone
                // arriving later skips straight past them, and the later steps see a null sphere.
                if (since < mergeAt + 3d)
                {
                    Fx.Play("sfx_weapons_lightning_impact", MeetWorld, Quaternion.identity, 4f, 1f, null);
                    Fx.Play("fx_lightningweapon_hit", MeetWorld, Quaternion.identity, 4f, 2f, null);
                    Fx.Shake(MeetWorld, 45f, 0.2f);
                    sphere = Vfx.Visual(Flame, MeetWorld, 7f);
                    sphereShift = Vector3.zero;
                    if (sphere != null)
                    {
                        sphereLight = new GameObject("SphereLight").AddComponent<Light>();
                        sphereLight.transform.SetParent(sphere.transform, false);
                        sphereLight.type = LightType.Point;
                        sphereLight.color = new Color(0.4f, 0.75f, 1f);
                        sphereLight.range = 16f;
                        sphereLight.intensity = 1.5f;
                        sphereLight.shadows = LightShadows.None;
                    }
                }
            }
            if (since >= mergeAt && since < burstAt && sphere != null)
            {
                // k runs from 0 to 1 over Hold. The size grows with k squared from 7 to 13, slow
                // at first, with a small fast wobble on top.
                float k = (float)((since - mergeAt) / Hold);
                // Keep what the sphere is drawn as centred on the meeting point.
                sphereShift = Vector3.Lerp(sphereShift, SphereCenter() - sphere.transform.position, 0.2f);
                sphere.transform.position = MeetWorld - sphereShift;
                sphere.transform.localScale = Vector3.one * Mathf.Lerp(7f, 13f, k * k) * (1f + 0.05f * Mathf.Sin(Time.time * 18f));
                if (sphereLight != null) sphereLight.intensity = Mathf.Lerp(1.5f, 5f, k);
            }
            if (since >= burstAt && !burst)
            {
                burst = true;
                Vector3 at = MeetWorld;
                if (sphere != null)
                {
                    UnityEngine.Object.Destroy(sphere);
                    sphere = null;
                    sphereLight = null;
                }
                // The same three-second window as the merge, so a late arrival sees no burst.
                if (since < burstAt + 3d)
                {
                    Fx.Play("fx_aspect_death", at, Quaternion.identity, 8f, 2f, null);
                    Fx.Play("aspect_aoe_explosion", at, Quaternion.identity, 8f, 1.5f, null);
                    Fx.Play("sfx_eikthyr_death", at, Quaternion.identity, 6f, 1f, null);
                    Fx.Shake(at, 50f, 0.3f);
                }
            }
            // The owner makes the key; anyone else does if it is still owed well after the merge.
            if (since >= mergeAt && State.GetInt(K("key"), 0) == 0)
            {
                // A non-owner makes the key only after 6 s past the merge, which is 10.2 s after
                // the finish, while the key mark is still 0.
                if (State.View.IsOwner() || since > mergeAt + 6d)
                {
                    // nextTry spaces attempts at least two seconds apart.
                    if (Time.time >= nextTry) MakeKey();
                }
            }
        }

        /// <summary>Where the sphere is drawn - the bounds of its visible renderers, not the transform's own centre;
        /// the meeting point while there is nothing sizeable to measure.</summary>
        private Vector3 SphereCenter()
        {
            if (sphere == null) return MeetWorld;
            Bounds? drawn = null;
            foreach (Renderer r in sphere.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (!drawn.HasValue) drawn = r.bounds;
                else
                {
                    Bounds b = drawn.Value;
                    b.Encapsulate(r.bounds);
                    drawn = b;
                }
            }
            // A squared size of 0.25 means a bounds diagonal of 0.5. Anything smaller counts as
            // nothing to measure.
            if (!drawn.HasValue || !(drawn.Value.size.sqrMagnitude > 0.25f)) return MeetWorld;
            return drawn.Value.center;
        }

        /// <summary>Drops the key item at the meeting point and marks it as made.</summary>
        private void MakeKey()
        {
            nextTry = Time.time + 2f;
            GameObject prefab = ZNetScene.instance != null && KeyItem.Length > 0 ? ZNetScene.instance.GetPrefab(KeyItem) : null;
            // Marked as made before the prefab is checked. A missing item is logged once, not
            // retried, and a second player who reads the mark does not drop another.
            State.Set(K("key"), 1);
            if (prefab == null)
            {
                Host.Log.LogWarning("IT dung rune boards " + Id + ": no key item \"" + KeyItem + "\" in the game.");
                return;
            }
            GameObject key = UnityEngine.Object.Instantiate(prefab, MeetWorld, Quaternion.identity);
            Rigidbody body = key.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.isKinematic = false;
                body.useGravity = true;
                body.velocity = Vector3.down * 3f;
                body.WakeUp();
            }
            ZNetView view = key.GetComponent<ZNetView>();
            // The mark on the item's ZDO is written only when it has a valid network view.
            if (view != null && view.IsValid()) view.GetZDO().Set("td_runekey", 1);
            Host.Log.LogInfo("IT dung rune boards " + Id + ": the key falls from " + MeetWorld + ".");
        }

        /// <summary>Removes the sphere and its light.</summary>
        private void Wipe()
        {
            if (sphere != null) UnityEngine.Object.Destroy(sphere);
            sphere = null;
            sphereLight = null;
        }

        /// <summary>
        /// Materials made with new Material and the glyph textures are not freed with the objects,
        /// so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            Wipe();
            foreach (Board bd in boards)
            {
                if (bd == null) continue;
                if (bd.Orb != null) UnityEngine.Object.Destroy(bd.Orb);
                foreach (Material m in bd.Marks)
                    if (m != null) UnityEngine.Object.Destroy(m);
            }
            foreach (Texture2D tt in textures)
                if (tt != null) UnityEngine.Object.Destroy(tt);
        }
    }
}
