/*
 * Register builds the Stone Stag prefab from a Moose clone. It takes Seeker's health and
 * resistances, applies a stone skin at 0.57 scale, and gives it cloned attack items that deal
 * slash damage. It adds four components: DrarinorSidestep, which leaps away after close hits and
 * is triggered by the RPC_Damage prefix; DrarinorNeckDriver, which layers a head yaw over the
 * animation in LateUpdate; DrarinorLevelLock, which forces level 1; and DrarinorStoneCreature,
 * which has no members. DrarinorBoneLengths is a standalone helper that rewrites bone local
 * positions from bind-pose data each tick.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests.StoneBeasts
{
    /// <summary>
    /// Has no members. Its presence on the prefab is all it adds.
    /// </summary>
    public sealed class DrarinorStoneCreature : UnityEngine.MonoBehaviour
    {
    }

    /// <summary>
    /// Evasive reaction to taking a hit in close quarters. The jump is queued
    /// a moment after the hit so the creature visibly reacts first, then it
    /// leaps off sideways and away, at most once every six seconds.
    /// Only triggers at close range so hits from afar do not make it
    /// constantly hop.
    /// </summary>
    public sealed class DrarinorSidestep : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Time.time before which Trigger does nothing.
        /// </summary>
        internal float next;
        private Character character;
        private Vector3 leap;
        /// <summary>
        /// A negative value means no leap is pending.
        /// </summary>
        private float leapAt = -1f;

        /// <summary>
        /// Without a Character, Update never leaps.
        /// </summary>
        private void Awake() => character = GetComponent<Character>();

        /// <summary>
        /// Range is not checked here. For example, a hit at t = 10 s sets next to 16, and hits
        /// before that are ignored.
        /// </summary>
        internal void Trigger(Vector3 from)
        {
            if (Time.time < next) return;
            next = Time.time + 6f;
            // When the attacker stands at the same XZ position, away is zero and its normalized
            // form is zero, so the leap becomes 3.5 straight up.
            var away = transform.position - from;
            away.y = 0f;
            // Crossing with up gives a horizontal perpendicular. The random sign picks left or
            // right.
            var side = Vector3.Cross(Vector3.up, away.normalized) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // Weights 0.85 sideways and 0.5 away, about 30 degrees off pure sideways, normalized
            // to 8 horizontal plus 3.5 vertical.
            leap = (side * 0.85f + away.normalized * 0.5f).normalized * 8f + Vector3.up * 3.5f;
            leapAt = Time.time + 0.15f;
        }

        private void Update()
        {
            // The pending leap is cleared before the checks, so a leap blocked by death, stagger
            // or being airborne is dropped rather than retried.
            if (leapAt < 0f || Time.time < leapAt || character == null) return;
            leapAt = -1f;
            if (!character.IsDead() && !character.IsStaggering() && character.IsOnGround())
                character.ForceJump(leap, false);
        }
    }

    /// <summary>
    /// Restores bone local positions from bind pose, carrying over only what
    /// animation sampling changed since the last tick.
    /// </summary>
    internal static class DrarinorBoneLengths
    {
        /// <summary>
        /// Caches are created on the first call or when sizes change. Each tick adds the
        /// animation's offset from local/length to the bind position. For example, with local
        /// (0,1,0) and length 2, the starting anim is (0,0.5,0) and the result is (0,1,0). If the
        /// animation writes (0,0.6,0), the bone goes to (0,1.1,0).
        /// </summary>
        internal static void Restore(Transform[] bones, Vector3[] local,
            float[] lengths, ref Vector3[] last, ref Vector3[] anim)
        {
            // Does nothing on null input or when lengths and local differ in size.
            if (bones == null || local == null || lengths == null || lengths.Length != local.Length) return;
            // Seeded from bind pose so the first tick compares against it.
            if (last == null || last.Length != local.Length) last = (Vector3[])local.Clone();
            if (anim == null || anim.Length != local.Length)
            {
                anim = new Vector3[local.Length];
                for (int i = 0; i < local.Length; i++)
                    anim[i] = local[i] / Mathf.Max(0.01f, lengths[i]);
            }
            for (int i = 0; i < bones.Length && i < local.Length; i++)
            {
                if (bones[i] == null) continue;
                var cur = bones[i].localPosition;
                // Treated as fresh animation only when the bone moved more than 1e-5 since this
                // method last wrote it.
                if ((cur - last[i]).sqrMagnitude > 1e-10f) anim[i] = cur;
                // The 0.01 floor avoids dividing by zero or by tiny lengths.
                var restored = local[i] + (anim[i] - local[i] / Mathf.Max(0.01f, lengths[i]));
                bones[i].localPosition = restored;
                // Storing what was written means the next tick detects only new writes by the
                // animator.
                last[i] = restored;
            }
        }
    }

    /// <summary>
    /// Stone Stag: a Moose rebuilt with a stone skin, Seeker's health and
    /// resistances, scaled-down slash attacks and a Moose-based ragdoll.
    /// </summary>
    internal static class StoneStag
    {
        internal const string PrefabName = "IT_StoneStag";
        private const float DamageScale = 0.5462069f;

        internal static string Report() => report;
        /// <summary>
        /// Report returns this text until Register completes, and that text stays if Register
        /// throws.
        /// </summary>
        private static string report = Tr.T("Stone Stag nie jest zarejestrowany.");

        internal static void Register(ZNetScene scene)
        {
            var moose = StoneKit.Need(scene, "Moose");
            var seeker = StoneKit.Need(scene, "Seeker");
            var levelRef = seeker.GetComponent<Character>() ?? throw new InvalidOperationException("Seeker is not a Character.");
            var warrior = StoneKit.Need(scene, "JotunWarrior");
            var golem = scene.GetPrefab("StoneGolem");
            // Fails when StoneKit.storage is absent, so it must be set before Register.
            var storage = StoneKit.storage ?? throw new InvalidOperationException("storage missing.");
            var owned = StoneKit.owned;

            var material = StoneKit.CreateMaterial(golem, warrior, "stag5.jpg", "stag5_n.png", true);
            var body = StoneKit.MeshData.Read("stag5_body.bin");

            var root = UnityEngine.Object.Instantiate(moose, storage.transform, false);
            root.name = PrefabName;
            var ch = root.GetComponent<Humanoid>() ?? throw new InvalidOperationException("Moose is not a Humanoid.");
            ch.m_name = Tr.T("Stone Stag");
            ch.m_health = levelRef.m_health;       // take what Seeker takes for its level
            ch.m_damageModifiers = levelRef.m_damageModifiers;
            ch.m_staggerDamageFactor = levelRef.m_staggerDamageFactor;
            ch.m_tolerateFire = true;
            ch.m_faction = StoneKit.CultistFaction(scene);
            if (golem != null)
            {
                var gc = golem.GetComponent<Character>();
                if (gc != null) ch.m_hitEffects = gc.m_hitEffects;
            }
            ch.m_deathEffects = StoneKit.BuildDeathEffects(ch.m_deathEffects); // replaced with the ragdoll below
            var fireAi = root.GetComponent<BaseAI>();
            if (fireAi != null) { fireAi.m_avoidFire = false; fireAi.m_afraidOfFire = false; }
            // Level effects, breeding and taming are removed from the clone.
            foreach (var le in root.GetComponentsInChildren<LevelEffects>(true)) UnityEngine.Object.DestroyImmediate(le);
            foreach (var pr in root.GetComponentsInChildren<Procreation>(true)) UnityEngine.Object.DestroyImmediate(pr);
            foreach (var t in root.GetComponentsInChildren<Tameable>(true)) UnityEngine.Object.DestroyImmediate(t);
            // Matched by type name. The list is copied with ToArray before any destruction, and
            // colliders on the same object are disabled first.
            foreach (var c in root.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(m => m != null && m.GetType().Name == "Sadle").ToArray())
            {
                foreach (var collider in c.GetComponents<Collider>()) collider.enabled = false;
                UnityEngine.Object.DestroyImmediate(c);
            }
            foreach (var lod in root.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            var drop = root.GetComponent<CharacterDrop>();
            // No drops are left in the CharacterDrop list.
            if (drop != null) drop.m_drops.Clear();

            var text = new System.Text.StringBuilder();
            text.AppendLine(Tr.T("Stone Stag (base Moose, level reference Seeker)"));
            text.AppendLine(Tr.F("Faction {0} (Fenring Cultist)", ch.m_faction));
            text.AppendLine(Tr.F("HP {0}, attacks x{1} as slash, always level 1", ch.m_health, DamageScale.ToString("0.000")));
            var clonedItems = new System.Collections.Generic.List<GameObject>();
            // Each default attack item is cloned under storage, so the Moose's own items are not
            // edited.
            foreach (var original in ch.m_defaultItems)
            {
                if (original == null) continue;
                var model = original.GetComponent<ItemDrop>() ?? throw new InvalidOperationException("Attack item missing ItemDrop: " + original.name);
                var weapon = UnityEngine.Object.Instantiate(original, storage.transform, false);
                weapon.name = "IT_StoneStag_" + original.name;
                var item = weapon.GetComponent<ItemDrop>();
                item.m_itemData = model.m_itemData.Clone();
                var oldShared = model.m_itemData.m_shared;
                // The item data clone still points at the old shared data. A reflective
                // MemberwiseClone gives a shallow copy, and m_attack is cloned separately because
                // the copy would otherwise share it.
                var shared = (ItemDrop.ItemData.SharedData)
                    AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(oldShared, null);
                // Read before the damages are replaced, for the report line.
                var oldDamage = oldShared.m_damages.GetTotalDamage();
                shared.m_attack = shared.m_attack.Clone();
                // Scaled by 0.57, the same factor as the model. A range of 3 becomes 1.71.
                shared.m_attack.m_attackRange *= 0.57f;
                shared.m_aiAttackRange *= 0.57f;
                // "sweep" is checked first, so a name containing both words gets 92 slash.
                // "hooves" gets 105 and anything else 99.
                if (original.name.Contains("sweep")) { shared.m_attackForce = 140f; shared.m_attack.m_staggerMultiplier = 1.5f; }
                shared.m_damages = new HitData.DamageTypes
                {
                    m_slash = original.name.Contains("sweep") ? 92f
                        : original.name.Contains("hooves") ? 105f : 99f,
                };
                // With no per-level damage, only the base slash values apply.
                shared.m_damagesPerLevel = default;
                item.m_itemData.m_shared = shared;
                item.m_itemData.m_dropPrefab = weapon;
                clonedItems.Add(weapon);
                text.AppendLine(Tr.F("  {0}: {1}, slash {2} (was {3})", weapon.name, shared.m_attack.m_attackAnimation, shared.m_damages.m_slash.ToString("0.0"), oldDamage.ToString("0")));
            }
            StoneKit.itemPrefabs.AddRange(clonedItems);
            ch.m_defaultItems = clonedItems.ToArray();
            // Emptied so only the cloned default items are equipped.
            ch.m_randomWeapon = new GameObject[0];
            ch.m_randomArmor = new GameObject[0];
            ch.m_randomShield = new GameObject[0];
            ch.m_randomSets = new Humanoid.ItemSet[0];

            var anim = root.GetComponentInChildren<Animator>(true)
                       ?? throw new InvalidOperationException("Moose Animator missing.");
            // Shrinks the visible model. The attack ranges and the ragdoll use the same 0.57.
            anim.transform.localScale *= 0.57f;
            StoneKit.ApplySkin(root, body, material, owned);
            // The animator keeps animating even when offscreen.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            var col = root.GetComponent<CapsuleCollider>();
            if (col != null)
            {
                // short upright capsule around the body
                col.direction = 1;
                col.radius = 0.44f;
                col.height = 2.15f;
                // With height 2.15 centered at 1.10 on the Y axis, the capsule spans from 0.025 to
                // 2.175 above the root.
                col.center = new Vector3(0f, 1.10f, 0f);
            }

            var byName = new System.Collections.Generic.Dictionary<string, Transform>();
            // When names repeat, the first transform found is kept.
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (!byName.ContainsKey(t.name)) byName[t.name] = t;
            var drarinor = root.AddComponent<DrarinorNeckDriver>();
            var frame = Quaternion.Inverse(root.transform.rotation);      // capture happens in bind pose
            drarinor.Bones = new Transform[StagPose.Bones.Length];
            drarinor.Rest = new Quaternion[StagPose.Bones.Length];
            drarinor.Sculpt = new Quaternion[StagPose.Bones.Length];
            drarinor.Untwist = new float[StagPose.Bones.Length];
            for (int i = 0; i < StagPose.Bones.Length; i++)
            {
                // Registration throws, naming the bone, if any pose bone is absent.
                if (!byName.TryGetValue(StagPose.Bones[i].Name, out drarinor.Bones[i]))
                    throw new InvalidOperationException("Moose bone missing: " + StagPose.Bones[i].Name);
                // Rest is stored relative to the root, in the same frame LateUpdate uses.
                drarinor.Rest[i] = frame * drarinor.Bones[i].rotation;
                drarinor.Sculpt[i] = StagPose.Bones[i].Sculpt;
                drarinor.Untwist[i] = StagPose.Bones[i].Untwist;
            }
            // In degrees. It is scaled per bone by Untwist and by the activity weight in
            // LateUpdate.
            drarinor.HeadYaw = -77.005f;
            root.AddComponent<DrarinorStoneCreature>();
            root.AddComponent<DrarinorSidestep>();
            root.AddComponent<DrarinorLevelLock>();
            foreach (var weapon in clonedItems) StoneKit.RegisterScene(scene, weapon);

            var ragdoll = StoneKit.BuildRagdoll(scene, moose, root, PrefabName + "_Ragdoll", body, material, anim.transform.name,
                0.57f);
            // Replaces the earlier death-effects result with one that includes the ragdoll.
            ch.m_deathEffects = StoneKit.BuildDeathEffects(ch.m_deathEffects, ragdoll);

            StoneKit.RegisterScene(scene, root);
            StoneKit.RegisterItems(ObjectDB.instance);
            // Set only after every step succeeded.
            report = text.ToString().TrimEnd();
            StoneKit.Log.LogDebug(report);
        }
    }

    /// <summary>
    /// Head yaw layered on top of the animated neck bones. The yaw is weighted
    /// by how much the stag is doing: it eases in while the stag is alerted,
    /// attacking or moving, and eases back out while it idles.
    /// </summary>
    public sealed class DrarinorNeckDriver : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Parallel arrays indexed like StagPose.Bones and filled by Register.
        /// </summary>
        public Transform[] Bones;
        public Quaternion[] Rest;
        public Quaternion[] Sculpt;
        public float[] Untwist;
        public float HeadYaw;

        private Character character;
        private BaseAI ai;
        /// <summary>
        /// Reused buffer, reallocated only when the bone count changes.
        /// </summary>
        private Quaternion[] delta;
        private float look;

        private void Awake() { character = GetComponent<Character>(); ai = GetComponent<BaseAI>(); }

        // 1 while alerted, attacking or moving, decaying to 0 while idle.
        private void LateUpdate()
        {
            if (Bones == null || Bones.Length == 0 || character == null || character.IsDead()) return;
            if (delta == null || delta.Length != Bones.Length) delta = new Quaternion[Bones.Length];
            // && binds tighter than ||. The stag is active when it is alerted, attacking, or
            // moving faster than 0.5 per second (square 0.25).
            bool aware = ai != null && ai.IsAlerted() || character.InAttack()
                         || character.GetVelocity().sqrMagnitude > 0.25f;
            // At 1.8 per second, going from 0 to 1 takes about 0.56 s.
            look = Mathf.MoveTowards(look, aware ? 1f : 0f, Time.deltaTime * 1.8f);
            // For example, look 0.25 gives k 0.15625 and look 0.5 gives k 0.5.
            float k = look * look * (3f - 2f * look); // smoothstep ease

            var frame = transform.rotation;
            var inv = Quaternion.Inverse(frame);
            // All deltas are read before any bone is written, because rotating a parent changes
            // the world rotation of its children.
            for (int i = 0; i < Bones.Length; i++)
                delta[i] = Bones[i] != null ? inv * Bones[i].rotation * Quaternion.Inverse(Rest[i])
                                           : Quaternion.identity;
            for (int i = 0; i < Bones.Length; i++)
            {
                if (Bones[i] == null) continue;
                // With Untwist 0.5 and k 1, this turns 38.5025 degrees about up. With k 0 it is
                // the identity.
                var yaw = Quaternion.AngleAxis(-HeadYaw * Untwist[i] * k, Vector3.up);
                Bones[i].rotation = frame * delta[i] * yaw * Sculpt[i] * Rest[i];
            }
        }
    }

    /// <summary>
    /// Keeps every stone stag at level 1: the owner resets any other level on
    /// start, keeping its current health within the new maximum.
    /// </summary>
    public sealed class DrarinorLevelLock : UnityEngine.MonoBehaviour
    {
        private void Start()
        {
            var ch = GetComponent<Character>();
            var view = GetComponent<ZNetView>();
            // Only the owner acts, and only when the level is not already 1.
            if (ch == null || view == null || !view.IsValid() || !view.IsOwner() || ch.GetLevel() == 1) return;
            // Health is read before SetLevel changes the maximum, then clamped to the new maximum.
            var health = ch.GetHealth();
            ch.SetLevel(1);
            ch.SetHealth(Mathf.Min(health, ch.GetMaxHealth()));
        }
    }
}
