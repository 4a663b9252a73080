/*
 * Builds a boss creature by cloning the game's Skeleton prefab with its own sword and mace copies,
 * registering the clones in ZNetScene's prefab tables, then runs two scripted specials on the
 * spawned creature. Register runs at scene setup. On each instance, Awake sizes the capsule and
 * builds the dash trail. On the network owner, FixedUpdate calls Tick, which starts a leap (mode
 * 1) or an orb charge (mode 2) from cooldown timers and target distance and sets Scripted. The
 * Harmony prefix finds Scripted through the static Active list and skips MonsterAI.UpdateAI while
 * it is set. The animation steps passed to OnCharge and OnLeap move each special through its
 * phases, and Update, which is not gated on ownership, draws the orbs and the crouch ring.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// The second Draugmar: the game's skeleton with the warrior skin and donor proportions,
    /// armed with its own copies of the skeleton's sword and mace.
    ///
    /// THE SPECIALS:
    /// - Now and then in a fight he raises EIGHT fire orbs that circle him, rise one after another
    ///   and are then thrown at the ground by the target, 0.2 seconds apart, each striking with fire
    ///   and lightning where it lands.
    /// - Less often he crouches (a red ring pulsing on the ground), dashes flat at the player with a
    ///   red trail behind him, stops 2.2 metres short of them and lands with a shockwave.
    /// </summary>
    public sealed class Draugmar : MonoBehaviour
    {
        /// <summary>
        /// Register keys the clone in ZNetScene's named table by the stable hash of this name, so
        /// lookups by name find it like a built-in prefab.
        /// </summary>
        internal static readonly string PrefabName = Host.Id("TD_CryptWarden_Draugmar");
        internal static readonly string SwordItem = Host.Id("TD_DraugmarSword");
        internal static readonly string MaceItem = Host.Id("TD_DraugmarMace");

        /// <summary>
        /// OrbPos spaces the orbs 360 / 8 = 45 degrees apart, and Tick throws at most this many per
        /// charge.
        /// </summary>
        internal const int Balls = 8;
        /// <summary>
        /// CircleTime, RiseGap and RiseTime shape OrbPos. FireLead and FireGap set when orb i
        /// leaves: orb 0 goes 0.1 s after the throw step and orb 7 goes 0.1 + 7 × 0.2 = 1.5 s after
        /// it.
        /// </summary>
        const float CircleTime = 1.5f;
        const float RiseGap = 0.15f;
        const float RiseTime = 0.7f;
        const float FireLead = 0.1f;
        const float FireGap = 0.2f;
        /// <summary>
        /// Tick eases the dash over this many seconds and stops it on its own 0.4 s after the tween
        /// should have ended.
        /// </summary>
        const float DashTime = 0.32f;
        static readonly Color Red = new Color(1f, 0.1f, 0.06f, 0.95f);

        /// <summary>
        /// Set by Register only after both weapon clones exist.
        /// </summary>
        internal static GameObject SwordPrefab, MacePrefab;
        /// <summary>
        /// Awake adds every instance and OnDestroy removes it. AiPatch scans this list to match a
        /// MonsterAI to its Draugmar, so the cost grows with the number of live ones.
        /// </summary>
        internal static readonly List<Draugmar> Active = new List<Draugmar>();

        /// <summary>Skips MonsterAI's UpdateAI while one of his specials is running.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class AiPatch
        {
            /// <summary>
            /// Harmony skips the original UpdateAI when a prefix returns false, and __result = true
            /// is the value reported in its place. Any other MonsterAI, or a Draugmar outside a
            /// special, runs the original as usual.
            /// </summary>
            static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                foreach (var d in Active)
                {
                    if (d != null && d.ai == __instance && d.Scripted) { __result = true; return false; }
                }
                return true;
            }
        }

        Character character;
        MonsterAI ai;
        ZNetView nview;
        ZSyncAnimation zanim;
        Rigidbody body;
        CapsuleCollider capsule;
        DonorRig donor;
        /// <summary>
        /// Used when the creature has no DonorRig; Awake overwrites it otherwise.
        /// </summary>
        float height = 3.5f;

        /// <summary>
        /// Begin sets this, Tick sets it again on every tick while a mode is on, and EndSpecial
        /// clears it. AiPatch reads it.
        /// </summary>
        internal bool Scripted;
        /// <summary>
        /// nextLeap at 0 means the timers are not yet seeded. Tick seeds both on its first run.
        /// </summary>
        float nextLeap, nextCharge, modeStart;
        int mode;                // 0 nothing, 1 leap, 2 orb charge
        /// <summary>
        /// Tick refreshes this from the AI on every tick, so OnLeap aims at the latest target.
        /// </summary>
        Character target;

        // The leap: a flat dash from where he stands to just short of the target.
        bool dashing;
        float dashStart;
        Vector3 dashFrom, dashTo;
        /// <summary>
        /// Counts the orbs thrown in the current charge. Tick uses it as the index of the next orb
        /// to throw.
        /// </summary>
        int launched;

        // The eight orbs, pure visual - the throws are the game's own projectiles.
        readonly List<Transform> orbs = new List<Transform>();
        /// <summary>
        /// A value of -1 marks a phase not yet reached, and the checks test for &gt; 0f.
        /// </summary>
        float orbStart = -1f, riseStart = -1f, fireStart = -1f;
        LineRenderer crouchRing;
        float crouchStart = -1f;
        TrailRenderer trail;

        // -------- the make-sure-it-exists step --------

        /// <summary>
        /// Clones the game's skeleton: it gets the warrior skin, the animation overrides from the
        /// bundle, and its own copies of the skeleton's sword and mace as default items.
        /// </summary>
        internal static void Register(ZNetScene scene, GameObject storage)
        {
            GameObject skeleton = scene.GetPrefab("Skeleton");
            AssetBundle bundle = Creatures.Load("td_draugmar");
            // Bails out before any cloning when the Skeleton, its Character, the bundle or the
            // warrior skin data is missing.
            if (skeleton == null || skeleton.GetComponent<Character>() == null || bundle == null
                || SkinData.Load("warrior") == null)
            { Host.Log.LogWarning("IT dung: Draugmar (second version) is not made: no Skeleton, bundle or model."); return; }
            // ZNetScene keeps its hash-to-prefab dictionary private, so it is read by reflection
            // in order to add the clones next to the built-in prefabs.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // The sword deals pure pierce 62 and reaches 3.4 m, and the AI swings it every 3 s.
            // The mace below deals pure blunt 84, reaches 3.6 m and is swung every 4.5 s.
            GameObject sword = CloneItem(scene, storage, named, "skeleton_sword", SwordItem,
                s => { s.m_damages = Damage(0f, 62f, 0f); Reach(s, 3.4f, 3f, 3f, 2.6f); });
            GameObject mace = CloneItem(scene, storage, named, "skeleton_mace", MaceItem,
                s => { s.m_damages = Damage(0f, 0f, 84f); Reach(s, 3.6f, 3.3f, 4.5f, 2.6f); });
            if (sword == null || mace == null)
            { Host.Log.LogWarning("IT dung: Draugmar: the skeleton's sword or mace is not in the game."); return; }
            SwordPrefab = sword; MacePrefab = mace;
            Items.AddCog(ObjectDB.instance);

            GameObject clone = UnityEngine.Object.Instantiate<GameObject>(skeleton, storage.transform, false);
            clone.name = PrefabName;
            var c = clone.GetComponent<Character>();
            c.m_name = Host.T("Draugmar the Hollow Knight");
            c.m_defeatSetGlobalKey = ""; c.m_bossEvent = "";
            // Walk speed is capped rather than set, so it never exceeds the 4.4 run speed.
            c.m_health = 1200f;
            c.m_speed = 4.4f; c.m_runSpeed = 4.4f; c.m_walkSpeed = Mathf.Min(c.m_walkSpeed, 4.4f);
            // Immune to fire and poison, weak to blunt, resistant to pierce.
            var dm = c.m_damageModifiers;
            // The modifiers are copied into dm, edited, and written back through the assignment
            // below; without that write-back the edits would not land on the Character.
            dm.m_fire = HitData.DamageModifier.Immune; dm.m_poison = HitData.DamageModifier.Immune;
            dm.m_blunt = HitData.DamageModifier.Weak; dm.m_pierce = HitData.DamageModifier.Resistant;
            c.m_damageModifiers = dm;

            var humanoid = clone.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                // The random weapon, shield, armour, set and item lists are emptied, so he spawns
                // with only these two weapons and none of the Skeleton's random gear.
                humanoid.m_defaultItems = new[] { sword, mace };
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];
            }
            var drop = clone.GetComponent<CharacterDrop>();
            // An empty list gives the creature no drops at all.
            if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>();
            // Keeps every death effect except those whose prefab name contains "ragdoll" in any
            // case. Null entries are dropped as well.
            if (c.m_deathEffects != null && c.m_deathEffects.m_effectPrefabs != null)
            {
                var keep = new List<EffectList.EffectData>();
                foreach (var fx in c.m_deathEffects.m_effectPrefabs)
                    if (fx != null && fx.m_prefab != null && fx.m_prefab.name.ToLowerInvariant().IndexOf("ragdoll", StringComparison.Ordinal) < 0)
                        keep.Add(fx);
                c.m_deathEffects.m_effectPrefabs = keep.ToArray();
            }

            RigKit.Apply(clone, "warrior", BrotherLook.NewMaterial("warrior"), RigKit.Owned);

            var animator = clone.GetComponentInChildren<Animator>(true);
            if (animator == null || animator.runtimeAnimatorController == null)
            { Host.Log.LogWarning("IT dung: Draugmar: the donor has no animator."); return; }
            animator.runtimeAnimatorController = Overridden(animator.runtimeAnimatorController, bundle);
            // Unity sends animation events to components on the Animator's own GameObject, which
            // is why the event component goes there and not on the root.
            animator.gameObject.AddComponent<DraugmarEvents>();

            clone.AddComponent<Draugmar>();
            // Registered under the stable hash of its name, the same way CloneItem registers the
            // weapons.
            named[clone.name.GetStableHashCode()] = clone;
            if (!scene.m_prefabs.Contains(clone)) scene.m_prefabs.Add(clone);
            Host.Log.LogInfo("IT dung: Draugmar, second version (" + PrefabName + ", from " + skeleton.name + ") is made.");
        }

        /// <summary>
        /// Any damage type not passed here stays at zero.
        /// </summary>
        static HitData.DamageTypes Damage(float slash, float pierce, float blunt)
        { return new HitData.DamageTypes { m_slash = slash, m_pierce = pierce, m_blunt = blunt }; }

        /// <summary>
        /// Gives the weapon its own copy of the attack with the given reach and height, and sets the
        /// AI's swing range, interval and angle for it.
        /// </summary>
        static void Reach(ItemDrop.ItemData.SharedData s, float range, float aiRange, float interval, float height)
        {
            // The weapon gets its own attack object here because the shared data it receives is
            // only a shallow copy and still points at the Skeleton weapon's attack.
            s.m_attack = s.m_attack.Clone();
            s.m_attack.m_attackRange = range; s.m_attack.m_attackHeight = height;
            s.m_attack.m_attackHeightChar1 = 0f; s.m_attack.m_attackHeightChar2 = 0f;
            s.m_attack.m_attackRayWidth = 0.6f;
            s.m_aiAttackRange = aiRange; s.m_aiAttackRangeMin = 0f;
            s.m_aiAttackInterval = interval; s.m_aiAttackMaxAngle = 25f;
        }

        /// <summary>
        /// Returns null when the source prefab is missing or has no ItemDrop. Otherwise it returns
        /// a clone with its own item data and its own shared data, edited by the callback and
        /// registered in both scene tables.
        /// </summary>
        static GameObject CloneItem(ZNetScene scene, GameObject storage, Dictionary<int, GameObject> named, string source, string name, Action<ItemDrop.ItemData.SharedData> edit)
        {
            GameObject original = scene.GetPrefab(source);
            if (original == null || original.GetComponent<ItemDrop>() == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate<GameObject>(original, storage.transform, false);
            clone.name = name;
            var drop = clone.GetComponent<ItemDrop>();
            drop.m_itemData = original.GetComponent<ItemDrop>().m_itemData.Clone();
            // object.MemberwiseClone is protected, so it is invoked by reflection. The copy is
            // shallow, which means the edit callback must replace reference fields, as Reach does
            // with m_attack, rather than change them in place.
            var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), nameof(MemberwiseClone)).Invoke(original.GetComponent<ItemDrop>().m_itemData.m_shared, null);
            edit(shared);
            drop.m_itemData.m_shared = shared;
            // Points the item's drop prefab at the clone, so a dropped copy spawns as the clone
            // and not as the Skeleton's weapon.
            drop.m_itemData.m_dropPrefab = clone;
            named[name.GetStableHashCode()] = clone;
            if (!scene.m_prefabs.Contains(clone)) scene.m_prefabs.Add(clone);
            return clone;
        }

        /// <summary>
        /// For each donor clip whose name is a key in the map, loads the bundle clip of the mapped
        /// name and overrides it. Every other pair, and any key whose bundle clip is missing, keeps
        /// its existing override. For example, with no "Thrust" in the bundle, "Standing Melee
        /// Attack Horizontal" keeps the donor's clip and gets logged.
        /// </summary>
        static RuntimeAnimatorController Overridden(RuntimeAnimatorController donorController, AssetBundle bundle)
        {
            var ov = new AnimatorOverrideController(donorController) { name = "IT dung Draugmar" };
            var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            ov.GetOverrides(pairs);
            var give = new Dictionary<string, string>
            {
                { "Standing Melee Attack Horizontal", "Thrust" },
                { "Skeleton_mace", "Slash" },
                { "Skeleton Fire Attack", "Charge" },
                { "Bow Aim Recoil", "LeapMain" },
                { "Bow Aim Idle 01", "LeapIn" },
            };
            var swapped = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            var bound = new HashSet<string>();
            foreach (var p in pairs)
            {
                string file;
                if (p.Key != null && give.TryGetValue(p.Key.name, out file))
                {
                    var clip = bundle.LoadAsset<AnimationClip>(file);
                    if (clip != null) { swapped.Add(new KeyValuePair<AnimationClip, AnimationClip>(p.Key, clip)); bound.Add(p.Key.name); continue; }
                }
                swapped.Add(p);
            }
            // ApplyOverrides gets the full list, including unchanged pairs, so no override is
            // lost.
            ov.ApplyOverrides(swapped);
            // Logs each map key that was never bound, together with every donor clip name, so a
            // renamed donor clip can be spotted.
            foreach (string key in give.Keys)
                if (!bound.Contains(key))
                    Host.Log.LogWarning("IT dung Draugmar: the donor's clip '" + key + "' was not found, its animation stays the donor's. The donor's clips: " + string.Join(", ", pairs.ConvertAll(x => x.Key != null ? x.Key.name : "-").ToArray()));
            return ov;
        }

        // -------- state machine --------

        void Awake()
        {
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            nview = GetComponent<ZNetView>();
            zanim = GetComponent<ZSyncAnimation>();
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            donor = GetComponent<DonorRig>();
            // Everything below that uses height, including capsule, trail and orb rings, scales
            // with the donor's standing height.
            height = donor != null ? donor.Stand : 3.5f;

            // The capsule is fitted to the donor's standing height.
            float s = Mathf.Max(0.01f, transform.lossyScale.y);
            if (capsule != null)
            { capsule.direction = 1; capsule.height = height / s; capsule.radius = 0.75f / s; capsule.center = new Vector3(0f, height / s / 2f, 0f); }

            // The dash's trail: TrailRenderer, line material, no shadow.
            var t = new GameObject(Host.Id("TD_DashTrail"));
            t.transform.SetParent(transform, false);
            // Placed at mid-body. The trail lives 0.4 s and tapers from a third of his height to
            // nothing.
            t.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
            trail = t.AddComponent<TrailRenderer>();
            trail.time = 0.40f;
            trail.startWidth = height * 0.34f; trail.endWidth = 0f;
            trail.emitting = false; trail.numCapVertices = 2;
            trail.material = BrotherLook.NewLineMaterial();
            trail.startColor = Red; trail.endColor = new Color(1f, 0.1f, 0.06f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Paired with the removal in OnDestroy. A disabled instance stays in the list until
            // destroyed.
            Active.Add(this);
        }

        void OnDestroy() { Active.Remove(this); ClearOrbs(); HideCrouchRing(); }

        /// <summary>
        /// Clears only the visuals. The mode and Scripted stay as they are.
        /// </summary>
        void OnDisable() { ClearOrbs(); HideCrouchRing(); }

        /// <summary>The charge's animation steps: 0 makes the orbs, 1 starts their rise, 2 starts the throws, 3 ends the charge.</summary>
        internal void OnCharge(int step)
        {
            // The visual work runs wherever these steps arrive. Only the owner ends the mode,
            // because Tick, which owns the mode, runs only there.
            if (step == 0)
            {
                MakeOrbs();
                // Resetting the rise and fire times makes a fresh charge start circling, unrisen
                // and unfired, even if an earlier charge was cut short.
                orbStart = Time.time; riseStart = fireStart = -1f; launched = 0;
            }
            else if (step == 1) riseStart = Time.time;
            else if (step == 2)
            {
                // Resetting launched lets Tick count this charge's throws from zero against the
                // new fireStart.
                fireStart = Time.time; launched = 0;
            }
            else if (step == 3)
            {
                ClearOrbs();
                if (nview != null && nview.IsValid() && nview.IsOwner()) EndSpecial();
            }
        }

        /// <summary>
        /// 2: the crouch, with the red ring on the ground. 0: the dash, with the red trail behind him.
        /// Any other step: the landing - the troll's ground slam and the goblin king's ground punch,
        /// a red ring bursting out, and the blow around the landing spot.
        /// </summary>
        internal void OnLeap(int step)
        {
            // The ring is only created here. Update grows and pulses it around him each frame.
            if (step == 2) { crouchStart = Time.time; ShowCrouchRing(); return; }
            if (step == 0)
            {
                HideCrouchRing();
                // Clearing first stops the new trail from joining onto the last dash's leftover
                // segment.
                if (trail != null) { trail.Clear(); trail.emitting = true; }
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    // With no target, he dashes toward a point 10 m straight ahead.
                    Vector3 there = target != null ? target.transform.position : transform.position + transform.forward * 10f;
                    Vector3 flat = there - transform.position; flat.y = 0f;
                    // A target almost exactly on top of him would give a zero vector to normalise,
                    // so his forward direction is used instead.
                    if (flat.sqrMagnitude < 0.01f) flat = transform.forward;
                    flat.Normalize();
                    dashFrom = transform.position;
                    // Stops 2.2 m short along the flat direction. A target 12 m away gives a dash
                    // of about 9.8 m, then snapped to the ground below.
                    dashTo = there - flat * 2.2f;
                    dashTo.y = Ground(dashTo);
                    dashing = true;
                    dashStart = Time.time;
                    transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
                }
            }
            else
            {
                if (trail != null) trail.emitting = false;
                // The blow and effects centre 1.6 m in front of him, on the ground.
                Vector3 spot = transform.position + transform.forward * 1.6f;
                spot.y = Ground(spot) + 0.05f;
                // Two game VFX layered, no new assets.
                GameObject shock = Fx.Play("vfx_troll_groundslam", spot, Quaternion.identity, 3f, 1.3f, null);
                if (shock != null) Vfx.Tint(shock, 0.00f);
                GameObject punch = Fx.Play("fx_goblinking_groundpunch", spot, Quaternion.identity, 3f, 1.6f, null);
                if (punch != null) Vfx.Tint(punch, 0.000f);
                Fx.Shake(spot, 40f, 0.35f);
                // A ring 5 m across the landing spot bursts out over 0.55 s.
                StartCoroutine(RingBurst(spot, 5f, 0.55f));
                // The special ends a fixed time after the landing.
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    // If the landing step comes before the tween finishes, he is snapped to the
                    // end point so the blow lands where the dash was going.
                    if (dashing) MoveTo(dashTo);
                    dashing = false;
                    Restore();
                    // Players within 4.6 m take 84 blunt with a push of 46.
                    Burst(spot, 4.6f, 0f, 84f, 46f);
                    // Invoke finds EndSpecial by name, so renaming that method would silently
                    // break the end of the leap.
                    Invoke("EndSpecial", 1.1f);
                }
            }
        }

        /// <summary>
        /// The ring is world-space and unparented, so it does not follow him; Circle has to place
        /// its 48 points every time it moves.
        /// </summary>
        LineRenderer MakeRing(float width)
        {
            var o = new GameObject(Host.Id("TD_RedRing"));
            var lr = o.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; lr.loop = true; lr.positionCount = 48;
            lr.startWidth = width; lr.endWidth = width;
            lr.material = BrotherLook.NewLineMaterial();
            lr.startColor = lr.endColor = Red;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        /// <summary>
        /// Puts point i at angle i × 360 / 48 = 7.5 degrees apart and snaps each one to the ground
        /// plus 0.12 m, so the ring hugs slopes.
        /// </summary>
        static void Circle(LineRenderer lr, Vector3 centre, float radius)
        {
            for (int i = 0; i < lr.positionCount; i++)
            {
                float a = i * Mathf.PI * 2f / lr.positionCount;
                Vector3 p = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                p.y = Ground(p) + 0.12f;
                lr.SetPosition(i, p);
            }
        }

        /// <summary>
        /// The radius grows with the square root of progress. At a quarter of the time it is 0.15 +
        /// 0.85 × 0.5 = 0.575 of full, about 2.9 m for radius 5. Meanwhile alpha fades from 1 to 0
        /// and width shrinks from 0.45 to 0.135; the ring is destroyed at the end.
        /// </summary>
        IEnumerator RingBurst(Vector3 at, float radius, float seconds)
        {
            var lr = MakeRing(0.35f);
            float t = 0f;
            while (t < seconds)
            {
                float k = t / seconds;
                Circle(lr, at, radius * (0.15f + 0.85f * Mathf.Sqrt(k)));
                var c = Red; c.a = 1f - k; lr.startColor = lr.endColor = c;
                lr.startWidth = lr.endWidth = 0.45f * (1f - 0.7f * k);
                yield return null;
                t += Time.deltaTime;
            }
            UnityEngine.Object.Destroy(lr.gameObject);
        }

        void ShowCrouchRing()
        {
            // Reuses a ring that already exists, so repeated crouch steps never stack rings.
            if (crouchRing == null) crouchRing = MakeRing(0.20f);
        }

        void HideCrouchRing()
        {
            // Resetting crouchStart keeps a later ring from inheriting the old age.
            crouchStart = -1f;
            if (crouchRing != null) { UnityEngine.Object.Destroy(crouchRing.gameObject); crouchRing = null; }
        }

        // -------- the eight orbs --------

        void MakeOrbs()
        {
            // The game visual is tried for all eight orbs. If any one fails, all are thrown away
            // and replaced by spheres, so the set is never mixed.
            ClearOrbs();
            for (int i = 0; i < Balls; i++)
            {
                GameObject v = Vfx.Visual("staff_clusterbombstaff_splinter_projectile", transform.position, 1f);
                if (v == null) break;
                v.name = Host.Id("TD_FireOrb");
                orbs.Add(v.transform);
            }
            // The game's projectile visual is the default; tinted spheres are the fallback.
            if (orbs.Count == Balls) return;
            foreach (var o in orbs) if (o != null) UnityEngine.Object.Destroy(o.gameObject);
            orbs.Clear();
            var mat = BrotherLook.NewLineMaterial(); mat.color = new Color(1f, 0.55f, 0.12f, 0.95f);
            for (int i = 0; i < Balls; i++)
            {
                // The spheres share one material, and their colliders are removed so the orbs
                // cannot push or block anything.
                var o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                o.name = Host.Id("TD_FireOrb");
                var col = o.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
                var rnd = o.GetComponent<Renderer>(); rnd.sharedMaterial = mat;
                rnd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                orbs.Add(o.transform);
            }
        }

        void ClearOrbs()
        {
            foreach (var o in orbs) if (o != null) UnityEngine.Object.Destroy(o.gameObject);
            orbs.Clear();
            // Resetting the phase times stops a leftover fire time from hiding or throwing a later
            // charge's orbs.
            orbStart = riseStart = fireStart = -1f;
        }

        /// <summary>
        /// Also gives Tick the launch point for each throw, so a projectile leaves from where its
        /// orb is drawn.
        /// </summary>
        Vector3 OrbPos(int i, float now)
        {
            float circled = now - orbStart;
            // One full turn in 1.5 seconds, then 110 degrees a second; once the rise starts each orb
            // climbs and widens its ring in turn, 0.15 seconds after the one before it.
            float hand = (360f * Mathf.Min(circled, CircleTime) / CircleTime) + Mathf.Max(0f, circled - CircleTime) * 110f;
            float slot = i * 360f / Balls;
            float rise = 0f;
            if (riseStart > 0f)
                rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - riseStart - i * RiseGap) / RiseTime));
            float angle = (slot + hand + rise * 50f) * Mathf.Deg2Rad;
            // For a height of 3.5, the ring widens from 1.47 to 2.45 m, the orbs climb from 2.03
            // to 4.27 m, and a full rise adds 50 degrees of turn.
            float ring = Mathf.Lerp(0.42f, 0.7f, rise) * height;
            float up = Mathf.Lerp(0.58f, 1.22f, rise) * height;
            return transform.position + Vector3.up * up + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
        }

        void Update()
        {
            // Dying or being staggered takes the orbs and the ring with him, whatever the mode.
            if (character != null && (character.IsDead() || character.IsStaggering()))
            { ClearOrbs(); HideCrouchRing(); return; }
            if (orbs.Count > 0)
            {
                float now = Time.time;
                // Orbs older than 8 s are removed even if the end step never came.
                if (now - orbStart > 8f) ClearOrbs();
                else
                {
                    // The orbs grow from nothing to full size over the first 0.35 s.
                    float grow = Mathf.Clamp01((now - orbStart) / 0.35f);
                    for (int i = 0; i < orbs.Count; i++)
                    {
                        var o = orbs[i];
                        if (o == null) continue;
                        // Uses the same timing as Tick's launch condition, so each orb vanishes as
                        // its projectile would leave.
                        bool fired = fireStart > 0f && now - fireStart >= FireLead + i * FireGap;
                        o.gameObject.SetActive(!fired);
                        o.position = OrbPos(i, now);
                        // Each orb's size pulses by 12 percent, with a phase offset by its index
                        // so the orbs do not pulse together.
                        o.localScale = Vector3.one * (1.25f * grow * (1f + 0.12f * Mathf.Sin(now * 9f + i)));
                    }
                }
            }
            if (crouchRing != null)
            {
                float age = Time.time - crouchStart;
                // The ring lives at most 6 s.
                if (age > 6f) { HideCrouchRing(); return; }
                // The phase grows with age squared, so the pulses speed up the longer he crouches.
                float pulse = 0.5f + 0.5f * Mathf.Sin(age * (3f + age * 2f));
                // The radius widens from 1.4 to 2.8 m over 3.5 s, plus up to 0.2 m of pulse. Alpha
                // rises from 0.35 to between 0.71 and 0.95, and width grows from 0.14 to 0.32.
                Circle(crouchRing, transform.position, Mathf.Lerp(1.4f, 2.8f, Mathf.Clamp01(age / 3.5f)) + 0.2f * pulse);
                var c = Red; c.a = 0.35f + 0.6f * Mathf.Clamp01(age / 3.5f) * (0.6f + 0.4f * pulse);
                crouchRing.startColor = crouchRing.endColor = c;
                crouchRing.startWidth = crouchRing.endWidth = 0.14f + 0.18f * Mathf.Clamp01(age / 3.5f);
            }
        }

        /// <summary>
        /// Puts him straight at a point: the capsule turns into a trigger and gravity is off
        /// until Restore gives them back.
        /// </summary>
        void MoveTo(Vector3 p)
        {
            if (capsule != null) capsule.isTrigger = true;
            // The body and the transform are both set so physics and rendering agree on his
            // position, and zeroing velocity stops leftover motion from carrying him off the
            // tween.
            if (body != null) { body.position = p; body.linearVelocity = Vector3.zero; body.useGravity = false; }
            transform.position = p;
        }

        void Restore()
        {
            // Also re-enables the capsule.
            if (capsule != null) { capsule.enabled = true; capsule.isTrigger = false; }
            if (body != null) body.useGravity = true;
        }

        void Face(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            // Turns a quarter of the remaining angle per call, so repeated calls close in on the
            // target direction without snapping.
            var q = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 0.25f);
            transform.rotation = q;
            if (body != null) body.rotation = q;
        }

        static float Ground(Vector3 p)
        {
            RaycastHit hit;
            // The ray starts 3 m above p and reaches 14 m down, so it finds surfaces from 3 m
            // above to 11 m below p. On a miss, p's own height is kept.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out hit, 14f, LayerMask.GetMask(new[] { "Default", "static_solid", "terrain", "piece" })))
                return hit.point.y;
            return p.y;
        }

        /// <summary>Runs the specials on the owner of the creature only.</summary>
        void FixedUpdate()
        {
            if (nview == null || !nview.IsValid() || character == null || !nview.IsOwner() || character.IsDead()) return;
            // An exception ends the special, so Scripted cannot stay set and freeze the AI.
            try { Tick(); }
            catch (Exception e) { Host.Log.LogWarning("IT dung Draugmar: " + e); EndSpecial(); }
        }

        void Tick()
        {
            // Seeds the timers on the first tick, so the first charge can come after 5 s and the
            // first leap after 9 s.
            if (nextLeap == 0f) { float now = Time.time; nextLeap = now + 9f; nextCharge = now + 5f; }
            target = ai != null ? ai.GetTargetCreature() : null;
            if (mode == 0)
            {
                // No special starts without a target, during a swing or while staggered.
                if (target == null || character.InAttack() || character.IsStaggering()) return;
                float d = Vector3.Distance(transform.position, target.transform.position);
                // The leap is checked first. With both due and the target 15 m away he leaps; at 5
                // m only the charge's 4–26 m window fits.
                if (Time.time >= nextLeap && d > 7f && d < 20f) { Begin(1); return; }
                if (Time.time >= nextCharge && d > 4f && d < 26f) { Begin(2); return; }
                return;
            }

            Scripted = true;
            // Zeroing the move direction stops him walking while the special runs, since UpdateAI
            // is skipped.
            character.SetMoveDir(Vector3.zero);
            // A stagger, or a special that runs too long, ends it.
            if (character.IsStaggering() || Time.time - modeStart > 9f) { EndSpecial(); return; }
            if (target != null && !dashing) Face(target.transform.position - transform.position);
            if (dashing)
            {
                // A smoothstep ease, so the dash starts and ends gently and is fastest mid-way.
                float k = Mathf.Clamp01((Time.time - dashStart) / DashTime);
                float u = k * k * (3f - 2f * k);
                MoveTo(Vector3.Lerp(dashFrom, dashTo, u));
                // Should the landing step never come, the dash ends by itself a little after the tween.
                if (Time.time - dashStart > DashTime + 0.4f) { dashing = false; Restore(); }
            }
            if (mode == 2 && fireStart > 0f && target != null)
            {
                // The loop catches up, so a late tick throws every orb that is due. With no
                // target, throws wait and launched stays where it is.
                while (launched < Balls && Time.time - fireStart >= FireLead + launched * FireGap)
                {
                    Vector3 aim = target.transform.position; aim.y = Ground(aim) + 0.1f;
                    Throw(OrbPos(launched, Time.time), aim);
                    launched++;
                }
            }
        }

        void Begin(int m)
        {
            mode = m; modeStart = Time.time; Scripted = true;
            dashing = false; launched = 0;
            // After a leap, the next leap comes in 14–18 s and the charge waits at least 8 s.
            // After a charge, the next charge comes in 13–16 s and the leap waits at least 6 s.
            if (m == 1) { nextLeap = Time.time + UnityEngine.Random.Range(14f, 18f); nextCharge = Mathf.Max(nextCharge, Time.time + 8f); }
            else { nextCharge = Time.time + UnityEngine.Random.Range(13f, 16f); nextLeap = Mathf.Max(nextLeap, Time.time + 6f); }
            // The animator triggers start the animations whose steps arrive in OnLeap and
            // OnCharge.
            if (zanim != null) zanim.SetTrigger(m == 1 ? "attack_bow" : "attack_fire");
        }

        void EndSpecial()
        {
            mode = 0; Scripted = false; dashing = false;
            // Gives back the collision and gravity that MoveTo took away.
            Restore();
            if (character != null) character.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// Shoots one orb at the ground by the target - the splinter projectile if the game has it,
        /// the fireball otherwise - and strikes the spot once it has landed.
        /// </summary>
        void Throw(Vector3 from, Vector3 ground)
        {
            var hit = new HitData();
            // The orb's hit cannot be blocked but can be dodged.
            hit.m_blockable = false; hit.m_dodgeable = true; hit.m_ranged = true;
            hit.m_hitType = HitData.HitType.EnemyHit; hit.m_statusEffectHash = 0;
            ZNetScene s = ZNetScene.instance;
            string orb = s != null && s.GetPrefab(Vfx.Splinter) != null ? Vfx.Splinter : "staff_fireball_projectile";
            // Speed is distance / 0.85, so the flight takes about 0.85 s. The strike at 0.89 s
            // falls just after the landing.
            Launch(orb, from, ground, Vector3.Distance(from, ground) / 0.85f, hit);
            StartCoroutine(StrikeLater(ground, 0.89f));
        }

        IEnumerator StrikeLater(Vector3 ground, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (character == null || character.IsDead()) yield break;
            // Players within 2.3 m of the impact take 12 fire and 30 lightning with a push of 28.
            BurstElement(ground, 2.3f, 12f, 30f, 28f);
            Vfx.Everywhere(nview, "staff_thunderblood_aoe", ground, 0.9f);
        }

        void Launch(string prefabName, Vector3 from, Vector3 aim, float speed, HitData hit)
        {
            var s = ZNetScene.instance;
            GameObject prefab = s != null ? s.GetPrefab(prefabName) : null;
            if (prefab == null) { Host.Log.LogWarning("IT dung: " + prefabName + " is not in the game, nothing is shot."); return; }
            // The flight time is clamped between 0.25 and 2.2 s.
            float t = Mathf.Clamp(Vector3.Distance(from, aim) / speed, 0.25f, 2.2f);
            var proj0 = prefab.GetComponent<Projectile>();
            float gravity = proj0 != null ? proj0.m_gravity : 0f;
            Vector3 delta = aim - from;
            // Solves for a launch velocity that reaches aim in time t, adding ½·g·t upward to
            // cancel the drop. With a drop of 3 m, t = 0.85 and g = 5, the vertical speed is -3.53
            // + 2.13 = -1.40.
            Vector3 v = new Vector3(delta.x / t, delta.y / t + 0.5f * gravity * t, delta.z / t);
            GameObject o = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(v));
            hit.SetAttacker(character);
            var proj = o.GetComponent<Projectile>();
            if (proj != null) proj.Setup(character, v, -1f, hit, null, null);
        }

        /// <summary>AoE around a point: the blow of the landing.</summary>
        void Burst(Vector3 at, float radius, float slash, float blunt, float push)
        {
            // Only players can be hit, and only those BaseAI counts as his enemies. The area is a
            // cylinder of the given radius that reaches 2.5 m above and below the point.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                Vector3 to = p.transform.position - at;
                if (Mathf.Abs(to.y) > 2.5f) continue;
                if (new Vector2(to.x, to.z).magnitude > radius) continue;
                var hit = new HitData();
                hit.m_damage.m_slash = slash; hit.m_damage.m_blunt = blunt;
                hit.m_point = p.GetCenterPoint();
                // Pushes outward from the centre. A player standing exactly on it is pushed along
                // his forward direction instead.
                hit.m_dir = new Vector3(to.x, 0f, to.z).sqrMagnitude > 0.001f ? new Vector3(to.x, 0f, to.z).normalized : transform.forward;
                hit.m_pushForce = push; hit.m_staggerMultiplier = 1f;
                hit.m_dodgeable = true; hit.m_blockable = true;
                hit.SetAttacker(character);
                p.Damage(hit);
            }
        }

        /// <summary>
        /// Works like Burst but deals fire and lightning, and its hit cannot be blocked.
        /// </summary>
        void BurstElement(Vector3 at, float radius, float fire, float lightning, float push)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                Vector3 to = p.transform.position - at;
                if (Mathf.Abs(to.y) > 2.5f) continue;
                if (new Vector2(to.x, to.z).magnitude > radius) continue;
                var hit = new HitData();
                hit.m_damage.m_fire = fire; hit.m_damage.m_lightning = lightning;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = new Vector3(to.x, 0f, to.z).sqrMagnitude > 0.001f ? new Vector3(to.x, 0f, to.z).normalized : transform.forward;
                hit.m_pushForce = push; hit.m_staggerMultiplier = 1f;
                hit.m_dodgeable = true; hit.m_blockable = false;
                hit.SetAttacker(character);
                p.Damage(hit);
            }
        }
    }
}
