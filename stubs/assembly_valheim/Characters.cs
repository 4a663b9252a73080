// Stand-in for Valheim's characters (assembly_valheim: Character, Humanoid, Player, the Hoverable/Interactable/
// IDestructible/IMonoUpdater interfaces): members the mod uses. Health, damage, death, equipment, skills,
// status effects, unique keys and the lists of characters and players work for real; no physics or animation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface Hoverable { string GetHoverText(); string GetHoverName(); }
public partial interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public partial interface IDestructible { DestructibleType GetDestructibleType(); void Damage(HitData hit); }
public partial interface IMonoUpdater { void CustomFixedUpdate(float fixedDeltaTime); void CustomUpdate(float deltaTime, float time); void CustomLateUpdate(float deltaTime); }

public partial class Character
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public enum GroundTiltType { None, Pitch, Full, PitchRaycast, FullRaycast, Flying }

    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_dontHideBossHud;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_aiSkipTarget;
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 20f;
    public float m_runTurnSpeed = 300f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 12f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public float m_jumpForceForward;
    public float m_jumpForceTiredFactor = 0.7f;
    public float m_airControl = 0.1f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimTurnSpeed = 100f;
    public float m_swimAcceleration = 0.05f;
    public GroundTiltType m_groundTilt;
    public float m_groundTiltSpeed = 50f;
    public bool m_flying;
    public float m_jumpStaminaUsage = 10f;
    public bool m_disableWhileSleeping;
    public Transform m_eye;
    public Transform m_head;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_waterEffects = new EffectList();
    public EffectList m_tarEffects = new EffectList();
    public EffectList m_slideEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_flyingContinuousEffect = new EffectList();
    public bool m_tolerateWater = true;
    public bool m_tolerateFire;
    public bool m_tolerateSmoke = true;
    public bool m_tolerateTar;
    public float m_health = 10f;
    public float m_regenAllHPTime = 3600f;
    public HitData.DamageModifiers m_damageModifiers;
    public WeakSpot[] m_weakSpots = new WeakSpot[0];
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor;
    public bool m_hideHud;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;
    public Action<Vector3> m_onLand;

    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] protected SEMan m_seman;
    [NonSerialized] protected BaseAI m_baseAI;
    [NonSerialized] protected Rigidbody m_body;
    [NonSerialized] protected Vector3 m_moveDir;
    [NonSerialized] protected Vector3 m_lookDir = Vector3.forward;
    [NonSerialized] protected Vector3 m_currentVel;
    [NonSerialized] protected Vector3 m_lastGroundNormal = Vector3.up;
    [NonSerialized] protected float m_lastGroundTouch;
    [NonSerialized] protected float m_maxAirAltitude = -10000f;
    [NonSerialized] protected bool m_run;
    [NonSerialized] protected bool m_walk;
    [NonSerialized] protected bool m_dead;
    [NonSerialized] protected int m_level = 1;
    [NonSerialized] protected float m_maxHealth = -1f;
    [NonSerialized] protected float m_currentHealth = -1f;
    [NonSerialized] protected float m_staggerDamage;
    [NonSerialized] protected float m_staggerTimer;
    [NonSerialized] protected bool m_tamed;
    [NonSerialized] protected Ship m_standingOnShip;
    [NonSerialized] protected HitData m_lastHit;
    [NonSerialized] protected int m_inNumShipVolumes;
    public int InNumShipVolumes { get => m_inNumShipVolumes; set => m_inNumShipVolumes = value; }

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_maxHealth < 0f) SetupMaxHealth();
    }
    public virtual void OnDestroy() { s_characters.Remove(this); }
    public virtual void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (m_flying) UpdateFlying(dt); else UpdateWalking(dt);
        UpdateRotation(m_turnSpeed, dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed = m_swimming ? m_swimSpeed : GetJogSpeedFactor() * (m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed);
        m_seman.ModifySpeed(speed, ref speed, this, m_moveDir);
        m_currentVel = m_moveDir * speed;
        Vector3 vel = m_currentVel;
        AddPushbackForce(ref vel);
        if (vel.sqrMagnitude > 0f) transform.position += vel * dt;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFlying(float dt)
    {
        m_currentVel = m_moveDir * (m_run ? m_flyFastSpeed : m_flySlowSpeed);
        if (m_currentVel.sqrMagnitude > 0f) transform.position += m_currentVel * dt;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdateRotation(float turnSpeed, float dt)
    {
        // Gives the angle turned, in degrees (the stand-in turns to the look direction at once).
        Quaternion before = transform.rotation;
        if (m_lookDir.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized == Vector3.zero ? Vector3.forward : new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized);
        return Quaternion.Angle(before, transform.rotation);
    }
    /// <summary>
    /// Always 1 in this stub. In Valheim the jog factor also adds the movement modifier of equipped
    /// items, so gear that slows or speeds its wearer changes nothing in the walking speed here.
    /// </summary>
    private float GetJogSpeedFactor() => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(HitData hit) { ApplyPushback(hit.m_dir, hit.m_pushForce); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth()
    {
        SetMaxHealth(m_health * (IsPlayer() ? 1f : m_level));
    }
    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth < 0f || m_currentHealth > health) m_currentHealth = health;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("max_health", health);
    }
    public float GetMaxHealth() => m_maxHealth < 0f ? m_health : m_maxHealth;
    public float GetMaxHealthBase() => m_health * (IsPlayer() ? 1f : m_level);
    public float GetHealth() => m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("health", m_currentHealth);
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public void Heal(float hp, bool showText = true) { if (!m_dead && hp > 0f) SetHealth(GetHealth() + hp); }
    public bool IsDead() => m_dead;
    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
        m_onLevelSet?.Invoke(level);
    }
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner();
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public virtual Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : GetEyePoint();
    /// <summary>
    /// The radius and height are fixed at 0.5 and 1.8 in this stub. Valheim reads them from the
    /// character's capsule collider, so creatures of every size report the same values here.
    /// </summary>
    public float GetRadius() => 0.5f;
    public float GetHeight() => 1.8f;
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    public Quaternion GetLookYaw() => Quaternion.Euler(0f, Quaternion.LookRotation(m_lookDir).eulerAngles.y, 0f);
    public void SetRun(bool run) { m_run = run; }
    public void SetWalk(bool walk) { m_walk = walk; }
    public bool IsRunning() => m_run;
    public bool IsOnGround() => !m_flying && !m_inAir && !m_swimming;
    public bool IsFlying() => m_flying;
    public bool IsSwimming() => m_swimming;
    public bool InWater() => GetLiquidLevel() > transform.position.y;
    public float GetLiquidLevel() => Floating.GetLiquidLevel(transform.position);
    public bool IsCrouching() => false;
    public bool IsEncumbered() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InAttack() => false;
    protected bool m_blocking;
    public virtual bool IsBlocking() => false;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual bool IsTeleporting() => false;
    public bool InInterior() => transform.position.y > 3000f;
    public float GetStealthFactor() => 0.5f;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / Mathf.Max(1f, GetMaxHealth() * m_staggerDamageFactor));
    public Ship GetStandingOnShip() => m_standingOnShip;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Lerp(0.4f, 1f, GetSkillFactor(skill));
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool debug = false) { }
    /// <summary>
    /// Does nothing in this stub. Valheim's Jump pushes the rigidbody up by the jump force when the
    /// character can jump and uses jump stamina, so the jump fields above are never read here.
    /// </summary>
    public void Jump(bool force = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceJump(Vector3 vel, bool effects = true) { m_currentVel = vel; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() => m_staggerTimer > 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection) { m_staggerTimer = 1f; m_staggerDamage = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (m_staggerDamageFactor <= 0f && !IsPlayer()) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * Mathf.Max(0.0001f, m_staggerDamageFactor)) Stagger(forceDirection);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public virtual HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        RPC_Damage(0L, hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || GetHealth() <= 0f) return;
        Character attacker = hit.GetAttacker();
        m_lastHit = hit;
        if (hit.m_hitType == HitData.HitType.Undefined) hit.m_hitType = attacker == null ? HitData.HitType.Undefined : attacker.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        if (this is Humanoid h && h.BlockAttack(hit, attacker)) return;
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(((Player)this).GetBodyArmor());
        AddStaggerDamage(hit.m_damage.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        ApplyPushback(hit);
        ApplyDamage(hit, true, true, mod);
        if (!m_dead) OnDamaged(hit);
    }
    public virtual void OnDamaged(HitData hit) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead) return;
        m_seman.OnDamaged(hit, hit.GetAttacker());
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        float health = GetHealth() - total;
        m_currentHealth = Mathf.Max(0f, health);
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("health", m_currentHealth);
        if (m_baseAI != null) m_baseAI.OnDamaged(total, hit.GetAttacker());
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (m_currentHealth <= 0f) OnDeath();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        m_onDeath?.Invoke();
        if (!IsPlayer())
        {
            if (m_nview != null && m_nview.GetZDO() != null && ZNetScene.instance != null) m_nview.Destroy();
            else UnityEngine.Object.Destroy(gameObject);
        }
    }
}

