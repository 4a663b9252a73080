/*
 * Builds the planting items, crop pieces and grown plants from the plant catalog by cloning the
 * game's carrot, blueberry and sapling prefabs, then registers them with Jotunn's item, prefab and
 * piece managers. Register must run first: it fills Items, which RegisterCrop and the legacy
 * cuttings look up by prefab name, and each crop row is built from one seed entry and one harvest
 * entry. Each failure is caught per entry and passed to the error callback, so one bad entry
 * doesn't stop the rest. Pieces and Items.Count feed the console status line. PlantStagePatch
 * hooks the game's plant start and points its stage fields at the custom visuals.
 */
namespace ImmersiveTrader.Roots {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using HarmonyLib;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using UnityEngine;

    static class Plants {
        /// <summary>
        /// Keyed by the clone's prefab name and filled only after ItemManager accepts the item, so
        /// a failed item is absent and any crop that needs it throws "Missing planting/harvest
        /// item". A repeated prefab name makes Add throw, and that error is reported for that item.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
        /// <summary>
        /// Counts only crops that reach the Cultivator menu; legacy crops registered with menu
        /// false are not counted.
        /// </summary>
        internal static int Pieces;

        internal static void Register(Action<string> error) {
            foreach (PlantItem item in PlantCatalog.Items) {
                try {
                    GameObject nativeCrop = PrefabManager.Instance.GetPrefab(item.Seed ? "CarrotSeeds" : "Carrot");
                    if (!nativeCrop) throw new Exception("Missing native crop item");
                    GameObject obj = RootsModule.Clone(item.Prefab, nativeCrop);
                    ItemDrop drop = obj.GetComponent<ItemDrop>();
                    ItemDrop.ItemData.SharedData data = new ItemDrop.ItemData.SharedData();
                    // Copies every SharedData field, public and private, into a fresh instance so
                    // the edits below don't touch the native crop's shared data. Reference-typed
                    // fields such as arrays still point at the native objects, which is why
                    // m_icons is replaced with a new array rather than edited.
                    foreach (System.Reflection.FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)) field.SetValue(data, field.GetValue(nativeCrop.GetComponent<ItemDrop>().m_itemData.m_shared));
                    drop.m_itemData = new ItemDrop.ItemData();
                    drop.m_itemData.m_shared = data;
                    drop.m_itemData.m_dropPrefab = obj;
                    ItemKit.Apply(data, item.Prefab, ItemRole.Loot);
                    data.m_name = item.Name;
                    data.m_description = item.Seed ? Tr.F("Plant to grow {0}.", Tr.T(item.Name.Replace(" Seeds", ""))) : PlantCatalog.Description(item.Id);
                    data.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    data.m_food = 0; data.m_foodStamina = 0; data.m_foodEitr = 0; data.m_foodBurnTime = 0;
                    data.m_maxStackSize = item.Seed ? 100 : 50; data.m_weight = .1f; data.m_buildPieces = null; data.m_appendToolTip = null;
                    // FirstOrDefault passes the native icon as a fallback, or null if the native
                    // item has none.
                    data.m_icons = new[] {PlantModels.Icon(item.Model, data.m_icons.FirstOrDefault())};
                    PlantModels.HideOriginal(obj);
                    // Seeds get a smaller model than harvests (.38 against .6).
                    GameObject model = PlantModels.Visual(obj, item.Model, item.Seed ? .38f : .6f, false);
                    model.transform.localPosition = new Vector3(0f, .02f, 0);
                    if (!ItemManager.Instance.AddItem(new CustomItem(obj, false))) throw new Exception("Item registration failed");
                    Items.Add(item.Prefab, obj);
                } catch (Exception e) { error(item.Id + ": " + e); }
            }
            foreach (int row in PlantCatalog.Rows) {
                try { RegisterCrop(row, true); } catch (Exception e) { error("Crop " + row + ": " + e); }
            }
            // Rows 5 and 7 are built without a menu entry. RegisterCrop maps them to the visuals
            // of models 4 and 6, so they exist only as prefabs.
            foreach (int model in new[] {5, 7}) {
                try { RegisterCrop(model, false); } catch (Exception e) { error("Legacy crop " + model + ": " + e); }
            }
            // Must run after the item loop: Items[pair[1]] throws KeyNotFoundException if the
            // flower item failed. The cutting reuses the flower's SharedData reference and sets
            // the flower as its drop prefab, so it shows as the same item and drops as flowers.
            foreach (string[] pair in new[] {new[] {"IT_FoxgloveCutting", "IT_FoxgloveFlowers"}, new[] {"IT_LavenderCutting", "IT_LavenderFlowers"}}) {
                try {
                    GameObject source = Items[pair[1]]; GameObject obj = RootsModule.Clone(pair[0], source);
                    obj.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData{m_shared = source.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = source};
                    ItemKit.Declare(pair[0], ItemRole.Loot);
                    ItemManager.Instance.AddItem(new CustomItem(obj, false));
                } catch (Exception e) { error("Legacy cutting: " + e); }
            }
        }

