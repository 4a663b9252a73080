/*
 * Builds the IT_StoneGreyling prefab by cloning the Greyling under the inactive storage object. It
 * takes health, damage modifiers and stagger factor from the Seeker and replaces the attacks with
 * three cloned, retuned items. It then attaches DrarinorGreylingBehaviour with per-bone data from
 * GreylingPose, applies the new skin, enlarges the collider and builds a ragdoll. The attack items
 * are registered before the creature, and the item database afterwards. A summary is collected
 * along the way and returned by Report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObriNia;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests.StoneBeasts;

internal static class StoneGreyling
{
    internal const string PrefabName = "IT_StoneGreyling";

    /// <summary>
    /// Starts as a translated "not registered" message and is replaced only when Register reaches
    /// its end.
    /// </summary>
    static string report = Tr.T("Stone Greyling nie jest zarejestrowany.");
    internal static string Report() => report;

    struct AttackSpec
    {
        public string Suffix, SeekerItem;
        public float Fallback, AiRange, AiRangeMin, AiInterval, Range, Angle, Stagger, Force;
    }

    internal static void Register(ZNetScene scene)
    {
        GameObject greyling = StoneKit.Need(scene, "Greyling");
        GameObject seeker = StoneKit.Need(scene, "Seeker");
        GameObject warrior = StoneKit.Need(scene, "JotunWarrior");
        GameObject stoneFx = scene.GetPrefab("StoneGolem");
        GameObject stone = scene.GetPrefab("Stone");
        // Clones are parented here so they stay inactive. Without storage, registration stops with
        // an exception.
        GameObject inactive = StoneKit.storage ?? throw new System.InvalidOperationException("storage missing.");
        List<Object> kept = StoneKit.owned;
        Character elite = seeker.GetComponent<Character>() ?? throw new System.InvalidOperationException("Seeker is not a Character.");
        // If the Seeker has no Humanoid, this array is empty and no donor item is found for any
        // attack.
        GameObject[] seekerItems = seeker.GetComponent<Humanoid>() is { } seekerHumanoid ? seekerHumanoid.m_defaultItems : [];
        Material material = StoneKit.CreateMaterial(stoneFx, warrior, "greyling5.jpg", "greyling5_n.png", true);
        StoneKit.MeshData body = StoneKit.MeshData.Read("greyling5_body.bin");

        GameObject obj = Object.Instantiate(greyling, inactive.transform, false);
        obj.name = PrefabName;
        Humanoid h = obj.GetComponent<Humanoid>() ?? throw new System.InvalidOperationException("Greyling is not a Humanoid.");
        h.m_name = Tr.T("Stone Greyling");
        h.m_faction = StoneKit.CultistFaction(scene);
        // 80% of the Seeker's health. With a Seeker health of 800, for example, this gives 640.
        h.m_health = elite.m_health * 0.8f;
        h.m_damageModifiers = elite.m_damageModifiers;
        h.m_staggerDamageFactor = elite.m_staggerDamageFactor;
        h.m_tolerateFire = true;
        Character stoneCharacter = stoneFx != null ? stoneFx.GetComponent<Character>() : null;
        if (stoneCharacter != null) h.m_hitEffects = stoneCharacter.m_hitEffects;

        // flee conditions off: this one turns to stone at low health instead of fleeing
        MonsterAI ai = obj.GetComponent<MonsterAI>();
        if (ai != null)
        {
            // With no low-health fleeing, the stone phase in DrarinorGreylingBehaviour takes the
            // place of running away.
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeTimeSinceHurt = 30f;
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;
        }
        // Searched with inactive children included, so every LevelEffects and LODGroup in the
        // clone is removed.
        foreach (LevelEffects levelEffects in obj.GetComponentsInChildren<LevelEffects>(true)) Object.DestroyImmediate(levelEffects);
        foreach (LODGroup lodGroup in obj.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lodGroup);
        CharacterDrop drop = obj.GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.m_drops.Clear();
            // Drops 2 to 4 Stone on every kill. Nothing drops if the Stone prefab is not found.
            if (stone != null) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = stone, m_amountMin = 2, m_amountMax = 4, m_chance = 1f });
        }

        StringBuilder report = new();
        report.AppendLine(Tr.F("Stone Greyling (base Greyling x{0}, level reference Seeker)", 1.1f));
        report.AppendLine(Tr.F("Faction {0} (Fenring Cultist)", h.m_faction));
        report.AppendLine(Tr.F("HP {0} (80% of {1}), below {2}% HP turns to stone and mends to 75% in 7 s (at most once per 30 s)", h.m_health.ToString("0"), elite.m_health, (DrarinorGreylingBehaviour.LowHealth * 100f).ToString("0")));

        // attacks: copy the base item, then set range, AI ranking and a fixed blunt damage
        GameObject template = h.m_defaultItems.FirstOrDefault(i => i != null) ?? throw new System.InvalidOperationException("Greyling attack item missing.");
        ItemDrop templateDrop = template.GetComponent<ItemDrop>();
        AttackSpec[] specs =
        [
            new() { Suffix = "quick",  SeekerItem = "seeker_pincers",    Fallback = 90,  AiRange = 1.8f, AiRangeMin = 0,    AiInterval = 2,   Range = 2f,   Angle = 90, Stagger = 1f,   Force = 30 },
            new() { Suffix = "strike", SeekerItem = "seeker_groundslam", Fallback = 100, AiRange = 2.4f, AiRangeMin = 0,    AiInterval = 5,   Range = 2.6f, Angle = 35, Stagger = 1.5f, Force = 70 },
            new() { Suffix = "rush",   SeekerItem = "seeker_claw_left",  Fallback = 120, AiRange = 7,   AiRangeMin = 3,    AiInterval = 8,   Range = 2.4f, Angle = 60, Stagger = 1.3f, Force = 60 },
        ];
        List<GameObject> attacks = [];
        foreach (AttackSpec spec in specs)
        {
            GameObject holder = Object.Instantiate(template, inactive.transform, false);
            holder.name = "IT_StoneGreyling_" + spec.Suffix;
            ItemDrop itemDrop = holder.GetComponent<ItemDrop>();
            itemDrop.m_itemData = templateDrop.m_itemData.Clone();
            // MemberwiseClone is protected, so it is called through reflection. It makes a shallow
            // copy of the shared data, so these edits do not change the greyling's own item.
            // m_attack is cloned next because the shallow copy would still share it.
            ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(templateDrop.m_itemData.m_shared, null);
            shared.m_attack = shared.m_attack.Clone();
            GameObject donor = seekerItems.FirstOrDefault(i => i != null && i.name == spec.SeekerItem);
            float damage = donor != null ? StoneKit.CharacterDamage(donor.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages) : spec.Fallback;
            if (damage <= 0) damage = spec.Fallback;
            // fixed values per attack take precedence
            damage = spec.Suffix == "quick" ? 82 : spec.Suffix == "strike" ? 90 : 105;
            // Only blunt damage is set, and the per-level bonus is cleared, so the damage does not
            // grow with creature level.
            shared.m_damages = new HitData.DamageTypes { m_blunt = damage };
            shared.m_damagesPerLevel = default;
            shared.m_attackForce = spec.Force;
            shared.m_aiAttackRange = spec.AiRange;
            shared.m_aiAttackRangeMin = spec.AiRangeMin;
            shared.m_aiAttackInterval = spec.AiInterval;
            shared.m_aiAttackMaxAngle = 15f;
            shared.m_attack.m_attackRange = spec.Range;
            shared.m_attack.m_attackAngle = spec.Angle;
            shared.m_attack.m_staggerMultiplier = spec.Stagger;
            itemDrop.m_itemData.m_shared = shared;
            // The drop prefab name is what DrarinorGreylingBehaviour compares against RushItem and
            // QuickItem. That is why the holder names built here must match them.
            itemDrop.m_itemData.m_dropPrefab = holder;
            attacks.Add(holder);
            report.AppendLine(Tr.F("  {0}: blunt {1} ({2}), ai range {3}-{4}, interval {5}", holder.name, damage.ToString("0.0"), spec.SeekerItem, spec.AiRangeMin, spec.AiRange, spec.AiInterval));
        }
        StoneKit.itemPrefabs.AddRange(attacks);
        // Only the three new attacks remain, and all random equipment lists are emptied.
        h.m_defaultItems = [.. attacks];
        h.m_randomWeapon = [];
        h.m_randomArmor = [];
        h.m_randomShield = [];
        h.m_randomSets = [];
        h.m_deathEffects = StoneKit.BuildDeathEffects(h.m_deathEffects, null);

        Animator animator = obj.GetComponentInChildren<Animator>(true) ?? throw new System.InvalidOperationException("Greyling Animator missing.");
        Transform visual = animator.transform;
        // This 1.1 scale matches the factor used for the collider, the ragdoll and the report.
        visual.localScale *= 1.1f;
        Dictionary<string, Transform> source = [];
        // When names repeat, the first transform found wins.
        foreach (Transform tr in obj.GetComponentsInChildren<Transform>(true)) if (!source.ContainsKey(tr.name)) source[tr.name] = tr;
        DrarinorGreylingBehaviour drarinor = obj.AddComponent<DrarinorGreylingBehaviour>();
        int count = GreylingPose.Bones.Length;
        drarinor.Bones = new Transform[count];
        drarinor.LocalPos = new Vector3[count];
        drarinor.Lengths = new float[count];
        drarinor.Rest = new Quaternion[count];
        drarinor.Stone = new Quaternion[count];
        for (int i = 0; i < count; i++)
        {
            if (!source.TryGetValue(GreylingPose.Bones[i].Name, out Transform bone))
                throw new System.InvalidOperationException("Greyling bone missing: " + GreylingPose.Bones[i].Name);
            // Scales each bone offset by its pose length. The scaled value is stored in LocalPos,
            // and the length in Lengths.
            bone.localPosition *= GreylingPose.Bones[i].Length;
            drarinor.Bones[i] = bone;
            drarinor.LocalPos[i] = bone.localPosition;
            drarinor.Lengths[i] = GreylingPose.Bones[i].Length;
            drarinor.Stone[i] = GreylingPose.Bones[i].Stone;
        }
        Quaternion worldInv = Quaternion.Inverse(obj.transform.rotation);
        // Computed after all offsets are scaled. These rotations are kept relative to the object,
        // which is the frame that LateUpdate multiplies back by transform.rotation.
        for (int i = 0; i < count; i++) drarinor.Rest[i] = worldInv * drarinor.Bones[i].rotation;
        drarinor.Visual = visual;
        // The base position is captured here, before any stone drop. At full weight, LateUpdate
        // lowers the model by Drop, which is 0.3.
        drarinor.VisualPos = visual.localPosition;
        drarinor.Drop = 0.3f;
        drarinor.RushItem = "IT_StoneGreyling_rush";
        drarinor.QuickItem = "IT_StoneGreyling_quick";
        StoneKit.ApplySkin(obj, body, material, kept, null);
        // The animator keeps running even when the model is not rendered.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // a bigger model needs a bigger character collider to keep matching the visual
        CapsuleCollider capsule = obj.GetComponent<CapsuleCollider>();
        if (capsule != null)
        {
            capsule.radius *= 1.1f;
            capsule.height *= 1.1f;
            // The collider is re-centred at half its height so its bottom stays at the origin. A
            // height of 2 becomes 2.2, with the centre at y 1.1.
            capsule.center = new UnityEngine.Vector3(0f, capsule.height * 0.5f, 0f);
        }
        obj.AddComponent<DrarinorStoneCreature>();
        foreach (GameObject attack in attacks) StoneKit.RegisterScene(scene, attack);
        // The ragdoll comes from the base greyling, with the same mesh, material, 1.1 scale and
        // bone lengths. The death effects are then rebuilt to include it.
        GameObject ragdoll = StoneKit.BuildRagdoll(scene, greyling, obj, "IT_StoneGreyling_Ragdoll", body, material, visual.name, 1.1f, GreylingPose.Bones.Select(b => new KeyValuePair<string, float>(b.Name, b.Length)));
        h.m_deathEffects = StoneKit.BuildDeathEffects(h.m_deathEffects, ragdoll);
        StoneKit.RegisterScene(scene, obj);
        StoneKit.RegisterItems(ObjectDB.instance);
        // Stored only after every step has succeeded, so Report keeps the "not registered" text if
        // any step above throws.
        StoneGreyling.report = report.ToString().TrimEnd();
        StoneKit.Log.LogDebug(StoneGreyling.report);
    }
}
