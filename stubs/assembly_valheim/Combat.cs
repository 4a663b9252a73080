// Stand-in for Valheim's combat data (assembly_valheim: HitData, Attack, Skills, SEMan, StatusEffect and SE_*,
// Recipe, EffectList, DropTable, Projectile, Aoe, ImpactEffect, DestructibleType): members the mod uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public partial class HitData
{
    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_statusEffectHash;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public float m_healthReturn;
    public float m_radius;
    [NonSerialized] public Collider m_hitCollider;
    [NonSerialized] private Character m_attackerCharacter;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }
    public Character GetAttacker() => m_attackerCharacter;
    public bool HaveAttacker() => m_attackerCharacter != null;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public float GetTotalElementalDamage() => m_damage.GetTotalElementalDamage();
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); m_pushForce *= multiplier; }
    public void ApplyArmor(float ac) { m_damage.ApplyArmor(ac); }
    public DamageModifier ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = m_damage.ApplyResistance(modifiers);
        return significantModifier;
    }
    public override string ToString() => "HitData(" + GetTotalDamage() + " " + m_hitType + ")";

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Damage = 1024, Physical = 31, Elemental = 224 }
    public enum HitType : byte
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart,
        Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean
    }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => this;
        public bool HaveDamage() => GetTotalDamage() > 0f;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier; m_pierce += o.m_pierce * multiplier;
            m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier; m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier;
            m_lightning += o.m_lightning * multiplier; m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }
        public void Modify(float m)
        {
            m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m;
            m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m;
        }
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage();
            if (total <= 0f) return;
            float after = total < ac / 2f ? total * total / (2f * ac) : total - ac;
            Modify(Mathf.Clamp01(after / total));
        }
        private static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
        public DamageModifier ApplyResistance(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt); m_slash *= Factor(mods.m_slash); m_pierce *= Factor(mods.m_pierce); m_chop *= Factor(mods.m_chop);
            m_pickaxe *= Factor(mods.m_pickaxe); m_fire *= Factor(mods.m_fire); m_frost *= Factor(mods.m_frost); m_lightning *= Factor(mods.m_lightning);
            m_poison *= Factor(mods.m_poison); m_spirit *= Factor(mods.m_spirit);
            // Always returns Normal and passes Normal out as the significant modifier. The real
            // game reports the most significant modifier it applied, so a caller that picks "weak"
            // or "resistant" hit text from this result always gets the plain case here.
            return DamageModifier.Normal;
        }
        public string GetTooltipString()
        {
            var parts = new List<string>();
            void A(string t, float v) { if (v > 0f) parts.Add(t + ": <color=orange>" + Mathf.RoundToInt(v) + "</color>"); }
            A("$inventory_damage", m_damage); A("$inventory_blunt", m_blunt); A("$inventory_slash", m_slash); A("$inventory_pierce", m_pierce);
            A("$inventory_chop", m_chop); A("$inventory_pickaxe", m_pickaxe); A("$inventory_fire", m_fire); A("$inventory_frost", m_frost);
            A("$inventory_lightning", m_lightning); A("$inventory_poison", m_poison); A("$inventory_spirit", m_spirit);
            return string.Join("\n", parts);
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifiers Clone() => this;
        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt; case DamageType.Slash: return m_slash; case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop; case DamageType.Pickaxe: return m_pickaxe; case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost; case DamageType.Lightning: return m_lightning; case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit; default: return DamageModifier.Normal;
            }
        }
        public void Apply(List<DamageModPair> mods)
        {
            if (mods == null) return;
            foreach (var p in mods)
                switch (p.m_type)
                {
                    case DamageType.Blunt: m_blunt = p.m_modifier; break; case DamageType.Slash: m_slash = p.m_modifier; break;
                    case DamageType.Pierce: m_pierce = p.m_modifier; break; case DamageType.Chop: m_chop = p.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = p.m_modifier; break; case DamageType.Fire: m_fire = p.m_modifier; break;
                    case DamageType.Frost: m_frost = p.m_modifier; break; case DamageType.Lightning: m_lightning = p.m_modifier; break;
                    case DamageType.Poison: m_poison = p.m_modifier; break; case DamageType.Spirit: m_spirit = p.m_modifier; break;
                }
        }
    }
}

