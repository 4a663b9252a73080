// Stand-in for Valheim's creature parts (assembly_valheim: BaseAI, MonsterAI, AnimalAI, Tameable, Procreation,
// CharacterDrop, CharacterAnimEvent, VisEquipment, FootStep, LevelEffects, Ragdoll, WeakSpot, NpcTalk, Gibber,
// RandomFlyingBird, Fish, FishingFloat, Leviathan): members the mod uses. The AI picks the nearest enemy and walks to
// it; drops are really spawned on death.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI
{
    public static readonly List<BaseAI> s_instances = new List<BaseAI>();
    private static int m_viewBlockMask = 1;
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public bool m_serpentMovement;
    public float m_serpentTurnRadius = 20f;
    public float m_jumpInterval;
    public float m_randomCircleInterval = 2f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_randomFly;
    public float m_chanceToTakeoff = 1f;
    public float m_chanceToLand = 1f;
    public float m_groundDuration = 10f;
    public float m_airDuration = 10f;
    public float m_maxLandAltitude = 5f;
    public float m_takeoffTime = 5f;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_avoidLava = true;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";
    public float m_fleeRange = 25f;
    public float m_fleeAngle = 45f;
    public float m_fleeInterval = 2f;
    [NonSerialized] protected Character m_character;
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] protected bool m_alerted;
    [NonSerialized] protected bool m_huntPlayer;
    [NonSerialized] protected Vector3 m_patrolPoint;
    [NonSerialized] protected bool m_patrol;
    [NonSerialized] protected Vector3 m_spawnPoint;
    [NonSerialized] protected float m_timeSinceHurt = 99999f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }
    public virtual void OnDestroy() { s_instances.Remove(this); }
    public static List<BaseAI> GetAllInstances() => s_instances;
    public virtual void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead()) return;
        m_timeSinceHurt += Time.fixedDeltaTime;
        UpdateAI(Time.fixedDeltaTime);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) => m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner();
    public virtual void OnDamaged(float damage, Character attacker) { m_timeSinceHurt = 0f; Alert(); }
    public Character GetCharacter() => m_character;
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (a.IsTamed() && b.IsTamed()) return false;
        if (a.IsTamed()) fa = Character.Faction.Players;
        if (b.IsTamed()) fb = Character.Faction.Players;
        if (fa == fb) return false;
        bool aFriendly = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned || fa == Character.Faction.Dverger || fa == Character.Faction.AnimalsVeg;
        bool bFriendly = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned || fb == Character.Faction.Dverger || fb == Character.Faction.AnimalsVeg;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.Boss || fb == Character.Faction.Boss) return true;
        return aFriendly != bFriendly;
    }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public bool HuntPlayer() => m_huntPlayer;
    public void Alert() { if (!m_alerted) SetAlerted(true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetAlerted(bool alert) { m_alerted = alert; }
    public bool IsAlerted() => m_alerted;
    public void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }
    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null) return;
        dir.y = 0f;
        m_character.SetMoveDir(dir.normalized);
        m_character.SetRun(run);
        if (dir.sqrMagnitude > 0f) m_character.SetLookDir(dir.normalized);
    }
    public void LookTowards(Vector3 dir) { if (m_character != null) m_character.SetLookDir(dir); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position; d.y = 0f;
        if (d.magnitude <= Mathf.Max(dist, 0.5f)) { StopMoving(); return true; }
        MoveTowards(d, run);
        return false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run) { MoveTo(dt, point, distance, run); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IdleMovement(float dt)
    {
        Vector3 center = m_patrol ? m_patrolPoint : m_spawnPoint;
        RandomMovementArroundPoint(dt, center, m_randomMoveRange, false);
    }
    public void SetPatrolPoint() { m_patrol = true; m_patrolPoint = transform.position; Zdo()?.Set(ZDOVars.s_patrol, true); Zdo()?.Set(ZDOVars.s_patrolPoint, m_patrolPoint); }
    public void ResetPatrolPoint() { m_patrol = false; Zdo()?.Set(ZDOVars.s_patrol, false); }
    private ZDO Zdo() => m_nview != null ? m_nview.GetZDO() : null; // the patrol is kept in the creature's data, as in the game
    /// <summary>
    /// This stub checks only the distance against m_viewRange. The game also applies the view angle
    /// and a line-of-sight test, so here a target behind a wall or behind the creature still counts
    /// as seen.
    /// </summary>
    public bool CanSeeTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;
    public bool CanHearTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    public bool IsSleeping() => false;
    public bool HaveTarget() => false;
    public virtual Character GetTargetCreature() => null;
    public float GetTimeSinceHurt() => m_timeSinceHurt;
}

