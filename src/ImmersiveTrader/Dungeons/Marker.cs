/*
 * Draws a visible placeholder for one dungeon feature, its shape chosen by the Kind string and
 * built from colored non-solid boxes made through Scenery.Box under the marker's transform.
 * Hovering shows the kind. Start draws once and logs any failure instead of letting it escape. A
 * few kinds get their own shape, and every other string, listed in Kinds or not, falls back to an
 * orange cube with an arrow. Because the boxes are children, the marker's scale stretches them,
 * which the water kind relies on to show its region.
 */
using System;
using BepInEx.Configuration;
using ImmersiveTrader.Dungeons.Generator;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    public sealed class Marker : MonoBehaviour, Hoverable
    {
        internal const string Prefix = "testdung_mark_";

        /// <summary>
        /// Known kind names; Draw does not consult this list, so an unlisted Kind still draws the
        /// default shape.
        /// </summary>
        internal static readonly string[] Kinds =
        {
            "water", "fall", "plate", "lever", "door", "chest", "spawner", "light",
            "entry", "mover", "torch", "boulder", "boulder_stop", "trip", "spikes",
            "catapult", "target", "pile", "ballista", "rope", "ram", "wall", "item",
            "switch", "lock", "axe", "mobs", "lift", "exit",
            "plever", "env", "fire", "waterface", "runes", "tp", "tpspot",
            "ironwall", "abyss", "lava", "trapplate", "trap", "kill", "barrier",
            "grate", "rain", "number", "halo", "vent", "gate"
        };

        public string Kind = "";

        private void Start()
        {
            // Catching here keeps a drawing error confined to this marker; it is logged along with
            // its stack trace.
            try
            {
                Draw();
            }
            catch (Exception ex)
            {
                Host.Log.LogError("IT dung marker: " + ex);
            }
        }

        private void Part(string name, Vector3 at, Vector3 size, Color color)
        {
            GameObject p = Scenery.Box(name, base.transform, at, size, "piece_nonsolid", true);
            MeshRenderer mr = p.GetComponent<MeshRenderer>();
            if (mr != null && mr.sharedMaterial != null)
            {
                // Copies the box's shared material before recoloring, so other boxes using that
                // material keep their color. A material without _Color keeps its original tint.
                Material m = new Material(mr.sharedMaterial);
                if (m.HasProperty("_Color")) m.color = color;
                mr.sharedMaterial = m;
            }
        }

        private void Arrow(Color color, float y)
        {
            // A 1 m shaft from z 0 to 1 with a 0.3 m crossbar just past its tip, pointing along
            // the marker's local forward axis.
            Part("Arrow", new Vector3(0f, y, 0.5f), new Vector3(0.08f, 0.08f, 1f), color);
            Part("Head", new Vector3(0f, y, 1.05f), new Vector3(0.3f, 0.08f, 0.1f), color);
        }

        private void Draw()
        {
            switch (Kind)
            {
                case "water":
                    Color blue = new Color(0.2f, 0.5f, 1f);
                    // Twelve thin edges outline a unit cube spanning x and z from -0.5 to 0.5 and
                    // y from 0 to 1. Four edges go on each level at y 0 and 1, then four vertical
                    // posts join them.
                    foreach (float y in new[] { 0f, 1f })
                    {
                        Part("Edge", new Vector3(0, y, -0.5f), new Vector3(1, 0.03f, 0.03f), blue);
                        Part("Edge", new Vector3(0, y, 0.5f), new Vector3(1, 0.03f, 0.03f), blue);
                        Part("Edge", new Vector3(-0.5f, y, 0), new Vector3(0.03f, 0.03f, 1), blue);
                        Part("Edge", new Vector3(0.5f, y, 0), new Vector3(0.03f, 0.03f, 1), blue);
                    }
                    foreach (float x in new[] { -0.5f, 0.5f })
                        foreach (float z in new[] { -0.5f, 0.5f })
                            Part("Edge", new Vector3(x, 0.5f, z), new Vector3(0.03f, 1, 0.03f), blue);
                    return;
                case "door":
                    // A door frame 4 m wide and 2 m tall standing on the origin, with the arrow
                    // showing which way it faces.
                    Color green = new Color(0.2f, 0.9f, 0.3f);
                    Part("Left", new Vector3(-2f, 1f, 0f), new Vector3(0.1f, 2f, 0.1f), green);
                    Part("Right", new Vector3(2f, 1f, 0f), new Vector3(0.1f, 2f, 0.1f), green);
                    Part("Top", new Vector3(0f, 2f, 0f), new Vector3(4f, 0.1f, 0.1f), green);
                    Arrow(green, 0.1f);
                    return;
                case "fall":
                    Part("Mark", Vector3.zero, new Vector3(0.4f, 0.15f, 0.3f), new Color(1f, 0.55f, 0.1f));
                    Arrow(new Color(1f, 0.55f, 0.1f), 0f);
                    return;
                case "plate":
                    Part("Mark", new Vector3(0f, 0.05f, 0f), new Vector3(2f, 0.1f, 2f), new Color(1f, 0.9f, 0.2f));
                    return;
                case "lever":
                    Part("Mark", new Vector3(0f, 0f, 0f), new Vector3(0.3f, 0.6f, 0.15f), new Color(0.9f, 0.2f, 0.2f));
                    Arrow(new Color(0.9f, 0.2f, 0.2f), 0f);
                    return;
                case "chest":
                    Part("Mark", new Vector3(0, 0.25f, 0), new Vector3(0.8f, 0.5f, 0.5f), new Color(0.9f, 0.7f, 0.2f));
                    Arrow(new Color(0.9f, 0.7f, 0.2f), 0.1f);
                    return;
                case "spawner":
                    Part("Mark", new Vector3(0, 0.25f, 0), new Vector3(0.5f, 0.5f, 0.5f), new Color(0.6f, 0.2f, 0.9f));
                    return;
                case "light":
                    Part("Mark", Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f), new Color(1f, 0.85f, 0.5f));
                    return;
                case "entry":
                    Part("Mark", new Vector3(0, 0.9f, 0), new Vector3(0.5f, 1.8f, 0.5f), new Color(0.9f, 0.9f, 0.9f));
                    Arrow(new Color(0.9f, 0.9f, 0.9f), 0.1f);
                    return;
                // Every kind without its own case, including mistyped ones, lands here.
                default:
                    Part("Mark", new Vector3(0, 0.25f, 0), new Vector3(0.5f, 0.5f, 0.5f), new Color(1f, 0.5f, 0.1f));
                    Arrow(new Color(1f, 0.5f, 0.1f), 0.25f);
                    return;
            }
        }

        public string GetHoverText()
        {
            // For water, reports the marker's local scale as the region size, with y as depth. For
            // example, scale (4, 2, 2.5) reads " (4 x 2.5 m, 2 m deep)".
            string region = Kind == "water"
                ? " (" + base.transform.localScale.x.ToString("0.#") + " x "
                  + base.transform.localScale.z.ToString("0.#") + " m, "
                  + base.transform.localScale.y.ToString("0.#") + " m deep)"
                : "";
            return "IT dung marker: " + Kind + region;
        }

        public string GetHoverName()
        {
            return "IT dung " + Kind;
        }

        /// <summary>
        /// No vertical offset for the hover text.
        /// </summary>
        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
