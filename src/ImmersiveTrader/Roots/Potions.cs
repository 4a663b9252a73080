/*
 * Adds a crafted "Improved" version of each listed vanilla mead, with its own copy of the status
 * effect whose duration or cooldown is scaled by a rule. Register resolves each mead prefab by its
 * consumed effect, tags the vanilla effects with a category, and then calls Make per definition.
 * Make clones the item, copies its shared data, creates and registers the scaled effect, the item
 * and a prep-table recipe, and records the unscaled duration in BaseTime. PotionTooltipPatch later
 * reads BaseTime by effect name to show the old time struck out beside the new one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Roots
{
    /// <summary>
    /// Upgraded potions. Every upgrade starts from a vanilla mead that the
    /// player already drinks and adds a handful of garden herbs to its cost.
    /// The effect itself is never changed; the rule only changes the
    /// duration or the cooldown.
    /// </summary>
    internal static class Potions
    {
        /// <summary>Vanilla effect name, upgrade rule, extra garden ingredients.</summary>
        private struct Def
        {
            /// <summary>
            /// Vanilla status effect name; it must be a key of the effect-to-prefab map in
            /// Register, or the definition is reported as not found.
            /// </summary>
            internal string Effect;
            internal string Rule;     // "Cd" time x0.8, "Long" time x1.2, "Berserk" cooldown x0.8
            /// <summary>
            /// Alternating item name and count text, read in pairs by Make; for example Fox, "1",
            /// Mug, "1", Head, "1" becomes three requirements of one each, added after the base
            /// potion.
            /// </summary>
            internal string[] Extras;
            /// <summary>
            /// params lets each entry in Defs list its extras inline after the rule.
            /// </summary>
            internal Def(string effect, string rule, params string[] extras)
            {
                Effect = effect; Rule = rule; Extras = extras;
            }
        }

        // Garden ingredients used by the upgrades.
        private const string Fox = "IT_FoxgloveFlowers";
        private const string Lav = "IT_LavenderFlowers";
        private const string Mug = "IT_Mugwort";
        private const string Head = "IT_SunflowerHead";
        private const string Oil = "IT_SunflowerOil";
        private const string Bile = "IT_FishBile";
        private const string Salt = "IT_Kaolin";
        private const string Rose = "IT_RosemaryLeaves";
        private const string Oyster = "IT_OysterMushroom";
        private const string Fly = "IT_Fly";

        // Bile counts scale with where it was caught: a hook off the bottom of
        // the deep sea should not cost the same as a lake minnow.
        internal static int BileYield(string englishName)
        {
            // A null name becomes empty, matches nothing and falls through to the default of 3.
            // Checks run in order and the first match wins, so "Northern Salmon" yields 5 and any
            // name containing "troll" yields 2.
            string n = (englishName ?? "").ToLowerInvariant();
            if (n.Contains("perch") || n.Contains("troll")) return 2;
            if (n.Contains("pike") || n.Contains("herring") || n.Contains("tetra") ||
                n.Contains("cod")) return 3;
            if (n.Contains("grouper") || n.Contains("puffer")) return 4;
            if (n.Contains("tuna") || n.Contains("angler") || n.Contains("salmon") ||
                n.Contains("magma") || n.Contains("lava")) return 5;
            return 3;
        }

        /// <summary>
        /// One entry per upgraded mead; Register walks this array twice, once to set categories and
        /// once to build the items.
        /// </summary>
        private static readonly Def[] Defs = new[]
        {
            new Def("Potion_health_minor",      "Cd",   Fox, "1", Mug, "1", Head, "1"),
            new Def("Potion_stamina_minor",     "Cd",   Lav, "1", Mug, "1", Oil,  "1"),
            new Def("Potion_poisonresist",      "Long", Mug, "1", Rose, "1", Salt, "1", Oil, "1"),
            new Def("Potion_tasty",             "Long", Lav, "1", Head, "2", Oyster, "1", Mug, "1"),
            new Def("Potion_swimmer",           "Long", Bile, "1", Rose, "1", Oil, "1", Mug, "1", Salt, "1"),
            new Def("Potion_frostresist",       "Long", Rose, "1", Oil, "1", Salt, "1", Mug, "1"),
            new Def("Potion_TrollPheromones",   "Long", Fly, "1", Bile, "1", Oil, "1", Mug, "1"),
            new Def("Potion_strength",          "Long", Oyster, "2", Bile, "1", Oil, "1", Mug, "1", Salt, "1"),
            new Def("Potion_health_medium",     "Cd",   Fox, "2", Bile, "1", Salt, "1", Oyster, "1", Oil, "1"),
            new Def("Potion_hasty",             "Long", Bile, "1", Head, "1", Salt, "1", Oil, "1", Mug, "1"),
            new Def("Potion_bzerker",           "Berserk", Oyster, "2", Fox, "1", Bile, "1", Oil, "1", Salt, "1"),
            new Def("Potion_tamer",             "Long", Fly, "1", Bile, "1", Rose, "1", Mug, "1", Oil, "1"),
            new Def("Potion_BugRepellent",      "Long", Fly, "2", Salt, "1", Oil, "1", Mug, "1"),
            new Def("Potion_barleywine",        "Long", Rose, "1", Oil, "1", Salt, "1", Head, "1"),
            new Def("Potion_stamina_medium",    "Cd",   Lav, "2", Oil, "1", Salt, "1", Oyster, "1", Mug, "1"),
            new Def("Potion_LightFoot",         "Long", Bile, "1", Fly, "1", Oil, "1", Mug, "1"),
            new Def("Potion_stamina_lingering", "Long", Bile, "1", Oil, "2", Salt, "1", Mug, "1"),
            new Def("Potion_health_major",      "Cd",   Fox, "2", Bile, "2", Oil, "1", Salt, "1", Oyster, "1", Mug, "1"),
            new Def("Potion_eitr_minor",        "Cd",   Mug, "2", Bile, "1", Oil, "1", Oyster, "1"),
            new Def("Potion_eitr_lingering",    "Long", Mug, "2", Oil, "2", Salt, "1", Oyster, "1"),
            new Def("Potion_health_lingering",  "Long", Fox, "1", Rose, "1", Oil, "2", Salt, "1", Mug, "1"),
        };

        /// <summary>Base duration, for the status tooltip.</summary>
        internal static readonly Dictionary<string, float> BaseTime =
            new Dictionary<string, float>();

        /// <summary>
        /// Counts only definitions whose Make returned without throwing; it is not reset here.
        /// </summary>
        internal static int Count;

        /// <summary>
        /// Per-potion failures go to the error callback, while lookup diagnostics and totals go to
        /// RootsModule.Log.
        /// </summary>
        internal static void Register(Action<string> error)
        {
            // Vanilla effect name mapped to the prefab that carries it.
            var SeName = new Dictionary<string, string>
            {
                { "Potion_health_minor","MeadHealthMinor"},{ "Potion_stamina_minor","MeadStaminaMinor"},{ "Potion_poisonresist","MeadPoisonResist"},{ "Potion_tasty","MeadTasty"},{ "Potion_swimmer","MeadSwimmer"},{ "Potion_frostresist","MeadFrostResist"},{ "Potion_TrollPheromones","MeadTrollPheromones"},{ "Potion_strength","MeadStrength"},{ "Potion_health_medium","MeadHealthMedium"},{ "Potion_hasty","MeadHasty"},{ "Potion_bzerker","MeadBzerker"},{ "Potion_tamer","MeadTamer"},{ "Potion_BugRepellent","MeadBugRepellent"},{ "Potion_barleywine","BarleyWine"},{ "Potion_stamina_medium","MeadStaminaMedium"},{ "Potion_LightFoot","MeadLightfoot"},{ "Potion_stamina_lingering","MeadStaminaLingering"},{ "Potion_health_major","MeadHealthMajor"},{ "Potion_eitr_minor","MeadEitrMinor"},{ "Potion_eitr_lingering","MeadEitrLingering"},{ "Potion_health_lingering","MeadHealthLingering"}
            };
            // Holds only prefabs that exist and carry a consume effect, which lets the later loops
            // dereference the effect without null checks.
            var bases = new Dictionary<string, GameObject>();
            foreach (var item in SeName)
            {
                var go = PrefabManager.Instance.GetPrefab(item.Value);
                var drop = go ? go.GetComponent<ItemDrop>() : null;
                // Any missing link in prefab, ItemDrop, item data or shared data gives a null
                // effect, so the prefab is skipped instead of throwing.
                var se = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
                if (!se) { RootsModule.Log("Potion prefab " + item.Value + " missing or without effect"); continue; }
                // A name mismatch is only logged; the prefab is still used for this key.
                if (se.name != item.Key) RootsModule.Log("Potion prefab " + item.Value + " has effect " + se.name + " (expected " + item.Key + ")");
                bases[item.Key] = go;
            }
            RootsModule.Log("Potions: found " + bases.Count + " of " + SeName.Count + " vanilla potions");
            // Every base effect gets a category before any item is cloned. This must
            // not depend on whether an item cloned, otherwise one failed item leaves
            // the original effect group empty.
            foreach (var d in Defs)
            {
                GameObject srcCheck;
                if (!bases.TryGetValue(d.Effect, out srcCheck)) continue;
                // Safe to dereference directly because the loop above kept only prefabs whose
                // consume effect was found.
                var seCheck = srcCheck.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect;
                // Make later instantiates this effect, so the copy inherits the same category and
                // the vanilla and improved effects share one group; an existing category is left
                // as it is.
                if (seCheck.m_category.Length == 0) seCheck.m_category = "drarinor_" + d.Effect;
            }
            foreach (var d in Defs)
            {
                try
                {
                    GameObject src;
                    // A missing base is reported per definition, and the loop continues so the
                    // other potions still get built.
                    if (!bases.TryGetValue(d.Effect, out src)) { error("Potion not found for effect " + d.Effect); continue; }
                    // Any exception from Make, including a rejected item or recipe, lands in the
                    // catch below and skips Count++.
                    Make(d, src);
                    Count++;
                }
                catch (Exception e) { error("Potion " + d.Effect + ": " + e); }
            }
            RootsModule.Log("Improved potions: " + Count + "/" + Defs.Length);
        }

        private static void Make(Def def, GameObject baseItem)
        {
            // The clone's name, the item name used in the recipe and the effect name all use the
            // same "IT_" prefix on the base name.
            var clone = RootsModule.Clone("IT_" + baseItem.name, baseItem);
            var drop = clone.GetComponent<ItemDrop>();
            var src = baseItem.GetComponent<ItemDrop>().m_itemData.m_shared;
            var shared = new ItemDrop.ItemData.SharedData();
            // Field-by-field reflection gives a shallow copy, so reference fields such as arrays
            // stay shared with the vanilla mead until reassigned; m_icons is therefore replaced
            // with a new array below rather than edited in place.
            foreach (var f in typeof(ItemDrop.ItemData.SharedData).GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                f.SetValue(shared, f.GetValue(src));
            // A fresh ItemData pointing at the copied shared data and at the clone as its drop
            // prefab detaches the clone from the vanilla item's data.
            drop.m_itemData = new ItemDrop.ItemData
            {
                m_shared = shared,
                m_dropPrefab = clone,
                m_stack = 1,
            };
            // The name, description, effect and icons are assigned after this call, so those
            // values win over anything set here.
            ItemKit.Apply(shared, "IT_" + baseItem.name, ItemRole.Loot);

            // A private copy of the effect keeps the original mead untouched.
            var baseSe = src.m_consumeStatusEffect;
            var se = UnityEngine.Object.Instantiate(baseSe);
            // The explicit name is the key used in BaseTime and by the tooltip patch, which looks
            // up the effect by its name.
            se.name = "IT_" + baseSe.name;

            // The tooltip shows the original time struck out above the improved one.
            BaseTime[se.name] = baseSe.m_ttl;
            // The vanilla values are kept for the log line at the end of the method.
            float ttl = baseSe.m_ttl;
            float cd = baseSe.m_cooldown;
            switch (def.Rule)
            {
                // For example a 300 second duration becomes 240; any rule not listed leaves both
                // duration and cooldown unchanged.
                case "Cd": se.m_ttl = Mathf.Round(ttl * 0.8f); break;
                // For example 300 becomes 360, and 125 becomes 150.
                case "Long": se.m_ttl = Mathf.Round(ttl * 1.2f); break;
                // Only the cooldown changes and it is not rounded, so the duration matches vanilla
                // and the tooltip patch leaves this effect's tooltip alone.
                case "Berserk": se.m_cooldown = cd * 0.8f; break;
            }
            // Only "Long" gets the longer wording; "Cd" and "Berserk" both get the
            // shorter-cooldown text.
            string how = def.Rule == "Long" ? Tr.T("duration and cooldown 20% longer") : Tr.T("cooldown 20% shorter");
            // The vanilla name is localized before formatting, so the new name holds resolved text
            // rather than a $ token.
            shared.m_name = Tr.F("Improved {0}", Localization.instance.Localize(src.m_name));
            shared.m_description = Localization.instance.Localize(src.m_description) +
                "\n<color=orange>" + Tr.F("Improved with garden herbs: {0}. The effect itself is unchanged.", how) + "</color>";
            shared.m_consumeStatusEffect = se;
            // Only the first vanilla icon is used; with no icons Tint receives null and returns
            // null.
            shared.m_icons = new[] { Tint(src.m_icons != null && src.m_icons.Length > 0 ? src.m_icons[0] : null) };

            // Registers the private effect copy that the item's shared data now points to.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            // A rejected item is a real failure.
            if (!ItemManager.Instance.AddItem(new CustomItem(clone, false)))
                throw new Exception("Item rejected");

            // The upgrade is crafted from the potion itself.
            var reqs = new List<RequirementConfig>
            {
                new RequirementConfig { Item = baseItem.name, Amount = 1, Recover = false },
            };
            // Starts at the first name and steps two entries at a time, so each name is followed
            // by its count text.
            for (int i = 0; i < def.Extras.Length; i += 2)
                reqs.Add(new RequirementConfig { Item = def.Extras[i], Amount = int.Parse(def.Extras[i + 1]), Recover = false });
            var recipe = new RecipeConfig
            {
                Name = "IT_Upgrade_" + baseItem.name,
                Item = "IT_" + baseItem.name,
                Amount = 1,
                CraftingStation = "piece_preptable",
                MinStationLevel = 1,
                Requirements = reqs.ToArray(),
            };
            // Recorded with WorldCheck before the add is attempted, and marked rejected below if
            // the add fails.
            WorldCheck.RecipeTried(recipe.Name, recipe.Item);
            // AddRecipe returns false instead of throwing, so it has to be
            // checked explicitly.
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe)))
            {
                WorldCheck.RecipeRejected(recipe.Name, "the game rejected it");
                // Throwing here makes Register report this potion and leave it out of Count.
                throw new Exception("Recipe rejected");
            }

            // The group shown is the category inherited from the vanilla effect, set in Register.
            RootsModule.Log("Potion IT_" + baseItem.name + ": time " + ttl + " -> " + se.m_ttl +
                            ", cooldown " + cd + " -> " + se.m_cooldown + ", group '" + se.m_category + "'");
        }

        /// <summary>
        /// Shade the original icon: a warmer hue and a small gold seal, so the
        /// upgrade is recognisable at a glance.
        /// </summary>
        private static Sprite Tint(Sprite source)
        {
            // Without a source icon there is nothing to tint, and null is returned.
            if (!source) return null;
            // When IconSizing.NoGpu is set the render-texture path is skipped and the original
            // icon is used.
            if (IconSizing.NoGpu) return source;
            try
            {
                var r = source.textureRect;
                int w = (int)r.width, h = (int)r.height;
                // The whole texture goes through a temporary render texture so ReadPixels can read
                // it; reading only textureRect then cuts the sprite out of a larger atlas.
                var rt = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32);
                var prev = RenderTexture.active;
                Graphics.Blit(source.texture, rt);
                RenderTexture.active = rt;
                var dst = new Texture2D(w, h, TextureFormat.RGBA32, false);
                dst.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                dst.Apply();
                // Restores the previously active render texture and returns the temporary one to
                // Unity's pool.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                var pix = dst.GetPixels();
                for (int i = 0; i < pix.Length; i++)
                {
                    var c = pix[i];
                    // Pixels that are nearly transparent keep their colour so the icon's outline
                    // stays the same.
                    if (c.a < 0.02f) continue;
                    // Red and green are raised and capped at 1, blue is cut to 70%; for example
                    // mid grey (0.5, 0.5, 0.5) becomes (0.635, 0.555, 0.35).
                    pix[i] = new Color(Mathf.Min(1f, c.r * 1.15f + 0.06f), Mathf.Min(1f, c.g * 1.05f + 0.03f), c.b * 0.70f, c.a);
                }
                // Gold seal in the upper right corner.
                int cx = (int)(w * 0.80f), cy = (int)(h * 0.80f);
                // Texture rows start at the bottom, so 80% of the height lies near the top edge.
                // For a 64 pixel wide icon the radius is 64 / 9 = 7, and the minimum of 3 keeps
                // small icons visible.
                int rad = Mathf.Max(3, w / 9);
                for (int y = -rad; y <= rad; y++)
                    for (int x = -rad; x <= rad; x++)
                    {
                        int px = cx + x, py = cy + y;
                        // Pixels past the icon edge are skipped, so a large seal near the corner
                        // is clipped rather than indexing outside the array.
                        if (px < 0 || py < 0 || px >= w || py >= h) continue;
                        // A diamond of the given radius plus two thin bars reaching 1.4 times the
                        // radius draws a four-pointed star.
                        if (Mathf.Abs(x) + Mathf.Abs(y) <= rad ||
                            (Mathf.Abs(x) <= 1 && Mathf.Abs(y) <= rad * 1.4f) ||
                            (Mathf.Abs(y) <= 1 && Mathf.Abs(x) <= rad * 1.4f))
                            pix[py * w + px] = new Color(1f, 0.9f, 0.35f, 1f);
                    }
                dst.SetPixels(pix);
                dst.Apply();
                // The new sprite covers the whole cropped texture and keeps the source's pixels
                // per unit, so it is drawn at the same size.
                return Sprite.Create(dst, new Rect(0, 0, w, h), new Vector2(.5f, .5f), source.pixelsPerUnit);
            }
            catch (Exception e) { RootsModule.Log("Potion icon tint failed: " + e.Message); return source; }
        }
    }

    /// <summary>
    /// Show the original time of an upgraded potion struck out next to the
    /// improved one.
    /// </summary>
    [HarmonyPatch(typeof(SE_Stats), "GetTooltipString")]
    internal static class PotionTooltipPatch
    {
        /// <summary>
        /// Runs after the game builds the tooltip and rewrites only the duration line of improved
        /// potions.
        /// </summary>
        private static void Postfix(SE_Stats __instance, ref string __result)
        {
            float baseTime;
            // Effects missing from BaseTime, or whose duration was not changed (such as the
            // "Berserk" rule), keep their tooltip unchanged.
            if (!__instance || __result == null ||
                !Potions.BaseTime.TryGetValue(__instance.name, out baseTime) ||
                Mathf.Approximately(baseTime, __instance.m_ttl)) return;
            // The exact text the duration line is expected to contain; if the tooltip is laid out
            // any other way, it is left untouched.
            string vanilla = "$se_ttl: <color=orange>" + __instance.m_ttl + "</color>";
            if (!__result.Contains(vanilla)) return;
            __result = __result.Replace(vanilla, "$se_ttl: <color=yellow><s>" + baseTime +
                "</s></color> <color=red>" + __instance.m_ttl + "</color>");
        }
    }
}
