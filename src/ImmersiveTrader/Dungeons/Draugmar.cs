/*
 * Builds a boss prefab from the skeleton when the scene is set up, and then runs the boss's two
 * specials in play. Register clones the skeleton's sword and mace as new items and copies the
 * skeleton itself. It swaps some of the animator's clips for clips from a bundle and stores the
 * new prefabs in the scene's prefab tables. On each boss, FixedUpdate runs Tick only on the
 * network owner, and Tick starts a leap (mode 1) or a fire-orb charge (mode 2) according to
 * cooldowns and distance. OnLeap and OnCharge then move each special on by step number, sharing
 * mode, dashing, launched and the orb clocks with Tick. Update draws the orbs and the crouch ring
 * without an owner check, and AiPatch halts MonsterAI.UpdateAI for a boss while Scripted is set.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Dungeons;

// A boss built from the game's skeleton. It wears the warrior skin, carries its own sword
// and mace, and has two scripted specials: a leap with a ground slam, and a charge of
// fire orbs that are thrown at the target one after another.
public sealed class Draugmar : MonoBehaviour
{
    /// <summary>
    /// The prefab is stored under the stable hash of this name, so looking it up by name finds it.
    /// </summary>
    internal const string PrefabName = "ITD_CryptWarden_Draugmar";
    internal const string SwordItem = "ITD_DraugmarSword";
    internal const string MaceItem = "ITD_DraugmarMace";
    /// <summary>
    /// The number of fire orbs. They sit 360/8 = 45 degrees apart in OrbPos, and both MakeOrbs and
    /// the throw loop in Tick count up to it.
    /// </summary>
    internal const int Balls = 8;
    /// <summary>
    /// For the first 1.5 s after the orbs appear they make exactly one full turn. After that they
    /// keep turning at 110 degrees per second.
    /// </summary>
    private const float CircleTime = 1.5f;
    /// <summary>
    /// Orb i starts rising i * 0.15 s after the rise begins and takes 0.7 s to finish. The eighth
    /// orb (i = 7) therefore finishes 1.05 + 0.7 = 1.75 s after the rise starts.
    /// </summary>
    private const float RiseGap = 0.15f;
    private const float RiseTime = 0.7f;
    /// <summary>
    /// Orb i is thrown FireLead + i * FireGap after firing starts. Orb 0 goes at 0.1 s and orb 7 at
    /// 0.1 + 7 * 0.2 = 1.5 s. Tick and Update both use this same schedule.
    /// </summary>
    private const float FireLead = 0.1f;
    private const float FireGap = 0.2f;
    /// <summary>
    /// The eased move reaches its end in 0.32 s. Tick still keeps dashing set until 0.72 s, so the
    /// collider stays a trigger for a short time after the boss arrives.
    /// </summary>
    private const float DashTime = 0.32f;

    internal static GameObject SwordPrefab;
    internal static GameObject MacePrefab;

    private static readonly Color Red = new Color(1f, 0.1f, 0.06f, 0.95f);
    /// <summary>
    /// Every Awake adds the boss here and OnDestroy removes it. AiPatch searches this list on each
    /// AI update.
    /// </summary>
    internal static readonly List<Draugmar> Active = new List<Draugmar>();

    private Character character;
    private MonsterAI ai;
    private ZNetView nview;
    private ZSyncAnimation zanim;
    private Rigidbody body;
    private CapsuleCollider capsule;
    private DonorRig donor;
    /// <summary>
    /// While this is true, AiPatch skips this boss's MonsterAI update, so the special owns the
    /// movement.
    /// </summary>
    internal bool Scripted;
    /// <summary>
    /// Zero means the timers have not been set yet. Tick sets them on its first call.
    /// </summary>
    private float nextLeap;
    private float nextCharge;
    private float modeStart;
    /// <summary>
    /// 0 means no special is running, 1 is the leap and 2 is the charge.
    /// </summary>
    private int mode;
    private Character target;
    private bool dashing;
    private float dashStart;
    private Vector3 dashFrom;
    private Vector3 dashTo;
    private int launched;
    private LineRenderer crouchRing;
    private TrailRenderer trail;
    /// <summary>
    /// Awake replaces this with DonorRig.Stand when that component is present. The value scales the
    /// collider, the trail and the orb orbit.
    /// </summary>
    private float height = 3.5f;
    private readonly List<Transform> orbs = new List<Transform>();
    /// <summary>
    /// -1 means "not started". The checks that use these clocks test for a value greater than 0.
    /// </summary>
    private float orbStart = -1f;
    private float riseStart = -1f;
    private float fireStart = -1f;
    private float crouchStart = -1f;

    /// <summary>
    /// Every early return leaves the boss out of the scene's prefab tables. The sword and mace are
    /// already registered by the time the animator check fails.
    /// </summary>
    internal static void Register(ZNetScene scene, GameObject storage)
    {
        GameObject skeleton = scene.GetPrefab("Skeleton");
        AssetBundle bundle = Creatures.Load("td_draugmar");
        if (skeleton == null || skeleton.GetComponent<Character>() == null || bundle == null || SkinData.Load("warrior") == null)
        {
            Host.Log.LogWarning("IT dung: Draugmar (second version) is not made: no Skeleton, bundle or model.");
            return;
        }

        // m_namedPrefabs is read by reflection so that the new prefabs can be added under their
        // stable name hash.
        var namedPrefabs = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
        GameObject sword = CloneItem(scene, storage, namedPrefabs, "skeleton_sword", SwordItem, shared =>
        {
            // Damage takes its arguments as slash, pierce, blunt. The sword therefore deals 62
            // pierce and the mace deals 84 blunt.
            shared.m_damages = Damage(0f, 62f, 0f);
            // Hit range 3.4, AI attack range 3, 3 s between AI attacks, attack height 2.6.
            Reach(shared, 3.4f, 3f, 3f, 2.6f);
        });
        GameObject mace = CloneItem(scene, storage, namedPrefabs, "skeleton_mace", MaceItem, shared =>
        {
            shared.m_damages = Damage(0f, 0f, 84f);
            Reach(shared, 3.6f, 3.3f, 4.5f, 2.6f);
        });
        if (sword == null || mace == null)
        {
            Host.Log.LogWarning("IT dung: Draugmar: the skeleton's sword or mace is not in the game.");
            return;
        }

        SwordPrefab = sword;
        MacePrefab = mace;
        Items.AddCog(ObjectDB.instance);

        // The copy is parented under storage and keeps its local transform, so it stays out of the
        // world as a template.
        GameObject prefab = Object.Instantiate(skeleton, storage.transform, false);
        prefab.name = PrefabName;
        Character boss = prefab.GetComponent<Character>();
        boss.m_name = Host.T("Draugmar the Hollow Knight");
        boss.m_defeatSetGlobalKey = "";
        boss.m_bossEvent = "";
        boss.m_health = 1200f;
        boss.m_speed = 4.4f;
        boss.m_runSpeed = 4.4f;
        // Walk speed is capped at 4.4, but a lower donor value is kept.
        boss.m_walkSpeed = Mathf.Min(boss.m_walkSpeed, 4.4f);
        // The modifiers are edited on a local and then assigned back. This matters if the type is
        // a value type, because edits to a copy would not reach the prefab otherwise.
        HitData.DamageModifiers modifiers = boss.m_damageModifiers;
        modifiers.m_fire = HitData.DamageModifier.Immune;
        modifiers.m_poison = HitData.DamageModifier.Immune;
        modifiers.m_blunt = HitData.DamageModifier.Weak;
        modifiers.m_pierce = HitData.DamageModifier.Resistant;
        boss.m_damageModifiers = modifiers;

        Humanoid humanoid = prefab.GetComponent<Humanoid>();
        if (humanoid != null)
        {
            // With the random weapon, shield, armor, set and item lists emptied, the boss is
            // equipped only with the sword and mace.
            humanoid.m_defaultItems = new[] { sword, mace };
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];
        }

        CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
        if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>();

        // The ragdoll belongs to the skeleton's body, not this one.
        if (boss.m_deathEffects != null && boss.m_deathEffects.m_effectPrefabs != null)
        {
            var kept = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData effect in boss.m_deathEffects.m_effectPrefabs)
            {
                // The test is case-insensitive because the name is lowered first. Entries that are
                // null or have no prefab are dropped as well.
                if (effect != null && effect.m_prefab != null && effect.m_prefab.name.ToLowerInvariant().IndexOf("ragdoll", System.StringComparison.Ordinal) < 0)
                    kept.Add(effect);
            }
            boss.m_deathEffects.m_effectPrefabs = kept.ToArray();
        }

        RigKit.Apply(prefab, "warrior", BrotherLook.NewMaterial("warrior"), RigKit.Owned);
        Animator animator = prefab.GetComponentInChildren<Animator>(true);
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            Host.Log.LogWarning("IT dung: Draugmar: the donor has no animator.");
            return;
        }

        // The override controller replaces the clips on the donor animator before the component
        // that handles animation events is added.
        animator.runtimeAnimatorController = Overridden(animator.runtimeAnimatorController, bundle);
        animator.gameObject.AddComponent<DraugmarEvents>();
        prefab.AddComponent<Draugmar>();
        namedPrefabs[StringExtensionMethods.GetStableHashCode(PrefabName)] = prefab;
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        Host.Log.LogInfo("IT dung: Draugmar, second version (ITD_CryptWarden_Draugmar, from " + skeleton.name + ") is made.");
    }

    private static HitData.DamageTypes Damage(float slash, float pierce, float blunt)
    {
        return new HitData.DamageTypes { m_slash = slash, m_pierce = pierce, m_blunt = blunt };
    }

    /// <summary>
    /// shared is a shallow copy of the source item's data, so m_attack still points at the source's
    /// attack object. Cloning it first keeps these edits from reaching the skeleton's own weapon.
    /// </summary>
    private static void Reach(ItemDrop.ItemData.SharedData shared, float range, float aiRange, float interval, float attackHeight)
    {
        shared.m_attack = shared.m_attack.Clone();
        shared.m_attack.m_attackRange = range;
        shared.m_attack.m_attackHeight = attackHeight;
        shared.m_attack.m_attackHeightChar1 = 0f;
        shared.m_attack.m_attackHeightChar2 = 0f;
        shared.m_attack.m_attackRayWidth = 0.6f;
        shared.m_aiAttackRange = aiRange;
        shared.m_aiAttackRangeMin = 0f;
        shared.m_aiAttackInterval = interval;
        shared.m_aiAttackMaxAngle = 25f;
    }

    /// <summary>
    /// Returns null when the source prefab is missing or has no ItemDrop, and Register treats that
    /// as failure. The clone gets its own copy of the item data, the edited shared data, and a drop
    /// prefab that points back at the clone itself.
    /// </summary>
    private static GameObject CloneItem(ZNetScene scene, GameObject storage, Dictionary<int, GameObject> named, string source, string name, System.Action<ItemDrop.ItemData.SharedData> edit)
    {
        GameObject original = scene.GetPrefab(source);
        if (original == null || original.GetComponent<ItemDrop>() == null) return null;

        GameObject clone = Object.Instantiate(original, storage.transform, false);
        clone.name = name;
        ItemDrop cloneDrop = clone.GetComponent<ItemDrop>();
        ItemDrop originalDrop = original.GetComponent<ItemDrop>();
        cloneDrop.m_itemData = originalDrop.m_itemData.Clone();
        // The shared data is shared with the original item; edit a copy of it.
        var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(originalDrop.m_itemData.m_shared, null);
        edit(shared);
        cloneDrop.m_itemData.m_shared = shared;
        cloneDrop.m_itemData.m_dropPrefab = clone;
        named[StringExtensionMethods.GetStableHashCode(name)] = clone;
        if (!scene.m_prefabs.Contains(clone)) scene.m_prefabs.Add(clone);
        return clone;
    }

    /// <summary>
    /// Each donor clip whose name is a key in clipNames is replaced by the bundle clip with the
    /// mapped name. Clips that are not mapped, and mapped clips the bundle does not have, are
    /// passed on unchanged, so ApplyOverrides receives the full list.
    /// </summary>
    private static RuntimeAnimatorController Overridden(RuntimeAnimatorController donorController, AssetBundle bundle)
    {
        var controller = new AnimatorOverrideController(donorController) { name = "IT dung Draugmar" };
        var original = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        controller.GetOverrides(original);
        // Donor clip name mapped to bundle clip name. The bow clips become the leap and the fire
        // attack becomes the charge, which matches the attack_bow and attack_fire triggers that
        // Begin sets.
        var clipNames = new Dictionary<string, string>
        {
            { "Standing Melee Attack Horizontal", "Thrust" },
            { "Skeleton_mace", "Slash" },
            { "Skeleton Fire Attack", "Charge" },
            { "Bow Aim Recoil", "LeapMain" },
            { "Bow Aim Idle 01", "LeapIn" }
        };
        var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        var replaced = new HashSet<string>();
        foreach (KeyValuePair<AnimationClip, AnimationClip> pair in original)
        {
            if (pair.Key != null && clipNames.TryGetValue(pair.Key.name, out string clipName))
            {
                AnimationClip clip = bundle.LoadAsset<AnimationClip>(clipName);
                if (clip != null)
                {
                    overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, clip));
                    replaced.Add(pair.Key.name);
                    continue;
                }
            }
            overrides.Add(pair);
        }
        controller.ApplyOverrides(overrides);

        // Logs one warning for each mapped clip that was not replaced. A donor entry with no clip
        // is listed as "-".
        foreach (string donorClip in clipNames.Keys)
        {
            if (replaced.Contains(donorClip)) continue;
            string all = string.Join(", ", original.ConvertAll(x => x.Key != null ? x.Key.name : "-").ToArray());
            Host.Log.LogWarning("IT dung Draugmar: the donor's clip '" + donorClip + "' was not found, its animation stays the donor's. The donor's clips: " + all);
        }
        return controller;
    }

    private void Awake()
    {
        character = GetComponent<Character>();
        ai = GetComponent<MonsterAI>();
        nview = GetComponent<ZNetView>();
        zanim = GetComponent<ZSyncAnimation>();
        body = GetComponent<Rigidbody>();
        capsule = GetComponent<CapsuleCollider>();
        donor = GetComponent<DonorRig>();
        height = donor != null ? donor.Stand : 3.5f;

        // The capsule's sizes are in local units, so they are divided by the world Y scale. The
        // 0.01 floor prevents a division by zero. Example: height 3.5 at scale 1.4 gives a capsule
        // height of 2.5, a centre at 1.25 and a radius of about 0.54.
        float scale = Mathf.Max(0.01f, transform.lossyScale.y);
        if (capsule != null)
        {
            // Direction 1 is the Y axis, so the capsule stands upright.
            capsule.direction = 1;
            capsule.height = height / scale;
            capsule.radius = 0.75f / scale;
            capsule.center = new Vector3(0f, height / scale / 2f, 0f);
        }

        // The trail is a child placed at mid height. It stays off until the leap takes off in
        // OnLeap.
        var trailObject = new GameObject("ITD_DashTrail");
        trailObject.transform.SetParent(transform, false);
        trailObject.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
        trail = trailObject.AddComponent<TrailRenderer>();
        trail.time = 0.4f;
        trail.startWidth = height * 0.34f;
        trail.endWidth = 0f;
        trail.emitting = false;
        trail.numCapVertices = 2;
        trail.material = BrotherLook.NewLineMaterial();
        trail.startColor = Red;
        trail.endColor = new Color(1f, 0.1f, 0.06f, 0f);
        trail.shadowCastingMode = ShadowCastingMode.Off;
        Active.Add(this);
    }

    /// <summary>
    /// OnDestroy also leaves Active, while OnDisable only removes the visuals. A disabled boss
    /// therefore stays in the list.
    /// </summary>
    private void OnDestroy()
    {
        Active.Remove(this);
        ClearOrbs();
        HideCrouchRing();
    }

    private void OnDisable()
    {
        ClearOrbs();
        HideCrouchRing();
    }

    private void FixedUpdate()
    {
        // Only the valid, living owner runs the specials. Other clients only draw the visuals in
        // Update.
        if (nview == null || !nview.IsValid() || character == null || !nview.IsOwner() || character.IsDead()) return;
        try
        {
            Tick();
        }
        catch (System.Exception e)
        {
            Host.Log.LogWarning("IT dung Draugmar: " + e);
            // If anything throws, the special is ended so the boss goes back to its normal AI
            // instead of staying scripted.
            EndSpecial();
        }
    }

    private void Tick()
    {
        // On the first tick the first charge is allowed after 5 s and the first leap after 9 s.
        if (nextLeap == 0f)
        {
            float now = Time.time;
            nextLeap = now + 9f;
            nextCharge = now + 5f;
        }
        target = ai != null ? ai.GetTargetCreature() : null;

        if (mode == 0)
        {
            // No special starts without a target or while the boss is attacking or staggered. When
            // both are ready, the leap is checked first. Example: at 12 m both could start and the
            // leap wins; at 22 m only the charge can start.
            if (target == null || character.InAttack() || character.IsStaggering()) return;
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (Time.time >= nextLeap && distance > 7f && distance < 20f)
                Begin(1);
            else if (Time.time >= nextCharge && distance > 4f && distance < 26f)
                Begin(2);
            return;
        }

        // Scripted is set again on every tick, and the move direction is cleared so the character
        // does not walk during the special.
        Scripted = true;
        character.SetMoveDir(Vector3.zero);
        // The 9 s limit ends the special even if no end step ever arrives.
        if (character.IsStaggering() || Time.time - modeStart > 9f)
        {
            EndSpecial();
            return;
        }

        // During the dash the boss keeps the heading OnLeap gave it.
        if (target != null && !dashing) Face(target.transform.position - transform.position);

        if (dashing)
        {
            // k * k * (3 - 2k) eases the dash in and out. k = 0.25 gives 0.156 and k = 0.5 gives
            // 0.5.
            float k = Mathf.Clamp01((Time.time - dashStart) / DashTime);
            MoveTo(Vector3.Lerp(dashFrom, dashTo, k * k * (3f - 2f * k)));
            if (Time.time - dashStart > 0.72f)
            {
                dashing = false;
                Restore();
            }
        }

        if (mode == 2 && fireStart > 0f && target != null)
        {
            // The loop can launch several orbs in one fixed step if more than one throw time has
            // passed, so none are lost. Each orb leaves from where it is drawn and flies toward
            // the target's ground point plus 0.1.
            while (launched < Balls && Time.time - fireStart >= FireLead + launched * FireGap)
            {
                Vector3 aim = target.transform.position;
                aim.y = Ground(aim) + 0.1f;
                Throw(OrbPos(launched, Time.time), aim);
                launched++;
            }
        }
    }

    /// <summary>
    /// Each special pushes back its own cooldown and also the other one's. Example: a leap at t =
    /// 30 sets the next leap to somewhere from 44 to 48, and the charge to no earlier than 38.
    /// </summary>
    private void Begin(int newMode)
    {
        mode = newMode;
        modeStart = Time.time;
        Scripted = true;
        dashing = false;
        launched = 0;
        if (newMode == 1)
        {
            nextLeap = Time.time + Random.Range(14f, 18f);
            nextCharge = Mathf.Max(nextCharge, Time.time + 8f);
        }
        else
        {
            nextCharge = Time.time + Random.Range(13f, 16f);
            nextLeap = Mathf.Max(nextLeap, Time.time + 6f);
        }
        if (zanim != null) zanim.SetTrigger(newMode == 1 ? "attack_bow" : "attack_fire");
    }

    /// <summary>
    /// Gives control back to the AI. It is also called by name through Invoke in OnLeap, so that
    /// string has to match the method name.
    /// </summary>
    private void EndSpecial()
    {
        mode = 0;
        Scripted = false;
        dashing = false;
        Restore();
        if (character != null) character.SetMoveDir(Vector3.zero);
    }

    /// <summary>
    /// Makes the collider solid again and turns gravity back on, undoing MoveTo.
    /// </summary>
    private void Restore()
    {
        if (capsule != null)
        {
            capsule.enabled = true;
            capsule.isTrigger = false;
        }
        if (body != null) body.useGravity = true;
    }

    /// <summary>
    /// The collider becomes a trigger and gravity is switched off so the dash passes through bodies
    /// without falling. Both the rigidbody and the transform are moved to stay in step.
    /// </summary>
    private void MoveTo(Vector3 position)
    {
        if (capsule != null) capsule.isTrigger = true;
        if (body != null)
        {
            body.position = position;
            body.linearVelocity = Vector3.zero;
            body.useGravity = false;
        }
        transform.position = position;
    }

    /// <summary>
    /// Only the flat direction is used, and direction vectors shorter than 0.1 are ignored. Each
    /// call turns a quarter of the way toward the target, so the turn spreads over several ticks.
    /// </summary>
    private void Face(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f) return;
        Quaternion rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 0.25f);
        transform.rotation = rotation;
        if (body != null) body.rotation = rotation;
    }

    private static float Ground(Vector3 position)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        // The ray starts 3 m above the point and reaches 11 m below it. When it hits nothing, the
        // point's own height is returned.
        return Physics.Raycast(position + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 14f, mask) ? hit.point.y : position.y;
    }

    /// <summary>
    /// Step 0 creates the orbs and starts the spin clock. Step 1 starts the rise and step 2 starts
    /// the throws. Step 3 clears the orbs, and only the owner ends the special.
    /// </summary>
    internal void OnCharge(int step)
    {
        if (step == 0)
        {
            MakeOrbs();
            orbStart = Time.time;
            riseStart = fireStart = -1f;
            launched = 0;
        }
        else if (step == 1)
        {
            riseStart = Time.time;
        }
        else if (step == 2)
        {
            fireStart = Time.time;
            launched = 0;
        }
        else if (step == 3)
        {
            ClearOrbs();
            if (nview != null && nview.IsValid() && nview.IsOwner()) EndSpecial();
        }
    }

    /// <summary>
    /// Step 2 shows the crouch ring and step 0 is the take-off. Any other step is the landing: its
    /// effects play without an owner check, while only the owner moves the boss, deals damage and
    /// ends the special.
    /// </summary>
    internal void OnLeap(int step)
    {
        if (step == 2)
        {
            crouchStart = Time.time;
            ShowCrouchRing();
            return;
        }

        if (step == 0)
        {
            HideCrouchRing();
            if (trail != null)
            {
                trail.Clear();
                trail.emitting = true;
            }
            bool owner = nview != null && nview.IsValid() && nview.IsOwner();
            if (!owner) return;

            // With no target, the boss leaps 10 m straight ahead.
            Vector3 goal = target != null ? target.transform.position : transform.position + transform.forward * 10f;
            Vector3 dir = goal - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            dir.Normalize();
            dashFrom = transform.position;
            // The dash stops 2.2 m short of the goal. Example: a boss at the origin with its
            // target at (10, 0, 0) lands at (7.8, ground, 0).
            dashTo = goal - dir * 2.2f;
            dashTo.y = Ground(dashTo);
            dashing = true;
            dashStart = Time.time;
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            return;
        }

        if (trail != null) trail.emitting = false;
        Vector3 impact = transform.position + transform.forward * 1.6f;
        impact.y = Ground(impact) + 0.05f;
        GameObject slam = Fx.Play("vfx_troll_groundslam", impact, Quaternion.identity, 3f, 1.3f);
        if (slam != null) Vfx.Tint(slam, 0f);
        GameObject punch = Fx.Play("fx_goblinking_groundpunch", impact, Quaternion.identity, 3f, 1.6f);
        if (punch != null) Vfx.Tint(punch, 0f);
        Fx.Shake(impact, 40f, 0.35f);
        StartCoroutine(RingBurst(impact, 5f, 0.55f));

        if (nview != null && nview.IsValid() && nview.IsOwner())
        {
            // If the landing step comes before the dash finishes, the boss snaps to the end point.
            if (dashing) MoveTo(dashTo);
            dashing = false;
            Restore();
            // Hits within 4.6 m for 84 blunt and 46 push. The special ends 1.1 s later.
            Burst(impact, 4.6f, 0f, 84f, 46f);
            Invoke("EndSpecial", 1.1f);
        }
    }

    /// <summary>
    /// Builds a closed loop of 48 points in world space. The caller owns the object and has to
    /// destroy it.
    /// </summary>
    private LineRenderer MakeRing(float width)
    {
        var ringObject = new GameObject("ITD_RedRing");
        LineRenderer ring = ringObject.AddComponent<LineRenderer>();
        ring.useWorldSpace = true;
        ring.loop = true;
        ring.positionCount = 48;
        ring.startWidth = width;
        ring.endWidth = width;
        ring.material = BrotherLook.NewLineMaterial();
        ring.startColor = ring.endColor = Red;
        ring.shadowCastingMode = ShadowCastingMode.Off;
        return ring;
    }

    private static void Circle(LineRenderer lr, Vector3 centre, float radius)
    {
        for (int i = 0; i < lr.positionCount; i++)
        {
            float angle = i * Mathf.PI * 2f / lr.positionCount;
            Vector3 point = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            // Each point is dropped onto the ground plus 0.12 so the ring follows the terrain.
            // That costs one raycast per point, 48 per call.
            point.y = Ground(point) + 0.12f;
            lr.SetPosition(i, point);
        }
    }

    private IEnumerator RingBurst(Vector3 at, float radius, float seconds)
    {
        LineRenderer lr = MakeRing(0.35f);
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            float u = t / seconds;
            // The radius grows with a square root, so it expands fast at first. With a 5 m radius:
            // 0.75 m at the start, about 2.9 m at u = 0.25 and 5 m at the end, while the width
            // shrinks from 0.45 to 0.135 and the ring fades out.
            Circle(lr, at, radius * (0.15f + 0.85f * Mathf.Sqrt(u)));
            Color color = Red;
            color.a = 1f - u;
            lr.startColor = lr.endColor = color;
            lr.startWidth = lr.endWidth = 0.45f * (1f - 0.7f * u);
            yield return null;
        }
        Object.Destroy(lr.gameObject);
    }

    private void ShowCrouchRing()
    {
        // This only creates the ring. Update sizes and colours it from crouchStart.
        if (crouchRing == null) crouchRing = MakeRing(0.2f);
    }

    private void HideCrouchRing()
    {
        crouchStart = -1f;
        if (crouchRing != null)
        {
            Object.Destroy(crouchRing.gameObject);
            crouchRing = null;
        }
    }

    /// <summary>
    /// Any failure to make the game's effect drops the partial set and builds eight plain spheres
    /// instead. The spheres have their colliders removed and share one material.
    /// </summary>
    private void MakeOrbs()
    {
        ClearOrbs();
        for (int i = 0; i < Balls; i++)
        {
            GameObject orb = Vfx.Visual("staff_clusterbombstaff_splinter_projectile", transform.position, 1f);
            if (orb == null) break;
            orb.name = "ITD_FireOrb";
            orbs.Add(orb.transform);
        }
        if (orbs.Count == Balls) return;

        // The game's effect is missing: plain glowing spheres instead.
        foreach (Transform orb in orbs)
            if (orb != null) Object.Destroy(orb.gameObject);
        orbs.Clear();
        Material material = BrotherLook.NewLineMaterial();
        material.color = new Color(1f, 0.55f, 0.12f, 0.95f);
        for (int i = 0; i < Balls; i++)
        {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = "ITD_FireOrb";
            Collider collider = sphere.GetComponent<Collider>();
            if (collider != null) Object.Destroy(collider);
            Renderer renderer = sphere.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            orbs.Add(sphere.transform);
        }
    }

    private void ClearOrbs()
    {
        foreach (Transform orb in orbs)
            if (orb != null) Object.Destroy(orb.gameObject);
        orbs.Clear();
        // Resetting all three clocks stops the throw schedule in Tick and Update.
        orbStart = riseStart = fireStart = -1f;
    }

    private Vector3 OrbPos(int i, float now)
    {
        float elapsed = now - orbStart;
        // Example: at 2 s elapsed the spin is 360 + 0.5 * 110 = 415 degrees.
        float spin = 360f * Mathf.Min(elapsed, CircleTime) / CircleTime + Mathf.Max(0f, elapsed - CircleTime) * 110f;
        float slot = i * 360f / Balls;
        float rise = 0f;
        // rise runs from 0 to 1 for each orb with its own delay. As it rises, the orb twists up to
        // 50 degrees and its orbit moves from 0.42 to 0.7 of height outward and from 0.58 to 1.22
        // of height upward. With a height of 3.5 that is 1.47 to 2.45 m out and 2.03 to 4.27 m up.
        if (riseStart > 0f) rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - riseStart - i * RiseGap) / RiseTime));
        float angle = (slot + spin + rise * 50f) * Mathf.Deg2Rad;
        float radius = Mathf.Lerp(0.42f, 0.7f, rise) * height;
        float up = Mathf.Lerp(0.58f, 1.22f, rise) * height;
        return transform.position + Vector3.up * up + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
    }

    private void Update()
    {
        // A dead or staggered boss loses its orbs and ring at once.
        if (character != null && (character.IsDead() || character.IsStaggering()))
        {
            ClearOrbs();
            HideCrouchRing();
            return;
        }

        if (orbs.Count > 0)
        {
            float now = Time.time;
            // Orbs older than 8 s are removed even if no end step came.
            if (now - orbStart > 8f)
            {
                ClearOrbs();
            }
            else
            {
                // Orbs grow to full size in 0.35 s and then pulse by 12 percent, each out of phase
                // with the next.
                float grow = Mathf.Clamp01((now - orbStart) / 0.35f);
                for (int i = 0; i < orbs.Count; i++)
                {
                    Transform orb = orbs[i];
                    if (orb == null) continue;
                    // An orb is hidden on the same schedule Tick uses to throw it, so the throw
                    // seems to leave from the orb's place.
                    bool thrown = fireStart > 0f && now - fireStart >= FireLead + i * FireGap;
                    orb.gameObject.SetActive(!thrown);
                    orb.position = OrbPos(i, now);
                    orb.localScale = Vector3.one * (1.25f * grow * (1f + 0.12f * Mathf.Sin(now * 9f + i)));
                }
            }
        }

        if (crouchRing != null)
        {
            float elapsed = Time.time - crouchStart;
            if (elapsed > 6f)
            {
                HideCrouchRing();
            }
            else
            {
                // Over 3.5 s the ring widens from 1.4 to 2.8 m and grows more opaque. Its pulse
                // speeds up over time, and it hides itself after 6 s.
                float pulse = 0.5f + 0.5f * Mathf.Sin(elapsed * (3f + elapsed * 2f));
                float build = Mathf.Clamp01(elapsed / 3.5f);
                Circle(crouchRing, transform.position, Mathf.Lerp(1.4f, 2.8f, build) + 0.2f * pulse);
                Color color = Red;
                color.a = 0.35f + 0.6f * build * (0.6f + 0.4f * pulse);
                crouchRing.startColor = crouchRing.endColor = color;
                crouchRing.startWidth = crouchRing.endWidth = 0.14f + 0.18f * build;
            }
        }
    }

    /// <summary>
    /// The orb hit can be dodged but not blocked. The speed is set so the flight lasts about 0.85
    /// s, and the ground strike comes 0.89 s after the throw, just after the landing.
    /// </summary>
    private void Throw(Vector3 from, Vector3 ground)
    {
        var hit = new HitData
        {
            m_blockable = false,
            m_dodgeable = true,
            m_ranged = true,
            m_hitType = HitData.HitType.EnemyHit,
            m_statusEffectHash = 0
        };
        ZNetScene scene = ZNetScene.instance;
        // Uses ITD_Splinter if the scene has it, and the fireball otherwise.
        string prefabName = scene != null && scene.GetPrefab("ITD_Splinter") != null ? "ITD_Splinter" : "staff_fireball_projectile";
        Launch(prefabName, from, ground, Vector3.Distance(from, ground) / 0.85f, hit);
        StartCoroutine(StrikeLater(ground, 0.89000005f));
    }

    private IEnumerator StrikeLater(Vector3 ground, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // If the boss dies before the strike, nothing happens.
        if (character == null || character.IsDead()) yield break;
        // Deals 12 fire and 30 lightning with 28 push within 2.3 m.
        BurstElement(ground, 2.3f, 12f, 30f, 28f);
        Vfx.Everywhere(nview, "staff_thunderblood_aoe", ground, 0.9f);
    }

    private void Launch(string prefabName, Vector3 from, Vector3 aim, float speed, HitData hit)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            Host.Log.LogWarning("IT dung: " + prefabName + " is not in the game, nothing is shot.");
            return;
        }

        // The flight time is clamped to the range 0.25 to 2.2 s. Throw asks for 0.85 s, which is
        // inside that range.
        float flight = Mathf.Clamp(Vector3.Distance(from, aim) / speed, 0.25f, 2.2f);
        Projectile template = prefab.GetComponent<Projectile>();
        float gravity = template != null ? template.m_gravity : 0f;
        Vector3 delta = aim - from;
        // Adding 0.5 * g * t to the vertical speed makes up for a downward pull of g over the
        // flight. Example: delta (8, -2, 0), t = 0.85 and g = 5 give a velocity of about (9.41,
        // -0.23, 0).
        var velocity = new Vector3(delta.x / flight, delta.y / flight + 0.5f * gravity * flight, delta.z / flight);
        GameObject shot = Object.Instantiate(prefab, from, Quaternion.LookRotation(velocity));
        hit.SetAttacker(character);
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile != null) projectile.Setup(character, velocity, -1f, hit, null, null);
    }

    /// <summary>
    /// Hits every living player the boss counts as an enemy who is within 2.5 m vertically and
    /// within radius horizontally. Each hit pushes outward from the centre, or along the boss's
    /// facing for a player standing on the centre, and can be blocked.
    /// </summary>
    private void Burst(Vector3 at, float radius, float slash, float blunt, float push)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead() || !BaseAI.IsEnemy(character, player)) continue;
            Vector3 offset = player.transform.position - at;
            if (Mathf.Abs(offset.y) > 2.5f || new Vector2(offset.x, offset.z).magnitude > radius) continue;

            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_blunt = blunt;
            hit.m_point = player.GetCenterPoint();
            var flat = new Vector3(offset.x, 0f, offset.z);
            hit.m_dir = flat.sqrMagnitude > 0.001f ? flat.normalized : transform.forward;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = 1f;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.SetAttacker(character);
            player.Damage(hit);
        }
    }

    /// <summary>
    /// Uses the same filter as Burst but deals fire and lightning, and the hit cannot be blocked.
    /// </summary>
    private void BurstElement(Vector3 at, float radius, float fire, float lightning, float push)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead() || !BaseAI.IsEnemy(character, player)) continue;
            Vector3 offset = player.transform.position - at;
            if (Mathf.Abs(offset.y) > 2.5f || new Vector2(offset.x, offset.z).magnitude > radius) continue;

            var hit = new HitData();
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_lightning = lightning;
            hit.m_point = player.GetCenterPoint();
            var flat = new Vector3(offset.x, 0f, offset.z);
            hit.m_dir = flat.sqrMagnitude > 0.001f ? flat.normalized : transform.forward;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = 1f;
            hit.m_dodgeable = true;
            hit.m_blockable = false;
            hit.SetAttacker(character);
            player.Damage(hit);
        }
    }

    // While a special is scripted, the monster AI of that boss is skipped.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class AiPatch
    {
        /// <summary>
        /// Returning false skips UpdateAI and reports true as its result, but only for the AI of a
        /// scripted boss. Every other MonsterAI runs as usual.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            foreach (Draugmar boss in Active)
            {
                if (boss == null || boss.ai != __instance || !boss.Scripted) continue;
                __result = true;
                return false;
            }
            return true;
        }
    }
}
