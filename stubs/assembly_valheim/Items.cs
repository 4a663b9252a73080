// Stand-in for Valheim's items and inventories (assembly_valheim: ItemDrop, ItemDrop.ItemData, Inventory,
// Vector2i from assembly_utils): members the mod uses. Inventory works for real on its grid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ItemDrop
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_instances.Add(this);
        if (m_itemData == null) m_itemData = new ItemData();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetPrefabName(gameObject.name)) : null;
        Load();
    }
    public virtual void OnDestroy() { s_instances.Remove(this); }
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems() { }
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize)); Save(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var nview = GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() == null) return;
        SaveToZDO(m_itemData, nview.GetZDO());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        var nview = GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() == null) return;
        LoadFromZDO(m_itemData, nview.GetZDO());
    }
    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("durability", item.m_durability);
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName ?? "");
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var kv in item.m_customData) { zdo.Set("data_" + i, kv.Key); zdo.Set("data__" + i, kv.Value); i++; }
    }
    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        int n = zdo.GetInt("dataCount", 0);
        for (int i = 0; i < n; i++) item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }
    public static void OnCreateNew(ItemDrop item) { }
    public static void OnCreateNew(GameObject go) { }
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(GetHoverName()) : GetHoverName();
    public string GetHoverName() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character != null && character.Pickup(gameObject, true, true);
    public bool UseItem(Humanoid user, ItemData item) => false;

    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public bool m_equipped;
        public Vector2i m_gridPos;
        [NonSerialized] public float m_lastAttackTime;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;
        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// In this stub the worldLevel argument is ignored and only quality scales the damage,
        /// whereas the game also raises damage by world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages.Clone();
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawEitrDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawEitrDrain : 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            var sb = new StringBuilder();
            sb.Append(item.m_shared.m_description);
            sb.Append("\n");
            if (item.m_shared.m_questItem) sb.Append("\n$item_questitem");
            if (item.m_crafterID != 0L) sb.AppendFormat("\n$item_crafter: <color=orange>{0}</color>", item.m_crafterName);
            if (!item.m_shared.m_teleportable) sb.Append("\n$item_noteleport");
            if (item.m_shared.m_value > 0) sb.AppendFormat("\n$item_value: <color=orange>{0}</color>", item.m_shared.m_value * item.m_stack);
            sb.AppendFormat("\n$item_weight: <color=orange>{0}</color>", item.GetWeight(stackOverride).ToString("0.0"));
            if (item.m_shared.m_maxQuality > 1 && !crafting) sb.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (item.m_shared.m_useDurability) sb.AppendFormat("\n$item_durability: <color=orange>{0}/{1}</color>", Mathf.CeilToInt(item.m_durability), Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)));
            if (item.m_shared.m_food > 0f) sb.AppendFormat("\n$item_food_health: <color=orange>{0}</color>\n$item_food_stamina: <color=orange>{1}</color>\n$item_food_duration: <color=orange>{2}</color>", item.m_shared.m_food, item.m_shared.m_foodStamina, GetDurationString(item.m_shared.m_foodBurnTime));
            if (item.IsWeapon()) sb.Append("\n" + item.GetDamage(qualityLevel, worldLevel).GetTooltipString());
            if (item.m_shared.m_armor > 0f) sb.AppendFormat("\n$item_armor: <color=orange>{0}</color>", item.m_shared.m_armor + Mathf.Max(0, qualityLevel - 1) * item.m_shared.m_armorPerLevel);
            if (item.m_shared.m_movementModifier != 0f) sb.AppendFormat("\n$item_movement_modifier: <color=orange>{0}%</color>", (item.m_shared.m_movementModifier * 100f).ToString("+0;-0"));
            if (item.m_shared.m_setName != null && item.m_shared.m_setName.Length > 0) sb.AppendFormat("\n\n$item_seteffect (<color=orange>{0}</color> $item_parts)", item.m_shared.m_setSize);
            if (!string.IsNullOrEmpty(item.m_shared.m_appendToolTip?.m_itemData?.m_shared?.m_description)) sb.Append("\n" + item.m_shared.m_appendToolTip.m_itemData.m_shared.m_description);
            return sb.ToString();
        }
        public static string GetDurationString(float time)
        {
            int m = Mathf.FloorToInt(time / 60f), s = Mathf.FloorToInt(time % 60f);
            return m > 0 ? (s > 0 ? m + "m " + s + "s" : m + "m") : s + "s";
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }
        public enum AiTarget { Enemy, FriendHurt, Friend }
        public enum HelmetHairType { Default, Hidden, HiddenHat, HiddenHood, HiddenNeck, HiddenScarf }
        public enum AccessoryType { Hair, Beard }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Vector2Int m_trophyPos;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_eitrRegenModifier;
            public float m_movementModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_tamedOnly;
            public bool m_alwaysRotate;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public bool m_projectileToolTier;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiInvertAngleCheck;
            public bool m_aiWhenFlying = true;
            public float m_aiWhenFlyingAltitudeMin;
            public float m_aiWhenFlyingAltitudeMax = 999999f;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
            public AiTarget m_aiTargetType;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public StatusEffect m_consumeStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public string m_ammoType = "";
            public ItemDrop m_appendToolTip;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
        }
    }
}

