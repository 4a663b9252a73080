// Stand-in for Valheim's building pieces and world objects (assembly_valheim: Piece, PieceTable, WearNTear,
// CraftingStation, Container, Fireplace, Smelter, Beehive, Plant, Pickable, Destructible, Door, ItemStand, Trader,
// Ship, ShipControlls, Sadle, PrivateArea, EffectArea and the small ones): members the mod uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StaticTarget
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}

public partial class Piece
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    [Flags]
    public enum UsageTagFlags { None = 0, BaseBuilding = 1, Misc = 2, Decoration = 4 }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_isUpgrade;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public bool m_groundPiece;
    public bool m_allowAltGroundPlacement;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public float m_spaceRequirement;
    public bool m_repairPiece;
    public bool m_canBeRemoved = true;
    public bool m_allowRotatedOverlap;
    public bool m_vegetationGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public EffectList m_placeEffect = new EffectList();
    public string m_dlc = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public GameObject m_destroyedLootPrefab;
    public bool m_targetNonPlayerBuilt = true;
    [NonSerialized] private long m_creator;
    [NonSerialized] private ZNetView m_nview;

    public virtual void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }
    public virtual void OnDestroy() { s_allPieces.Remove(this); }
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces) if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
    public static List<Piece> GetAllPieces() => s_allPieces;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID = default)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("creator", uid);
    }
    public long GetCreator() => m_creator;
    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public string GetHoverName() => m_name;
    public void DropResources(HitData hitData = null)
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        foreach (Requirement r in m_resources) if (r.m_resItem != null && r.m_recover && r.m_amount > 0) drops.Add(new KeyValuePair<GameObject, int>(r.m_resItem.gameObject, r.m_amount));
        CharacterDrop.DropItems(drops, transform.position + Vector3.up, 0.5f);
    }
}

public partial class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    public bool m_hideAdvancedMenu;
    public Skills.SkillType m_skill = Skills.SkillType.None;
}

public partial class WearNTear
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_triggerPrivateArea = true;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_hitNoise;
    public float m_destroyNoise;
    public bool m_autoCreateFragments = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
    public static bool m_randomInitialDamage;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public Action m_onDestroyed;
    public Action m_onDamaged;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Piece m_piece;
    [NonSerialized] private float m_healthValue = -1f;
    [NonSerialized] private Heightmap.Biome m_biome;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_healthValue = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    }
    public virtual void OnDestroy() { s_allInstances.Remove(this); }
    public virtual void Start() { UpdateBiome(); UpdateSupport(); }
    public static List<WearNTear> GetAllInstances() => s_allInstances;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetCurrentHealth() / m_health) : 1f;
    public float GetCurrentHealth() => m_healthValue < 0f ? m_health : m_healthValue;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    /// <summary>
    /// Resistances are applied but m_minToolTier is never checked, so a hit from any tool damages
    /// the piece. In Valheim, a hit whose tool tier is below m_minToolTier does no damage to a
    /// WearNTear.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        ApplyDamage(hit.GetTotalDamage(), hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (damage <= 0f || GetCurrentHealth() <= 0f) return false;
        m_healthValue = GetCurrentHealth() - damage;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("health", m_healthValue);
        m_onDamaged?.Invoke();
        if (m_healthValue <= 0f) Destroy(hitData);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair() { m_healthValue = m_health; if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("health", m_health); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (m_piece != null && !blockDrop)
            foreach (Piece.Requirement r in m_piece.m_resources)
                if (r.m_resItem != null && r.m_recover) CharacterDrop.DropItems(new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(r.m_resItem.gameObject, r.m_amount) }, transform.position + Vector3.up, 0.5f);
        Destroy(null, blockDrop);
    }
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        m_onDestroyed?.Invoke();
        if (m_nview != null && m_nview.GetZDO() != null && ZNetScene.instance != null) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
    /// <summary>
    /// This body is empty, so no support is computed and unsupported pieces never fall. Valheim's
    /// WearNTear recomputes structural support here and breaks pieces that lack it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome() { }
    /// <summary>
    /// This does nothing. In Valheim it tints the piece's renderers to mark it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight() { }
}