public partial class MonsterAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeUnreachableSinceAttacking = 30f;
    public float m_fleeUnreachableSinceHurt = 20f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;
    public bool m_fleeInLava = true;
    public bool m_circulateWhileCharging;
    public bool m_circulateWhileChargingFlying;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public int m_privateAreaTriggerTreshold = 4;
    public float m_interceptTimeMax;
    public float m_interceptTimeMin;
    public float m_maxChaseDistance;
    public float m_minAttackInterval;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public bool m_noiseWakeup;
    public float m_maxNoiseWakeupRange = 50f;
    public EffectList m_wakeupEffects = new EffectList();
    public float m_wakeUpDelayMin;
    public float m_wakeUpDelayMax;
    public bool m_avoidLand;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public Action<ItemDrop> m_onConsumedItem;
    public bool m_aggravatable;
    public bool m_passiveAggresive;
    [NonSerialized] protected Character m_targetCreature;
    [NonSerialized] protected StaticTarget m_targetStatic;
    [NonSerialized] protected GameObject m_follow;
    [NonSerialized] protected float m_updateTargetTimer;
    [NonSerialized] protected float m_updateWeaponTimer;
    [NonSerialized] protected bool m_despawnInDay;
    [NonSerialized] protected bool m_eventCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake() { base.Awake(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Humanoid h = m_character as Humanoid;
        if (h != null && UpdateConsumeItem(h, dt)) return true;
        if (h != null) UpdateTarget(h, dt, out bool canHear, out bool canSee);
        if (m_targetCreature != null && (m_targetCreature.IsDead() || m_targetCreature == null)) m_targetCreature = null;
        if (m_targetCreature != null && m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth && m_timeSinceHurt < m_fleeTimeSinceHurt)
        { Flee(dt, m_targetCreature.transform.position); return true; }
        if (m_targetCreature != null)
        {
            Vector3 d = m_targetCreature.transform.position - transform.position;
            ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            if (d.magnitude > range) MoveTowards(d, true);
            else { StopMoving(); LookTowards(d); if (h != null && Time.time - (weapon?.m_lastAttackTime ?? 0f) > (weapon?.m_shared.m_aiAttackInterval ?? 2f)) h.StartAttack(m_targetCreature, false); }
            return true;
        }
        if (m_follow != null) { MoveTo(dt, m_follow.transform.position, 3f, Vector3.Distance(m_follow.transform.position, transform.position) > 10f); return true; }
        IdleMovement(dt);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character best = null; float bd = m_viewRange;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == m_character || c.IsDead() || !IsEnemy(c)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < bd) { bd = d; best = c; }
            }
            // The nearest enemy it sees is its target; seen within its alert range, it is alerted too.
            if (best != null) { m_targetCreature = best; if (bd < m_alertRange) Alert(); }
        }
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetAlerted(bool alert) { base.SetAlerted(alert); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null && IsEnemy(attacker)) m_targetCreature = attacker;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Wakeup() { m_sleeping = false; }
    public override Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character attacker) { m_targetCreature = attacker; }
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }
    public bool DespawnInDay() => m_despawnInDay;
    public void SetEventCreature(bool despawn) { m_eventCreature = despawn; }
    public bool IsEventCreature() => m_eventCreature;
    public new bool IsSleeping() => m_sleeping;
}

public partial class AnimalAI
{
    public float m_timeToSafe = 4f;
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        IdleMovement(dt);
        return true;
    }
}

public partial class Tameable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public bool m_commandable;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public bool m_dropSaddleOnDeath = true;
    [NonSerialized] private Character m_character;
    [NonSerialized] private float m_fedTimer = -1f;
    public virtual void Awake()
    {
        m_character = GetComponent<Character>(); if (m_startsTamed && m_character != null) m_character.SetTamed(true);
        // The saddle is shown when the beast's data says it has one, and on the "SetSaddle" call, as in the game.
        var nview = GetComponent<ZNetView>();
        if (nview == null || m_saddle == null) return;
        nview.Register<bool>("SetSaddle", (sender, on) => m_saddle.gameObject.SetActive(on));
        if (nview.GetZDO() != null && nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)) m_saddle.gameObject.SetActive(true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_character != null ? m_character.GetHoverName() : "";
    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_character != null && m_character.IsTamed();
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry() => m_fedTimer < Time.time;
    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();
    public void OnConsumedItem(ItemDrop item) { m_fedTimer = Time.time + m_fedDuration; }
}