public partial class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public Sprite GetBkg() => m_bkg;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItems(string name, List<ItemDrop.ItemData> items) { foreach (var i in m_inventory) if (i.m_shared.m_name == name) items.Add(i); }
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public float SlotsUsedPercentage() => (float)m_inventory.Count / (m_width * m_height) * 100f;
    public float GetTotalWeight() { float w = 0f; foreach (var i in m_inventory) w += i.GetWeight(); return w; }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) { foreach (var i in m_inventory) if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i; return null; }
    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst) { for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y); }
        else { for (int y = m_height - 1; y >= 0; y--) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y); }
        return new Vector2i(-1, -1);
    }
    /// <summary>
    /// In this stub worldLevel is ignored, so stacks of different world levels merge, whereas the
    /// game only stacks items whose world level matches.
    /// </summary>
    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (var i in m_inventory) if (i.m_shared.m_name == name && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize) return i;
        return null;
    }
    /// <summary>
    /// In this stub worldLevel is ignored when free stack space is counted, whereas the game counts
    /// only stacks of the matching world level.
    /// </summary>
    private int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var i in m_inventory) if (i.m_shared.m_name == name && i.m_stack < i.m_shared.m_maxStackSize) n += i.m_shared.m_maxStackSize - i.m_stack;
        return n;
    }
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return d != null && CanAddItem(d.m_itemData, stack);
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * max >= stack;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        bool added = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int left = item.m_stack;
            while (left > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                int n = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, left);
                free.m_stack += n; left -= n;
            }
            if (left > 0)
            {
                Vector2i slot = FindEmptySlot(TopFirst(item));
                item.m_stack = left;
                if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); }
                else added = false;
            }
        }
        else
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); }
            else added = false;
        }
        Changed();
        return added;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality) return false;
            int n = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, item.m_stack);
            at.m_stack += n; item.m_stack -= n;
            Changed();
            return item.m_stack <= 0;
        }
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool autoStack = true)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        bool ok;
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_shared.m_maxStackSize == 1) return false;
            int n = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            at.m_stack += n;
            ok = n == amount;
        }
        else
        {
            ItemDrop.ItemData c = item.Clone(); c.m_stack = amount; c.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(c);
            ok = true;
        }
        Changed();
        return ok;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0) return false;
        ItemDrop.ItemData c = item.Clone();
        c.m_stack = amount;
        return AddItem(c);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return false;
        ItemDrop.ItemData c = d.m_itemData.Clone();
        c.m_dropPrefab = prefab;
        c.m_stack = amount;
        c.m_durability = c.GetMaxDurability();
        return AddItem(c);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool cheated = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) { Debug.LogWarning("Failed to find item prefab " + name); return null; }
        ItemDrop.ItemData last = null;
        int left = stack;
        while (left > 0)
        {
            ItemDrop.ItemData c = d.m_itemData.Clone();
            c.m_dropPrefab = prefab;
            c.m_stack = Math.Min(left, Math.Max(1, c.m_shared.m_maxStackSize));
            left -= c.m_stack;
            c.m_quality = quality;
            c.m_variant = variant;
            c.m_durability = c.GetMaxDurability();
            c.m_crafterID = crafterID;
            c.m_crafterName = crafterName;
            c.m_pickedUp = pickedUp;
            if (cheated) c.m_customData["cheated"] = "1";
            if (!AddItem(c)) return last;
            last = c;
        }
        return last;
    }
    public ItemDrop.ItemData AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return null;
        ItemDrop.ItemData c = d.m_itemData.Clone();
        c.m_dropPrefab = prefab; c.m_stack = Math.Min(stack, Math.Max(1, c.m_shared.m_maxStackSize)); c.m_durability = durability;
        c.m_equipped = equipped; c.m_quality = quality; c.m_variant = variant; c.m_crafterID = crafterID; c.m_crafterName = crafterName;
        c.m_customData = customData != null ? new Dictionary<string, string>(customData) : new Dictionary<string, string>();
        c.m_worldLevel = worldLevel; c.m_pickedUp = pickedUp;
        AddItem(c, c.m_stack, pos.x, pos.y);
        return c;
    }
    /// <summary>
    /// TopFirst always returns true in this stub, so every automatic placement scans from the top
    /// row. The game chooses the search direction by item type.
    /// </summary>
    private static bool TopFirst(ItemDrop.ItemData item) => true;
    public bool ItemCheated(string name) => false;
    public bool ItemCheated(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey("cheated");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Math.Min(item.m_stack, amount);
        if (amount == item.m_stack) return RemoveItem(item);
        item.m_stack -= amount;
        Changed();
        return true;
    }
    /// <summary>
    /// In this stub worldLevelBased is ignored, and any matching name and quality is removed
    /// regardless of world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int n = Math.Min(i.m_stack, amount);
            i.m_stack -= n; amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public void RemoveItem(int index) { if (index >= 0 && index < m_inventory.Count) { m_inventory.RemoveAt(index); Changed(); } }
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) { item.m_stack--; Changed(); } else RemoveItem(item);
        return true;
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveUnequipped()
    {
        m_inventory.RemoveAll(i => !i.m_equipped);
        Changed();
    }
    /// <summary>
    /// In this stub matchWorldLevel is ignored, and stacks are counted regardless of their world
    /// level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory) if ((name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }
    public int CountItems(ItemDrop.ItemData.SharedData shared, int quality = -1, bool matchWorldLevel = true) => shared == null ? 0 : CountItems(shared.m_name, quality, matchWorldLevel);
    /// <summary>
    /// In this stub matchWorldLevel is ignored, and only the item name or type is compared.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
    public bool HaveItem(ItemDrop.ItemData.ItemType type, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_itemType == type);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var i in m_inventory)
            if ((isPrefabName ? (i.m_dropPrefab != null && i.m_dropPrefab.name == name) : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)) return i;
        return null;
    }
    public ItemDrop.ItemData GetItem(ItemDrop.ItemData item, int quality = -1, bool isPrefabName = false) => item == null ? null : GetItem(item.m_shared.m_name, quality, false);
    public ItemDrop.ItemData GetItem(int index) => m_inventory[index];
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (var i in m_inventory)
            if ((i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName))) return i;
        return null;
    }
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null) return false;
        amount = Math.Min(amount, item.m_stack);
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var i in fromInventory.GetAllItems().ToList()) if (CanAddItem(i)) { fromInventory.RemoveItem(i); AddItem(i); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width; m_height = original.m_height;
        foreach (var i in original.m_inventory) if (!i.m_shared.m_questItem && !i.m_equipped) m_inventory.Add(i);
        original.m_inventory.RemoveAll(i => !i.m_shared.m_questItem && !i.m_equipped);
        original.Changed();
        Changed();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed() { m_onChanged?.Invoke(); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName ?? "");
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_pickedUp);
        }
    }
    public void Load(ZPackage pkg)
    {
        // The version number written first is read and discarded in this stub, and every entry is
        // read in the one layout that Save writes. The game's loader branches on this version to
        // read older layouts.
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_inventory.Clear();
        for (int k = 0; k < n; k++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(); float dur = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); bool eq = pkg.ReadBool();
            int q = pkg.ReadInt(), v = pkg.ReadInt(); long cid = pkg.ReadLong(); string cname = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int dn = pkg.ReadInt();
            for (int j = 0; j < dn; j++) { string key = pkg.ReadString(); data[key] = pkg.ReadString(); }
            int wl = pkg.ReadInt(); bool picked = pkg.ReadBool();
            if (name != "") AddItem(name, stack, dur, pos, eq, q, v, cid, cname, data, wl, picked);
        }
        Changed();
    }
}