public partial class CraftingStation
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public int m_useAnimation;
    public bool m_canRepair = true;
    public bool m_hasCraftTab = true;
    public bool m_upgrader;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public virtual void Start() { if (!s_allStations.Contains(this)) s_allStations.Add(this); }
    public virtual void OnDestroy() { s_allStations.Remove(this); }
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
        => s_allStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.GetStationBuildRange());
    public static CraftingStation GetCraftingStation(Vector3 point) => s_allStations.FirstOrDefault(s => s != null && Vector3.Distance(s.transform.position, point) <= s.m_useDistance + 1f);
    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? StationExtension.KindsInRange(this) : 0);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    public string GetHoverName() => m_name;
    /// <summary>
    /// This always returns true, so m_craftRequireRoof and m_craftRequireFire have no effect.
    /// Valheim refuses to let a player use a station that needs a roof or a fire and lacks it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUsable(Player player, bool showMessage) => true;
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player p) || !CheckUsable(p, true)) return false;
        p.SetCraftingStation(this);
        p.AddKnownStation(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class StationExtension
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    // An extension standing within its distance of a station of its kind raises that station's level by one; a second
    // one of the same kind adds nothing.
    private static readonly List<StationExtension> s_all = new List<StationExtension>();
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
    internal static int KindsInRange(CraftingStation station) => s_all.Where(e => e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == station.m_name
        && Vector3.Distance(e.transform.position, station.transform.position) <= e.m_maxStationDistance).Select(e => Utils.GetPrefabName(e.gameObject)).Distinct().Count();
    public string GetHoverText() => m_craftingStation != null ? m_craftingStation.m_name : "";
    public string GetHoverName() => GetHoverText();
}

