/*
 * Shows the food queued in a rack or smoker as small models, and lets such a piece take its wood
 * by tier. Once its network view is valid at Awake, each DrarinorFoodMachine refreshes twice a
 * second. Each refresh reads the queue and head from the ZDO, maps every slot to a queue index
 * through ProcessingRules, and rebuilds a slot only when its item changed, with FoodVisual copying
 * and fitting the source prefab's meshes. The Harmony prefix sends OnAddFuel of any Smelter that
 * carries a DrarinorFoodMachine to AddFuel, which checks the wood against the drarinor_tier stored
 * on the ZDO. SpawnOutput picks the product by that same stored tier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// The food on the shelves is built from the meshes of the source prefab, scaled to fit its slot.

namespace ImmersiveTrader.Roots
{
    static class FoodVisual
    {
        /// <summary>
        /// One renderable mesh of a prefab, kept with its shared mesh, its materials and its pose
        /// relative to the prefab root, so a copy can be rebuilt under any parent.
        /// </summary>
        sealed class MeshPart
        {
            public Mesh Mesh;
            public Material[] Materials;
            /// <summary>
            /// Maps the part's own space into prefab-root space; used both to measure the combined
            /// bounds and to pose the copied part.
            /// </summary>
            public Matrix4x4 Local;
        }

        /// <summary>
        /// Keyed by prefab name. The lists hold references to the prefab's shared meshes and
        /// materials, so every slot showing the same food reuses one entry.
        /// </summary>
        static readonly Dictionary<string, List<MeshPart>> Cache = new Dictionary<string, List<MeshPart>>();

        // The visible meshes of a prefab, without snow, relative to its root. Only found parts are cached.
        static List<MeshPart> Parts(string source)
        {
            if (Cache.TryGetValue(source, out var parts)) return parts;
            parts = new List<MeshPart>();
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(source) : null;
            if (prefab)
            {
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    if (!renderer || !filter.sharedMesh) continue;
                    // Any object with "snow" anywhere in its name, in any letter case, is left
                    // out.
                    if (filter.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Parts under an inactive child are hidden on the prefab, so they are not
                    // copied either.
                    if (!Shown(filter.transform, prefab.transform)) continue;
                    // The root's worldToLocal times the child's localToWorld gives the child's
                    // pose in root space, whatever the prefab's own world placement.
                    parts.Add(new MeshPart
                    {
                        Mesh = filter.sharedMesh,
                        Materials = renderer.sharedMaterials,
                        Local = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix,
                    });
                }
            }
            // An empty result is not stored, so a prefab that was missing, or not yet in
            // ZNetScene, is looked up again on the next call.
            if (parts.Count > 0) Cache[source] = parts;
            return parts;
        }

        /// <summary>
        /// Walks from t up to root, not including it, and fails on the first object whose own
        /// active flag is off. The root's state and anything above it are not checked.
        /// </summary>
        static bool Shown(Transform t, Transform root)
        {
            for (; t && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // Fits the food into size across and height up, standing on its lowest point.
        internal static GameObject Create(string source, float size, float height, Transform parent, Vector3 position, int layer)
        {
            var parts = Parts(source);
            if (parts.Count == 0) return null;
            // Starts empty so the first corner seeds the box; a box seeded at the origin would
            // stretch to include a point that is not part of the food.
            Bounds? bounds = null;
            foreach (var part in parts)
            {
                var meshBounds = part.Mesh.bounds;
                // All eight corners of each mesh box go through Local, because a rotated or scaled
                // box needs every corner to bound it. Bit 0 of k picks x, bit 1 picks y and bit 2
                // picks z, so k = 5 gives (max.x, min.y, max.z).
                for (int k = 0; k < 8; k++)
                {
                    var corner = new Vector3(
                        (k & 1) == 0 ? meshBounds.min.x : meshBounds.max.x,
                        (k & 2) == 0 ? meshBounds.min.y : meshBounds.max.y,
                        (k & 4) == 0 ? meshBounds.min.z : meshBounds.max.z);
                    var point = part.Local.MultiplyPoint3x4(corner);
                    if (!bounds.HasValue) bounds = new Bounds(point, Vector3.zero);
                    else { var grown = bounds.Value; grown.Encapsulate(point); bounds = grown; }
                }
            }
            // Always set here: parts is not empty, and each part adds eight points.
            var box = bounds.Value;
            // The larger horizontal side is fitted, so the food stays within size whichever way it
            // is turned.
            float width = Mathf.Max(box.size.x, box.size.z);
            // A box under 0.0001 on every axis cannot be scaled to fit, so no model is made.
            if (Mathf.Max(width, box.size.y) < 0.0001f) return null;
            // The tighter of the two limits wins, and a flat axis drops out through
            // float.MaxValue. For a box 0.6 wide and 0.2 tall, with size 0.3 and height 0.19, the
            // limits are 0.5 and 0.95, so the scale is 0.5.
            float scale = Mathf.Min(width > 0.0001f ? size / width : float.MaxValue, box.size.y > 0.0001f ? height / box.size.y : float.MaxValue);

            var root = new GameObject("DRARINOR food " + source) { layer = layer };
            root.transform.SetParent(parent, false);
            root.transform.localPosition = position;
            var model = new GameObject("model") { layer = layer };
            model.transform.SetParent(root.transform, false);
            model.transform.localScale = Vector3.one * scale;
            // Shifts the scaled model so that root's origin sits at the food's horizontal centre
            // and at its lowest point. With centre x 0.1, z 0, min.y -0.2 and scale 0.5, this
            // gives (-0.05, 0.1, 0).
            model.transform.localPosition = -scale * new Vector3(box.center.x, box.min.y, box.center.z);
            foreach (var part in parts)
            {
                var go = new GameObject("part") { layer = layer };
                go.transform.SetParent(model.transform, false);
                // A Transform cannot take a matrix, so Local is split into the translation in its
                // fourth column, its rotation and its scale.
                go.transform.localPosition = part.Local.GetColumn(3);
                go.transform.localRotation = part.Local.rotation;
                go.transform.localScale = part.Local.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
            }
            return root;
        }
    }

    public sealed class DrarinorSaltPan : MonoBehaviour { }

    public sealed class DrarinorFoodMachine : MonoBehaviour
    {
        public bool Smoke;
        /// <summary>
        /// Local positions under the machine where each slot's food stands; Refresh does nothing
        /// while this is null.
        /// </summary>
        public Vector3[] SlotPositions;
        public float SlotSize = 0.15f;
        public float SlotHeight = 0.3f;
        /// <summary>
        /// A per-slot height limit, used for slots within its length; any other slot falls back to
        /// SlotHeight.
        /// </summary>
        public float[] SlotHeights;
        public Transform Door;
        /// <summary>
        /// Starts at -90, the angle the door swings back to when no local player is near.
        /// </summary>
        float doorAngle = -90f;

        ZNetView view;
        Smelter smelter;
        GameObject[] slotObjects;
        /// <summary>
        /// The item name last built in each slot, so Refresh can skip slots whose item has not
        /// changed.
        /// </summary>
        string[] slotShown;

        void Awake()
        {
            view = GetComponent<ZNetView>();
            smelter = GetComponent<Smelter>();
            // First refresh after 0.3 s, then every 0.5 s; a view that is not valid at Awake never
            // starts the refresh.
            if (view && view.IsValid()) InvokeRepeating(nameof(Refresh), 0.3f, 0.5f);
        }

        // The door opens while the local player is within 4 m.
        void Update()
        {
            if (!Door) return;
            var local = Player.m_localPlayer;
            // Compares the squared distance with 16 to avoid a square root.
            bool near = local && (local.transform.position - transform.position).sqrMagnitude < 4f * 4f;
            // Turns at 160 degrees per second, so a full 90-degree swing takes about 0.56 s.
            doorAngle = Mathf.MoveTowards(doorAngle, near ? 0f : -90f, Time.deltaTime * 160f);
            Door.localRotation = Quaternion.Euler(0f, doorAngle, 0f);
        }

        /// <summary>
        /// Falls back to GetComponent whenever the cached field is empty.
        /// </summary>
        internal Smelter Smelter { get { return smelter ? smelter : smelter = GetComponent<Smelter>(); } }
        internal ZDO Z { get { return view && view.IsValid() ? view.GetZDO() : null; } }
        internal float Fuel { get { return Z == null ? 0f : Z.GetFloat(ZDOVars.s_fuel, 0f); } }
        /// <summary>
        /// 0 while there is no wood, so an old drarinor_tier no longer locks the tier. With wood
        /// loaded it is the stored tier, at least 1.
        /// </summary>
        internal int Tier { get { return Fuel > 0f && Z != null ? Math.Max(1, Z.GetInt("drarinor_tier", 1)) : 0; } }
        internal int Head { get { return Z == null ? 0 : Z.GetInt("drarinor_head", 0); } }

        internal List<string> Queue()
        {
            var list = new List<string>();
            var z = Z;
            if (z == null) return list;
            // The count lives in s_queued and the items in item0 up to item(n-1); a missing entry
            // reads as an empty string.
            int n = z.GetInt(ZDOVars.s_queued, 0);
            for (int i = 0; i < n; i++) list.Add(z.GetString("item" + i, ""));
            return list;
        }

        // Hover with the wood amount and the loaded tier.
        internal string FuelHover()
        {
            int tier = Tier;
            // The wood amount is rounded up, so 0.2 wood shows as 1.
            var text = Smelter.m_name + " (" + Tr.F("Wood {0}/{1}", Mathf.Ceil(Fuel), Smelter.m_maxFuel) + ")\n[<color=yellow><b>$KEY_Use</b></color>] " + Tr.T("Add wood");
            if (tier > 0) text += "\n<color=orange>" + Tr.T(Smelter.IsActive() ? Processing.FireName[tier] : Processing.LoadedName[tier]) + "</color>";
            return Localization.instance.Localize(text);
        }

        // No wood in the hand means loading from the bag, by tier. Wood of another tier than the
        // loaded one is refused until the wood is used up.
        internal bool AddFuel(Humanoid user, ItemDrop.ItemData item)
        {
            var z = Z;
            if (z == null) return false;
            var inventory = user.GetInventory();
            var smelter = Smelter;
            // Refuses when less than one unit of room is left: with a maximum of 50, a load of
            // 49.5 is already full.
            if (Fuel > smelter.m_maxFuel - 1f)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return false;
            }
            int tier = Tier;
            ItemDrop.ItemData pick = null;
            if (item != null)
            {
                // Wood in hand: its own tier decides, and the loaded tier must match unless
                // nothing is loaded.
                int one = Processing.FuelTier(Processing.PrefabName(item));
                if (one == 0) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
                if (tier != 0 && one != tier) { user.Message(MessageHud.MessageType.Center, Tr.F("{0}. Use up the wood first", Tr.T(Processing.LoadedName[tier]))); return false; }
                pick = item;
                tier = one;
            }
            else
            {
                // Index 0 holds the count for tier 1, index 1 for tier 2 and index 2 for tier 3.
                var counts = new[] { Processing.CountFuel(inventory, 1), Processing.CountFuel(inventory, 2), Processing.CountFuel(inventory, 3) };
                // The messages below read a 0 choice with locked set as the loaded tier blocking,
                // and without it as no usable wood.
                var choice = ProcessingRules.ChooseFuelTier(tier, counts, false, out bool locked);
                if (choice == 0)
                {
                    user.Message(MessageHud.MessageType.Center, locked ? Tr.F("{0}. Use up the wood first", Tr.T(Processing.LoadedName[tier])) : "$msg_donthaveany Wood");
                    return false;
                }
                tier = choice;
                // Takes the first inventory item of the chosen tier.
                foreach (var candidate in inventory.GetAllItems())
                    if (Processing.FuelTier(Processing.PrefabName(candidate)) == tier) { pick = candidate; break; }
                if (pick == null) return false;
            }
            // Taking ownership before writing drarinor_tier lets the tier change stick on this client.
            view.ClaimOwnership();
            user.Message(MessageHud.MessageType.Center, "$msg_added " + pick.m_shared.m_name + " (" + Tr.T(Processing.LoadedName[tier]) + ")");
            inventory.RemoveItem(pick, 1);
            z.Set("drarinor_tier", tier);
            // Only one item is removed and the tier written here; the wood amount itself is
            // counted by the RPC_AddFuel handler on the view.
            view.InvokeRPC("RPC_AddFuel");
            return true;
        }

        internal void SpawnOutput(string source, int stack)
        {
            // Reads the stored tier directly, not Tier, so a product still gets its tier after the
            // wood has run out; the tier is at least 1.
            string prefabName = Processing.FoodOutput(source, Math.Max(1, Z != null ? Z.GetInt("drarinor_tier", 1) : 1));
            if (prefabName == null) return; // no product for this tier
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (!prefab) return;
            var pos = Smelter.m_outputPoint ? Smelter.m_outputPoint.position : transform.position + transform.forward;
            // Drops at the output point, or one metre in front of the piece, with up to 0.2 of
            // sideways and 0.1 of depth scatter and a random yaw.
            var obj = UnityEngine.Object.Instantiate(prefab, pos + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), 0f, UnityEngine.Random.Range(-0.1f, 0.1f)), Quaternion.Euler(0f, (float)UnityEngine.Random.Range(0, 360), 0f));
            var drop = obj.GetComponent<ItemDrop>();
            if (drop)
            {
                // The stack is set before OnCreateNew, so the new item starts with the batch size.
                drop.m_itemData.m_stack = stack;
                ItemDrop.OnCreateNew(drop);
            }
            Smelter.m_produceEffects.Create(transform.position, transform.rotation);
        }

        void Refresh()
        {
            var z = Z;
            if (z == null || SlotPositions == null) return;
            // Sized on the first refresh from the SlotPositions length at that moment.
            if (slotObjects == null) { slotObjects = new GameObject[SlotPositions.Length]; slotShown = new string[SlotPositions.Length]; }
            var queue = Queue();
            for (int i = 0; i < SlotPositions.Length; i++)
            {
                string item = null;
                // The smoker maps shelves by queue length alone, while the rack also uses Head.
                int index = Smoke ? ProcessingRules.ShelfIndex(i, queue.Count) : ProcessingRules.RackIndex(i, Head, queue.Count);
                if (index >= 0) item = queue[index];
                // A slot with the same item, or that is still empty (null equal to null), is left
                // as it is, so models are rebuilt only on change.
                if (slotShown[i] == item) continue;
                if (slotObjects[i]) Destroy(slotObjects[i]);
                // An empty name clears the slot. A null from Create also leaves the slot empty,
                // while slotShown still records the item so it is not retried until the item
                // changes.
                slotObjects[i] = string.IsNullOrEmpty(item) ? null : FoodVisual.Create(item, SlotSize, SlotHeights != null && i < SlotHeights.Length ? SlotHeights[i] : SlotHeight, transform, SlotPositions[i], gameObject.layer);
                slotShown[i] = item;
            }
        }
    }

    static class OvenMachine
    {
        /// <summary>
        /// Null for a missing smelter or one without a food machine.
        /// </summary>
        internal static DrarinorFoodMachine Of(Smelter smelter) { return smelter ? smelter.GetComponent<DrarinorFoodMachine>() : null; }
    }

    // A smelter with a food machine takes its wood by tier.
    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    static class OvenAddFuelPatch
    {
        /// <summary>
        /// __1 and __2 are the hand and item arguments of OnAddFuel by position. Returning false
        /// skips the original and reports AddFuel's answer through __result; smelters without a
        /// machine, the salt pan among them, keep the original behaviour.
        /// </summary>
        static bool Prefix(Smelter __instance, Humanoid __1, ItemDrop.ItemData __2, ref bool __result)
        {
            var machine = OvenMachine.Of(__instance);
            if (!machine) return true;
            __result = machine.AddFuel(__1, __2);
            return false;
        }
    }

}