public partial class Procreation { public float m_updateInterval = 10f; public float m_totalCheckRange = 10f; public int m_maxCreatures = 4; public GameObject m_offspring; }

public partial class CharacterDrop
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }
    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    [NonSerialized] private bool m_dropsEnabled = true;
    [NonSerialized] private Character m_character;
    public virtual void Awake() { m_character = GetComponent<Character>(); }
    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), (m_character != null ? m_character.GetCenterPoint() : transform.position) + m_spawnOffset, 0.5f);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) n *= Mathf.Max(1, (int)Mathf.Pow(2f, level - 1));
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool dontScale = false)
    {
        foreach (var kv in drops)
        {
            if (kv.Key == null) continue;
            ItemDrop proto = kv.Key.GetComponent<ItemDrop>();
            int left = kv.Value;
            while (left > 0)
            {
                Vector3 pos = centerPos + UnityEngine.Random.insideUnitSphere * dropArea;
                GameObject go = UnityEngine.Object.Instantiate(kv.Key, pos, Quaternion.identity);
                go.SetActive(true);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                int stack = drop != null ? Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize)) : 1;
                if (drop != null) { drop.m_itemData.m_stack = stack; drop.Save(); }
                left -= stack;
            }
        }
    }
}

public partial class CharacterAnimEvent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit() { }
}

public partial class VisEquipment
{
    public SkinnedMeshRenderer m_bodyModel;
    public ZNetView m_nViewOverride;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public Material[] m_models = new Material[0];
    public bool m_isPlayer;
    public bool m_useAllTrails;
    public bool m_randomModelIndex;
    public int m_hairPrefabCount;
    public int m_beardPrefabCount;
    public Player m_playerComponent;
    public string m_hairPrefabPrefix = "";
    public string m_beardPrefabPrefix = "";
    public float m_npcHairChance;
    public float m_npcBeardChance;
    public List<MagicaCloth2.ColliderComponent> m_clothColliders = new List<MagicaCloth2.ColliderComponent>();
    [NonSerialized] private GameObject m_rightItemInstance;
    [NonSerialized] private GameObject m_leftItemInstance;
    [NonSerialized] private int m_currentRightItemHash;
    [NonSerialized] private int m_currentLeftItemHash;
    [NonSerialized] private int m_currentChestItemHash;
    [NonSerialized] private int m_currentLegItemHash;
    [NonSerialized] private int m_currentHelmetItemHash;
    [NonSerialized] private int m_currentShoulderItemHash;
    [NonSerialized] private int m_currentUtilityItemHash;
    [NonSerialized] private int m_currentHairItemHash;
    [NonSerialized] private int m_currentBeardItemHash;
    [NonSerialized] private int m_modelIndex;
    [NonSerialized] private Vector3 m_skinColor = Vector3.one;
    [NonSerialized] private Vector3 m_hairColor = Vector3.one;
    [NonSerialized] private string m_rightItem = "";
    [NonSerialized] private string m_leftItem = "";
    [NonSerialized] private string m_chestItem = "";
    [NonSerialized] private string m_legItem = "";
    [NonSerialized] private string m_helmetItem = "";
    [NonSerialized] private string m_hairItem = "";

