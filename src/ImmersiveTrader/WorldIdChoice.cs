using System;
using System.Collections.Generic;
using System.Linq;

namespace ImmersiveTrader
{
    /// <summary>
    /// Chooses the identity of a world: the stored one is kept unless it was never seen while
    /// the current one was. Without a stored one, the current uid is taken when it was seen or
    /// nothing was seen at all, else the most counted one.
    /// </summary>
    internal static class WorldIdChoice
    {
        /// <summary>
        /// Picks the world's id from the current raw uid, the stored uid and how often each uid was
        /// counted; how receives a short reason for the log.
        /// </summary>
        internal static string Choose(string raw, string stored,
            IReadOnlyDictionary<string, int> counts, out string how)
        {
            if (stored == null)
            {
                // A raw uid that was counted, or an empty count, means this uid is taken as is on
                // first sight.
                if (counts.ContainsKey(raw) || counts.Count == 0)
                { how = "first seen: this uid is remembered"; return raw; }
                // Highest count wins; equal counts fall back to ordinal key order, so the result
                // does not depend on dictionary order. Example: {"b":3,"a":3,"c":1} gives "a".
                string winner = counts.OrderByDescending(c => c.Value).ThenBy(c => c.Key,
                    StringComparer.Ordinal).First().Key;
                how = "recovered from the state files";
                return winner;
            }
            if (stored != raw)
            {
                counts.TryGetValue(stored, out int storedSeen);
                counts.TryGetValue(raw, out int currentSeen);
                // The stored uid is replaced only when it was never counted and the current one
                // was; if both were counted, or neither, the stored one stays.
                if (storedSeen == 0 && currentSeen > 0)
                { how = "corrected"; return raw; }
            }
            how = "remembered";
            return stored;
        }
    }

    /// <summary>
    /// The physics of an item placed into the world, on the layer of the reference item Wood.
    /// </summary>
    internal static class WorldItemPhysics
    {
        /// <summary>
        /// -2 marks "not resolved yet"; NameToLayer returns -1 for an unknown name, so -1 can be
        /// cached as a result.
        /// </summary>
        private static int _referenceLayer = -2;

        /// <summary>The layer of the reference item's first non-trigger collider, else the
        /// "item" layer.</summary>
        internal static int ReferenceItemLayer()
        {
            // The layer is resolved once and cached; later calls return the same value even if the
            // prefab changes.
            if (_referenceLayer != -2) return _referenceLayer;
            int resolved = UnityEngine.LayerMask.NameToLayer("item");
            var reference = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Wood");
            if (reference != null)
            {
                // Starts from the object's own layer so a Wood without a solid collider still
                // gives a layer.
                resolved = reference.layer;
                foreach (var collider in reference.GetComponentsInChildren<UnityEngine.Collider>(true))
                {
                    // Trigger colliders are skipped because they do not take part in physical
                    // contact; the first solid one decides.
                    if (!collider.isTrigger) { resolved = collider.gameObject.layer; break; }
                }
                Plugin.Log.LogDebug("World item physics: reference item Wood is on layer "
                    + UnityEngine.LayerMask.LayerToName(reference.layer) + " (collider layer "
                    + UnityEngine.LayerMask.LayerToName(resolved) + ").");
            }
            // Caches the result; a -1 from a missing "item" layer is cached too and callers then
            // keep their own layer.
            return _referenceLayer = resolved;
        }

        /// <summary>
        /// A clone of a scroll keeps only its box collider; all other colliders are removed
        /// and the clone is moved to the reference item's layer.
        /// </summary>
        internal static void NormalizeClone(UnityEngine.GameObject clone)
        {
            // GetComponent only looks at the root, so a box collider on a child is removed like
            // any other collider.
            var pickup = clone.GetComponent<UnityEngine.BoxCollider>();
            int removed = 0;
            foreach (var collider in clone.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                if (collider == pickup) continue;
                // DestroyImmediate removes the collider at once, so the layer change and the log
                // below already see the final set.
                UnityEngine.Object.DestroyImmediate(collider);
                removed++;
            }
            int referenceLayer = ReferenceItemLayer();
            // A negative layer means none was found; the clone then keeps its current layer.
            if (referenceLayer >= 0) clone.layer = referenceLayer;
            Plugin.Log.LogDebug($"World item physics {clone.name} (clone of a scroll): {removed} extra collider(s) removed, box {(pickup != null ? pickup.size.ToString("0.00") : "missing")}, layer {UnityEngine.LayerMask.LayerToName(clone.layer)}.");
        }