public partial class Humanoid
{
    [Serializable]
    public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    [Serializable]
    public class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }

    public float m_equipStaminaDrain = 10f;
    public float m_blockStaminaDrain = 25f;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop.ItemData m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    public EffectList m_perfectBlockEffect = new EffectList();

    [NonSerialized] protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] protected ItemDrop.ItemData m_rightItem;
    [NonSerialized] protected ItemDrop.ItemData m_leftItem;
    [NonSerialized] protected ItemDrop.ItemData m_chestItem;
    [NonSerialized] protected ItemDrop.ItemData m_legItem;
    [NonSerialized] protected ItemDrop.ItemData m_ammoItem;
    [NonSerialized] protected ItemDrop.ItemData m_helmetItem;
    [NonSerialized] protected ItemDrop.ItemData m_shoulderItem;
    [NonSerialized] protected ItemDrop.ItemData m_utilityItem;
    [NonSerialized] protected ItemDrop.ItemData m_trinketItem;
    [NonSerialized] protected ItemDrop.ItemData m_hiddenRightItem;
    [NonSerialized] protected ItemDrop.ItemData m_hiddenLeftItem;
    [NonSerialized] protected Attack m_currentAttack;
    [NonSerialized] protected VisEquipment m_visEquipment;
    [NonSerialized] private bool m_defaultItemsGiven;
    [NonSerialized] private int m_seed;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnInventoryChanged));
    }
    public virtual void Start()
    {
        if (!IsPlayer() && !m_defaultItemsGiven) { m_defaultItemsGiven = true; GiveDefaultItems(); }
    }
    public virtual void OnInventoryChanged() { }
    public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        foreach (GameObject go in m_defaultItems) GiveDefaultItem(go);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0) foreach (GameObject go in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(go);
        foreach (RandomItem r in m_randomItems) if (UnityEngine.Random.value < r.m_chance) GiveDefaultItem(r.m_prefab);
    }
    private void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_inventory.AddItem(prefab, 1)) return;
        ItemDrop.ItemData item = m_inventory.GetAllItems()[m_inventory.GetAllItems().Count - 1];
        if (item != null && item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) EquipItem(item, false);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupEquipment() { }
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon;
    }
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_ammoItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        if (!m_inventory.ContainsItem(item) && IsPlayer()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && (m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)) UnequipItem(m_rightItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && (m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)) UnequipItem(m_leftItem, false);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        m_inventory.Changed();
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
        m_inventory.Changed();
    }
    public void UnequipAllItems()
    {
        foreach (var i in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) UnequipItem(i, false);
    }
    public bool EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        foreach (var i in m_inventory.GetAllItems()) if (i.IsWeapon()) return EquipItem(i, true) || IsItemEquiped(i);
        return false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null) { m_hiddenRightItem = m_rightItem; UnequipItem(m_rightItem, false); }
        if (!onlyRightHand && m_leftItem != null) { m_hiddenLeftItem = m_leftItem; UnequipItem(m_leftItem, false); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_hiddenRightItem != null) { EquipItem(m_hiddenRightItem, false); m_hiddenRightItem = null; }
        if (!onlyRightHand && m_hiddenLeftItem != null) { EquipItem(m_hiddenLeftItem, false); m_hiddenLeftItem = null; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null) return false;
        float since = Time.time - weapon.m_lastAttackTime;
        weapon.m_lastAttackTime = Time.time;
        m_currentAttack = attack;
        if (!attack.Start(this, m_body, null, GetComponent<CharacterAnimEvent>(), m_visEquipment, weapon, since < 2f ? m_previousAttack : null, since, 0f)) { m_currentAttack = null; return false; }
        m_previousAttack = attack;
        return true;
    }
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.fixedDeltaTime);
        if (m_currentAttack.IsDone()) m_currentAttack = null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // In this stub any hit on a Player with m_blocking set is fully blocked for the flat block
        // stamina cost. Valheim also checks that the hit comes from in front and that enough
        // stamina is left. It lets the part of the damage above the shield's block power through.
        if (!(this is Player p) || !m_blocking) return false;
        float use = m_blockStaminaDrain;
        m_seman.ModifyBlockStaminaUsage(m_blockStaminaDrain, ref use);
        p.UseStamina(use);
        p.RaiseSkill(Skills.SkillType.Blocking);
        return true;
    }
    /// <summary>
    /// Always false here, even while m_blocking is set. In Valheim this reports an active block, so
    /// code that asks whether a humanoid is blocking never sees one in this stub.
    /// </summary>
    public override bool IsBlocking() => false;
    public Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null || IsTeleporting()) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        item.m_pickedUp = true;
        bool added = m_inventory.AddItem(item);
        if (!added) return false;
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null && ZNetScene.instance != null) nv.Destroy(); else UnityEngine.Object.Destroy(go);
        if (IsPlayer()) ((Player)this).ShowPickupMessage(item, item.m_stack);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (amount >= item.m_stack) inventory.RemoveItem(item); else inventory.RemoveItem(item, amount);
        return drop != null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (this is Player p) p.ConsumeItem(inventory, item);
            else if (item.m_shared.m_consumeStatusEffect != null) { m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true); inventory.RemoveOneItem(item); }
            return;
        }
        if (IsItemEquiped(item)) UnequipItem(item, true); else EquipItem(item, true);
    }
    public override HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = base.GetDamageModifiers(weakspot);
        foreach (var i in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (i != null) mods.Apply(i.m_shared.m_damageModifiers);
        return mods;
    }
    public float GetBodyArmor()
    {
        float a = 0f;
        foreach (var i in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (i != null) a += i.GetArmor();
        return a;
    }
}
