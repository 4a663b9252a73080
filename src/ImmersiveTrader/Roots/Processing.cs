/*
 * Turns an oven piece into a food rack, a smoker or a salt pan that runs as a Smelter, and holds
 * the wood tier tables that the food machine reads. When no Smelter is present, Configure replaces
 * the CookingStation with one wired to the oven's add_food, add_fuel, output and Working children.
 * It strips the oven's visuals, fragments, snap points and cooking slots, then sets capacity,
 * timing and conversions: stone to kaolin for the pan, or each FoodCatalog line whose Smoked flag
 * matches for the rack and smoker. Last it attaches DrarinorSaltPan or DrarinorFoodMachine, adds
 * invisible collision boxes, and places the switch zones, output point and fire for the chosen
 * shape.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

// Drying rack, smoker and salt pan, built from the oven piece as a Smelter that burns wood by tier.

namespace ImmersiveTrader.Roots
{
    static class Processing
    {
        internal const int Capacity = 12;                 // dryer/smoker maxOre
        internal const int FuelMax = 50;                  // m_maxFuel
        internal const int WoodPerFood = 4;               // fuelPerProduct
        /// <summary>
        /// Pan limits: 20 stones and 40 wood, one wood per stone and 30 s per stone.
        /// </summary>
        internal const int PanMaxStone = 20;
        internal const int PanMaxFuel = 40;
        internal const int StonesPerKaolin = 4;
        internal const float PanSecondsPerStone = 30f;
        internal const float SecondsPerFood = 1800f;      // 30 min per batch
        // Wood for the salt pan.
        internal static readonly string[] PanFuel = { "Wood", "RoundLog", "FineWood", "ElderBark", "YggdrasilWood", "Frostwood" };

        // Poor to best. Another tier is refused while one is loaded.
        internal static readonly string[][] Fuel = {
            new[] { "Wood", "RoundLog" },
            new[] { "FineWood", "ElderBark" },
            new[] { "YggdrasilWood", "Blackwood", "Frostwood" },
        };

        /// <summary>
        /// Indexed by tier, 0 for no wood up to 3, matching the values of Tier.
        /// </summary>
        internal static readonly string[] FireName = { Tr.N("No wood"), Tr.N("Poor branches burning"), Tr.N("Fine branches burning"), Tr.N("Best branches burning") };
        internal static readonly string[] LoadedName = { Tr.N("No wood"), Tr.N("Poor branches loaded"), Tr.N("Fine branches loaded"), Tr.N("Best branches loaded") };

        // 0 when it is not wood the oven takes.
        internal static int FuelTier(string prefab)
        {
            // Rows are searched in order, so "FineWood" is found in row 1 and gets tier 2.
            for (int i = 0; i < 3; i++)
                if (Array.IndexOf(Fuel[i], prefab) >= 0) return i + 1;
            return 0;
        }

        internal static string PrefabName(ItemDrop.ItemData item)
        {
            // An empty name when there is no drop prefab, which FuelTier turns into 0.
            return item.m_dropPrefab ? item.m_dropPrefab.name : "";
        }

        // The tier's own product. When a tier has no line, it produces nothing.
        internal static string FoodOutput(string source, int tier)
        {
            // The tier is clamped to the index range 0 to 2, so tier 2 reads line[1], tier 0 reads
            // line[0] and tier 5 reads line[2]. The result is null when the source has no entry or
            // the entry for that tier is null.
            return RootsModule.Tiers.TryGetValue(source, out var line) && line[Math.Max(0, Math.Min(2, tier - 1))] != null
                ? line[Math.Max(0, Math.Min(2, tier - 1))].Prefab : null;
        }

        // Fuel actually in an inventory, never a number stored somewhere.
        internal static int CountFuel(Inventory inventory, int tier)
        {
            int count = 0;
            foreach (var item in inventory.GetAllItems())
                if (FuelTier(PrefabName(item)) == tier) count += item.m_stack;
            return count;
        }

        static void Remove(GameObject obj, string name)
        {
            // Transform.Find with a plain name looks only at direct children.
            var t = obj.transform.Find(name);
            // Destroyed at once, so later lookups in the same Configure call no longer see it.
            if (t) UnityEngine.Object.DestroyImmediate(t.gameObject);
        }

        // Removes the children and keeps the node itself.
        static void Clear(GameObject obj, string name)
        {
            var t = obj.transform.Find(name);
            if (!t) return;
            // Goes backwards because each immediate destroy shifts the remaining child indices.
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
        }

        static Transform Find(Transform root, string name)
        {
            // Searches the whole tree, inactive objects and root included, and returns the first
            // match in GetComponentsInChildren order.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // Make the finished piece from an existing oven.
        internal static void Configure(GameObject obj, bool smoke, string title, bool pan = false)
        {
            var oven = obj.GetComponent<Smelter>();
            // A piece that already has a Smelter keeps its existing switch wiring, and the rest of
            // the setup is applied again.
            if (!oven)
            {
                // The oven piece cooks; it becomes a Smelter that uses the same switches.
                var cooking = obj.GetComponent<CookingStation>();
                // Removed before the Smelter is added, so the two stations never sit on the piece
                // together.
                if (cooking) UnityEngine.Object.DestroyImmediate(cooking);
                oven = obj.AddComponent<Smelter>();
                var add = Find(obj.transform, "add_food");
                var fuel = Find(obj.transform, "add_fuel");
                var output = Find(obj.transform, "output");
                var fire = Find(obj.transform, "Working");
                // Fails loudly rather than building a Smelter with missing switches.
                if (!add || !fuel || !output || !fire) throw new Exception("piece_oven is missing add_food/add_fuel/output/Working");
                oven.m_addOreSwitch = add.GetComponent<Switch>();
                oven.m_addWoodSwitch = fuel.GetComponent<Switch>();
                oven.m_outputPoint = output;
                oven.m_enabledObject = fire.gameObject;
                if (!oven.m_addOreSwitch || !oven.m_addWoodSwitch) throw new Exception("piece_oven switches missing");
            }
            // Removes the LOD groups so they no longer switch the remaining renderers by distance.
            foreach (var lod in obj.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            foreach (var name in new[] { "New", "Worn", "Broken" }) Clear(obj, name);
            foreach (var name in new[] { "oven_destruction", "HaveFuel", "HaveOre", "NoOre", "HatchProxy", "colliders", "floor_2x2_snow", "PlayerBase" })
                Remove(obj, name);
            foreach (var wnt in obj.GetComponentsInChildren<WearNTear>(true))
            {
                // No fragments when it breaks.
                wnt.m_autoCreateFragments = false;
                wnt.m_fragmentRoots = null;
            }
            // No snap points.
            foreach (var t in new System.Collections.Generic.List<Transform>(obj.GetComponentsInChildren<Transform>(true)))
                if (t && t != obj.transform && t.name.StartsWith("$hud_snappoint")) UnityEngine.Object.DestroyImmediate(t.gameObject);
            // The oven's cooking slots.
            foreach (var name in new[] { "slot1", "slot2", "slot3", "slot4", "done1", "done2", "done3", "done4", "burnt1", "burnt2", "burnt3", "burnt4" })
                Remove(obj, name);
            oven.m_name = title;
            oven.m_addOreTooltip = pan ? Tr.T("Add stones") : smoke ? Tr.T("Add food to smoke") : Tr.T("Add food to dry");
            oven.m_maxOre = Capacity;
            oven.m_maxFuel = FuelMax;
            oven.m_fuelPerProduct = WoodPerFood;
            // At 4 wood per product, a full load of 50 wood covers 12 products, 30 minutes each.
            oven.m_secPerProduct = SecondsPerFood;
            if (pan)
            {
                // Stones to kaolin.
                oven.m_maxOre = PanMaxStone;
                oven.m_maxFuel = PanMaxFuel;
                oven.m_addOreTooltip = "$piece_smelter_additem";
                // One wood per stone: 20 stones at 30 s each take 10 minutes and use 20 of the 40
                // wood.
                oven.m_fuelPerProduct = 1;
                oven.m_secPerProduct = PanSecondsPerStone;
            }
            oven.m_spawnStack = false; // our rack batches are the stack
            oven.m_requiresRoof = false;
            // No roof check and no windmill.
            oven.m_roofCheckPoint = null;
            oven.m_windmill = null;
            oven.m_smokeSpawner = null;
            oven.m_haveFuelObject = null; // these point to the removed HaveFuel/HaveOre/NoOre
            oven.m_haveOreObject = null;
            oven.m_noOreObject = null;
            oven.m_disabledObject = null;
            // An empty array instead of the oven's animators, so nothing is animated.
            oven.m_animators = new Animator[0];
            oven.m_addOreAnimationDuration = 0f;

            var wood = PrefabManager.Instance.GetPrefab("Wood");
            // The salt pan has no food machine, so the unpatched OnAddFuel runs for it and takes
            // plain Wood through this field. The rack and smoker go through the tier check
            // instead.
            oven.m_fuelItem = wood.GetComponent<ItemDrop>();

            oven.m_conversion = new System.Collections.Generic.List<Smelter.ItemConversion>();
            if (pan)
            {
                // The pan takes its own clone of the stone and gives kaolin.
                var seawater = PrefabManager.Instance.GetPrefab("Stone");
                var salt = PrefabManager.Instance.GetPrefab("IT_Kaolin");
                if (!seawater || !salt) throw new Exception("Stone or Kaolin prefab missing");
                // Only the clone is listed as input, so the pan converts its own stone item.
                var pool = PrefabManager.Instance.CreateClonedPrefab("IT_PanStone", seawater);
                oven.m_conversion.Add(new Smelter.ItemConversion { m_from = pool.GetComponent<ItemDrop>(), m_to = salt.GetComponent<ItemDrop>() });
            }
            else
                foreach (var line in FoodCatalog.All)
                {
                    // The rack takes the lines with Smoked false and the smoker those with Smoked
                    // true.
                    if (line.Smoked != smoke) continue;
                    var fromPrefab = PrefabManager.Instance.GetPrefab(line.Source);
                    var toPrefab = PrefabManager.Instance.GetPrefab(line.Prefab);
                    // A line whose prefabs or ItemDrop components cannot be found is left out
                    // rather than failing the piece.
                    if (!fromPrefab || !toPrefab || !fromPrefab.GetComponent<ItemDrop>() || !toPrefab.GetComponent<ItemDrop>()) continue;
                    oven.m_conversion.Add(new Smelter.ItemConversion
                    {
                        m_from = fromPrefab.GetComponent<ItemDrop>(),
                        m_to = toPrefab.GetComponent<ItemDrop>(),
                    });
                }

            DrarinorFoodMachine machine = null;
            // Only the rack and smoker get a DrarinorFoodMachine, so machine stays null for the pan and
            // the pan branch below must never touch it.
            if (pan) obj.AddComponent<DrarinorSaltPan>();
            else { machine = obj.AddComponent<DrarinorFoodMachine>(); machine.Smoke = smoke; }

            // Collision bodies, then the food and fuel zones, the output, the fire, its light and its smoke.
            Vector3 foodAt, foodSize, fuelAt, fuelSize, outputAt, fireAt, lightAt, smokeAt;
            // All positions and sizes below are local to the piece.
            if (pan)
            {
                Body(obj, new Vector3(0f, 0.4f, -0.06f), new Vector3(1.7f, 0.8f, 1.5f));
                Body(obj, new Vector3(0f, 0.8f, -0.05f), new Vector3(1.5f, 0.5f, 1.4f));
                foodAt = new Vector3(0f, 1.17f, 0f);
                foodSize = new Vector3(1.3f, 0.3f, 1.2f);
                fuelAt = new Vector3(-0.05f, 0.32f, 0.86f);
                fuelSize = new Vector3(1.1f, 0.5f, 0.4f);
                outputAt = new Vector3(-0.05f, 0.5f, 1.5f);
                fireAt = new Vector3(-0.05f, 0.2f, 0.5f);
                lightAt = new Vector3(-0.05f, 0.45f, 0.85f);
                smokeAt = new Vector3(0f, 1.3f, 0f);
            }
            else if (smoke)
            {
                Body(obj, new Vector3(0f, 0.27f, -0.168f), new Vector3(1.47f, 0.54f, 1.33f));
                Body(obj, new Vector3(0f, 0.775f, -0.17f), new Vector3(1.16f, 0.46f, 1.14f));
                Body(obj, new Vector3(0f, 1.275f, -0.17f), new Vector3(1f, 0.55f, 1.02f));
                Body(obj, new Vector3(0f, 1.65f, -0.13f), new Vector3(0.78f, 0.2f, 0.74f));
                Body(obj, new Vector3(0f, 1.87f, -0.18f), new Vector3(0.38f, 0.26f, 0.38f));
                foodAt = new Vector3(0f, 1.04f, 0.66f);
                foodSize = new Vector3(0.6f, 0.76f, 0.44f);
                fuelAt = new Vector3(-0.05f, 0.36f, 0.72f);
                fuelSize = new Vector3(1f, 0.62f, 0.44f);
                outputAt = new Vector3(0f, 0.7f, 1.3f);
                fireAt = new Vector3(-0.04f, 0.17f, 0.5f);
                lightAt = new Vector3(-0.04f, 0.45f, 0.8f);
                smokeAt = new Vector3(0f, 2.05f, -0.18f);
                // Three shelves, one above the other.
                machine.SlotPositions = new[]
                {
                    new Vector3(0f, 0.695f, 0.1f), new Vector3(0f, 0.985f, 0.1f), new Vector3(0f, 1.215f, 0.1f),
                };
                machine.SlotSize = 0.3f;
                // The height limits shrink toward the top shelves.
                machine.SlotHeights = new[] { 0.19f, 0.145f, 0.125f };
            }
            else
            {
                Body(obj, new Vector3(0f, 0.31f, -0.12f), new Vector3(1.7f, 0.62f, 1f));
                Body(obj, new Vector3(-0.77f, 0.95f, -0.1f), new Vector3(0.18f, 1.9f, 1.1f));
                Body(obj, new Vector3(0.69f, 0.95f, -0.1f), new Vector3(0.26f, 1.9f, 1.1f));
                foodAt = new Vector3(0f, 1.2f, 0.05f);
                foodSize = new Vector3(1.2f, 1.15f, 0.7f);
                fuelAt = new Vector3(0.04f, 0.31f, 0.62f);
                fuelSize = new Vector3(1.1f, 0.62f, 0.4f);
                outputAt = new Vector3(0.1f, 0.6f, 1.1f);
                fireAt = new Vector3(0.02f, 0.17f, 0.3f);
                lightAt = new Vector3(0f, 0.45f, 0.62f);
                smokeAt = new Vector3(0f, 1.95f, -0.05f);
                // Three rows of four slots.
                var smallStep = new System.Collections.Generic.List<Vector3>();
                // Rows go bottom to top and x goes left to right within a row, so slot i sits in
                // row i / 4 and column i % 4, twelve in all to match Capacity.
                foreach (var y in new[] { 0.79f, 1.18f, 1.68f })
                    foreach (var x in new[] { -0.45f, -0.15f, 0.15f, 0.45f })
                        smallStep.Add(new Vector3(x, y, -0.05f));
                machine.SlotPositions = smallStep.ToArray();
                machine.SlotSize = 0.27f;
            }

            // The food switch becomes the add-item zone and the fuel switch the wood zone, each
            // with a box of the given size.
            Place(oven.m_addOreSwitch.transform, foodAt, foodSize);
            Place(oven.m_addWoodSwitch.transform, fuelAt, fuelSize);
            // The fuel switch is a hover zone only.
            foreach (var r in oven.m_addWoodSwitch.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            if (oven.m_outputPoint)
            {
                // Smelter drops fall from here unless the point is missing, in which case
                // SpawnOutput uses one metre in front of the piece.
                oven.m_outputPoint.localPosition = outputAt;
                oven.m_outputPoint.localRotation = Quaternion.identity;
            }
            var working = oven.m_enabledObject ? oven.m_enabledObject.transform : null;
            if (working)
            {
                working.localPosition = fireAt;
                working.localRotation = Quaternion.identity;
                // The fire shows, but neither spawns smoke nor burns anything.
                foreach (var cmp in working.GetComponentsInChildren<Component>(true))
                    if (cmp) { var t = cmp.GetType().Name; if (t == "SmokeSpawner" || t == "EffectArea" || t == "Aoe") UnityEngine.Object.DestroyImmediate(cmp); }
                foreach (var t in working.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "flames (1)" || t.name == "flames") { t.localPosition = Vector3.zero; t.localScale = Vector3.one * 0.45f; }
                    else if (t.name == "sparcs (1)" || t.name == "sparcs") { t.localPosition = new Vector3(0f, 0.04f, 0.05f); t.localScale = Vector3.one * 0.45f; }
                    else if (t.name == "flare") { t.localPosition = new Vector3(0f, 0.08f, 0.08f); t.localScale = Vector3.one * 0.45f; }
                    else if (t.name == "Point light")
                    {
                        // Working now sits at fireAt with no rotation, so this offset puts the
                        // light at lightAt in piece space; for the rack that is (-0.02, 0.28,
                        // 0.32).
                        t.localPosition = lightAt - fireAt;
                        var light = t.GetComponent<Light>();
                        if (light)
                        {
                            // Half the range and 60 % of the intensity.
                            light.range *= 0.5f;
                            light.intensity *= 0.6f;
                        }
                    }
                    else if (t.name == "smoke") { t.localPosition = smokeAt - fireAt; t.localScale = Vector3.one * 0.6f; t.gameObject.SetActive(true); }
                    else if (t.name == "logs_glowing" || t.name == "Quad (1)") t.gameObject.SetActive(false);
                }
            }
        }

        // Moves a switch zone and sizes its box collider.
        static void Place(Transform zone, Vector3 at, Vector3 size)
        {
            // The collider is recentred on the zone, so at is the box centre.
            zone.localPosition = at;
            zone.localRotation = Quaternion.identity;
            var box = zone.GetComponent<BoxCollider>();
            if (box)
            {
                box.center = Vector3.zero;
                box.size = size;
            }
        }

        // An invisible box collider as part of the piece.
        static void Body(GameObject parent, Vector3 center, Vector3 size)
        {
            // Takes the piece's layer so it collides as part of the piece.
            var go = new GameObject("DRARINOR body") { layer = parent.layer };
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = center;
            go.AddComponent<BoxCollider>().size = size;
        }
    }
}
