/*
 * Builds a wall of rune quads from a text and fades them, with two optional side lamps, between
 * dark and a glow colour as the wall's lit condition changes. Make turns the text into a list of
 * runes, with null for each space, and stores it with the size. Start then lays out one quad per
 * rune, drawing each distinct rune once into a texture with Glyph, and creates the lamps. Update
 * eases one shared brightness toward Lit every frame and applies it to every rune material and
 * lamp.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A wall of carved runes (the template's text) that glows once its torch puzzle is solved, once the
    /// mob group under its dead key has fallen, or always; lamps before it light with it.
    /// </summary>
    public sealed class RuneWall : MonoBehaviour
    {
        /// <summary>
        /// The room sets these after Make. Start reads Ring and Lamps only once, on the first
        /// frame, while Lit and Update read State, DeadKey, AlwaysLit and both colours every frame,
        /// so those can still change later.
        /// </summary>
        internal RoomState State;
        internal string DeadKey = "";
        internal bool Ring, Lamps = true, AlwaysLit;
        internal Color Glow = new Color(0.35f, 0.75f, 1f, 1f);
        internal Color LampColor = new Color(0.45f, 0.75f, 1f);

        private TorchPuzzle puzzle;
        private readonly List<Material> runes = new List<Material>();
        private readonly List<Light> lamps = new List<Light>();
        /// <summary>
        /// lit is the brightness from 0 (dark) to 1 (full Glow) that Update eases toward Lit; width
        /// and height are the sizes given to Make.
        /// </summary>
        private float lit, width, height;
        /// <summary>
        /// One entry per carved rune in text order, with null for each whitespace character; a null
        /// keeps its place in the layout but draws nothing.
        /// </summary>
        private List<string> marks;

        // Each rune as strokes in a unit square (x right, y up), drawn as lines.
        private static readonly Dictionary<string, float[]> Strokes = new Dictionary<string, float[]>
        {
            ["f"] = new[] { .3f, 0, .3f, 1, .3f, .7f, .75f, .95f, .3f, .45f, .75f, .7f },
            ["u"] = new[] { .3f, 0, .3f, 1, .3f, 1, .7f, .7f, .7f, .7f, .7f, 0 },
            ["th"] = new[] { .3f, 0, .3f, 1, .3f, .75f, .7f, .5f, .7f, .5f, .3f, .25f },
            ["a"] = new[] { .3f, 0, .3f, 1, .3f, .9f, .7f, .7f, .3f, .65f, .7f, .45f },
            ["r"] = new[] { .3f, 0, .3f, 1, .3f, 1, .7f, .75f, .7f, .75f, .3f, .5f, .3f, .5f, .7f, 0 },
            ["k"] = new[] { .65f, 1, .3f, .5f, .3f, .5f, .65f, 0 },
            ["g"] = new[] { .2f, 1, .8f, 0, .8f, 1, .2f, 0 },
            ["w"] = new[] { .3f, 0, .3f, 1, .3f, 1, .7f, .8f, .7f, .8f, .3f, .6f },
            ["h"] = new[] { .25f, 0, .25f, 1, .75f, 0, .75f, 1, .25f, .65f, .75f, .35f },
            ["n"] = new[] { .5f, 0, .5f, 1, .3f, .65f, .7f, .35f },
            ["i"] = new[] { .5f, 0, .5f, 1 },
            ["j"] = new[] { .3f, .8f, .45f, .5f, .45f, .5f, .3f, .2f, .7f, .8f, .55f, .5f, .55f, .5f, .7f, .2f },
            ["p"] = new[] { .3f, 0, .3f, 1, .3f, 1, .7f, .8f, .3f, 0, .7f, .2f },
            ["z"] = new[] { .5f, 0, .5f, 1, .5f, .6f, .2f, 1, .5f, .6f, .8f, 1 },
            ["s"] = new[] { .7f, 1, .3f, .6f, .3f, .6f, .7f, .4f, .7f, .4f, .3f, 0 },
            ["t"] = new[] { .5f, 0, .5f, 1, .5f, 1, .2f, .7f, .5f, 1, .8f, .7f },
            ["b"] = new[] { .3f, 0, .3f, 1, .3f, 1, .7f, .75f, .7f, .75f, .3f, .5f, .3f, .5f, .7f, .25f, .7f, .25f, .3f, 0 },
            ["e"] = new[] { .25f, 0, .25f, 1, .25f, 1, .5f, .7f, .5f, .7f, .75f, 1, .75f, 1, .75f, 0 },
            ["m"] = new[] { .25f, 0, .25f, 1, .75f, 0, .75f, 1, .25f, 1, .75f, .55f, .75f, 1, .25f, .55f },
            ["l"] = new[] { .35f, 0, .35f, 1, .35f, 1, .7f, .7f },
            ["ng"] = new[] { .5f, .9f, .8f, .5f, .8f, .5f, .5f, .1f, .5f, .1f, .2f, .5f, .2f, .5f, .5f, .9f },
            ["d"] = new[] { .2f, 0, .2f, 1, .8f, 0, .8f, 1, .2f, 1, .8f, 0, .2f, 0, .8f, 1 },
            ["o"] = new[] { .2f, 0, .5f, .45f, .8f, 0, .5f, .45f, .5f, .45f, .25f, .7f, .25f, .7f, .5f, 1, .5f, 1, .75f, .7f, .75f, .7f, .5f, .45f },
        };

        /// <summary>A rune as white strokes on a clear square texture of the given size; an unknown rune is a plain stave.</summary>
        internal static Texture2D Glyph(string rune, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "IT rune " + rune };
            var pixels = new Color32[size * size];
            // A null rune, or one with no stroke table (for example from an accented letter), is
            // drawn with the strokes of i.
            float[] s = Strokes.TryGetValue(rune ?? "", out float[] known) ? known : Strokes["i"];
            // Stroke half-thickness in pixels: 3.84 for the 64-pixel glyphs Start asks for.
            float width = size * 0.06f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The pixel's centre in the unit square, with y up to match the stroke table,
                    // since row 0 of SetPixels32 is the bottom of the texture.
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f) / size;
                    float best = float.MaxValue;
                    // Reads four numbers per stroke (x1, y1, x2, y2); a leftover of fewer than
                    // four numbers at the end is ignored.
                    for (int i = 0; i + 3 < s.Length; i += 4)
                    {
                        // Heights are squeezed into 0.1 to 0.9 so every rune leaves a margin at
                        // top and bottom; x is used as given.
                        Vector2 a = new Vector2(s[i], s[i + 1] * 0.8f + 0.1f), b = new Vector2(s[i + 2], s[i + 3] * 0.8f + 0.1f);
                        Vector2 ab = b - a;
                        // t is where the pixel projects onto the stroke, clamped to the stroke's
                        // ends. A stroke of zero length counts as the single point a.
                        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                        best = Mathf.Min(best, (p - (a + ab * t)).magnitude * size);
                    }
                    // Alpha is full within width pixels of a stroke and zero beyond width + 1,
                    // with a linear one-pixel edge between. At size 64, a pixel 4.34 pixels away
                    // gets 255 × 0.5, stored as 127.
                    byte alpha = (byte)(255f * Mathf.Clamp01(width - best + 1f));
                    pixels[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        // The rune a letter of the text is carved as.
        private static string RuneOf(string text, ref int i)
        {
            // The two letters are tested together first, so th and ng each become one rune. In
            // that case i is moved onto the second letter and the caller's loop step moves past
            // it. For example, thing gives th, i, ng.
            char c = char.ToLowerInvariant(text[i]);
            string two = i + 1 < text.Length ? text.Substring(i, 2).ToLowerInvariant() : "";
            if (two == "th" || two == "ng") { i++; return two; }
            switch (c)
            {
                // Letters with no stroke table of their own are carved as other runes. x becomes
                // ks, which Make splits into two runes, and any other letter is returned
                // lower-cased as it stands.
                case 'c': case 'q': return "k";
                case 'v': return "w";
                case 'x': return "ks";
                case 'y': return "j";
                default: return c.ToString();
            }
        }

        /// <summary>Puts a rune wall w wide and h high on the parent, carved with the text (runes, spaces kept).</summary>
        internal static RuneWall Make(Transform parent, Vector3 position, Quaternion rotation, TorchPuzzle puzzle, float w, float h, string text)
        {
            // Only creates the object and parses the text; the quads and lamps come in Start,
            // after the caller has set the fields.
            var go = new GameObject("RuneWall");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            RuneWall wall = go.AddComponent<RuneWall>();
            wall.puzzle = puzzle;
            var marks = new List<string>();
            for (int i = 0; text != null && i < text.Length; i++)
            {
                // Whitespace keeps a gap, and other non-letters such as digits and punctuation are
                // dropped; a null text gives no marks. For example, "Ox eye" gives o, k, s, null,
                // e, j, e: seven marks.
                if (char.IsWhiteSpace(text[i])) { marks.Add(null); continue; }
                if (!char.IsLetter(text[i])) continue;
                string r = RuneOf(text, ref i);
                if (r == "ks") { marks.Add("k"); marks.Add("s"); } else marks.Add(r);
            }
            wall.marks = marks; wall.width = w; wall.height = h;
            return wall;
        }

        // Carved on the first frame, once the room has set Ring and Lamps.
        private void Start()
        {
            float w = width, h = height;
            Shader shader = Shader.Find("Sprites/Default");
            // Every mark, a gap included, gets a square cell no taller than 80% of h and small
            // enough for all marks to fit across w. For example, w 4, h 2 and 10 marks give
            // min(1.6, 0.4) = 0.4.
            float cell = marks.Count > 0 ? Mathf.Min(h * 0.8f, w / marks.Count) : h;
            // Each distinct rune is drawn once and its texture shared, but every quad gets its own
            // material.
            var glyphs = new Dictionary<string, Texture2D>();
            for (int i = 0; i < marks.Count; i++)
            {
                if (marks[i] == null) continue;
                if (!glyphs.TryGetValue(marks[i], out Texture2D tex)) glyphs[marks[i]] = tex = Glyph(marks[i], 64);
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = "Rune_" + marks[i];
                // The quad's collider is removed so the runes never block anything.
                Destroy(quad.GetComponent<Collider>());
                quad.transform.SetParent(transform, false);
                quad.transform.localScale = new Vector3(cell, cell, 1f);
                // In a ring only h matters: the first mark sits at the top and the rest follow at
                // equal angles on a circle of radius h/2 − cell/2 around mid height. In a row the
                // marks are centred on x 0 at mid height, 0.02 in front of the wall; 10 cells of
                // 0.4 run from x −1.8 to 1.8.
                quad.transform.localPosition = Ring
                    ? new Vector3(Mathf.Sin(i * Mathf.PI * 2f / marks.Count), Mathf.Cos(i * Mathf.PI * 2f / marks.Count), 0f) * (h * 0.5f - cell * 0.5f) + Vector3.up * h * 0.5f
                    : new Vector3((i + 0.5f) * cell - marks.Count * cell * 0.5f, h * 0.5f, -0.02f);
                // The quad faces the room, away from the wall behind it.
                quad.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                // Starts black; Update sets the tint every frame, and with this shader the tint
                // colours the white strokes while keeping their alpha.
                var mat = new Material(shader) { mainTexture = tex, color = Color.black };
                quad.GetComponent<Renderer>().sharedMaterial = mat;
                runes.Add(mat);
            }
            // Without lamps the lamps list stays empty and Update only recolours runes.
            if (!Lamps) return;
            for (int side = -1; side <= 1; side += 2)
            {
                var lamp = new GameObject("RuneLamp").AddComponent<Light>();
                lamp.transform.SetParent(transform, false);
                // One lamp at each side edge of the wall, at mid height and 0.8 in front of it.
                lamp.transform.localPosition = new Vector3(side * w * 0.5f, h * 0.5f, -0.8f);
                lamp.type = LightType.Point;
                // The range is 60% of the width, but never less than 4.
                lamp.range = Mathf.Max(4f, w * 0.6f);
                lamp.intensity = 0f;
                lamps.Add(lamp);
            }
        }

        /// <summary>Whether the runes shine: always, by the puzzle, or by the dead group.</summary>
        internal bool Lit => AlwaysLit || (puzzle != null && puzzle.Solved)
            || (State != null && DeadKey.Length > 0 && State.GetInt(State.K(DeadKey, "dead")) == 1);

        private void Update()
        {
            // Moves toward 1 or 0 at 1/1.5 per second, so a full fade either way takes 1.5
            // seconds. A change of Lit midway turns the fade back from where it is.
            lit = Mathf.MoveTowards(lit, Lit ? 1f : 0f, Time.deltaTime / 1.5f);
            Color shade = Color.Lerp(new Color(0.08f, 0.08f, 0.1f, 1f), Glow, lit);
            foreach (Material m in runes) if (m != null) m.color = shade;
            // The lamp colour is set every frame so changes to LampColor show. Intensity peaks at
            // 1.6, and a lamp at exactly 0 is switched off.
            foreach (Light l in lamps) if (l != null) { l.color = LampColor; l.intensity = 1.6f * lit; l.enabled = lit > 0f; }
        }
    }
}
