// Stand-in for Valheim's Player (assembly_valheim): members the mod uses. The local player, the player list,
// custom data, unique keys, known recipes/stations/items, skills, foods, messages and teleport work for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    /// <summary>
    /// Imitates the game's Player. Every instance joins the static s_players list in Awake and
    /// leaves it in OnDestroy, and OnSpawned makes it the local player and builds its known-recipe
    /// and available-piece lists. Update finishes pending teleports for every player, and for the
    /// local player alone it also handles stamina, bow draw, placement, food expiry and a biome
    /// check about once a second. Known materials, recipes, stations and unique keys are kept in
    /// plain collections. Save and Load must stay in the same field order.
    /// </summary>
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }
    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time;
        public float m_duration;
        public string m_animation = "";
        public string m_doneAnimation = "";
        public float m_staminaDrain;
        public float m_eitrDrain;
        public EffectList m_startEffect;
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static bool m_debugMode;

    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 75f;
    public float m_maxCarryWeight = 300f;
    public EffectList m_drownEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public EffectList m_skillLevelupEffects = new EffectList();
    public EffectList m_equipStartEffects = new EffectList();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public string m_playerName = "";
    public long m_playerID;
    public bool m_godMode;
    public bool m_ghostMode;
    public bool m_noPlacementCost;
    public bool m_debugFly;

    [NonSerialized] protected Skills m_skills;
    [NonSerialized] protected float m_stamina = 75f;
    [NonSerialized] protected float m_eitr;
    [NonSerialized] protected float m_maxStamina = 75f;
    [NonSerialized] protected float m_maxEitr;
    [NonSerialized] protected bool m_teleporting;
    [NonSerialized] protected bool m_autoRun;
    [NonSerialized] protected int m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    [NonSerialized] protected float m_teleportTimer;
    [NonSerialized] protected Vector3 m_teleportTargetPos;
    [NonSerialized] protected Quaternion m_teleportTargetRot = Quaternion.identity;
    [NonSerialized] protected GameObject m_placementGhost;
    [NonSerialized] protected PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] protected GameObject m_hovering;
    [NonSerialized] protected Piece m_hoveringPiece;
    [NonSerialized] protected CraftingStation m_currentStation;
    [NonSerialized] protected IDoodadController m_doodadController;
    [NonSerialized] protected Collider m_lastGroundCollider;
    [NonSerialized] protected string m_emote = "";
    [NonSerialized] protected float m_attackDrawTime;
    [NonSerialized] protected List<Recipe> m_availableRecipes = new List<Recipe>();
    [NonSerialized] protected List<Piece> m_availablePieces = new List<Piece>();
    [NonSerialized] protected MinorActionData m_currentAction;
    [NonSerialized] protected Heightmap.Biome m_currentBiome;
    [NonSerialized] protected BiomeSector m_currentBiomeData;
    [NonSerialized] protected float m_biomeTimer;

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p.GetPlayerID() == playerID);
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null; float bd = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bd) { bd = d; best = p; }
        }
        return best;
    }
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => Vector3.Distance(p.transform.position, point) < range);
    public static bool IsPlayerInRange(Vector3 point, float range, long playerID) => s_players.Any(p => p.GetPlayerID() == playerID && Vector3.Distance(p.transform.position, point) < range);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_eye == null) { m_eye = new GameObject("Eye").transform; m_eye.SetParent(transform, false); m_eye.localPosition = Vector3.up * 1.6f; }
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        // Unlike the game, which takes the ID and name from the player profile through
        // SetPlayerID, this stub gives a player with no ID the ID 1 and the name "Player".
        if (m_playerID == 0L) m_playerID = 1L;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID); // as SetPlayerID does
        if (string.IsNullOrEmpty(m_playerName)) m_playerName = "Player";
        m_faction = Faction.Players;
        if (m_health <= 10f) m_health = m_baseHP;
        SetMaxHealth(m_baseHP);
        m_currentHealth = GetMaxHealth();
    }
    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
        UpdateKnownRecipesList();
        UpdateAvailablePiecesList();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        if (m_teleporting)
        {
            m_teleportTimer += dt;
            // A distant teleport completes on the first Update after TeleportTo, once the timer is
            // above zero. The game instead waits for the target area to load before moving the
            // player.
            if (m_teleportTimer > 0f) { transform.position = m_teleportTargetPos; transform.rotation = m_teleportTargetRot; m_teleporting = false; m_teleportTimer = 0f; }
        }
        if (m_localPlayer != this) return;
        bool takeInput = TakeInput();
        UpdateEnvStatusEffects(dt);
        float regen = 1f;
        m_seman.ModifyStaminaRegen(ref regen);
        if (!InAttack()) AddStamina(6f * regen * dt);
        if (IsRunning()) { float drain = m_runStaminaDrain * dt; m_seman.ModifyRunStaminaDrain(m_runStaminaDrain * dt, ref drain); UseStamina(drain); }
        UpdateAttackBowDraw(GetCurrentWeapon(), dt);
        if (m_rightItem?.m_shared.m_buildPieces != null) UpdatePlacement(takeInput, dt);
        UpdateFood(dt);
        m_biomeTimer += dt;
        if (m_biomeTimer > 1f) { m_biomeTimer = 0f; UpdateBiome(dt); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !m_teleporting && !IsDead();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome(float dt)
    {
        if (WorldGenerator.instance == null) return;
        BiomeSector sector = WorldGenerator.instance.GetBiomeSector(Mathf.FloorToInt(transform.position.x / 64f), Mathf.FloorToInt(transform.position.z / 64f));
        Heightmap.Biome b = WorldGenerator.instance.GetBiome(transform.position);
        if (b != m_currentBiome || sector != m_currentBiomeData) { m_currentBiome = b; m_currentBiomeData = sector; AddKnownBiome(sector); }
    }
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(BiomeSector sector) { if (sector != null) m_knownBiome.Add(sector.Biome); m_knownBiome.Add(m_currentBiome); }
    public bool IsBiomeKnown(Heightmap.Biome biome) => m_knownBiome.Contains(biome);
    private void UpdateFood(float dt)
    {
        foreach (Food f in m_foods.ToList()) { f.m_time -= dt; if (f.m_time <= 0f) m_foods.Remove(f); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        SetMoveDir(GetLookYaw() * movedir); // movedir is the player's own (forward = where he looks)
        SetRun(run);
        m_blocking = blockHold;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
        if (jump) OnJump();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJump() { }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID != 0L ? m_playerID : (m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L);
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); }
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public override float GetSkillLevel(Skills.SkillType skill)
    {
        float level = m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
        m_seman.ModifySkillLevel(skill, ref level);
        return level;
    }
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills != null) m_skills.RaiseSkill(skill, value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool debug = false)
    {
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.WriteLine("[" + type + "] " + msg + (amount > 0 ? " x" + amount : ""));
    }
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());

    public void AddUniqueKey(string name) { m_uniques.Add(name); }
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void RemoveUniqueKey(string name) { m_uniques.Remove(name); }

    public bool IsTeleporting() => m_teleporting;
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        if (!distantTeleport) { transform.position = pos; transform.rotation = rot; return true; }
        m_teleporting = true; m_teleportTimer = 0f; m_teleportTargetPos = pos; m_teleportTargetRot = rot;
        return true;
    }
    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool InDebugFlyMode() => m_debugFly;
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public void SetNoPlacementCost(bool value) { m_noPlacementCost = value; }
    public bool InDodge() => false;
    public bool InIntro() => false;
    public bool InCutscene() => false;
    /// <summary>
    /// Always false here, while the game checks for cover above the player.
    /// </summary>
    public bool InShelter() => false;
    public bool IsAttachedToShip() => false;
    public override bool IsAttached() => m_doodadController != null;
    public bool IsRiding() => m_doodadController is Sadle;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController shipControl) { m_doodadController = shipControl; }
    public void StopDoodadControl() { m_doodadController = null; }
    public Ship GetControlledShip() => m_doodadController is ShipControlls sc ? sc.m_ship : null;
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public GameObject GetHoverObject() => m_hovering;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    public PlacementStatus GetPlacementStatus() => m_placementStatus;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlacementGhostValid(bool valid) { }
    /// <summary>
    /// These give fixed values here, while the game works out the draw progress and the loaded
    /// state from the current weapon.
    /// </summary>
    public float GetAttackDrawPercentage() => 0f;
    public bool IsWeaponLoaded() => true;
    public void ResetCloth() { }
    public void StartEmote(string emote, bool oneshot = true) { m_emote = emote; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopEmote() { m_emote = ""; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractAnimation(GameObject target) { }
    public void OnNearFire(Vector3 point) { }
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    public void AddStamina(float v) { m_stamina = Mathf.Min(m_maxStamina, m_stamina + v); }
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) { m_eitr = Mathf.Min(m_maxEitr, m_eitr + v); }
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount || m_godMode;
    public float GetMaxCarryWeight()
    {
        float w = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref w);
        return w;
    }
    /// <summary>
    /// Always 0 here, while the game counts comfort from nearby pieces.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetComfortLevel() => 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentMovementModifier()
    {
        float m = 0f;
        foreach (var i in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem }) if (i != null) m += i.m_shared.m_movementModifier;
        return m;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw) return;
        float drain = weapon.GetDrawEitrDrain();
        if (drain > 0f) m_eitr = Mathf.Max(0f, m_eitr - drain * dt);
        m_attackDrawTime += dt;
    }

    public override void OnInventoryChanged()
    {
        foreach (var i in m_inventory.GetAllItems().ToList()) AddKnownItem(i);
    }
    public List<Food> GetFoods() => m_foods;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods) if (f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain()) { if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name); return false; }
        return m_foods.Count < 3 || m_foods.Any(f => f.CanEatAgain());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return false;
        Food have = m_foods.FirstOrDefault(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (have != null) { have.m_time = item.m_shared.m_foodBurnTime; return true; }
        if (m_foods.Count >= 3) m_foods.RemoveAt(0);
        m_foods.Add(new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        return true;
    }

    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy && item.m_dropPrefab != null) m_trophies.Add(item.m_dropPrefab.name);
        if (m_knownMaterial.Add(item.m_shared.m_name) && m_localPlayer == this) UpdateKnownRecipesList();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe?.m_item != null && m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name))
            Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe " + recipe.m_item.m_itemData.m_shared.m_name);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownPiece(Piece piece)
    {
        if (piece != null && m_knownRecipes.Add(piece.m_name)) Message(MessageHud.MessageType.TopLeft, "$msg_newpiece " + piece.m_name);
    }
    public void AddKnownStation(CraftingStation station)
    {
        int level = station.GetLevel();
        if (!m_knownStations.TryGetValue(station.m_name, out int have) || have < level) m_knownStations[station.m_name] = level;
    }
    public void AddKnownText(string label, string text) { m_knownTexts[label] = text; }
    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts.ToList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r != null && r.m_enabled && r.m_item != null && !m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name) && HaveRequirements(r, true, 0))
                AddKnownRecipe(r);
        foreach (var tool in m_inventory.GetAllItems().ToList())
            if (tool.m_shared.m_buildPieces != null)
                foreach (GameObject go in tool.m_shared.m_buildPieces.m_pieces)
                {
                    Piece p = go != null ? go.GetComponent<Piece>() : null;
                    if (p != null && p.m_enabled && !m_knownRecipes.Contains(p.m_name) && HaveRequirements(p, RequirementMode.IsKnown)) AddKnownPiece(p);
                }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        PieceTable table = m_rightItem?.m_shared.m_buildPieces;
        if (table == null) return;
        foreach (GameObject go in table.m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && p.m_enabled && (m_noPlacementCost || HaveRequirements(p, RequirementMode.IsKnown))) m_availablePieces.Add(p);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r != null && r.m_enabled && r.m_item != null && (m_noPlacementCost || m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name))
                && (r.m_craftingStation == null || (m_currentStation != null && m_currentStation.m_name == r.m_craftingStation.m_name)))
                available.Add(r);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            if (recipe.m_craftingStation != null && !m_knownStations.ContainsKey(recipe.m_craftingStation.m_name)) return false;
            foreach (Piece.Requirement req in recipe.m_resources)
                if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) return false;
            return true;
        }
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        // a station's recipe needs that station to be the one the player works at, at the recipe's level
        return recipe.m_craftingStation == null || (m_currentStation != null && m_currentStation.m_name == recipe.m_craftingStation.m_name
            && m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && mode != RequirementMode.IsKnown && !m_noPlacementCost
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        if (mode == RequirementMode.IsKnown) return piece.m_resources.All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)) || m_knownRecipes.Contains(piece.m_name);
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && req.m_amount > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece p = m_hoveringPiece;
        if (p == null || !CheckCanRemovePiece(p)) return false;
        WearNTear w = p.GetComponent<WearNTear>();
        if (w != null) w.Remove(); else UnityEngine.Object.Destroy(p.gameObject);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        go.SetActive(true);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt) { UpdatePlacementGhost(false); }
    /// <summary>
    /// Empty in this stub, so m_placementStatus stays Invalid unless something else sets it, and
    /// TryPlacePiece then always fails. In the game this method positions the ghost and sets the
    /// status.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        // the hovered piece, if it may be worked on and is worn, back to full health
        Piece piece = m_hoveringPiece;
        WearNTear wear = piece != null && CheckCanRemovePiece(piece) ? piece.GetComponent<WearNTear>() : null;
        if (wear == null) return;
        if (wear.GetHealthPercentage() >= 1f) { Message(MessageHud.MessageType.Center, piece.m_name + " $msg_doesnotneedrepair"); return; }
        wear.Repair();
        Message(MessageHud.MessageType.Center, "$msg_repaired " + piece.m_name);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable i = go.GetComponentInParent<Interactable>();
        return i != null && i.Interact(this, hold, alt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        data = m_currentAction; name = data?.m_progressText ?? ""; progress = data != null && data.m_duration > 0f ? Mathf.Clamp01(data.m_time / data.m_duration) : 0f;
        return data != null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(HitData hit) { base.OnDamaged(hit); }
    public override void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_godMode || m_ghostMode) return;
        base.ApplyDamage(hit, showDamageText, triggerEffects, mod);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        m_seman.RemoveAllStatusEffects();
        m_foods.Clear();
    }
    public void Resurrect() { m_dead = false; SetHealth(GetMaxHealth()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_customData[k] = pkg.ReadString(); }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_uniques.Add(pkg.ReadString());
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_knownRecipes.Add(pkg.ReadString());
        m_inventory.Load(pkg);
    }
    /// <summary>
    /// Writes only custom data, unique keys, known recipes and the inventory, without the version
    /// number and the many other fields of the game's player save. As a result, data saved by the
    /// game cannot be read by Load here.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_uniques.Count);
        foreach (var u in m_uniques) pkg.Write(u);
        pkg.Write(m_knownRecipes.Count);
        foreach (var r in m_knownRecipes) pkg.Write(r);
        m_inventory.Save(pkg);
    }
}

public partial interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}
