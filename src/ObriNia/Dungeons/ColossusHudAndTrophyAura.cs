/*
 * Two Unity behaviours: ColossusHud repaints a child label green every frame, and TrophyAura
 * surrounds an object with orbiting trail streaks and a pulsing point light. TrophyAura's Start
 * measures the combined renderer bounds to get a centre and radius, then creates the streaks and
 * the light from them. Place then positions every streak along its orbit. LateUpdate hides or
 * shows the effect by distance to the local player and, while shown, moves the streaks and
 * animates the light.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia.Dungeons
{
    // Keeps the "Name" label of the HUD green.
    public sealed class ColossusHud : MonoBehaviour
    {
        static readonly Color Green = new Color(0.3f, 1f, 0.38f, 1f);

        Graphic nameText;

        void Start()
        {
            // Only a direct child named exactly "Name" is searched; if it is absent, nameText
            // stays null and LateUpdate does nothing.
            Transform name = transform.Find("Name");
            if (name != null) nameText = name.GetComponent<Graphic>();
        }

        void LateUpdate()
        {
            // Writing the colour in LateUpdate overrides any colour set earlier in the same frame.
            if (nameText != null) nameText.color = Green;
        }
    }

    // A trophy floats in a permanent aura: thin streaks of light orbiting it on slow,
    // lissajous paths, each point a hard bright core trailing into a long soft fade.
    public sealed class TrophyAura : MonoBehaviour
    {
        public Color Colour = new Color(0.40f, 0.80f, 1.00f);
        public Color[] Palette;                 // one colour per streak, cycled
        public int Streaks = 5;                 // how many orbiting threads
        public float Spread = 1f;               // multiplies the reach
        public float Level = 0.6f;              // glow intensity 0..1
        public float LightRange;                // overall glow radius; <=0 = follow streak spread

        Light lamp;
        float radius = 0.5f;
        Vector3 centre;
        bool shown = true;
        /// <summary>
        /// Static, so one material built on first use is shared by every aura.
        /// </summary>
        static Material trailMaterial;

        void Start()
        {
            MeshRenderer[] parts = GetComponentsInChildren<MeshRenderer>(true);
            // With no meshes there is nothing to size the orbit from, so the component disables
            // itself and never creates streaks or a light.
            if (parts.Length == 0) { enabled = false; return; }
            Bounds b = parts[0].bounds;
            foreach (MeshRenderer r in parts) b.Encapsulate(r.bounds);
            centre = transform.InverseTransformPoint(b.center);
            // Example: largest extent 0.4 with Spread 1 gives (0.4 × 1.15 + 0.08) × 1 = 0.54.
            radius = (Mathf.Max(b.extents.x, b.extents.y, b.extents.z) * 1.15f + 0.08f) * Spread;

            if (trailMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) { Host.Log.LogWarning("IT dung trophy aura: no Sprites/Default shader."); enabled = false; return; }
                trailMaterial = new Material(shader) { name = "IT dung trophy streak" };
            }

            // The seed comes from the world position and the streak count, so the same position
            // and count always give the same layout.
            System.Random rng = new System.Random(Mathf.RoundToInt(transform.position.x * 131f + transform.position.z * 31f) ^ Streaks);
            for (int i = 0; i < Streaks; i++)
            {
                // Streak objects are not parented to the trophy, so OnDestroy must destroy them
                // itself.
                GameObject go = new GameObject("TrophyStreak");
                TrailRenderer trail = go.AddComponent<TrailRenderer>();
                trail.sharedMaterial = trailMaterial;
                Color cream = Palette != null && Palette.Length > 0 ? Palette[i % Palette.Length] : Colour;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.Lerp(cream, Color.white, 0.55f), 0f),
                            new GradientColorKey(cream, 0.4f),
                            new GradientColorKey(cream * 0.7f, 1f) },
                    new[] { new GradientAlphaKey(0.95f, 0f),
                            new GradientAlphaKey(0.55f, 0.5f),
                            new GradientAlphaKey(0f, 1f) });
                trail.colorGradient = g;
                trail.time = 0.85f;
                trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                // Width scales with size, clamped to 0.6–2.2 times the base; radius 0.54 gives
                // 0.09 × 1.08 ≈ 0.097.
                trail.widthMultiplier = 0.09f * Mathf.Clamp(radius / 0.5f, 0.6f, 2.2f);
                trail.minVertexDistance = 0.02f;
                trail.numCapVertices = 4;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;

                streaks.Add(new Streak
                {
                    T = go.transform,
                    Phase = (float)(i * Mathf.PI * 2.0 / Streaks + rng.NextDouble() * 0.6),
                    Speed = (1.5f + (float)rng.NextDouble() * 1.0f) * (i % 2 == 0 ? 1f : -1f),
                    Tilt = (float)rng.NextDouble() * 140f - 70f,
                    Spin = (float)rng.NextDouble() * 360f,
                    Reach = radius * (0.85f + (float)rng.NextDouble() * 0.35f),
                    Wobble = 0.25f + (float)rng.NextDouble() * 0.2f
                });
            }

            var lampGO = new GameObject("TrophyAuraLight");
            lamp = lampGO.AddComponent<Light>();
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = centre;
            lamp.type = LightType.Point;
            lamp.color = Colour;
            // Example: with LightRange unset and radius 0.54, the range is max(2.5, 3.24) = 3.24.
            lamp.range = LightRange > 0f ? LightRange : Mathf.Max(2.5f, radius * 6f);
            lamp.intensity = Level + 0.1f;
            lamp.shadows = LightShadows.None;

            Place();
        }

        void Place()
        {
            float now = Time.time;
            Vector3 anchor = transform.TransformPoint(centre);
            for (int i = 0; i < streaks.Count; i++)
            {
                Streak s = streaks[i];
                if (s.T == null) continue;
                float th = s.Phase + now * s.Speed;
                // Each streak circles in its local XZ plane at distance Reach. Its height swings
                // at half the angular rate, with amplitude Reach × Wobble.
                Vector3 local = new Vector3(
                    Mathf.Cos(th) * s.Reach,
                    Mathf.Sin(th * 0.5f + s.Phase) * s.Reach * s.Wobble,
                    Mathf.Sin(th) * s.Reach);
                // The tilt is fixed, but the spin turns 18 degrees per second in the same
                // direction as the streak, so the whole orbit plane slowly precesses.
                s.T.position = anchor + Quaternion.Euler(s.Tilt, s.Spin + now * 18f * Mathf.Sign(s.Speed), 0f) * local;
            }
        }

        void LateUpdate()
        {
            if (streaks.Count == 0) return;

            Player me = Player.m_localPlayer;
            // This compares squared distance against 60 squared, which avoids a square root. With
            // no local player, the effect counts as near.
            bool near = me == null || (me.transform.position - transform.position).sqrMagnitude < 60f * 60f;
            if (near != shown)
            {
                shown = near;
                foreach (Streak s in streaks)
                    if (s.T != null)
                    {
                        s.T.gameObject.SetActive(near);
                        // Clearing the trail stops a re-shown streak from drawing a line from
                        // where it was last hidden.
                        if (near) { TrailRenderer tr = s.T.GetComponent<TrailRenderer>(); if (tr != null) tr.Clear(); }
                    }
                if (lamp != null) lamp.enabled = near;
            }
            if (!near) return;

            Place();

            if (lamp != null)
                lamp.intensity = Level + 0.15f * Mathf.Sin(Time.time * 5f + radius * 9f);

            if (lamp != null && Palette != null && Palette.Length > 1)
            {
                // Every two seconds the light blends to the next palette colour. Example: a
                // 3-colour palette at 3 s gives seg 1.5, from 1, and an even mix of entries 1 and
                // 2.
                float seg = Time.time * 0.5f;
                int from = Mathf.FloorToInt(seg) % Palette.Length;
                lamp.color = Color.Lerp(Palette[from], Palette[(from + 1) % Palette.Length], Mathf.SmoothStep(0f, 1f, seg - Mathf.Floor(seg)));
            }
        }

        void OnDestroy()
        {
            // The light is a child and goes with the trophy, but the unparented streaks would
            // outlive it.
            foreach (Streak s in streaks)
                if (s.T != null) Object.Destroy(s.T.gameObject);
            streaks.Clear();
        }

        sealed class Streak { public Transform T; public float Speed, Phase, Tilt, Spin, Reach, Wobble; }
        readonly List<Streak> streaks = new List<Streak>();
    }
}
