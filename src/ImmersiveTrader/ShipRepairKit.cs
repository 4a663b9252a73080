/*
 * Clones the hammer into a stackable kit item whose piece table holds only the hammer's repair
 * piece, and builds its ground model from the hammer, a plank and nails. Register drives the
 * setup, and BuildModel also stores the plank mesh source, scale and rotation in static fields
 * that ReconcileHand reads later. Until BuildModel has succeeded, no plank appears in the hand.
 * After either hand changes its equipment, ReconcileHand runs and adds or removes the left-hand
 * plank. While the kit is held, the patches limit highlighting to ships, answer the removal check
 * with true without running it, and keep piece selection closed. A kit is spent through the
 * Player.Repair prefix and postfix, which read the KitRepaired flag that the WearNTear.Repair
 * postfix sets.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObriNia;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader {
    // A ship repair kit: a copy of the hammer whose only piece is the repair tool, and which mends ships
    // only, one kit spent for each repair. Its model is the hammer with a plank and nails; held, a plank
    // shows in the other hand.
    internal static class ShipRepairKit {
        internal const int Reputation = 2;
        private const int StackSize = 10;

        // Lengths relative to the hammer's horizontal size.
        internal const float PlankLength = 1.15f;
        internal const float NailsLength = 0.7f;
        internal const float PlankYaw = 38f;
        /// <summary>
        /// The nails' top sits this fraction of their own height above the plank's underside, so
        /// most of their height hangs below the plank.
        /// </summary>
        internal const float NailsRise = 0.4f;
        // How far the plank reaches up into the hammer, in plank thicknesses.
        internal const float HammerSink = 0.15f;
        internal static readonly (string prefab, int amount)[] Cost = new[] {
            ("FineWood", 20), ("BronzeNails", 15), ("Resin", 10), ("SurtlingCore", 1)
        };

        /// <summary>
        /// Null when the field cannot be found, and KitInHand then reports false.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RightItem =
            AccessTools.Field(typeof(Humanoid), "m_rightItem");

        /// <summary>
        /// Set by BuildModel and read by ReconcileHand. While HandPlankSource is null,
        /// ReconcileHand adds no plank.
        /// </summary>
        private static Transform HandPlankSource;
        private static float HandPlankScale = 1f;
        private static Quaternion HandRotation = Quaternion.identity;
        private const string HandPlankName = "IT_KitPlankInHand";
        /// <summary>
        /// Compared with the right-hand item hash that VisEquipment records. It matches only when
        /// the kit's prefab name is the equipped item.
        /// </summary>
        private static readonly int KitHash = "IT_ShipRepairKit".GetStableHashCode();
        private static readonly System.Reflection.FieldInfo CurrentRightHash =
            AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash");
        private static readonly System.Reflection.FieldInfo CurrentLeftHash =
            AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");

        /// <summary>
        /// The check goes by the drop prefab's name, so a null item or a null prefab gives false.
        /// </summary>
        internal static bool IsKit(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && item.m_dropPrefab.name == "IT_ShipRepairKit";

        // Reads the equipped weapon straight from the humanoid's field.
        private static bool KitInHand() => Player.m_localPlayer != null
            && RightItem != null && IsKit(RightItem.GetValue(Player.m_localPlayer) as ItemDrop.ItemData);

        /// <summary>
        /// Returns false without adding an item when the hammer or its repair piece is missing. A
        /// failed model only logs a warning, and the item is still added.
        /// </summary>
        internal static bool Register() {
            var hammer = PrefabManager.Instance.GetPrefab("Hammer");
            var hammerDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            if (hammer == null || hammerDrop == null) {
                Plugin.Log.LogError("Ship repair kit: the hammer to copy is missing.");
                return false;
            }
            var kit = PrefabManager.Instance.CreateClonedPrefab("IT_ShipRepairKit", hammer);
            var source = hammerDrop.m_itemData.m_shared;
            var shared = new ItemDrop.ItemData.SharedData();
            // Shallow copy of every instance field, so the edits below change the kit alone.
            // Reference fields still point at the hammer's objects, except m_buildPieces, which is
            // replaced below, and m_icons, which is replaced only when the picture loads.
            foreach (var field in typeof(ItemDrop.ItemData.SharedData).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                field.SetValue(shared, field.GetValue(source));
            // m_dropPrefab points at the clone so that IsKit recognises stacks of this item.
            kit.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = kit };
            shared.m_name = Tr.T("Ship repair kit");
            shared.m_description = Tr.T("Planks, nails and a hammer tied in one bundle. Hold it like the hammer: it mends ships only, one kit for each repair.");
            shared.m_maxStackSize = StackSize;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_value = 0;
            var table = MakeTable(source.m_buildPieces);
            if (table == null) {
                Plugin.Log.LogError("Ship repair kit: the hammer has no repair piece.");
                return false;
            }
            shared.m_buildPieces = table;
            ItemKit.Apply(shared, "IT_ShipRepairKit", ItemRole.Loot);
            var icon = EmbeddedAssets.LoadSprite("ImmersiveTrader.Assets.ShipRepairKit.png", "IT_ShipRepairKit", TextureWrapMode.Clamp, "The ship repair kit's picture is missing.", true, false, FilterMode.Bilinear);
            if (icon != null) shared.m_icons = new[] { icon };
            try {
                BuildModel(kit);
            } catch (System.Exception e) {
                Plugin.Log.LogWarning("Ship repair kit: the model on the ground could not be put together: " + e.Message);
            }
            return ItemManager.Instance.AddItem(new CustomItem(kit, false));
        }

        // A table holding only the hammer's repair piece, in its own category.
        private static PieceTable MakeTable(PieceTable source) {
            // The first piece flagged m_repairPiece is taken, and null entries are skipped.
            var repair = source != null
                ? source.m_pieces.FirstOrDefault(p => p != null && p.GetComponent<Piece>() != null && p.GetComponent<Piece>().m_repairPiece)
                : null;
            if (source == null || repair == null) return null;
            var holder = new GameObject("IT_ShipRepairKitPieceTable");
            // The holder stays inactive and outlives scene loads, so the table survives as long as
            // the item does.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            var table = holder.AddComponent<PieceTable>();
            var category = repair.GetComponent<Piece>().m_category;
            // All and Max are not categories a piece can be listed under, so Misc is used instead.
            if (category == Piece.PieceCategory.All || category == Piece.PieceCategory.Max)
                category = Piece.PieceCategory.Misc;
            // The label is taken from the hammer's table at the same index. If the category is not
            // listed there, the generic misc label is used.
            int index = source.m_categories.IndexOf(category);
            table.m_pieces = new List<GameObject> { repair };
            table.m_categories = new List<Piece.PieceCategory> { category };
            table.m_categoryLabels = new List<string> {
                index >= 0 && index < source.m_categoryLabels.Count ? source.m_categoryLabels[index] : "$piece_category_misc"
            };
            table.m_canRemovePieces = false;
            table.m_canRemoveFeasts = false;
            table.m_skill = source.m_skill;
            table.m_hideAdvancedMenu = true;
            return table;
        }

        /// <summary>
        /// Sends all eight corners of the mesh's local box through the matrix and encloses them,
        /// giving an axis-aligned box in the target space. For example, a 2×1×1 box turned 90°
        /// about y becomes 1×1×2.
        /// </summary>
        private static Bounds BoundsIn(Mesh mesh, Matrix4x4 toRoot) {
            Bounds local = mesh.bounds;
            // Starts with zero size at the transformed centre, so Encapsulate grows the box only
            // from the real corners.
            var result = new Bounds(toRoot.MultiplyPoint3x4(local.center), Vector3.zero);
            // Each bit of corner picks a sign: bit 0 for x, bit 1 for y, bit 2 for z. Corner 5
            // (binary 101) is therefore (+,−,+).
            for (int corner = 0; corner < 8; corner++)
                result.Encapsulate(toRoot.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            return result;
        }

        private static Vector3 Axis(int i) {
            switch (i) {
                case 0: return Vector3.right;
                case 1: return Vector3.up;
                default: return Vector3.forward;
            }
        }

        // A copy of a source's mesh under root, centred and scaled; laid, its thinnest side faces up.
        private static GameObject Part(Transform root, string name, Transform source, float scale, bool lay) {
            var filter = source.GetComponent<MeshFilter>();
            var renderer = source.GetComponent<MeshRenderer>();
            var part = new GameObject(name).transform;
            part.SetParent(root, false);
            var model = new GameObject("mesh");
            model.transform.SetParent(part, false);
            model.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            Bounds bounds = filter.sharedMesh.bounds;
            Quaternion rotation = Quaternion.identity;
            if (lay) {
                float[] size = { bounds.size.x, bounds.size.y, bounds.size.z };
                // Axes are sorted by size, largest first. For example, size (0.1, 2, 0.5) gives
                // order {1, 2, 0}: longest is y, middle is z and shortest is x.
                int[] order = new[] { 0, 1, 2 }.OrderByDescending(i => size[i]).ToArray();
                Vector3 longest = Axis(order[0]);
                Vector3 middle = Axis(order[1]);
                Vector3 shortest = Axis(order[2]);
                // Flips middle when the three axes form a mirrored basis, so that the rotation
                // built next is a true rotation.
                if (Vector3.Dot(Vector3.Cross(shortest, middle), longest) < 0f) middle = -middle;
                // LookRotation sends forward to middle and up to shortest, and its right side then
                // lies along longest. The inverse lays longest along x, middle along z and
                // shortest along y.
                rotation = Quaternion.Inverse(Quaternion.LookRotation(middle, shortest));
            }
            model.transform.localRotation = rotation;
            model.transform.localScale = Vector3.one * scale;
            // Offsets the mesh by its rotated, scaled bounds centre, so the mesh centre sits at
            // the part's origin.
            model.transform.localPosition = -(rotation * bounds.center) * scale;
            return part.gameObject;
        }

        // The hammer, darkened to oak, over a plank with the nails beneath; the ground collider is fitted to all three.
        private static void BuildModel(GameObject kit) {
            // A missing source throws here, and Register catches it and logs a warning.
            Transform plankSource = PrefabManager.Instance.GetPrefab("FineWood")?.transform.Find("attach");
            Transform nailsSource = PrefabManager.Instance.GetPrefab("BronzeNails")?.transform.Find("model");
            Transform hammer = kit.transform.Find("attach/hammer");
            if (plankSource == null || nailsSource == null || hammer == null)
                throw new System.InvalidOperationException("a model to copy is missing");
            Transform root = kit.transform;
            Renderer hammerRenderer = hammer.GetComponent<MeshRenderer>();
            // Oak makes new material copies, so the original hammer's materials are left
            // untouched.
            hammerRenderer.sharedMaterials = hammerRenderer.sharedMaterials.Select(Oak).ToArray();
            Bounds hammerBounds = BoundsIn(hammer.GetComponent<MeshFilter>().sharedMesh, root.worldToLocalMatrix * hammer.localToWorldMatrix);
            // The hammer's horizontal length is the larger of its x and z extents in kit space,
            // and the plank and nails sizes are scaled from it.
            float hammerLength = Mathf.Max(hammerBounds.size.x, hammerBounds.size.z);
            Bounds plankBounds = plankSource.GetComponent<MeshFilter>().sharedMesh.bounds;
            // Example: with a hammer length of 1 and a plank whose longest side is 2, the scale is
            // 0.575, so the plank is 1.15 long.
            float plankScale = PlankLength * hammerLength / Mathf.Max(plankBounds.size.x, plankBounds.size.y, plankBounds.size.z);
            HandPlankSource = plankSource;
            HandPlankScale = plankScale;
            Transform attach = kit.transform.Find("attach");
            if (attach != null) {
                Bounds inHand = BoundsIn(hammer.GetComponent<MeshFilter>().sharedMesh, attach.worldToLocalMatrix * hammer.localToWorldMatrix);
                float[] handSize = { inHand.size.x, inHand.size.y, inHand.size.z };
                int[] order = new[] { 0, 1, 2 }.OrderByDescending(i => handSize[i]).ToArray();
                // The forward vector is cross(longest, shortest) and up is shortest, so right
                // comes out along the hammer's longest axis in attach space. The laid plank's
                // length then follows that axis, and its thin side follows the hammer's thinnest
                // axis.
                HandRotation = Quaternion.LookRotation(Vector3.Cross(Axis(order[0]), Axis(order[2])), Axis(order[2]));
            }
            GameObject plank = Part(root, "IT_KitPlank", plankSource, plankScale, true);
            float plankThickness = Mathf.Min(plankBounds.size.x, plankBounds.size.y, plankBounds.size.z) * plankScale;
            Bounds nailsBounds = nailsSource.GetComponent<MeshFilter>().sharedMesh.bounds;
            float nailsScale = NailsLength * hammerLength / Mathf.Max(nailsBounds.size.x, nailsBounds.size.z);
            GameObject nails = Part(root, "IT_KitNails", nailsSource, nailsScale, false);
            float nailsHeight = nailsBounds.size.y * nailsScale;
            // The plank's top rises HammerSink thicknesses above the hammer's lowest point. With a
            // thickness of 0.1, the overlap is 0.015.
            float plankTop = hammerBounds.min.y + HammerSink * plankThickness;
            float nailsTop = plankTop - plankThickness + NailsRise * nailsHeight;
            // The plank is centred under the hammer horizontally, with its centre half a thickness
            // below plankTop.
            plank.transform.localPosition = new Vector3(hammerBounds.center.x, plankTop - plankThickness / 2f, hammerBounds.center.z);
            plank.transform.localRotation = Quaternion.Euler(0f, PlankYaw, 0f);
            plank.transform.localScale = new Vector3(-1f, 1f, 1f);
            nails.transform.localPosition = new Vector3(hammerBounds.center.x, nailsTop - nailsHeight / 2f, hammerBounds.center.z);
            // Encloses the hammer, plank and nails in root space so that the ground collider
            // covers all three.
            Bounds all = hammerBounds;
            foreach (var filter in new[] { plank, nails }.Select(p => p.GetComponentInChildren<MeshFilter>(true)))
                all.Encapsulate(BoundsIn(filter.sharedMesh, root.worldToLocalMatrix * filter.transform.localToWorldMatrix));
            var box = kit.GetComponentInChildren<BoxCollider>(true);
            if (box != null) {
                // Resets the box's own transform, so its centre and size are not shifted, turned
                // or scaled by that object.
                box.transform.localPosition = Vector3.zero;
                box.transform.localRotation = Quaternion.identity;
                box.transform.localScale = Vector3.one;
                box.center = all.center;
                box.size = all.size;
            }
        }

        /// <summary>
        /// Pulls the colour halfway to dark brown and then tints it, keeping alpha. White (1,1,1)
        /// becomes (0.67, 0.62, 0.58) and then (0.5025, 0.434, 0.377). A material without _Color is
        /// copied unchanged.
        /// </summary>
        private static Material Oak(Material source) {
            var oak = new Material(source) { name = source.name + "_IT_Oak" };
            if (oak.HasProperty("_Color"))
                oak.color = Color.Lerp(oak.color, new Color(0.34f, 0.24f, 0.16f, oak.color.a), 0.5f) * new Color(0.75f, 0.7f, 0.65f, 1f);
            return oak;
        }

        // A plank in the left hand while the kit is in the right and the left is empty; removed otherwise.
        internal static void ReconcileHand(VisEquipment vis) {
            Transform hand = vis != null ? vis.m_leftHand : null;
            // If either hash field cannot be found, the hand is left as it is.
            if (hand == null || CurrentRightHash == null || CurrentLeftHash == null) return;
            // A left hash of 0 means the left hand is empty.
            bool wanted = HandPlankSource != null
                && (int)CurrentRightHash.GetValue(vis) == KitHash
                && (int)CurrentLeftHash.GetValue(vis) == 0;
            Transform existing = hand.Find(HandPlankName);
            if (!wanted) {
                if (existing != null) Object.Destroy(existing.gameObject);
                return;
            }
            // The plank is already present, so repeated calls never stack a second plank.
            if (existing != null) return;
            GameObject plank = Part(hand, HandPlankName, HandPlankSource, HandPlankScale, true);
            plank.transform.localRotation = HandRotation;
            plank.transform.localPosition = Vector3.zero;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
        internal static class RightHandPatch {
            private static void Postfix(VisEquipment __instance) {
                // The exception is logged through LogLimit under one key rather than escaping into
                // the equip call.
                try { ReconcileHand(__instance); } catch (System.Exception e) {
                    LogLimit.Warn(Plugin.Log, "kit.hand", "Ship repair kit: the plank in the other hand: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetLeftHandEquipped")]
        internal static class LeftHandPatch {
            /// <summary>
            /// Same work as the right-hand patch, so a change to either hand brings the plank up to
            /// date.
            /// </summary>
            private static void Postfix(VisEquipment __instance) {
                try { ReconcileHand(__instance); } catch (System.Exception e) {
                    LogLimit.Warn(Plugin.Log, "kit.hand", "Ship repair kit: the plank in the other hand: " + e.Message);
                }
            }
        }

        // With the kit in hand only ships are highlighted.
        [HarmonyPatch(typeof(WearNTear), "Highlight")]
        internal static class HighlightPatch {
            /// <summary>
            /// Returning false skips the highlight, so with the kit held, pieces that are not ships
            /// stay unlit.
            /// </summary>
            private static bool Prefix(WearNTear __instance) => !KitInHand() || __instance.GetComponent<Ship>() != null;
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        internal static class NoStationPatch {
            /// <summary>
            /// With the kit held, the check reports true and the original is skipped. Without the
            /// kit, the original runs as usual.
            /// </summary>
            private static bool Prefix(ref bool __result) { if (!KitInHand()) return true; __result = true; return false; }
        }

        // With the kit in hand the piece selection does not open.
        [HarmonyPatch(typeof(Hud), "TogglePieceSelection")]
        internal static class NoPanelPatch {
            /// <summary>
            /// Returning false cancels the toggle only while the kit is held.
            /// </summary>
            private static bool Prefix() => !KitInHand();
        }

        // Set when the ship's WearNTear accepted a repair during the current player repair.
        private static bool KitRepaired;

        // Records whether the piece accepted the repair, also when the owner applies it later.
        [HarmonyPatch(typeof(WearNTear), "Repair")]
        internal static class WearRepairPatch {
            /// <summary>
            /// Any accepted repair sets the flag. RepairPatch.Prefix clears it first, so only a
            /// repair inside the current call counts.
            /// </summary>
            private static void Postfix(bool __result) { if (__result) KitRepaired = true; }
        }

        // The kit repairs ships only; when the ship accepted the repair, one kit is spent.
        [HarmonyPatch(typeof(Player), "Repair", new[] { typeof(ItemDrop.ItemData), typeof(Piece) })]
        internal static class RepairPatch {
            private static bool Prefix(Player __instance, ItemDrop.ItemData toolItem, out float __state) {
                // A state of −1 tells the postfix that no kit repair on a ship took place.
                __state = -1f;
                KitRepaired = false;
                if (!IsKit(toolItem)) return true;
                var piece = __instance.GetHoveringPiece();
                // Skips the original for pieces that are not ships, so nothing is repaired and no
                // kit is spent.
                if (piece == null || piece.GetComponent<Ship>() == null) return false;
                var wear = piece.GetComponent<WearNTear>();
                // The recorded health is used only as a marker at 0 or above. A ship without
                // WearNTear keeps −1, and no kit is spent.
                if (wear != null) __state = wear.GetHealthPercentage();
                return true;
            }

            private static void Postfix(Player __instance, ItemDrop.ItemData toolItem, float __state) {
                if (__state < 0f || !IsKit(toolItem)) return;
                var wear = __instance.GetHoveringPiece()?.GetComponent<WearNTear>();
                // A kit is spent only when the ship accepted the repair, so a repair that changed
                // nothing costs nothing.
                if (wear == null || !KitRepaired) return;
                // The last kit is unequipped before it is removed.
                if (toolItem.m_stack <= 1) __instance.UnequipItem(toolItem, false);
                // Removes one kit from its stack. When the stack held one kit, that kit was
                // unequipped just before.
                __instance.GetInventory().RemoveOneItem(toolItem);
            }
        }
    }
}
