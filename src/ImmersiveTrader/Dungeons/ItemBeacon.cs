/*
 * Adds a glowing beacon to an object: crossed vertical beam quads, three crossed halo quads and a
 * point light, all parented under the root. Add builds the shared textures once, creates the quads
 * and the light, and seeds the pulse phase. Start then records each glow quad's material and
 * starting color. Update scales those alphas and the light intensity by one sine wave, and
 * OnDestroy destroys the recorded materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    public sealed class ItemBeacon : MonoBehaviour
    {
        /// <summary>
        /// Shared by every beacon and created on the first Add. Both textures are white, so a
        /// quad's color comes only from its material.
        /// </summary>
        private static Texture2D haloTex;
        private static Texture2D beamTex;

        public float Phase;
        public Light Lamp;

        internal static void Add(GameObject root, Color color, float height, float range, float strength)
        {
            if (haloTex == null)
            {
                haloTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                haloTex.wrapMode = TextureWrapMode.Clamp;
                haloTex.name = "IT dung halo";
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Distance from the centre, normalised so 1 is the edge midpoint. Alpha is
                        // (1-d) squared, for example 1 at the centre, 0.25 halfway out, and 0 at
                        // the edges and corners.
                        float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 31.5f;
                        haloTex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 2f)));
                    }
                haloTex.Apply();
                beamTex = new Texture2D(16, 128, TextureFormat.RGBA32, false);
                beamTex.wrapMode = TextureWrapMode.Clamp;
                beamTex.name = "IT dung beam";
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        // u runs from 0 at the middle column to 1 at either side, and alpha fades
                        // across with power 1.6. It also fades upward with (1 - y/127)^1.2 and
                        // ramps up from 0 over the bottom 4% of rows, so the beam is transparent
                        // at both ends.
                        float u = Mathf.Abs(x / 15f * 2f - 1f);
                        float alpha = Mathf.Pow(Mathf.Clamp01(1f - u), 1.6f) * Mathf.Pow(1f - y / 127f, 1.2f)
                                      * (y / 127f < 0.04f ? y / 127f / 0.04f : 1f);
                        beamTex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                beamTex.Apply();
            }
            // Sprites/Default ignores lights, which is the whole point of a halo; the UI
            // shader is the fallback, not the first choice.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            // With neither shader found, nothing is added to the root at all.
            if (shader == null) return;
            ItemBeacon b = root.AddComponent<ItemBeacon>();
            // A random offset of 0-6 radians keeps nearby beacons from pulsing in step.
            b.Phase = Random.value * 6f;
            // Two beam quads at 0 and 90 degrees yaw form a cross that can be seen from any side,
            // and centering them at half height puts the base at the root.
            for (int q = 0; q < 2; q++)
                b.Quad(shader, beamTex, color, new Vector3(0f, height * 0.5f, 0f),
                    new Vector3(0f, q * 90f, 0f), new Vector3(1.1f, height, 1f), 0.55f * strength);
            // Halo quads lie in three perpendicular planes: q 0 unrotated, q 1 turned 90 degrees
            // about Y, q 2 turned 90 degrees about X.
            for (int q = 0; q < 3; q++)
                b.Quad(shader, haloTex, color, new Vector3(0f, 0.55f, 0f),
                    new Vector3(q == 2 ? 90f : 0f, q == 1 ? 90f : 0f, 0f), new Vector3(2.4f, 2.4f, 1f), 0.7f * strength);
            GameObject lg = new GameObject("beacon light");
            lg.transform.SetParent(root.transform, false);
            lg.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            Light l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.intensity = 2.2f * strength;
            l.shadows = LightShadows.None;
            // Base keeps the unpulsed intensity that Update scales.
            b.Base = 2.2f * strength;
            b.Lamp = l;
        }

        private readonly List<Material> materials = new List<Material>();
        private readonly List<Color> colors = new List<Color>();

        private void Quad(Shader shader, Texture2D tex, Color color, Vector3 at, Vector3 euler, Vector3 scale, float alpha)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // DestroyImmediate removes the primitive's collider at once, so the glow quad has no
            // collision.
            DestroyImmediate(q.GetComponent<Collider>());
            q.name = "IT dung glow quad";
            q.transform.SetParent(transform, false);
            q.transform.localPosition = at;
            q.transform.localEulerAngles = euler;
            q.transform.localScale = scale;
            Material m = new Material(shader);
            m.mainTexture = tex;
            m.color = new Color(color.r, color.g, color.b, alpha);
            q.GetComponent<Renderer>().sharedMaterial = m;
        }

        private void Start()
        {
            // Includes inactive children, but only renderers named as in Quad are taken.
            // renderer.material gives each its own instance, whose color, alpha included, becomes
            // the baseline for pulsing.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.gameObject.name != "IT dung glow quad") continue;
                Material m = renderer.material;
                materials.Add(m);
                colors.Add(m.color);
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < materials.Count; i++) if (materials[i] != null) Destroy(materials[i]);
        }

        private void Update()
        {
            // pulse swings between 0.5 and 1 with a period of pi seconds. For example, a halo at
            // strength 1 with alpha 0.7 varies from 0.35 to 0.7, and the light's 2.2 varies from
            // 1.1 to 2.2.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 2f + Phase);
            for (int i = 0; i < materials.Count; i++)
            {
                if (materials[i] == null) continue;
                Color c = colors[i];
                materials[i].color = new Color(c.r, c.g, c.b, c.a * pulse);
            }
            if (Lamp != null) Lamp.intensity = Base * pulse;
        }

        /// <summary>
        /// Defaults to 1 for beacons not built through Add.
        /// </summary>
        public float Base = 1f;
    }
}
