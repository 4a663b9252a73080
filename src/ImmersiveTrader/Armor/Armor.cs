/*
 * Sets up the mod's armour items. ArmorPresentation reshapes a prefab's ground model, replaces its
 * colliders with one box, resets its physics and gives it an icon cut from an embedded atlas.
 * ArmorRecipes turns three rows of tiered sets into crafting recipe definitions, looked up lazily
 * in the ObjectDB passed to All, so a missing piece or ingredient simply drops that recipe.
 * ArmorSets.Start declares every piece with ItemKit and then starts each set's own registration in
 * turn. After each ZNetScene wakes, a Harmony postfix clears the old check results and runs
 * ArmorSelfCheck 20 seconds later, leaving counts and a list of problems in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using ObriNia.Crafting;
using ObriNia.ItemKit;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Armor
{
    /// <summary>
    /// The item as it lies on the ground and in the inventory grid.
    /// </summary>
    internal static class ArmorPresentation
    {
        /// <summary>
        /// Target sizes, in the prefab's local units, that FitGround scales a rotated ground model
        /// to fit inside; one uniform scale makes the model touch its tightest axis, so it exceeds
        /// none of the three.
        /// </summary>
        private static readonly Vector3 Clothing = new Vector3(0.607f, 0.286f, 0.627f);
        private static readonly Vector3 Robe = new Vector3(0.763f, 0.286f, 0.685f);
        private static readonly Vector3 Helmet = new Vector3(0.460f, 0.350f, 0.460f);
        private static readonly Vector3 Boots = new Vector3(0.490f, 0.370f, 0.450f);

        /// <summary>
        /// Chosen together with the slot: outside helmets only Plate lies unrotated, and only Robe
        /// and Mage choose the wider Robe box for chest pieces.
        /// </summary>
        internal enum GroundStyle
        {
            Plate,
            Leather,
            Robe,
            Mage
        }

        /// <summary>
        /// Added on each side of the fitted model, so each box axis is 2 × 0.008 = 0.016 larger
        /// than the scaled model.
        /// </summary>
        private const float SurfaceClearance = 0.008f;

        /// <summary>
        /// Prefab name to inventory sprite, filled by LoadIcons on first use; after a failed load
        /// it stays empty but not null, so the load is not tried again and Apply assigns no icons.
        /// </summary>
        private static Dictionary<string, Sprite> icons;
        /// <summary>
        /// Atlas layout: 64-pixel icons, each framed by a 2-pixel gutter, giving 68-pixel cells,
        /// eight cells per row.
        /// </summary>
        private const int IconCanvas = 64;
        private const int IconGutter = 2;
        private const int IconStride = IconCanvas + 2 * IconGutter;
        private const int IconColumns = 8;

        /// <summary>
        /// Prepares an item prefab in place: fits its ground model, turns on auto pickup and auto
        /// destroy, and replaces its icon array with one atlas sprite when the atlas lists the
        /// prefab's name; without a match the existing icons stay.
        /// </summary>
        internal static void Apply(GameObject prefab, Transform ground, GroundStyle style)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            FitGround(prefab, ground, shared.m_itemType, style);

            drop.m_autoPickup = true;
            drop.m_autoDestroy = true;

            // Never on a headless server.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                // LoadIcons runs once per process, on the first Apply that has a graphics device.
                if (icons == null) LoadIcons();
                if (icons.TryGetValue(prefab.name, out Sprite icon)) shared.m_icons = new[] { icon };
            }
        }

        /// <summary>
        /// Rotates and scales the ground model to fit its slot's size, replaces the colliders
        /// with one box around it and resets the rigidbody.
        /// </summary>
        internal static void FitGround(GameObject prefab, Transform ground, ItemDrop.ItemData.ItemType slot, GroundStyle style)
        {
            // Robe sizing needs both a chest slot and the Robe or Mage style; a robe-styled helmet
            // or legs piece follows the other rules.
            bool isHelmet = slot == ItemDrop.ItemData.ItemType.Helmet;
            bool isRobe = slot == ItemDrop.ItemData.ItemType.Chest && (style == GroundStyle.Robe || style == GroundStyle.Mage);
            Mesh mesh = ground.GetComponent<MeshFilter>().sharedMesh;
            Rigidbody rigidbody = prefab.GetComponent<Rigidbody>();

            // Helmets tilt −38° about X, Plate pieces lie as modelled and every other piece is
            // pitched −90°; the fit box follows a similar split, with non-chest Plate pieces using
            // Clothing and other non-helmet, non-chest pieces Boots.
            float pitch = isHelmet ? -38f : style == GroundStyle.Plate ? 0f : -90f;
            Vector3 fit = isHelmet ? Helmet : slot == ItemDrop.ItemData.ItemType.Chest ? (isRobe ? Robe : Clothing) :
                style == GroundStyle.Plate ? Clothing : Boots;
            Quaternion fitted = Quaternion.Euler(pitch, 0f, 0f);
            // Bounds are taken after rotation, so the size compared with the fit box is the one
            // the model occupies in its ground pose.
            Bounds model = RotatedBounds(mesh, fitted);
            Vector3 bounds = model.size;
            // The smallest ratio wins: a chest with rotated size (1.2, 0.4, 1.0) against Clothing
            // gives 0.506, 0.715 and 0.627, so scale is 0.506 and the model fills the X limit
            // exactly.
            float scale = Mathf.Min(fit.x / bounds.x, Mathf.Min(fit.y / bounds.y, fit.z / bounds.z));

            // Passing false keeps the local values set next, whatever the ground object's world
            // placement was before.
            ground.SetParent(prefab.transform, false);
            ground.localRotation = fitted;
            ground.localScale = Vector3.one * scale;

            // Moves the centre of the scaled, rotated model onto the prefab origin, where the new
            // box collider is centred by default.
            ground.localPosition = -model.center * scale;
            ground.gameObject.layer = prefab.layer;

            // Inactive children are included. Each collider's owner is walked up to the prefab's
            // direct child; colliders on the root or under any other child are removed, including
            // any on the ground model itself.
            foreach (Collider old in prefab.GetComponentsInChildren<Collider>(true))
            {
                Transform owner = old.transform;
                while (owner != prefab.transform && owner.parent != prefab.transform) owner = owner.parent;
                // Colliders under the "attach" children stay.
                if (owner == prefab.transform || !owner.name.StartsWith("attach", StringComparison.Ordinal))
                {
                    // DestroyImmediate removes them now rather than at frame end, so the box added
                    // next is the only collider outside the attach children when the rigidbody is
                    // reset below.
                    UnityEngine.Object.DestroyImmediate(old);
                }
            }
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            // Example: a scaled size of (0.607, 0.202, 0.506) gives a box of (0.623, 0.218,
            // 0.522).
            box.size = bounds * scale + Vector3.one * (2f * SurfaceClearance);

            // Helmets weigh 1 with no linear damping; every other piece weighs 10 with slight
            // damping.
            rigidbody.mass = isHelmet ? 1f : 10f;
            rigidbody.linearDamping = isHelmet ? 0f : 0.1f;
            rigidbody.angularDamping = 0.05f;
            rigidbody.useGravity = true;
            rigidbody.isKinematic = false;
            rigidbody.interpolation = RigidbodyInterpolation.None;

            rigidbody.constraints = RigidbodyConstraints.None;
            // Continuous detection keeps a small, fast-falling item from passing through thin
            // surfaces between physics steps.
            rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            // Centre of mass and inertia are recomputed so they follow the new box collider.
            rigidbody.ResetCenterOfMass();
            rigidbody.ResetInertiaTensor();
        }

        /// <summary>
        /// Returns the axis-aligned bounds, in mesh space, of the mesh after rotation; FitGround
        /// scales by their size and offsets by their centre.
        /// </summary>
        private static Bounds RotatedBounds(Mesh mesh, Quaternion rotation)
        {
            if (mesh.isReadable)
            {
                // Exact path: each vertex is rotated and enclosed, starting from a zero-size box
                // at the first one.
                Vector3[] vertices = mesh.vertices;
                Bounds exact = new Bounds(rotation * vertices[0], Vector3.zero);
                for (int i = 1; i < vertices.Length; i++) exact.Encapsulate(rotation * vertices[i]);
                return exact;
            }

            // Without readable vertices the eight rotated corners of the mesh bounds are used.
            Bounds box = mesh.bounds;
            // The loops visit the eight sign combinations of the extents; for a rotated mesh this
            // box can be larger than the exact one, so the model may end up a little smaller than
            // its fit box.
            Bounds all = new Bounds(rotation * box.center, Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        all.Encapsulate(rotation * (box.center + Vector3.Scale(box.extents, new Vector3(x, y, z))));
            return all;
        }

        /// <summary>
        /// Builds the icon cache from two embedded resources: a PNG atlas and a text list with one
        /// name per line, where the n-th line names the n-th cell read left to right, top to
        /// bottom.
        /// </summary>
        private static void LoadIcons()
        {
            icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
            System.Reflection.Assembly assembly = typeof(ArmorPresentation).Assembly;
            // The 2×2 size is replaced by the PNG's own size when LoadImage fills the texture.
            Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ImmersiveTrader armor inventory" };
            atlas.filterMode = FilterMode.Bilinear;
            atlas.wrapMode = TextureWrapMode.Clamp;
            try
            {
                using (Stream stream = assembly.GetManifestResourceStream("ImmersiveTrader.Armor.assets.armor_inventory.png"))
                using (MemoryStream bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    // markNonReadable drops the CPU-side pixel copy after upload; a false result
                    // means the bytes could not be decoded and ends the load through the catch
                    // below.
                    if (!ImageConversion.LoadImage(atlas, bytes.ToArray(), markNonReadable: true))
                    {
                        throw new InvalidDataException("Cannot read armor icon atlas.");
                    }
                }

                using (Stream stream = assembly.GetManifestResourceStream("ImmersiveTrader.Armor.assets.armor_inventory.ids"))
                using (StreamReader names = new StreamReader(stream))
                {
                    int index = 0;
                    string name;
                    while ((name = names.ReadLine()) != null)
                    {
                        // Cells count from the top-left; with 68-pixel strides, index 10 is column
                        // 2, row 1, so its icon starts at x = 138 and 70 pixels from the top.
                        int column = index % IconColumns;
                        int row = index / IconColumns;
                        int x = column * IconStride + IconGutter;
                        int yTop = row * IconStride + IconGutter;
                        // Texture rows start at the bottom, so the top offset is flipped: for
                        // index 10 the rect's y is the atlas height minus 134.
                        Rect rect = new Rect(x, atlas.height - (yTop + IconCanvas), IconCanvas, IconCanvas);
                        // Pivot at the centre, 100 pixels per unit, and a full-rect mesh so the
                        // whole 64×64 square is drawn.
                        Sprite sprite = Sprite.Create(atlas, rect, Vector2.one * 0.5f, 100f, 0u, SpriteMeshType.FullRect);
                        sprite.name = name + "_inventory";
                        // Keys go through ArmorIds.Prefab so Apply can match them against
                        // prefab.name; a repeated name makes Add throw, which discards the whole
                        // atlas below.
                        icons.Add(ArmorIds.Prefab(name), sprite);
                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure undoes everything built so far: the sprites made before the error
                // and the atlas are destroyed and the cache is emptied, leaving no icons rather
                // than a partial set.
                foreach (Sprite sprite in icons.Values)
                {
                    UnityEngine.Object.Destroy(sprite);
                }
                icons.Clear();
                UnityEngine.Object.Destroy(atlas);
                Plugin.Log.LogError("Armor inventory: " + ex);
            }
        }
    }

    /// <summary>
    /// Crafting costs for the armour sets.
    /// </summary>
    internal static class ArmorRecipes
    {
        /// <summary>
        /// Reputation level every armour recipe requires, passed to each RecipeDef as MinLevel.
        /// </summary>
        internal const int MinReputation = 2;

        /// <summary>
        /// An ingredient with a base amount and a per-level amount; All ignores perLevel for items
        /// whose name ends in "Core".
        /// </summary>
        private static Mat M(string item, int amount, int perLevel = 0)
        {
            return new Mat { Item = item, Base = amount, Per = perLevel };
        }

        private static Set S(string name, int tier, string[] pieces, params Mat[][] costs)
        {
            return new Set { Name = name, Tier = tier, Pieces = pieces, Costs = costs };
        }

        /// <summary>
        /// One shared cost list for helmet, chest and legs alike.
        /// </summary>
        private static Mat[][] Same(params Mat[] mats)
        {
            return new[] { mats, mats, mats };
        }

        /// <summary>
        /// The order is fixed as helmet, chest, legs: All indexes Costs and the previous set's
        /// Pieces by this position, and ArmorSelfCheck maps the position to a slot.
        /// </summary>
        private static string[] P(string helmet, string chest, string legs)
        {
            return new[] { helmet, chest, legs };
        }

        private sealed class Mat
        {
            public string Item;
            public int Base;
            public int Per;
        }

        /// <summary>
        /// Costs holds one ingredient list per entry in Pieces, at the same index.
        /// </summary>
        private sealed class Set
        {
            public string Name;
            public int Tier;
            public string[] Pieces;
            public Mat[][] Costs;
        }

        /// <summary>
        /// Each row lists its sets by rising tier; All charges the matching piece of the entry just
        /// before in the same row, so reordering a row changes which piece is consumed.
        /// </summary>
        private static readonly Set[] Heavy =
        {
            S("White Bronze", 1, P("IT_WhiteBronzeHelmet", "IT_WhiteBronzeChest", "IT_WhiteBronzeLegs"), Same(M("Bronze", 7, 4), M("DeerHide", 2, 1), M("IT_BlackForestCore", 2))),
            S("Iron Sentinel", 2, P("IT_IronSentinelHelmet", "IT_IronSentinelChest", "IT_IronSentinelLegs"), Same(M("Iron", 24, 12), M("DeerHide", 3, 2), M("IT_SwampCore", 2))),
            S("Frostbound Warlord", 3, P("IT_FrostboundWarlordHelmet", "IT_FrostboundWarlordChest", "IT_FrostboundWarlordLegs"), Same(M("Silver", 25, 13), M("WolfPelt", 5, 3), M("WolfFang", 3, 2), M("IT_MountainsCore", 2))),
            S("Emerald Warlord", 4, P("IT_EmeraldWarlordHelmet", "IT_EmeraldWarlordChest", "IT_EmeraldWarlordLegs"), Same(M("BlackMetal", 20, 10), M("LinenThread", 15, 8), M("IT_PlainsCore", 2))),
            S("Voidforged Warlord", 5, P("IT_VoidforgedWarlordHelmet", "IT_VoidforgedWarlordChest", "IT_VoidforgedWarlordLegs"), Same(M("Carapace", 20, 10), M("ScaleHide", 3, 2), M("Eitr", 5, 3), M("IT_MistlandsCore", 2))),
            S("Molten Warlord", 6, P("IT_MoltenWarlordHelmet", "IT_MoltenWarlordChest", "IT_MoltenWarlordLegs"), Same(M("FlametalNew", 21, 11), M("AskHide", 3, 2), M("CharredBone", 5, 3), M("IT_AshlandsCore", 2))),
        };

        private static readonly Set[] Light =
        {
            S("Black Forest", 1, P("IT_BlackForestHood", "IT_BlackForestJerkin", "IT_BlackForestLegs"), Same(M("Bronze", 2, 1), M("BjornHide", 6, 3), M("IT_BlackForestCore", 2))),
            S("Swamp Light", 2, P("IT_SwampLightHood", "IT_SwampLightJerkin", "IT_SwampLightLegs"), Same(M("Iron", 5, 3), M("DeerHide", 9, 5), M("Root", 1, 1), M("IT_SwampCore", 2))),
            S("Mountain Fur", 3, P("IT_MountainFurHelm", "IT_MountainFurJerkin", "IT_MountainFurLegs"), Same(M("Silver", 5, 3), M("WolfPelt", 7, 4), M("WolfHairBundle", 3, 2), M("IT_MountainsCore", 2))),
            S("Horned Frostguard", 4, P("IT_HornedFrostguardHelmet", "IT_HornedFrostguardChest", "IT_HornedFrostguardLegs"),
                new[] { M("LoxPelt", 7, 4), M("LinenThread", 20, 10), M("IT_PlainsCore", 2) },
                new[] { M("LoxPelt", 7, 4), M("LinenThread", 20, 10), M("UndeadBjornRibcage", 3, 2), M("IT_PlainsCore", 2) },
                new[] { M("LoxPelt", 7, 4), M("LinenThread", 20, 10), M("IT_PlainsCore", 2) }),
            S("Amethyst Shadowplate", 5, P("IT_AmethystShadowplateHelmet", "IT_AmethystShadowplateChest", "IT_AmethystShadowplateLegs"), Same(M("LinenThread", 20, 10), M("Eitr", 12, 6), M("Feathers", 5, 3), M("ScaleHide", 5, 3), M("IT_MistlandsCore", 2))),
            S("Ashlands Ember", 6, P("IT_AshlandsDrakeHelm", "IT_AshlandsEmberJerkin", "IT_AshlandsEmberLegs"), Same(M("LinenThread", 22, 11), M("LoxPelt", 5, 3), M("AskHide", 12, 6), M("IT_AshlandsCore", 2))),
        };

        /// <summary>
        /// This row begins at tier 3, so the Frostbound Wanderer pieces cost no earlier mage piece.
        /// </summary>
        private static readonly Set[] Mage =
        {
            S("Frostbound Wanderer", 3, P("IT_FrostboundWandererHelmet", "IT_FrostboundWandererChest", "IT_FrostboundWandererLegs"),
                new[] { M("WolfPelt", 7, 4), M("WolfHairBundle", 10, 5), M("Root", 1, 1), M("TrophyCultist", 1, 1), M("IT_MountainsCore", 2) },
                new[] { M("WolfPelt", 7, 4), M("WolfHairBundle", 10, 5), M("Root", 1, 1), M("IT_MountainsCore", 2) },
                new[] { M("WolfPelt", 7, 4), M("WolfHairBundle", 10, 5), M("Root", 1, 1), M("IT_MountainsCore", 2) }),
            S("Nomad Mage", 4, P("IT_NomadMageHood", "IT_NomadMageChest", "IT_NomadMageLegs"), Same(M("LoxPelt", 8, 4), M("LinenThread", 25, 13), M("Feathers", 5, 3), M("IT_PlainsCore", 2))),
            S("Violet Raven", 5, P("IT_VioletRavenHat", "IT_VioletRavenChest", "IT_VioletRavenLegs"), Same(M("LinenThread", 20, 10), M("Eitr", 20, 10), M("Feathers", 10, 5), M("ScaleHide", 7, 4), M("IT_MistlandsCore", 2))),
            S("Emberbone", 6, P("IT_EmberboneHelmet", "IT_EmberboneChest", "IT_EmberboneLegs"), Same(M("LinenThread", 20, 10), M("Eitr", 25, 13), M("AskHide", 10, 5), M("FlametalNew", 5, 3), M("IT_AshlandsCore", 2))),
        };

        /// <summary>
        /// AllPieces and All both walk the rows in this order: Heavy, Light, then Mage.
        /// </summary>
        private static readonly Set[][] Rows = { Heavy, Light, Mage };

        /// <summary>
        /// Every piece the sets add, in the order their sets are declared.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> AllPieces()
        {
            // Three names per set, so 48 across the 16 sets, in the order Rows and each P call
            // give.
            return Rows.SelectMany(r => r).SelectMany(s => s.Pieces);
        }

        /// <summary>
        /// Lazily yields one RecipeDef per piece whose result, ingredients and previous-tier piece
        /// all exist in db; being an iterator, its lookups and warnings run again on every
        /// enumeration.
        /// </summary>
        internal static IEnumerable<RecipeDef> All(ObjectDB db)
        {
            int reputation = ArmorRecipes.MinReputation;

            foreach (Set[] row in Rows)
            {
                for (int index = 0; index < row.Length; index++)
                {
                    Set set = row[index];
                    // The previous set is the neighbour within the same row, whatever its tier
                    // number.
                    Set previous = index > 0 ? row[index - 1] : null;
                    for (int slot = 0; slot < set.Pieces.Length; slot++)
                    {
                        ItemDrop result = Piece(db, set.Pieces[slot]);

                        // A piece not registered in db yields no recipe and logs no warning.
                        if (result == null) continue;

                        // A missing ingredient leaves the whole recipe out.
                        List<KeyValuePair<ItemDrop, int[]>> costs = new List<KeyValuePair<ItemDrop, int[]>>();
                        bool complete = true;
                        foreach (Mat mat in set.Costs[slot])
                        {
                            ItemDrop ingredient = Piece(db, mat.Item);
                            if (ingredient == null)
                            {
                                Missing(set.Pieces[slot], mat.Item);
                                complete = false;
                                break;
                            }
                            // Cores get fixed amounts {Base, 1, 2, 3} whatever their Per; other
                            // items repeat Per. Example: White Bronze's Bronze (7, 4) becomes {7,
                            // 4, 4, 4} and its core (2) becomes {2, 1, 2, 3}.
                            bool core = mat.Item.EndsWith("Core", StringComparison.Ordinal);
                            costs.Add(new KeyValuePair<ItemDrop, int[]>(ingredient,
                                core ? new[] { mat.Base, 1, 2, 3 } : new[] { mat.Base, mat.Per, mat.Per, mat.Per }));
                        }
                        if (!complete) continue;

                        // The same piece of the set one tier below is part of the cost.
                        if (previous != null)
                        {
                            ItemDrop previousPiece = Piece(db, previous.Pieces[slot]);
                            if (previousPiece == null)
                            {
                                Missing(set.Pieces[slot], previous.Pieces[slot]);
                                continue;
                            }
                            // Inserted first, with a single piece at index 0 only: the Iron
                            // Sentinel chest's list opens with IT_WhiteBronzeChest {1, 0, 0, 0},
                            // then Iron {24, 12, 12, 12}.
                            costs.Insert(0, new KeyValuePair<ItemDrop, int[]>(previousPiece, new[] { 1, 0, 0, 0 }));
                        }

                        // A local declared per piece, so each Allowed lambda keeps its own set's
                        // tier.
                        int tier = set.Tier;
                        yield return new RecipeDef
                        {
                            Key = "Armor_" + set.Pieces[slot],
                            Result = result,
                            CostsByQuality = costs.ToArray(),
                            Known = true,
                            MinLevel = reputation,
                            Allowed = player => TraderTable.ArmorBiomeAllowed(player, tier)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Null when the prefab is unknown or has no ItemDrop.
        /// </summary>
        private static ItemDrop Piece(ObjectDB db, string prefab)
        {
            GameObject obj = db.GetItemPrefab(prefab);
            return obj == null ? null : obj.GetComponent<ItemDrop>();
        }

        private static void Missing(string what, string prefab)
        {
            string message = what + ": the item '" + prefab + "' of its cost does not exist; the recipe is left out.";
            // Before the first world there is no scene and the main menu's database gets here.
            if (ZNetScene.instance != null) Plugin.Log.LogWarning(message);
            else Plugin.Log.LogDebug(message + " (the main menu's database: made again when a world is entered)");
        }
    }

    /// <summary>
    /// Checks that every armour piece and weapon is registered with its icon, slot and worn model.
    /// </summary>
    internal static class ArmorSelfCheck
    {
        /// <summary>
        /// Results of the latest Run; they stay zero when Run returns early, and Failed marks a
        /// check that threw.
        /// </summary>
        internal static int Pieces;
        internal static int PiecesGood;
        internal static int WeaponCount;
        internal static int WeaponsGood;
        internal static bool Failed;

        /// <summary>
        /// Clears the results of the last check.
        /// </summary>
        internal static void Forget()
        {
            // Must come before each Run, since Run appends to Wrong without clearing it.
            WeaponsGood = WeaponCount = PiecesGood = Pieces = 0;
            Wrong.Clear();
            Failed = false;
        }

        /// <summary>
        /// Returns null for a correct item, otherwise the first failing test, checked in order:
        /// database entry, item data, first icon, slot, scene prefab list, then worn model. A null
        /// slot, as used for weapons, skips the slot and worn-model tests.
        /// </summary>
        private static string Problem(ObjectDB db, string name, ItemDrop.ItemData.ItemType? slot)
        {
            GameObject prefab = db.GetItemPrefab(name);
            if (prefab == null) return "not in the object database";
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return "no item data";
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) return "no icon";
            if (slot.HasValue && shared.m_itemType != slot.Value) return "slot " + shared.m_itemType + " instead of " + slot.Value;
            // Tested only once a scene exists.
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) == null) return "not in the scene's prefab list";

            // The worn model.
            if (slot.HasValue)
            {
                SkinnedMeshRenderer[] renderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (renderers.Length == 0)
                {
                    // A helmet may instead carry a plain mesh under its "attach" child.
                    Transform attach = slot.Value == ItemDrop.ItemData.ItemType.Helmet ? prefab.transform.Find("attach") : null;
                    // A helmet passing here skips the bone test below.
                    if (attach != null && attach.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh != null)) return null;
                    return "no worn model";
                }

                // Its bone count must match the player's skeleton.
                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    if (renderer.sharedMesh == null) return "a worn mesh is missing";
                    int bones = renderer.sharedMesh.bindposes.Length;
                    // Bind-pose counts of 53 and 55 both pass; any other count fails the piece.
                    if (bones != 53 && bones != 55) return "a worn mesh has " + bones + " bones (the player has 53)";
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the position within a set, 0, 1 or 2, to Helmet, Chest or Legs.
        /// </summary>
        private static ItemDrop.ItemData.ItemType Slot(string name, int index)
        {
            return index == 0 ? ItemDrop.ItemData.ItemType.Helmet : index == 1 ? ItemDrop.ItemData.ItemType.Chest : ItemDrop.ItemData.ItemType.Legs;
        }

        internal static readonly List<string> Wrong = new List<string>();

        /// <summary>
        /// Tests all set pieces and the two weapons, fills the static counters, appends prefixed
        /// lines to Wrong and logs a summary for each group.
        /// </summary>
        internal static void Run()
        {
            ObjectDB db = ObjectDB.instance;
            // Nothing there yet, or not all of the vanilla items either.
            if (db == null || db.GetItemPrefab("HelmetBronze") == null) return;

            List<string> wrong = new List<string>();
            List<string> pieces = ArmorRecipes.AllPieces().ToList();
            for (int i = 0; i < pieces.Count; i++)
            {
                // Helmet, Chest, Legs per set.
                string why = Problem(db, pieces[i], Slot(pieces[i], i % 3));
                if (why != null) wrong.Add(pieces[i] + ": " + why);
            }
            Pieces = pieces.Count;
            // Each failing piece adds one line, so good pieces are the total minus the lines.
            PiecesGood = pieces.Count - wrong.Count;
            Wrong.AddRange(wrong.Select(w => "Armour sets: " + w));
            if (wrong.Count == 0) Plugin.Log.LogDebug($"Armour sets: {pieces.Count}/{pieces.Count} Good");
            else Plugin.Log.LogWarning($"Armour sets: {PiecesGood}/{Pieces}: {string.Join("; ", wrong)}");

            // The weapons.
            string[] weapons = { "IT_RimeclawPaws", "IT_BjornStormchain" };
            List<string> wrongWeapons = new List<string>();
            foreach (string weapon in weapons)
            {
                string why = Problem(db, weapon, null);
                if (why != null) wrongWeapons.Add(weapon + ": " + why);
            }
            WeaponCount = weapons.Length;
            WeaponsGood = weapons.Length - wrongWeapons.Count;
            Wrong.AddRange(wrongWeapons.Select(w => "Weapons: " + w));
            if (wrongWeapons.Count == 0) Plugin.Log.LogDebug($"Weapons: {weapons.Length}/{weapons.Length} Good");
            else Plugin.Log.LogWarning($"Weapons: {WeaponCount - wrongWeapons.Count}/{WeaponCount}: {string.Join("; ", wrongWeapons)}");
        }

        /// <summary>
        /// Waits in real time, so a paused or slowed game does not delay it; a yield return cannot
        /// sit inside a try that has a catch, so only Run is guarded.
        /// </summary>
        internal static IEnumerator After(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            try { Run(); }
            catch (Exception ex)
            {
                // Only the message is logged; the counters keep whatever Run set before it threw.
                Failed = true;
                Plugin.Log.LogWarning("Armour sets: the check itself failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Runs the check again after every scene is set up.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ArmorSelfCheckPatch
    {
        /// <summary>
        /// Clears old results at once so nothing from the previous scene shows during the 20-second
        /// wait; the coroutine runs on this ZNetScene and stops if it is destroyed.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            ArmorSelfCheck.Forget();
            if (__instance != null) __instance.StartCoroutine(ArmorSelfCheck.After(20f));
        }
    }

    internal static class ArmorSets
    {
        /// <summary>
        /// Kit settings are set first, then every armour piece and three fisher pieces are declared
        /// as loot before any set starts. One try covers all of it: an exception stops the sets
        /// after it and is logged.
        /// </summary>
        internal static void Start()
        {
            try
            {
                Kit.Log = (ManualLogSource)Plugin.Log;
                Kit.Name = "ImmersiveTrader";
                Kit.AssetPrefix = "ImmersiveTrader.Armor.assets.";

                foreach (string piece in ArmorRecipes.AllPieces()) ItemKit.Declare(piece, ItemRole.Loot);
                foreach (string fisher in new[] { "IT_FisherHelmet", "IT_FisherChest", "IT_FisherLegs" })
                {
                    ItemKit.Declare(fisher, ItemRole.Loot);
                }

                WhiteBronze.Start();
                IronSentinel.Start();
                FrostboundWarlord.Start();
                EmeraldWarlord.Start();
                VoidforgedWarlord.Start();
                MoltenWarlord.Start();

                RobeSets.Start();

                NomadMage.Start();
                VioletRaven.Start();
                Emberbone.Start();

                BfGear.Start();
                SwGear.Start();
                MtGear.Start();
                FgGear.Start();
                AmGear.Start();
                AsGear.Start();
            }
            catch (Exception ex) { Plugin.Log.LogError("The armour sets failed to start: " + ex); }
        }
    }
}
