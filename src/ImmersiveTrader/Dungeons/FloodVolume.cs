using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // The water within a dungeon test room. The volume stores its state in its ZDO: the level
    // it started from, the level it is heading to, the rate, and when the change began. The
    // level is computed from the clock rather than stepped towards, so only the owner writes,
    // and someone joining partway through finds it standing wherever it is by then.
    public sealed class FloodVolume : MonoBehaviour
    {
        public string Id = "main";
        public float Width = 8f;
        public float Length = 8f;
        public float Height = 4f;
        public Vector3 Origin = Vector3.zero;
        // Style used when the flood's ZDO holds none; empty falls back to the configured style.
        public string DefaultStyle = "";

        private ZNetView view;
        private GameObject water;
        private MeshRenderer surface;
        private string keyFrom, keyTo, keyRate, keyTime, keyW, keyL, keyH, keyStyle;
        private string appliedStyle = "";
        private Material baseMaterial;
        private Material shown;
        private int bornFrame;
        internal static readonly List<FloodVolume> All = new List<FloodVolume>();

        private void Awake()
        {
            view = GetComponentInParent<ZNetView>();
            bornFrame = UnityEngine.Time.frameCount;
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (shown != null) UnityEngine.Object.Destroy(shown);
            if (baseMaterial != null) UnityEngine.Object.Destroy(baseMaterial);
        }

        private void EnsureKeys()
        {
            // Keys are built once; Id must stay fixed after that, or later reads would still use
            // the old prefix.
            if (keyFrom != null) return;
            // The Id goes into every key, so two floods on the same ZNetView need different Ids to
            // keep separate state.
            string p = "tdf_" + Id + "_";
            keyFrom = p + "from"; keyTo = p + "to"; keyRate = p + "rate"; keyTime = p + "t0";
            keyW = p + "w"; keyL = p + "l"; keyH = p + "h"; keyStyle = p + "style";
        }

        internal bool Valid { get { return view != null && view.IsValid(); } }
        internal bool IsOwner { get { return Valid && view.IsOwner(); } }
        internal ZNetView View { get { return view; } }
        public float Target
        {
            get
            {
                if (!Valid) return 0f;
                EnsureKeys();
                return view.GetZDO().GetFloat(keyTo, 0f);
            }
        }

        // The level as it stands right now — anywhere along the way, since it is computed.
        public float Fraction()
        {
            if (!Valid || ZNet.instance == null) return 0f;
            EnsureKeys();
            ZDO z = view.GetZDO();
            float to = z.GetFloat(keyTo, 0f);
            long t0 = z.GetLong(keyTime, 0L);
            // With no start time recorded the change is treated as finished, so the stored target
            // is the level.
            if (t0 == 0L) return to;
            float from = z.GetFloat(keyFrom, 0f);
            float rate = z.GetFloat(keyRate, 0.15f);
            // Ticks stored as t0 are turned back into a DateTime and measured against the network
            // clock, so every peer reads the same elapsed seconds.
            double s = (ZNet.instance.GetTime() - new DateTime(t0)).TotalSeconds;
            // A start stamped slightly ahead of this peer's clock would give negative time;
            // clamping holds the level at its starting point instead of moving away from the
            // target.
            if (s < 0) s = 0;
            // Rate is a fraction of the height per second. Example: from 0.2 to 1 at rate 0.1,
            // after 3 s the level is 0.5, and after 8 s it stays at 1.
            return Mathf.MoveTowards(from, to, (float)(s * rate));
        }

        // Metres of water.
        public float LevelMetres() { return Fraction() * Height; }

        public void Request(float target, float metresPerSecond = 0f)
        {
            if (!Valid || ZNet.instance == null) return;
            EnsureKeys();
            // Only the owner's writes are kept, so ownership is claimed before the ZDO is changed.
            if (!view.IsOwner()) view.ClaimOwnership();
            ZDO z = view.GetZDO();
            // The current level is read before any key is rewritten, so a new request continues
            // smoothly from wherever the water stands.
            float now = Fraction();
            z.Set(keyFrom, now);
            z.Set(keyTo, Mathf.Clamp01(target));
            float mps = metresPerSecond > 0f ? metresPerSecond : Host.FillSpeed.Value;
            // Metres per second become a fraction per second. Example: 0.6 m/s in a 4 m room gives
            // 0.15. Heights below 0.1 m are treated as 0.1 to avoid a huge or infinite rate.
            z.Set(keyRate, mps / Mathf.Max(0.1f, Height));
            z.Set(keyTime, ZNet.instance.GetTime().Ticks);
        }

        // The size is stored in the ZDO so it is shared and kept.
        internal void StoreSize(float width, float length, float height)
        {
            if (!Valid) return;
            EnsureKeys();
            ZDO z = view.GetZDO();
            z.Set(keyW, width); z.Set(keyL, length); z.Set(keyH, height);
        }

        // A style stored in the ZDO overrides the default one.
        internal string StyleName()
        {
            if (Valid) { EnsureKeys(); string s = view.GetZDO().GetString(keyStyle, ""); if (!string.IsNullOrEmpty(s)) return s; }
            return string.IsNullOrEmpty(DefaultStyle) ? Host.WaterStyleName.Value : DefaultStyle;
        }

        // Stores the style in the ZDO, claiming ownership first.
        internal void SetStyle(string name)
        {
            if (!Valid) return;
            EnsureKeys();
            if (!view.IsOwner()) view.ClaimOwnership();
            view.GetZDO().Set(keyStyle, name ?? "");
        }

        internal ZNetView Owner { get { return view; } }
        internal Material SurfaceMaterial { get { return surface != null ? surface.sharedMaterial : null; } }

        // Where the water's surface is standing, in world space right now.
        internal float SurfaceY { get { return transform.TransformPoint(Origin).y + LevelMetres(); } }

        private void ApplyStyle(string name)
        {
            // Wait a few frames after creation before swapping the material.
            if (surface == null || UnityEngine.Time.frameCount < bornFrame + 3) return;
            // The first material is copied once and kept, so each style starts from the untouched
            // look rather than one already styled.
            if (baseMaterial == null) baseMaterial = new Material(surface.material);
            WaterStyle style = WaterStyle.Get(name);
            Material m = new Material(baseMaterial);
            style.Apply(m, 1f);
            surface.material = m;
            // Only the material this component made is destroyed; the one it replaces is kept as
            // the base.
            if (shown != null) UnityEngine.Object.Destroy(shown);
            shown = m;
            appliedStyle = name;
        }

        private void EnsureWater()
        {
            if (water != null) return;
            GameObject src = WaterSource.Get(Host.WaterLook.Value);
            if (src == null) return;
            water = UnityEngine.Object.Instantiate(src, transform, false);
            water.name = "TestDung_Water";
            water.transform.localRotation = Quaternion.identity;
            surface = water.GetComponentInChildren<MeshRenderer>(true);
        }

        private void Update()
        {
            if (!Valid) return;
            EnsureKeys();
            ZDO z = view.GetZDO();
            // Size stored in the ZDO wins over the inspector values, and those values stay as the
            // fallback when nothing is stored.
            Width = z.GetFloat(keyW, Width); Length = z.GetFloat(keyL, Length); Height = z.GetFloat(keyH, Height);

            EnsureWater();
            if (water == null) return;
            float m = Fraction() * Height;
            // Below 5 cm the water is treated as dry: it is moved just under the origin,
            // flattened, and its surface is hidden.
            bool dry = m < 0.05f;
            water.transform.localPosition = Origin + Vector3.up * (dry ? -0.06f : m);
            water.transform.localScale = new Vector3(Mathf.Max(0.1f, Width), dry ? 0.02f : m, Mathf.Max(0.1f, Length));
            // The enabled flag is only written when it has to change.
            if (surface != null && surface.enabled == dry) surface.enabled = !dry;

            string want = StyleName();
            if (want != appliedStyle) ApplyStyle(want);
            else if (shown != null)
            {
                WaterStyle style = WaterStyle.Get(want);
                // The pulse scales the style's strength by a sine wave around 1; 6.2832 is about
                // two pi, so PulseSpeed reads as cycles per second.
                if (style.Pulse > 0f) style.Apply(shown, 1f + style.Pulse * Mathf.Sin(UnityEngine.Time.time * style.PulseSpeed * 6.2832f));
            }
        }

        internal static FloodVolume Nearest(Vector3 from, float within)
        {
            FloodVolume best = null;
            // Only volumes strictly closer than the given distance qualify; null comes back if
            // none do.
            float bestD = within;
            foreach (FloodVolume v in All)
            {
                // Destroyed entries can still be in the static list, so they are skipped.
                if (v == null || !v.Valid) continue;
                Vector3 at = v.transform.TransformPoint(v.Origin);
                float d = Vector3.Distance(at, from);
                if (d < bestD) { bestD = d; best = v; }
            }
            return best;
        }
    }
}