    public int GetModelIndex() => m_modelIndex;
    public void SetModel(int index) { m_modelIndex = index; }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; }
    public void SetHairColor(Vector3 color) { m_hairColor = color; }
    public void SetRightItem(string name) { m_rightItem = name ?? ""; }
    public void SetRightItem(int hash, int variant) { m_currentRightItemHash = hash; }
    public void SetLeftItem(string name, int variant) { m_leftItem = name ?? ""; }
    public void SetChestItem(string name) { m_chestItem = name ?? ""; }
    public void SetLegItem(string name) { m_legItem = name ?? ""; }
    public void SetHelmetItem(string name) { m_helmetItem = name ?? ""; }
    public void SetHairItem(string name) { m_hairItem = name ?? ""; }
    public void SetHairItem(int hash) { m_hairItem = hash.ToString(); }
    public void SetChestItem(int hash) { m_chestItem = hash.ToString(); }
    public void SetLegItem(int hash) { m_legItem = hash.ToString(); }
    public void SetHelmetItem(int hash) { m_helmetItem = hash.ToString(); }
    /// <summary>
    /// The body is empty in this stub, so the beard is neither stored nor shown, unlike in the
    /// game.
    /// </summary>
    public void SetBeardItem(string name) { }
    public virtual void Update() { UpdateEquipmentVisuals(); }
    private static int Hash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        Humanoid h = GetComponent<Humanoid>();
        if (h == null) return;
        SetRightHandEquipped(Hash(h.RightItem));
        SetLeftHandEquipped(Hash(h.LeftItem), h.LeftItem?.m_variant ?? 0);
        m_currentChestItemHash = Wear(h, ItemDrop.ItemData.ItemType.Chest, m_currentChestItemHash, m_chestItemInstances);
        m_currentLegItemHash = Wear(h, ItemDrop.ItemData.ItemType.Legs, m_currentLegItemHash, m_legItemInstances);
        m_currentHelmetItemHash = Wear(h, ItemDrop.ItemData.ItemType.Helmet, m_currentHelmetItemHash, m_helmetItemInstances);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetRightHandEquipped(int hash) { bool changed = m_currentRightItemHash != hash; m_currentRightItemHash = hash; if (changed) { if (m_rightItemInstance != null) UnityEngine.Object.Destroy(m_rightItemInstance); m_rightItemInstance = AttachItem(hash, 0, m_rightHand); } return changed; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetLeftHandEquipped(int hash, int variant) { bool changed = m_currentLeftItemHash != hash; m_currentLeftItemHash = hash; return changed; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> AttachArmor(int itemHash, int variant = -1) => WornModels(itemHash);
}

public partial class FootStep
{
    public Transform[] m_feet = new Transform[0];
    public bool m_footlessFootsteps;
    [Flags]
    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Mud = 32, Grass = 64, GenericGround = 128, Metal = 256, Tar = 512, Ashlands = 1024, Lava = 2048, Everything = 4095 }
}
public partial class LevelEffects
{
    [Serializable]
    public class LevelSetup { public float m_scale = 1f; public float m_hue; public float m_saturation; public float m_value; public bool m_setEmissiveColor; public Color m_emissiveColor = Color.white; public GameObject m_enableObject; }
    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
}
public partial class Ragdoll { public SkinnedMeshRenderer m_mainModel; public float m_ttl = 8f; public EffectList m_removeEffect = new EffectList(); }
public partial class WeakSpot { public HitData.DamageModifiers m_damageModifiers; }
public partial class NpcTalk
{
    public string m_name = "";
    public float m_maxRange = 15f;
    public float m_greetRange = 10f;
    public float m_byeRange = 15f;
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}
public partial class Gibber
{
    public EffectList m_punchEffector = new EffectList();
    public GameObject m_gibHitMask;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}
public partial class RandomFlyingBird { public float m_flyRange = 20f; public float m_speed = 10f; }
public partial class Fish
{
    private float m_baseHookChance = 0.5f;
    public string m_name = "";
    public float m_speed = 10f;
    public EffectList m_jumpEffects = new EffectList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public FishingFloat FindFloat() => null;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
public partial class FishingFloat
{
    public float m_range = 20f;
    [NonSerialized] private Fish m_catch;
    /// <summary>
    /// Always true in this stub, whereas the game checks the float's position against the water
    /// surface.
    /// </summary>
    public bool IsInWater() => true;
    public Fish GetCatch() => m_catch;
    public void Catch(Fish fish) { m_catch = fish; }
    private static readonly List<FishingFloat> s_all = new List<FishingFloat>();
    public virtual void Awake() { s_all.Add(this); }
    public virtual void OnDestroy() { s_all.Remove(this); }
    public static List<FishingFloat> GetAllInstances() => s_all;
}
public partial class Leviathan
{
    public float m_waveScale = 0.5f;
    public EffectList m_reactionEffects = new EffectList();
    public EffectList m_leaveEffects = new EffectList();
}
public partial class FootStepCollider : MonoBehaviour { public FootStep.GroundMaterial m_material = FootStep.GroundMaterial.Default; }
