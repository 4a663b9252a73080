using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The pirate ships' upgrade addons: for a ship of a given tier, each part is drawn at random
    /// (about half the time) with a random variant and a core level the tier allows. The drawn set
    /// is stored with the ship under its own key (looks only).
    /// </summary>
    internal static class PirateAddons
    {
        /// <summary>
        /// The four parts: name, variants, and the tier each core level needs.
        /// </summary>
        static readonly Part[] Parts =
        {
            new Part { Name = "oars",    Variants = new[] { "speed", "maneuver", "balanced" }, Core = new[] { 1, 3, 5 } },
            new Part { Name = "hull",    Variants = new[] { "health", "impact", "balanced" }, Core = new[] { 1, 2, 3 } },
            new Part { Name = "bow",     Variants = new[] { "ram" },                Core = new[] { 1, 3, 4 } },
            new Part { Name = "lantern", Variants = new[] { "lantern", "dn", "hooded" }, Core = new[] { 5, 5 } }
        };

        internal static string Key { get { return SeaNames.Key("addons"); } }

        /// <summary>
        /// A random assignment for a ship of <paramref name="tier"/> (1..7): each part is given or not
        /// with a coin flip, with a random variant and a random core allowed by the tier.
        /// </summary>
        internal static string Stamp(int tier)
        {
            // Tier 1..7 becomes a cap of 0..6, and a core level is allowed when the tier it needs
            // is at most the cap; e.g. tier 4 gives cap 3, so oars may take core 1 or 2 and the
            // lantern none.
            int cap = Mathf.Clamp(tier, 1, 7) - 1;
            List<string> parts = new List<string>();
            foreach (Part part in Parts)
            {
                List<int> valid = new List<int>();
                for (int i = 1; i <= part.Core.Length; i++)
                    if (part.Core[i - 1] <= cap) valid.Add(i);
                // Parts with no allowed core are skipped before the coin is flipped, so low tiers
                // never carry them.
                if (valid.Count == 0) continue;
                if (Random.value >= 0.5f) continue;
                string variant = part.Variants[Random.Range(0, part.Variants.Length)];
                int core = valid[Random.Range(0, valid.Count)];
                parts.Add(part.Name + "=" + variant + ":" + core);
            }
            // Format: name=variant:core joined by ';', e.g. "oars=speed:2;bow=ram:1"; an empty
            // string means no addons.
            return string.Join(";", parts.ToArray());
        }

        private sealed class Part
        {
            internal string Name;
            internal string[] Variants;
            internal int[] Core;
        }
    }

    /// <summary>
    /// Client side: builds the pirate ship's addons once its key reaches the client, handing Immersive
    /// Trader its own parsed assignment. Without that mod it logs one note and does nothing.
    /// </summary>
    public sealed class PirateAddonLooks : MonoBehaviour
    {
        private object handle;
        private float born;

        void Start()
        {
            born = Time.time;
            // Polls every second from 0.8 s on, because the key may reach the client later than
            // the ship does.
            InvokeRepeating("Try", 0.8f, 1f);
        }

        private void Try()
        {
            try
            {
                ZNetView view = GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                string text = view.GetZDO().GetString(PirateAddons.Key, "");
                if (text.Length == 0)
                {
                    // no key yet: keep asking for a few seconds, then the ship stays plain
                    if (Time.time - born > 8f) CancelInvoke("Try");
                    return;
                }
                Resolve();
                Ship ship = GetComponent<Ship>();
                // Without the other mod or a Ship component it stops for good and does not retry.
                if (parse == null || build == null || ship == null) { CancelInvoke("Try"); return; }
                object assignment = parse.Invoke(null, new object[] { text });
                handle = build.Invoke(null, new object[] { ship, assignment });
                // Stopped before the log line, so a failure while counting cannot cause a second
                // build.
                CancelInvoke("Try");
                // count of the renderers built, for the log line
                int parts = -1;
                try
                {
                    // The handle's type is known only by reflection; if it has no Root field, the
                    // count stays at -1.
                    var f = handle != null ? handle.GetType().GetField("Root", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) : null;
                    GameObject root = f != null ? f.GetValue(handle) as GameObject : null;
                    if (root != null) parts = root.GetComponentsInChildren<Renderer>(true).Length;
                }
                catch (System.Exception) { }
                SeaLog.Info("pirate addons: " + Utils.GetPrefabName(gameObject) + " carries " + text + " (looks only, " + parts + " parts built).");
            }
            catch (System.Exception e)
            {
                CancelInvoke("Try");
                SeaLog.Limited("sea.addons.build", "pirate addons: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
            }
        }

        void OnDestroy()
        {
            // The built looks are removed together with the ship; any failure during removal is
            // swallowed.
            try { if (handle != null && remove != null) remove.Invoke(handle, null); } catch (System.Exception) { }
        }

        // ---- Immersive Trader's handle (looked up by reflection; without it: no-ops) ----
        private static bool resolved;
        private static System.Reflection.MethodInfo parse, build, remove;

        private static void Resolve()
        {
            // The lookup runs once per session for all ships, even when it failed, so a missing
            // mod is logged once.
            if (resolved) return;
            resolved = true;
            try
            {
                System.Reflection.Assembly it = null;
                foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
                    if (asm.GetName().Name == "ImmersiveTrader") { it = asm; break; }
                if (it == null) { SeaLog.Limited("sea.addons.it", "pirate addons: Immersive Trader is not loaded: the ships have no addons."); return; }
                System.Type upgrades = it.GetType("ImmersiveTrader.ShipUpgrades");
                System.Type looks = it.GetType("ImmersiveTrader.ShipLooks");
                System.Type handleType = looks != null ? looks.GetNestedType("Handle", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) : null;
                parse = upgrades != null ? upgrades.GetMethod("Parse", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new System.Type[] { typeof(string) }, null) : null;
                if (looks != null)
                    foreach (System.Reflection.MethodInfo m in looks.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                        if (m.Name == "Build" && m.IsStatic && m.GetParameters().Length == 2) { build = m; break; }
                remove = handleType != null ? handleType.GetMethod("Remove", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) : null;
                if (parse == null || build == null) SeaLog.Limited("sea.addons.api", "pirate addons: this Immersive Trader has no ship upgrade looks (Parse/Build not found): the ships have no addons.");
            }
            catch (System.Exception e)
            {
                // After a failure, all three are cleared so no half-found API is used.
                build = null;
                parse = null;
                remove = null;
                SeaLog.Limited("sea.addons.resolve", "pirate addons: " + e.Message);
            }
        }
    }
}