        /// <param name="prefab">The finished prefab.</param>
        /// <param name="visualSize">The combined local bounds size of the visual.</param>
        /// <param name="visualBottom">The visual's lowest point, where the pickup collider
        /// starts.</param>
        /// <param name="visualName">The visual's name.</param>
        /// <param name="visualBottomLocal">The visual's lowest point in the prefab's local
        /// frame.</param>
        internal static void Setup(UnityEngine.GameObject prefab, UnityEngine.Vector3 visualSize,
            float visualBottom, string visualName, float visualBottomLocal)
        {
            // An existing Rigidbody is reused so setting up the same prefab twice does not add a
            // second one.
            var rigidbody = prefab.GetComponent<UnityEngine.Rigidbody>()
                ?? prefab.AddComponent<UnityEngine.Rigidbody>();
            rigidbody.mass = 0.1f;
            rigidbody.interpolation = UnityEngine.RigidbodyInterpolation.Interpolate;
            // Continuous detection with light mass keeps a small falling item from passing through
            // thin ground; depenetration is capped at 2 so an overlapping spawn is pushed out
            // gently instead of flung.
            rigidbody.collisionDetectionMode = UnityEngine.CollisionDetectionMode.ContinuousDynamic;
            rigidbody.maxDepenetrationVelocity = 2f;
            int layerBefore = prefab.layer;
            // the last non-trigger collider's layer, unless the reference item's layer is known
            int newLayer = prefab.layer;
            // Every collider, trigger or not, is destroyed; only the single box added below stays.
            foreach (var collider in prefab.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                if (!collider.isTrigger)
                    newLayer = collider.gameObject.layer;
                UnityEngine.Object.DestroyImmediate(collider);
            }
            int referenceLayer = ReferenceItemLayer();
            // The reference layer overrides the layer taken from the removed colliders whenever it
            // is known.
            if (referenceLayer >= 0) newLayer = referenceLayer;
            prefab.layer = newLayer;
            Plugin.Log.LogDebug("World item physics " + prefab.name + ": collider layer "
                + UnityEngine.LayerMask.LayerToName(layerBefore) + " -> "
                + UnityEngine.LayerMask.LayerToName(newLayer) + ".");
            // Height is at least 0.2 so a flat visual still has a collider that can be picked up.
            float height = UnityEngine.Mathf.Max(0.2f, visualSize.y);
            var pickup = prefab.AddComponent<UnityEngine.BoxCollider>();
            // Width and depth are 85% of the visual, at least 0.15. Example: visual 0.4 x 0.1 x
            // 0.1 gives box 0.34 x 0.2 x 0.15.
            pickup.size = new UnityEngine.Vector3(
                UnityEngine.Mathf.Max(0.15f, visualSize.x * 0.85f), height,
                UnityEngine.Mathf.Max(0.15f, visualSize.z * 0.85f));
            // Centre at the bottom plus half the height, so the box's underside sits at the
            // visual's lowest point.
            pickup.center = new UnityEngine.Vector3(0f, visualBottom + height * 0.5f, 0f);
            // the visual's own lowest point is placed on the ground
            var settler = prefab.GetComponent<ImmersiveTrader.Components.VisualGroundSnap>()
                ?? prefab.AddComponent<ImmersiveTrader.Components.VisualGroundSnap>();
            settler.VisualName = visualName;
            settler.VisualBottomLocal = visualBottomLocal;
        }
    }

    /// <summary>The current world's scope as the trader reputation knows it.</summary>
    internal static class WorldScope
    {
        internal static string Own() => TraderReputation.WorldOwn();

        /// <summary>
        /// Falls back to the multiplayer world id when the reputation has no own scope.
        /// </summary>
        internal static string Id() => Own() ?? MultiplayerPlayerState.WorldId();

        internal static bool Keeps() => TraderReputation.WorldKeeps();

        internal static IReadOnlyCollection<string> ReadIds() => TraderReputation.WorldReadIds();

        internal static string Kind()
        {
            // An empty kind means the world has no own scope; otherwise "kept" or "new" depends on
            // whether old state is kept.
            if (Own() == null) return string.Empty;
            return Keeps() ? "kept" : "new";
        }
    }

    /// <summary>
    /// Decides, per state key, whether a world reads its own tagged copy or the untagged one.
    /// Keys without a world tag are the old ones.
    /// </summary>
    internal static class WorldScopeRules
    {
        private const string Mark = "@";
        private const string TagPrefix = "w-";

        internal static string Scoped(string key, string tag) => key + Mark + tag;
        /// <summary>
        /// Untagged means the key has no "@" directly followed by the world tag prefix.
        /// </summary>
        internal static bool IsOld(string key) => !key.Contains(Mark + WorldTag.Prefix);

        /// <summary>What the state knows about the current world: it has its own tag, or none
        /// (its files without one still count), or nothing is known yet.</summary>
        internal enum Knowledge { Unknown, Old, Known }

        /// <summary>Which name a world reads the value from and saves it under: its own
        /// tagged copy - or, in an old world (without tag), the untagged one.</summary>
        internal static string KeyToUse(Knowledge knowledge, string key, string tag) =>
            knowledge == Knowledge.Known ? Scoped(key, tag)
            : knowledge == Knowledge.Old ? key : null;

        /// <summary>The first value of the ids in the caller's order that has one;
        /// found is false when none has one - the default is the caller's.</summary>
        internal static bool Find<T>(IEnumerable<string> idsOwnFirst,
            Func<string, KeyValuePair<bool, T>> get, out T value)
        {
            // Order matters: the first id whose getter reports a value wins, even if later ids
            // have one too.
            foreach (string id in idsOwnFirst)
            {
                var result = get(id);
                if (result.Key) { value = result.Value; return true; }
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Whether a client's report counts: always without an own tag; a report without a
        /// scope counts when the world keeps its old state; otherwise only a report for the
        /// own tag.
        /// </summary>
        internal static bool ReportCounts(string clientScope, string ownTag, bool keeps) =>
            string.IsNullOrEmpty(ownTag) ? true : (clientScope == null ? keeps : clientScope == ownTag);

        /// <summary>The report is sent again when the tag told differs from the scope the
        /// last report was sent for.</summary>
        internal static bool ReportAgain(string sentScope, string toldTag) =>
            !string.IsNullOrEmpty(toldTag) && sentScope != toldTag;
    }
}