[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackStartNoise = 10f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_raiseSkillAmount = 1f;
    public bool m_requiresReload;
    public string m_reloadAnimation = "";
    public float m_reloadTime = 2f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public string m_drawAnimationState = "";
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public GameObject m_spawnOnTrigger;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public float m_launchAngle;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_destroyPreviousProjectile;
    public bool m_perBurstResourceUsage;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] private bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    /// <summary>
    /// Start only sets up state and charges stamina and eitr. The real game's Start also plays the
    /// attack animation, handles reload and bow draw, and applies the chain multiplier; none of
    /// that happens here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character; m_weapon = weapon; m_done = false; m_time = 0f; m_triggered = false;
        m_currentAttackCainLevel = previousAttack != null && m_attackChainLevels > 1 ? (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
        if (character is Player p && m_attackStamina > 0f)
        {
            float stamina = m_attackStamina;
            character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref stamina);
            if (!p.HaveStamina(stamina)) return false;
            p.UseStamina(stamina);
        }
        if (character is Player user) user.UseEitr(GetAttackEitr(character, weapon));
        return true;
    }
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_triggered;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        m_time += dt;
        // The hit fires at a fixed 0.3 s and the attack ends at 0.6 s. The real game fires
        // OnAttackTrigger from an animation event and ends when the animation finishes, so attack
        // timing here does not follow any animation.
        if (!m_triggered && m_time >= 0.3f) { m_triggered = true; OnAttackTrigger(); }
        if (m_triggered && m_time >= 0.6f) m_done = true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) { FireProjectiles(); return; }
        DoMeleeAttack();
    }
    private void FireProjectiles()
    {
        if (m_character == null || m_attackProjectile == null) return;
        m_projectileBurstsFired++;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        // All projectiles for every burst spawn at once, from one point, in one direction. The
        // real game spaces bursts by m_burstInterval and spreads shots by the accuracy and
        // launch-angle settings; those fields are not read here.
        for (int i = 0; i < Mathf.Max(1, m_projectiles) * Mathf.Max(1, m_projectileBursts); i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.LookRotation(aimDir));
            go.SetActive(true);
            HitData hit = new HitData { m_damage = m_weapon != null ? m_weapon.GetDamage() : default, m_pushForce = m_weapon != null ? m_weapon.m_shared.m_attackForce : 0f, m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None };
            hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
            hit.SetAttacker(m_character);
            IProjectile proj = go.GetComponent<IProjectile>();
            proj?.Setup(m_character, aimDir * m_projectileVel, m_attackHitNoise, hit, m_weapon, null);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        if (m_character == null || m_weapon == null) return;
        Vector3 origin = m_character.transform.position;
        // Every live enemy within m_attackRange plus its radius is hit, in any direction. The real
        // game finds targets by casting along the swing, using m_attackAngle, height and ray
        // width, and also hits terrain and objects that are not characters.
        foreach (Character c in Character.GetAllCharacters().ToList())
        {
            if (c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
            if (Vector3.Distance(c.transform.position, origin) > m_attackRange + c.GetRadius()) continue;
            HitData hit = new HitData();
            hit.m_damage = m_weapon.GetDamage();
            hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = (c.transform.position - origin).normalized;
            hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(m_character);
            c.Damage(hit);
            m_character.RaiseSkill(hit.m_skill, m_raiseSkillAmount);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLevelDamageFactor() => m_character != null ? 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f : 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character != null ? m_character.GetEyePoint() : Vector3.zero;
        aimDir = m_character != null ? m_character.GetLookDir() : Vector3.forward;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr() => m_attackEitr;
    public bool IsDone() => m_done;
    public void Abort() { m_done = true; }
    public void Stop() { m_done = true; }
}

public partial class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102,
        Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999
    }
    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }
    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
            if (m_accumulator < need) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / (Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f));
    }
    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.25f;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    [NonSerialized] public Player m_player;

    public virtual void Awake() { m_player = GetComponent<Player>(); }
    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill s)) return s;
        SkillDef def = m_skills.FirstOrDefault(d => d.m_skill == type) ?? new SkillDef { m_skill = type };
        s = new Skill(def);
        m_skillData[type] = s;
        return s;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill s = GetSkill(skillType);
        if (s.Raise(factor) && m_player != null)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)s.m_level, 0, s.m_info.m_icon);
    }
    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (t.ToString().Equals(name, StringComparison.OrdinalIgnoreCase)) { Skill s = GetSkill(t); s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f); }
    }
    public void CheatResetSkill(string name)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (t.ToString().Equals(name, StringComparison.OrdinalIgnoreCase)) GetSkill(t).m_level = 0f;
    }
    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
}

