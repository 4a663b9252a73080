/*
 * Adds custom crafting stations to the game and controls how their recipes are built, learned and
 * shown. Each station is registered as a StationDef under its name. Rebuild runs after ObjectDB
 * Awake, after CopyOtherDB and when the local player spawns. It deletes recipes it generated
 * earlier, found by name prefix, and creates fresh Recipe objects from each def's RecipeDef list,
 * bound to one hidden holder CraftingStation per name. Static tables hold ingredient unlocks,
 * always-known and silent recipes, player gates and per-quality costs, and the Harmony patches
 * below read them. Register must run before Rebuild, or that station gets no recipes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Crafting
{
    /// <summary>
    /// One tab of a station. Its Has filter and texts are supplied as delegates, so they are
    /// evaluated each time rather than once.
    /// </summary>
    internal sealed class Page
    {
        /// <summary>
        /// Both default to producers of an empty string, so callers can invoke them without null
        /// checks.
        /// </summary>
        internal Func<string> Topic = () => "", Text = () => "";
        internal Func<Sprite> Icon;
        /// <summary>
        /// By default every recipe passes the filter.
        /// </summary>
        internal Func<Recipe, bool> Has = recipe => true;

        internal bool AsIs;

        /// <summary>
        /// A recipe with no result item counts as Material, so it returns false; only helmet,
        /// chest, legs and shoulder items count as armor.
        /// </summary>
        internal static bool IsArmor(Recipe recipe)
        {
            var it = recipe.m_item != null ? recipe.m_item.m_itemData.m_shared.m_itemType :
                ItemDrop.ItemData.ItemType.Material;

            return it == ItemDrop.ItemData.ItemType.Helmet ||
                it == ItemDrop.ItemData.ItemType.Chest ||
                it == ItemDrop.ItemData.ItemType.Legs ||
                it == ItemDrop.ItemData.ItemType.Shoulder;
        }
    }

    /// <summary>
    /// Describes one recipe for Rebuild to generate. Its cost source is picked by priority:
    /// CostsByQuality, then Costs, then Ingredients, then the single Ingredient.
    /// </summary>
    internal sealed class RecipeDef
    {
        internal string Key;
        /// <summary>
        /// Amount applies to each item only in the Ingredients or Ingredient fallback. ResultAmount
        /// and MinLevel are raised to at least 1.
        /// </summary>
        internal int Amount = 1, ResultAmount = 1, MinLevel = 1;
        internal ItemDrop Result, Ingredient;
        internal ItemDrop[] Ingredients;
        /// <summary>
        /// Takes effect only when there is more than one cost item.
        /// </summary>
        internal bool OnlyOne;
        internal KeyValuePair<ItemDrop, int>[] Costs;
        /// <summary>
        /// Entry i is the cost at quality i+1. Entry 0 is also the base amount stored on the
        /// requirement.
        /// </summary>
        internal KeyValuePair<ItemDrop, int[]>[] CostsByQuality;
        /// <summary>
        /// Known recipes are put into the player's known set whenever the available list is
        /// computed. Other recipes unlock when their first cost item becomes a known material.
        /// Silent recipes are recorded as known without the game's usual AddKnownRecipe handling.
        /// </summary>
        internal bool Known, Silent;
        /// <summary>
        /// Hides the recipe at this station for players it rejects, unless the no-cost cheat is on.
        /// </summary>
        internal Func<Player, bool> Allowed;
    }

    internal sealed class StationDef
    {
        internal string Name;
        internal Func<Sprite> Icon;
        internal float UseDistance = 3f, DiscoverRange = 6f;

        /// <summary>
        /// LevelOf, when set, replaces the station level outright, with a minimum of 1. Level can
        /// only raise the game's own value.
        /// </summary>
        internal Func<CraftingStation, int> LevelOf;
        internal int Level = 1;

        /// <summary>
        /// An empty array turns off tab filtering for this station.
        /// </summary>
        internal Page[] Pages = new Page[0];
        /// <summary>
        /// A null result allows use. Any other string refuses; an empty string refuses without a
        /// message.
        /// </summary>
        internal Func<CraftingStation, Player, string> Refusal;
        internal Func<CraftingStation, string> HoverNote;
        internal int DefaultPage;

        internal Func<string> ExtraTab;
        internal Action<bool> ExtraWindow;
        internal int ExtraTabPage = -1;

        /// <summary>
        /// Before adding this def's recipes, Rebuild deletes every database recipe whose name
        /// starts with this prefix. The prefix must therefore be unique per station and must not
        /// begin any other recipe's name.
        /// </summary>
        internal string RecipePrefix = "HC_";
        /// <summary>
        /// Called once per Rebuild with the database being filled. Null entries, entries without a
        /// Result and entries without any cost item are skipped.
        /// </summary>
        internal Func<ObjectDB, IEnumerable<RecipeDef>> Recipes;
    }

    internal static class Stations
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// Keyed by station name, which is also the CraftingStation.m_name every patch looks up.
        /// </summary>
        private static readonly Dictionary<string, StationDef> Defs =
            new Dictionary<string, StationDef>();

        internal static IEnumerable<StationDef> All { get { return Defs.Values; } }

        internal static void Register(StationDef def)
        {
            // Registering the same name again replaces the earlier def.
            Defs[def.Name] = def;
        }

        internal static bool Find(string name, out StationDef def)
        {
            // A null name is looked up as the empty string, because the dictionary rejects null
            // keys.
            return Defs.TryGetValue(name ?? "", out def);
        }

        /// <summary>
        /// Maps a generated recipe to the shared name of its first cost item. Learn unlocks the
        /// recipe when an item with that name becomes known.
        /// </summary>
        private static readonly Dictionary<Recipe, string> Ingredient =
            new Dictionary<Recipe, string>();
        private static readonly List<Recipe> KnownAlways = new List<Recipe>();
        private static readonly HashSet<Recipe> SilentRecipes = new HashSet<Recipe>();

        private static readonly FieldInfo KnownRecipes =
            AccessTools.Field(typeof(Player), "m_knownRecipes");

        /// <summary>
        /// Recipe to player predicate, used only while the available list is built at a registered
        /// station.
        /// </summary>
        private static readonly Dictionary<Recipe, Func<Player, bool>> Gates =
            new Dictionary<Recipe, Func<Player, bool>>();
        /// <summary>
        /// Per-quality cost arrays keyed by the requirement objects Rebuild created. The table is
        /// cleared on each rebuild.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int[]> ByQuality =
            new Dictionary<Piece.Requirement, int[]>();

        /// <summary>
        /// One hidden station per def name, reused across rebuilds while the Unity object still
        /// exists.
        /// </summary>
        private static readonly Dictionary<string, CraftingStation> Holders =
            new Dictionary<string, CraftingStation>();

        private static readonly MethodInfo AddKnownRecipe =
            AccessTools.Method(typeof(Player), "AddKnownRecipe", new[] { typeof(Recipe) });

        /// <summary>
        /// True only when the player is at a station whose name matches a registered def; def is
        /// then that definition.
        /// </summary>
        internal static bool Ours(Player player, out StationDef def)
        {
            def = null;
            var station = player != null ? player.GetCurrentCraftingStation() : null;
            return station != null && Defs.TryGetValue(station.m_name, out def);
        }

        /// <summary>
        /// Turns off roof, fire, basic recipes, repair, upgrading and build range, and copies range
        /// values from the def. It returns the same station so calls can be chained.
        /// </summary>
        private static CraftingStation Configure(CraftingStation station,
            StationDef def)
        {
            station.m_name = def.Name;
            station.m_icon = def.Icon != null ? def.Icon() : null;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_showBasicRecipies = false;
            station.m_canRepair = false;
            station.m_hasCraftTab = true;
            station.m_upgrader = false;
            station.m_rangeBuild = 0f;
            station.m_discoverRange = def.DiscoverRange;
            station.m_useDistance = def.UseDistance;
            return station;
        }

        /// <summary>
        /// Gives a copied object the station settings, adding a CraftingStation component if the
        /// copy has none. Names that are not registered leave the copy untouched.
        /// </summary>
        internal static void Attach(GameObject copy, string name)
        {
            StationDef def;
            if (Defs.TryGetValue(name, out def))
                Configure(copy.GetComponent<CraftingStation>() ??
                    copy.AddComponent<CraftingStation>(), def);
        }

        /// <summary>
        /// Generated recipes need a station reference, so each def gets an inactive object that
        /// survives scene loads. The Unity null check recreates it if it was destroyed.
        /// </summary>
        private static CraftingStation Holder(StationDef def)
        {
            CraftingStation station;
            if (Holders.TryGetValue(def.Name, out station) && station != null)
                return station;

            var go = new GameObject("HC_Station_" + def.Name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            station = Configure(go.AddComponent<CraftingStation>(), def);
            Holders[def.Name] = station;
            return station;
        }

        internal static void Rebuild(ObjectDB db)
        {
            if (db == null || db.m_recipes == null)
                return;

            // Requirements from the previous rebuild are discarded below, so their cost arrays
            // would otherwise stay in the table.
            ByQuality.Clear();

            foreach (var def in Defs.Values)
            {
                var own = def.RecipePrefix;
                // Removes this def's recipes from an earlier rebuild, so repeated rebuilds of the
                // same database do not add duplicates.
                db.m_recipes.RemoveAll(r => r != null && r.name.StartsWith(own, StringComparison.Ordinal));

                // Forgets old ingredient-locked recipes with this prefix and destroys them, along
                // with entries that Unity already destroyed.
                foreach (var dead in Ingredient.Keys.Where(
                    r => r == null || r.name.StartsWith(own, StringComparison.Ordinal)).ToList())
                {
                    Ingredient.Remove(dead);
                    SilentRecipes.Remove(dead);
                    if (dead != null)
                    {
                        Gates.Remove(dead);
                        UnityEngine.Object.Destroy(dead);
                    }
                }

                // Does the same cleanup for the always-known list.
                foreach (var dead in KnownAlways.Where(
                    r => r == null || r.name.StartsWith(own, StringComparison.Ordinal)).ToList())
                {
                    KnownAlways.Remove(dead);
                    if (dead != null)
                    {
                        Gates.Remove(dead);
                        UnityEngine.Object.Destroy(dead);
                    }
                }

                if (def.Recipes == null)
                    continue;

                int count = 0;
                foreach (var rd in def.Recipes(db))
                {
                    // Collects the non-null cost items from the first non-empty source. For
                    // example, Costs [(Wood,5)] with no CostsByQuality gives [Wood].
                    var costs = rd != null && rd.CostsByQuality != null && rd.CostsByQuality.Length > 0 ?
                        rd.CostsByQuality.Select(c => c.Key).Where(i => i != null).ToArray() :
                        rd != null && rd.Costs != null && rd.Costs.Length > 0 ? rd.Costs.Select(c => c.Key).Where(i => i != null).ToArray() :
                        rd != null && rd.Ingredients != null && rd.Ingredients.Length > 0 ? rd.Ingredients.Where(i => i != null).ToArray() :
                        rd != null && rd.Ingredient != null ? new[] { rd.Ingredient } : new ItemDrop[0];
                    // Per-item amounts are used only if no key is null. With Costs
                    // [(Wood,5),(null,2)], costs becomes [Wood] and the fallback charges Wood ×
                    // Amount.
                    bool itemised = rd != null && rd.Costs != null && rd.Costs.Length > 0 && rd.Costs.All(c => c.Key != null);
                    bool attuned = rd != null && rd.CostsByQuality != null && rd.CostsByQuality.Length > 0 &&
                        rd.CostsByQuality.All(c => c.Key != null);
                    // A recipe without a result or without any usable cost item is not created.
                    if (rd == null || rd.Result == null || costs.Length == 0)
                        continue;

                    var recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = own + rd.Key;
                    recipe.m_item = rd.Result;
                    recipe.m_amount = Math.Max(1, rd.ResultAmount);
                    recipe.m_enabled = true;
                    // The hidden holder is used rather than a placed station, so the recipe exists
                    // before any station is built.
                    recipe.m_craftingStation = Holder(def);
                    recipe.m_minStationLevel = Math.Max(1, rd.MinLevel);
                    // With quality costs, the base amount is entry 0 and the per-level amount is
                    // 0. The array is stored under this requirement so the GetAmount patch returns
                    // the exact cost per quality.
                    recipe.m_resources = attuned ? rd.CostsByQuality
                            .Select(c => {
                                var r = new Piece.Requirement { m_resItem = c.Key,
                                    m_amount = c.Value[0], m_amountPerLevel = 0,
                                    m_recover = false };
                                ByQuality[r] = c.Value;
                                return r;
                            }).ToArray() :
                        itemised ? rd.Costs
                            .Select(c => new Piece.Requirement { m_resItem = c.Key,
                                m_amount = c.Value, m_recover = false }).ToArray() :
                        costs.Select(i => new Piece.Requirement { m_resItem = i,
                            m_amount = rd.Amount, m_recover = false }).ToArray();
                    // Only with two or more items can one of them be enough.
                    recipe.m_requireOnlyOneIngredient = rd.OnlyOne && costs.Length > 1;

                    db.m_recipes.Add(recipe);

                    // The unlock key is the first cost item, whichever source it came from.
                    if (rd.Known)
                        KnownAlways.Add(recipe);
                    else
                        Ingredient[recipe] = costs[0].m_itemData.m_shared.m_name;

                    if (rd.Silent)
                        SilentRecipes.Add(recipe);

                    if (rd.Allowed != null)
                        Gates[recipe] = rd.Allowed;
                    count++;
                }
                if (Log != null)
                    Log.LogDebug(def.Name + ": " + count + " recipes in the object database.");
            }
        }

        /// <summary>
        /// Unlocks every ingredient-locked recipe whose key matches the name of the item just
        /// learned. It acts only for the local player.
        /// </summary>
        internal static void Learn(Player player, ItemDrop.ItemData item)
        {
            if (Ingredient.Count == 0 || item == null || item.m_shared == null ||
                player != Player.m_localPlayer || AddKnownRecipe == null)
                return;

            var name = item.m_shared.m_name;
            // Iterates over a copy of the table. The method is invoked through reflection, so the
            // SilentKnownPatch prefix still applies.
            foreach (var kv in Ingredient.ToList())
                if (kv.Key != null && kv.Value == name)
                    AddKnownRecipe.Invoke(player, new object[] { kv.Key });
        }

        [HarmonyPatch(typeof(Player), "AddKnownRecipe", typeof(Recipe))]
        internal static class SilentKnownPatch
        {
            /// <summary>
            /// For always-known or silent recipes, adds the item name straight to the private known
            /// set and skips the original method. If the field is missing or not a
            /// HashSet&lt;string&gt;, the original runs instead.
            /// </summary>
            private static bool Prefix(Player __instance, Recipe recipe)
            {
                if (recipe == null || recipe.m_item == null ||
                    (!KnownAlways.Contains(recipe) && !SilentRecipes.Contains(recipe)) ||
                    KnownRecipes == null)
                    return true;

                var known = KnownRecipes.GetValue(__instance) as HashSet<string>;
                if (known == null)
                    return true;

                known.Add(recipe.m_item.m_itemData.m_shared.m_name);
                return false;
            }
        }

        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        internal static class RequirementPatch
        {
            /// <summary>
            /// Returns the stored cost for the quality, clamped into the array. With amounts
            /// {2,4,8}: quality 0 gives 2, quality 2 gives 4 and quality 5 gives 8.
            /// </summary>
            private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                int[] amounts;
                if (ByQuality.Count == 0 || !ByQuality.TryGetValue(__instance, out amounts))
                    return true;

                __result = amounts[Mathf.Clamp(qualityLevel, 1, amounts.Length) - 1];
                return false;
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "GetLevel")]
        internal static class LevelPatch
        {
            /// <summary>
            /// Runs after the game computes the level. If LevelOf throws, the game's value is kept.
            /// With Level 3, a computed 1 becomes 3, while a computed 4 stays 4.
            /// </summary>
            private static void Postfix(CraftingStation __instance, ref int __result)
            {
                StationDef def;
                if (!Defs.TryGetValue(__instance.m_name, out def))
                    return;

                if (def.LevelOf != null)
                {
                    try { __result = Math.Max(1, def.LevelOf(__instance)); }
                    catch (Exception) { }
                }
                else if (def.Level > __result)
                    __result = def.Level;
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class ObjectDbAwakePatch
        {
            /// <summary>
            /// Runs after other postfixes, so the rebuild sees the recipe list they leave. Errors
            /// are logged, not passed on to the game.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                try { Rebuild(__instance); }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogError("Station recipes failed: " + ex);
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class ObjectDbCopyPatch
        {
            /// <summary>
            /// A copied database loses the generated recipes, so it is rebuilt the same way.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                try { Rebuild(__instance); }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogError("Station recipes failed: " + ex);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned", typeof(bool))]
        internal static class SpawnedPatch
        {
            /// <summary>
            /// Rebuilds when the local player spawns, so recipe sets match the current database.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || ObjectDB.instance == null)
                    return;
                try { Rebuild(ObjectDB.instance); }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogError("Station recipes failed: " + ex);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "AddKnownItem")]
        internal static class KnownItemPatch
        {
            /// <summary>
            /// Errors while learning are only warned about, so item pickup is not interrupted.
            /// </summary>
            private static void Postfix(Player __instance, ItemDrop.ItemData item)
            {
                try { Learn(__instance, item); }
                catch (Exception ex) { LogLimit.Warn(Log, "station.learn", "Station recipes: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        internal static class AvailablePatch
        {
            /// <summary>
            /// Adds the always-known recipes' item names before the game builds the list, so the
            /// original method treats them as known.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (KnownAlways.Count == 0 || KnownRecipes == null)
                    return;

                var known = KnownRecipes.GetValue(__instance) as HashSet<string>;
                if (known == null)
                    return;

                foreach (var recipe in KnownAlways)
                    if (recipe != null && recipe.m_item != null)
                        known.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }

            /// <summary>
            /// Applies three filters in turn. Ingredient-locked recipes are hidden until their
            /// material is known, unless the no-cost cheat is on. At a registered station with
            /// pages, the upgrade tab keeps only that station's recipes, and other tabs leave the
            /// choice to Tabs.Shows. Finally, gates hide recipes the player fails.
            /// </summary>
            private static void Postfix(Player __instance, ref List<Recipe> available)
            {
                if (Ingredient.Count > 0 && !__instance.NoCostCheat())
                    available.RemoveAll(r => {
                        string md;
                        return r != null && Ingredient.TryGetValue(r, out md) &&
                            !__instance.IsMaterialKnown(md);
                    });

                StationDef pageDef;
                if (Ours(__instance, out pageDef) && pageDef.Pages.Length > 0)
                {
                    if (InventoryGui.instance != null && InventoryGui.instance.InUpradeTab())
                    {
                        var name = pageDef.Name;
                        available.RemoveAll(r => r == null || r.m_craftingStation == null ||
                            r.m_craftingStation.m_name != name);
                    }
                    else available.RemoveAll(r => !Tabs.Shows(pageDef, r));
                }

                StationDef def;
                if (Gates.Count > 0 && Ours(__instance, out def) && !__instance.NoCostCheat())
                    available.RemoveAll(r =>
                    {
                        Func<Player, bool> allowed;
                        return r != null && Gates.TryGetValue(r, out allowed) && !allowed(__instance);
                    });
            }
        }

        /// <summary>
        /// Rewrites DoCrafting so crafting works at a station with no network object, such as the
        /// hidden holders. It does this by sending those calls through null-tolerant static
        /// helpers.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class DoCraftingPatch
        {
            private static readonly MethodInfo GetZdo =
                AccessTools.Method(typeof(ZNetView), "GetZDO");
            private static readonly MethodInfo GetBool =
                AccessTools.Method(typeof(ZDO), "GetBool", new[] { typeof(int), typeof(bool) });
            private static readonly Type CheatUtils = AccessTools.TypeByName("CheatUtils");
            private static readonly MethodInfo IsCheated = CheatUtils != null ?
                AccessTools.Method(CheatUtils, "IsCheated", new[] { typeof(ZDO) }) : null;
            /// <summary>
            /// Bound once so CheatedOf avoids reflection on each call. It is null when the
            /// CheatUtils type or method does not exist.
            /// </summary>
            private static readonly Func<ZDO, bool> RealIsCheated = IsCheated != null ?
                (Func<ZDO, bool>)Delegate.CreateDelegate(typeof(Func<ZDO, bool>), IsCheated) : null;
            private static readonly MethodInfo SafeZdo =
                AccessTools.Method(typeof(DoCraftingPatch), "ZdoOf");
            private static readonly MethodInfo SafeBool =
                AccessTools.Method(typeof(DoCraftingPatch), "BoolOf");
            private static readonly MethodInfo SafeCheated =
                AccessTools.Method(typeof(DoCraftingPatch), "CheatedOf");

            /// <summary>
            /// A null view gives a null ZDO instead of throwing.
            /// </summary>
            internal static ZDO ZdoOf(ZNetView view)
            {
                return view != null ? view.GetZDO() : null;
            }

            /// <summary>
            /// Without a ZDO, returns the fallback the game passed.
            /// </summary>
            internal static bool BoolOf(ZDO zdo, int hash, bool fallback)
            {
                return zdo == null ? fallback : zdo.GetBool(hash, fallback);
            }

            /// <summary>
            /// With no ZDO or no cheat check, the station counts as not cheated.
            /// </summary>
            internal static bool CheatedOf(ZDO zdo)
            {
                return zdo != null && RealIsCheated != null && RealIsCheated(zdo);
            }

            /// <summary>
            /// The instance calls become static calls whose first parameter is the former receiver,
            /// so the stack layout is unchanged. Any count other than the expected 2 is logged as a
            /// warning.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                int made = 0;
                foreach (var ins in code)
                {
                    if (ins.Calls(GetZdo))
                    {
                        ins.opcode = OpCodes.Call;
                        ins.operand = SafeZdo;
                        made++;
                    }
                    else if (ins.Calls(GetBool))
                    {
                        ins.opcode = OpCodes.Call;
                        ins.operand = SafeBool;
                        made++;
                    }
                    else if (IsCheated != null && ins.Calls(IsCheated))
                    {
                        ins.opcode = OpCodes.Call;
                        ins.operand = SafeCheated;
                        made++;
                    }
                    yield return ins;
                }
                if (Log != null)
                    (made == 2 ? (Action<string>)Log.LogDebug
                        : Log.LogWarning)(
                        "Station crafting: " + made + " calls of DoCrafting made safe for " +
                        "a station without a network object (expected 2).");
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
        internal static class UsablePatch
        {
            /// <summary>
            /// Can only turn an allowed use into a refusal. It does nothing if use is already
            /// refused, the station is not registered, or the no-cost cheat is on.
            /// </summary>
            private static void Postfix(CraftingStation __instance, Player player,
                bool showMessage, ref bool __result)
            {
                StationDef def;
                if (!__result || !Defs.TryGetValue(__instance.m_name, out def) ||
                    def.Refusal == null || player.NoCostCheat())
                    return;

                var why = def.Refusal(__instance, player);
                if (why == null)
                    return;

                __result = false;
                if (showMessage && why.Length > 0)
                    player.Message(MessageHud.MessageType.Center, why);
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
        internal static class HoverPatch
        {
            /// <summary>
            /// Adds a non-empty note on a new line in grey, only while a local player exists.
            /// </summary>
            private static void Postfix(CraftingStation __instance, ref string __result)
            {
                StationDef def;
                if (!Defs.TryGetValue(__instance.m_name, out def) ||
                    def.HoverNote == null || Player.m_localPlayer == null)
                    return;

                var note = def.HoverNote(__instance);
                if (!string.IsNullOrEmpty(note))
                    __result += "\n<color=#888888>" + note + "</color>";
            }
        }
    }
}
