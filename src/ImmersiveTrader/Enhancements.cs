/*
 * Defines and registers the readable enhancement scrolls and the ward scrolls, one per damage
 * kind. Start subscribes Register to Jotunn's vanilla-prefabs event. Register then builds a status
 * effect for every fixed id and every ward kind (SE_EnhancementWard for "ward_" ids, SE_Stats
 * otherwise), wraps it in a consumable item, and records it in EnhancementStatusRegistry and in
 * Registered. EnhancementStatusRegistry keeps the effect templates by id and applies or retimes
 * them on a player, treating "rested" as the game's own Rested effect. Lookups such as IdFor and
 * RegisteredIds only answer for ids whose registration finished without error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>The ward scrolls: each takes 10% off one kind of damage (SE_EnhancementWard).</summary>
    internal static class WardScrolls
    {
        /// <summary>
        /// Enum names become ids through IdOf, e.g. Slash gives "ward_slash".
        /// </summary>
        internal enum Kind { Slash, Pierce, Blunt, Fire, Frost, Lightning, Poison, Spirit, Fall }

        internal static IEnumerable<string> Ids => Enum.GetValues(typeof(Kind)).Cast<Kind>().Select(IdOf);

        internal static string IdOf(Kind kind) => "ward_" + kind.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// The enhancement scrolls ImmersiveTrader_EnhancementScroll_&lt;id&gt;: reading one gives its timed effect. Embers is
    /// also the paper the ship, banner and carving scrolls are copied from.
    /// </summary>
    internal static class EnhancementScrollItems
    {
        internal const string Prefix = "ImmersiveTrader_EnhancementScroll_";

        // id, name, what it does
        private static readonly (string Id, string Name, string Effect)[] Scrolls =
        {
            ("embers", "Embers", "Fire glows on your hands"),
            ("burden", "Burden", "+10% max carry weight"),
            ("hunter", "Hunter", "-10% stamina for bow attacks"),
            ("endurance", "Endurance", "-10% stamina for melee attacks"),
        };

        /// <summary>
        /// Ids whose prefab and effect were fully registered, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static IEnumerable<string> Enabled => Scrolls.Select(s => s.Id);
        /// <summary>
        /// Keeps the table's order and drops ids that failed to register.
        /// </summary>
        internal static IEnumerable<string> RegisteredIds => Enabled.Where(Registered.Contains);
        internal static IEnumerable<string> RegisteredWardIds => WardScrolls.Ids.Where(Registered.Contains);

        internal static string PrefabName(string id) => Prefix + id;

        /// <summary>The scroll id of an enhancement scroll item, null for any other item.</summary>
        internal static string IdFor(ItemDrop.ItemData item)
        {
            string name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // For example, "ImmersiveTrader_EnhancementScroll_burden" gives "burden", but only
            // when that id is registered.
            string id = name != null && name.StartsWith(Prefix, StringComparison.Ordinal) ? name.Substring(Prefix.Length) : null;
            return id != null && Registered.Contains(id) ? id : null;
        }

        internal static string TooltipLines(string id) =>
            Tr.T(EffectOf(id)) + "\n" + Tr.F("Lasts {0} minutes.", (int)(EnhancementStatusRegistry.Duration / 60f)) + "\n" + Tr.T("Kept through death.");

        private static string EffectOf(string id)
        {
            foreach (var s in Scrolls) if (s.Id == id) return s.Effect;
            // "ward_fire" gives "-10% fire damage taken"; any other id outside the table is
            // returned unchanged.
            return id.StartsWith("ward_", StringComparison.Ordinal) ? "-10% " + id.Substring(5) + " damage taken" : id;
        }

        private static string NameOf(string id)
        {
            foreach (var s in Scrolls) if (s.Id == id) return s.Name;
            // Reached only for ids outside the table, which in Register are the ward ids:
            // "ward_fire" gives "Fire Ward", taking index 5, the first letter after "ward_".
            return char.ToUpperInvariant(id[5]) + id.Substring(6) + " Ward";
        }

        /// <summary>The scroll art: the texture the scrolls' icons are cut from; null before they exist.</summary>
        internal static Texture2D Atlas()
        {
            // Null until Register has created the embers scroll prefab.
            GameObject scroll = PrefabManager.Instance.GetPrefab(PrefabName("embers"));
            Sprite[] icons = scroll ? scroll.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 && icons[0] != null ? icons[0].texture : null;
        }

        /// <summary>
        /// Registration waits until the game's own prefabs exist, since the scrolls are built from
        /// one of them.
        /// </summary>
        internal static void Start() => PrefabManager.OnVanillaPrefabsAvailable += Register;

        private static void Register()
        {
            // Unsubscribes first, so the registration runs only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            foreach (string id in Enabled.Concat(WardScrolls.Ids))
            {
                // Each id has its own try, so one failure only skips that scroll, which then stays
                // out of Registered.
                try
                {
                    bool ward = id.StartsWith("ward_", StringComparison.Ordinal);
                    StatusEffect se = ward ? ScriptableObject.CreateInstance<SE_EnhancementWard>() : ScriptableObject.CreateInstance<SE_Stats>();
                    // The ward kind is parsed from the text after "ward_", ignoring case.
                    if (se is SE_EnhancementWard w) w.WardKind = (WardScrolls.Kind)Enum.Parse(typeof(WardScrolls.Kind), id.Substring(5), true);
                    se.name = EnhancementStatusRegistry.SeName(id);
                    se.m_name = Tr.T(NameOf(id));
                    se.m_tooltip = Tr.T(EffectOf(id));
                    se.m_ttl = EnhancementStatusRegistry.Duration;
                    Color tint = ward ? new Color(0.55f, 0.7f, 0.95f) : new Color(0.95f, 0.6f, 0.3f);
                    // Gets the base prefab name, the new prefab name and a callback that fills the
                    // new item's shared data.
                    GameObject go = RelicItems.Make("LeatherScraps", PrefabName(id), s =>
                    {
                        s.m_name = Tr.F("Scroll: {0}", se.m_name);
                        s.m_description = Tr.T("Read it for its effect.");
                        s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                        // Stacks to 10, has no trade value and gives no food stats.
                        s.m_maxStackSize = 10;
                        s.m_value = 0;
                        s.m_food = s.m_foodStamina = s.m_foodEitr = 0f;
                        // Consuming the item applies this scroll's status effect.
                        s.m_consumeStatusEffect = se;
                        // When the base item has icons, the first is replaced by a tinted letter
                        // icon, and the status effect uses that same sprite.
                        if (s.m_icons is { Length: > 0 }) se.m_icon = (s.m_icons = new[] { Quests.QuestItems.LetterIcon(tint, s.m_icons[0]) })[0];
                        ItemKit.Apply(s, PrefabName(id), ItemRole.Loot);
                    });
                    Quests.QuestItems.ScrollGlow(go, tint, Color.white);
                    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                    EnhancementStatusRegistry.Add(id, se);
                    // The id counts as registered only after every step above succeeded.
                    Registered.Add(id);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Enhancement scroll " + id + ": " + e.Message); }
            }
        }
    }

    /// <summary>The status effects the enhancement scrolls give, by scroll id ("rested" is the game's own).</summary>
    internal static class EnhancementStatusRegistry
    {
        /// <summary>
        /// Seconds; 1800 is 30 minutes.
        /// </summary>
        internal const float Duration = 1800f;

        /// <summary>
        /// Effect templates by scroll id, compared without regard to case.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> Templates = new Dictionary<string, StatusEffect>(StringComparer.OrdinalIgnoreCase);

        internal static string SeName(string id) => "IT_Enhancement_" + id;

        internal static void Add(string id, StatusEffect template) => Templates[id] = template;

        /// <summary>
        /// "rested" is always listed although it has no template here; TemplateOrRested resolves it
        /// to the game's Rested effect.
        /// </summary>
        internal static IEnumerable<string> Ids => Templates.Keys.Concat(new[] { "rested" });

        internal static bool IsRegistered(string id) => Templates.ContainsKey(id);

        internal static StatusEffect Template(string id) => Templates.TryGetValue(id, out StatusEffect se) ? se : null;

        /// <summary>Whether the rested the player has came from an enhancement (so it is kept through death).</summary>
        internal static bool RestedGrantedByEnhancement { get; private set; }

        internal static void MarkRestedEnhancement(bool granted) => RestedGrantedByEnhancement = granted;

        /// <summary>
        /// Null while ObjectDB does not exist.
        /// </summary>
        internal static StatusEffect RestedTemplate() => ObjectDB.instance ? ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()) : null;

        private static StatusEffect TemplateOrRested(string id) => id == "rested" ? RestedTemplate() : Template(id);

        /// <summary>
        /// Uses Template only, so "rested" always answers false.
        /// </summary>
        internal static bool Has(Player player, string id)
        {
            StatusEffect t = Template(id);
            return player != null && t != null && player.GetSEMan().HaveStatusEffect(t.NameHash());
        }

        /// <summary>Gives the effect for the given seconds; false when the id has no effect.</summary>
        internal static bool Apply(Player player, string id, float seconds, out StatusEffect applied)
        {
            StatusEffect t = TemplateOrRested(id);
            // No template, no player, or a null from AddStatusEffect leaves applied null and the
            // method returns false; otherwise the new effect's lifetime is overwritten with the
            // given seconds.
            applied = t == null || player == null ? null : player.GetSEMan().AddStatusEffect(t, true);
            if (applied == null) return false;
            applied.m_ttl = seconds;
            // Marks the rested effect as coming from an enhancement, which keeps it through death.
            if (id == "rested") MarkRestedEnhancement(true);
            return true;
        }

        /// <summary>Leaves the active effect with exactly this many seconds.</summary>
        internal static void SetRemaining(Player player, string id, float seconds)
        {
            StatusEffect t = TemplateOrRested(id);
            StatusEffect active = t == null || player == null ? null : player.GetSEMan().GetStatusEffect(t.NameHash());
            if (active == null) return;
            // The active effect is reset through EnhancementStatusTime before its lifetime is set,
            // so exactly the given seconds remain.
            EnhancementStatusTime.Reset(active);
            active.m_ttl = seconds;
        }
    }
}
