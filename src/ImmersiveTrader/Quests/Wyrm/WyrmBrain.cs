/*
 * Runs one sea creature as two networked bodies that take turns: a water body that swims and
 * bites, and an air body that flies and strikes. Only the owning peer advances the acts. Update
 * picks the water or air logic by the Air flag and counts time in the current act, and FixedUpdate
 * sets the velocity for the acts the script moves itself. Every act change goes through Set, which
 * writes it to the ZDO so other peers can mirror it onto the visual. The water body's Dive ends by
 * spawning the air body and destroying itself. The air body's Plunge ends in Vanish, which later
 * brings a new water body up in its Rise act.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Quests.Wyrm
{
    // The wyrm swims and bites, dives, leaps out as a flyer, strikes from the air and then plunges
    // back to resurface in the water. The owner runs the acts and writes the current one to the
    // ZDO; other peers only read it. An air body comes into the world already carrying its leap
    // and the place it leapt from.
    internal sealed class WyrmBrain : MonoBehaviour
    {
        /// <summary>
        /// Awake reads this flag, so it must already be set on the prefab; it picks the starting
        /// act, the water or air logic, and the retreat limits.
        /// </summary>
        public bool Air;

        /// <summary>
        /// The act is an int shared with every peer; rise and leap are one-shot entrance flags the
        /// owner clears in Start; home is the position the air body left the water from.
        /// </summary>
        const string KAct = "it.wyrm.act";
        const string KRise = "it.wyrm.rise";
        const string KLeap = "it.wyrm.leap";
        const string KHome = "it.wyrm.home";

        /// <summary>
        /// WaterRetreat also serves as the leap's starting upward speed in Steer, and AirPatience
        /// as the plunge's travel speed, so changing either also changes those motions.
        /// </summary>
        const float WaterRetreat = 32f;
        const float AirRetreat = 38f;
        /// <summary>
        /// ChargePatience is the number of engaged seconds in Swim after which a bite pass counts
        /// even without bites; AirPatience is the number of seconds in Fly before a plunge is
        /// forced.
        /// </summary>
        const float ChargePatience = 9f;
        const float AirPatience = 34f;

        WyrmBody.Act act;
        /// <summary>
        /// Set resets this, so it always holds the seconds spent in the current act, retreats
        /// included.
        /// </summary>
        float timer;
        Vector3 home;

        /// <summary>
        /// A water strike takes two finished bites; passBites counts the bites of the current pass.
        /// </summary>
        const int BitesPerPass = 2;
        int passBites;

        int strikes;
        /// <summary>
        /// Start sets strikeGoal on the owner: 2 in the air, and 2 or 3 in water.
        /// </summary>
        int strikeGoal;
        bool struck;
        /// <summary>
        /// wasAttacking is last frame's InAttack value, which StrikeEnded uses to catch the end of
        /// an attack.
        /// </summary>
        bool wasAttacking;

        bool retreating;
        /// <summary>
        /// Splash sets bitten, and bittenAt holds the time of the first splash of that bite.
        /// </summary>
        bool bitten;
        float retreatTimer;
        float chargeTimer;
        float bittenAt;
        Vector3 retreatDir;
        Vector3 retreatFrom;

        Character character;
        ZNetView view;
        MonsterAI ai;
        Rigidbody body;
        WyrmBody visual;
        /// <summary>
        /// These are exactly the colliders that SetBody(false) switched off, so SetBody(true)
        /// re-enables only those.
        /// </summary>
        readonly List<Collider> colliders = new List<Collider>();
        /// <summary>
        /// retreatTurn is a yaw rate in degrees per second, of either sign, with a size from 8 to
        /// 20.
        /// </summary>
        float retreatTurn;

        void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            ai = GetComponent<MonsterAI>();
            body = GetComponent<Rigidbody>();
            visual = GetComponentInChildren<WyrmBody>(true);
            // Only the local field is set here; non-owners overwrite it from the ZDO on their
            // first Update.
            act = Air ? WyrmBody.Act.Fly : WyrmBody.Act.Swim;
        }

        void Start()
        {
            // Only the owner consumes the one-shot flags, and clearing them keeps the entrance
            // from playing again if the object is loaded later.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            // With int arguments Random.Range excludes its maximum, so the water goal is 2 or 3.
            strikeGoal = Air ? 2 : Random.Range(2, 4);
            if (!Air)
            {
                // A water body spawned by Resurface starts in Rise with its colliders and AI off
                // while Steer lifts it.
                if (zdo.GetBool(KRise, false))
                {
                    zdo.Set(KRise, false);
                    Set(WyrmBody.Act.Rise);
                    SetBody(false);
                }
                return;
            }
            // If the key is missing, home falls back to the spawn position.
            home = zdo.GetVec3(KHome, transform.position);
            if (zdo.GetBool(KLeap, false))
            {
                zdo.Set(KLeap, false);
                Set(WyrmBody.Act.Leap);
                // The AI stays off for the whole leap, and UpdateAir turns it back on when the
                // leap becomes Fly.
                if (ai) ai.enabled = false;
            }
        }

        /// <summary>
        /// Every act change on the owner goes through here, so the ZDO, the visual, the
        /// scripted-motion set and the act timer stay in step.
        /// </summary>
        void Set(WyrmBody.Act next)
        {
            act = next;
            timer = 0f;
            if (view && view.IsValid()) view.GetZDO().Set(KAct, (int)next);
            if (visual) visual.State = next;
            // The acts the script moves by itself are listed as scripted motion.
            if (next == WyrmBody.Act.Dive || next == WyrmBody.Act.Rise || next == WyrmBody.Act.Leap || next == WyrmBody.Act.Plunge) WyrmScriptedMotion.Scripted.Add(character);
            else WyrmScriptedMotion.Scripted.Remove(character);
        }

        void OnDestroy()
        {
            // Keeps a destroyed body from staying in the static scripted set.
            WyrmScriptedMotion.Scripted.Remove(character);
        }

        float Level()
        {
            return Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All);
        }

        /// <summary>
        /// True where the ground lies more than 2 m below the water surface; with water at 30 and
        /// ground at 29 it is false, and with ground at 20 it is true. It is always false without a
        /// ZoneSystem.
        /// </summary>
        static bool Sea(Vector3 at)
        {
            return ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(at) < Floating.GetLiquidLevel(at, 1f, LiquidType.All) - 2f;
        }

        bool Owner()
        {
            // Also requires a living character; FixedUpdate and Splash rely on this check.
            return view && view.IsValid() && view.IsOwner() && character && !character.IsDead();
        }

        void SetBody(bool solid)
        {
            if (solid)
            {
                foreach (Collider c in colliders) if (c) c.enabled = true;
                colliders.Clear();
                if (ai) ai.enabled = true;
                return;
            }
            // While the script moves the body, its colliders and the AI are switched off.
            colliders.Clear();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled) { colliders.Add(c); c.enabled = false; }
            if (ai) ai.enabled = false;
        }

        /// <summary>
        /// Spawns each named prefab locally at the point; names the scene does not know are
        /// skipped.
        /// </summary>
        static void Effect(Vector3 at, params string[] names)
        {
            if (!ZNetScene.instance) return;
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab) Object.Instantiate(prefab, at, Quaternion.identity);
            }
        }

        // The water level, under the head.
        Vector3 Surface()
        {
            // Falls back to the root position when there is no visual.
            Vector3 at = visual ? visual.Snout : transform.position;
            at.y = Level();
            return at;
        }

        void Update()
        {
            if (!view || !view.IsValid()) return;
            if (!view.IsOwner())
            {
                // When the key is absent, the default matches the act Awake chose.
                act = (WyrmBody.Act)view.GetZDO().GetInt(KAct, Air ? (int)WyrmBody.Act.Fly : (int)WyrmBody.Act.Swim);
                if (visual) visual.State = act;
                return;
            }
            if (visual) visual.State = act;
            if (!character || character.IsDead()) return;
            float dt = Time.deltaTime;
            timer += dt;

            if (!Air) UpdateWater(dt);
            else UpdateAir(dt);
        }

        void FixedUpdate()
        {
            // Steering runs only on the owner, whose velocities then reach the other peers.
            if (Owner()) Steer();
        }

        // Moves away along a slowly turning heading until time, distance or the shore ends it.
        bool Retreat(float dt, float seconds, float lift)
        {
            if (!retreating) return false;
            retreatTimer += dt;
            Vector3 moved = transform.position - retreatFrom;
            moved.y = 0f;
            bool done = retreatTimer >= seconds || moved.magnitude >= (Air ? AirRetreat : WaterRetreat)
                        || (!Air && !Sea(transform.position + retreatDir * 8f));
            if (done)
            {
                retreating = false;
                chargeTimer = 0f;
                character.SetRun(false);
                if (ai) ai.enabled = true;
                return false;
            }
            // At 15 degrees per second over a 4 s retreat, the heading turns 60 degrees in total.
            retreatDir = Quaternion.Euler(0f, retreatTurn * dt, 0f) * retreatDir;
            character.SetLookDir(retreatDir, 0f);
            // lift tilts the move direction up or down before it is normalized, so the speed stays
            // the same.
            character.SetMoveDir((retreatDir + Vector3.up * lift).normalized);
            character.SetRun(true);
            return true;
        }

        void StartRetreat()
        {
            // The body flees from its AI target, or else from the closest player within 80 m, or
            // else from a point 4 m ahead of it, which makes it back away.
            Vector3 from = transform.position + transform.forward * 4f;
            Character target = ai ? ai.GetTargetCreature() : null;
            if (target) from = target.transform.position;
            else
            {
                Player player = Player.GetClosestPlayer(transform.position, 80f);
                if (player) from = player.transform.position;
            }
            Vector3 dir = transform.position - from;
            dir.y = 0f;
            // When the threat is within 1 m on the level, the body turns straight back from its
            // facing.
            if (dir.sqrMagnitude < 1f) dir = -transform.forward;
            dir = (Quaternion.Euler(0f, Random.Range(-40f, 40f), 0f) * dir.normalized);
            // In water, a heading that runs toward the shore is turned around.
            if (!Air && !Sea(transform.position + dir * 14f)) dir = -dir;
            retreatDir = dir;
            retreatFrom = transform.position;
            retreatTimer = 0f;
            retreating = true;
            // The AI is off while retreating, so only Retreat's move commands steer the body.
            retreatTurn = (Random.value < 0.5f ? -1f : 1f) * Random.Range(8f, 20f);
            if (ai) ai.enabled = false;
        }

        // An attack that really started (Humanoid.StartAttack): it carries a strike.
        internal void OnAttack() { struck = true; }

        // True once, on the frame the attack that carried a strike ends.
        bool StrikeEnded()
        {
            bool attacking = character.InAttack();
            // InAttack alone also sets struck, so a strike is counted even without an OnAttack
            // call. For example, attacking on one frame and idle on the next returns true once and
            // clears struck.
            if (attacking) struck = true;
            bool ended = struck && !attacking && wasAttacking;
            wasAttacking = attacking;
            if (ended) struck = false;
            return ended;
        }

        void UpdateWater(float dt)
        {
            switch (act)
            {
                case WyrmBody.Act.Swim:
                    if (!Retreat(dt, 4f, 0f))
                    {
                        bool engaged = (ai && ai.IsAlerted()) || (ai && ai.GetTargetCreature());
                        if (engaged) chargeTimer += dt;

                        // Called even though the result is unused, to keep wasAttacking current
                        // every frame.
                        StrikeEnded();
                        // A bite counts 0.7 s after its first splash, and only once the attack is
                        // over.
                        bool bitSomething = bitten && Time.time - bittenAt > 0.7f && !character.InAttack();
                        // Two bites make one pass.
                        if (bitSomething && ++passBites < BitesPerPass) { chargeTimer = 0f; bitten = false; }
                        else if (bitSomething || chargeTimer > ChargePatience)
                        {
                            // A strike is counted after a full pass or after 9 engaged seconds
                            // without one; at the goal the body dives, and otherwise it retreats.
                            strikes++;
                            chargeTimer = 0f;
                            bitten = false;
                            passBites = 0;
                            if (strikes >= strikeGoal)
                            {
                                strikes = 0;
                                Set(WyrmBody.Act.Dive);
                                // While diving, Steer sinks the body at 3.5 m/s until it is 1.5 m
                                // above the ground, and after 4 s SpawnAir replaces it.
                                SetBody(false);
                                Effect(Surface(), "fx_land_water", "sfx_serpent_taunt");
                            }
                            else StartRetreat();
                        }
                    }
                    break;
                case WyrmBody.Act.Dive:
                    if (timer >= 4f) SpawnAir();
                    break;
                case WyrmBody.Act.Rise:
                    if (timer >= 1.6f)
                    {
                        Set(WyrmBody.Act.Roar);
                        SetBody(true);
                        Effect(Surface(), "fx_land_water");
                        // The surfacing plays the alert effect.
                        if (ai) ai.m_alertedEffects.Create(transform.position, transform.rotation);
                    }
                    break;
                case WyrmBody.Act.Roar:
                    if (timer >= 1.2f)
                    {
                        // Counters start from zero for a fresh round once the roar ends.
                        strikes = 0;
                        chargeTimer = 0f;
                        Set(WyrmBody.Act.Swim);
                    }
                    break;
            }
        }

        internal void Splash()
        {
            if (!Owner()) return;
            // Later splashes of the same bite leave bittenAt alone, so the 0.7 s delay counts from
            // the first one.
            if (!bitten) bittenAt = Time.time;
            bitten = true;
            // Frost hits every enemy within six metres of the splash.
            Vector3 at = Surface();
            Effect(at, "vfx_dragon_ice_hit", "sfx_dragon_coldball_explode", "fx_land_water");
            // The frost reaches targets as a status effect, by the stable hash of its name.
            int frost = StringExtensionMethods.GetStableHashCode("IT_BrineFrost");
            foreach (Character other in Character.GetAllCharacters())
            {
                if (!other || other == character || other.IsDead() || !BaseAI.IsEnemy(character, other)) continue;
                Vector3 off = other.transform.position - at;
                off.y = 0f;
                // Only level distance is checked, so height above or below the splash does not
                // matter.
                if (off.magnitude > 6f) continue;
                other.Damage(new HitData
                {
                    m_point = other.GetCenterPoint(),
                    m_dir = off.normalized,
                    m_statusEffectHash = frost,
                    m_blockable = false, m_dodgeable = false,
                    m_hitType = HitData.HitType.EnemyHit
                });
            }
        }

        void SpawnAir()
        {
            Vector3 at = transform.position;
            // The air body appears 1 m under the surface.
            at.y = Level() - 1f;
            if (visual) visual.Remember();
            GameObject air = Object.Instantiate(WyrmCreatures.AirPrefab, at, transform.rotation);
            ZDO zdo = air.GetComponent<ZNetView>().GetZDO();
            // The keys are written right after Instantiate, so they are in place when the new
            // body's Start reads them.
            zdo.Set(KLeap, true);
            zdo.Set(KHome, at);
            zdo.Set(KAct, (int)WyrmBody.Act.Leap);
            // The health carries over, so damage persists between bodies.
            air.GetComponent<Character>().SetHealth(character.GetHealth());
            at.y = Level();
            Effect(at, "fx_land_water", "sfx_dragon_scream");
            ZNetScene.instance.Destroy(gameObject);
        }

        void UpdateAir(float dt)
        {
            switch (act)
            {
                case WyrmBody.Act.Leap:
                    if (timer >= 1.3f)
                    {
                        Set(WyrmBody.Act.Fly);
                        if (ai) ai.enabled = true;
                    }
                    break;
                case WyrmBody.Act.Fly:
                    {
                        // Retreats climb below 14 metres over the water and sink above 24.
                        float over = transform.position.y - Level();
                        // climb is true when no retreat is running this frame. For example, 10 m
                        // over the water gives lift 0.3, and 30 m gives -0.2.
                        bool climb = !Retreat(dt, 4.5f, over < 14f ? 0.3f : over > 24f ? -0.2f : 0f);
                        if (climb)
                        {
                            // This local shadows the struck field and holds StrikeEnded's
                            // one-frame result.
                            bool struck = StrikeEnded();
                            if (struck) strikes++;
                            if ((struck && strikes >= strikeGoal) || timer > AirPatience)
                            {
                                Set(WyrmBody.Act.Plunge);
                                if (ai) ai.enabled = false;
                                character.SetRun(false);
                                // Otherwise Steer flies toward home whenever the current spot is
                                // not sea.
                                if (!Sea(transform.position) && !Sea(home))
                                {
                                    // With no sea here or at home, it plunges where it is.
                                    home = transform.position;
                                }
                            }
                            else if (struck) StartRetreat();
                        }
                    }
                    break;
                case WyrmBody.Act.Plunge:
                    // The plunge ends once the body is 1 m under the surface or after 8 s,
                    // whichever comes first.
                    if (transform.position.y <= Level() - 1f || timer > 8f) Vanish();
                    break;
            }
        }

        // The velocity owned per scripted act.
        void Steer()
        {
            // Acts not handled here leave the velocity to the character and the AI.
            if (!body) return;
            if (act == WyrmBody.Act.Dive)
            {
                // Without a ZoneSystem the floor is -9999, so a dive keeps sinking.
                float ground = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(transform.position) + 1.5f : -9999f;
                body.velocity = transform.position.y > ground ? Vector3.down * 3.5f : Vector3.zero;
            }
            else if (act == WyrmBody.Act.Rise)
            {
                // Only as far as just below the water level.
                body.velocity = transform.position.y < Level() - 1.16f ? Vector3.up * 5.5f : Vector3.zero;
            }
            else if (act == WyrmBody.Act.Leap)
            {
                // Speed eases from 32 to 6 m/s over the 1.3 s leap, 19 m/s at 0.65 s; Lerp clamps,
                // so it stays 6 if Update switches late.
                body.velocity = Vector3.up * Mathf.Lerp(WaterRetreat, 6f, timer / 1.3f);
            }
            else if (act == WyrmBody.Act.Plunge)
            {
                Vector3 target = Sea(transform.position) ? transform.position : home;
                target.y = Level() - 3f;
                Vector3 to = target - transform.position;
                Vector3 level = new Vector3(to.x, 0f, to.z);
                // The aim point is 3 m below the surface. More than 3 m away on the level, the
                // body flies at 34 m/s toward it; closer in, it drops straight down at 32 m/s.
                body.velocity = level.magnitude > 3f ? to.normalized * AirPatience : new Vector3(0f, -32f, 0f);
                if (level.magnitude > 3f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(level.normalized), 0.2f);
            }
        }

        void Vanish()
        {
            Vector3 at = Sea(transform.position) ? transform.position : home;
            at.y = Level();
            float health = character.GetHealth();
            // Only the yaw is kept, so the water body comes up level.
            Quaternion facing = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            Effect(at, "fx_land_water", "sfx_land_water");
            if (visual) visual.Remember();
            // The coroutine runs on the director, since this object is destroyed on the next line
            // and its coroutines would stop with it.
            WyrmDirector.Get().StartCoroutine(Resurface(at, facing, health));
            ZNetScene.instance.Destroy(gameObject);
        }

        static IEnumerator Resurface(Vector3 pos, Quaternion rotation, float health)
        {
            yield return new WaitForSeconds(2.4f);
            if (!ZNetScene.instance) yield break;
            Vector3 at = pos;
            // The spawn point is 8 m under the surface and at least 1.5 m above the ground; with
            // the surface at 30 and the ground at 25, the spawn height is 26.5 rather than 22.
            at.y = Floating.GetLiquidLevel(pos, 1f, LiquidType.All) - 8f;
            // Kept above the seabed where the water is shallow.
            if (ZoneSystem.instance) at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at) + 1.5f);
            GameObject water = Object.Instantiate(WyrmCreatures.WaterPrefab, at, rotation);
            ZDO zdo = water.GetComponent<ZNetView>().GetZDO();
            // The new body's Start reads this flag, enters Rise, and Steer lifts it to 1.16 m
            // below the surface.
            zdo.Set(KRise, true);
            zdo.Set(KAct, (int)WyrmBody.Act.Rise);
            water.GetComponent<Character>().SetHealth(health);
        }
    }
}
