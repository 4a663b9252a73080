/*
 * Drives a stone-skinned greyling: the network owner speeds up attack animations, launches a leap
 * when the rush attack starts, and sets a synced stone flag at low health that holds the creature
 * still and heals it for seven seconds. Every client reads that flag each frame. LateUpdate
 * restores bone lengths, then blends the bones toward a stone pose and lowers the model by an
 * eased weight. The bone, pose and item-name fields must be filled in before the first LateUpdate.
 */
using System.Reflection;
using ObriNia;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests.StoneBeasts;

/// <summary>Stone Greyling behaviour: attack speeds, the rush leap and turning to stone at low health.</summary>
public sealed class DrarinorGreylingBehaviour : MonoBehaviour
{
    /// <summary>
    /// LowHealth and StoneHealTo are fractions of max health. StoneCooldown is the number of
    /// seconds before another stone phase can start.
    /// </summary>
    internal const float LowHealth = 0.2f, StoneHealTo = 0.75f, StoneSeconds = 7, StoneCooldown = 30f;
    const string StoneKey = "it_stone";
    /// <summary>
    /// Reads the AI's private current target through reflection. If the field is not found, the
    /// leap uses the facing direction.
    /// </summary>
    static readonly FieldInfo TargetCreature = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

    public Transform[] Bones;
    public Vector3[] LocalPos;
    public float[] Lengths;
    Vector3[] lastPos;
    Vector3[] animPos;

    public Quaternion[] Rest, Stone;
    public Transform Visual;
    public Vector3 VisualPos;
    public float Drop;
    public string RushItem, QuickItem;

    Character character;
    Humanoid humanoid;
    MonsterAI ai;
    ZNetView nview;
    ZSyncAnimation zanim;
    /// <summary>
    /// wasInAttack lets attack starts and ends be detected as edges. weight is the 0..1 stone
    /// blend.
    /// </summary>
    bool wasInAttack, stone;
    float weight, lowTimer, nextFeign, stoneSince, stoneHealth;

    void Awake()
    {
        character = GetComponent<Character>();
        humanoid = GetComponent<Humanoid>();
        ai = GetComponent<MonsterAI>();
        nview = GetComponent<ZNetView>();
        zanim = GetComponent<ZSyncAnimation>();
    }

    void Update()
    {
        if (nview == null || !nview.IsValid() || character == null) return;
        if (nview.IsOwner() && !character.IsDead())
        {
            try
            {
                UpdateAttacks();
                UpdateFeign();
            }
            catch (System.Exception ex) { ObriNia.LogLimit.Warn(StoneKit.Log, "stone.greyling", "Stone Greyling behaviour: " + ex.Message); }
        }
        // This is read on every client after the owner logic, so clients that are not the owner
        // also show the pose the owner set.
        stone = nview.GetZDO().GetBool(StoneKey);
    }

    void UpdateAttacks()
    {
        bool attacking = character.InAttack();
        if (attacking && !wasInAttack)
        {
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            string item = weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
            if (zanim != null) zanim.SetSpeed(item == QuickItem ? 1.9f : 1.6f);    // quick claws, long claw cycle
            if (item == RushItem)
            {
                // the rush (AI range 3-7 m) leaps at the target
                Character target = ai != null && TargetCreature != null ? TargetCreature.GetValue(ai) as Character : null;
                Vector3 dir = transform.forward;
                float range = 4;
                if (target != null)
                {
                    Vector3 flat = target.transform.position - transform.position;
                    flat.y = 0;
                    range = flat.magnitude;
                    if (range > 0.1f) dir = flat / range;
                }
                // A target 4 m away gives (4-1)/0.6 = 5 horizontal speed. At 7 m the value is 10,
                // clamped to 9. Under 2.8 m it stays at 3. The upward 3.2 is added in every case.
                character.ForceJump(dir * Mathf.Clamp((range - 1f) / 0.6f, 3f, 9f) + Vector3.up * 3.2f, false);   // leap strength grows with distance
            }
        }
        else if (!attacking && wasInAttack && zanim != null) zanim.SetSpeed(1f);
        wasInAttack = attacking;
    }

    void UpdateFeign()
    {
        ZDO zdo = nview.GetZDO();
        if (!zdo.GetBool(StoneKey))
        {
            // Needs health under 20%, the cooldown passed, no attack running and ground contact.
            // The AI is switched off so it stops moving and striking.
            if (character.GetHealthPercentage() < LowHealth && Time.time > nextFeign && !character.InAttack() && character.IsOnGround())
            {
                zdo.Set(StoneKey, true);
                stoneSince = Time.time;
                stoneHealth = character.GetHealth();
                if (ai != null) { ai.StopMoving(); ai.enabled = false; }
            }
            return;
        }
        character.SetMoveDir(Vector3.zero);
        if (ai != null && ai.enabled) ai.enabled = false;                  // holds still and does not strike
        float mend = character.GetMaxHealth() * StoneHealTo;
        // The rate closes the gap in seven seconds. With 1000 max health and 150 health on entry,
        // it heals (750-150)/7 ≈ 85.7 per second. Healing stops once health reaches 750.
        if (character.GetHealth() < mend) character.Heal(Mathf.Max(0, mend - stoneHealth) / 7f * Time.deltaTime, false);
        if (Time.time - stoneSince >= 7)
        {
            zdo.Set(StoneKey, false);
            nextFeign = Time.time + StoneCooldown;
            if (ai != null) ai.enabled = true;
        }
    }

    void LateUpdate()
    {
        if (Bones == null) return;
        DrarinorBoneLengths.Restore(Bones, LocalPos, Lengths, ref lastPos, ref animPos);

        bool want = stone && character != null && !character.IsDead();
        weight = Mathf.MoveTowards(weight, want ? 1f : 0f, Time.deltaTime * (want ? 1.4f : 2.2f));   // sinks into stone slower than it comes out
        // Resetting to the stored base position first keeps the drop from adding up frame after
        // frame.
        if (Visual != null) Visual.localPosition = VisualPos;
        if (weight <= 0) return;
        // Smoothstep easing: a weight of 0.5 stays 0.5, and 0.25 becomes about 0.16.
        float w = weight * weight * (3 - 2 * weight);
        if (Visual != null) Visual.position -= Vector3.up * (Drop * w);
        Quaternion pelvis = transform.rotation;
        // Rest holds rotations relative to the object, so multiplying by the object's rotation
        // puts the stone target back into world space. At w = 1 each bone fully takes that target.
        for (int i = 0; i < Bones.Length; i++)
            if (Bones[i] != null) Bones[i].rotation = Quaternion.Slerp(Bones[i].rotation, pelvis * Stone[i] * Rest[i], w);
    }
}