public partial class SEMan
{
    public static readonly int s_statusEffectRested = Hash("Rested");
    public static readonly int s_statusEffectEncumbered = Hash("Encumbered");
    public static readonly int s_statusEffectSoftDeath = Hash("SoftDeath");
    public static readonly int s_statusEffectWet = Hash("Wet");
    public static readonly int s_statusEffectShelter = Hash("Shelter");
    public static readonly int s_statusEffectCampFire = Hash("CampFire");
    public static readonly int s_statusEffectResting = Hash("Resting");
    public static readonly int s_statusEffectCold = Hash("Cold");
    public static readonly int s_statusEffectFreezing = Hash("Freezing");
    public static readonly int s_statusEffectBurning = Hash("Burning");
    public static readonly int s_statusEffectFrost = Hash("Frost");
    public static readonly int s_statusEffectLightning = Hash("Lightning");
    public static readonly int s_statusEffectPoison = Hash("Poison");
    public static readonly int s_statusEffectSmoked = Hash("Smoked");
    public static readonly int s_statusEffectSpirit = Hash("Spirit");
    public static readonly int s_statusEffectTared = Hash("Tared");

    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }
    internal static int Hash(string s)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2) { a = ((a << 5) + a) ^ s[i]; if (i == s.Length - 1 || s[i + 1] == '\0') break; b = ((b << 5) + b) ^ s[i + 1]; }
            return a + b * 1566083941;
        }
    }
    /// <summary>
    /// itemLevel and skillLevel are ignored, and CanAdd is never consulted. The real game passes
    /// the levels to SetLevel on the new effect and refuses effects whose CanAdd returns false.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long attackerID = 0L)
    {
        if (nameHash == 0) return null;
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        StatusEffect proto = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return proto == null ? null : AddStatusEffect(proto, resetTime, itemLevel, skillLevel);
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }
    public void RemoveAllStatusEffects(bool quiet = false) { foreach (var se in m_statusEffects.ToList()) RemoveStatusEffect(se, quiet); }
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => m_statusEffects.Any(s => s != null && s.name == name);
    public bool HaveStatusEffectCategory(string cat) => m_statusEffects.Any(s => s != null && s.m_category == cat);
    public StatusEffect GetStatusEffect(StatusEffect se) => se == null ? null : GetStatusEffect(se.NameHash());
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void GetHUDStatusEffects(List<StatusEffect> effects) { foreach (var s in m_statusEffects) if (s != null && s.m_icon != null) effects.Add(s); }
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects.ToList()) se.OnDamaged(hit, attacker); }
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref modifiers); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { }
}

public partial class StatusEffect
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_cooldownIcon;
    public string m_tooltip = "";
    public string m_repeatMessage = "";
    public MessageHud.MessageType m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public float m_repeatInterval;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_cooldown;
    public string m_activationAnimation = "gpower";
    [NonSerialized] public Character m_character;
    [NonSerialized] public float m_time;
    [NonSerialized] public bool m_isNew = true;
    private int m_nameHash;

    public int NameHash() { if (m_nameHash == 0) m_nameHash = SEMan.Hash(name); return m_nameHash; }
    public StatusEffect Clone() { StatusEffect c = (StatusEffect)MemberwiseClone(); c.name = name; c.m_nameHash = 0; return c; }
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    /// <summary>
    /// Does nothing. In the real game, stopping an effect shows m_stopMessage and plays
    /// m_stopEffects.
    /// </summary>
    public virtual void Stop() { }
    public virtual void ResetTime() { m_time = 0f; }
    public float GetRemaningTime() => m_ttl - m_time;
    public float GetDuration() => m_time;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => m_ttl > 0f ? StatusEffect.GetTimeString(m_ttl - m_time) : "";
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int m = Mathf.FloorToInt(time / 60f), s = Mathf.FloorToInt(time % 60f);
        return m > 0 || alwaysShowMinutes ? m + ":" + s.ToString("00") : s.ToString();
    }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual bool CanAdd(Character character) => true;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public Character GetCharacter() => m_character;
}

