using System.Collections.Generic;
using ObriNia;
using UnityEngine;

namespace ObriNia.ItIsle {
    /// A castle's own gate: the game's drawbridge, marked with the castle's key. A marked bridge
    /// is barred unless its castle is being edited, and its planks are darkened.
    internal sealed class LevBridge : MonoBehaviour {
        internal const string Prefab = "piece_drawbridge_log";
        private ZNetView view;
        private float next;

        internal static string Key {
            get { return LevCastle.K("bridge"); }
        }

        /// <summary>
        /// A bridge is a castle's own only when its networked data carries the key set to 1.
        /// </summary>
        internal static bool Ours(Component thing) {
            ZNetView view = thing != null ? thing.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetInt(Key, 0) == 1;
        }

        internal static bool Barred(Component thing) {
            if (!Ours(thing)) return false;
            ZDO dataz = thing.GetComponent<ZNetView>().GetZDO();
            foreach (LevCastle castle in LevCastle.All)
                if (castle != null && LevCastle.IsOf(dataz, castle.Site)) return !castle.Editing;
            // A marked bridge that matches no loaded castle stays barred.
            return true;
        }

        /// Its own planks, made dark, once it is known to be a castle's bridge. A copy of a material
        /// the game did not write, so nothing else that uses the model is affected.
        /// Unity built-in game object method.
        /// </summary>
        private void Update() {
            // Checked twice a second until the mark shows up, since the networked data may not be
            // ready on the first frames.
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            if (view == null) view = GetComponent<ZNetView>();
            if (!Ours(this)) return;
            Darken();
            // Darkening is done once, so the check stops for good.
            enabled = false;
        }

        private void Darken() {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) {
                Material[] mats = renderer.sharedMaterials;
                bool done = false;
                for (int i = 0; i < mats.Length; i++) {
                    Material mat = mats[i];
                    if (mat == null || !mat.name.StartsWith("drawbridg_log", System.StringComparison.Ordinal)) continue;
                    Material shaded;
                    // One dark copy per source material, shared by every bridge, so each new
                    // bridge makes no new material.
                    if (!dark.TryGetValue(mat, out shaded)) {
                        shaded = new Material(mat) { name = "dark " + mat.name };
                        shaded.color = mat.name.IndexOf("worn", System.StringComparison.Ordinal) >= 0 ? Worn : Fresh;
                        dark[mat] = shaded;
                    }
                    mats[i] = shaded;
                    done = true;
                }
                // Written back only when a plank was swapped, leaving other renderers' arrays as
                // they were.
                if (done) renderer.sharedMaterials = mats;
            }
        }

        private static readonly Color Fresh = new Color(0.60273975f, 0.6528926f, 0.6875f);
        private static readonly Color Worn = new Color(0.7927928f, 0.75961536f, 0.835443f);
        /// <summary>
        /// Static, so it outlives worlds and holds its copies until the game ends.
        /// </summary>
        private static readonly Dictionary<Material, Material> dark = new Dictionary<Material, Material>();
    }
}