public partial class CookingStation
{
    public string m_name = "";
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Container
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public GameObject m_destroyedLootPrefab;
    [NonSerialized] protected Inventory m_inventory;
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            string items = m_nview.GetZDO().GetString("items", "");
            if (!string.IsNullOrEmpty(items)) { ZPackage pkg = new ZPackage(items); m_loading = true; m_inventory.Load(pkg); m_loading = false; }
            else if (!m_nview.GetZDO().GetBool("addedDefaultItems", false)) { AddDefaultItems(); m_nview.GetZDO().Set("addedDefaultItems", true); }
        }
        else AddDefaultItems();
    }
    [NonSerialized] private bool m_loading;
    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || m_nview.GetZDO() == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        if (m_defaultItems == null) return;
        foreach (GameObject go in m_defaultItems.GetDropList()) if (go != null) m_inventory.AddItem(go, 1);
    }
    /// <summary>
    /// This body is empty, so the inventory is never reloaded when the ZDO's item data changes on
    /// another peer. Valheim's Container reloads it from the ZDO when that data changes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges() { }
    public virtual void Update() { CheckForChanges(); }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; }
    public bool IsOwner() => m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner();
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || (GetComponent<Piece>()?.GetCreator() ?? 0L) == playerID;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    public string GetHoverName() => m_name;
    /// <summary>
    /// m_checkGuardStone is never consulted here. In Valheim, a container with it set will not open
    /// inside a guard stone area the player has no access to.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player p)) return false;
        if (!CheckAccess(p.GetPlayerID())) { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Fireplace
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public bool m_disableCoverCheck;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_emptyObject;
    public GameObject m_playerBaseObject;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    /// <summary>
    /// Fuel is kept only in this field, so it is neither saved nor shared. Valheim's Fireplace
    /// keeps fuel on the ZDO.
    /// </summary>
    [NonSerialized] private float m_fuel = -1f;
    public float GetFuel() => m_fuel < 0f ? m_startFuel : m_fuel;
    public void SetFuel(float fuel) { m_fuel = Mathf.Clamp(fuel, 0f, m_maxFuel); }
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
    public virtual void Update() { if (!m_infiniteFuel && GetFuel() > 0f) SetFuel(GetFuel() - Time.deltaTime / Mathf.Max(0.001f, m_secPerFuel)); }
    public string GetHoverText() => m_name + " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + (int)m_maxFuel + " )";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || GetFuel() > m_maxFuel - 1f) return false;
        Inventory inv = user.GetInventory();
        if (!inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name)) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        inv.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        SetFuel(GetFuel() + 1f);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Smelter
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public string m_name = "Smelter";
    public string m_addOreTooltip = "$piece_smelter_additem";
    public string m_emptyOreTooltip = "$piece_smelter_empty";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public GameObject m_haveFuelObject;
    public GameObject m_haveOreObject;
    public GameObject m_noOreObject;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public float m_addOreAnimationDuration;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Windmill m_windmill;
    public SmokeSpawner m_smokeSpawner;
    public Animator[] m_animators = new Animator[0];
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
    [NonSerialized] private float m_progress;
    [NonSerialized] private int m_processed;

    public virtual void Awake()
    {
        if (m_addWoodSwitch != null) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
        if (m_addOreSwitch != null) m_addOreSwitch.m_onUse = OnAddOre;
        GetComponent<ZNetView>()?.Register("RPC_AddFuel", RPC_AddFuel);
    }
    public virtual void Update() { UpdateSmelter(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (!IsActive()) return;
        m_progress += Time.deltaTime;
        if (m_progress < m_secPerProduct) return;
        m_progress = 0f;
        string ore = m_queue[0];
        RemoveOneOre();
        if (m_maxFuel > 0) m_fuel = Mathf.Max(0f, m_fuel - 1f / Mathf.Max(1, m_fuelPerProduct));
        ItemConversion c = GetItemConversion(ore);
        if (c?.m_to != null) Spawn(ore, 1);
    }
    public bool IsActive() => m_queue.Count > 0 && (m_maxFuel == 0 || m_fuel > 0f);
    public float GetFuel() => m_fuel;
    public int GetQueueSize() => m_queue.Count;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveOneOre() { if (m_queue.Count > 0) m_queue.RemoveAt(0); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion c = GetItemConversion(ore);
        if (c?.m_to == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position;
        m_produceEffects.Create(at, transform.rotation);
        GameObject go = UnityEngine.Object.Instantiate(c.m_to.gameObject, at, m_outputPoint != null ? m_outputPoint.rotation : Quaternion.identity);
        go.SetActive(true);
        ItemDrop d = go.GetComponent<ItemDrop>();
        if (d != null) { d.m_itemData.m_stack = stack; d.Save(); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemConversion GetItemConversion(string itemName) => m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemAllowed(ItemDrop.ItemData item) => item?.m_dropPrefab != null && IsItemAllowed(item.m_dropPrefab.name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemAllowed(string itemName) => m_conversion.Any(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, Switch sw, bool sendErrorMessage = true) => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetItems(Player player, Switch sw, out List<string> items)
    {
        items = new List<string>();
        foreach (var i in player.GetInventory().GetAllItems())
            if (sw == m_addWoodSwitch ? (m_fuelItem != null && i.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name) : IsItemAllowed(i)) items.Add(i.m_shared.m_name);
        return items.Count > 0;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || m_fuel > m_maxFuel - 1) return false;
        if (item == null && user is Player p && !CanUseItems(p, sw)) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel)) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel); return false; }
        user.GetInventory().RemoveItem(fuel, 1);
        m_fuel += 1f;
        m_fuelAddedEffects.Create(transform.position, transform.rotation, transform);
        return true;
    }
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null && user is Player p)
        {
            if (!CanUseItems(p, sw) || !TryGetItems(p, sw, out List<string> names) || names.Count == 0) return false;
            item = user.GetInventory().GetAllItems().FirstOrDefault(i => names.Contains(i.m_shared.m_name) && IsItemAllowed(i));
        }
        if (item == null || !IsItemAllowed(item) || m_queue.Count >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_queue.Add(item.m_dropPrefab.name);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel() => m_name + " ($piece_smelter_fuel " + Mathf.CeilToInt(m_fuel) + "/" + m_maxFuel + ")";
}