public partial class SE_Stats
{
    public float m_tickInterval;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthPerTick;
    public float m_healthOverTime;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_healthRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_adrenalineModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_damageModifier = 1f;
    public Skills.SkillType m_modifyAttackSkill;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public float m_swimStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_stealthModifier;
    public float m_noiseModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public override void ModifySkillLevel(Skills.SkillType skill, ref float value)
    {
        // Only m_skillLevel and m_skillLevelModifier are applied. The real game also adds
        // m_skillLevelModifier2 for m_skillLevel2, and ModifyAttack there also applies
        // m_percentigeDamageModifiers.
        if (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill) value += m_skillLevelModifier;
    }
    public override void OnDamaged(HitData hit, Character attacker) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetTooltipString() => m_tooltip;
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * m_speedModifier; }
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill) hitData.m_damage.Modify(m_damageModifier);
    }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { modifiers.Apply(m_mods); }
}

public partial class SE_Poison
{
    public float m_damageInterval = 1f;
    public float m_baseTTL = 2f;
    public float m_TTLPerDamagePlayer = 2f;
    public float m_TTLPerDamage = 2f;
    public float m_TTLPower = 0.5f;
    private float m_timer;
    private float m_damageLeft;
    private float m_damagePerHit;
    public override void Setup(Character character) { base.Setup(character); }
    public void AddDamage(float damage)
    {
        // Always uses m_TTLPerDamage. The real game uses m_TTLPerDamagePlayer when the target is a
        // player. For example, 10 damage with the defaults gives a ttl of 2 + (10·2)^0.5 ≈ 6.47 s,
        // which is 7 hits of about 1.43 each.
        m_ttl = m_baseTTL + Mathf.Pow(damage * m_TTLPerDamage, m_TTLPower);
        int hits = Mathf.Max(1, Mathf.CeilToInt(m_ttl / m_damageInterval));
        m_damageLeft = damage; m_damagePerHit = damage / hits; m_time = 0f;
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_damageLeft <= 0f || m_character == null) return;
        m_timer = m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage.m_poison = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= hit.m_damage.m_poison;
        hit.m_point = m_character.GetCenterPoint();
        hit.m_hitType = HitData.HitType.Poisoned;
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

public partial class SE_Burning
{
    public float m_damageInterval = 1f;
    private float m_timer;
    private float m_totalDamage;
    private HitData.DamageTypes m_damage;
    public bool AddFireDamage(float damage)
    {
        m_totalDamage = Mathf.Max(m_totalDamage, damage);
        int hits = Mathf.Max(1, Mathf.CeilToInt(m_ttl / m_damageInterval));
        m_damage.m_fire = m_totalDamage / hits;
        ResetTime();
        return m_totalDamage > 0f;
    }
    public bool AddSpiritDamage(float damage)
    {
        int hits = Mathf.Max(1, Mathf.CeilToInt(m_ttl / m_damageInterval));
        m_damage.m_spirit = damage / hits;
        ResetTime();
        return damage > 0f;
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_character == null) return;
        m_timer = m_damageInterval;
        HitData hit = new HitData { m_damage = m_damage, m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

public partial class SE_Frost
{
    public float m_freezeTimeEnemy = 10f;
    public float m_freezeTimePlayer = 10f;
    public float m_minSpeedFactor = 0.1f;
    public List<float> m_frostSlowMultipliers = new List<float>();
    public override void Setup(Character character) { base.Setup(character); }
    /// <summary>
    /// The damage value is ignored and only the timer restarts. The real game sets the ttl from
    /// m_freezeTimePlayer or m_freezeTimeEnemy.
    /// </summary>
    public void AddDamage(float damage) { ResetTime(); }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        float f = m_ttl > 0f ? Mathf.Clamp01(m_time / m_ttl) : 1f;
        speed *= Mathf.Lerp(m_minSpeedFactor, 1f, f);
    }
}

public partial class SE_Harpooned
{
    public float m_minForce = 2f;
    public float m_maxForce = 10f;
    public float m_minDistance = 6f;
    public float m_maxDistance = 30f;
    public float m_staminaDrain = 10f;
    public float m_staminaDrainInterval = 0.1f;
    public float m_maxMass = 50f;
    public float m_maxLineSlack = 0.3f;
    public bool m_broken;
    public Character m_attacker;
}

public partial class SE_Finder
{
    public EffectList m_pingEffectNear = new EffectList();
    public EffectList m_pingEffectMed = new EffectList();
    public EffectList m_pingEffectFar = new EffectList();
    public float m_closerTriggerDistance = 2f;
    public float m_furtherTriggerDistance = 4f;
    public float m_closeFrequency = 1f;
    public float m_distantFrequency = 5f;
}

public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation != null ? m_craftingStation : m_repairStation;
    /// <summary>
    /// need is always 0 and singleReqItem always null, and quality is ignored. The real game works
    /// these out from the recipe's requirements, including the one-ingredient case.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0; singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// Only position, rotation, variant filtering and parenting are applied. scale,
    /// m_randomRotation, m_follow, m_childTransform and the inherit flags are ignored, and nothing
    /// is networked, unlike the real game.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID attacker = default)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }
    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab != null);
}

