/*
 * Builds the garden content and registers it with Jotunn: each id becomes an item cloned from the
 * carrot, and eight pieces are then built from the beehive, oven or mortar-and-pestle prefabs,
 * followed by the potions. Items must be registered first, because some pieces look up item
 * prefabs in Items. Each item and piece is wrapped in its own try/catch, so one failure is
 * reported through the error callback and the rest still register. Items and Pieces record only
 * accepted registrations. Status and the console Command report those counts, and Command can also
 * spawn the registered items in front of the player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Roots
{
    // Twelve custom items and eight custom pieces, all registered as Jotunn entities.
    internal static class GardenObjects
    {
        /// <summary>
        /// Keys are the bare ids without the "IT_" prefix. An entry is added only after ItemManager
        /// accepts the item, so a failed item is simply absent and any later lookup of it throws
        /// KeyNotFoundException.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Items = new();
        /// <summary>
        /// Counts only pieces that PieceManager accepted, because each builder increments it after
        /// AddPiece succeeds. It is reported against the fixed total of 8.
        /// </summary>
        internal static int Pieces;
        /// <summary>
        /// Ids, Names and Descriptions are parallel arrays read with the same index. The prefab
        /// name is "IT_" + id, the icon resource is "DRARINOR.Garden." + id + ".png", and
        /// GardenVisual.Item also receives the index, so a reorder must be applied to all of them
        /// together.
        /// </summary>
        internal static readonly string[] Ids =
        {
            "MosquitoNet", "RosemaryRoot", "LiveFlytrap", "OysterMushroom", "OysterMycelium", "Clay", "Fly",
            "RosemaryLeaves", "Kaolin", "FishBile", "SunflowerOil", "PressCrank"
        };
        internal static readonly string[] Names =
        {
            Tr.N("Mosquito Net"), Tr.N("Rosemary Root"), Tr.N("Live Flytrap"), Tr.N("Oyster Mushroom"),
            Tr.N("Oyster Mushroom Mycelium"), Tr.N("Clay"), Tr.N("Fly"), Tr.N("Rosemary Sprigs"), Tr.N("Kaolin"),
            Tr.N("Fish Bile"), Tr.N("Sunflower Oil"), Tr.N("Press Crank")
        };
        internal static readonly string[] Descriptions =
        {
            Tr.N("A knotted rope net, the heart of a mosquito trap. Carry it to a stand of fine wood."),
            Tr.N("A tangle of fragrant rosemary roots with soil still clinging to them. Plant three in a planter."),
            Tr.N("A carnivorous plant with a hungry grip. It even bites fingers!"),
            Tr.N("A pale, silvery oyster mushroom with a mild, earthy smell. A gentle remedy for weary bodies."),
            Tr.N("A mushroom with fine white threads at the base. Press it into a log to start a new colony."),
            Tr.N("Sticky grey clay. Shape it, fire it and it keeps its form for good."),
            Tr.N("A fat, buzzing fly caught in a flytrap. Its wings still twitch. Potion makers will pay for these."),
            Tr.N("Fresh sprigs of rosemary. Sharp, resinous and good for the lungs."),
            Tr.N("Soft, snow-white china clay boiled out of ordinary stone. Pure enough to fire into porcelain."),
            Tr.N("A bitter green bile scraped from fish. Brewers stir it into potions that fight poison."),
            Tr.N("Golden oil pressed from sunflower seeds. Smooth, mild and perfect for mellowing a potion."),
            Tr.N("A heavy wooden bar for turning the screw of a press. Without it a screw press is just a pile of timber.")
        };

        /// <summary>
        /// Items come before pieces because piece 2 reads Items["Fly"] and pieces 1 and 3 read
        /// Items["RosemaryLeaves"] and Items["OysterMushroom"]. If one of those items failed, the
        /// dependent piece throws and is reported here.
        /// </summary>
        internal static void Register(Action<string> error)
        {
            for (int i = 0; i < Ids.Length; i++)
            {
                try { Item(i); }
                catch (Exception e) { error("Garden item " + Ids[i] + ": " + e); }
            }
            // The bound 8 matches the dispatch in Piece: indices 0 to 3 are built from the
            // beehive, 4 and 5 from the oven, 6 is the salt pan and 7 is the press.
            for (int i = 0; i < 8; i++)
            {
                try { Piece(i); }
                catch (Exception e) { error("Garden piece " + i + ": " + e); }
            }
            try { Potions.Register(error); }
            catch (Exception e) { error("Improved potions: " + e); }
            // With one piece rejected and every item accepted, this logs "Garden pieces: 7/8;
            // items 12/12".
            RootsModule.Log("Garden pieces: " + Pieces + "/8; items " + Items.Count + "/" + Ids.Length);
        }

        /// <summary>
        /// Throws when the embedded PNG is missing, so the calling item or piece fails as a whole
        /// and is reported instead of registering without an icon. The fallback sprite is passed on
        /// to IconSizing.Fit.
        /// </summary>
        private static Sprite Icon(string name, Sprite fallback)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DRARINOR.Garden." + name + ".png"))
            {
                if (s == null) throw new Exception("Missing icon " + name);
                byte[] b = new byte[s.Length];
                s.Read(b, 0, b.Length);
                // The 2x2 size is only a starting value, because LoadImage resizes the texture to
                // the decoded image's dimensions.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(t, b);
                // Point filtering samples texels without interpolation, which keeps the edges of a
                // small icon sharp.
                t.filterMode = FilterMode.Point;
                return IconSizing.Fit(t, fallback, 0.94f);
            }
        }

        /// <summary>
        /// The carrot's shared data is copied field by field into a new SharedData object, so the
        /// edits below go to that new object rather than to the one the carrot's ItemDrop holds.
        /// </summary>
        private static void Item(int i)
        {
            GameObject carrot = PrefabManager.Instance.GetPrefab("Carrot");
            GameObject it = RootsModule.Clone("IT_" + Ids[i], carrot);
            ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData();
            // The copy is shallow, so reference fields such as the m_icons array still point at
            // the carrot's data. That is why m_icons is later replaced with a new array instead of
            // being edited in place.
            foreach (FieldInfo f in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                f.SetValue(shared, f.GetValue(carrot.GetComponent<ItemDrop>().m_itemData.m_shared));
            // m_dropPrefab points at the clone itself, so the item links back to this prefab
            // rather than to the carrot.
            it.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = it };
            ItemKit.Apply(shared, "IT_" + Ids[i], ItemRole.Loot);
            shared.m_name = Names[i];
            shared.m_description = Tr.T(Descriptions[i]);
            // Zeroing the food values and clearing m_buildPieces turns the copied carrot data into
            // a plain crafting material.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_food = 0;
            shared.m_foodStamina = 0;
            shared.m_foodEitr = 0;
            shared.m_foodBurnTime = 0;
            shared.m_buildPieces = null;
            shared.m_appendToolTip = null;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.1f;
            // At this point shared.m_icons[0] is still the carrot's icon from the copied array,
            // and it is passed to Icon as the fallback.
            shared.m_icons = new[] { Icon(Ids[i], shared.m_icons[0]) };
            PlantModels.HideOriginal(it);
            // The press crank uses the named "crank" model; every other item gets its model from
            // GardenVisual by index.
            if (Ids[i] == "PressCrank")
                GardenVisual.PlaceModel(it, "crank", 1f, Vector3.zero, Vector3.zero);
            else GardenVisual.Item(it, i);
            // A rejected registration throws, so Items.Add is skipped and Register reports the
            // item.
            if (!ItemManager.Instance.AddItem(new CustomItem(it, false))) throw new Exception("Registration rejected");
            Items.Add(Ids[i], it);
        }

        private static RequirementConfig Req(string id, int amount)
        {
            // Recover = true makes these resources come back when the player deconstructs the
            // piece.
            return new RequirementConfig { Item = id, Amount = amount, Recover = true };
        }

        // Placement rules shared by all pieces: no floor, wall or ground restrictions and nothing in the way.
        private static void Free(Piece piece)
        {
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            piece.m_notOnWood = false;
            piece.m_notOnFloor = false;
            piece.m_notOnTiltingSurface = false;
            piece.m_cultivatedGroundOnly = false;
            // A space requirement of 0, together with the cleared flags above, lets the piece be
            // placed anywhere, including on floors and wood.
            piece.m_spaceRequirement = 0;
            piece.m_noClipping = false;
        }

        /// <summary>
        /// Builds the salt pan from the oven prefab, with visual index 6. It is the only caller
        /// that passes true as the last argument of Processing.Configure.
        /// </summary>
        private static void PiecePan()
        {
            GameObject pan = RootsModule.Clone("IT_SaltPan", "piece_oven");
            Free(pan.GetComponent<Piece>());
            GardenVisual.Piece(pan, 6);
            Processing.Configure(pan, false, "Clay Salt Pan", true);
            // A child object at the piece origin tagged "snappoint" gives the piece a single snap
            // point at its pivot.
            var snap = new GameObject("snap");
            snap.transform.SetParent(pan.transform, false);
            snap.tag = "snappoint";
            // The Stone item's icon is the fallback if the pan's own PNG cannot be sized.
            Sprite icon = Icon("SaltPan", PrefabManager.Instance.GetPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
            var reqs = new[] { Req("Stone", 20), Req("IT_Clay", 1) };
            var cp = new CustomPiece(pan, true, new PieceConfig
            {
                Name = "Clay Salt Pan",
                CraftingStation = "piece_workbench",
                Description = Tr.T("Boils stone down to Kaolin. Put stones in from the top and burn any wood below. Four stones make one Kaolin, which drops in front of the pan."),
                PieceTable = "Hammer", Category = "Crafting", Icon = icon, Requirements = reqs
            });
            if (!PieceManager.Instance.AddPiece(cp)) throw new Exception("Piece registration rejected");
            Pieces++;
        }

        // A screw press belongs to the food preparation table, not the workbench - that is what turns the
        // sunflower seeds into oil.
        private static void PiecePress()
        {
            // The mortar and pestle clone already carries a StationExtension, and it is retargeted
            // to the food preparation table below.
            GameObject press = RootsModule.Clone("IT_ScrewPress", "cauldron_ext5_mortarandpestle");
            PlantModels.HideOriginal(press);
            GardenVisual.Piece(press, 7);
            CraftingStation station = PrefabManager.Instance.GetPrefab("piece_preptable").GetComponent<CraftingStation>();
            // Pointing both the extension and the Piece at the prep table makes the press attach
            // to that table and makes the table a requirement for building it.
            press.GetComponent<StationExtension>().m_craftingStation = station;
            press.GetComponent<Piece>().m_craftingStation = station;
            Sprite icon = Icon("ScrewPress", PrefabManager.Instance.GetPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
            var reqs = new[] { Req("FineWood", 10), Req("BronzeNails", 5), Req("Stone", 5), Req("IT_PressCrank", 1) };
            var cp = new CustomPiece(press, true, new PieceConfig
            {
                Name = "Screw Press",
                Description = Tr.T("An addition to the Food Preparation Table. Unlocks pressing Sunflower Oil from Sunflower Heads and Fish Bile from fish and serpent meat."),
                PieceTable = "Hammer", Category = "Crafting", Icon = icon, Requirements = reqs
            });
            if (!PieceManager.Instance.AddPiece(cp)) throw new Exception("Piece registration rejected");
            Pieces++;
            // Recipes run only after the press has registered, so a rejected press throws first
            // and no oil or bile recipes are added.
            Recipes();
        }

        // Press recipes: sunflower oil, and fish bile with one recipe per bile yield.
        private static void Recipes()
        {
            // One sunflower head gives one sunflower oil.
            bfn("IT_Recipe_SunflowerOil", "IT_SunflowerOil", 1, "IT_SunflowerHead", 1);
            // Fish are grouped by how much bile they yield; serpent meat always yields five.
            SortedDictionary<int, List<string>> plain = new SortedDictionary<int, List<string>>();
            foreach (string f in new[] { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" })
            {
                GameObject fish = PrefabManager.Instance.GetPrefab(f);
                // Fish prefabs that do not exist are skipped and leave no trace in the groups.
                if (!fish) continue;
                // Localise before matching.
                string valheimName = fish.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // BileYield matches on the localized display name, so the token stored in m_name
                // is translated first.
                string name = Localization.instance.Localize(valheimName);
                int q = Potions.BileYield(name);
                RootsModule.Log("Fish bile: " + f + " (" + name + ") -> " + q);
                List<string> list;
                // If Fish1 and Fish2 both yield 2 and Fish3 yields 3, the groups become {2: Fish1,
                // Fish2} and {3: Fish3}.
                if (!plain.TryGetValue(q, out list)) plain[q] = list = new List<string>();
                list.Add(f);
            }
            foreach (string s in new[] { "SerpentMeat", "BoneMawSerpentMeat" })
            {
                List<string> list;
                // The serpent meats join key 5, so any fish that also yields 5 ends up in the same
                // recipe as them.
                if (!plain.TryGetValue(5, out list)) plain[5] = list = new List<string>();
                list.Add(s);
            }
            foreach (var group in plain)
                bfo("IT_Recipe_FishBile_x" + group.Key, "IT_FishBile", group.Key, group.Value.ToArray(), 1);
        }

        /// <summary>
        /// Builds index 4, the drying rack, or index 5, the smokehouse, from the oven prefab. The
        /// smoke flag chooses the Processing mode, the requirements and the description.
        /// </summary>
        private static void PieceOven(int i)
        {
            bool smoke = i == 5;
            string[] names = { "MosquitoTrap", "RosemaryPlanter", "FlytrapPlanter", "OysterWall", "DryingRack", "Smokehouse" };
            string[] nice = { "Mosquito Trap", "Rosemary Planter", "Potted Flytrap", "Oyster Mushroom Wall Planter", "Wicker Drying Rack", "Clay Smokehouse" };
            // The names array is indexed by the same i as in Piece, so the prefab and the icon get
            // the matching name.
            GameObject obj = RootsModule.Clone("IT_" + names[i], "piece_oven");
            Piece pc = obj.GetComponent<Piece>();
            pc.m_groundOnly = false;
            pc.m_groundPiece = false;
            pc.m_notOnWood = false;
            pc.m_notOnFloor = false;
            pc.m_notOnTiltingSurface = false;
            pc.m_cultivatedGroundOnly = false;
            pc.m_spaceRequirement = 0;
            pc.m_noClipping = false;
            GardenVisual.Piece(obj, i);
            Processing.Configure(obj, smoke, nice[i], false);
            var snap = new GameObject("snap");
            snap.transform.SetParent(obj.transform, false);
            snap.tag = "snappoint";
            var reqs = smoke
                ? new[] { Req("Stone", 20), Req("Wood", 5), Req("RoundLog", 10), Req("IT_Clay", 1) }
                : new[] { Req("Wood", 20), Req("RoundLog", 5), Req("Stone", 5), Req("IT_Clay", 1) };
            Sprite icon = Icon(names[i], PrefabManager.Instance.GetPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
            var cp = new CustomPiece(obj, true, new PieceConfig
            {
                Name = nice[i],
                CraftingStation = "piece_workbench",
                Description = smoke
                    ? Tr.T("Smokes food over a wood fire. Load up to 12 foods; one is finished every game day and uses 4 wood. The wood you burn sets the quality of the food.")
                    : Tr.T("Dries food over a wood fire. Load up to 12 foods; one is finished every game day and uses 4 wood. The wood you burn sets the quality of the food."),
                PieceTable = "Hammer", Category = "Crafting", Icon = icon, Requirements = reqs
            });
            if (!PieceManager.Instance.AddPiece(cp)) throw new Exception("Piece registration rejected");
            Pieces++;
        }

        /// <summary>
        /// Indices 4 to 7 go to their own builders, and the rest of the method only handles 0 to 3:
        /// the trap and the two planters, which are built from the beehive prefab.
        /// </summary>
        private static void Piece(int i)
        {
            if (i == 4 || i == 5) { PieceOven(i); return; }
            if (i == 6) { PiecePan(); return; }
            if (i == 7) { PiecePress(); return; }
            string[] names = { "MosquitoTrap", "RosemaryPlanter", "FlytrapPlanter", "OysterWall", "DryingRack", "Smokehouse" };
            string[] nice = { "Mosquito Trap", "Rosemary Planter", "Potted Flytrap", "Oyster Mushroom Wall Planter", "Wicker Drying Rack", "Clay Smokehouse" };
            GameObject obj = RootsModule.Clone("IT_" + names[i], "piece_beehive");
            PlantModels.HideOriginal(obj);
            // The stone flag is true for indices 1 and 2 here, so the two planters get stone hit
            // effects and the trap and the wall planter get wooden ones.
            StripHiveEffects(obj, i == 1 || i == 2 || i == 5);
            Beehive hive = obj.GetComponent<Beehive>();
            Piece piece = obj.GetComponent<Piece>();
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            piece.m_notOnWood = false;
            piece.m_notOnFloor = false;
            piece.m_notOnTiltingSurface = false;
            piece.m_cultivatedGroundOnly = false;
            piece.m_spaceRequirement = 0;
            piece.m_noClipping = false;
            // Every inherited collider is turned off, and the box added below becomes the hitbox.
            foreach (Collider c in obj.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // Hitbox scaled to the drawing.
            Vector3 size = i == 4 ? new Vector3(1.65f, 1.9f, 1.45f) : i == 3 ? new Vector3(1.04f, 2f, 0.86f) : i == 2 ? new Vector3(0.9f, 1.25f, 0.9f) : i == 1 ? new Vector3(2f, 0.9f, 1f) : i == 0 ? new Vector3(1f, 2.5f, 1f) : new Vector3(1.5f, 2, 1.7f);
            // The box is raised by half its height so that its bottom sits at the pivot. For index
            // 0 the size is (1, 2.5, 1), which gives a center of (0, 1.25, 0).
            if (i < 4) { var box = obj.AddComponent<BoxCollider>(); box.size = size; box.center = new Vector3(0, size.y / 2, 0); }

            // The returned visuals are used below as [0] the trimmed model and [1] the grown
            // model.
            GameObject[] visuals = GardenVisual.Piece(obj, i);
            var snap = new GameObject("snap");
            snap.transform.SetParent(obj.transform, false);
            snap.tag = "snappoint";

            var reqs = i == 4
                ? new[] { Req("Wood", 30), Req("FineWood", 10), Req("Resin", 10) }
                : i == 3 ? new[] { Req("IT_OysterMycelium", 1) }
                : i == 2 ? new[] { Req("Stone", 3), Req("IT_LiveFlytrap", 1) }
                : i == 1 ? new[] { Req("Stone", 3), Req("IT_RosemaryRoot", 1) }
                : i == 0 ? new[] { Req("IT_MosquitoNet", 1), Req("FineWood", 4) }
                : new[] { Req("Stone", 30), Req("IT_Clay", 20), Req("Wood", 20) };

            // The trap (0) and the flytrap (2) keep the Beehive as their producer, while the
            // rosemary planter (1) and the oyster wall (3) replace it with a Pickable.
            if (i == 0 || i == 2)
            {
                // The inherited beehive production is driven by an own producer component.
                DrarinorInsectProducer producer = obj.AddComponent<DrarinorInsectProducer>();
                producer.Flies = i == 2;
                // The spacing comes from config and is clamped to at least 0.1, so a value of 0 or
                // less becomes 0.1.
                producer.Radius = Math.Max(0.1f, (i == 2 ? RootsModule.FlytrapSpacing : RootsModule.MosquitoSpacing).Value);
                // The flytrap rewards the custom Fly item, so it fails here if that item did not
                // register.
                GameObject reward = i == 0 ? PrefabManager.Instance.GetPrefab("Needle") : Items["Fly"];
                hive.m_name = nice[i];
                hive.m_honeyItem = reward.GetComponent<ItemDrop>();
                // At 1200 seconds per unit and a cap of 4, a full hive holds 4 units after 4800
                // seconds.
                hive.m_secPerUnit = 1200; // 20 game minutes per unit
                hive.m_maxHoney = 4;
                hive.m_effectOnlyInDaylight = false;
                hive.m_maxCover = 0f;
                // Biome is a flags enum, and -1 sets every bit, so the hive matches every biome.
                hive.m_biome = (Heightmap.Biome)(-1);
                hive.m_extractText = "Collect";
                hive.m_checkText = "Check";
                hive.m_happyText = "";
                hive.m_sleepText = "";
                hive.m_areaText = "";
                hive.m_freespaceText = "";
                // An empty child replaces the bee effect, so the hive still has an effect object
                // but it shows nothing.
                hive.m_beeEffect = new GameObject("Insects disabled");
                hive.m_beeEffect.transform.SetParent(obj.transform, false);
                hive.m_spawnPoint = new GameObject("Output").transform;
                hive.m_spawnPoint.SetParent(obj.transform, false);
                // Collected output appears half a unit up and 0.8 forward from the piece origin.
                hive.m_spawnPoint.localPosition = new Vector3(0, 0.5f, 0.8f);
                hive.m_spawnEffect = new EffectList();
            }
            else
            {
                // DestroyImmediate removes the Beehive at once instead of at the end of the frame,
                // so it is already gone from the prefab before the Pickable is added.
                UnityEngine.Object.DestroyImmediate(hive);
                var pickable = obj.AddComponent<Pickable>();
                // Index 1 yields rosemary leaves and index 3 yields oyster mushrooms, three per
                // harvest.
                pickable.m_itemPrefab = Items[i == 1 ? "RosemaryLeaves" : "OysterMushroom"];
                pickable.m_amount = 3;
                pickable.m_overrideName = nice[i];
                // The regrowth time is read from config when the piece is built.
                pickable.m_respawnTimeMinutes = i == 3 ? RootsModule.OysterRegrowMinutes.Value : RootsModule.RosemaryRegrowMinutes.Value;
                // Hiding the grown model when picked is what DrarinorGardenStages watches to show the
                // trimmed one.
                pickable.m_hideWhenPicked = visuals[1];
                // The piece starts out picked, so the grown model begins hidden and
                // DrarinorGardenStages shows the trimmed one.
                pickable.m_defaultPicked = true;
                pickable.m_defaultEnabled = true;
                pickable.m_respawnTimeInitMin = 0;
                pickable.m_respawnTimeInitMax = 0;
                pickable.m_extraDrops = new DropTable();
                pickable.m_hoverOffset = 0.7f;
                // The kind string is "oyster" for index 3 and "rosemary" for index 1.
                obj.AddComponent<DrarinorPickTuning>().Kind = i == 3 ? "oyster" : "rosemary";
                DrarinorGardenStages stages = obj.AddComponent<DrarinorGardenStages>();
                stages.Trimmed = visuals[0];
                stages.Grown = visuals[1];
            }

            Sprite icon = Icon(names[i], PrefabManager.Instance.GetPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
            var cp = new CustomPiece(obj, true, new PieceConfig
            {
                Name = nice[i],
                CraftingStation = "piece_workbench",
                Description = i == 5
                    ? Tr.T("Smokes food over a wood fire. Load up to 12 foods; one is finished every game day. The wood you burn sets the quality.")
                    : i == 4
                    ? Tr.T("Dries food over a wood fire. Load up to 12 foods; one is finished every game day. The wood you burn sets the quality.")
                    : i == 2
                    ? Tr.T("Produces 1 Fly every 20 minutes, day and night. Flies do not fly in the rain. Keep planters at least 3 m apart.")
                    : i == 0 ? Tr.T("Produces 1 Needle every 20 minutes, day and night. Mosquitoes do not fly in the rain. Keep traps at least 3 m apart.")
                    : i == 1 ? Tr.T("Gives 3 rosemary leaves every 90 minutes.")
                    : Tr.T("Gives 3 oyster mushrooms every 45 minutes."),
                PieceTable = "Hammer", Category = "Crafting", Icon = icon, Requirements = reqs
            });
            if (!PieceManager.Instance.AddPiece(cp)) throw new Exception("Piece registration rejected");
            Pieces++;
        }

        // Removes the beehive's bees, sounds and particles, and gives the piece the hit and destroy
        // effects of a stone or wooden building piece.
        private static void StripHiveEffects(GameObject obj, bool stone)
        {
            // Any MonoBehaviour whose type declares an m_spawnOnDamage field is removed. The match
            // is by field name, found through reflection, not by type.
            foreach (MonoBehaviour mb in obj.GetComponents<MonoBehaviour>())
            {
                if (mb && mb.GetType().GetField("m_spawnOnDamage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null)
                    UnityEngine.Object.DestroyImmediate(mb);
            }
            foreach (Transform tr in obj.GetComponentsInChildren<Transform>(true))
            {
                // The root transform is excluded, so only a child named "BeeEffect" is destroyed,
                // never the piece itself.
                if (tr && tr != obj.transform && tr.name == "BeeEffect")
                    UnityEngine.Object.DestroyImmediate(tr.gameObject);
            }
            foreach (ZSFX sfx in obj.GetComponentsInChildren<ZSFX>(true))
            {
                if (sfx) UnityEngine.Object.DestroyImmediate(sfx.gameObject);
            }
            foreach (Component comp in obj.GetComponentsInChildren<Component>(true))
            {
                if (!comp) continue;
                string type = comp.GetType().Name;
                // An AudioSource loses only the component, while a ParticleSystem on a child takes
                // its whole child object with it. A particle system on the root is left in place.
                if (type == "AudioSource") UnityEngine.Object.DestroyImmediate(comp);
                else if (type == "ParticleSystem" && comp.gameObject != obj) UnityEngine.Object.DestroyImmediate(comp.gameObject);
            }
            Beehive hive = obj.GetComponent<Beehive>();
            // An empty EffectList stops the hive from playing anything when it spawns output.
            if (hive) hive.m_spawnEffect = new EffectList();
            WearNTear wear = obj.GetComponent<WearNTear>();
            if (!wear) return;
            // Stone pieces borrow their effects from stone_wall_1x1 and wooden ones from
            // wood_beam. If the donor is missing, all three effect lists are emptied instead.
            GameObject source = PrefabManager.Instance.GetPrefab(stone ? "stone_wall_1x1" : "wood_beam");
            WearNTear donor = source ? source.GetComponent<WearNTear>() : null;
            if (donor)
            {
                wear.m_hitEffect = donor.m_hitEffect;
                wear.m_destroyedEffect = donor.m_destroyedEffect;
                wear.m_switchEffect = donor.m_switchEffect;
                return;
            }
            wear.m_hitEffect = new EffectList();
            wear.m_destroyedEffect = new EffectList();
            wear.m_switchEffect = new EffectList();
        }

        internal static void bfn(string name, string item, int amount, string material, int count)
        {
            // Wraps a single material, so RequireOnlyOneIngredient ends up false and the material
            // is simply required.
            bfo(name, item, amount, new[] { material }, count);
        }

        // Ingredients are alternatives, not a batch.
        internal static void bfo(string name, string item, int amount, string[] materials, int count)
        {
            try
            {
                // Every recipe needs the food preparation table at level 2, and with more than one
                // material each one is a separate alternative costing count units.
                RecipeConfig rc = new RecipeConfig
                {
                    Name = name, Item = item, Amount = amount,
                    CraftingStation = "piece_preptable", MinStationLevel = 2,
                    RequireOnlyOneIngredient = materials.Length > 1,
                    Requirements = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(materials,
                        m => new RequirementConfig { Item = m, Amount = count }))
                };
                // The attempt is recorded before the add, and a rejection or an exception is
                // reported to WorldCheck. Exceptions are caught here, so the fish bile loop
                // continues after a failed recipe.
                WorldCheck.RecipeTried(name, item);
                if (!ItemManager.Instance.AddRecipe(new CustomRecipe(rc)))
                {
                    RootsModule.Log("Recipe rejected: " + name);
                    WorldCheck.RecipeRejected(name, "the game rejected it");
                }
            }
            catch (Exception e) { RootsModule.Log("Recipe " + name + ": " + e.Message); WorldCheck.RecipeRejected(name, e.Message); }
        }

        internal static void Status(Terminal t)
        {
            // This prints, for example, "Garden: 8/8 pieces; 12/12 items".
            t.AddString("Garden: " + Pieces + "/8 pieces; " + Items.Count + "/" + Ids.Length + " items");
        }

        /// <summary>
        /// Returns true when it handled the input and false so that other commands can claim it. It
        /// accepts "garden nearby", "garden" and "spawn garden [n]".
        /// </summary>
        internal static bool Command(string[] a, Terminal t)
        {
            if (a.Length == 2 && a[0] == "garden" && a[1] == "nearby") { DrarinorInsectProducer.Nearby(t); return true; }
            if (a.Length == 1 && a[0] == "garden")
            {
                Status(t);
                foreach (var kv in Items) t.AddString("IT_" + kv.Key);
                return true;
            }
            if (a.Length < 2 || a[0] != "spawn" || a[1] != "garden") return false;
            int n = 1;
            // Because && binds tighter than ||, the usage text appears when there are more than
            // three words, or when a third word is not a number from 1 to 50. "spawn garden" alone
            // keeps n = 1.
            if (a.Length > 3 || a.Length == 3 && (!int.TryParse(a[2], out n) || n < 1 || n > 50)) { t.AddString("it spawn garden [1–50]"); return true; }
            Player p = Player.m_localPlayer;
            if (!p || !ZNetScene.instance) { t.AddString("Enter a world first."); return true; }
            int k = 0;
            foreach (var kv in Items)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("IT_" + kv.Key);
                // Prefab lookup goes through ZNetScene, and registered items that it does not know
                // are skipped without using up a slot in the row.
                if (!prefab) continue;
                // Items are laid out in a row 2 units ahead and 1 up, stepping 0.4 sideways: the
                // first sits at -1.4 and the twelfth at 3.0 to the player's right.
                GameObject obj = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * 2f + p.transform.right * (k++ * 0.4f - 1.4f) + Vector3.up, Quaternion.identity);
                obj.GetComponent<ItemDrop>().SetStack(n);
            }
            Status(t);
            return true;
        }
    }
}
