/*
 * Runs a creature's scripted special attacks (Leap, Charge and Combo entries from its registered
 * definition) on top of its normal AI. On the network owner, FixedUpdate picks a skill whose
 * cooldown has passed and whose target distance fits, then sets an animation trigger. The
 * animation's events come back through Event, are queued, and are drained in Update by Step, which
 * starts dashes, hops, slams, orb rings and volleys. Tick then moves the body along the dash and
 * fires projectiles from the timestamps Step recorded. Orb visuals and the chosen animation
 * variant, shared through the network object's data, are kept up on every peer, while damage and
 * movement happen only on the owner; End resets all of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    public sealed class CreatureSkills : MonoBehaviour
    {
        /// <summary>
        /// Harmony handle to the AI's private weapon timer, which ComboTick zeroes between combo
        /// attacks.
        /// </summary>
        private static readonly FieldInfo weaponTimer = AccessTools.Field(typeof(MonsterAI), "m_updateWeaponTimer");
        private Character character;
        private MonsterAI ai;
        private ZNetView nview;
        private ZSyncAnimation zanim;
        private Rigidbody body;
        private CapsuleCollider capsule;
        private DonorRig donor;
        /// <summary>
        /// Rig scale from the creature definition; distances, radii and orb sizes are multiplied by
        /// it.
        /// </summary>
        private float size = 1f;

        /// <summary>
        /// Only Leap, Charge and Combo attacks become skills; the order they are added fixes the
        /// 1-based variant index shared with other peers.
        /// </summary>
        private readonly List<Skill> skills = new List<Skill>();
        /// <summary>
        /// Step names from animation events, filled by Event and emptied each frame in Update.
        /// </summary>
        private readonly Queue<string> pending = new Queue<string>();
        private Skill current;
        private float modeStart;

        internal bool Scripted;
        /// <summary>
        /// Time at which triggerName is sent to the animator, or -1 when nothing is pending.
        /// </summary>
        private float triggerAt = -1f;

        private bool dashing;
        private float dashStart;
        private float dashTime;
        private Vector3 dashFrom;
        private Vector3 dashTo;
        private bool wantOrbs;
        /// <summary>
        /// Number of Charge projectiles already thrown in the current volley; ball i is matched to
        /// orb i.
        /// </summary>
        private int launched;
        private float dashArc;
        /// <summary>
        /// Counts attacks the normal AI has begun since the combo started, found as rising edges of
        /// InAttack.
        /// </summary>
        private int comboStarted;
        private bool comboWasAttacking;
        private bool comboHop;

        private string triggerName;

        private AnimatorOverrideController own;
        /// <summary>
        /// 1-based index into skills of the clip set now applied to own; 0 means none yet.
        /// </summary>
        private int variantApplied;
        private CreatureEntry entry;
        private const string VariantKey = "td_variant";

        private sealed class Skill
        {
            /// <summary>
            /// Next is the Time.time at which this skill may start again.
            /// </summary>
            internal AttackDef Def;
            internal float Next;
        }

        private AttackDef Of(string type)
        {
            Skill s = skills.FirstOrDefault(x => x.Def.Type == type);
            return s != null ? s.Def : null;
        }
        /// <summary>
        /// Reads a named tuning number from the attack's Params, falling back when the attack, the
        /// table or the key is absent.
        /// </summary>
        private static float P(AttackDef d, string key, float fallback)
        {
            float v;
            return d != null && d.Params != null && d.Params.TryGetValue(key, out v) ? v : fallback;
        }

        /// <summary>
        /// Reference height for orbs and effect placement: the donor rig's standing height, else
        /// 1.95 m times size.
        /// </summary>
        private float Height { get { return donor != null ? donor.Stand : 1.95f * size; } }

        private bool Owner { get { return nview != null && nview.IsValid() && nview.IsOwner(); } }

        internal static readonly List<CreatureSkills> Active = new List<CreatureSkills>();

        private void Awake()
        {
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            nview = GetComponent<ZNetView>();
            zanim = GetComponent<ZSyncAnimation>();
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            donor = GetComponent<DonorRig>();
            // Spawned copies carry a "(Clone)" suffix, which is stripped to find the registry
            // entry; without an entry or definition the creature gets no skills.
            if (!Creatures.Registered.TryGetValue(name.Replace("(Clone)", ""), out entry) || entry.Def == null) return;
            if (entry.Def.Rig != null) size = entry.Def.Rig.Scale;
            foreach (AttackDef def in entry.Attacks)
                if (def.Type == "Leap" || def.Type == "Charge" || def.Type == "Combo")
                    skills.Add(new Skill { Def = def, Next = Time.time + def.Cooldown * 0.5f });
            Animator animator = GetComponentInChildren<Animator>(true);
            AnimatorOverrideController shared = animator != null ? animator.runtimeAnimatorController as AnimatorOverrideController : null;
            if (shared != null)
            {
                // Gives this creature its own override controller with the same clip overrides, so
                // the per-skill clip swaps in ApplyVariant do not change other creatures sharing
                // the original.
                own = new AnimatorOverrideController(shared.runtimeAnimatorController) { name = shared.name };
                List<KeyValuePair<AnimationClip, AnimationClip>> overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                shared.GetOverrides(overrides);
                own.ApplyOverrides(overrides);
                animator.runtimeAnimatorController = own;
            }
            if (nview != null && nview.IsValid()) Vfx.RegisterFx(nview);
            Active.Add(this);
        }
        private void OnDestroy() { Active.Remove(this); ClearOrbs(); }
        private void OnDisable() { ClearOrbs(); }

        internal void Event(string step)
        {
            pending.Enqueue(step);
        }

        private void FixedUpdate()
        {
            // Skills are only chosen and driven by the live owner of the network object.
            if (nview == null || !nview.IsValid() || character == null || !nview.IsOwner() || character.IsDead()) return;
            if (skills.Count == 0) return;
            try { Tick(); }
            catch (Exception e) { Host.Log.LogWarning("IT dung skills: " + e); End(); }
        }

        private Character Target()
        {
            return ai != null ? ai.GetTargetCreature() : null;
        }
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// With no skill running, it starts the first ready skill in list order whose target is
        /// between AIRange and Range (both times size). Otherwise it drives the running skill:
        /// combo rounds go to ComboTick, and leap, charge and hop rounds hold the creature still,
        /// fire the delayed trigger, apply timeouts, turn toward the target, move along the dash
        /// and throw due projectiles.
        /// </summary>
        private void Tick()
        {
            if (current == null)
            {
                Character target = Target();
                // Skills only start when grounded and not already attacking or staggering.
                if (target == null || character.InAttack() || character.IsStaggering()) return;
                if (!character.IsOnGround()) return;
                float dist = Flat(target.transform.position - transform.position);
                foreach (Skill s in skills)
                {
                    if (Time.time < s.Next) continue;
                    if (dist < s.Def.AIRange * size || dist > s.Def.Range * size) continue;
                    Begin(s);
                    return;
                }
                return;
            }

            // The combo's melee phase is run by the normal AI; only its closing hop uses the
            // scripted path below.
            if (current.Def.Type == "Combo" && !comboHop) { ComboTick(); return; }

            Scripted = true;
            character.SetMoveDir(Vector3.zero);

            if (triggerAt >= 0f && Time.time >= triggerAt) { triggerAt = -1f; if (zanim != null) zanim.SetTrigger(triggerName); }

            // Hard stop after 9 s or on stagger. After 1.6 s it also ends once no trigger is
            // pending, no dash is moving and the animation is no longer in an attack, which covers
            // animations that never send "end".
            if (character.IsStaggering() || Time.time - modeStart > 9f) { End(); return; }
            if (Time.time - modeStart > 1.6f && triggerAt < 0f && !dashing && !character.InAttack()) { End(); return; }

            Character t = Target();
            if (t != null && (!dashing || current.Def.Type == "Combo")) Face(t.transform.position - transform.position);

            if (dashing)
            {
                // Progress q goes from 0 to 1 over dashTime; the sine term adds a height arc
                // peaking at q = 0.5, zero for dashes and HopHeight for hops.
                float q = Mathf.Clamp01((Time.time - dashStart) / dashTime);
                MoveTo(Vector3.Lerp(dashFrom, dashTo, q) + Vector3.up * (dashArc * Mathf.Sin(Mathf.PI * q)));
                // The body is held at the end point for another 0.5 s before gravity and the solid
                // collider return.
                if (q >= 1f && Time.time - dashStart > dashTime + 0.5f) { dashing = false; Restore(); }
            }

            // Ball i is thrown FireLead + i * FireGap seconds after "fire"; with the defaults 0.1
            // and 0.2, eight balls leave at 0.1 s to 1.5 s. The while loop throws every ball that
            // has come due since the last tick.
            if (current.Def.Type == "Charge" && fireStart > 0f && t != null)
            {
                int balls = (int)P(current.Def, "Balls", 8f);
                float lead = P(current.Def, "FireLead", 0.1f), gap = P(current.Def, "FireGap", 0.2f);
                while (launched < balls && Time.time - fireStart >= lead + launched * gap)
                {
                    Vector3 ground = t.transform.position;
                    ground.y = Ground(ground) + 0.1f;
                    Throw(OrbPos(launched, Time.time), ground);
                    launched++;
                }
            }
        }

        /// <summary>
        /// Starts a skill: the next use falls 90% to 110% of its cooldown away, and every other
        /// skill is held back at least 5 s. A combo leaves Scripted off so the ordinary AI keeps
        /// attacking; the others go straight to their animation.
        /// </summary>
        private void Begin(Skill s)
        {
            current = s;
            modeStart = Time.time;
            Scripted = true;
            dashing = false;
            launched = 0;
            s.Next = Time.time + UnityEngine.Random.Range(s.Def.Cooldown * 0.9f, s.Def.Cooldown * 1.1f);
            foreach (Skill other in skills) if (other != s) other.Next = Mathf.Max(other.Next, Time.time + 5f);
            if (s.Def.Type == "Combo") { comboStarted = 0; comboHop = false; comboWasAttacking = false; Scripted = false; return; }
            StartAnimation(s);
        }

        private void StartAnimation(Skill s)
        {
            // When this skill carries clip replacements that are not already applied, the swap is
            // made first and the trigger waits 0.25 s; otherwise the trigger is set on the next
            // tick.
            int index = skills.IndexOf(s) + 1;
            bool swap = index != variantApplied && s.Def.Replaces != null;
            if (swap) SetVariant(index);
            triggerName = s.Def.Animation;
            triggerAt = Time.time + (swap ? 0.25f : 0f);
        }

        private void SetVariant(int idx)
        {
            variantApplied = idx;
            ApplyVariant(skills[idx - 1]);
            // The owner writes the index to the network object so other peers apply the same clips
            // in Update.
            if (Owner) nview.GetZDO().Set(VariantKey, idx);
        }

        private void ApplyVariant(Skill s)
        {
            if (own == null || s.Def.Replaces == null || entry == null) return;
            foreach (KeyValuePair<string, string> swap in s.Def.Replaces)
            {
                AnimationClip clip;
                // Each Replaces pair maps an original clip name to a registered clip; names
                // missing from entry.Clips are left as they are.
                if (entry.Clips.TryGetValue(swap.Value, out clip)) own[swap.Key] = clip;
            }
        }

        private void ComboTick()
        {
            Character target = Target();
            AttackDef def = current.Def;
            bool attacking = character.InAttack();
            if (attacking && !comboWasAttacking) comboStarted++;
            comboWasAttacking = attacking;

            // The combo ends on stagger, lost target, 25 s, or when the target is beyond
            // max(Range, 1) * size * 1.7, e.g. Range 4 gives 6.8 m.
            if (character.IsStaggering() || target == null || Time.time - modeStart > 25f ||
                Flat(target.transform.position - transform.position) > Mathf.Max(def.Range, 1f) * size * 1.7f)
            {
                End();
                return;
            }
            // After Hits attacks (3 by default) have begun and the last one is over, the closing
            // hop starts.
            if (comboStarted >= (int)P(def, "Hits", 3f) && !attacking) { BeginHop(); return; }
            if (attacking) return;

            Humanoid h = character as Humanoid;
            // Between attacks, every inventory item's last attack time is set to -100 and the AI
            // weapon timer to 0, so the AI's next attack selection is not held back by those
            // timers.
            if (h != null) foreach (ItemDrop.ItemData w in h.GetInventory().GetAllItems()) w.m_lastAttackTime = -100f;
            if (ai != null && weaponTimer != null) weaponTimer.SetValue(ai, 0f);
        }

        private void BeginHop()
        {
            comboHop = true;
            Scripted = true;
            modeStart = Time.time;
            dashing = false;
            StartAnimation(current);
        }

        internal bool Force(string type)
        {
            // Starts a named skill at once, case-insensitively and ignoring cooldown and range,
            // but only for a live owner that is not already in a skill.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || current != null || character.IsDead()) return false;
            Skill s = skills.FirstOrDefault(x => string.Equals(x.Def.Type, type, StringComparison.OrdinalIgnoreCase));
            if (s == null) return false;
            Begin(s);
            return true;
        }

        /// <summary>
        /// Lists each skill with its type and the whole seconds left until it may be used.
        /// </summary>
        internal string Skills()
        {
            return string.Join(", ", skills.Select(s => s.Def.Name + " (" + s.Def.Type + ", in " + Mathf.Max(0f, s.Next - Time.time).ToString("0") + " s)").ToArray());
        }

        private void End()
        {
            current = null;
            Scripted = false;
            dashing = false;
            Restore();
            comboHop = false;
            comboStarted = 0;
            comboWasAttacking = false;
            triggerAt = -1f;
            dashArc = 0f;
            // Ground lock on the donor rig is set again, as after a landing.
            if (donor != null) donor.GroundLock = true;
            if (character != null) character.SetMoveDir(Vector3.zero);
        }

        private void Restore()
        {
            if (capsule != null) { capsule.enabled = true; capsule.isTrigger = false; }
            if (body != null) body.useGravity = true;
        }
        private void MoveTo(Vector3 p)
        {
            // While scripted movement is in progress, the capsule becomes a trigger and gravity is
            // off, so the body can pass along the path without being pushed or dropped; Restore
            // undoes both.
            if (capsule != null) capsule.isTrigger = true;
            if (body != null) { body.position = p; body.linearVelocity = Vector3.zero; body.useGravity = false; }
            transform.position = p;
        }
        private void Face(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            // Turns a quarter of the remaining angle per call, so facing eases toward the target
            // over several ticks.
            Quaternion f = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 0.25f);
            transform.rotation = f;
            if (body != null) body.rotation = f;
        }

        private static float Ground(Vector3 p)
        {
            RaycastHit h;
            // Casts from 3 m above down for 14 m, so surfaces from 3 m above to 11 m below p are
            // found; otherwise p's own height is kept.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out h, 14f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece")) ? h.point.y : p.y;
        }

        private void Update()
        {
            while (pending.Count > 0)
            {
                try { Step(pending.Dequeue()); }
                catch (Exception e) { Host.Log.LogWarning("IT dung skills: " + e); }
            }
            // Non-owners apply the variant index the owner published, ignoring 0 and values
            // outside 1..skills.Count.
            if (own != null && nview != null && nview.IsValid() && !Owner)
            {
                int variant = nview.GetZDO().GetInt(VariantKey, 0);
                if (variant != variantApplied && variant > 0 && variant <= skills.Count)
                {
                    variantApplied = variant;
                    ApplyVariant(skills[variant - 1]);
                }
            }
            // Orbs are kept on every peer, and removed while the creature is dead or staggering.
            if (character != null && (character.IsDead() || character.IsStaggering())) ClearOrbs();
            else UpdateOrbs();
        }

        /// <summary>
        /// Performs one animation event step. Visual effects play on every peer, while position,
        /// dashes and damage are changed only on the owner.
        /// </summary>
        private void Step(string step)
        {
            AttackDef leap = Of("Leap"), charge = Of("Charge");
            switch (step)
            {
                case "dash":
                {
                    if (donor != null) donor.GroundLock = false;
                    Play(leap, "Dash", transform.position + Vector3.up * Height * 0.5f);
                    if (!Owner) break;
                    Character t = Target();
                    // Without a target the dash aims 10 m (times size) straight ahead.
                    Vector3 aim = t != null ? t.transform.position : transform.position + transform.forward * (10f * size);
                    Vector3 d = aim - transform.position; d.y = 0f;
                    if (d.sqrMagnitude < 0.01f) d = transform.forward;
                    float stop = Mathf.Max(0f, d.magnitude - P(leap, "StopShort", 1.2f) * size);
                    d = d.normalized;
                    dashFrom = transform.position; dashTo = dashFrom + d * stop; dashTo.y = Ground(dashTo);
                    // Stops StopShort before the target and travels at TravelSpeed, clamped
                    // between MinTravel and MaxTravel; e.g. a target 10 m away gives stop 8.8 m
                    // and 8.8 / 44 = 0.2 s, inside 0.12 to 0.4.
                    dashTime = Mathf.Clamp(stop / Mathf.Max(1f, P(leap, "TravelSpeed", 44f)), P(leap, "MinTravel", 0.12f), P(leap, "MaxTravel", 0.4f));
                    dashing = true; dashStart = Time.time; dashArc = 0f;
                    transform.rotation = Quaternion.LookRotation(d, Vector3.up);
                    break;
                }
                case "hop":
                {
                    if (donor != null) donor.GroundLock = false;
                    AttackDef blink = Of("Combo");
                    Play(blink, "Dash", transform.position + Vector3.up * Height * 0.5f);
                    if (!Owner || blink == null) break;

                    Character t = Target();
                    Vector3 here = transform.position;
                    Vector3 away = t != null ? here - t.transform.position : -transform.forward;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                    away = away.normalized;

                    Vector3 anchor = t != null ? t.transform.position : here;
                    float enemy = t != null ? Flat(here - anchor) : 0f;
                    // The landing distance from the target is HopDistance, or the current gap plus
                    // 1.5 m when that is larger.
                    float want = Mathf.Max(P(blink, "HopDistance", 10f), enemy + 1.5f);
                    int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

                    Vector3 land = here;
                    bool found = false;
                    // Tries the straight-away direction first, then alternately left and right at
                    // wider angles up to 110°. A point is taken when its ground is within 4 m
                    // (times size) of the current height, it is at least 0.5 m away, and a sphere
                    // cast at 40% height finds nothing in the way.
                    float[] fan = { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 110f, -110f };
                    for (int i = 0; i < fan.Length && !found; i++)
                    {
                        Vector3 p = anchor + Quaternion.AngleAxis(fan[i], Vector3.up) * away * want;
                        p.y = Ground(p);
                        if (Mathf.Abs(p.y - here.y) > 4f * size) continue;
                        Vector3 stride = p - here; stride.y = 0f;
                        float strideLen = stride.magnitude;
                        if (strideLen < 0.5f) continue;
                        RaycastHit stop;
                        if (Physics.SphereCast(here + Vector3.up * Height * 0.4f, 0.6f * size, stride.normalized, out stop, strideLen + 0.3f, mask)) continue;
                        land = p;
                        found = true;
                    }

                    if (!found)
                    {
                        // Without a clear fan point, it backs straight away by the missing
                        // distance, stopping 0.7 m (times size) short of any wall hit; the result
                        // may be zero movement.
                        float room = want - enemy;
                        RaycastHit wall;
                        if (Physics.SphereCast(here + Vector3.up * Height * 0.4f, 0.6f * size, away, out wall, room + 0.5f, mask))
                            room = Mathf.Max(0f, wall.distance - 0.7f * size);
                        land = here + away * room;
                        land.y = Ground(land);
                    }

                    dashFrom = here; dashTo = land;
                    dashTime = P(blink, "HopTime", 0.55f);
                    dashArc = P(blink, "HopHeight", 0.45f) * size;
                    dashing = true; dashStart = Time.time;
                    break;
                }
                case "land":
                    if (donor != null) donor.GroundLock = true;
                    // On landing, the owner snaps to the hop end point and restores collider and
                    // gravity without waiting for Tick's 0.5 s hold.
                    if (Owner && Of("Combo") != null) { if (dashing) MoveTo(dashTo); dashing = false; dashArc = 0f; Restore(); }
                    break;
                case "slam":
                {
                    if (donor != null) donor.GroundLock = true;
                    // The impact point sits StopShort ahead of where the dash ends, dropped to the
                    // ground and lifted 0.05 m.
                    Vector3 slamAt = (Owner && dashing ? dashTo : transform.position) + transform.forward * (P(leap, "StopShort", 1.2f) * size);
                    slamAt.y = Ground(slamAt) + 0.05f;
                    Play(leap, "Slam", slamAt);
                    Fx.Shake(slamAt, 40f, 0.35f);

                    if (!Owner || leap == null) break;
                    if (dashing) MoveTo(dashTo);
                    dashing = false;
                    Restore();
                    Slam(leap, slamAt);
                    break;
                }
                case "orbs":
                    // Starts a new orb ring: the orb clock restarts, the rise and fire clocks are
                    // cleared with -1, and UpdateOrbs builds the orbs on the next frame.
                    orbStart = Time.time; riseStart = fireStart = -1f; launched = 0; wantOrbs = true;
                    break;
                case "rise":
                    riseStart = Time.time;
                    break;
                case "fire":
                    fireStart = Time.time; launched = 0;
                    break;
                case "end":
                    ClearOrbs();
                    if (donor != null) donor.GroundLock = true;
                    // Only the owner ends the skill; every peer removes its orbs.
                    if (Owner) End();
                    break;
            }
        }

        private void Play(AttackDef def, string set, Vector3 at)
        {
            string[] names;
            if (def == null || def.Vfx == null || !def.Vfx.TryGetValue(set, out names)) return;
            // A Hue parameter of 0 or more tints every spawned effect; without one the effects
            // keep their colour.
            float hue = P(def, "Hue", -1f);
            foreach (string n in names)
            {
                GameObject o = Fx.Play(n, at, Quaternion.identity, 6f, size);
                if (o != null && hue >= 0f) Vfx.Tint(o, hue, set == "Slam");
            }
        }

        private readonly List<Transform> orbs = new List<Transform>();
        private float orbStart = -1f;
        private float riseStart = -1f;
        private float fireStart = -1f;

        /// <summary>
        /// Builds one orb per Charge ball from the first "Orb" effect name. The set is all or
        /// nothing: if any orb cannot be made, the ones made are removed, a warning is logged and
        /// wantOrbs is cleared, so nothing is retried until the next "orbs" step.
        /// </summary>
        private void MakeOrbs()
        {
            DestroyOrbs();
            AttackDef def = Of("Charge");
            string[] visual = null;
            if (def != null && def.Vfx != null) def.Vfx.TryGetValue("Orb", out visual);
            int balls = (int)P(def, "Balls", 8f);
            for (int i = 0; i < balls; i++)
            {
                GameObject orb = visual != null && visual.Length > 0 ? Vfx.Visual(visual[0], transform.position, 1f) : null;
                if (orb == null) break;
                orb.name = "ITD_Fragment";
                orbs.Add(orb.transform);
            }
            if (orbs.Count == balls) return;
            Host.Log.LogWarning("IT dung skills: the fragments of " + name +
                " could not be made from the game's effect (" + (visual != null && visual.Length > 0 ? visual[0] : "none named") + ").");
            foreach (Transform orb in orbs) if (orb != null) Destroy(orb.gameObject);
            orbs.Clear();
            wantOrbs = false;
        }

        private void DestroyOrbs()
        {
            foreach (Transform o in orbs) if (o != null) Destroy(o.gameObject);
            orbs.Clear();
        }

        private void ClearOrbs()
        {
            DestroyOrbs();
            wantOrbs = false;
            orbStart = riseStart = fireStart = -1f;
        }

        private Vector3 OrbPos(int i, float now)
        {
            AttackDef def = Of("Charge");
            float circle = P(def, "CircleTime", 1.5f);
            float gap = P(def, "RiseGap", 0.15f);
            float rise = P(def, "RiseTime", 0.7f);
            int balls = (int)P(def, "Balls", 8f);

            float age = now - orbStart;
            // Orbs make one full turn over CircleTime (1.5 s by default), then keep turning at
            // 110° per second.
            float swirl = 360f * Mathf.Min(age, circle) / circle + Mathf.Max(0f, age - circle) * 110f;
            float lift = 0f;
            // After "rise", orb i starts lifting RiseGap * i seconds later and eases to full lift
            // over RiseTime; lift widens the ring from 0.42 to 0.7 of Height, raises it from 0.58
            // to 1.22 of Height and adds 50° of turn.
            if (riseStart > 0f) lift = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - riseStart - i * gap) / rise));

            float angle = (i * 360f / balls + swirl + lift * 50f) * Mathf.Deg2Rad;
            float radius = Mathf.Lerp(0.42f, 0.7f, lift) * Height;
            float up = Mathf.Lerp(0.58f, 1.22f, lift) * Height;
            return transform.position + Vector3.up * up + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
        }

        private void UpdateOrbs()
        {
            if (wantOrbs && orbs.Count == 0) MakeOrbs();
            if (orbs.Count == 0) return;
            AttackDef def = Of("Charge");
            float now = Time.time;
            // Orbs still present 10 s after the ring began are removed, even if "end" never
            // arrived.
            if (now - orbStart > 10f) { ClearOrbs(); return; }

            float lead = P(def, "FireLead", 0.1f), gap = P(def, "FireGap", 0.2f);
            float grow = Mathf.Clamp01((now - orbStart) / 0.35f);
            for (int i = 0; i < orbs.Count; i++)
            {
                Transform o = orbs[i];
                if (o == null) continue;
                // Hides orb i from the moment its ball is thrown, using the same timing as Tick,
                // so the projectile appears to leave from the orb.
                bool airborne = fireStart > 0f && now - fireStart >= lead + i * gap;
                o.gameObject.SetActive(!airborne);
                o.position = OrbPos(i, now);
                // Orbs grow in over 0.35 s and pulse by 12% in size, each offset by its index.
                o.localScale = Vector3.one * (size * 0.7f * grow * (1f + 0.12f * Mathf.Sin(now * 9f + i)));
            }

        }

        private static HitData.DamageTypes Damage(string type, float amount)
        {
            HitData.DamageTypes d = default(HitData.DamageTypes);
            switch (type)
            {
                case "Blunt": d.m_blunt = amount; break;
                case "Slash": d.m_slash = amount; break;
                case "Pierce": d.m_pierce = amount; break;
                case "Fire": d.m_fire = amount; break;
                case "Frost": d.m_frost = amount; break;
                case "Lightning": d.m_lightning = amount; break;
                case "Poison": d.m_poison = amount; break;
                case "Spirit": d.m_spirit = amount; break;
                // Unknown damage type names fall back to blunt.
                default: d.m_blunt = amount; break;
            }
            return d;
        }

        /// <summary>
        /// Damages each living player that is an enemy of this creature, within radius horizontally
        /// and 2.5 m (times size) vertically of the point. Push points outward across the ground,
        /// or along this creature's facing when the player is directly above the point.
        /// </summary>
        private void Hurt(Vector3 at, float radius, HitData.DamageTypes damage, float push, bool blockable)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                Vector3 off = p.transform.position - at;
                if (Mathf.Abs(off.y) > 2.5f * size || new Vector2(off.x, off.z).magnitude > radius) continue;
                Vector3 flat = new Vector3(off.x, 0f, off.z);
                HitData hit = new HitData();
                hit.m_damage = damage;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = flat.sqrMagnitude > 0.001f ? flat.normalized : transform.forward;
                hit.m_pushForce = push;
                hit.m_staggerMultiplier = 1f;
                hit.m_dodgeable = true;
                hit.m_blockable = blockable;
                hit.SetAttacker(character);
                p.Damage(hit);
            }
        }

        private void Slam(AttackDef def, Vector3 at)
        {
            Hurt(at, P(def, "SlamRadius", 2.6f) * size, Damage(def.DamageType, def.Damage), P(def, "SlamPush", 45f), true);
        }

        private void Throw(Vector3 from, Vector3 ground)
        {
            // The volley's projectile prefab comes from the attack's Projectile id when the scene
            // knows it, else the default fireball. The speed handed to Launch makes the flight
            // take Flight seconds (0.85 by default), and the area damage follows 0.04 s after that
            // through StrikeLater.
            AttackDef def = current != null ? current.Def : Of("Charge");
            float flight = P(def, "Flight", 0.85f);
            HitData hit = new HitData { m_blockable = false, m_dodgeable = true, m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
            ZNetScene scene = ZNetScene.instance;
            string prefab = !string.IsNullOrEmpty(def.Projectile) && scene != null && scene.GetPrefab(Host.Id(def.Projectile)) != null
                ? Host.Id(def.Projectile) : "staff_fireball_projectile";
            Launch(prefab, from, ground, Vector3.Distance(from, ground) / flight, hit);
            StartCoroutine(StrikeLater(def, ground, flight + 0.04f));
        }

        /// <summary>
        /// Waits for the projectile's flight, then, if the creature is still alive, deals Fire plus
        /// Lightning damage around the landing point, which cannot be blocked, and plays each
        /// "Strike" effect through the network object.
        /// </summary>
        private IEnumerator StrikeLater(AttackDef def, Vector3 ground, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (character == null || character.IsDead()) yield break;
            HitData.DamageTypes dmg = default(HitData.DamageTypes);
            dmg.m_fire = P(def, "Fire", 12f);
            dmg.m_lightning = P(def, "Lightning", 30f);
            Hurt(ground, P(def, "StrikeRadius", 1.3f) * size, dmg, P(def, "StrikePush", 28f), false);
            string[] names;
            if (def.Vfx != null && def.Vfx.TryGetValue("Strike", out names))
                foreach (string n in names) Vfx.Everywhere(nview, n, ground, 0.9f);
        }

        private void Launch(string prefabName, Vector3 from, Vector3 aim, float speed, HitData hit)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Host.Log.LogWarning("IT dung skills: " + prefabName + " is not in the game, nothing is shot.");
                return;
            }
            // Flight time is the distance divided by speed, clamped to 0.25 to 2.2 s. The vertical
            // start speed adds 0.5 * gravity * time, which cancels a constant pull of the
            // template's m_gravity over that time, so the arc ends at the aim point.
            float time = Mathf.Clamp(Vector3.Distance(from, aim) / speed, 0.25f, 2.2f);
            Projectile template = prefab.GetComponent<Projectile>();
            float gravity = template != null ? template.m_gravity : 0f;
            Vector3 delta = aim - from;
            Vector3 velocity = new Vector3(delta.x / time, delta.y / time + 0.5f * gravity * time, delta.z / time);
            GameObject shot = Instantiate(prefab, from, Quaternion.LookRotation(velocity));
            hit.SetAttacker(character);
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile != null) projectile.Setup(character, velocity, -1f, hit, null, null);
        }
    }
}
