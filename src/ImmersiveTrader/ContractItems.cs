/*
 * Defines the hunting tasks that traders offer and the items that stand for them.
 * TraderActivityRegistry derives the tasks from the trader list. ContractRegistry clones Wood into
 * one scroll item per task and one cargo item per shipment, and the metadata classes read and
 * write the custom-data keys those items carry. Shipment ids come from the reward table, and each
 * belongs to the trader whose id prefixes it. InventoryTreasureService finds shipments in a
 * backpack, CargoExpiry decides when a shipment's time starts, and CargoPresentation picks a
 * shipment's icon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImmersiveTrader.Models;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Models
{
    /// <summary>A hunting task a trader offers on the notice board.</summary>
    public sealed class TraderActivityDefinition
    {
        /// <summary>
        /// TargetPrefab is either a single prefab name or a composite target string such as the
        /// entries of LegendaryHunts.
        /// </summary>
        public string Id, TraderId, Title, TargetPrefab;
        public int RequiredAmount;
        public Skills.SkillType RewardSkill;
        public float RewardSkillLevels;
        public bool Retired;
    }
}

namespace ImmersiveTrader
{
    /// <summary>
    /// The hunting tasks: every regular trader offers one task per target of its biome (the kill counts of
    /// ActivitySettings), the legendary trader the composite Hildir boss hunts.
    /// </summary>
    internal static class TraderActivityRegistry
    {
        /// <summary>
        /// Reward skills cycle by the task's index within its trader, so the eighth task (index 7)
        /// gets Swords again.
        /// </summary>
        private static readonly Skills.SkillType[] RewardSkills =
        {
            global::Skills.SkillType.Swords, global::Skills.SkillType.Axes, global::Skills.SkillType.Bows, global::Skills.SkillType.Spears,
            global::Skills.SkillType.Clubs, global::Skills.SkillType.Knives, global::Skills.SkillType.Polearms
        };
        /// <summary>
        /// Composite targets, read by ContractTargets. A task's required amount is the sum of these
        /// parts' counts, not a fixed kill count.
        /// </summary>
        private static readonly string[] LegendaryHunts =
            { "Wolf|Ulv:3;Fenring_Cultist_Hildir", "Skeleton:5;Skeleton_Hildir", "Goblin:5;GoblinBrute_Hildir|GoblinShaman_Hildir" };
        private static List<TraderActivityDefinition> _all;
        /// <summary>
        /// The cache is rebuilt whenever the trader count differs from this value; -1 forces the
        /// first build.
        /// </summary>
        private static int _traders = -1;

        internal static IEnumerable<TraderActivityDefinition> Activities
        {
            get
            {
                var traders = TraderRegistry.Traders.ToList();
                // The cache is keyed only on the number of traders.
                if (_all != null && _traders == traders.Count) return _all;
                _traders = traders.Count;
                _all = new List<TraderActivityDefinition>();
                foreach (TraderDefinition trader in traders)
                {
                    // Legendary traders take every LegendaryHunts entry with a kill count of 0.
                    // Other traders take the target lists of every ActivitySettings entry whose
                    // biome equals theirs, flattened in order.
                    IEnumerable<(string target, int kills)> targets = trader.IsLegendary
                        ? LegendaryHunts.Select(t => (t, 0))
                        : ActivitySettings.BiomeTargets.Where(b => b.biome == trader.Biome).SelectMany(b => b.targets);
                    int i = 0;
                    foreach ((string target, int kills) in targets)
                    {
                        string name = ContractTargets.IsComposite(target) ? ContractTargets.Describe(target, 0) : ContractTargetNames.DisplayName(target);
                        _all.Add(new TraderActivityDefinition
                        {
                            Id = trader.Id + "_hunt_" + i, TraderId = trader.Id, Title = Tr.F("Hunt: {0}", name), TargetPrefab = target,
                            RequiredAmount = ContractTargets.IsComposite(target) ? ContractTargets.Parts(target).Sum(p => p.Count) : kills,
                            RewardSkill = RewardSkills[i % RewardSkills.Length], RewardSkillLevels = trader.IsLegendary ? 3f : 1f
                        });
                        i++;
                    }
                }
                return _all;
            }
        }

        /// <summary>The tasks a trader offers now: not retired, and a Hildir hunt only while its bosses are left.</summary>
        internal static IEnumerable<TraderActivityDefinition> OfferedBy(string traderId) =>
            Activities.Where(a => a.TraderId == traderId && !a.Retired && HildirBossLedger.Available(a.TargetPrefab));
    }

    /// <summary>The contract scroll items, one per task, and the cargo items, one per treasure.</summary>
    internal static class ContractRegistry
    {
        internal static string GetPrefabName(string contractId) => "ImmersiveTrader_ContractScroll_" + contractId;

        /// <summary>Registers the scrolls and the shipments once the game's prefabs are there.</summary>
        internal static void Register()
        {
            // Unsubscribes first, so the handler runs only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // One try covers both loops: an exception stops the remaining items, and the items
            // already made stay registered.
            try
            {
                foreach (TraderActivityDefinition a in TraderActivityRegistry.Activities)
                    Make(GetPrefabName(a.Id), a.Title, Tr.T("A hunting contract. Hand it in at the trader's notice board when it is done."), null, ContractIconRegistry.ForSkill(a.RewardSkill));
                foreach (TreasureDefinition t in TreasureRegistry.Treasures)
                    Make("ImmersiveTrader_" + t.Id, t.DisplayName, Tr.T("Trade shipment. Deliver it to another trader."), t.BasePrefabName, CargoPresentation.IconFor(t.Id, t.DisplayName));
            }
            catch (Exception e) { Plugin.Log.LogError("Contract and cargo items could not be made: " + e); }
        }

        // A clone of Wood (one per stack, kept on the ground by GroundContractExpiry) with its own item data.
        private static void Make(string id, string name, string description, string look, Sprite icon)
        {
            // If a prefab with this id already exists, nothing is made, so a repeated call creates
            // no duplicate.
            if (PrefabManager.Instance.GetPrefab(id) != null) return;
            GameObject original = PrefabManager.Instance.GetPrefab("Wood");
            if (original == null) throw new InvalidOperationException("the game has no Wood");
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(id, original);
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData d = ObriNia.ItemKit.Stats.Copy(original.GetComponent<ItemDrop>().m_itemData.m_shared);
            // A fresh ItemData replaces the cloned one, so only its shared data and drop prefab
            // are set and every other field starts at its default.
            drop.m_itemData = new ItemDrop.ItemData { m_shared = d, m_dropPrefab = prefab };
            // Clears the drop's auto-destroy flag; GroundContractExpiry, added below, is the
            // component this class attaches for items lying on the ground.
            drop.m_autoDestroy = false;
            d.m_name = name;
            d.m_description = description;
            d.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            d.m_maxStackSize = 1;
            // A null look means a scroll, which weighs 0.1; shipments weigh 10.
            d.m_weight = look == null ? 0.1f : 10f;
            d.m_value = 0;
            d.m_teleportable = true;
            if (icon != null) d.m_icons = new[] { icon };
            ItemKit.Apply(d, id, ItemRole.Quest);
            prefab.AddComponent<Components.GroundContractExpiry>();
            // The CustomItem is created with false as its second argument.
            ItemManager.Instance.AddItem(new CustomItem(prefab, false));
        }
    }

    /// <summary>Placeholder art: a plain tinted square for each reward skill, and the parchment.</summary>
    internal static class ContractIconRegistry
    {
        private static readonly Dictionary<Skills.SkillType, Sprite> BySkill = new Dictionary<Skills.SkillType, Sprite>();
        private static Sprite _parchment;

        /// <summary>
        /// Created on first use and kept afterwards.
        /// </summary>
        internal static Sprite Parchment => _parchment ?? (_parchment = Square(new Color(0.85f, 0.76f, 0.55f, 1f)));

        internal static Sprite ForSkill(Skills.SkillType skill)
        {
            if (!BySkill.TryGetValue(skill, out Sprite s))
                BySkill[skill] = s = Square(Color.HSVToRGB(((int)skill * 0.13f) % 1f, 0.45f, 0.8f));
            return s;
        }

        internal static Sprite Square(Color colour)
        {
            // A 32 by 32 RGBA texture without mipmaps, filled with one colour; Apply uploads the
            // pixels before the sprite is made.
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.SetPixels(Enumerable.Repeat(colour, 32 * 32).ToArray());
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    /// <summary>What a contract scroll carries in its custom data.</summary>
    internal static class ContractMetadata
    {
        private const string Id = "IT_contract", Trader = "IT_contract_trader", Progress = "IT_contract_progress", Required = "IT_contract_required",
            Skill = "IT_contract_skill", Token = "IT_contract_token", Issued = "IT_contract_issued", World = "IT_contract_world", Context = "IT_contract_context";

        /// <summary>The world an item is stamped with: the server's tag when known, else the state id.</summary>
        internal static string Here() => WorldTag.IsTag(WorldTag.Current) ? WorldTag.Current : MultiplayerPlayerState.WorldId();

        internal static void Stamp(ItemDrop.ItemData item, string id, string traderId, int progress, int required, bool issued, Skills.SkillType skill)
        {
            item.m_customData[Id] = id;
            item.m_customData[Trader] = traderId;
            item.m_customData[Required] = required.ToString(CultureInfo.InvariantCulture);
            item.m_customData[Skill] = skill.ToString();
            SetProgress(item, progress, null);
            // The issue time and world are written only for issued items, and only when a ZNet
            // instance exists.
            if (issued && ZNet.instance != null) SetIssuedAt(item, ZNet.instance.GetTimeSeconds());
        }

        internal static void SetProgress(ItemDrop.ItemData item, int progress, string context)
        {
            item.m_customData[Progress] = progress.ToString(CultureInfo.InvariantCulture);
            // A null context leaves any stored context as it is.
            if (context != null) item.m_customData[Context] = context;
        }

        internal static void SetToken(ItemDrop.ItemData item, string token) => item.m_customData[Token] = token;

        internal static bool TryRead(ItemDrop.ItemData item, out string id, out string traderId, out int progress)
        {
            id = traderId = null;
            progress = 0;
            // Returns false unless both the id and the trader keys are present.
            if (item?.m_customData == null || !item.m_customData.TryGetValue(Id, out id) || !item.m_customData.TryGetValue(Trader, out traderId)) return false;
            item.m_customData.TryGetValue(Progress, out string raw);
            // A missing or unparsable progress value leaves progress at 0.
            int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out progress);
            return true;
        }

        internal static string GetAuthorityToken(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(Token, out string t) ? t : string.Empty;

        internal static string GetContext(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(Context, out string c) ? c : string.Empty;

        /// <summary>
        /// The stored value counts only if it parses to a positive number; "0", "-2" or text give
        /// the fallback.
        /// </summary>
        internal static int GetRequiredAmount(ItemDrop.ItemData item, int fallback) =>
            item?.m_customData != null && item.m_customData.TryGetValue(Required, out string raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : fallback;

        /// <summary>
        /// The stored skill is used only when the item's own id equals the given id; a stamp for
        /// another task gives the fallback.
        /// </summary>
        internal static Skills.SkillType GetRewardSkill(ItemDrop.ItemData item, string id, Skills.SkillType fallback) =>
            item?.m_customData != null && item.m_customData.TryGetValue(Id, out string own) && own == id && item.m_customData.TryGetValue(Skill, out string raw)
            && Enum.TryParse(raw, out Skills.SkillType s) ? s : fallback;

        internal static bool TryGetIssuedAt(ItemDrop.ItemData item, out double at)
        {
            at = 0;
            return item?.m_customData != null && item.m_customData.TryGetValue(Issued, out string raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out at);
        }

        internal static void SetIssuedAt(ItemDrop.ItemData item, double at)
        {
            // "R" writes a round-trippable double. The world is stored alongside it, so
            // IssuedInThisWorld compares against the world where the time was set.
            item.m_customData[Issued] = at.ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[World] = Here();
        }

        /// <summary>
        /// False for items with no world key, such as scrolls stamped without an issue time.
        /// </summary>
        internal static bool IssuedInThisWorld(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(World, out string w) && w == Here();

        /// <summary>The tooltip lines of a contract: its task, progress, parts and time left; empty for other items.</summary>
        internal static string GetProgressText(ItemDrop.ItemData item)
        {
            if (!TryRead(item, out string id, out string issuer, out int progress)) return string.Empty;
            TraderActivityDefinition task = TraderActivityRegistry.Activities.FirstOrDefault(a => a.Id == id && a.TraderId == issuer);
            // With no matching task, the required amount falls back to 1 and the title to the raw
            // id.
            int required = GetRequiredAmount(item, task?.RequiredAmount ?? 1);
            // Shown progress is capped at the required amount, so 7 out of 5 reads 5/5.
            string text = Tr.F("Contract: <color=orange>{0}</color>\nProgress: <color=yellow>{1}/{2}</color>", task?.Title ?? id, Math.Min(progress, required), required);
            if (task != null && ContractTargets.IsComposite(task.TargetPrefab)) text += "\n" + ContractTargets.DescribeProgress(task.TargetPrefab, GetContext(item));
            // The expiry line is told whether the uncapped progress has reached the required
            // amount.
            return text + ContractExpiry.TooltipLine(item, issuer, progress >= required);
        }
    }

    /// <summary>The shipments: one per cargo route of the reward table, owned by the trader its id begins with.</summary>
    internal static class TreasureRegistry
    {
        // A field, as the sea part reads it by reflection.
        internal static readonly IReadOnlyList<TreasureDefinition> Treasures = Build();

        private static List<TreasureDefinition> Build()
        {
            // Fills the reward table first if it is empty, since the shipment ids come from it.
            if (RewardRegistry.Rewards.Count == 0) RewardRegistry.Initialize();
            CultureInfo text = CultureInfo.InvariantCulture;
            // Takes the distinct treasure ids in reward order, drops the owner's words and
            // title-cases the rest. For example, "rudy_warg_iron_ore" gives "Iron Ore", and
            // "rudy_silver", matched only by the first word, gives "Silver".
            return RewardRegistry.Rewards.Select(r => r.TreasureId).Distinct()
                .Select(id => new TreasureDefinition(id, text.TextInfo.ToTitleCase(string.Join(" ", id.Split('_').Skip(OwnerWords(id)))), "CargoCrate", 1f))
                .ToList();
        }

        internal static IEnumerable<TreasureDefinition> GetForTrader(string traderId) => Treasures.Where(t => GetOwnerTraderId(t.Id) == traderId);

        /// <summary>The trader whose id, or its first word, begins the cargo id ("rudy_" is rudy_warg's).</summary>
        internal static string GetOwnerTraderId(string treasureId)
        {
            var traders = TraderRegistry.Traders.ToList();
            // A full trader-id prefix wins, and the first word of an id is only a fallback. The
            // first match in trader order is taken, and the result is null when no trader matches.
            return traders.Where(t => treasureId.StartsWith(t.Id + "_", StringComparison.Ordinal)).Select(t => t.Id).FirstOrDefault()
                ?? traders.Where(t => treasureId.StartsWith(t.Id.Split('_')[0] + "_", StringComparison.Ordinal)).Select(t => t.Id).FirstOrDefault();
        }

        private static int OwnerWords(string treasureId)
        {
            string owner = GetOwnerTraderId(treasureId);
            // The number of leading words to drop from the id: every word of the owner's id on a
            // full-prefix match, otherwise one (for example "rudy").
            return owner != null && treasureId.StartsWith(owner + "_", StringComparison.Ordinal) ? owner.Split('_').Length : 1;
        }
    }

    /// <summary>What a shipment carries in its custom data.</summary>
    internal static class TreasureMetadata
    {
        private const string Id = "IT_cargo", Trader = "IT_cargo_trader", Token = "IT_cargo_token", X = "IT_cargo_x", Z = "IT_cargo_z", TierKey = "IT_cargo_tier";

        internal static void Stamp(ItemDrop.ItemData item, string treasureId, string traderId, string token, Vector3 source, int tier)
        {
            item.m_customData[Id] = treasureId;
            item.m_customData[Trader] = traderId;
            // A null token is stored as an empty string.
            item.m_customData[Token] = token ?? string.Empty;
            // Only the x and z coordinates of the source position are stored.
            item.m_customData[X] = source.x.ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[Z] = source.z.ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[TierKey] = tier.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryRead(ItemDrop.ItemData item, out string traderId, out string treasureId)
        {
            treasureId = null;
            traderId = null;
            return item?.m_customData != null && item.m_customData.TryGetValue(Id, out treasureId) && item.m_customData.TryGetValue(Trader, out traderId);
        }

        internal static string GetAuthorityToken(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(Token, out string t) ? t : string.Empty;

        /// <summary>
        /// An unstamped or unparsable tier reads as 0.
        /// </summary>
        internal static int Tier(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.TryGetValue(TierKey, out string raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int t) ? t : 0;

        internal static bool TryGetSourcePosition(ItemDrop.ItemData item, out float x, out float z)
        {
            x = z = 0f;
            // True only when both coordinates are present and both parse.
            return item?.m_customData != null && item.m_customData.TryGetValue(X, out string rx) && item.m_customData.TryGetValue(Z, out string rz)
                && float.TryParse(rx, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(rz, NumberStyles.Float, CultureInfo.InvariantCulture, out z);
        }
    }

    /// <summary>The shipments in a player's backpack.</summary>
    internal static class InventoryTreasureService
    {
        internal sealed class CarriedTreasure
        {
            internal ItemDrop.ItemData Item;
            internal string SourceTraderId, TreasureId;
            internal int SourceBiomeTier;
        }

        /// <summary>A shipment by its stamp, or by its prefab name "ImmersiveTrader_&lt;id&gt;".</summary>
        internal static bool TryGetTreasureId(ItemDrop.ItemData item, out string treasureId)
        {
            if (TreasureMetadata.TryRead(item, out _, out treasureId)) return true;
            // Drops "(Clone)" so an instance's prefab name matches the registered name.
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name.Replace("(Clone)", "") : string.Empty;
            treasureId = prefab.StartsWith("ImmersiveTrader_", StringComparison.Ordinal) ? prefab.Substring("ImmersiveTrader_".Length) : null;
            string id = treasureId;
            // The prefab fallback counts only when the id names a registered shipment; on false,
            // treasureId may still hold the stripped name.
            return id != null && TreasureRegistry.Treasures.Any(t => t.Id == id);
        }

        internal static IEnumerable<CarriedTreasure> GetCarried(Player player)
        {
            // As an iterator, this null check runs on first enumeration, not at the call.
            if (player == null) yield break;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (TryGetTreasureId(item, out string id))
                {
                    TreasureMetadata.TryRead(item, out string trader, out _);
                    // Uses the stamped trader, or else the owner found from the id; an unstamped
                    // item gets tier 0.
                    yield return new CarriedTreasure { Item = item, TreasureId = id, SourceTraderId = trader ?? TreasureRegistry.GetOwnerTraderId(id), SourceBiomeTier = TreasureMetadata.Tier(item) };
                }
        }

        /// <summary>
        /// Walks the whole inventory on every call.
        /// </summary>
        internal static int Count(Player player) => GetCarried(player).Count();
    }

    /// <summary>How long a shipment lasts (the cargo duration setting; none for legendary traders or at 0).</summary>
    internal static class CargoExpiry
    {
        /// <summary>
        /// CargoLifetime counts days of this many seconds, so a value of 3 gives 5400 seconds.
        /// </summary>
        private const double DaySeconds = 1800.0;
        /// <summary>
        /// First-count times keyed by world, with a null world stored under the empty string.
        /// </summary>
        private static readonly Dictionary<string, double> FirstSeen = new Dictionary<string, double>();

        internal static double LifetimeSeconds => ActivitySettings.CargoLifetime.Value * DaySeconds;

        internal static bool Limited(string traderId) => ActivitySettings.CargoLifetime.Value > 0 && ContractExpiry.Limited(traderId);

        /// <summary>When a shipment's time starts: its issue time, or for one without (from before the limit)
        /// the moment this world first counted it.</summary>
        internal static double Start(string world, double issuedAt, double now)
        {
            // Any positive issue time is used as the start as it stands.
            if (issuedAt > 0) return issuedAt;
            lock (FirstSeen)
            {
                // The first call for a world records now, and later calls return that value: calls
                // at 100 and then 250 both return 100.
                if (!FirstSeen.TryGetValue(world ?? string.Empty, out double seen)) FirstSeen[world ?? string.Empty] = seen = now;
                return seen;
            }
        }

        /// <summary>
        /// After clearing, the next Start for each world records a new first-seen time.
        /// </summary>
        internal static void Reload() { lock (FirstSeen) FirstSeen.Clear(); }
    }

    /// <summary>The shipments' icons: the item's own when registered, else a plain crate or barrel square.</summary>
    internal static class CargoPresentation
    {
        /// <summary>
        /// Index 0 is the crate square and index 1 the barrel square, each made on first use.
        /// </summary>
        private static readonly Sprite[] Containers = new Sprite[2];

        internal static Sprite ContainerSprite(int index)
        {
            // Out-of-range indexes are clamped, so -1 gives the crate and 5 the barrel.
            index = Mathf.Clamp(index, 0, Containers.Length - 1);
            return Containers[index] ?? (Containers[index] = ContractIconRegistry.Square(index == 0 ? new Color(0.55f, 0.4f, 0.25f, 1f) : new Color(0.4f, 0.3f, 0.2f, 1f)));
        }

        internal static Sprite IconFor(string id, string displayName)
        {
            // Looks for the registered shipment prefab in the current ObjectDB, if there is one.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("ImmersiveTrader_" + id) : null;
            Sprite[] icons = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
            // The prefab's first icon is used when it exists and is not null. Otherwise a display
            // name containing "barrel", in any case, picks the barrel square, and every other name
            // the crate.
            return icons != null && icons.Length > 0 && icons[0] != null ? icons[0] : ContainerSprite(displayName != null && displayName.ToLowerInvariant().Contains("barrel") ? 1 : 0);
        }
    }
}
