using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ImmersiveTrader.Models;
using ImmersiveTrader.Quests;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Keeps a trader in a place he can actually be in. It checks where the trader is after the game has put him there
    /// and, when he stands inside something, fixes it a step at a time: natural objects in the way are removed, then he
    /// is moved to the nearest free ground, then the ground is cleared and levelled. Every step is logged.
    /// </summary>
    internal static class TraderSpotGuard
    {
        internal sealed class State
        {
            public Vector3 Where;
            /// <summary>
            /// Lines tells a trader with no check yet apart by At staying at MinValue, not by this
            /// text.
            /// </summary>
            public string Status = "not checked on this client";
            /// <summary>
            /// Stage is the next fixing step: 0 removes natural objects, 1 moves him, 2 clears and
            /// levels, 3 or above tries one last move.
            /// </summary>
            public int Fixes, Stage;
            public DateTime At = DateTime.MinValue;
            public Vector3? SafeSpot;
        }
        /// <summary>
        /// Keyed by trader id, ignoring case.
        /// </summary>
        internal static readonly Dictionary<string, State> States = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);

        private static int _mask;
        private static bool _maskSet;
        private static int Mask
        {
            get
            {
                if (!_maskSet)
                {
                    // The layer mask is built on first use, since the layer names are looked up by
                    // name.
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
                    _maskSet = true;
                }
                return _mask;
            }
        }

        internal static State Of(string traderId)
        {
            // Creates and stores an empty state the first time an id is asked for.
            return States.TryGetValue(traderId, out State state) ? state : (States[traderId] = new State());
        }

        /// <summary>The free ground a trader was last moved to, if any.</summary>
        internal static Vector3? SafeSpot(string traderId)
        {
            return States.TryGetValue(traderId, out State state) ? state.SafeSpot : null;
        }

        private static void Shape(GameObject npc, out float radius, out float height)
        {
            radius = 0.38f; height = 1.8f;
            CapsuleCollider c = npc != null ? npc.GetComponent<CapsuleCollider>() : null;
            if (c == null) return;
            // Scale is floored at 0.1 so a flattened model still gets a usable shape; the 0.9
            // factor makes the test capsule a little thinner than his own collider.
            float scale = Mathf.Max(0.1f, npc.transform.lossyScale.y);
            radius = Mathf.Clamp(c.radius * scale * 0.9f, 0.25f, 1.2f);
            height = Mathf.Clamp(c.height * scale, 1.2f, 4f);
        }

        private static bool IsCampPiece(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("ImmersiveTrader_", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Whether a collider counts as something he stands in. The ground, characters, his own colliders, items,
        /// pickables and the camp's own pieces do not.
        /// </summary>
        private static bool Solid(Collider c, GameObject npc)
        {
            if (c == null || !c.enabled || c.isTrigger) return false;
            // Order matters: the terrain, characters and his own colliders are ruled out before
            // anything counts as solid.
            if (c.GetComponentInParent<Heightmap>() != null) return false;   // the ground: he stands on it
            if (c.GetComponentInParent<Character>() != null) return false;   // a character, including his own
            if (npc != null && c.transform.IsChildOf(npc.transform)) return false;
            if (c.GetComponentInParent<ItemDrop>() != null || c.GetComponentInParent<Pickable>() != null) return false;
            if (IsCampPiece(c.transform)) return false;
            return true;
        }

        private static string Describe(Collider c)
        {
            string path = c.transform.name;
            // The path is built upward until it passes 120 characters, so deep hierarchies still
            // give a short log line.
            for (Transform p = c.transform.parent; p != null && path.Length < 120; p = p.parent) path = p.name + "/" + path;
            return $"{c.GetType().Name} {c.bounds.size.x:0.#}x{c.bounds.size.y:0.#}x{c.bounds.size.z:0.#} m, layer {LayerMask.LayerToName(c.gameObject.layer)}: {path}";
        }

        /// <summary>Whether he is standing in something, overlapping the capsule from just above the ground to his full height.</summary>
        internal static bool Blocked(GameObject npc, Vector3 feet, out string why, out List<Collider> by)
        {
            why = ""; by = new List<Collider>();
            // Being more than 0.4 m below the terrain counts as blocked even when nothing
            // overlaps.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(feet, out float ground)
                && feet.y < ground - 0.4f)
            { why = $"{ground - feet.y:0.0} m under the ground"; return true; }
            Shape(npc, out float radius, out float height);
            // The capsule starts 0.15 m above his feet, so the ground he stands on is not caught;
            // the top is at least 0.25 m above the radius even for a short shape.
            Vector3 h0 = feet + Vector3.up * (radius + 0.15f), h1 = feet + Vector3.up * Mathf.Max(radius + 0.25f, height - radius);
            foreach (Collider c in Physics.OverlapCapsule(h0, h1, radius, Mask, QueryTriggerInteraction.Ignore))
                if (Solid(c, npc)) by.Add(c);
            if (by.Count == 0) return false;
            why = Describe(by[0]) + (by.Count > 1 ? $" (+{by.Count - 1} more)" : "");
            return true;
        }

        /// <summary>A piece that forms part of the landscape rather than a placed piece: tree, rock, bush and the like.</summary>
        private static bool Natural(GameObject go)
        {
            if (go == null || IsCampPiece(go.transform)) return false;
            return NativeObjects.IsNaturalInstance(go, true);
        }

        /// <summary>
        /// Takes the natural objects out of the trader's way for good: each is claimed and destroyed through the network
        /// scene, once per object.
        /// </summary>
        private static int RemoveNatural(IEnumerable<Collider> colliders)
        {
            int fixes = 0;
            HashSet<GameObject> done = new HashSet<GameObject>();
            foreach (Collider c in colliders)
            {
                ZNetView view = c != null ? c.GetComponentInParent<ZNetView>() : null;
                // done.Add is false for a second collider of the same object, so each object is
                // destroyed once.
                if (view == null || !view.IsValid() || !Natural(view.gameObject) || !done.Add(view.gameObject)) continue;
                // Ownership is claimed first so this peer is allowed to destroy the network
                // object.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                fixes++;
            }
            return fixes;
        }

        /// <summary>
        /// The nearest ground within reach that the trader would not be dropped into either, searched outward in rings,
        /// out of the water and with enough open space around it.
        /// </summary>
        internal static Vector3? FindFree(GameObject npc, Vector3 home, float reach)
        {
            for (float r = 1.5f; r <= reach; r += 1.5f)
            {
                // More points on wider rings, about one every 1.5 m: 8 points up to r = 1.5, 24 at
                // r = 6, 48 at r = 12.
                int n = Mathf.Max(8, Mathf.RoundToInt(r * 4f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    Vector3 spot = new Vector3(home.x + Mathf.Cos(a) * r, home.y, home.z + Mathf.Sin(a) * r);
                    if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(spot, out float ground)) continue;
                    Vector3 feet = new Vector3(spot.x, ground + 0.05f, spot.z);
                    // A failing water lookup is ignored and the spot is kept.
                    try { if (Floating.GetLiquidLevel(feet, 1f, LiquidType.All) > ground + 0.3f) continue; } catch (Exception) { }
                    if (Blocked(npc, feet, out _, out _)) continue;
                    // and not shut in: at least three of eight directions have to be open
                    int open = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        float b = k * Mathf.PI / 4f;
                        // A direction is open when nothing in the mask is hit within 3 m at 1 m
                        // above the feet.
                        if (!Physics.Raycast(feet + Vector3.up * 1f, new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b)), 3f, Mask, QueryTriggerInteraction.Ignore)) open++;
                    }
                    if (open >= 3) return feet;
                }
            }
            return null;
        }

        /// <summary>Checks where the trader stands and takes the next step of fixing it; returns a spot to move him to, if any.</summary>
        internal static Vector3? Check(string traderId, GameObject npc, Vector3 home)
        {
            State st = Of(traderId);
            Vector3 where = npc.transform.position;
            st.Where = where; st.At = DateTime.Now;
            // Transforms are synced so overlap tests see objects moved this frame.
            Physics.SyncTransforms();

            if (!Blocked(npc, where, out string why, out List<Collider> by))
            {
                // The free message is logged only when a fix was under way.
                if (st.Stage != 0) Plugin.Log.LogInfo($"Trader spot {traderId}: free now (after {st.Fixes} fix(es)).");
                st.Status = st.Fixes == 0 ? "free" : $"free (fixed: {st.Fixes} time(s))";
                st.Stage = 0;
                return null;
            }
            st.Status = "BLOCKED: " + why;
            Plugin.Log.LogWarning($"Trader spot {traderId}: at {where.x:0.0},{where.y:0.0},{where.z:0.0} he stands in {why} (step {st.Stage}).");

            if (st.Stage == 0)   // first the natural objects in his way: trees, rocks and the like
            {
                int removed = RemoveNatural(by);
                if (removed > 0)
                {
                    st.Fixes++;
                    Plugin.Log.LogWarning($"Trader spot {traderId}: {removed} natural object(s) in his way taken out of the world.");
                    st.Status = $"fixing: {removed} natural object(s) removed";
                    st.Stage = 1;
                    // After removing objects he is checked again next time instead of being moved
                    // at once.
                    return null;
                }
                // With nothing natural to remove, the move step follows in this same call.
                st.Stage = 1;
            }

            switch (st.Stage)
            {
                case 1:   // move him to the nearest place he fits
                    Vector3? spot = FindFree(npc, home, 12f);
                    if (spot != null)
                    {
                        // A successful move starts the steps from 0 again for any later check.
                        st.Stage = 0; st.Fixes++; st.SafeSpot = spot; st.Status = "fixed: moved to the nearest free ground";
                        Plugin.Log.LogWarning($"Trader spot {traderId}: moved to {spot.Value.x:0.0},{spot.Value.y:0.0},{spot.Value.z:0.0} ({Vector3.Distance(spot.Value, where):0.0} m away).");
                        return spot;
                    }
                    st.Stage = 2;
                    return null;
                case 2:   // nothing free in reach: clear and level the ground he is actually on
                    Vector3 groundSpot = where;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(where, out float groundHeight)) groundSpot.y = groundHeight;
                    // The ground is levelled at his own spot, not at home, since no free spot was
                    // found around home.
                    int cleared = GroundTools.ClearAndLevel(groundSpot, 12f);
                    st.Fixes++; st.Stage = 3;
                    st.Status = $"fixing: 12 m of ground cleared and levelled ({cleared} object(s) removed)";
                    Plugin.Log.LogWarning($"Trader spot {traderId}: no free ground within 12 m: it was cleared and levelled ({cleared} object(s) removed).");
                    return null;
                default:
                {
                    Vector3? free = FindFree(npc, home, 12f);
                    if (free != null) { st.Stage = 0; st.SafeSpot = free; st.Status = "fixed: moved after levelling"; return free; }
                    // Back to step 1, so later checks keep trying to move him without clearing the
                    // ground again.
                    st.Stage = 1; st.Status = "BLOCKED and not fixed: " + why;
                    Plugin.Log.LogError("Trader spot " + traderId + $": still shut in ({why}) and no free ground within 12 m; his camp needs another place (it camps force) - see 'it camps status'.");
                    return null;
                }
            }
        }

        internal static IEnumerable<string> Lines()
        {
            yield return "Trader spots (checked on this client by the peer that owns each trader):";
            foreach (var t in TraderRegistry.Traders.Where(t => !t.IsLegendary))
            {
                if (!States.TryGetValue(t.Id, out State s) || s.At == DateTime.MinValue)
                    yield return $"  {t.Id,-12} not loaded on this client";
                else
                    yield return $"  {t.Id,-12} {s.Status}  at {s.Where.x:0},{s.Where.y:0},{s.Where.z:0}  fixes {s.Fixes}  checked {s.At:HH:mm:ss}";
            }
        }

        internal static IEnumerable<string> Problems()
        {
            // Only traders checked on this client whose status is blocked or still being fixed are
            // listed.
            var bad = TraderRegistry.Traders.Where(t => !t.IsLegendary && States.TryGetValue(t.Id, out State s)
                && s.At != DateTime.MinValue && (s.Status.StartsWith("BLOCKED", StringComparison.Ordinal) || s.Status.StartsWith("fixing", StringComparison.Ordinal))).ToList();
            if (bad.Count == 0) yield break;
            yield return "Trader spots:";
            foreach (var t in bad) yield return "  " + t.Name + ": " + States[t.Id].Status;
        }

        internal static void Report(StringBuilder sb)
        {
            sb.AppendLine("--- Trader spots (Immersive Trader) ---");
            foreach (string line in Lines()) sb.AppendLine(line);
            sb.AppendLine();
        }
    }
}