        static void RegisterCrop(int row, bool menu) {
            // Maps a catalog row to its visual set. Each model owns four consecutive visual
            // indexes: young, middle, mature, and an unused fourth. For example, row 7 gives model
            // 6, which uses visuals 24 (young), 25 (middle) and 26 (mature).
            int model = row == 7 ? 6 : row == 5 ? 4 : row;
            PlantItem seed = PlantCatalog.Items[PlantCatalog.Input(row)], harvest = PlantCatalog.Items[PlantCatalog.Output(row)];
            if (!Items.ContainsKey(seed.Prefab) || !Items.ContainsKey(harvest.Prefab)) throw new Exception("Missing planting/harvest item");
            // Bushes start from the blueberry bush so they keep a Destructible. Other crops start
            // from the carrot pickable, which is single-harvest.
            GameObject mature = RootsModule.Clone(PlantCatalog.CropPrefab(row) + "_Mature", PlantCatalog.Bush(row) ? "BlueberryBush" : "Pickable_Carrot");
            PlantModels.HideOriginal(mature);
            GameObject maturePrefab = PlantModels.Visual(mature, model * 4 + 2, 0f, false);
            Pickable pick = mature.GetComponent<Pickable>();
            ResizeColliders(mature, PlantCatalog.Heights[row], PlantCatalog.ColliderRadius(row));
            if (PlantCatalog.Bush(row)) WalkThrough(mature);
            // Bushes give the configured flowers per pick; other crops give the catalog yield.
            pick.m_itemPrefab = Items[harvest.Prefab]; pick.m_amount = PlantCatalog.Bush(row) ? RootsModule.FlowersPerPick.Value : PlantCatalog.Yield(row);
            pick.m_overrideName = PlantCatalog.PlantNames[model];
            // A respawn time of 0 leaves non-bush crops without regrowth, while bushes regrow
            // after the configured minutes.
            pick.m_respawnTimeMinutes = PlantCatalog.Bush(row) ? RootsModule.FlowerRegrowMinutes.Value : 0f;
            // Find returns null if the mature visual has no "Flowers" child, and .gameObject then
            // throws. The caller reports this as a crop error.
            pick.m_hideWhenPicked = PlantCatalog.Bush(row) ? maturePrefab.transform.Find("Flowers").gameObject : null;
            if (PlantCatalog.Bush(row)) mature.AddComponent<DrarinorPickTuning>().Kind = "flower";
            pick.m_defaultPicked = false; pick.m_defaultEnabled = true;
            pick.m_respawnTimeInitMin = pick.m_respawnTimeInitMax = 0f; pick.m_extraDrops = new DropTable();
            // The hover text sits at 65% of the plant height, so a 1.0 m plant hovers at 0.65 m.
            pick.m_hoverOffset = PlantCatalog.Heights[row] * .65f;
            foreach (DropOnDestroyed drop in mature.GetComponents<DropOnDestroyed>()) UnityEngine.Object.DestroyImmediate(drop);
            // Removing Destructible only from non-bush crops leaves bushes hittable with their
            // native blueberry behaviour, minus the DropOnDestroyed removed above.
            if (!PlantCatalog.Bush(row)) foreach (Destructible destructible in mature.GetComponents<Destructible>()) UnityEngine.Object.DestroyImmediate(destructible);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(mature, false));
            GameObject piece = RootsModule.Clone(PlantCatalog.CropPrefab(row), "sapling_carrot");
            PlantModels.HideOriginal(piece);
            Plant plant = piece.GetComponent<Plant>();
            // Setting the minimum and maximum grow time to the same value gives every planted crop
            // a fixed growth duration.
            plant.m_name = PlantCatalog.PlantNames[model]; plant.m_growTime = PlantCatalog.GrowSeconds(row); plant.m_growTimeMax = plant.m_growTime;
            plant.m_grownPrefabs = new[] {mature}; plant.m_minScale = plant.m_maxScale = 1f; plant.m_growRadius = PlantCatalog.Radius(row);
            plant.m_needCultivatedGround = true; plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains; plant.m_destroyIfCantGrow = false;
            DrarinorPlantVisuals links = piece.AddComponent<DrarinorPlantVisuals>();
            links.Young = PlantModels.Visual(piece, model * 4, 0f, false);
            links.Middle = PlantModels.Visual(piece, model * 4 + 1, 0f, false);
            links.YoungUnhealthy = PlantModels.Visual(piece, model * 4, 0f, true);
            links.MiddleUnhealthy = PlantModels.Visual(piece, model * 4 + 1, 0f, true);
            // Only Young starts visible. PlantStagePatch.Bind hands these four objects to the
            // game's Plant stage fields.
            links.Middle.SetActive(false); links.YoungUnhealthy.SetActive(false); links.MiddleUnhealthy.SetActive(false);
            PlantStagePatch.Bind(plant, links);
            if (PlantCatalog.Bush(row)) WalkThrough(piece);
            // Indexing m_icons[0] throws if the harvest item has no icons.
            Sprite icon = PlantModels.Icon(model * 4 + 2, Items[harvest.Prefab].GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
            Piece stats = piece.GetComponent<Piece>(); stats.m_spaceRequirement = PlantCatalog.Radius(row); stats.m_cultivatedGroundOnly = true;
            // Legacy crops become plain prefabs so planted saplings still resolve, but they get no
            // recipe and leave Pieces unchanged.
            if (!menu) { PrefabManager.Instance.AddPrefab(new CustomPrefab(piece, false)); return; }
            PieceConfig config = new PieceConfig {
                Name = PlantCatalog.PlantNames[model],
                Description = PlantCatalog.Bush(row) ? Tr.F("Permanent flowering bush. Plant with 3 flowers. First growth: 75 minutes. Pick {0} flowers; the bush stays and the flowers regrow in {1} hours.", RootsModule.FlowersPerPick.Value, (RootsModule.FlowerRegrowMinutes.Value / 60f).ToString("0.#")) : Tr.F("Three growth stages. Harvest: {0} {1}. Growth: 40 minutes.", PlantCatalog.Yield(row), Tr.T(harvest.Name)),
                PieceTable = "Cultivator", Category = "Misc", Icon = icon,
                Requirements = new[] {new RequirementConfig {Item = seed.Prefab, Amount = PlantCatalog.Cost(row), Recover = true}}
            };
            // Pieces is incremented only after PieceManager accepts the piece.
            if (!PieceManager.Instance.AddPiece(new CustomPiece(piece, true, config))) throw new Exception("Cultivator recipe registration failed");
            Pieces++;
        }
        /// <summary>
        /// Makes the object breakable at health 20 by any tool tier and drops one stack of 1–2
        /// Wood. It borrows hit and destroy effects from Bush01 only when that prefab has a
        /// Destructible.
        /// </summary>
        static void DropWood(GameObject obj) {
            GameObject wood = PrefabManager.Instance.GetPrefab("Wood"); if (!wood) throw new Exception("Missing Wood");
            Destructible d = obj.GetComponent<Destructible>(); if (!d) d = obj.AddComponent<Destructible>();
            d.m_health = 20; d.m_minToolTier = 0; d.m_destructibleType = DestructibleType.Default;
            GameObject bush = PrefabManager.Instance.GetPrefab("Bush01"); Destructible native = bush ? bush.GetComponent<Destructible>() : null;
            if (native) { d.m_destroyedEffect = native.m_destroyedEffect; d.m_hitEffect = native.m_hitEffect; }
            DropOnDestroyed drop = obj.GetComponent<DropOnDestroyed>(); if (!drop) drop = obj.AddComponent<DropOnDestroyed>();
            drop.m_dropWhenDestroyed = new DropTable {m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f, m_oneOfEach = false,
                m_drops = new List<DropTable.DropData> {new DropTable.DropData {m_item = wood, m_stackMin = 1, m_stackMax = 2, m_weight = 1}}};
        }
        static void WalkThrough(GameObject obj) {
            // NameToLayer returns -1 for an unknown layer name, and then the object is left
            // unchanged.
            int layer = LayerMask.NameToLayer("piece_nonsolid"); if (layer < 0) return;
            // Passing true to GetComponentsInChildren includes inactive children, such as hidden
            // stage visuals, so every stage becomes walk-through.
            foreach (Transform child in obj.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = layer;
        }
        static void ResizeColliders(GameObject obj, float height, float radius) {
            // Disables every existing collider, inactive children included, before adding the
            // replacement. The new capsule is added afterwards, so it stays enabled.
            foreach (Collider collider in obj.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            CapsuleCollider capsule = obj.AddComponent<CapsuleCollider>(); capsule.direction = 1;
            // Direction 1 is Unity's Y axis, so the capsule stands upright from the ground. For
            // height 1.2 and radius 0.5, the centre is at y 0.6 and the radius is clamped to 0.35.
            capsule.center = new Vector3(0f, height * .5f, 0f); capsule.height = height; capsule.radius = Math.Min(radius, .35f);
        }

        /// <summary>
        /// Returns true when the command was handled, including usage and error replies. It returns
        /// false for anything other than "plants" or "spawn" with a known category.
        /// </summary>
        internal static bool Command(string[] args, Terminal terminal) {
            if (args.Length == 1 && args[0].Equals("plants", StringComparison.OrdinalIgnoreCase)) {
                Status(terminal); foreach (PlantItem item in PlantCatalog.Items) terminal.AddString(item.Prefab + " — " + item.Name); return true;
            }
            if (args.Length < 2 || !args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase)) return false;
            string category = args[1].ToLowerInvariant(); if (!new[] {"seeds", "seed", "harvest", "fruits", "fruit", "flowers", "plants"}.Contains(category)) return false;
            int amount = 1;
            // The optional third argument must parse as an integer from 1 to 50. A fourth argument
            // or an invalid amount prints the usage text instead of spawning.
            if (args.Length > 3 || args.Length == 3 && (!int.TryParse(args[2], out amount) || amount < 1 || amount > 50)) { terminal.AddString("it spawn seeds|harvest|plants [1–50]"); return true; }
            Player player = Player.m_localPlayer; if (!player || !ZNetScene.instance) { terminal.AddString("Enter a world first."); return true; }
            // "plants" selects every item and "seed"/"seeds" select seed items. Every other
            // accepted word selects the non-seed items.
            IEnumerable<PlantItem> selected = PlantCatalog.Items.Where(item => category == "plants" || ((category == "seeds" || category == "seed") == item.Seed));
            int n = 0;
            foreach (PlantItem item in selected) {
                GameObject prefab = ZNetScene.instance.GetPrefab(item.Prefab); if (!prefab) { terminal.AddString("Missing: " + item.Prefab); continue; }
                // Items are lined up 2 m ahead and 0.5 m up, starting 1 m to the left and spaced
                // 0.45 m apart: n=0 gives -1, n=4 gives 0.8. Because n only counts spawned items,
                // missing prefabs leave no gaps.
                Vector3 offset = player.transform.forward * 2f + player.transform.right * (n * .45f - 1f) + Vector3.up * .5f;
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, player.transform.position + offset, Quaternion.identity).GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = amount;
                // Invokes ItemDrop's non-public Save through reflection after changing the stack,
                // so the drop stores the new amount.
                AccessTools.Method(typeof(ItemDrop), "Save").Invoke(drop, null); n++;
            }
            terminal.AddString("Plant items spawned: " + n); return true;
        }

