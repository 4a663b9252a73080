using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests
{
    // The little compass at the top of the screen. It comes up while the quest you follow points
    // somewhere, turns to say which way that somewhere is, and says how far off it is. The dial is a
    // vegvisir with the eight winds round it, the case is copper, and the pointer is a gilt wedge.
    internal sealed class QuestCompass : MonoBehaviour
    {
        private const float Size = 96f;
        private const float Down = 0.15f;   // how far below the top of the screen the middle sits, as a share of its height

        private static readonly string[] Winds = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        private static readonly Color RoseTint = new Color(0.85f, 0.62f, 0.4f, 0.22f);

        private int written = -1;
        private readonly Vector3[] corners = new Vector3[4];

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;
        internal static ConfigEntry<float> Scale;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Visual", "QuestCompass", true,
                new ConfigDescription("The compass at the top of the screen that shows the way to the circle of the quest you follow. Off: no compass.", null, ConfigLayout.Attr(46, false)));
            OffsetX = cfg.Bind("Visual", "QuestCompass - OffsetX", 0f,
                new ConfigDescription("Moves the compass sideways from its place in the middle of the screen (negative is left).", null, ConfigLayout.Attr(45, false)));
            OffsetY = cfg.Bind("Visual", "QuestCompass - OffsetY", 0f,
                new ConfigDescription("Moves the compass up or down from its place under the top of the screen (negative is down).", null, ConfigLayout.Attr(44, false)));
            Scale = cfg.Bind("Visual", "QuestCompass - Scale", 1f,
                new ConfigDescription("The size of the compass: 1 is its own size, 0.5 half of it, 2 twice.", new AcceptableValueRange<float>(0.5f, 2f), ConfigLayout.Attr(43, false)));
        }

        private static QuestCompass shown;

        internal static void Point(Vector3? centre, float r)
        {
            // Hidden when there is no circle, nowhere to hang or the option is off. With the
            // config not yet bound, Enabled is null and the compass counts as on.
            if (centre == null || Home() == null || (Enabled != null && !Enabled.Value))
            {
                if (shown) shown.gameObject.SetActive(false);
                return;
            }
            if (!shown) shown = Make();
            shown.target = centre.Value;
            shown.radius = r;
            if (!shown.gameObject.activeSelf)
            {
                shown.gameObject.SetActive(true);
                // Turned at once on showing, since LateUpdate would first draw it with the last
                // frame's rotation.
                shown.Turn();   // never a frame pointing the old way
            }
        }

        // Where to hang: the game's HUD root when there is one, otherwise Jotunn's front GUI canvas.
        private static Transform Home()
        {
            if (Hud.instance != null && Hud.instance.m_rootObject != null) return Hud.instance.m_rootObject.transform;
            return GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
        }

        // Builds the compass: a round masked ground dressed like the hotbar's slots, the turning dial
        // with the vegvisir and the winds, the copper rim, the quest pin, the pointer and the distance.
        private static QuestCompass Make()
        {
            Vector2 top = new Vector2(0.5f, 1f), mid = new Vector2(0.5f, 0.5f);
            RectTransform box = QuestUi.Rect("IT_QuestCompass", Home(), top, mid, new Vector2(0f, -153.6f), new Vector2(Size, Size));
            QuestCompass compass = box.gameObject.AddComponent<QuestCompass>();
            compass.rect = box;

            // The ground is 0.84 of the compass (80.64 of 96) and masks what is under it to the
            // disc. The slot picture behind it is larger (144), so only a round cut of it shows.
            RectTransform ground = QuestUi.Rect("ground", box, mid, mid, Vector2.zero, new Vector2(80.64f, 80.64f));
            Image round = ground.gameObject.AddComponent<Image>();
            round.sprite = Disc();
            round.raycastTarget = false;
            ground.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            Image slot = QuestUi.Rect("slot", ground, mid, mid, Vector2.zero, new Vector2(144f, 144f)).gameObject.AddComponent<Image>();
            slot.raycastTarget = false;
            Dress(slot);

            compass.dial = QuestUi.Rect("dial", box, mid, mid, Vector2.zero, new Vector2(Size, Size));
            Image vegvisir = QuestUi.Rect("vegvisir", compass.dial, mid, mid, Vector2.zero, new Vector2(74.88f, 74.88f)).gameObject.AddComponent<Image>();
            vegvisir.sprite = Rose();
            vegvisir.color = RoseTint;
            vegvisir.raycastTarget = false;
            // Wind i sits i*45 degrees clockwise from the top, since x takes the sine and y the
            // cosine. Each label is turned by the same amount so it reads outward from the middle.
            for (int i = 0; i < Winds.Length; i++)
            {
                bool cardinal = i % 2 == 0;
                float angle = i * 45f * Mathf.Deg2Rad;
                // Cardinal letters sit a little further in (32.16 units) than the smaller
                // half-winds (33.12), as they are larger. N alone is gold.
                Vector2 at = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * (Size * (cardinal ? 0.335f : 0.345f));
                Write(Winds[i], compass.dial, mid, mid, at, new Vector2(40f, 24f), cardinal ? 15f : 10.5f,
                    i == 0 ? QuestUi.HudGold : QuestUi.HudBeige, out Text _).localRotation = Quaternion.Euler(0f, 0f, -i * 45f);
            }

            // Added after the dial, so the rim is drawn over the letters and the vegvisir. The
            // pin, pointer and distance come after it, so they are drawn on top of the rim.
            Image copper = QuestUi.Rect("copper", box, mid, mid, Vector2.zero, new Vector2(Size, Size)).gameObject.AddComponent<Image>();
            copper.sprite = Rim();
            copper.raycastTarget = false;

            compass.quest = QuestUi.Rect("quest", box, mid, mid, Vector2.zero, new Vector2(Size, Size));
            // The pin hangs from the top edge of the quest layer and pokes 14 units above it.
            // Turning that layer carries the pin around the rim.
            Image pin = QuestUi.Rect("mark", compass.quest, top, top, new Vector2(0f, 14.016f), new Vector2(24f, 34.56f)).gameObject.AddComponent<Image>();
            pin.sprite = Mark();
            pin.raycastTarget = false;

            compass.arrow = QuestUi.Rect("arrow", box, mid, mid, Vector2.zero, new Vector2(48f, 48f));
            Image point = compass.arrow.gameObject.AddComponent<Image>();
            point.raycastTarget = false;
            point.sprite = Wedge();
            point.color = Color.white;
            point.preserveAspect = true;

            // Pivot at its top and anchor at the compass's bottom, so the distance hangs just
            // below the compass.
            RectTransform distance = Write("", box, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, -16.32f), new Vector2(200f, 28f), 19f, QuestUi.HudBeige, out Text plain);
            compass.metres = distance.GetComponent<TMP_Text>();
            compass.metresPlain = plain;
            return compass;
        }

        private static Sprite disc, rim, wedge, rose;

        // The pointer: a little gilt wedge with its tip at the top, drawn with a dark edge.
        private static Sprite Wedge()
        {
            if (wedge != null) return wedge;
            Color light = new Color(1f, 0.95f, 0.78f), shade = new Color(0.16f, 0.11f, 0.05f);
            Vector2[] shape = { new Vector2(0f, 0.92f), new Vector2(0.6f, -0.8f), new Vector2(0f, -0.4f), new Vector2(-0.6f, -0.8f) };
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // p runs from -1 to 1 across the texture. One unit is 128 pixels, hence the
                    // factor below.
                    Vector2 p = new Vector2((x + 0.5f) / 256f * 2f - 1f, (y + 0.5f) / 256f * 2f - 1f);
                    bool inside = false; float d = float.MaxValue;
                    // An even-odd crossing test for inside, and in the same pass the distance to
                    // the nearest of the four edges.
                    for (int i = 0, j = shape.Length - 1; i < shape.Length; j = i++)
                    {
                        Vector2 a = shape[i], b = shape[j];
                        if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                        Vector2 e = b - a;
                        float h = Mathf.Clamp01(Vector2.Dot(p - a, e) / e.sqrMagnitude);
                        d = Mathf.Min(d, (p - a - e * h).magnitude);
                    }
                    float f = (inside ? d : -d) * 256f * 0.5f;          // distance to the edge in texture pixels
                    // The outermost 7 pixels are the dark edge, and over the next 3 the colour
                    // blends to gilt. Alpha fades over about one pixel at the outline, so the edge
                    // is smoothed.
                    Color c = Color.Lerp(shade, light, Mathf.Clamp01((f - 7f) / 3f)); c.a = Mathf.Clamp01(f + 0.5f);
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            return wedge = Sprite.Create(t, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
        }

        // The vegvisir: eight strokes, each cardinal one with two barbs and a cross bar, the north
        // stroke with its barbs further out and two cross bars. Drawn white; the image tints it.
        private static Sprite Rose()
        {
            if (rose != null) return rose;
            List<Vector4> lines = new List<Vector4>();
            void Line(Vector2 a, Vector2 b) { lines.Add(new Vector4(a.x, a.y, b.x, b.y)); }
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
                Vector2 side = new Vector2(dir.y, -dir.x);
                bool cardinal = i % 2 == 0;
                float r = cardinal ? 0.72f : 0.52f;
                // Stroke ends are in texture pixels from the middle: r*120 gives 86.4 for a
                // cardinal stroke and 62.4 for the others. Each stroke starts 14.4 out, just past
                // the middle ring.
                Line(dir * 14.4f, dir * (r * 120f));
                if (i == 0)       // north: barbs further out and two cross bars
                {
                    Line(dir * ((r - 0.22f) * 120f), (dir * r + side * 0.17f) * 120f);
                    Line(dir * ((r - 0.22f) * 120f), (dir * r - side * 0.17f) * 120f);
                    Line((dir * 0.30f - side * 0.11f) * 120f, (dir * 0.30f + side * 0.11f) * 120f);
                    Line((dir * 0.42f - side * 0.11f) * 120f, (dir * 0.42f + side * 0.11f) * 120f);
                }
                else if (cardinal)
                {
                    Line(dir * ((r - 0.18f) * 120f), (dir * r + side * 0.14f) * 120f);
                    Line(dir * ((r - 0.18f) * 120f), (dir * r - side * 0.14f) * 120f);
                    Line((dir * 0.36f - side * 0.1f) * 120f, (dir * 0.36f + side * 0.1f) * 120f);
                }
                else Line((dir * r - side * 0.1f) * 120f, (dir * r + side * 0.1f) * 120f);
            }
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    Vector2 p = new Vector2(x - 127.5f, y - 127.5f);
                    float d = Mathf.Abs(p.magnitude - 12f);     // a small ring in the middle, where the strokes meet
                    foreach (Vector4 l in lines)
                    {
                        Vector2 a = new Vector2(l.x, l.y), sp = new Vector2(l.z, l.w) - a, h = p - a;
                        float k = Mathf.Clamp01(Vector2.Dot(h, sp) / Mathf.Max(sp.sqrMagnitude, 0.0001f));
                        d = Mathf.Min(d, (h - sp * k).magnitude);
                    }
                    // Strokes are fully opaque up to 4 pixels from their line and fade out by 5,
                    // about 8 pixels wide.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(5f - d)));
                }
            t.Apply();
            return rose = Sprite.Create(t, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
        }

        // A plain white disc with a soft edge, used as the mask of the compass's ground.
        private static Sprite Disc()
        {
            if (disc != null) return disc;
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(127.5f, 127.5f));
                    // A radius of 127 pixels with a one-pixel soft edge, so the mask's outline is
                    // not jagged.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(127f - d)));
                }
            t.Apply();
            return disc = Sprite.Create(t, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite mark;

        // The copper rim: a shaded ring lit from the upper left, with 24 raised studs round it, every
        // sixth a larger one.
        private static Sprite Rim()
        {
            if (rim != null) return rim;
            Color copper = new Color(0.72f, 0.45f, 0.22f);
            Vector2 light = new Vector2(-0.6f, 0.8f);
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    Vector2 p = new Vector2(x - 127.5f, y - 127.5f);
                    float d = p.magnitude, ang = Mathf.Atan2(p.y, p.x);
                    float step = Mathf.PI / 12f;                    // 15 degrees apart, 24 of them
                    // k is the nearest stud. Atan2 gives -π to π, so k runs from -12 to 12. The
                    // double modulo keeps negative k in 0..5, so studs below the middle are also
                    // sorted as major or minor correctly.
                    int k = Mathf.RoundToInt(ang / step);
                    bool major = ((k % 6) + 6) % 6 == 0;            // every sixth a larger one
                    float rw = major ? 10.5f : 6.5f;
                    Vector2 c = new Vector2(Mathf.Cos(k * step), Mathf.Sin(k * step)) * 114f;
                    Vector2 h = p - c;
                    float dr = h.magnitude;
                    // The ring covers radii 101 to 127 pixels, and the studs sit on its middle
                    // line at 114.
                    float band = Mathf.Clamp01(127f - d) * Mathf.Clamp01(d - 101f);     // the ring itself
                    float cone = Mathf.Clamp01(rw - dr);                                // the stud
                    float cov = Mathf.Max(band, cone);
                    if (cov <= 0f) { t.SetPixel(x, y, Color.clear); continue; }
                    float across = Mathf.Sin(Mathf.PI * Mathf.Clamp01((d - 101f) / 26f));        // across the ring itself: a slight curve
                    float facing = d > 0.01f ? Vector2.Dot(p / d, light) : 0f;
                    float shade = (0.62f + 0.26f * across) * (0.9f + 0.26f * facing);
                    // Two dark grooves, at 104.5 and 123.5 pixels, mark the ring's inner and outer
                    // edges.
                    shade *= 1f - 0.38f * Mathf.Clamp01(1.6f - Mathf.Abs(d - 104.5f))
                                - 0.38f * Mathf.Clamp01(1.6f - Mathf.Abs(d - 123.5f));
                    if (dr < rw + 1.5f)
                    {
                        float nr = Mathf.Sqrt(Mathf.Clamp01(1f - dr * dr / (rw * rw)));
                        float lit = dr > 0.01f ? Vector2.Dot(h / dr, light) * (1f - nr) : 0f;
                        float raised = (major ? 1.02f : 0.9f) * (0.72f + 0.34f * nr + 0.42f * lit);
                        float feather = Mathf.Clamp01(dr - rw + 1.5f);
                        // Inside a stud it is shaded as a dome lit from the upper left and darkens
                        // near its edge. Just outside a stud, the ring is shaded a little, like a
                        // shadow.
                        shade = dr <= rw ? Mathf.Lerp(raised, raised * 0.6f, Mathf.Clamp01(dr - rw + 1.2f)) : shade * (1f - 0.35f * (1f - feather));
                    }
                    t.SetPixel(x, y, new Color(Mathf.Clamp01(copper.r * shade), Mathf.Clamp01(copper.g * shade), Mathf.Clamp01(copper.b * shade), cov));
                }
            t.Apply();
            return rim = Sprite.Create(t, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
        }

        // The quest pin in gold: a round head on a stem that tapers to its point, shaded top to
        // bottom, with dark marks in the head.
        private static Sprite Mark()
        {
            if (mark != null) return mark;
            Color top = new Color(1f, 0.8f, 0.22f), bottom = new Color(1f, 0.93f, 0.55f), shade = new Color(0.22f, 0.13f, 0.04f);
            float widen = 132f / Mathf.Sqrt(19069.6f);
            Texture2D t = new Texture2D(128, 184, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 184; y++)
                for (int x = 0; x < 128; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f, adx = Mathf.Abs(px - 64f);
                    float bowl = 44f - Vector2.Distance(new Vector2(px, py), new Vector2(64f, 136f));
                    // The stem widens linearly from its point at the bottom (y 4) to the head (y
                    // 136). widen rescales the sideways gap so it is measured roughly square to
                    // the slanted side, keeping the soft edge even.
                    float stem = py >= 4f && py <= 136f ? (40.48f * (py - 4f) / 132f - adx) * widen : -1f;
                    float body = Mathf.Max(bowl, stem);
                    // As in the wedge, the outer 6 to 9 pixels blend from the dark edge to gold.
                    Color c = Color.Lerp(shade, Color.Lerp(top, bottom, Mathf.Clamp01((py - 4f) / 180f)), Mathf.Clamp01((body - 6f) / 3f));
                    float dotr = py >= 128f && py <= 163f ? Mathf.Min(5f + 3.5f * (py - 128f) / 35f - adx, Mathf.Min(py - 128f, 163f - py)) : -1f;
                    float dot = 7f - Vector2.Distance(new Vector2(px, py), new Vector2(64f, 114f));
                    c = Color.Lerp(c, shade, Mathf.Clamp01(Mathf.Max(dotr, dot) + 0.5f));
                    c.a = Mathf.Clamp01(body + 0.5f);
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            return mark = Sprite.Create(t, new Rect(0, 0, 128, 184), new Vector2(0.5f, 0.5f), 100f);
        }

        private void LateUpdate() { Turn(); }

        private RectTransform rect, arrow, dial, quest;
        private TMP_Text metres;
        private Text metresPlain;   // used when no TextMeshPro font is to be had
        private Vector3 target;
        private float radius;
        private bool told;

        // The game's own font, taken from the HUD's hover name, else the shared UI kit's body font.
        private static TMP_FontAsset face;

        private static TMP_FontAsset Face()
        {
            if (face != null) return face;
            try
            {
                // Wrapped in a try, as any failure only leaves face null. Write then falls back to
                // plain UI text.
                TextMeshProUGUI keep = Hud.instance != null ? Hud.instance.m_hoverName : null;
                if (keep != null && keep.font != null) face = keep.font;
                if (face == null) face = ObriNia.UiKit.BodyFont();
            }
            catch (System.Exception) { }
            return face;
        }

        // A line of text: TextMeshPro in the game's font when there is one, a plain UI text otherwise
        // (handed back in plain). Returns the text's box.
        private static RectTransform Write(string text, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 at, Vector2 size,
            float fontSize, Color colour, out Text plain)
        {
            plain = null;
            TMP_FontAsset f = Face();
            if (f == null)
            {
                // When the game's own text is not to be had at all: a plain UI text.
                plain = QuestUi.Label("text", parent, anchor, pivot, at, size, Mathf.RoundToInt(fontSize), colour, TextAnchor.MiddleCenter, true, true);
                plain.text = text;
                plain.raycastTarget = false;
                plain.horizontalOverflow = HorizontalWrapMode.Overflow;
                plain.verticalOverflow = VerticalWrapMode.Overflow;
                return plain.rectTransform;
            }
            RectTransform box = QuestUi.Rect("text", parent, anchor, pivot, at, size);
            TextMeshProUGUI t = QuestUi.Tmp(box.gameObject, f);
            t.fontSize = fontSize;
            t.fontStyle = FontStyles.Bold;
            t.color = colour;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.text = text;

            // A dark outline so the letters read against any background.
            t.outlineWidth = 0.2f;
            t.outlineColor = new Color32(0, 0, 0, 215);
            return box;
        }

        // Dresses the compass's ground like the slots of the game's hotkey bar, or in plain dark
        // when that is not to be had.
        private static void Dress(Image slot)
        {
            HotkeyBar bar = Hud.instance != null ? Hud.instance.m_rootObject.GetComponentInChildren<HotkeyBar>(true) : null;
            Image element = bar != null && bar.m_elementPrefab != null ? bar.m_elementPrefab.GetComponent<Image>() : null;
            // A prefab that is almost see-through is not copied, so the ground stays readable.
            if (element != null && element.color.a > 0.1f)
            {
                slot.sprite = element.sprite; slot.type = element.type; slot.color = element.color; slot.pixelsPerUnitMultiplier = element.pixelsPerUnitMultiplier;
            }
            else slot.color = new Color(0f, 0f, 0f, 0.45f);
        }
        private void Turn()
        {
            Player player = Player.m_localPlayer;
            Camera cam = Utils.GetMainCamera();
            // Nothing moves without a local player and a camera; the compass keeps its last pose.
            if (!player || !cam || rect == null || arrow == null) return;

            // Its own place is checked again each time, as the canvas it hangs on may have changed.
            Place();

            Vector3 to = target - player.transform.position;
            to.y = 0f;
            // The bearing of the quest in degrees clockwise from world +z (north): 0 for north, 90
            // for east.
            float world = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;      // what the world says
            float heading = cam.transform.eulerAngles.y;                 // where the camera is looking, in the same terms
            arrow.localRotation = Quaternion.identity;                   // the wedge always points up
            if (dial != null) dial.localRotation = Quaternion.Euler(0, 0, heading);   // the dial turns with the camera, so N on the ring keeps to the world's north
            // UI z rotation is counter-clockwise, so the negative turns the pin clockwise.
            // Example: quest due east (90) with the camera facing north (0) gives -90, and the pin
            // sits on the right.
            if (quest != null) quest.localRotation = Quaternion.Euler(0, 0, -(world - heading));   // the pin on the side of the dial where the quest lies
            // Example: 50 m from the middle of a 20 m circle shows 30 m. Standing inside the
            // circle shows 1 m, never 0 or negative.
            int m = Mathf.Max(1, Mathf.RoundToInt(to.magnitude - radius));          // metres to the edge of the circle, at least 1
            // The text is only rewritten when the whole metre changes, not every frame.
            if (m != written)
            {
                written = m;
                if (metres != null) metres.text = m + " m";
                if (metresPlain != null) metresPlain.text = m + " m";
            }
        }

        // Keeps the compass's middle at its spot on the screen, whatever canvas and scaling it hangs under.
        private void Place()
        {
            if (rect == null) return;

            // While the HUD root it hangs under is moved away, it is left where it is.
            if (Hud.instance != null && Hud.instance.m_rootObject != null && rect.IsChildOf(Hud.instance.m_rootObject.transform)
                && Hud.instance.m_rootObject.transform.localPosition.sqrMagnitude > 1f) return;

            // Clamped again here, as the config file can hold a value outside the range set at
            // binding.
            rect.localScale = Vector3.one * (Scale != null ? Mathf.Clamp(Scale.Value, 0.5f, 2f) : 1f);

            Canvas canvas = rect.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            Canvas root = canvas.rootCanvas;
            Camera uiCam = root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            rect.GetWorldCorners(corners);   // bottom-left, top-left, top-right, bottom-right, already through the parent and every scaling above it
            Vector2 a = RectTransformUtility.WorldToScreenPoint(uiCam, corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(uiCam, corners[2]);

            float px = b.y - a.y;
            if (px < 1f) return;         // not laid out yet
            // Example: 96 units tall at scale 1, showing 144 pixels tall, gives 1.5 pixels per
            // unit. The offset options are in those units, so an OffsetX of 10 moves it 15 pixels.
            float expect = px / Mathf.Max(rect.rect.height * rect.localScale.y, 0.01f);   // screen pixels to one unit of its parent

            // Down is a share of the screen's height: its middle sits 15% below the top edge.
            Vector2 screen = new Vector2(Screen.width * 0.5f, Screen.height * (1 - Down));
            if (OffsetX != null && OffsetY != null) screen += new Vector2(OffsetX.Value, OffsetY.Value) * expect;

            Vector2 diff = screen - (a + b) * 0.5f;   // from where its middle is to where it should be, in screen pixels

            // Diagnostic: said once.
            if (!told)
            {
                told = true;
                Plugin.Instance.LoggerGarden($"Quest compass: screen {Screen.width}x{Screen.height}, in {rect.parent.name} (canvas {root.name}, {root.renderMode}, scale {root.scaleFactor:F2}), {px:F0} px tall, its middle was at {((a + b) * 0.5f):F0}, moved by {diff:F0} px to {screen:F0}.");
            }
            // Differences under half a pixel are left alone, so it does not keep nudging itself
            // each frame.
            if (diff.sqrMagnitude < 0.25f) return;
            // anchoredPosition is in parent units, so the pixel difference is divided back by the
            // same factor.
            rect.anchoredPosition += diff / expect;
        }
    }
}
