/*
 * Runs a creature's scripted skills: a dash that ends in a slam (Leap or Ram), a ring of shards
 * thrown one by one (Charge), a combo of the AI's own swings followed by a hop away, called bolts
 * (Storm), and a shower of shards (Shards). On the net owner only, FixedUpdate picks a ready skill
 * in range, starts its animation trigger, and moves the body along dashes. Step names passed to
 * Event are queued and run in Update on every peer. There, each step plays its effects, while only
 * the owner plans paths, throws projectiles, starts the damage coroutines and ends the skill. The
 * order is Begin, then the trigger, then steps such as "dash", "slam", "orbs", "rise", "fire" or
 * "end", then End. Dash endpoints, orb timers and the applied clip-set index are state shared
 * between those paths, and the clip-set index reaches other peers through the creature's ZDO.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Skills for custom creatures: a leap or ram that dashes in and slams, a charge of orbiting shards thrown at
    // the target, a combo that keeps swinging and then hops away, a called storm of bolts, and a shower of
    // shards.  All of them play the visuals the creature already carries and deal honest damage (Valheim does
    // the reductions).
    public sealed class CreatureSkills : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the 1-based index of the skill whose clips are applied; Update reads it
        /// with a default of 0, which means none.
        /// </summary>
        private const string VariantKey = "td_variant";

        /// <summary>
        /// First skill of exactly this type, or null when the creature has none; a null result
        /// makes every P call below fall back on its default.
        /// </summary>
        private AttackDef Of(string type)
        {
            Skill s = skills.FirstOrDefault(x => x.Def.Type == type);
            return s == null ? null : s.Def;
        }

        /// <summary>
        /// Reads a tuning number, falling back when the definition, its Params table or the key is
        /// missing; P(def, "Balls", 8f) gives 8 unless the maker set Balls.
        /// </summary>
        private static float P(AttackDef d, string key, float fallback)
        {
            return d != null && d.Params != null && d.Params.TryGetValue(key, out float v) ? v : fallback;
        }

        /// <summary>
        /// Reference height for effect placement, the orb ring and the hop's sweep; with no rig and
        /// size 1.5 it is 1.95 × 1.5 = 2.925.
        /// </summary>
        private float Height
        {
            // Measured from the rig when there is one, otherwise computed from a man's height.
            get { return donor != null ? donor.Stand : 1.95f * size; }
        }

        /// <summary>
        /// Instances join in Awake only after their creature entry is found, and leave in
        /// OnDestroy; a disabled instance stays listed.
        /// </summary>
        internal static readonly List<CreatureSkills> Active = new List<CreatureSkills>();

        private Character character;
        private MonsterAI ai;
        private ZNetView nview;
        private ZSyncAnimation zanim;
        private Rigidbody body;
        private CapsuleCollider capsule;
        private DonorRig donor;
        /// <summary>
        /// Rig scale from the definition, multiplied into every range, radius and offset below; 1
        /// keeps the definition's own units.
        /// </summary>
        private float size = 1f;

        /// <summary>
        /// Kept in attack-list order, which is the priority Tick uses when several skills are
        /// ready.
        /// </summary>
        private readonly List<Skill> skills = new List<Skill>();
        private sealed class Skill
        {
            internal AttackDef Def;
            /// <summary>
            /// Time.time from which this skill may start again.
            /// </summary>
            internal float Next;
        }

        /// <summary>
        /// True while this code moves the creature itself; cleared while a combo lets the AI swing
        /// and again in End.
        /// </summary>
        internal bool Scripted;
        /// <summary>
        /// Null when idle; Tick only looks for a new skill then.
        /// </summary>
        private Skill current;
        private float modeStart;   // when the current skill began
        private bool dashing;      // a rush in progress
        private float dashStart;
        /// <summary>
        /// Seconds the dash takes from dashFrom to dashTo; Tick interpolates between them by
        /// elapsed time.
        /// </summary>
        private float dashTime;
        private Vector3 dashFrom;
        private Vector3 dashTo;

        // The charge: shards circle the creature for a beat, rise, then fly one by one.
        private readonly Queue<string> pending = new Queue<string>();
        /// <summary>
        /// Shard i here is shard i in OrbPos and the i-th thrown, so hiding and throwing stay
        /// matched by index.
        /// </summary>
        private readonly List<Transform> orbs = new List<Transform>();
        /// <summary>
        /// Set by the "orbs" step; UpdateOrbs builds the pieces on the next frame and clears the
        /// flag if they cannot be made.
        /// </summary>
        private bool wantOrbs;
        /// <summary>
        /// These times are -1 when not started, and the checks below test for &gt; 0 before using
        /// them.
        /// </summary>
        private float orbStart = -1f;
        private float riseStart = -1f;
        /// <summary>
        /// Shards already thrown by the owner this charge; reset by Begin and by the "orbs" and
        /// "fire" steps.
        /// </summary>
        private int launched;
        private float fireStart = -1f;
        /// <summary>
        /// Time at which the animation trigger is sent, or -1 when none is pending.
        /// </summary>
        private float triggerAt = -1f;
        /// <summary>
        /// Peak lift at mid-dash, added through a sine of progress; 0 for a flat rush, set only by
        /// the hop.
        /// </summary>
        private float dashArc;

        // The combo: it keeps swinging (its own weapon runs) until it has connected enough, then hops away.
        private int comboStarted;
        private bool comboWasAttacking;
        private bool comboHop;
        private string triggerName;
        /// <summary>
        /// Handle on MonsterAI's private m_updateWeaponTimer; ComboTick writes 0 to it, and skips
        /// the write if the field was not found.
        /// </summary>
        private static readonly FieldInfo weaponTimer = AccessTools.Field(typeof(MonsterAI), "m_updateWeaponTimer");

        // A skill may bring its own clip set from the bundle.  One animator drives each creature, so its own
        // override controller carries the form in play.
        private AnimatorOverrideController own;
        /// <summary>
        /// 1-based index of the skill whose clips are in own; 0 until one is applied.
        /// </summary>
        private int variantApplied;
        private CreatureEntry entry;

        /// <summary>
        /// Caches components, finds the creature's entry by prefab name, builds the skill list and
        /// gives the animator its own override controller.
        /// </summary>
        private void Awake()
        {
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            nview = GetComponent<ZNetView>();
            zanim = GetComponent<ZSyncAnimation>();
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            donor = GetComponent<DonorRig>();

            // Instantiated copies carry a "(Clone)" suffix; an unknown creature returns here with
            // an empty skill list, so FixedUpdate does nothing and it never joins Active.
            if (!Creatures.Registered.TryGetValue(name.Replace("(Clone)", ""), out entry) || entry.Def == null) return;
            if (entry.Def.Rig != null) size = entry.Def.Rig.Scale;

            // The maker says which attacks a creature has; these are the ones run here.
            foreach (AttackDef d in entry.Attacks)
                if (d.Type == "Leap" || d.Type == "Charge" || d.Type == "Combo" || d.Type == "Ram" ||
                    d.Type == "Storm" || d.Type == "Shards")
                    skills.Add(new Skill { Def = d, Next = Time.time + d.Cooldown * 0.5f });

            // One animator drives each creature, so its override controller carries the form in play.
            Animator anim = GetComponentInChildren<Animator>(true);
            AnimatorOverrideController baseOv = anim != null ? anim.runtimeAnimatorController as AnimatorOverrideController : null;
            if (baseOv != null)
            {
                // A fresh controller on the same underlying controller, so replacing clips in it
                // changes only this creature's animator.
                own = new AnimatorOverrideController(baseOv.runtimeAnimatorController) { name = baseOv.name };
                List<KeyValuePair<AnimationClip, AnimationClip>> cur = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                baseOv.GetOverrides(cur);                  // their own clips, wherever that leaves them
                own.ApplyOverrides(cur);
                anim.runtimeAnimatorController = own;      // from here the animator plays only this one
            }

            if (nview != null && nview.IsValid()) Vfx.RegisterFx(nview);
            Active.Add(this);
        }

        /// <summary>
        /// Destroying also leaves Active; disabling only removes the shards.
        /// </summary>
        private void OnDestroy() { Active.Remove(this); ClearOrbs(); }
        private void OnDisable() { ClearOrbs(); }

        /// <summary>
        /// Only queues the step; Update runs it on the main loop, and Step decides which parts are
        /// owner-only.
        /// </summary>
        internal void Event(string step)
        {
            pending.Enqueue(step);
        }

        private bool Owner { get { return nview != null && nview.IsValid() && nview.IsOwner(); } }

        // The head: starts skills, drives the dash and the charge.  Owner only, so one of the creature alone.
        private void FixedUpdate()
        {
            // Only the owner decides skills and moves the body; other peers only run steps and
            // visuals.
            if (nview == null || !nview.IsValid() || character == null || !nview.IsOwner()) return;
            if (character.IsDead() || skills.Count == 0) return;
            // Any exception is logged and End resets state, so the creature is not left scripted
            // with its collider as a trigger.
            try { Tick(); }
            catch (Exception e) { Host.Log.LogWarning("IT dung skills: " + e); End(); }
        }

        private Character Target()
        {
            // Null when there is no MonsterAI or it has no target.
            return ai != null ? ai.GetTargetCreature() : null;
        }

        /// <summary>
        /// Horizontal length only; (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// While idle, starts the first ready skill whose range fits. While a skill runs, it holds
        /// the creature still, sends the delayed trigger, applies timeouts, turns to the target,
        /// advances a dash and throws Charge shards on schedule.
        /// </summary>
        private void Tick()
        {
            if (current == null)
            {
                Character target = Target();
                // A skill only starts from a grounded creature that is neither attacking nor
                // staggering.
                if (target == null || character.InAttack() || character.IsStaggering() || !character.IsOnGround()) return;
                float d = Flat(target.transform.position - transform.position);
                foreach (Skill s in skills)
                {
                    if (Time.time < s.Next) continue;
                    // In the game's own units, so what the maker marked as out of range is out of range.
                    if (d < s.Def.AIRange * size || d > s.Def.Range * size) continue;
                    Begin(s);
                    return;
                }
                return;
            }

            // Before its hop, a combo is left to the AI's own attacks; from the hop on it runs
            // through the shared path below.
            if (current.Def.Type == "Combo" && !comboHop) { ComboTick(); return; }

            // What the skill does from here, once the windup has played.
            Scripted = true;
            character.SetMoveDir(Vector3.zero);
            // A trigger delayed by a clip change (0.25 s) is sent here, once.
            if (triggerAt >= 0f && Time.time >= triggerAt)
            {
                triggerAt = -1f;
                if (zanim != null) zanim.SetTrigger(triggerName);
            }
            // A stagger or 9 s in the mode ends any skill.
            if (character.IsStaggering() || Time.time - modeStart > 9f) { End(); return; }
            // After 1.6 s, with no trigger pending, no dash and no attack animation playing, the
            // skill is over even if no "end" step came.
            if (Time.time - modeStart > 1.6f && triggerAt < 0f && !dashing && !character.InAttack()) { End(); return; }

            Character aim = Target();
            // The direction is fixed while a dash is in flight, except during the combo's hop,
            // which keeps turning to face the target.
            if (aim != null && (!dashing || current.Def.Type == "Combo")) Face(aim.transform.position - transform.position);

            if (dashing)
            {
                // With dashTime 0.4 and 0.2 s elapsed, t = 0.5 and sin(π·0.5) = 1, so the creature
                // is at the midpoint, lifted by the full dashArc.
                float t = Mathf.Clamp01((Time.time - dashStart) / dashTime);
                MoveTo(Vector3.Lerp(dashFrom, dashTo, t) + Vector3.up * (dashArc * Mathf.Sin(Mathf.PI * t)));
                // The creature stays pinned at dashTo for 0.5 s after arriving before gravity and
                // a solid collider return.
                if (t >= 1f && Time.time - dashStart > dashTime + 0.5f) { dashing = false; Restore(); }
            }

            // fireStart is only positive after the "fire" step.
            if (current.Def.Type == "Charge" && fireStart > 0f && aim != null)
            {
                int max = (int)P(current.Def, "Balls", 8f);
                float lead = P(current.Def, "FireLead", 0.1f);
                float gap = P(current.Def, "FireGap", 0.2f);
                // Shard i goes when elapsed ≥ lead + i·gap; with lead 0.1 and gap 0.2 that is at
                // 0.1, 0.3, 0.5 s…, and a late tick throws all overdue shards at once. UpdateOrbs
                // hides each orb on the same schedule.
                while (launched < max && Time.time - fireStart >= lead + launched * gap)
                {
                    Vector3 aimAt = aim.transform.position;
                    // The aim is the ground under the target plus 0.1, not the target's body.
                    aimAt.y = Ground(aimAt) + 0.1f;
                    // Each shard leaves from its orb's current place in the ring.
                    Throw(OrbPos(launched, Time.time), aimAt);
                    launched++;
                }
            }
        }

        /// <summary>
        /// Resets per-skill state, sets this skill's cooldown and delays the others before starting
        /// the animation.
        /// </summary>
        private void Begin(Skill s)
        {
            current = s;
            modeStart = Time.time;
            Scripted = true;
            dashing = false;
            launched = 0;
            // Cooldown jitter of ±10%: Cooldown 20 gives 18 to 22 s.
            s.Next = Time.time + UnityEngine.Random.Range(s.Def.Cooldown * 0.9f, s.Def.Cooldown * 1.1f);
            // Every other skill waits at least 5 s more, so two skills never start back to back.
            foreach (Skill other in skills) if (other != s) other.Next = Mathf.Max(other.Next, Time.time + 5f);

            // A combo plays no animation of its own here; with Scripted false, the AI moves and
            // attacks by itself.
            if (s.Def.Type == "Combo") { comboStarted = 0; comboHop = false; comboWasAttacking = false; Scripted = false; return; }

            StartAnimation(s);
        }

        // Starts the skill's own animation, taking that skill's form first.  The windup is held a moment when
        // the form changes, so the new clips are in place.
        private void StartAnimation(Skill s)
        {
            // A 1-based index, matching the value stored under VariantKey.
            int found = skills.IndexOf(s) + 1;
            // Clips change only when another skill's set is needed and this skill names
            // replacements; a skill without Replaces plays on the clips already in place.
            bool morph = found != variantApplied && s.Def.Replaces != null;
            if (morph) SetVariant(found);

            triggerName = s.Def.Animation;
            triggerAt = Time.time + (morph ? 0.25f : 0f);
        }

        // The skill's own clips from the bundle replace the ones it names.
        private void SetVariant(int idx)
        {
            // Only the owner writes the index to the ZDO, and other peers apply it in Update.
            variantApplied = idx;
            ApplyVariant(skills[idx - 1]);
            if (Owner) nview.GetZDO().Set(VariantKey, idx);
        }

        private void ApplyVariant(Skill s)
        {
            // Does nothing without the creature's own controller, a Replaces map and an entry.
            if (own == null || s.Def.Replaces == null || entry == null) return;
            foreach (KeyValuePair<string, string> p in s.Def.Replaces)
                if (entry.Clips.TryGetValue(p.Value, out AnimationClip c)) own[p.Key] = c;
        }

        /// <summary>
        /// Counts the AI's own attacks, ends the combo on loss of contact, starts the hop once
        /// enough attacks have finished, and otherwise clears the attack waits.
        /// </summary>
        private void ComboTick()
        {
            Character target = Target();
            AttackDef def = current.Def;

            bool attacking = character.InAttack();
            if (attacking && !comboWasAttacking) comboStarted++;
            comboWasAttacking = attacking;

            // The combo ends on a stagger, a lost target, 25 s, or a target farther than
            // max(Range, 1) × size × 1.7; Range 6 and size 1 give 10.2 m.
            if (character.IsStaggering() || target == null || Time.time - modeStart > 25f ||
                Flat(target.transform.position - transform.position) > Mathf.Max(def.Range, 1f) * size * 1.7f)
            { End(); return; }

            // Once Hits attacks (default 3) have begun and the last has finished, the hop begins.
            if (comboStarted >= (int)P(def, "Hits", 3f) && !attacking) { BeginHop(); return; }
            if (attacking) return;

            // It may attack again at once: lift its strike time and let the weapon run.
            if (character is Humanoid h) foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems()) item.m_lastAttackTime = -100f;
            // Skipped when there is no AI or the field was not found.
            if (ai != null && weaponTimer != null) weaponTimer.SetValue(ai, 0f);
        }

        /// <summary>
        /// Hands the combo to the scripted path and plays its animation, whose "hop" and "land"
        /// steps move the creature.
        /// </summary>
        private void BeginHop()
        {
            comboHop = true;
            Scripted = true;
            modeStart = Time.time;
            dashing = false;
            StartAnimation(current);
        }

        // Starts a skill at once, so the animation and its effect can be watched without waiting out a
        // cooldown.  Owner only.
        internal bool Force(string type)
        {
            // Refused on non-owners, while a skill is running, or when the creature is dead.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || current != null || character.IsDead()) return false;
            // Matches the type ignoring case, unlike Of, which matches exactly.
            Skill s = skills.FirstOrDefault(x => string.Equals(x.Def.Type, type, StringComparison.OrdinalIgnoreCase));
            if (s == null) return false;
            Begin(s);
            return true;
        }

        internal string Skills()
        {
            // One entry per skill, such as "Name (Leap, in 12 s)", with ready skills showing 0.
            return string.Join(", ", skills.Select(s => s.Def.Name + " (" + s.Def.Type + ", in " + Mathf.Max(0f, s.Next - Time.time).ToString("0") + " s)").ToArray());
        }

        /// <summary>
        /// Returns to idle and undoes every change a skill makes to movement, physics and ground
        /// lock.
        /// </summary>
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
            if (donor != null) donor.GroundLock = true;   // the base is off the floor now, so its height is back to normal
            if (character != null) character.SetMoveDir(Vector3.zero);
        }

        // ---- movement ------------------------------------------------------

        private void Restore()
        {
            // Undoes MoveTo: a solid collider and gravity again.
            if (capsule != null) { capsule.enabled = true; capsule.isTrigger = false; }
            if (body != null) body.useGravity = true;
        }

        /// <summary>
        /// The capsule becomes a trigger so the creature passes through whatever lies on the path.
        /// Body and transform are both set, with velocity zeroed, so physics does not pull it off
        /// the line.
        /// </summary>
        private void MoveTo(Vector3 p)
        {
            if (capsule != null) capsule.isTrigger = true;
            if (body != null)
            { body.position = p; body.linearVelocity = Vector3.zero; body.useGravity = false; }
            transform.position = p;
        }

        private void Face(Vector3 dir)
        {
            dir.y = 0f;
            // Near-zero directions are ignored, as LookRotation cannot use them.
            if (dir.sqrMagnitude < 0.01f) return;
            // Turns a quarter of the remaining angle per call, so facing eases in over several
            // ticks.
            Quaternion q = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 0.25f);
            transform.rotation = q;
            if (body != null) body.rotation = q;
        }

        private static float Ground(Vector3 p)
        {
            // Casts down from 3 m above across 14 m, so ground from 3 m above to 11 m below is
            // found; otherwise the given height is kept.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 14f,
                    LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
                return hit.point.y;
            return p.y;
        }

        // ---- the visuals ----------------------------------------------------

        private void Update()
        {
            // Each step's exception is logged on its own, so the steps after it still run.
            while (pending.Count > 0)
            {
                try { Step(pending.Dequeue()); }
                catch (Exception e) { Host.Log.LogWarning("IT dung skills: " + e); }
            }

            // Another creature's form, read from this one's own register so it moves with them.
            if (own != null && nview != null && nview.IsValid() && !Owner)
            {
                int idx = nview.GetZDO().GetInt(VariantKey, 0);
                if (idx != variantApplied && idx > 0 && idx <= skills.Count)
                {
                    variantApplied = idx;
                    ApplyVariant(skills[idx - 1]);
                }
            }

            // Death or a stagger removes the shards at once, on every peer.
            if (character != null && (character.IsDead() || character.IsStaggering())) { ClearOrbs(); return; }
            UpdateOrbs();
        }

        // ---- the skill, in the game's terms ---------------------------------

        private void Step(string step)
        {
            // Dash and slam use the Leap definition, or Ram when there is no Leap.
            AttackDef leap = Of("Leap") ?? Of("Ram");
            Of("Charge");
            switch (step)
            {
                case "dash":
                    // He walks OFF the floor — transform, base and model — for every dash, so the climb of a
                    // rush is a lift rather than a walk.  He is put back at the destination when he lands.
                    if (donor != null) donor.GroundLock = false;
                    Play(leap, "Dash", transform.position + Vector3.up * Height * 0.5f);
                    if (!Owner) break;
                    {
                        Character target = Target();
                        // Without a target, the rush goes 10 × size straight ahead.
                        Vector3 aim = target != null ? target.transform.position : transform.position + transform.forward * 10f * size;
                        Vector3 to = aim - transform.position;
                        to.y = 0f;
                        if (to.sqrMagnitude < 0.01f) to = transform.forward;
                        // Stops short of the aim; a target 12 m away with StopShort 1.2 and size 1
                        // gives a 10.8 m rush.
                        float full = Mathf.Max(0f, to.magnitude - P(leap, "StopShort", 1.2f) * size);
                        to.Normalize();

                        dashFrom = transform.position;
                        dashTo = dashFrom + to * full;
                        dashTo.y = Ground(dashTo);
                        // Travel time is distance over speed, clamped: 10.8 / 44 ≈ 0.245 s stays
                        // as it is, while a 30 m rush (0.68 s) is cut to 0.4 s.
                        dashTime = Mathf.Clamp(full / Mathf.Max(1f, P(leap, "TravelSpeed", 44f)),
                            P(leap, "MinTravel", 0.12f), P(leap, "MaxTravel", 0.4f));
                        dashing = true;
                        dashStart = Time.time;
                        dashArc = 0f;
                        // Faces the rush line at once, since Tick stops turning during a dash.
                        transform.rotation = Quaternion.LookRotation(to, Vector3.up);
                    }
                    break;

                case "hop":
                    if (donor != null) donor.GroundLock = false;
                    AttackDef combo = Of("Combo");
                    Play(combo, "Dash", transform.position + Vector3.up * Height * 0.5f);
                    if (!Owner || combo == null) break;
                    {
                        Character target = Target();
                        Vector3 here = transform.position;
                        // Away from the target, or straight back without one.
                        Vector3 back = target != null ? here - target.transform.position : -transform.forward;
                        back.y = 0f;
                        if (back.sqrMagnitude < 0.01f) back = -transform.forward;
                        back.Normalize();

                        Vector3 targetPos = target != null ? target.transform.position : here;
                        float dangerRadius = target != null ? Flat(here - targetPos) : 0f;
                        // The landing is at least 1.5 m beyond the current distance; with the
                        // target 9.5 m away and HopDistance 10, it is 11 m out.
                        float desired = Mathf.Max(P(combo, "HopDistance", 10f), dangerRadius + 1.5f);
                        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
                        // Try the preferred back arc first; if a wall is in the way, keep the threat behind on
                        // progressively more lateral bearings instead of returning the same blocked landing.
                        Vector3 landing = here;
                        bool found = false;
                        // Bearings tried in order, from straight back outward and alternating
                        // sides.
                        float[] angles = { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 110f, -110f };
                        for (int i = 0; i < angles.Length; i++)
                        {
                            float angle = angles[i];
                            // Candidates are measured from the target, so each keeps desired
                            // distance from it.
                            Vector3 candidate = targetPos + Quaternion.AngleAxis(angle, Vector3.up) * back * desired;
                            candidate.y = Ground(candidate);
                            // A landing more than 4 × size above or below is rejected.
                            if (Mathf.Abs(candidate.y - here.y) > 4f * size) continue;
                            Vector3 move = candidate - here;
                            move.y = 0f;
                            float distance = move.magnitude;
                            if (distance < 0.5f) continue;
                            // Sweeps a 0.6 × size sphere at 0.4 of the height along the path, plus
                            // 0.3 m; any hit rejects the bearing.
                            if (Physics.SphereCast(here + Vector3.up * Height * 0.4f, 0.6f * size, move.normalized,
                                    out _, distance + 0.3f, mask)) continue;
                            landing = candidate;
                            found = true;
                            break;
                        }

                        // With every bearing rejected, it hops straight back, desired −
                        // dangerRadius far, stopping 0.7 × size before any hit. With desired 11
                        // and 9.5 that is 1.5 m, and a wall at 1.2 m leaves 0.5 m.
                        if (!found)
                        {
                            float maxDistance = desired - dangerRadius;
                            if (Physics.SphereCast(here + Vector3.up * Height * 0.4f, 0.6f * size, back,
                                    out RaycastHit hit, maxDistance + 0.5f, mask))
                                maxDistance = Mathf.Max(0f, hit.distance - 0.7f * size);
                            landing = here + back * maxDistance;
                            landing.y = Ground(landing);
                        }

                        dashFrom = here;
                        dashTo = landing;
                        // The hop takes a fixed time whatever its length, so a longer hop moves
                        // faster.
                        dashTime = P(combo, "HopTime", 0.55f);
                        dashArc = P(combo, "HopHeight", 0.45f) * size;
                        dashing = true;
                        dashStart = Time.time;
                    }
                    break;

                case "land":
                    // He is back on his own floor: the hop is finished where it was meant to end.
                    if (donor != null) donor.GroundLock = true;
                    if (!Owner || Of("Combo") == null) break;
                    // If the dash has not reached its end, the creature snaps to dashTo.
                    if (dashing) MoveTo(dashTo);
                    dashing = false;
                    dashArc = 0f;
                    Restore();
                    break;

                case "call":
                    AttackDef storm = Of("Storm");
                    if (storm == null) break;
                    // The "Call" effects last CallSeconds at CallScale × size over the creature;
                    // the bolts themselves start only on the owner.
                    if (storm.Vfx != null && storm.Vfx.TryGetValue("Call", out string[] mark))
                        foreach (string e in mark)
                            Fx.Play(e, transform.position + Vector3.up * Height * 0.55f, Quaternion.identity,
                                P(storm, "CallSeconds", 2.6f), P(storm, "CallScale", 2.4f) * size);
                    Fx.Shake(transform.position, 45f, 0.3f);
                    if (!Owner) break;
                    StartCoroutine(Storm(storm));
                    break;

                case "shards":
                    AttackDef shower = Of("Shards");
                    if (shower == null) break;
                    // Its own voice, as the call is, and that is all the warning it gets.
                    Play(shower, "Call", transform.position + Vector3.up * 0.2f);
                    Fx.Shake(transform.position, 50f, 0.35f);
                    if (!Owner) break;
                    StartCoroutine(Shower(shower));
                    break;

                case "slam":
                    if (donor != null) donor.GroundLock = true;
                    // The owner mid-dash uses the planned landing, other peers their own position;
                    // either way the point is StopShort × size ahead.
                    Vector3 at = (Owner && dashing ? dashTo : transform.position) + transform.forward * (P(leap, "StopShort", 1.2f) * size);
                    at.y = Ground(at) + 0.05f;
                    Play(leap, "Slam", at);
                    Fx.Shake(at, 40f, 0.35f);
                    if (!Owner || leap == null) break;
                    // If the dash has not reached its end, the creature snaps there before the
                    // damage.
                    if (dashing) MoveTo(dashTo);
                    dashing = false;
                    Restore();
                    // Damage is dealt by the owner alone, once per slam.
                    Slam(leap, at);
                    break;

                case "orbs":
                    // Starts the ring afresh; a charge before it is cut off.
                    orbStart = Time.time;
                    riseStart = fireStart = -1f;
                    launched = 0;
                    wantOrbs = true;          // the head turns this into pieces, on its own schedule
                    break;
                case "rise":
                    riseStart = Time.time;
                    break;
                case "fire":
                    fireStart = Time.time;
                    launched = 0;
                    break;
                case "end":
                    // The shards go on every peer; the skill itself only ends on the owner.
                    ClearOrbs();
                    if (donor != null) donor.GroundLock = true;
                    if (Owner) End();
                    break;
            }
        }

        private void Play(AttackDef def, string set, Vector3 at)
        {
            string[] effects;
            // Missing sets play nothing.
            if (def == null || def.Vfx == null || !def.Vfx.TryGetValue(set, out effects)) return;
            float hue = P(def, "Hue", -1f);             // a trick out here may want its cast in another colour
            foreach (string e in effects)
            {
                GameObject g = Fx.Play(e, at, Quaternion.identity, 6f, size);
                // Tints only when Hue is set to 0 or more.
                if (g != null && hue >= 0f) Vfx.Tint(g, hue, set == "Slam");
            }
        }

        // ---- the charge: shards, built once from one of the game's effects ----

        private void MakeOrbs()
        {
            // Rebuilt from nothing each charge.
            DestroyOrbs();
            AttackDef def = Of("Charge");
            string[] names = null;
            if (def != null && def.Vfx != null) def.Vfx.TryGetValue("Orb", out names);
            int max = (int)P(def, "Balls", 8f);
            for (int i = 0; i < max; i++)
            {
                // Only the first "Orb" effect name is used, for every shard.
                GameObject go = names != null && names.Length > 0 ? Vfx.Visual(names[0], transform.position, 1f) : null;
                // The loop stops at the first piece that cannot be made.
                if (go == null) break;
                go.name = Host.Id("TD_Fragment");
                orbs.Add(go.transform);
            }
            // All or nothing: a partial set is destroyed and wantOrbs is cleared, so no new
            // attempt is made until the next "orbs" step.
            if (orbs.Count == max) return;

            Host.Log.LogWarning("IT dung skills: the fragments of " + name + " could not be made from the game's effect (" +
                (names != null && names.Length > 0 ? names[0] : "none named") + ").");
            foreach (Transform t in orbs) if (t != null) Destroy(t.gameObject);
            orbs.Clear();
            wantOrbs = false;
        }

        private void DestroyOrbs()
        {
            foreach (Transform t in orbs) if (t != null) Destroy(t.gameObject);
            orbs.Clear();
        }

        private void ClearOrbs()
        {
            // Also resets the timers, so neither the throw schedule nor the orb ring runs on stale
            // times.
            DestroyOrbs();
            wantOrbs = false;
            orbStart = riseStart = fireStart = -1f;
        }

        // Positions around the body: they circle at the waist for the first beat, then climb outwards into
        // a ring overhead, while keeping turning.
        private Vector3 OrbPos(int i, float now)
        {
            AttackDef def = Of("Charge");
            float circle = P(def, "CircleTime", 1.5f);
            float offsetGap = P(def, "RiseGap", 0.15f);
            float rise = P(def, "RiseTime", 0.7f);
            int n = (int)P(def, "Balls", 8f);

            float since = now - orbStart;
            // One full turn over CircleTime, then 110°/s; with circle 1.5, 0.75 s gives 180° and
            // 2.5 s gives 360 + 110 = 470°.
            float spin = 360f * Mathf.Min(since, circle) / circle + Mathf.Max(0f, since - circle) * 110f;
            float lift = 0f;
            // Each shard rises i × RiseGap later, eased over RiseTime; with gap 0.15, shard 2
            // starts 0.3 s after the rise.
            if (riseStart > 0f) lift = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - riseStart - i * offsetGap) / rise));

            // Evenly spaced at i × 360/n, with up to 50° more twist as the ring lifts.
            float a = (i * 360f / n + spin + lift * 50f) * Mathf.Deg2Rad;
            // The radius grows from 0.42 to 0.7 of Height, and the ring climbs from 0.58 to 1.22
            // of Height.
            float radius = Mathf.Lerp(0.42f, 0.7f, lift) * Height;
            float height = Mathf.Lerp(0.58f, 1.22f, lift) * Height;
            return transform.position + Vector3.up * height + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
        }

        private void UpdateOrbs()
        {
            // Built lazily here, after the "orbs" step has set wantOrbs.
            if (wantOrbs && orbs.Count == 0) MakeOrbs();
            if (orbs.Count == 0) return;
            AttackDef def = Of("Charge");
            float now = Time.time;
            if (now - orbStart > 10f) { ClearOrbs(); return; }   // the beat never came

            float lead = P(def, "FireLead", 0.1f);
            float gap = P(def, "FireGap", 0.2f);
            // The shards swell from nothing over the first 0.35 s.
            float swell = Mathf.Clamp01((now - orbStart) / 0.35f);

            for (int i = 0; i < orbs.Count; i++)
            {
                Transform orb = orbs[i];
                if (orb == null) continue;
                // The same schedule as the owner's throws, so each orb disappears as its shard
                // leaves, on every peer.
                bool flying = fireStart > 0f && now - fireStart >= lead + i * gap;
                orb.gameObject.SetActive(!flying);              // this one is gone: it is flying
                orb.position = OrbPos(i, now);
                // Scale pulses by ±12%, phase-shifted by index so the shards do not pulse
                // together.
                orb.localScale = Vector3.one * (size * 0.7f * swell * (1f + 0.12f * Mathf.Sin(now * 9f + i)));
            }
        }

        // ---- damage, and throwing one ----------------------------------------

        private static HitData.DamageTypes Damage(string type, float amount)
        {
            var d = new HitData.DamageTypes();
            // Any type not listed counts as blunt.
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
                default: d.m_blunt = amount; break;
            }
            return d;
        }

        /// <summary>
        /// Hurts enemy players only, inside a cylinder: horizontal radius, and 2.5 × size up or
        /// down from the point.
        /// </summary>
        private void Hurt(Vector3 at, float radius, HitData.DamageTypes damage, float push, bool blockable)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                Vector3 to = p.transform.position - at;
                if (Mathf.Abs(to.y) > 2.5f * size) continue;
                if (new Vector2(to.x, to.z).magnitude > radius) continue;

                var hit = new HitData();
                hit.m_damage = damage;
                hit.m_point = p.GetCenterPoint();
                // Pushes horizontally away from the centre, or along the creature's facing when
                // the player stands on it.
                hit.m_dir = (new Vector3(to.x, 0f, to.z)).sqrMagnitude > 0.001f ? new Vector3(to.x, 0f, to.z).normalized : transform.forward;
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
            // Scaled radius, blockable, with the definition's own damage type and amount.
            Hurt(at, P(def, "SlamRadius", 2.6f) * size, Damage(def.DamageType, def.Damage), P(def, "SlamPush", 45f), true);
        }

        // One shard from the ring, falling on the spot.
        private void Throw(Vector3 from, Vector3 ground)
        {
            // Uses the running skill, or the Charge definition when none is running.
            AttackDef def = current != null ? current.Def : Of("Charge");
            float flight = P(def, "Flight", 0.85f);
            // Speed is chosen so that Launch's distance / speed gives back the flight time (within
            // its 0.25–2.2 s clamp).
            float speed = Vector3.Distance(from, ground) / flight;

            var hit = new HitData();
            hit.m_blockable = false;
            hit.m_dodgeable = true;
            hit.m_ranged = true;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_statusEffectHash = 0;

            ZNetScene scene = ZNetScene.instance;
            // Uses the definition's own projectile when its prefab is registered, and the game's
            // fireball otherwise.
            bool hasOrb = !string.IsNullOrEmpty(def.Projectile) && scene != null && scene.GetPrefab(Host.Id(def.Projectile)) != null;
            string prefab = hasOrb ? Host.Id(def.Projectile) : "staff_fireball_projectile";
            Launch(prefab, from, ground, speed, hit);

            // The area damage is dealt by StrikeLater at the aim point, 0.04 s after the planned
            // flight.
            StartCoroutine(StrikeLater(def, ground, flight + 0.04f));
        }

        private IEnumerator StrikeLater(AttackDef def, Vector3 ground, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // Nothing strikes if the creature has died or gone.
            if (character == null || character.IsDead()) yield break;

            var d = new HitData.DamageTypes();
            // Fire and lightning together, 12 and 30 by default; it cannot be blocked.
            d.m_fire = P(def, "Fire", 12f);
            d.m_lightning = P(def, "Lightning", 30f);
            Hurt(ground, P(def, "StrikeRadius", 1.3f) * size, d, P(def, "StrikePush", 28f), false);

            if (def.Vfx != null && def.Vfx.TryGetValue("Strike", out string[] set))
                foreach (string e in set) Vfx.Everywhere(nview, e, ground, 0.9f);
        }

        // The call, then whatever the maker asked for: one bolt, or a rain of them.
        private IEnumerator Storm(AttackDef def)
        {
            // Each volley waits Warn + Pause; 3 volleys with 1.5 and 1 drop bolts every 2.5 s,
            // each where the target stood when it was called.
            int volleys = (int)P(def, "Volleys", 1f);
            float warn = P(def, "Warn", 1.5f);
            float pause = P(def, "Pause", 1f);
            for (int v = 0; v < volleys; v++)
            {
                if (character == null || character.IsDead()) yield break;
                Character target = Target();
                if (target != null)
                {
                    Vector3 at = target.transform.position;
                    at.y = Ground(at);
                    StartCoroutine(Bolt(def, at, warn));
                }
                yield return new WaitForSeconds(warn + pause);
            }
        }

        // One bolt: the warning mark first — where it is going is the thing to watch — then the strike.
        private IEnumerator Bolt(AttackDef def, Vector3 at, float warn)
        {
            // A wide default radius of 5 × size.
            float radius = P(def, "StrikeRadius", 5f) * size;
            // Everyone sees the warning, not only whoever this one is aimed at.
            Vfx.Everywhere(nview, "@storm:" + warn.ToString("0.00", CultureInfo.InvariantCulture), at,
                P(def, "Scale", 0.4f) * size);
            // The damage waits for the warning, so a target that leaves the mark in time is
            // missed.
            yield return new WaitForSeconds(warn);

            if (character == null || character.IsDead()) yield break;
            Hurt(at, radius, Damage(def.DamageType, def.Damage), P(def, "StrikePush", 30f), false);
        }

        // A shower of shards, each falling ahead of where its target is heading.
        private IEnumerator Shower(AttackDef def)
        {
            // Shards come every Gap seconds, jittered by ±15%.
            int count = (int)P(def, "Count", 5f);
            float warn = P(def, "Warn", 1.2f);
            float gap = P(def, "Gap", 0.5f);
            for (int i = 0; i < count; i++)
            {
                if (character == null || character.IsDead()) yield break;
                Character target = Target();
                if (target != null)
                {
                    Vector3 v = target.GetVelocity();
                    v.y = 0f;
                    // Ahead of it: it walks into this one, or off it with time to get or not.
                    Vector3 at = target.transform.position + Vector3.ClampMagnitude(v * warn, 14f * size);
                    at.y = Ground(at);
                    StartCoroutine(Shard(def, at, warn));
                }
                yield return new WaitForSeconds(gap * UnityEngine.Random.Range(0.85f, 1.15f));
            }
        }

        // One shard: the warning comes up everywhere at once, then the strike's effect and its damage.
        private IEnumerator Shard(AttackDef def, Vector3 at, float warn)
        {
            // The same mark-then-strike shape as a bolt, with a smaller default radius.
            float radius = P(def, "StrikeRadius", 2f) * size;
            Vfx.Everywhere(nview, "@shards:" + warn.ToString("0.00", CultureInfo.InvariantCulture), at,
                P(def, "Chunks", 7f));

            yield return new WaitForSeconds(warn);
            if (character == null || character.IsDead()) yield break;

            if (def.Vfx != null && def.Vfx.TryGetValue("Strike", out string[] set))
                foreach (string e in set) Vfx.Everywhere(nview, e, at, P(def, "StrikeScale", 0.6f) * size);

            HitData.DamageTypes d = Damage(def.DamageType, def.Damage);
            // Extra blunt damage, 20 by default, on top of the definition's own type.
            d.m_blunt += P(def, "Blunt", 20f);
            Hurt(at, radius, d, P(def, "StrikePush", 20f), false);
        }

        // A whole game projectile (a prefab already in the game), wearing these numbers, thrown to land on the
        // aim point.
        private void Launch(string prefabName, Vector3 from, Vector3 aim, float speed, HitData hit)
        {
            // Throws a game projectile on a ballistic arc that ends at the aim point.
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            if (prefab == null) { Host.Log.LogWarning("IT dung skills: " + prefabName + " is not in the game, nothing is shot."); return; }

            // Flight time is clamped between 0.25 and 2.2 s.
            float flight = Mathf.Clamp(Vector3.Distance(from, aim) / speed, 0.25f, 2.2f);
            Projectile tuned = prefab.GetComponent<Projectile>();
            float g = tuned != null ? tuned.m_gravity : 0f;
            Vector3 throwVel = aim - from;
            // The upward term ½·g·t offsets a downward pull of m_gravity over flight time t, so
            // the arc ends at the aim point; a drop of 2 m in 0.85 s with g = 5 gives vy ≈ −2.35 +
            // 2.13 = −0.23.
            Vector3 vel = new Vector3(throwVel.x / flight, throwVel.y / flight + 0.5f * g * flight, throwVel.z / flight);

            // Spawned pointing along its launch velocity.
            GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(vel));
            hit.SetAttacker(character);

            Projectile p = go.GetComponent<Projectile>();
            if (p != null) p.Setup(character, vel, -1f, hit, null, null);
        }
    }
}
