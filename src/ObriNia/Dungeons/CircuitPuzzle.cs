/*
 * Runs a shared nine-block sliding-swap puzzle whose layout, held block and solve time all live in
 * the room state under keys built by K, so each client only reads that state and redraws from it.
 * Update waits for a valid state, has the owner mix a board if none is stored yet, then builds the
 * scene once and afterwards re-reads the layout and animates it every frame. Press is the only
 * place that changes the layout: it takes, drops or swaps blocks, and when all nine pieces sit in
 * their own cells it stamps the solve time and opens the movers named by the spot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // A board of nine blocks, each showing one piece of a circuit picture. A player takes a
    // block and swaps it with a neighbour; the board is solved when every piece is in its own
    // cell. The arrangement lives in the room state, so every player sees the same board.
    public sealed class CircuitPuzzle : MonoBehaviour
    {
        internal string Id = "cb";
        internal RoomState State;
        internal RuneBoardSpot Spot;
        internal Dictionary<string, Mover> Movers;
        /// <summary>
        /// Index k is both piece k and its home cell, so a piece is in place when arrangement[k] ==
        /// k.
        /// </summary>
        internal static readonly string[] Tiles =
            {"tl", "tm", "tr", "ml", "c", "mr", "bl", "bm", "br"};
        /// <summary>
        /// arrangement[cell] holds the piece in that cell; the other per-piece arrays below are
        /// indexed by piece, not by cell.
        /// </summary>
        private readonly int[] arrangement = new int[Cells];
        private readonly Transform[] blocks = new Transform[Cells];
        private readonly Material[] marks = new Material[Cells];
        /// <summary>
        /// Per piece, a 0..1 level that eases toward 1 while the piece sits in its own cell; it
        /// drives the picture colour and the lamp.
        /// </summary>
        private readonly float[] right = new float[Cells];
        private readonly List<Texture2D> textures = new List<Texture2D>();
        private const int Cells = 9;
        private const float Face = 0.78f;
        private const float Pitch = 1f;
        internal static float Lift = 0.03f;
        private const float WallZ = -0.3f;
        private const float FlashSeconds = 1.5f;
        private static readonly Color Dim = new Color(0.86f, 0.9f, 0.95f);
        /// <summary>
        /// Replaced in Build by the spot's palette; the seams and the lit pictures take their
        /// colour from it.
        /// </summary>
        private Color bright = new Color(0.20f, 0.78f, 1.00f);
        // The twelve lines of a 3x3 grid, as pairs of cells with the way they point
        //  (0 across a row, 1 down a column).
        private static readonly int[][] Pairs =
        {
            new[] {0, 1, 0}, new[] {1, 2, 0}, new[] {3, 4, 0}, new[] {4, 5, 0}, new[] {6, 7, 0}, new[] {7, 8, 0},
            new[] {0, 3, 1}, new[] {3, 6, 1}, new[] {1, 4, 1}, new[] {4, 7, 1}, new[] {2, 5, 1}, new[] {5, 8, 1},
        };
        private readonly GameObject[] linkQuads = new GameObject[12];
        private readonly Material[] linkMarks = new Material[12];
        private readonly Transform[] pictureQuads = new Transform[Cells];
        /// <summary>
        /// Per seam, a 0..1 fade level used as the seam's alpha.
        /// </summary>
        private readonly float[] linkLevel = new float[12];

        private Transform board;
        private Light lamp;
        /// <summary>
        /// built is set once the first valid layout has been read, even if Build then fails;
        /// flashed stops the solve flash from replaying every frame.
        /// </summary>
        private bool built, flashed;
        private float flash;

        /// <summary>
        /// Any name other than red or green, including null (read as an empty string), falls back
        /// to the blue set.
        /// </summary>
        private static void Palette(string name, out Color bright, out Color lampColour)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "red":
                    bright = new Color(1f, 0.28f, 0.2f);
                    lampColour = new Color(1f, 0.35f, 0.25f);
                    return;
                case "green":
                    bright = new Color(0.3f, 1f, 0.42f);
                    lampColour = new Color(0.4f, 1f, 0.5f);
                    return;
                default:
                    bright = new Color(0.2f, 0.78f, 1f);
                    lampColour = new Color(0.35f, 0.7f, 1f);
                    return;
            }
        }

        /// <summary>
        /// The "d" key holds the solve time, so any nonzero value means the board is finished.
        /// </summary>
        private bool Solved
        {
            get { return State.GetLong(K("d"), 0L) != 0L; }
        }

        void Update()
        {
            if (State == null || !State.Valid || Spot == null) return;

            // Until a layout is stored, only the owner writes one; other clients keep returning
            // here until it arrives.
            if (!built)
            {
                if (!Read())
                {
                    if (State.View.IsOwner()) Generate();   // the whole grid is mixed at once
                    return;
                }

                // Set before Build so a throwing Build is not retried each frame; board stays null
                // and nothing is animated.
                built = true;
                try { Build(); }
                catch (Exception e)
                {
                    board = null;
                    Host.Log.LogWarning("IT dung circuit " + Id + ": " + e);
                }
            }

            // Read every frame so swaps made by other players show up here.
            Read();
            if (board == null) return;

            Animate();
        }

        // Pieces are named left-to-right, top-to-bottom (tl, tm, tr, ml, c, mr, bl, bm, br):
        // piece k is at cell Array.IndexOf(arrangement, k).
        private bool Read()
        {
            return RunePuzzle.ParseInto(State.GetString(K("b"), ""), arrangement);
        }

        /// <summary>
        /// Counts pieces already in their own cell; for example {1,0,2,3,4,5,6,7,8} gives 7.
        /// </summary>
        private static int InPlace(int[] a)
        {
            int n = 0;
            for (int i = 0; i < Cells; i++) if (a[i] == i) n++;
            return n;
        }

        // Mixed so that only a piece or two is already in place.
        private void Generate()
        {
            int[] a = RunePuzzle.Shuffled();
            // Reshuffles up to 400 times while more than two pieces are in place; if every try
            // fails, the last shuffle is kept as it is.
            for (int tries = 0; tries < 400 && InPlace(a) > 2; tries++)
                a = RunePuzzle.Shuffled();

            State.Set(K("b"), RunePuzzle.Join(a));
            Host.Log.LogInfo("IT dung circuit " + Id + ": the board is mixed as " + RunePuzzle.Join(a) + ".");
        }

        // --  reading and drawing  ------------------------------------------------

        private static Vector3 CellPos(int cell)
        {
            // Cell 0 maps to (1, 1), cell 4 to (0, 0) and cell 8 to (-1, -1). Seen from +z, where
            // the pictures face, larger x lies on the viewer's left, so cell 0 shows at the top
            // left.
            return new Vector3((1 - cell % 3) * Pitch, (1 - cell / 3) * Pitch, -0.15f);
        }

        private static Texture2D Load(string tile)
        {
            // Returns null when no embedded picture has this name, which Build treats as a missing
            // asset.
            using (Stream stream = typeof(CircuitPuzzle).Assembly.GetManifestResourceStream("ImmersiveTrader.Dungeons.assets.circuit_" + tile + ".png"))
            {
                if (stream == null) return null;
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    // LoadImage replaces the 2x2 placeholder with the image's own size; mipmaps
                    // are on so trilinear filtering has levels to blend.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "IT dung circuit " + tile };
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Trilinear;
                    texture.anisoLevel = 4;
                    ImageConversion.LoadImage(texture, buffer.ToArray());
                    return texture;
                }
            }
        }

        private void Build()
        {
            Transform puzzle = base.transform.parent != null ? base.transform.parent : base.transform;
            // When the spot names a mover that exists, the board is parented to it so it travels
            // with that object.
            if (Spot.With.Length > 0 && Movers != null && Movers.TryGetValue(Spot.With, out Mover holder)) puzzle = holder.transform;

            Texture2D[] pictureTex = new Texture2D[Cells];
            for (int i = 0; i < Cells; i++)
            {
                pictureTex[i] = Load(Tiles[i]);
                if (pictureTex[i] == null)
                {
                    Host.Log.LogWarning("IT dung circuit " + Id + ": the picture of the piece " + Tiles[i] + " is not in the DLL, the board is not made.");
                    // Returns with board still null, so Update never animates; textures already
                    // loaded stay in the list for OnDestroy.
                    return;
                }
                textures.Add(pictureTex[i]);
            }

            Palette(Spot.Colour, out bright, out Color lampColour);

            Texture2D link = Load("link");
            if (link == null)
            {
                Host.Log.LogWarning("IT dung circuit " + Id + ": the picture of the link is not in the DLL, the seams will not glow.");
            }
            else textures.Add(link);

            Material stone = RunePuzzle.Marble();
            Shader white = Shader.Find("Sprites/Default");

            Transform puzzleRoot = new GameObject("CircuitBoard").transform;
            puzzleRoot.SetParent(puzzle, false);
            puzzleRoot.localPosition = Spot.Position;
            puzzleRoot.localRotation = Spot.Rotation;

            // With Drop 0 the slab runs from -0.2 to 1.9, so it is 2.1 high with its centre at
            // 0.85; it is at least 0.6 deep and sits behind WallZ.
            float y1 = 1.9f, y0 = -Spot.Drop - 0.2f, d = Mathf.Max(0.6f, Spot.Depth);
            if (Spot.Backing)
                RunePuzzle.MakeSlab(puzzleRoot, new Vector3(3.6f, y1 - y0, d), new Vector3(0, (y1 + y0) / 2f, WallZ - d / 2f), stone);

            for (int piece = 0; piece < Cells; piece++)
            {
                // Each block is indexed by its piece and placed at that piece's current cell, so
                // later swaps only change where Animate moves it.
                int cell = Array.IndexOf(arrangement, piece);

                GameObject block = RunePuzzle.MakeBlock(puzzleRoot, "Block" + Tiles[piece], CellPos(cell), stone);
                blocks[piece] = block.transform;

                GameObject pictureQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(pictureQuad.GetComponent<Collider>());
                pictureQuad.name = "Circuit";
                pictureQuad.transform.SetParent(block.transform, false);
                // Turned around Y so the picture faces +z, the side the held block moves toward,
                // and lifted just off the block face.
                pictureQuad.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                pictureQuad.transform.localPosition = new Vector3(0f, 0f, Lift);
                pictureQuads[piece] = pictureQuad.transform;
                pictureQuad.transform.localScale = new Vector3(Face, Face, 1f);
                Material pictureMat = new Material(white) { mainTexture = pictureTex[piece], color = Dim, name = "IT dung circuit block" };
                pictureQuad.GetComponent<Renderer>().sharedMaterial = pictureMat;
                marks[piece] = pictureMat;

                // A copy is needed because the lambdas below would otherwise all share the single
                // loop variable and see its final value.
                int held = piece;
                Use.On(block, Host.T("Circuit block"), () => HoverText(held), (Humanoid user) =>
                {
                    Press(held, user);
                    return true;
                }, null);
            }

            // the seams: one quad per line, shown while both its cells hold their real pieces
            if (link != null)
            {
                for (int l = 0; l < Pairs.Length; l++)
                {
                    GameObject strip = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    UnityEngine.Object.Destroy(strip.GetComponent<Collider>());
                    strip.name = "CircuitLink";
                    strip.transform.SetParent(puzzleRoot, false);
                    // The strip sits midway between its two cells and is turned 90 degrees for
                    // column pairs; it starts fully transparent and hidden until Animate fades it
                    // in.
                    Vector3 mid = (CellPos(Pairs[l][0]) + CellPos(Pairs[l][1])) / 2f;
                    strip.transform.localPosition = new Vector3(mid.x, mid.y, -0.28f);
                    strip.transform.localRotation = Quaternion.Euler(0f, 180f, Pairs[l][2] == 1 ? 90f : 0f);
                    strip.transform.localScale = new Vector3(0.352f, 0.22f, 1f);
                    Material seamMat = new Material(white) { mainTexture = link, color = new Color(bright.r, bright.g, bright.b, 0f), name = "IT dung circuit link" };
                    strip.GetComponent<Renderer>().sharedMaterial = seamMat;
                    strip.SetActive(false);
                    linkQuads[l] = strip;
                    linkMarks[l] = seamMat;
                }
            }

            lamp = new GameObject("CircuitLight").AddComponent<Light>();
            lamp.transform.SetParent(puzzleRoot, false);
            lamp.transform.localPosition = new Vector3(0f, 0.6f, 2.2f);
            lamp.type = LightType.Point;
            lamp.color = lampColour;
            lamp.range = 9f;
            // Starts dark; Animate sets its brightness from how many pieces are in place and from
            // the flash.
            lamp.intensity = 0f;
            lamp.shadows = LightShadows.None;
            board = puzzleRoot;
        }

        private string HoverText(int piece)
        {
            if (Solved) return "";
            // The stored value is the held cell plus one, so 0 decodes to -1.
            int held = State.GetInt(K("s"), 0) - 1;                       // -1 = empty-handed
            int cell = Array.IndexOf(arrangement, piece);
            if (held < 0) return Host.T("Take the block");
            if (held == cell) return Host.T("Put the block down");
            if (!RunePuzzle.Adjacent(held, cell)) return Host.T("Only a neighbour can be swapped");
            return Host.T("Swap with the block you hold");
        }

        /// <summary>
        /// Prefixes each key with this puzzle's Id so several puzzles can share one room state.
        /// </summary>
        private string K(string what) { return State.K(Id, what); }

        //   - a pick with nothing held TAKES the block (cell+1 in the state);
        //   - a pick on the held block's own cell PUTS IT DOWN;
        //   - a pick on a NEIGHBOUR of the held cell SWAPS the two blocks; anywhere else
        //     says so.
        // The arrangement is zero-based, the held value is one-based so 0 means nothing held.
        private void Press(int piece, Humanoid user)
        {
            if (Solved) return;
            // Used only to place the sound; falls back to this object when the block was never
            // built.
            Vector3 block = blocks[piece] != null ? blocks[piece].position : base.transform.position;
            int cell = Array.IndexOf(arrangement, piece);
            int held = State.GetInt(K("s"), 0) - 1;

            if (held < 0)
            {
                State.Set(K("s"), cell + 1);
                Fx.Play("sfx_rock_hit", block, Quaternion.identity, 2f, 1f, null);
                return;
            }
            if (held == cell)
            {
                State.Set(K("s"), 0);                                     // put the block back down
                return;
            }
            if (!RunePuzzle.Adjacent(held, cell))
            {
                user.Message(MessageHud.MessageType.Center, Host.T("Only neighbouring blocks can be swapped."));
                return;
            }

            // Works on a copy so the local layout changes only when the new state is read back;
            // for example, holding cell 4 and picking cell 5 exchanges the pieces in cells 4 and
            // 5.
            int[] next = (int[])arrangement.Clone();
            int t = next[held]; next[held] = next[cell]; next[cell] = t;
            State.Set(K("b"), RunePuzzle.Join(next));
            // A swap always ends with empty hands.
            State.Set(K("s"), 0);
            Fx.Play("sfx_rock_hit", block, Quaternion.identity, 2f, 1f, null);

            // Only the client that makes the final swap stamps the time and opens the movers.
            if (InPlace(next) == Cells)
            {
                State.Set(K("d"), RoomState.Now());
                if (Spot != null && !string.IsNullOrEmpty(Spot.Open)) Mover.OpenSpec(Spot.Open, Movers);
            }
        }

        // -- appearance  --------------------------------------------------------

        // Every frame: the held block stands out of the board, a block in its own cell lights
        // up (and the seams with it), and a finished board flashes once.
        private void Animate()
        {
            float dt = Time.deltaTime;
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 3f);
            bool done = Solved;
            // A finished board treats nothing as held, so no block stays raised.
            int held = done ? -1 : State.GetInt(K("s"), 0) - 1;

            float solvedness = 0f;
            for (int piece = 0; piece < Cells; piece++)
            {
                Transform block = blocks[piece];
                if (block == null) continue;
                // Reset every frame to keep the picture on the block face.
                if (pictureQuads[piece] != null) pictureQuads[piece].localPosition = new Vector3(0f, 0f, Lift);

                int cell = Array.IndexOf(arrangement, piece);

                // Blocks move at 5 units per second, so a held block rises 0.22 toward the viewer
                // in about 0.04 s.
                Vector3 want = CellPos(cell) + (cell == held ? new Vector3(0f, 0f, 0.22f) : Vector3.zero);
                block.localPosition = Vector3.MoveTowards(block.localPosition, want, 5f * dt);

                // Takes 0.35 s to go fully lit or fully dim.
                right[piece] = Mathf.MoveTowards(right[piece], cell == piece ? 1f : 0f, dt / 0.35f);
                solvedness += right[piece];
                Color colour = Color.Lerp(Dim, new Color(bright.r * pulse, bright.g * pulse, bright.b * pulse), right[piece]);
                if (cell == held) colour = Color.Lerp(colour, new Color(0.8f, 0.95f, 1f), 0.85f);   // held: pale ice
                marks[piece].color = Color.Lerp(colour, Color.white, flash * 0.75f);
            }

            for (int link = 0; link < Pairs.Length; link++)
            {
                var strip = linkQuads[link];
                if (strip == null) continue;
                bool both = arrangement[Pairs[link][0]] == Pairs[link][0] && arrangement[Pairs[link][1]] == Pairs[link][1];
                // A seam touching the held cell is turned off even if both of its pieces are in
                // place.
                if (Pairs[link][0] == held || Pairs[link][1] == held) both = false;
                linkLevel[link] = Mathf.MoveTowards(linkLevel[link], both ? 1f : 0f, dt / 0.25f);
                bool on = linkLevel[link] > 0.01f;
                // Only toggles the object when the state really changes, so a fully faded seam is
                // hidden rather than drawn at zero alpha.
                if (strip.activeSelf != on) strip.SetActive(on);
                if (on)
                {
                    Color c = Color.Lerp(bright, Color.white, flash * 0.75f);
                    linkMarks[link].color = new Color(c.r, c.g, c.b, linkLevel[link] * Mathf.Clamp01(0.8f + 0.2f * pulse + flash));
                }
            }

            if (done && !flashed)
            {
                flashed = true;
                // a late copy does not replay a moment that is long over
                if (RoomState.Since(State.GetLong(K("d"), 0L)) < 6d)
                    Flash();
            }
            else if (!done) flashed = false;

            // A flash of 1 fades to 0 over FlashSeconds.
            flash = Mathf.MoveTowards(flash, 0f, dt / FlashSeconds);
            // solvedness runs from 0 to 9; all nine lit at full pulse gives 1.4, and a fresh flash
            // adds 7.
            if (lamp != null) lamp.intensity = solvedness / 9f * 1.4f * pulse + flash * 7f;
        }

        private void Flash()
        {
            // The effects play 0.6 in front of the board's centre, on the side the blocks rise
            // toward.
            Vector3 p = board.TransformPoint(new Vector3(0f, 0f, 0.6f));
            Fx.Play("fx_lightningweapon_hit", p, Quaternion.identity, 4f, 2f, null);
            Fx.Play("sfx_weapons_lightning_impact", p, Quaternion.identity, 4f, 1f, null);
            flash = 1f;
        }

        /// <summary>
        /// These materials and textures are made with new at runtime and belong to no GameObject,
        /// so they are destroyed here with the puzzle.
        /// </summary>
        void OnDestroy()
        {
            foreach (Material m in marks)
            {
                if (m != null) UnityEngine.Object.Destroy(m);
            }
            foreach (Material m in linkMarks)
            {
                if (m != null) UnityEngine.Object.Destroy(m);
            }
            foreach (Texture2D t in textures)
            {
                if (t != null) UnityEngine.Object.Destroy(t);
            }
        }
    }
}
