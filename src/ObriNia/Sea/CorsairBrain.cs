using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The way a corsair fights.
    ///
    /// It keeps the vanilla attack and the vanilla chase. Everything added only
    /// decides WHEN to let go of the attack again — to step back, to raise the
    /// shield, to step aside or to go round the enemy — and where to flee or
    /// return to once it has had enough.
    /// </summary>
    internal sealed class CorsairBrain
    {
        private readonly SeaCorsair body;
        private readonly Humanoid human;
        private readonly bool archer;

        private enum Mode { None, Flee, Return, StepBack, Evade, Block, Flank }
        private Mode mode;
        private float modeUntil;
        private float nextEvade;
        private float blockCool;
        private float nextAllies;

        private float desperateUntil;

        /// <summary>How long the enemy has been in its face while fleeing. Wears off when it is not.</summary>
        private float cornered;

        /// <summary>Until when the shield stays lowered after it was held.</summary>
        private float restUntil;

        /// <summary>The next time it may roll for the shield instead of guarding constantly.</summary>
        private float nextRoll;

        /// <summary>When the shield was last looked for. It is a reflection call, so not every frame.</summary>
        private float shieldCheck;

        /// <summary>Until when the archer shoots from where he stands, after he found no way
        /// left to back off.</summary>
        private float corneredUntil;

        /// <summary>When the way behind was last looked at.</summary>
        private float retreatCheck;

        /// <summary>Until when the archer stays where he is to shoot, having chosen to.</summary>
        private float standUntil;

        /// <summary>When the next decision to stand and shoot instead of retreating is taken.</summary>
        private float standRollAt;

        /// <summary>Where the archer was when he last checked whether he is still getting away.</summary>
        private Vector3 retreatPos;

        /// <summary>Whether the corsair carries a shield. Rechecked about once a second.</summary>
        private bool hasShield;

        /// <summary>Where the corsair's post is, so when it is led away it gets back.</summary>
        private Vector3 home;

        /// <summary>Where to go to get round the enemy's side.</summary>
        private Vector3 flankPoint;
        private static readonly Action<BaseAI, float, Vector3, float, bool> CircleMove =
            AccessTools.MethodDelegate<Action<BaseAI, float, Vector3, float, bool>>(
                AccessTools.Method(typeof(BaseAI), "RandomMovementArroundPoint"), null, true);

        private static readonly AccessTools.FieldRef<Character, bool> Blocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");

        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetField =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        private static readonly MethodInfo BlockerMethod =
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        /// <summary>True for an archer that is not at a crew post.</summary>
        internal bool Ashore { get { return archer && !body.Crew; } }

        internal bool OwnWalk;

        internal bool Held;

        internal bool Away;

        internal bool Posted;

        /// <summary>Asks the body to go back to its post after a fight led it away.</summary>
        internal System.Action LedHome;

        private bool haveHome;
        private bool wasInAttack;
        private bool enemyAttacking;
        private bool careful;
        private float lastEnemyStart;
        private float rhythm;

        private Vector3 wayDir;
        private Vector3 avoidDir;
        private Vector3 stuckPos;
        private float wayUntil;
        private float avoidUntil;
        private float stuckCheck;

        private Character lastTarget;
        private string lastWhy = "";
        private static int logged;

        private readonly float courage;

        /// <summary>Every this many seconds an archer ashore circles the enemy for a while
        /// at its shooting range.</summary>
        private const float CircleEvery = 15f;
        private const float CircleFor = 6f;
        private float circleAt;
        private float circleUntil;

        internal CorsairBrain(SeaCorsair body, Humanoid human, bool archer, CorsairRole role, int seed)
        {
            this.body = body;
            this.human = human;
            this.archer = archer;

            // Seeded so the same corsair gets the same courage every time it is built. rnd lies in
            // 0.8..1.2; a Brute scales it by 0.85 and a Captain by 0.7, so a Captain ends between
            // 0.56 and 0.84.
            var r = new System.Random(seed);
            float rnd = 0.8f + (float)r.NextDouble() * 0.4f;
            float bias = role == CorsairRole.Brute ? 0.85f : role == CorsairRole.Captain ? 0.7f : 1f;
            // Lower courage means it turns careful later: careful is hp below 0.6 × courage, so
            // 1.0 turns careful under 60% health and 0.56 under about 34%.
            courage = rnd * bias;
        }

        private void Log(string what, string why)
        {
            // Logs only when the message differs from the previous one from this corsair, so a
            // state held across frames is written once.
            string sig = what + why;
            if (sig == lastWhy) return;
            lastWhy = sig;
            // The cap is shared by every corsair because the counter is static: after 400 lines
            // the whole type stops logging.
            if (logged >= 400) return;
            logged++;
            SeaLog.Info("corsair " + Utils.GetPrefabName(human.gameObject) + " " + human.GetZDOID().ID
                + ": " + what + (why.Length > 0 ? " (" + why + ")" : "") + ".");
        }

        private static bool Heavy(Character c)
        {
            // For a Humanoid only the weapon counts; a creature without weapons counts as heavy by
            // its health pool or by being a boss.
            var h = c as Humanoid;
            if (h != null)
            {
                var wpn = h.GetCurrentWeapon();
                if (wpn != null)
                {
                    if (wpn.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || wpn.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return true;
                    // A one-handed weapon dealing 60 or more in total counts as heavy too.
                    if (wpn.GetDamage().GetTotalDamage() >= 60f) return true;
                }
                // An unarmed Humanoid never counts as heavy, whatever its health.
                return false;
            }
            return c.GetMaxHealth() >= 300f || c.IsBoss();
        }

        /// <summary>Rechecked now and then because the shield sits in an equip slot, and
        /// reading that every single frame does not help anything.</summary>
        private bool Shielded()
        {
            if (Time.time >= shieldCheck)
            {
                shieldCheck = Time.time + 1f;
                hasShield = HasBlocker();
            }
            return hasShield;
        }

        /// <summary>True where the ground is below the sea.</summary>
        private static bool Wet(Vector3 p)
        {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p, out float h))
                return false;
            // The 0.4 margin keeps shallow shore ground from counting as deep water.
            return h < SeaWater.Level - 0.4f;
        }

        private bool HasBlocker()
        {
            try
            {
                // GetCurrentBlocker is private, so it is invoked by reflection; any failure reads
                // as no shield.
                return BlockerMethod != null && BlockerMethod.Invoke(human, null) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private float Reach()
        {
            var wpn = human.GetCurrentWeapon();
            // Unarmed reach is 2.2; an armed reach never drops below 2, even when the weapon's AI
            // range is shorter.
            if (wpn == null) return 2.2f;
            return Mathf.Max(2f, wpn.m_shared.m_aiAttackRange);
        }

        // ------------------------------------------------------------------ motion

        private void Move(Vector3 dir, bool run)
        {
            Move(dir, run, Vector3.zero);
        }

        /// <summary>As the vanilla movement, with the eyes held on a point of interest even
        /// when the body is walking somewhere else.</summary>
        private void Move(Vector3 dir, bool run, Vector3 look)
        {
            // Only horizontal movement; a vertical part would skew the normalised direction.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                human.SetMoveDir(Vector3.zero);
                // With no move, it still turns to look at the point of interest when one is given.
                if (look.sqrMagnitude > 0.0001f) human.SetLookDir(look.normalized, 0f);
                return;
            }
            dir.Normalize();
            look.y = 0f;
            human.SetMoveDir(dir);
            human.SetRun(run);
            human.SetLookDir(look.sqrMagnitude > 0.0001f ? look.normalized : dir, 0f);
        }

        private static readonly int ObstacleMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");

        /// <summary>
        /// How far ahead is clear along direction, up to <c>length</c>. Cast from
        /// above the feet, not from the ground. The corsair's own colliders and
        /// walkable slopes do not count.
        /// </summary>
        private float Clear(Vector3 from, Vector3 dir, float length)
        {
            // Lifted 0.7 above the feet so small steps and bumps in the ground do not read as
            // walls.
            if (!Physics.SphereCast(from + Vector3.up * 0.7f, 0.3f, dir, out var hit,
                length, ObstacleMask, QueryTriggerInteraction.Ignore))
                return length;
            // The corsair's own colliders would otherwise stop it at zero distance.
            if (hit.collider != null && hit.collider.transform.IsChildOf(human.transform))
                return length;
            // A normal this steep upwards is a slope it can walk, not an obstacle.
            if (hit.normal.y > 0.7f) return length;
            return hit.distance;
        }

        /// <summary>
        /// Whether the corsair still has ground underneath while it walks backwards: the
        /// next steps in the direction are checked under the middle and both sides of the
        /// body, so it does not back off the end of a pier into the sea.
        /// </summary>
        private bool HasRetreatFloor(Vector3 pos, Vector3 dir)
        {
            // A zero direction gives no floor, so a retreat along it is never taken.
            if (dir.sqrMagnitude < 0.001f) return false;
            float radius = human.GetRadius();
            float stride = Mathf.Max(0.25f, radius);
            // Far enough ahead that the next few steps are covered, and at least
            // as far as it moves in one physics step.
            float length = Mathf.Max(3f * stride,
                human.GetVelocity().magnitude * Time.fixedDeltaTime + 2f * radius);
            // Example: radius 0.4 and standing still gives stride 0.4, length 1.2 and 3 samples,
            // 0.4 apart.
            int samples = Mathf.CeilToInt(length / stride);
            // The side points sit at 0.65 of the radius to either side, so a shoulder hanging over
            // an edge is caught too.
            Vector3 side = Vector3.Cross(Vector3.up, dir) * radius * 0.65f;
            float prev = pos.y;
            for (int i = 1; i <= samples; i++)
            {
                Vector3 step = pos + dir * (length * i / samples);
                // Each sample is cast from the height found at the step before, so a path that
                // goes up or down is followed.
                step.y = prev;
                if (!WalkSurface(step, stride, out prev)) return false;
                if (!WalkSurface(step - side, stride, out float s0)) return false;
                if (!WalkSurface(step + side, stride, out float s1)) return false;
            }
            return true;
        }

        /// <summary>Ground under <paramref name="feet"/> with a slope it can stand on. True
        /// where there is ground to stand on.</summary>
        private static bool WalkSurface(Vector3 feet, float stride, out float height)
        {
            // The ray starts at least 0.35 above and reaches the same distance below, so ground
            // more than that lower, such as a drop into the sea, reads as no floor.
            float lift = Mathf.Max(0.35f, stride);
            bool hit = Physics.Raycast(feet + Vector3.up * lift, Vector3.down, out var ground,
                2f * lift, ObstacleMask, QueryTriggerInteraction.Ignore);
            // Without a hit, height is the default hit point and is not used, because the method
            // returns false.
            height = ground.point.y;
            return hit && ground.normal.y >= 0.7f;
        }

        /// <summary>
        /// A direction to walk. The preferred one if it reaches at least as far
        /// as the nearest free one, otherwise whichever reaches further. Search
        /// swings between both sides off the preferred direction.
        /// </summary>
        private Vector3 Steer(Vector3 pos, Vector3 want, float now, Vector3 enemy = default)
        {
            want.y = 0f;
            // With no wanted direction it searches around the way it faces.
            want = want.sqrMagnitude < 0.0001f ? human.transform.forward : want.normalized;

            enemy.y = 0f;
            // A default enemy of zero means no retreat rules and no penalty for walking at the
            // enemy.
            if (enemy.sqrMagnitude > 0.0001f) enemy = enemy.normalized;

            // Not having moved since the last look means something is in the way —
            // keep off the way it was taking for a moment.
            if (now >= stuckCheck)
            {
                // Counts as stuck only when the last check was recent, so a long gap between calls
                // is not read as standing still. 0.2 squared is roughly 0.45 m.
                if (stuckCheck > 0f && now - stuckCheck < 1.5f &&
                    (pos - stuckPos).sqrMagnitude < 0.2f)
                {
                    avoidDir = wayDir;
                    avoidUntil = now + 1.5f;
                    // Clears the held direction so a new one is chosen this very call.
                    wayUntil = 0f;
                    Log("is stuck and takes another way", "it did not move for a moment");
                }
                stuckPos = pos;
                stuckCheck = now + 0.6f;
            }

            // An archer ashore backing off from the enemy only takes directions away
            // from it with floor underneath.
            bool retreat = archer && !body.Crew && enemy.sqrMagnitude > 0f;

            // The direction chosen last is kept for 0.8 s while it stays open, so it does not
            // twitch between close choices every frame.
            if (now < wayUntil && Clear(pos, wayDir, 2f) >= 1.8f
                && (!retreat || (Vector3.Dot(wayDir, enemy) <= 0f && HasRetreatFloor(pos, wayDir))))
                return wayDir;

            float bestScore = float.MinValue;
            // In a retreat with no valid direction the result is zero, which callers read as no
            // way out.
            Vector3 best = retreat ? Vector3.zero : want;
            // Now and then a corsair not at a crew post ignores the water penalty, so it does not
            // stay stuck on shore forever.
            bool probing = UnityEngine.Random.value < 0.05f && !body.Crew;
            for (int k = 0; k < 12; k++)
            {
                // Alternating either side off the wanted direction, out to 180
                // both ways.
                float ang = ((k + 1) / 2) * 30f * (k % 2 == 1 ? 1f : -1f);
                Vector3 d = Quaternion.AngleAxis(ang, Vector3.up) * want;
                float c = Clear(pos, d, 6f);
                if (retreat && (Vector3.Dot(d, enemy) > 0.001f
                    || c < human.GetRadius() * 2f || !HasRetreatFloor(pos, d)))
                    continue;

                // Open runs of 5.5 or more score a flat 6, so among open directions the one
                // closest to the wanted way wins by the 3 × dot term.
                float score = (c >= 5.5f ? 6f : c) + 3f * Vector3.Dot(d, want);
                // Keep off deep water, except now and then.
                if (!probing && !body.Crew)
                {
                    // Deep water 3 or 6 m ahead costs 30, more than any clearance or alignment can
                    // make up.
                    if (Wet(pos + d * 3f) || Wet(pos + d * 6f)) score -= 30f;
                }

                // Walking towards the enemy counts against a direction.
                if (enemy.sqrMagnitude > 0f && Vector3.Dot(d, enemy) > 0.5f) score -= 8f;

                // The way it just got stuck on is avoided for 1.5 s, but not forbidden.
                if (now < avoidUntil && Vector3.Dot(d, avoidDir) > 0.75f) score -= 10f;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = d;
                }
            }

            wayDir = best;
            wayUntil = now + 0.8f;
            if (Vector3.Dot(best, want) < 0.7f)
                Log("goes round an obstacle", "the way straight on is shut");
            return best;
        }

        /// <summary>
        /// Keeps the archer from backing off the end of the dock. If the next steps away
        /// from the target have no floor, stop in place and face the target instead of
        /// walking into the sea.
        /// </summary>
        internal void GuardRetreat(Character target)
        {
            if (!archer || body.Crew || target == null) return;
            Vector3 move = human.GetMoveDir();
            move.y = 0f;

            Vector3 dir = move.normalized;
            Vector3 toEnemy = target.transform.position - human.transform.position;
            toEnemy.y = 0f;
            // Only a move away from the enemy is checked; a zero move normalises to zero, gives a
            // dot of 0 and is left alone.
            if (Vector3.Dot(dir, toEnemy) < 0f && !HasRetreatFloor(human.transform.position, dir))
            {
                human.SetMoveDir(Vector3.zero);
                human.SetLookDir(toEnemy.normalized, 0f);
            }
        }

        private void Set(Mode m, float seconds)
        {
            mode = m;
            modeUntil = Time.time + seconds;
        }

        /// <summary>Returns false to let the vanilla attack run untouched.</summary>
        internal bool Control(MonsterAI ai, float dt)
        {
            // Returning false hands the frame back to the vanilla AI.
            if (human == null || ai == null || human.IsDead() || Away || DeckPost.IsHeld(human)) return false;

            // Only the owner drives the body.
            var nview = human.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return false;

            float now = Time.time;
            Vector3 pos = human.transform.position;
            // A crew corsair's post moves with it, so its home is reset every frame and the leash
            // never pulls it back.
            if (!haveHome || body.Crew) { home = pos; haveHome = true; }

            var target = TargetField(ai);
            if (target != null && target.IsDead()) target = null;
            // A new target resets the rhythm learned from the old one's swings.
            if (target != lastTarget)
            {
                lastTarget = target;
                rhythm = 0f;
                lastEnemyStart = 0f;
                enemyAttacking = false;
            }
            bool inAttack = human.InAttack();
            float hp = human.GetHealthPercentage();

            if (mode != Mode.None && now > modeUntil)
            {
                if (mode == Mode.Block)
                {
                    // The shield stays down for a while, longer when hurt.
                    float cool = hp < 0.4f ? 3f : 2f;
                    Blocking(human) = false;
                    restUntil = now + cool;
                    Log("lowers the shield", cool + " s to strike");
                }
                // A flee that ends with the enemy gone turns into a return home; with the enemy
                // still there it simply ends.
                if (mode == Mode.Flee && target == null)
                {
                    Set(Mode.Return, 12f);
                    Log("goes back to its post", "the enemy lost, hp " + (int)(hp * 100) + "%");
                }
                else mode = Mode.None;
            }

            // Led too far from its post while the enemy is out of reach: give up
            // and go back.
            float leash = archer ? 26f : 18f;
            // Lets go only when far from home and also well away from the target, so it does not
            // drop an enemy standing next to it.
            if (target != null && !(Ashore && mode == Mode.Return)
                && Vector3.Distance(pos, home) > 45f && mode != Mode.Flee
                && Vector3.Distance(pos, target.transform.position) > leash)
            {
                TargetField(ai) = null;
                target = null;
                lastTarget = null;
                Log("lets go of its target and goes back to its post",
                    "led " + (int)Vector3.Distance(pos, home) + " m from it");
                if (Ashore && LedHome != null)
                {
                    // The body takes it back to its post by itself.
                    mode = Mode.None;
                    circleUntil = circleAt = 0f;
                    human.SetMoveDir(Vector3.zero);
                    LedHome();
                    // The body walks it home, so this brain claims the frame and stops here.
                    return true;
                }
                Set(Mode.Return, 25f);
            }
            // When the body does its own walking, the brain's return steps aside.
            if (OwnWalk && mode == Mode.Return) mode = Mode.None;
            if (mode == Mode.Return)
            {
                float back = Vector3.Distance(pos, home);
                // A corsair not ashore breaks off the return to fight a new target; an archer
                // ashore keeps going home.
                if (target != null && !Ashore) mode = Mode.None;
                else if (back < 4f)
                {
                    mode = Mode.None;
                    Log("is at its post", "");
                    human.SetMoveDir(Vector3.zero);
                    // Arrived: it hands control back with the move stopped, so it does not drift
                    // past its post.
                    return false;
                }
                else
                {
                    // Ashore, shooting on the way while the return is kept going.
                    if (Ashore && body.ShootOnTheWay())
                        modeUntil = now + 25f;
                    else
                        Move(Steer(pos, home - pos, now), back > 12f);
                    return true;
                }
            }

            body.Fleeing = mode == Mode.Flee;

            if (target == null)
            {
                careful = false;
                circleUntil = circleAt = 0f;
                return false;
            }

            // Held in place: it only stands and shoots, facing the target.
            if (Held)
            {
                Vector3 holdAway = target.transform.position - pos;
                holdAway.y = 0f;
                if (!body.Stand(target,
                    holdAway.magnitude, body.Sees(target), now, false, true)) return false;
                human.SetMoveDir(Vector3.zero);
                human.SetLookDir(holdAway.normalized, 0f);
                return true;
            }

            bool targetAttacking = target.InAttack();
            if (targetAttacking && !enemyAttacking)
            {
                float gap = now - lastEnemyStart;
                // Gaps of 6 s or more between swings are ignored. Example: gaps of 2 s and then 3
                // s give a rhythm of 2 + 0.4 × (3 − 2) = 2.4.
                if (lastEnemyStart > 0f && gap < 6f)
                    rhythm = rhythm <= 0f ? gap : Mathf.Lerp(rhythm, gap, 0.4f);
                lastEnemyStart = now;
            }
            enemyAttacking = targetAttacking;

            Vector3 toTarget = target.transform.position - pos;
            toTarget.y = 0f;
            float dist = toTarget.magnitude;
            // Humanoids get a fixed range of 3.2; creatures get their radius plus 1.6, and never
            // less than 2.6.
            float range = (target is Humanoid)
                ? 3.2f : Mathf.Max(2.6f, target.GetRadius() + 1.6f);

            // Whether the target is fighting this corsair and not somebody else.
            bool itsFight = true;
            var theirs = target.GetBaseAI() as MonsterAI;
            if (theirs != null && theirs.GetTargetCreature() != null
                && theirs.GetTargetCreature() != human) itsFight = false;

            float rage = 0.6f * courage;
            bool canBlock = !archer && Shielded();
            careful = hp < rage;

            if (mode == Mode.Flee)
            {
                // Grows by dt while the enemy is within 2.5 m and shrinks back to zero otherwise.
                cornered = dist < 2.5f ? cornered + dt
                    : Mathf.Max(0f, cornered - dt);
                if (dist > 26f)
                {
                    Set(Mode.Return, CircleEvery);
                    Log("got away", "the enemy " + (int)dist + " m behind");
                }
                else
                {
                    Vector3 homeWay = home - pos;
                    homeWay.y = 0f;
                    Vector3 away = -toTarget.normalized
                        + (homeWay.sqrMagnitude > 1f ? homeWay.normalized * 0.5f : Vector3.zero);
                    Move(Steer(pos, away, now, toTarget), true);
                    // Keeps the flee alive while the enemy is within 26 m; it ends only once the
                    // enemy is left behind.
                    modeUntil = Mathf.Max(modeUntil, now + 0.5f);
                    return true;
                }
            }

            // True in a window from 0.35 s before to 0.4 s after the next swing the learned rhythm
            // expects, so it can dodge ahead of the swing.
            bool beat = rhythm > 0f
                && now > lastEnemyStart + rhythm - 0.35f
                && now < lastEnemyStart + rhythm + 0.4f;

            if (canBlock && mode != Mode.Block && !inAttack && now >= blockCool
                && now >= restUntil && itsFight && dist < range + 2.5f)
            {
                // Always when hurt; otherwise only now and then while the enemy swings.
                bool wants = false;
                string why = "";
                if (hp < 0.4f) { wants = true; why = "hurt, hp " + (int)(hp * 100) + "%"; }
                else if (targetAttacking && now >= nextRoll)
                {
                    nextRoll = now + 10f;
                    wants = UnityEngine.Random.value < 0.35f;
                    why = "rolled, the enemy is swinging";
                }
                if (wants)
                {
                    Blocking(human) = true;
                    human.SetMoveDir(Vector3.zero);
                    human.SetLookDir(toTarget.normalized, 0f);
                    // Shorter when badly hurt, longer otherwise.
                    float hold = hp >= 0.3f && hp < 0.4f ? UnityEngine.Random.Range(1.5f, 2f)
                        : UnityEngine.Random.Range(2f, 3f);
                    Set(Mode.Block, hold);
                    Log("raises the shield", why + ", " + hold.ToString("0.0") + " s");
                    return true;
                }
            }

            // Only fighters without a shield step aside; shield carriers rely on blocking.
            if (!archer && !canBlock && dist < range + 1.5f && (targetAttacking || beat) && itsFight
                && !inAttack && now >= nextEvade)
            {
                // Not always; more often when careful.
                if (UnityEngine.Random.value < (careful ? 0.75f : 0.45f))
                {
                    Vector3 side = Vector3.Cross(Vector3.up, toTarget.normalized)
                        * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
                    // The small backward part opens distance while it sidesteps.
                    Move(side - toTarget.normalized * 0.3f, true);
                    Set(Mode.Evade, 0.45f);
                    nextEvade = now + 1.5f;
                    Log("steps aside", "the enemy swings");
                    return true;
                }
            }

            if (mode == Mode.Block || mode == Mode.Evade)
            {
                if (mode == Mode.Evade)
                {
                    // Keeps moving along the enemy's side; the sign is not kept, so the later
                    // frames always go the same way.
                    Vector3 side = Vector3.Cross(Vector3.up, toTarget.normalized);
                    Move(side, true);
                }
                else
                {
                    Blocking(human) = true;
                    human.SetMoveDir(Vector3.zero);
                    human.SetLookDir(toTarget.normalized, 0f);
                }
                return true;
            }

            // Out of block mode, any shield still up is lowered.
            if (Blocking(human)) Blocking(human) = false;

            if (archer)
            {
                // A crew archer stays at its post.
                bool crew = body.Crew;
                // Until the corner behind has been given up on.
                bool cornered = now < corneredUntil;
                // Standing chosen, or already shooting.
                if (body.Shooting && mode == Mode.StepBack) mode = Mode.None;
                // A crew archer always counts as standing, so it never steps back or circles.
                bool standing = body.Shooting || crew || now < standUntil;

                // With the enemy close it mostly backs off, but now and then it
                // stands and shoots instead; the decision is remade every few seconds.
                if (!crew && !cornered && !standing && dist < 7f && now >= modeUntil)
                {
                    if (now >= standRollAt)
                    {
                        standRollAt = now + 3f;
                        // A 15% chance every 3 s of holding ground for 4 s instead of backing off.
                        if (UnityEngine.Random.value < 0.15f)
                        {
                            standUntil = now + 4f;
                            standing = true;
                            mode = Mode.None;
                            Log("stops to attack", "the enemy " + (int)dist + " m away, a chance taken");
                        }
                    }
                    if (!standing)
                    {
                        Set(Mode.StepBack, 1.6f);
                        Log("steps back to shoot", "the enemy " + (int)dist + " m away");
                    }
                }

                if (!crew && mode == Mode.StepBack && dist < 11f && !cornered && !standing)
                {
                    // Backing off while facing the enemy. Where there is no way back,
                    // or it has not moved since the last check, it is cornered and
                    // stops to shoot instead.
                    Vector3 way = Steer(pos, -toTarget.normalized, now, toTarget);
                    // Cornered when it has moved less than 0.25 m since the last check, 0.6 s ago.
                    bool shut = now >= retreatCheck && retreatCheck > 0f
                        && now - retreatCheck < 1.5f && (pos - retreatPos).sqrMagnitude < 0.0625f;
                    if (way != Vector3.zero && !shut)
                    {
                        Move(way, false, toTarget);
                        if (now >= retreatCheck)
                        {
                            retreatPos = pos;
                            retreatCheck = now + 0.6f;
                        }
                        return true;
                    }
                    human.SetMoveDir(Vector3.zero);
                    human.SetLookDir(toTarget.normalized, 0f);
                    // It shoots from here for 4 s before it tries to back off again.
                    corneredUntil = now + 4f;
                    mode = Mode.None;
                    cornered = true;
                }

                // Now and then an archer ashore circles the enemy at its shooting range.
                if (!crew && !Posted)
                {
                    if (circleAt == 0f) circleAt = now + CircleEvery;
                    if (now >= circleAt && !cornered && !standing)
                    {
                        circleUntil = now + CircleFor;
                        // The next circle starts 15 s after this one ends, so circles come about
                        // every 21 s.
                        circleAt = circleUntil + CircleEvery;
                        // The aim is dropped so the circling is not cut short by a shot already
                        // lined up.
                        body.CancelAim();
                        Log("circles the enemy", CircleFor + " s at " + (int)body.ShootRange(human.GetCurrentWeapon()) + " m");
                    }
                    if (now < circleUntil && !cornered && !standing)
                    {
                        CircleMove(ai, dt, target.transform.position,
                            body.ShootRange(human.GetCurrentWeapon()), true);
                        return true;
                    }
                }

                // Shooting from where it stands.
                if (body.Stand(target, dist, body.Sees(target), now, cornered, standing))
                {
                    human.SetMoveDir(Vector3.zero);
                    human.SetLookDir(toTarget.normalized, 0f);
                    return true;
                }
                // While reloading with the enemy near, it keeps backing off unless cornered.
                if (!crew && body.Loading && dist < 12f)
                {
                    Vector3 away = cornered ? Vector3.zero : Steer(pos, -toTarget.normalized, now, toTarget);
                    Move(away, false, toTarget);
                    return true;
                }
                return false;
            }

            // Right after its own swing ends, it steps out against a heavy hitter or when careful.
            if (wasInAttack && !inAttack
                && (Heavy(target) || careful) && dist < Reach() + 1.5f)
            {
                Set(Mode.StepBack, 0.8f);
                Log("hits and steps back",
                    Heavy(target) ? "a heavy hitter" : "careful, hp " + (int)(hp * 100) + "%");
            }
            // Must be updated after the check above, which compares against the previous frame.
            wasInAttack = inAttack;

            if (mode == Mode.StepBack && !inAttack && dist < Reach() + 3.5f)
            {
                Move(Steer(pos, -toTarget.normalized, now, toTarget), true);
                return true;
            }

            // If an ally already holds the enemy in front, go round to its side.
            if (dist > Reach() + 1.2f && dist < 16f && Reach() < 5f)
            {
                if (now >= nextAllies)
                {
                    // The ally search runs at most every 0.6 s.
                    nextAllies = now + 0.6f;
                    SeaCorsair closest = null;
                    float cd = float.MaxValue;
                    foreach (var other in SeaCorsair.All)
                    {
                        if (other == null || other == body || other.Mind == null || other.Human == null
                            || other.Human.IsDead()) continue;
                        if (TargetField(other.Mind) != target) continue;
                        float d = Vector3.Distance(other.transform.position, target.transform.position);
                        // Only an ally within its reach plus 3 of the enemy counts as holding it.
                        if (d < cd && d < Reach() + 3f) { cd = d; closest = other; }
                    }
                    if (closest != null)
                    {
                        Vector3 fromTarget = closest.transform.position - target.transform.position;
                        fromTarget.y = 0f;
                        // Candidates are 110 degrees either side of the ally, at the enemy's flank
                        // or just behind it.
                        Vector3 side = Quaternion.Euler(0, 110, 0) * fromTarget.normalized;
                        Vector3 side2 = Quaternion.Euler(0, -110, 0) * fromTarget.normalized;
                        Vector3 toMe = pos - target.transform.position;
                        toMe.y = 0f;
                        // The side already nearer to this corsair is taken, so it does not cross
                        // in front of the enemy.
                        Vector3 pick = Vector3.Dot(side, toMe.normalized) > Vector3.Dot(side2, toMe.normalized)
                            ? side : side2;
                        // Aims at 0.8 of its reach from the enemy, close enough to hit from the
                        // flank.
                        flankPoint = target.transform.position + pick * (Reach() * 0.8f);
                        Set(Mode.Flank, 2.5f);
                        Log("goes round the enemy", "an ally already holds it in front");
                    }
                    else if (mode == Mode.Flank) mode = Mode.None;
                }

                if (mode == Mode.Flank)
                {
                    Move(Steer(pos, flankPoint - pos, now), true);
                    return true;
                }
            }
            else if (mode == Mode.Flank) mode = Mode.None;

            return false;
        }
    }
}