[Serializable]
public partial class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    public DropTable Clone() { DropTable c = (DropTable)MemberwiseClone(); c.m_drops = new List<DropData>(m_drops); return c; }
    public bool IsEmpty() => m_drops.Count == 0;
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        var pool = new List<DropData>(m_drops);
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            float total = pool.Sum(d => d.m_weight), pick = UnityEngine.Random.Range(0f, total);
            DropData chosen = pool[pool.Count - 1];
            foreach (var d in pool) { pick -= d.m_weight; if (pick <= 0f) { chosen = d; break; } }
            int stack = Mathf.Max(1, UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1));
            for (int k = 0; k < stack; k++) list.Add(chosen.m_item);
            if (m_oneOfEach) pool.Remove(chosen);
        }
        return list;
    }
}

public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public partial class Projectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_canHitWater;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public bool m_stayAfterHitStatic;
    public float m_stayTTL = 1f;
    public bool m_bounce;
    public int m_maxBounces = 99;
    public float m_minBounceVel = 0.25f;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount = 1;
    public bool m_projectileReturn;
    public bool m_stayAfterHitDynamic;
    public bool m_attachToRigidBody;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public Action<Collider, Vector3, bool> m_onHit;
    [NonSerialized] public Character m_owner;
    [NonSerialized] public Vector3 m_vel;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public ItemDrop.ItemData m_ammo;
    [NonSerialized] public HitData m_originalHitData;
    private bool m_didHit;
    private GameObject m_attachParent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_weapon = item; m_ammo = ammo; m_originalHitData = hitData;
        if (hitData != null) { m_damage = hitData.m_damage; m_attackForce = hitData.m_pushForce; }
    }
    /// <summary>
    /// Always empty. The real game builds a tooltip from the projectile's damage and effects.
    /// </summary>
    public string GetTooltipString(int itemQuality) => "";
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        IDestructible d = collider.gameObject.GetComponentInParent<IDestructible>();
        return d is Component c ? c.gameObject : collider.gameObject;
    }
}

public partial class Aoe
{
    public HitData.DamageTypes m_damage;
    public bool m_useAttackSettings = true;
    public bool m_attachToCaster;
    public bool m_useTriggers;
    public float m_attackForce;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public EffectList m_hitEffects = new EffectList();
    [NonSerialized] public Character m_owner;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_attackHit = hitData;
        if (hitData != null && m_useAttackSettings) m_damage = hitData.m_damage;
    }
    public string GetTooltipString(int itemQuality) => "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject go = Projectile.FindHitObject(collider);
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target == null || (go == (m_owner != null ? m_owner.gameObject : null) && !m_hitOwner)) return false;
        HitData hit = m_attackHit != null ? m_attackHit.Clone() : new HitData();
        hit.m_damage = m_damage; hit.m_point = hitPoint; hit.m_dir = (hitPoint - transform.position).normalized; hit.m_pushForce = m_attackForce;
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        return true;
    }
}

public partial class ImpactEffect
{
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyEffect = new EffectList();
    public float m_hitDestroyChance;
    public float m_minVelocity;
    public float m_maxVelocity;
    public bool m_damageToSelf;
    public bool m_damagePlayers = true;
    public bool m_damageFish;
    public int m_toolTier;
    public HitData.DamageTypes m_damages;
    public LayerMask m_triggerMask;
    public float m_interval = 0.5f;
    public HitData.HitType m_hitType = HitData.HitType.Impact;
}
