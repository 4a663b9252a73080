using BepInEx.Configuration;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// The ring drawn on the ground around the focused quest circle, the ring and mark looks, and the
    /// heights they stand on.
    /// </summary>
    internal static class QuestGroundRing
    {
        internal static ConfigEntry<bool> Enabled;
        private const int Points = 64;
        private static readonly Color Colour = new Color(1f, 0.82f, 0.25f, 0.9f);
        private static LineRenderer focus;
        private static Vector3? focusAt;
        private static float focusRadius, focusBuilt;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Visual", "Quest ground ring", true,
                new ConfigDescription("A ring on the ground around the tracked quest's area.", null, ConfigLayout.Attr(0)));
        }

        /// <summary>The terrain height at x,z (the ground only).</summary>
        internal static float Surface(float x, float z)
        {
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : 0f;
        }

        /// <summary>The height of the top surface at x,z: the highest of the ground and what stands solid on it.</summary>
        internal static float OnTop(float x, float z)
        {
            float ground = Surface(x, z);
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            return Physics.Raycast(new Vector3(x, ground + 50f, z), Vector3.down, out RaycastHit hit, 60f, mask, QueryTriggerInteraction.Ignore)
                ? Mathf.Max(ground, hit.point.y) : ground;
        }

        /// <summary>Shows the ring on the focused circle, or hides it for a null centre.</summary>
        internal static void Focus(Vector3? centre, float radius)
        {
            if (!centre.HasValue || radius <= 0f || (Enabled != null && !Enabled.Value))
            {
                if (focus) focus.gameObject.SetActive(false);
                focusAt = null;
                return;
            }
            if (!focus)
            {
                focus = Line(null, "IT_QuestGroundRing", 0.35f);
                if (!focus) return;
                Object.DontDestroyOnLoad(focus.gameObject);
            }
            focus.gameObject.SetActive(true);
            // The same circle is redrawn at most every 2 seconds, so heights follow the terrain as it loads.
            if (focusAt == centre && focusRadius == radius && Time.time - focusBuilt < 2f) return;
            focusAt = centre;
            focusRadius = radius;
            focusBuilt = Time.time;
            Draw(focus, centre.Value, radius);
        }

        /// <summary>A ring look of the given radius at pos, under parent.</summary>
        internal static GameObject Make(Transform parent, Vector3 pos, float radius)
        {
            LineRenderer line = Line(parent, "IT_Ring", Mathf.Clamp(radius * 0.06f, 0.08f, 0.35f));
            if (!line) return null;
            Draw(line, pos, radius);
            return line.gameObject;
        }

        private static LineRenderer Line(Transform parent, string name, float width)
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.loop = true;
            line.useWorldSpace = true;
            line.positionCount = Points;
            line.widthMultiplier = width;
            line.material = new Material(shader);
            line.startColor = line.endColor = Colour;
            return line;
        }

        private static void Draw(LineRenderer line, Vector3 centre, float radius)
        {
            for (int i = 0; i < Points; i++)
            {
                float a = i * Mathf.PI * 2f / Points;
                float x = centre.x + Mathf.Cos(a) * radius, z = centre.z + Mathf.Sin(a) * radius;
                line.SetPosition(i, new Vector3(x, OnTop(x, z) + 0.15f, z));
            }
        }
    }
}