public partial class Beehive
{
    public string m_name = "";
    public Transform m_coverPoint;
    public Transform m_spawnPoint;
    public GameObject m_beeEffect;
    public bool m_effectOnlyInDaylight = true;
    public float m_maxCover = 0.25f;
    public Heightmap.Biome m_biome;
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public EffectList m_spawnEffect = new EffectList();
    public string m_extractText = "$piece_beehive_extract";
    public string m_checkText = "$piece_beehive_check";
    public string m_areaText = "$piece_beehive_area";
    public string m_freespaceText = "$piece_beehive_freespace";
    public string m_sleepText = "$piece_beehive_sleep";
    public string m_happyText = "$piece_beehive_happy";
    // The level is kept in the piece's saved data ("level"), where the game reads and writes it.
    private int m_honey { get { var v = GetComponent<ZNetView>(); return v != null && v.IsValid() ? v.GetZDO().GetInt(ZDOVars.s_level, 0) : 0; } set => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_level, value); }
    [NonSerialized] private float m_timer;
    public virtual void Update() { UpdateBees(); }
    /// <summary>
    /// Honey accumulates from elapsed time alone. m_coverPoint, m_maxCover, m_biome and the
    /// day-night cycle are never checked. Valheim's Beehive produces honey only in its biome, with
    /// enough free space around it, and sleeps at night.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBees()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_secPerUnit) { m_timer = 0f; m_honey = Mathf.Min(m_maxHoney, m_honey + 1); }
    }
    public int GetHoneyLevel() => m_honey;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " ( " + m_honey + " / " + m_maxHoney + " )\n[<color=yellow><b>$KEY_Use</b></color>] " + m_extractText;
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        if (m_honey <= 0 || m_honeyItem == null) { character.Message(MessageHud.MessageType.Center, m_checkText); return true; }
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < m_honey; i++) { GameObject go = UnityEngine.Object.Instantiate(m_honeyItem.gameObject, at, Quaternion.identity); go.SetActive(true); }
        m_spawnEffect.Create(at, Quaternion.identity);
        m_honey = 0;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class SlowUpdate { }

public partial class Plant
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_healthyGrown;
    public GameObject m_unhealthyGrown;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { Planted(); }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public partial class Pickable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_respawnTimeInitMin;
    public float m_respawnTimeInitMax;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_pickEffectAtSpawnPoint;
    public bool m_useInteractAnimation;
    public bool m_tarPreventsPicking;
    public float m_aggravateRange;
    public bool m_defaultPicked;
    public bool m_defaultEnabled = true;
    public bool m_harvestable;
    public Skills.SkillType m_pickRaiseSkill = Skills.SkillType.None;
    public float m_maxLevelBonusChance = 0.25f;
    public float m_hoverOffset;
    [NonSerialized] private bool m_picked;
    public bool GetPicked() => m_picked;
    public bool CanBePicked() => !m_picked;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_picked ? "" : GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName : m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "";
    /// <summary>
    /// m_picked is never cleared, so the object never regrows, and m_respawnTimeMinutes only
    /// decides whether the object is destroyed. m_extraDrops is never dropped. Valheim's Pickable
    /// regrows after that many minutes.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) return false;
        m_picked = true;
        if (m_itemPrefab != null)
        {
            for (int i = 0; i < m_amount; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(m_itemPrefab, transform.position + Vector3.up * m_spawnOffset, Quaternion.identity);
                go.SetActive(true);
                if (character != null) character.Pickup(go, true, false);
            }
        }
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(false);
        if (m_respawnTimeMinutes <= 0 && m_hideWhenPicked == null)
        {
            ZNetView nv = GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null && ZNetScene.instance != null) nv.Destroy(); else UnityEngine.Object.Destroy(gameObject);
        }
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class PickableItem
{
    public GameObject m_itemPrefab;
    public int m_stack = 1;
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_itemPrefab != null ? m_itemPrefab.name : "";
    /// <summary>
    /// This always returns false and picks up nothing. In Valheim, interacting with a PickableItem
    /// puts the item into the player's inventory.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Destructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public int m_minToolTier;
    public float m_hitNoise;
    public float m_destroyNoise;
    public bool m_triggerPrivateArea;
    public float m_ttl;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public bool m_autoCreateFragments;
    [NonSerialized] private float m_healthLeft = -1f;
    [NonSerialized] private bool m_destroyed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_healthLeft = m_health; }
    public DestructibleType GetDestructibleType() => m_destructibleType;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_destroyed || hit == null) return;
        if (m_healthLeft < 0f) m_healthLeft = m_health;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        float d = hit.GetTotalDamage();
        if (hit.m_toolTier < m_minToolTier || d < m_minDamageTreshold) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        m_healthLeft -= d;
        if (m_healthLeft <= 0f) Destroy(hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        DropOnDestroyed drop = GetComponent<DropOnDestroyed>();
        if (drop != null) drop.OnDestroyed();
        if (m_spawnWhenDestroyed != null) UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation).SetActive(true);
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null && ZNetScene.instance != null) nv.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class MineRock { public string m_name = ""; public float m_health = 2f; public DropTable m_dropItems = new DropTable(); public DestructibleType GetDestructibleType() => DestructibleType.Default; public void Damage(HitData hit) { } public string GetHoverText() => m_name; public string GetHoverName() => m_name; }
public partial class MineRock5 { public string m_name = ""; public float m_health = 2f; public DropTable m_dropItems = new DropTable(); public DestructibleType GetDestructibleType() => DestructibleType.Default; public void Damage(HitData hit) { } public string GetHoverText() => m_name; public string GetHoverName() => m_name; }
public partial class TreeBase { public float m_health = 1f; public DropTable m_dropWhenDestroyed = new DropTable(); public DestructibleType GetDestructibleType() => DestructibleType.Tree; public void Damage(HitData hit) { } }
public partial class TreeLog { public float m_health = 60f; public DropTable m_dropWhenDestroyed = new DropTable(); public DestructibleType GetDestructibleType() => DestructibleType.Tree; public void Damage(HitData hit) { } }