        internal static void Status(Terminal terminal) { terminal.AddString("Plants: " + Pieces + "/6; items: " + Items.Count + "/6"); }
    }

    [HarmonyPatch(typeof(Plant), "Start")]
    static class PlantStagePatch {
        /// <summary>
        /// Runs after Plant.Start and skips any plant without DrarinorPlantVisuals, so native
        /// plants keep their own stage objects.
        /// </summary>
        static void Postfix(Plant __instance) {
            DrarinorPlantVisuals links = __instance.GetComponent<DrarinorPlantVisuals>();
            if (!links) return;
            Bind(__instance, links);
        }
        internal static void Bind(Plant plant, DrarinorPlantVisuals links) {
            // Writes the game's non-public stage fields by reflection: young visuals become the
            // healthy and unhealthy states, and middle visuals become the grown states.
            AccessTools.Field(typeof(Plant), "m_healthy").SetValue(plant, links.Young);
            AccessTools.Field(typeof(Plant), "m_unhealthy").SetValue(plant, links.YoungUnhealthy);
            AccessTools.Field(typeof(Plant), "m_healthyGrown").SetValue(plant, links.Middle);
            AccessTools.Field(typeof(Plant), "m_unhealthyGrown").SetValue(plant, links.MiddleUnhealthy);
        }
    }
}
