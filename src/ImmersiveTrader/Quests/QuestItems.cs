/*
 * Defines the quests' own items as one table of id, source item, name, text and look. Register
 * clones each source item through WyrmCreatures.Item once the vanilla prefabs exist, rewrites its
 * item data and icon, and adds extra visuals by look. The Letter and Book entries also form the
 * Readable table, which a Harmony prefix on Humanoid.UseItem reads to show a page and to mark
 * matching active quests as read. Helpers copy meshes between objects, spawn the quest trophy and
 * find a remains prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Quests.Wyrm;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>The quests' own items (IT_*): registered once vanilla items exist, with their icons and readable pages.</summary>
    internal static class QuestItems
    {
        /// <summary>
        /// The look chooses the icon treatment in Icon and the extra visuals in Register; Letter
        /// and Book also make an item readable.
        /// </summary>
        private enum Look { Plain, Letter, Book, Torn, Warm, Sack, Glow }

        // id, vanilla source, name, description, look
        private static readonly (string Id, string Source, string Name, string Text, Look Look)[] Items =
        {
            ("IT_Satchel", "LeatherScraps", "Satchel", "A worn leather satchel.", Look.Plain),
            ("IT_ClanSign", "FineWood", "Clan sign", "A carved sign of a lost clan.", Look.Plain),
            ("IT_TornHide", "DeerHide", "Torn hide", "A hide torn by claws.", Look.Torn),
            ("IT_JackieToy", "LeatherScraps", "Jackie's toy", "A small stitched toy.", Look.Plain),
            ("IT_Figurine", "Amber", "Figurine", "A little figurine, warm to the touch.", Look.Warm),
            ("IT_MidkaSupplies", "LeatherScraps", "Midka's supplies", "A sack of supplies from Midka.", Look.Sack),
            ("IT_MikiLetter", "LeatherScraps", "Miki's letter", "A letter written by Miki.", Look.Letter),
            ("IT_FishermanBook", "LeatherScraps", "Fisherman's book", "A fisherman's notebook.", Look.Book),
            ("IT_KelpBarrel", "Wood", "Kelp barrel", "A barrel full of kelp.", Look.Plain),
            ("IT_BjarkiBarrel", "Wood", "Bjarki's barrel", "One of Bjarki's lost barrels.", Look.Plain),
            ("IT_TrophyBrinewyrm", "TrophySerpent", "Brinewyrm trophy", "The head of a Brinewyrm.", Look.Glow),
            ("IT_BaitFly", "Feathers", "Bait fly", "A fly tied as bait.", Look.Plain),
            ("IT_GarviniaNotes", "LeatherScraps", "Garvinia's notes", "Notes in Garvinia's hand.", Look.Letter),
            ("IT_WarBanner", "JuteRed", "War banner", "A war banner.", Look.Plain),
            ("IT_RottenLetter", "LeatherScraps", "Rotten letter", "A letter half eaten by damp.", Look.Letter),
            ("IT_SmugglerLetters", "LeatherScraps", "Smuggler's letters", "A bundle of smugglers' letters.", Look.Letter),
            ("IT_StinkAmulet", "SilverNecklace", "Stink amulet", "An amulet with a foul smell.", Look.Plain),
            ("IT_GossipDiary", "LeatherScraps", "Gossip diary", "A diary full of gossip.", Look.Book),
            ("IT_RagnarLetter", "LeatherScraps", "Ragnar's letter", "A letter from Ragnar.", Look.Letter),
            ("IT_MokraFlyTrap", "Guck", "Fly trap", "Mokra's sticky fly trap.", Look.Plain),
            ("IT_DragonRepellent", "BarleyWine", "Dragon repellent", "A bottle that drakes cannot stand.", Look.Glow),
            ("IT_MeasuringCylinder", "Crystal", "Measuring cylinder", "A glass cylinder with marks.", Look.Plain),
            ("IT_RagnarBook", "LeatherScraps", "Ragnar's book", "Ragnar's book.", Look.Book),
            ("IT_BjarkiCultivator", "Cultivator", "Bjarki's cultivator", "Bjarki's old cultivator.", Look.Plain),
            ("IT_TyrronLetter", "LeatherScraps", "Tyrron's letter", "A letter from Tyrron.", Look.Letter),
            ("IT_TyrronBanner", "JuteBlue", "Tyrron's banner", "Tyrron's banner.", Look.Plain),
            ("IT_ZenekSupplies", "LeatherScraps", "Zenek's supplies", "A sack of supplies from Zenek.", Look.Sack),
            ("IT_TroldadRecipe", "LeatherScraps", "Troldad's recipe", "His mother's fish stew, written down the old way, with a smear of berries in the corner.", Look.Letter),
            ("IT_MokraSalve", "Resin", "Mokra's salve", "Mokra Dzika's salve for Rudy's knee.", Look.Plain),
            ("IT_GarviniaOrder", "LeatherScraps", "Garvinia's order", "Garvinia's order for arrows, to go into Hrothgar's hand.", Look.Letter),
            ("IT_YlvaObsidian", "Obsidian", "Ylva's obsidian", "A shard of mountain glass from Ylva Frost, for Mokra's cutting.", Look.Plain),
            ("IT_StolenPlans", "LeatherScraps", "Stolen plans", "The plans taken from the cultists' library.", Look.Book),
            ("IT_HrothgarEgg", "DragonEgg", "Hrothgar's egg", "A heavy egg that belongs back in its nest up the slope.", Look.Warm),
            ("IT_YlvaFrostMead", "MeadFrostResist", "Ylva's frost brew", "A frost brew from Ylva Frost, for Hrothgar.", Look.Plain),
            ("IT_RagnarMoonshine", "BarleyWine", "Ragnar's moonshine", "Moonshine stolen from Ragnar's table.", Look.Plain),
            ("IT_RiteHerbs", "Thistle", "Rite herbs", "Ylva's rite herbs, from Midka.", Look.Plain),
            ("IT_CalmingRecipe", "LeatherScraps", "The Rite of Calm", "An old parchment: the Rite of Calm, as it was sung above the tree line.", Look.Letter),
            ("IT_BjarkiHerbs", "Dandelion", "Bjarki's calming herbs", "Bjarki Goldtooth's calming herbs, for the mountain.", Look.Plain),
            ("IT_GrelkaMistCore", "Crystal", "Mist core", "A faint cyan light from the hollow of a Dvergr rune stone.", Look.Glow),
            ("IT_GrelkaSapCollector", "Bronze", "Sap collector", "A Dvergr sap collector, to set at the roots.", Look.Plain),
            ("IT_GrelkaGrandfatherLetter", "LeatherScraps", "A weekly letter", "Weekly word for Grelka, from her grandfather's outpost.", Look.Letter),
            ("IT_GrelkaFirebug", "SurtlingCore", "Firebug", "Grelka's firebug, for lighting signal fires. It will not run out.", Look.Glow),
        };

        /// <summary>Readable items: prefab -> (title, text), shown as pages of the quest story and when used from the inventory.</summary>
        internal static readonly Dictionary<string, KeyValuePair<string, string>> Readable =
            Items.Where(i => i.Look == Look.Letter || i.Look == Look.Book)
                 .ToDictionary(i => i.Id, i => new KeyValuePair<string, string>(i.Name, i.Text));

        /// <summary>
        /// Counts the items whose creation and visuals ran without throwing; it only ever increases
        /// here.
        /// </summary>
        internal static int Registered;

        /// <summary>Using a readable item shows its page in the reader; the active quest whose letter it is and whose step is ReadLetter notes it read.</summary>
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class ReadPatch
        {
            /// <summary>
            /// Returning false makes Harmony skip the original UseItem, so a readable item is shown
            /// instead of being used the usual way.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // A null item or a missing or destroyed drop prefab both give a null prefab name,
                // through Unity's bool test on the object.
                string prefab = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
                // Other characters, items without a prefab, and items missing from Readable fall
                // through to the normal UseItem.
                if (__instance != Player.m_localPlayer || prefab == null || !Readable.TryGetValue(prefab, out KeyValuePair<string, string> page)) return true;
                // The inventory is closed first so the reader is not drawn behind it.
                if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                // Only the title goes through Tr.T; the page text is passed as it stands.
                QuestReader.Show(Tr.T(page.Key), page.Value);
                // A quest matches when it is active, its current step is a ReadLetter objective,
                // and the item was given on accept or is named by an objective. ElementAtOrDefault
                // yields null once the step index is past the last objective, so such a quest
                // never matches. Every matching quest is marked, so one letter can serve several
                // quests.
                foreach (QuestDef q in QuestCatalog.All.Where(q => QuestProgress.GetState(q) == QuestState.Active
                             && q.Objectives.ElementAtOrDefault(QuestProgress.Step(q))?.Kind == ObjectiveKind.ReadLetter
                             && (q.GiveOnAccept.Any(r => r.Prefab == prefab) || q.Objectives.Any(o => o.Item == prefab))))
                    QuestProgress.SetVar(q, "read", "1");
                // Returns false even when no quest matched, so using a readable item always only
                // shows its page.
                return false;
            }
        }

        /// <summary>
        /// Unsubscribing before the loop means later firings of the event do not reach this method
        /// again.
        /// </summary>
        internal static void Register()
        {
            // Once: later firings of the event find the items already there.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            foreach (var def in Items)
            {
                // Each item has its own try, so a missing source item only skips that entry; the
                // warning names the id, and the item is not counted.
                try
                {
                    // The callback edits the shared item data of the new prefab, which
                    // WyrmCreatures.Item builds from the source item under the new id.
                    GameObject go = WyrmCreatures.Item(def.Source, def.Id, s =>
                    {
                        s.m_name = Tr.T(def.Name);
                        s.m_description = Tr.T(def.Text);
                        s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                        // Keeps the stack size at least 1: a source value of 0 becomes 1, while 50
                        // stays 50.
                        s.m_maxStackSize = Math.Max(1, s.m_maxStackSize);
                        // Zero value, allowed through portals, and no status effect when consumed,
                        // whatever the source item had.
                        s.m_value = 0;
                        s.m_teleportable = true;
                        s.m_consumeStatusEffect = null;
                        // Only the first source icon is kept, replaced by its look's version; a
                        // null or empty icon array is left untouched.
                        if (s.m_icons is { Length: > 0 }) s.m_icons = new[] { Icon(def.Look, s.m_icons[0]) };
                        // The trophy is kept as loot; the others belong to their quests.
                        ItemKit.Apply(s, def.Id, def.Id == "IT_TrophyBrinewyrm" ? ItemRole.Loot : ItemRole.Quest);
                    });
                    // Warm and Sack add model visuals; Book and Torn change only the icon.
                    if (def.Look == Look.Warm) QuestVisuals.Warm(go);
                    if (def.Look == Look.Sack) QuestVisuals.Sack(go, Vector3.zero, 1f);
                    // Glow and Letter items both get the same warm paper tint and a white light.
                    if (def.Look == Look.Glow || def.Look == Look.Letter) ScrollGlow(go, new Color(0.95f, 0.85f, 0.55f), Color.white);
                    // Counted only after the visuals too, so a throw from them also leaves the
                    // item uncounted.
                    Registered++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Quest item " + def.Id + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Plain, Sack and Glow keep the source icon unchanged.
        /// </summary>
        private static Sprite Icon(Look look, Sprite source)
        {
            switch (look)
            {
                case Look.Letter: return LetterIcon(new Color(0.93f, 0.86f, 0.68f), source);
                case Look.Book: return QuestVisuals.TintIcon(source, new Color(0.55f, 0.38f, 0.24f));
                case Look.Torn: return QuestVisuals.TearIcon(source);
                case Look.Warm: return QuestVisuals.WarmIcon(source);
                default: return source;
            }
        }

        /// <summary>A letter's icon: the source icon tinted in the paper's colour.</summary>
        internal static Sprite LetterIcon(Color tint, Sprite source) => QuestVisuals.TintIcon(source, tint);

        /// <summary>A scroll's glow: its materials tinted to the colour, and a soft light of the rim colour over it.</summary>
        internal static void ScrollGlow(GameObject prefab, Color colour, Color rim)
        {
            if (!prefab) return;
            // The second colour is a quarter of the first on every channel, alpha included: (0.95,
            // 0.85, 0.55, 1) gives (0.2375, 0.2125, 0.1375, 0.25).
            QuestVisuals.Tint(prefab, colour, colour * 0.25f);
            // The light sits 0.3 units above the prefab's origin.
            QuestVisuals.Glow(prefab, rim, new Vector3(0f, 0.3f, 0f), 1.5f, 0.5f);
        }

        /// <summary>Copies every mesh under source (with its materials and relative place) under parent; false when there was none.</summary>
        internal static bool CopyMeshes(GameObject source, Transform parent, float scale)
        {
            // A null or destroyed source or parent returns false without creating anything.
            if (!source || !parent) return false;
            int copied = 0;
            // The true argument includes renderers on inactive children.
            foreach (Renderer r in source.GetComponentsInChildren<Renderer>(true))
            {
                // A skinned renderer gives its shared mesh, a MeshRenderer gives its MeshFilter's
                // mesh, and any other renderer kind gives null and is skipped.
                Mesh mesh = r is SkinnedMeshRenderer skin ? skin.sharedMesh
                    : r is MeshRenderer && r.GetComponent<MeshFilter>() ? r.GetComponent<MeshFilter>().sharedMesh : null;
                if (!mesh) continue;
                var go = new GameObject(r.name);
                go.transform.SetParent(parent, false);
                Transform t = r.transform;
                // The position is taken in the source's local space and then scaled: with an
                // unscaled source, a renderer 1 unit above it and scale 0.5 lands 0.5 units above
                // the parent's origin.
                go.transform.localPosition = source.transform.InverseTransformPoint(t.position) * scale;
                // The rotation relative to the source root, so the copy keeps its pose when parent
                // is rotated.
                go.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * t.rotation;
                // World scale divided per axis by the source's world scale, then multiplied by
                // scale: child (2,2,2), source (2,2,2) and scale 0.5 give (0.5,0.5,0.5).
                go.transform.localScale = Vector3.Scale(t.lossyScale, new Vector3(1f / source.transform.lossyScale.x, 1f / source.transform.lossyScale.y, 1f / source.transform.lossyScale.z)) * scale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                // The materials are shared with the source renderer, not duplicated.
                go.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                copied++;
            }
            return copied > 0;
        }

        /// <summary>The quest's Brinewyrm trophy, floating up at the encounter and kept for the quest's holder.</summary>
        internal static void DropTrophy(Vector3 at, string questId)
        {
            // With no scene or no registered trophy prefab, nothing is dropped and no error is
            // raised.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("IT_TrophyBrinewyrm") : null;
            if (!prefab) return;
            // Spawned half a unit above the given point.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.5f, Quaternion.identity);
            // The spawned trophy is tagged with the quest id through QuestLoot.Tag.
            QuestLoot.Tag(go, questId);
        }

        /// <summary>A prefab of the game whose name says it is remains and that has a mesh; null when none.</summary>
        internal static GameObject FindRemainsPrefab()
        {
            // Returns the first match in m_prefabs order: a case-insensitive "remains" anywhere in
            // the name and a MeshFilter on the prefab or any child, inactive ones included, so a
            // prefab with only skinned meshes never matches.
            return ZNetScene.instance == null ? null : ZNetScene.instance.m_prefabs.FirstOrDefault(p =>
                p && p.name.IndexOf("remains", StringComparison.OrdinalIgnoreCase) >= 0 && p.GetComponentInChildren<MeshFilter>(true));
        }
    }
}