public partial class DropOnDestroyed
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;
    public void OnDestroyed()
    {
        var drops = m_dropWhenDestroyed.GetDropList().GroupBy(g => g).Select(g => new KeyValuePair<GameObject, int>(g.Key, g.Count())).ToList();
        CharacterDrop.DropItems(drops, transform.position + Vector3.up * m_spawnYOffset, 0.5f);
    }
}

public partial class Door
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public GameObject m_doorObject;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public EffectList m_lockedEffects = new EffectList();
    [NonSerialized] private int m_state;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
    // The open state is the door's shared one ("state" on its ZDO), which a lever may set as well.
    private ZDO Shared => GetComponent<ZNetView>() is ZNetView v && v.IsValid() ? v.GetZDO() : null;
    public int GetState() => Shared?.GetInt(ZDOVars.s_state, m_state) ?? m_state;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (GetState() != 0 ? "$piece_door_close" : "$piece_door_open");
    public string GetHoverName() => m_name;
    /// <summary>
    /// m_checkGuardStone is ignored here. In Valheim, a door with it set will not open inside a
    /// guard stone area the player has no access to.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_state = GetState();
        if (m_keyItem != null && m_state == 0 && !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)) { m_lockedEffects.Create(transform.position, transform.rotation); character.Message(MessageHud.MessageType.Center, "$msg_door_needkey"); return true; }
        if (m_state != 0 && m_canNotBeClosed) return false;
        m_state = m_state == 0 ? 1 : 0;
        Shared?.Set(ZDOVars.s_state, m_state);
        (m_state != 0 ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Chair
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public string m_attachAnimation = "attach_chair";
    public Transform m_attachPoint;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// This does nothing. In Valheim it seats the player at m_attachPoint.
    /// </summary>
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Ladder
{
    public Transform m_targetPos;
    public string m_name = "Ladder";
    public float m_useDistance = 2f;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPos == null || character == null) return false;
        if (Vector3.Distance(character.transform.position, transform.position) > m_useDistance + 1f) return false;
        if (character is Player p) p.TeleportTo(m_targetPos.position, m_targetPos.rotation, false);
        else character.transform.SetPositionAndRotation(m_targetPos.position, m_targetPos.rotation);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class ItemStand
{
    [Flags]
    public enum ItemOrientations { None = 0, Vertical = 1, Horizontal = 2, Floor = 4 }
    [Serializable]
    public class OrientationSettings { public ItemOrientations m_orientations; public Vector3 m_rotation; public Vector3 m_offset; }
    public string m_name = "";
    public Transform m_attachOther;
    public Transform m_dropSpawnPoint;
    public bool m_canBeRemoved = true;
    public bool m_autoAttach;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public EffectList m_effects = new EffectList();
    public EffectList m_destroyEffects = new EffectList();
    [NonSerialized] private string m_visualName = "";
    [NonSerialized] private int m_visualVariant;
    [NonSerialized] private GameObject m_visualItem;
    [NonSerialized] private ItemDrop m_visualItemDrop;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || m_unsupportedItems.Any(u => u != null && u.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        if (m_supportedItems.Any(u => u != null && u.m_itemData.m_shared.m_name == item.m_shared.m_name)) return true;
        return m_supportedTypes.Contains(item.m_shared.m_itemType);
    }
    /// <summary>
    /// This returns the item unchanged. Valheim instead looks up the item's "attach" child and uses
    /// that.
    /// </summary>
    public static GameObject GetAttachPrefab(GameObject item) => item;
    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(string itemName, int variant, int quality, int orientation = 0) { m_visualName = itemName ?? ""; m_visualVariant = variant; }
    public bool HaveAttachment() => !string.IsNullOrEmpty(m_visualName);
    public string GetAttachedItem() => m_visualName;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// This always returns false, so an attached item can never be taken back. In Valheim,
    /// interacting drops the attached item when m_canBeRemoved is set.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!CanAttach(item) || HaveAttachment()) return false;
        SetVisualItem(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name, item.m_variant, item.m_quality);
        user.UnequipItem(item);
        user.GetInventory().RemoveOneItem(item);
        return true;
    }
}

public partial class Switch
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";
    public float m_holdRepeatInterval = -1f;
    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => m_onUse != null && m_onUse(this, character, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

public partial class Trader
{
    [Serializable]
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1; public int m_price = 100; public string m_requiredGlobalKey = ""; public string m_name = ""; public string m_tooltip = ""; }
    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public float m_hideDialogDelay = 5f;
    public float m_randomTalkInterval = 30f;
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();
    public float m_hoverOffset;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact";
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance != null) StoreGui.instance.Show(this);
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public List<TradeItem> GetAvailableItems() => m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey))).ToList();
    public void OnBought(TradeItem item) { }
    public void OnSold() { }
}

public partial class Ship : IMonoUpdater
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public static Ship s_currentShip;
    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public Transform m_controlGuiPos;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public float m_dampingSideway = 0.05f;
    public float m_dampingForward = 0.01f;
    public float m_angularDamping = 0.01f;
    public float m_disableLevel = -0.5f;
    public float m_sailForceOffset;
    public float m_sailForceFactor = 0.1f;
    public float m_rudderSpeed = 0.5f;
    public float m_stearForceOffset = -10f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 50f;
    public float m_rudderRotationMax = 30f;
    public float m_minWaterImpactForce = 2.5f;
    public float m_minWaterImpactInterval = 2f;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmgInterval = 1f;
    public float m_upsideDownDmg = 20f;
    public EffectList m_waterImpactEffect = new EffectList();
    [NonSerialized] private Speed m_speed;
    [NonSerialized] private float m_rudderValue;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private readonly List<Player> m_players = new List<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    public virtual void OnEnable() { if (!Instances.Contains(this)) Instances.Add(this); }
    public virtual void OnDisable() { Instances.Remove(this); }
    public virtual void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        float v = SettingSpeed();
        if (!HaveControllingPlayer()) return;
        Vector3 step = transform.forward * v * fixedDeltaTime;
        var body = GetComponent<Rigidbody>(); // a hull with a body is driven by forces (the physics step moves it)
        bool driven = body != null && !body.isKinematic;
        Steer(body, driven ? Vector3.Dot(body.linearVelocity, transform.forward) : v, fixedDeltaTime); // her rudder turns her by her way (Needed.Steer.cs)
        if (driven) { Drive(body, v, fixedDeltaTime); step = Vector3.Scale(body.linearVelocity, new Vector3(1f, 0f, 1f)) * fixedDeltaTime; }
        else transform.position += step;
        foreach (Player p in m_players) p.transform.position += step; // those aboard ride with the hull
    }
    public void CustomUpdate(float deltaTime, float time) { }
    public void CustomLateUpdate(float deltaTime) { }
    public static Ship GetLocalShip() => s_currentShip;
    public Speed GetSpeedSetting() => m_speed;
    public void SetSpeed(Speed speed) { m_speed = speed; }
    public float GetRudderValue() => m_rudderValue;
    /// <summary>
    /// This always returns zero. Valheim returns the hull's velocity along its forward axis.
    /// </summary>
    public float GetSpeed() => 0f;
    public bool IsOwner() => m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner();
    public bool HasPlayerOnboard() => m_players.Count > 0 || Player.GetAllPlayers().Any(p => p.GetStandingOnShip() == this);
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player) || (player != null && player.GetStandingOnShip() == this);
    public bool IsPlayerInBoat(long playerID) => m_players.Any(p => p.GetPlayerID() == playerID);
    public bool IsPlayerInBoat(ZDOID zdoid) => m_players.Any(p => p.GetZDOID() == zdoid);
    public List<Player> GetPlayers() => m_players;
    public void AddPlayer(Player player) { if (!m_players.Contains(player)) m_players.Add(player); if (player == Player.m_localPlayer) s_currentShip = this; }
    public void RemovePlayer(Player player) { m_players.Remove(player); if (player == Player.m_localPlayer && s_currentShip == this) s_currentShip = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveControllingPlayer() => m_shipControlls != null && m_shipControlls.HaveValidUser();
}

public partial class ShipControlls : IDoodadController
{
    public string m_hoverText = "";
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    [NonSerialized] private Player m_user;
    public bool HaveValidUser() => m_user != null && !m_user.IsDead();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p) || HaveValidUser()) return false;
        m_user = p; p.StartDoodadControl(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void OnUseStop(Player player) { if (m_user == player) m_user = null; }
    /// <summary>
    /// This body is empty, so the player's input never changes the ship's speed setting or rudder.
    /// In Valheim, the helm maps movement input to them.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
    public Component GetControlledComponent() => m_ship;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
}

public partial class Sadle : IDoodadController
{
    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    [NonSerialized] private Player m_user;
    [NonSerialized] private Character m_character;
    public virtual void Awake() { m_character = GetComponentInParent<Character>(); }
    public Character GetCharacter() => m_character;
    public bool HaveValidUser() => m_user != null && !m_user.IsDead();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p) || HaveValidUser()) return false;
        m_user = p; p.StartDoodadControl(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void OnUseStop(Player player) { if (m_user == player) m_user = null; }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { if (m_character != null) { m_character.SetMoveDir(moveDir); m_character.SetRun(run); } }
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
}

public partial class Vagon
{
    [Serializable]
    public class LoadData { public GameObject m_gameobject; public float m_minPercentage; }
    public string m_name = "Cart";
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public List<LoadData> m_loadVis = new List<LoadData>();
    public ZSFX[] m_wheelLoops = new ZSFX[0];
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1.5f;
    public float m_maxPitchVel = 10f;
    public float m_maxVol = 1f;
    public float m_maxVolVel = 10f;
    public float m_audioChangeSpeed = 2f;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// This does nothing. In Valheim it attaches the cart to the player or detaches it.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
public partial class Feast { public string m_name = ""; }
public partial class TimedDestruction
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    private float m_timer;
    public virtual void Update()
    {
        if (!m_triggerOnAwake) return;
        m_timer += Time.deltaTime;
        if (m_timer >= m_timeout) UnityEngine.Object.Destroy(gameObject);
    }
    public void Trigger() { m_triggerOnAwake = true; }
    public void Trigger(float timeout) { m_timeout = timeout; m_triggerOnAwake = true; }
}
public partial class Teleport
{
    public string m_hoverText = "";
    public Teleport m_targetPoint;
    public string m_enterText = "";
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || !(character is Player p)) return false;
        p.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
public partial class Vegvisir
{
    public string m_name = "$piece_vegvisir";
    public string m_locationName = "";
    public string m_pinName = "Pin";
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// This does nothing. In Valheim it marks m_locationName on the map with a pin.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
public partial class Beacon { public float m_range = 20f; }
public partial class SpawnArea { public float m_levelupChance = 15f; public float m_spawnIntervalSec = 30f; public float m_triggerDistance = 256f; public int m_maxNear = 3; public int m_maxTotal = 20; public float m_spawnRadius = 2f; }
public partial class CreatureSpawner { public GameObject m_creaturePrefab; public int m_minLevel = 1; public int m_maxLevel = 1; public float m_respawnTimeMinuts = 20f; }
public partial class TombStone
{
    public string m_text = "$piece_tombstone";
    public string GetHoverText() => m_text;
    public string GetHoverName() => m_text;
    /// <summary>
    /// This does nothing. In Valheim it opens the tombstone's container so its items can be taken.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
public partial class PrivateArea
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    [NonSerialized] private bool m_enabled;
    [NonSerialized] private long m_owner;
    public virtual void Awake() { m_allAreas.Add(this); }
    public virtual void OnDestroy() { m_allAreas.Remove(this); }
    public bool IsEnabled() => m_enabled;
    public void SetEnabled(bool enabled, long owner) { m_enabled = enabled; m_owner = owner; }
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    /// <summary>
    /// Only an enabled area owned by someone other than the local player blocks access. The flash
    /// and wardCheck arguments are ignored, and there is no list of permitted players. Valheim also
    /// lets permitted players in and flashes the ward when flash is set.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea a in m_allAreas) if (a != null && a.m_enabled && a.IsInside(point, radius) && a.m_owner != me) return false;
        return true;
    }
    public static bool InsideFactionArea(Vector3 point, Character.Faction faction) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
public partial class Demister { public float m_disableForcefieldDelay; }
public partial class EffectArea
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public float m_radius = 10f;
    // A no-monster area keeps its collider's box (and that box a metre wider, for "close to") in the game's two
    // no-monster lists, which the no-monster checks read; it holds its own two entries.
    private static readonly List<KeyValuePair<Bounds, EffectArea>> s_noMonsterAreas = new List<KeyValuePair<Bounds, EffectArea>>();
    private static readonly List<KeyValuePair<Bounds, EffectArea>> s_noMonsterCloseToAreas = new List<KeyValuePair<Bounds, EffectArea>>();
    private KeyValuePair<Bounds, EffectArea> noMonsterArea, noMonsterCloseToArea;
    public virtual void Awake()
    {
        s_allAreas.Add(this);
        if ((m_type & Type.NoMonsters) == 0) return;
        Collider body = GetComponent<Collider>();
        Bounds box = body != null ? body.bounds : new Bounds(transform.position, Vector3.one * m_radius * 2f);
        s_noMonsterAreas.Add(noMonsterArea = new KeyValuePair<Bounds, EffectArea>(box, this));
        box.Expand(1f);
        s_noMonsterCloseToAreas.Add(noMonsterCloseToArea = new KeyValuePair<Bounds, EffectArea>(box, this));
    }
    public virtual void OnDestroy() { s_allAreas.Remove(this); s_noMonsterAreas.Remove(noMonsterArea); s_noMonsterCloseToAreas.Remove(noMonsterCloseToArea); }
    public float GetRadius() => m_radius;
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
        => s_allAreas.FirstOrDefault(a => a != null && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) < a.m_radius + radius);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideNoMonsterArea(Vector3 p) => s_noMonsterAreas.FirstOrDefault(a => a.Value != null && a.Key.Contains(p)).Value;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointCloseToNoMonsterArea(Vector3 p, float maxDistance = 2f)
        => s_noMonsterCloseToAreas.FirstOrDefault(a => a.Value != null && (a.Key.ClosestPoint(p) - p).sqrMagnitude <= maxDistance * maxDistance).Value;
}
public partial class CinderSpawner
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSpawnCinder(Transform transform, ref Heightmap.Biome biome) => true;
}
public partial class HoverText
{
    public string m_text = "";
    public string GetHoverText() => m_text;
    public string GetHoverName() => m_text;
}

public partial class Trap : MonoBehaviour
{
    public GameObject m_AOE;
    public bool m_startsArmed = true;
    public bool m_triggeredByPlayers = true;
    public bool m_triggeredByEnemies;
    public float m_rearmCooldown = 60f;
}
public partial class Windmill : MonoBehaviour { public float m_minWindSpeed = 0.1f; }
public partial class SmokeSpawner : MonoBehaviour { public float m_interval = 0.5f; }
public partial class RandomSpawn : MonoBehaviour { public GameObject m_OffObject; public float m_chanceToSpawn = 50f; }

public class ResourceRoot : MonoBehaviour, Hoverable
{
    public string m_name = "$item_ancientroot";
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public string GetHoverName() => m_name;
}

public class LineConnect : MonoBehaviour
{
    public string m_childObject = "";
    public bool m_centerOfCharacter;
    public ZNetView m_peer;
    public float m_slack;
    public void SetPeer(ZNetView peer) { m_peer = peer; }
    public void SetSlack(float slack) { m_slack = slack; }
}

public class EffectFade : MonoBehaviour
{
    public void SetActive(bool active) { enabled = active; }
}

public class Tail : MonoBehaviour { }
