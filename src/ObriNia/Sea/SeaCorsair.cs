/*
 * Runs a seagoing humanoid raider on the client that owns its network object. Awake reads the role
 * and tier from the prefab name, and Start sets the look, the captain's level, a CorsairBrain and
 * the sight values. Each frame, Update applies drowning, picks targets for crewed shooters and
 * steers swimmers to a ladder; archers then refill ammunition, animate the draw, reload crossbows
 * and fire by hand. Aiming is shared state: Stand or AimAtShip set AimSince and AimNeed and then
 * Aimed, Aim animates from AimSince, and ManualShot or CastAtShip clear both once they fire. Crew
 * means the network object stores a hull id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>A pirate raider: role and tier from the prefab name, its look, aiming and shooting at
    /// players and at their ships, casting as a mage, drowning and climbing back aboard.</summary>
    public sealed class SeaCorsair : MonoBehaviour
    {
        /// <summary>
        /// Four skin tints as RGB, drawn in Start with a Random seeded by the object's uid. Adding,
        /// removing or reordering entries changes which tint a given uid draws.
        /// </summary>
        private static readonly Vector3[] Skin = new Vector3[]
        {
            new Vector3(1.00f, 0.86f, 0.74f),
            new Vector3(0.95f, 0.74f, 0.58f),
            new Vector3(0.78f, 0.56f, 0.42f),
            new Vector3(0.58f, 0.40f, 0.30f)
        };
        /// <summary>
        /// Six hair tints, drawn right after the skin tint from the same seeded sequence. Any
        /// change to the skin draw therefore also shifts which hair a given uid gets.
        /// </summary>
        private static readonly Vector3[] Hair = new Vector3[]
        {
            new Vector3(0.12f, 0.09f, 0.07f),
            new Vector3(0.32f, 0.20f, 0.10f),
            new Vector3(0.55f, 0.36f, 0.16f),
            new Vector3(0.78f, 0.62f, 0.36f),
            new Vector3(0.62f, 0.62f, 0.60f),
            new Vector3(0.60f, 0.22f, 0.08f)
        };

        /// <summary>
        /// Set in Awake from the enum names found in the prefab name. If no name matches, it stays
        /// at the enum's default value.
        /// </summary>
        internal CorsairRole Role;
        /// <summary>
        /// Starts at -99 so it lies before any Time.time value, which is never negative.
        /// </summary>
        internal float VolleyStart = -99f;
        /// <summary>
        /// Length in seconds of the current draw, written by Stand and AimAtShip. Shooting uses it
        /// for its time window and Aim uses it to compute drawpercent.
        /// </summary>
        internal float AimNeed = 1f;
        private Humanoid human;
        private ZNetView view;
        /// <summary>
        /// Time at which Update next calls Refill; it moves forward by 3 s each time.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Harmony field reference into the AI's private target field. TargetOf returns it by ref
        /// so this class can overwrite the AI's chosen target.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetField =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Reference to the AI's time-since-attacking counter. ManualShot zeroes it after a hand
        /// shot made off a hull.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, float> SinceAttack =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
        /// <summary>
        /// The ammunition prefab last chosen by AmmoFor, through Refill or ManualShot. Diagnose and
        /// Aim count inventory items by its item name and report "?" or -1 while it is null.
        /// </summary>
        private GameObject arrow;

        /// <summary>This raider's brain, created on start.</summary>
        internal CorsairBrain Brain;
        /// <summary>
        /// Earliest time for a mage's next cast. CastAtShip sets it to now plus 6 s, and Stand and
        /// AimAtShip use it as a mage's next allowed action.
        /// </summary>
        internal float NextCast;
        internal float LastArrow;
        /// <summary>
        /// Read by Shooting: together with a running attack it counts a mage as casting.
        /// </summary>
        internal bool CastOpen;
        internal int VolleyCount;
        /// <summary>
        /// Filled lazily by each method that triggers animations.
        /// </summary>
        private ZSyncAnimation zanim;
        /// <summary>
        /// Backing field of Mind. Update, ManualShot, Diagnose and Aim also fill it themselves, and
        /// StopClimb only re-enables the AI through this field.
        /// </summary>
        private MonsterAI mind;
        /// <summary>
        /// Whether the draw animation bool is currently on; only Aim changes it.
        /// </summary>
        private bool aiming;
        /// <summary>
        /// Defaults to 3. Awake overwrites it with the first run of digits in the prefab name; a
        /// run too long for an int makes TryParse write 0.
        /// </summary>
        internal int Tier = 3;
        /// <summary>
        /// When true, Aim drops the draw animation and ManualShot refuses to fire.
        /// </summary>
        internal bool Fleeing;
        /// <summary>
        /// Time at which aiming last switched on or off. Aim warns once it has stayed on for more
        /// than 8 s.
        /// </summary>
        private float aimingSince;
        /// <summary>
        /// Throttles the long-aim warning in Aim to one every 20 s.
        /// </summary>
        private float nextReport;
        /// <summary>
        /// Last reason ManualShot gave for not firing, cleared to empty on a shot. Aim quotes it in
        /// its warning.
        /// </summary>
        private string noShot = "";
        /// <summary>
        /// Seconds of continuous swimming. Drown resets it whenever any of its conditions fails, so
        /// leaving the water restarts the 15 s grace.
        /// </summary>
        private float swimTime;
        /// <summary>
        /// Next time a drowning tick may land, one second after the last.
        /// </summary>
        private float nextDrown;
        /// <summary>
        /// Ladder the swimmer is steering to. It is chosen again every 1.5 s and cleared by
        /// StopClimb.
        /// </summary>
        private Ladder ladder;
        private bool climbing;
        private float nextLadder;
        /// <summary>
        /// Player ship picked by AimAtShip. Update clears it when a character in reach takes over,
        /// so ManualShot then aims at the character instead.
        /// </summary>
        private Ship shipTarget;
        /// <summary>
        /// Throttles the nearest-ship search to once every 0.5 s.
        /// </summary>
        private float nextShipCheck;
        /// <summary>
        /// Time of the last hand shot, or of the last ManualShot call made while the game's own
        /// attack ran. Together with the weapon interval it gates the next draw and shot.
        /// </summary>
        private float lastShot;
        internal float LastCast;
        /// <summary>
        /// Crossbow state: loaded after a 4 s reload, and unloaded again by each hand shot or when
        /// a non-crossbow is held.
        /// </summary>
        private bool loaded;
        private bool reloading;
        private float reloadEnd;
        /// <summary>
        /// Set once a draw has finished; ManualShot fires only while it is true. Stand and
        /// AimAtShip cancel it if it is not used within draw time plus 2 s.
        /// </summary>
        internal bool Aimed;
        /// <summary>
        /// Time the current draw began, or 0 when no draw is under way.
        /// </summary>
        internal float AimSince;
        /// <summary>
        /// Every enabled corsair, kept up by OnEnable and OnDisable.
        /// </summary>
        internal static readonly List<SeaCorsair> All = new List<SeaCorsair>();
        internal static SeaCorsair Of(MonsterAI ai)
        { return ai != null ? ai.GetComponent<SeaCorsair>() : null; }
        internal MonsterAI Mind
        { get { if (mind == null) mind = GetComponent<MonsterAI>(); return mind; } }
        internal Humanoid Human { get { return human; } }
        internal bool IsMage { get { return Role == CorsairRole.Mage; } }
        /// <summary>
        /// Shared by all corsairs: Diagnose stops after 40 logged entries in total.
        /// </summary>
        private static int diagLines;
        private float nextDiag;
        /// <summary>
        /// Field info for the AI's view-blocking layer mask. WhyBlind reads it with a null
        /// instance, as a static field, to raycast on the same layers.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ViewBlock =
            AccessTools.Field(typeof(BaseAI), "m_viewBlockMask");

        /// <summary>Whether the humanoid is a corsair whose network copy is owned by this instance.</summary>
        public static bool OwnedHere(Humanoid who)
        {
            // A null humanoid yields null for both lookups, so the result is false rather than an
            // exception.
            SeaCorsair sc = who != null ? who.GetComponent<SeaCorsair>() : null;
            ZNetView view = who != null ? who.GetComponent<ZNetView>() : null;
            return sc != null && view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>Whether a hull has been assigned to this raider.</summary>
        internal bool Crew
        { get { return view != null && view.IsValid() && !view.GetZDO().GetZDOID(SeaNames.Key("hull")).IsNone(); } }

        /// <summary>
        /// The Contains check keeps a single entry per instance when it is enabled again.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }
        /// <summary>
        /// Caches the components, then derives Role and Tier from the prefab name alone.
        /// </summary>
        private void Awake()
        {
            human = GetComponent<Humanoid>();
            view = GetComponent<ZNetView>();
            string prefab = Utils.GetPrefabName(gameObject);
            // The match is an ordinal, case-sensitive substring test, and later enum values
            // overwrite earlier ones, so a name containing two role names takes the later value.
            foreach (CorsairRole r in Enum.GetValues(typeof(CorsairRole)))
                if (prefab.IndexOf(r.ToString(), StringComparison.Ordinal) >= 0) Role = r;
            // Only the first run of digits counts: in a name carrying the digits 7 and then 3,
            // Tier becomes 7.
            System.Text.RegularExpressions.Match tm = System.Text.RegularExpressions.Regex.Match(prefab, @"\d+");
            if (tm.Success) int.TryParse(tm.Value, out Tier);
        }
        /// <summary>
        /// Nothing here runs without a valid network view, so such an instance has no Brain, keeps
        /// its default sight and gets no ammunition.
        /// </summary>
        private void Start()
        {
            if (view == null || !view.IsValid()) return;
            if (Role == CorsairRole.Boss)
            {
                // the captain keeps normal size and has at least level 2
                base.transform.localScale = Vector3.one;
                // Only the owner raises the level, so the captain does not drop below level 2 even
                // when spawned at level 1.
                if (view.IsOwner() && human != null && human.GetLevel() < 2) human.SetLevel(2);
            }
            // skin and hair drawn once per instance, seeded by its id, so the pirates of a ship do
            // not all look alike and keep their look after a relog
            ZDO zdo = view.GetZDO();
            // The flag is written before the colours are drawn, so only the first owner draws a
            // look; later owners and reloads of the object skip this block.
            if (view.IsOwner() && !zdo.GetBool(SeaNames.Key("look")))
            {
                zdo.Set(SeaNames.Key("look"), true);
                VisEquipment vis = GetComponent<VisEquipment>();
                if (vis != null)
                {
                    // Seeding with the uid hash makes the draws repeatable: the same uid always
                    // picks the same skin index and then the same hair index.
                    System.Random rng = new System.Random(zdo.m_uid.GetHashCode());
                    vis.SetSkinColor(Skin[rng.Next(Skin.Length)]);
                    vis.SetHairColor(Hair[rng.Next(Hair.Length)]);
                }
            }
            // The shooter flag is true for archers and mages, and the seed is the same uid hash
            // used for the look.
            Brain = new CorsairBrain(this, human, Role == CorsairRole.Archer || IsMage,
                Role, view.GetZDO().m_uid.GetHashCode());
            if (Role == CorsairRole.Archer || IsMage)
            {
                // crewed shooters see as far as they shoot; ashore they see farther, wider and hear
                // from anywhere
                if (Mind != null)
                {
                    // Crew is read only here, so a hull assigned after Start does not change these
                    // values. A crewed archer or tier-7 mage sees 34 m and any other crewed mage
                    // 26 m.
                    if (Crew)
                    {
                        Mind.m_viewRange = IsMage && Tier != 7 ? 26f : 34f;
                    }
                    else
                    {
                        Mind.m_viewRange = 40f;
                        Mind.m_viewAngle = 90f;
                        Mind.m_hearRange = 9999f;
                    }
                }
            }
            // Gives a shooter its ammunition stack at spawn rather than waiting for the 3 s refill
            // cycle in Update.
            Refill();
            // set the equipment up again a moment after spawn and log the resulting pose
            if (human != null) StartCoroutine(FixPose());
        }

        /// <summary>
        /// The 1.5 s wait lets the spawn finish. If the private setup method is not found, only the
        /// pose log runs, and any exception goes to a rate-limited error log instead of stopping
        /// the coroutine.
        /// </summary>
        private IEnumerator FixPose()
        {
            yield return new WaitForSeconds(1.5f);
            if (human == null || view == null || !view.IsValid() || !view.IsOwner()) yield break;
            try
            {
                MethodInfo refresh = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
                refresh?.Invoke(human, null);
                ItemDrop.ItemData l = human.LeftItem, r = human.RightItem;
                Animator anim = GetComponentInChildren<Animator>();
                string statei = anim != null
                    ? " animator statei " + anim.GetInteger("statei") + ", statef " +
                      anim.GetFloat("statef").ToString("0") + ","
                    : "";
                SeaLog.Limited("sea.pose." + Utils.GetPrefabName(gameObject),
                    "pose of " + Utils.GetPrefabName(gameObject) + ": left " +
                    (l != null ? l.m_shared.m_name + " (animation state " +
                                 l.m_shared.m_animationState + ")" : "nothing") + ", right " +
                    (r != null ? r.m_shared.m_name + " (animation state " +
                                 r.m_shared.m_animationState + ")" : "nothing") + "," +
                    statei + " (4 = the shield stance, 1 = one hand, 12 = staff).");
            }
            catch (Exception e) { SeaLog.Limited("sea.pose.err", "pose: " + e.Message); }
        }

        /// <summary>
        /// Reflects the draw animation that Aim switches, not AimSince.
        /// </summary>
        internal bool Aiming { get { return aiming; } }

        /// <summary>A crew member who has been swimming for 15 seconds takes drowning damage once a second.</summary>
        private void Drown()
        {
            if (human == null || view == null || !view.IsValid() || !view.IsOwner() ||
                human.IsDead() || !Crew || !human.IsSwimming()) { swimTime = 0f; return; }
            // Damage starts only after 15 s in the water, then lands once a second at the ceiling
            // of a twentieth of max health: 130 max health gives 7 per tick, about 19 ticks from
            // full.
            swimTime += Time.deltaTime;
            if (swimTime < 15f || Time.time < nextDrown) return;
            nextDrown = Time.time + 1f;
            HitData hit = new HitData();
            hit.m_damage.m_damage = Mathf.Ceil(human.GetMaxHealth() / 20f);
            hit.m_point = human.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_pushForce = 10f;
            hit.m_hitType = HitData.HitType.Drowning;
            human.Damage(hit);
            Vector3 at = base.transform.position;
            // The splash effect is placed at the water surface above the raider and only when a
            // local player exists.
            at.y = human.GetLiquidLevel();
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.m_drownEffects.Create(at, base.transform.rotation, null, 1f);
        }

        /// <summary>
        /// Returning by ref lets callers assign through it, which writes straight into the AI's
        /// target field.
        /// </summary>
        private static ref Character TargetOf(MonsterAI ai) { return ref TargetField(ai); }

        /// <summary>Whether this raider sees the target: crew within 34 m, otherwise by the AI's own sight.</summary>
        internal bool Sees(Character target)
        {
            if (target == null) return false;
            // Crew ignore line of sight and view angle: any living target within 34 m counts as
            // seen.
            if (Crew) return !target.IsDead() && Vector3.Distance(transform.position, target.transform.position) <= 34f;
            return Mind != null && Mind.CanSeeTarget(target);
        }

        /// <summary>The nearest living player within 34 m.</summary>
        private Character DeckTarget()
        {
            Character nearest = null;
            // Squared distances avoid square roots; 34 squared is the starting bound, so only
            // players closer than 34 m can win.
            float best = 34f * 34f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || p.InGhostMode()) continue;
                float d = (p.transform.position - transform.position).sqrMagnitude;
                if (d < best) { best = d; nearest = p; }
            }
            return nearest;
        }

        /// <summary>A crew member in the water swims for the nearest ladder and climbs back up: its AI
        /// is off for the swim and given back once it is aboard.</summary>
        private void Climb()
        {
            // Any failed condition, including being held at a deck post, ends the climb and hands
            // the AI back through StopClimb.
            if (!Crew || human == null || view == null || !view.IsValid() || !view.IsOwner() ||
                human.IsDead() || DeckPost.IsHeld(human) || !human.IsSwimming())
            { if (climbing) StopClimb(); return; }
            if (!climbing)
            {
                climbing = true;
                nextLadder = 0f;
            }
            // The AI is switched off on every frame of the swim, so anything re-enabling it
            // meanwhile is overridden on the next frame.
            if (Mind != null) Mind.enabled = false;
            // look for the nearest ladder again every 1.5 s
            if (ladder == null || Time.time >= nextLadder)
            {
                // Keeping the previous ladder allows a log entry only when the chosen ladder
                // changes.
                Ladder before = ladder;
                nextLadder = Time.time + 1.5f;
                ladder = NearestLadder();
                if (ladder != null && ladder != before)
                    SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " swims to the ladder of " +
                                Utils.GetPrefabName(ladder.GetComponentInParent<Ship>().gameObject) +
                                ", " + Vector3.Distance(transform.position, ladder.transform.position).ToString("0") + " m.");
            }
            if (ladder == null) return;
            // The 0.2 m margin keeps the raider inside the ladder's use distance before it
            // interacts; StopClimb then returns control to the AI.
            if (Vector3.Distance(transform.position, ladder.transform.position) < ladder.m_useDistance - 0.2f)
            {
                ladder.Interact(human, false, false);
                SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " climbs the ladder of " +
                            Utils.GetPrefabName(ladder.GetComponentInParent<Ship>().gameObject) + ".");
                StopClimb();
                return;
            }
            // swim to a point 1.2 m outside the ladder, away from the hull
            Ship hull = ladder.GetComponentInParent<Ship>();
            // The offset runs from the hull centre to the ladder, flattened. A ladder 3 m aft of
            // the centre gives a goal 4.2 m aft, and a ladder over the centre gives the ladder
            // itself.
            Vector3 outward = hull != null
                ? ladder.transform.position - hull.transform.position : Vector3.zero;
            outward.y = 0f;
            Vector3 target = ladder.transform.position
                + (outward.sqrMagnitude > 0.01f ? outward.normalized * 1.2f : Vector3.zero);
            Vector3 to = target - transform.position;
            to.y = 0f;
            // Within 0.1 m of the goal horizontally, no new direction is set.
            if (to.sqrMagnitude < 0.01f) return;
            Vector3 swim = to.normalized;
            human.SetMoveDir(swim);
            human.SetLookDir(swim, 0f);
            human.SetRun(false);
        }

        /// <summary>
        /// Resets the climb and re-enables the AI if it was cached.
        /// </summary>
        private void StopClimb()
        {
            climbing = false;
            ladder = null;
            if (mind != null) mind.enabled = true;
        }

        /// <summary>The nearest ladder of any ship within 90 m.</summary>
        private Ladder NearestLadder()
        {
            Ladder best = null;
            float bestD = 90f * 90f;
            foreach (IMonoUpdater u in Ship.Instances)
            {
                Ship ship = u as Ship;
                if (ship == null) continue;
                // The true argument includes inactive ladders, and pirate ships count as well, so
                // the raider may swim to any hull.
                foreach (Ladder l in ship.GetComponentsInChildren<Ladder>(true))
                {
                    float d = (l.transform.position - transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = l; }
                }
            }
            if (best == null)
                SeaLog.Limited("sea.ladder.none", "pirates: a swimmer finds no ladder of any ship within 90 m.");
            return best;
        }

        /// <summary>
        /// Drown and Climb run for every role; only archers go on to refill, aim, reload, shoot and
        /// diagnose. Reload runs before ManualShot so a crossbow finished this frame can fire at
        /// once.
        /// </summary>
        private void Update()
        {
            Drown();
            if (Role == CorsairRole.Archer || IsMage)
            {
                // a crewed shooter stands against a player in its reach, otherwise it aims at the
                // nearest player ship
                if (human != null && view != null && view.IsValid() && view.IsOwner() && Crew)
                {
                    if (mind == null) mind = GetComponent<MonsterAI>();
                    // If the AI has no living target, a player within 34 m is tried first, then
                    // the swimmer at this raider's own hull; a hit is written into the AI.
                    Character target = mind != null ? mind.GetTargetCreature() : null;
                    // with no living target, take a player near the deck or the swimmer by the hull
                    if (Crew && mind != null && (target == null || target.IsDead()))
                    {
                        target = DeckTarget() ?? HullSwimmer();
                        if (target != null) TargetOf(mind) = target;
                    }
                    // An archer has a 34 m reach: a target at 30 m is faced through Stand with
                    // close shots allowed, while one at 40 m leaves the raider aiming at a ship.
                    float reach = RangedReach();
                    if (target != null && !target.IsDead() &&
                        Vector3.Distance(transform.position, target.transform.position) <= reach)
                    {
                        // Clearing the ship makes ManualShot aim at the character.
                        shipTarget = null;
                        if (DeckPost.Walking(human)) CancelAim();
                        else Stand(target, Vector3.Distance(transform.position, target.transform.position),
                            Sees(target), Time.time, false, true);
                    }
                    else AimAtShip(reach);
                }
            }
            Climb();
            if (Role != CorsairRole.Archer)
            {
                // a mage off a hull is only diagnosed; the rest is for archers
                if (IsMage && !Crew) Diagnose();
                return;
            }
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 3f;
                Refill();
            }
            Aim();
            Reload();
            ManualShot();
            Diagnose();
        }

        /// <summary>The player swimming by this raider's hull, if alive and within ranged reach.</summary>
        private Character HullSwimmer()
        {
            if (ZNetScene.instance == null || view == null || !view.IsValid()) return null;
            // Resolves the hull from the id stored on the network object; a hull not loaded here
            // yields no swimmer.
            GameObject hull = ZNetScene.instance.FindInstance(view.GetZDO().GetZDOID(SeaNames.Key("hull")));
            PirateShip mine = hull != null ? hull.GetComponent<PirateShip>() : null;
            Player p = mine != null ? mine.Swimmer : null;
            return p != null && !p.IsDead() && Vector3.Distance(transform.position, p.transform.position) <= RangedReach()
                ? p : null;
        }

        /// <summary>How far this raider fires: 34 m for an archer, the weapon's AI range (at least 8 m) for a mage.</summary>
        internal float RangedReach()
        {
            // A mage whose weapon has an AI range of 20 reaches 20 m, one with range 5 or with no
            // weapon reaches 8 m.
            if (!IsMage) return 34f;
            ItemDrop.ItemData w = human != null ? human.GetCurrentWeapon() : null;
            return w == null ? 8f : Mathf.Max(8f, w.m_shared.m_aiAttackRange);
        }

        /// <summary>The nearest ship with a player aboard whose hull is within reach.</summary>
        private Ship NearestPlayerShip(float reach)
        {
            Ship nearest = null;
            float bestD = reach;
            foreach (IMonoUpdater u in Ship.Instances)
            {
                Ship ship = u as Ship;
                // Pirate ships, ships without a player and ships without a float collider are
                // skipped.
                if (ship == null || PirateShip.Is(ship) || !ship.HasPlayerOnboard() ||
                    ship.m_floatCollider == null) continue;
                // Distance is measured to the closest point of the float collider, so a long hull
                // counts as near when its end is near. The strict comparison excludes a hull
                // exactly at reach.
                float d = Vector3.Distance(ship.m_floatCollider.ClosestPoint(transform.position), transform.position);
                if (d < bestD) { bestD = d; nearest = ship; }
            }
            return nearest;
        }

        internal bool ShipAim(out Vector3 point)
        {
            point = Vector3.zero;
            if (shipTarget == null) return false;
            // The aim point is 1 m above the ship's transform origin.
            point = shipTarget.transform.position + Vector3.up * 1f;
            return true;
        }

        /// <summary>Aims at the nearest player ship: a mage casts once its cooldown is over, an archer is
        /// marked as aimed once the draw is done.</summary>
        private void AimAtShip(float reach)
        {
            // The ship is picked again every 0.5 s; walking or losing the ship cancels the aim.
            if (Time.time >= nextShipCheck)
            {
                nextShipCheck = Time.time + 0.5f;
                shipTarget = NearestPlayerShip(reach);
            }
            if (shipTarget == null || DeckPost.Walking(human)) { CancelAim(); return; }
            ItemDrop.ItemData weapon = human.GetCurrentWeapon();
            // a mage without a weapon in hand equips the first one it carries
            if (IsMage && (weapon == null || !weapon.IsWeapon()))
                foreach (ItemDrop.ItemData it in human.GetInventory().GetAllItems())
                    if (it.IsWeapon()) { human.EquipItem(it); weapon = it; break; }
            if (weapon == null || weapon.m_shared.m_attack == null) return;
            bool mage = IsMage;
            // Mages and crossbows draw for 1 s; other bows take the tier's draw time.
            float draw = mage || IsCrossbow(weapon) ? 1f : DrawTime(weapon);
            // An archer may act again after the weapon's AI interval, but never sooner than 2.5 s
            // after the last shot.
            float nextAt = mage ? NextCast : lastShot + Mathf.Max(2.5f, weapon.m_shared.m_aiAttackInterval);
            // Once drawn, an archer holds the aim for draw time plus 2 s and then starts over,
            // leaving the actual shot to ManualShot.
            if (Aimed && !mage)
            {
                if (Time.time - AimSince > draw + 2f) CancelAim();
                return;
            }
            // The draw begins draw seconds before the interval ends. With the last shot at 100,
            // interval 6 and draw 4.25, the draw starts at 101.75 and Aimed is set at 106.
            if (Time.time < nextAt - draw)
                { CancelAim(); return; }
            if (AimSince == 0f) AimSince = Time.time;
            AimNeed = draw;
            if (Time.time - AimSince < draw || Time.time < nextAt) return;

            // A mage casts straight away instead of being marked aimed.
            if (mage) { CastAtShip(weapon); return; }
            Aimed = true;
        }

        /// <summary>Casts at the nearest player's ship: the weapon's own projectile, damage and attack animation, several where the spell throws several; no Character is aimed at.</summary>
        private void CastAtShip(ItemDrop.ItemData weapon)
        {
            Vector3 point;
            if (!ShipAim(out point)) return;
            // cast only when the ship is roughly ahead of the mage
            Vector3 toShip0 = point - transform.position;
            toShip0.y = 0f;
            // A ship within 1 m horizontally skips the 35 degree facing test.
            if (toShip0.sqrMagnitude > 1f &&
                Vector3.Angle(transform.forward, toShip0) > 35f) return;

            Attack attack = weapon.m_shared.m_attack;
            // The aim is reset and the 6 s cooldown starts before the projectile check, so a
            // weapon without a projectile still costs a full cooldown.
            AimSince = 0f;
            Aimed = false;
            LastCast = Time.time;
            NextCast = Time.time + 6f;
            if (attack.m_attackProjectile == null)
            {
                SeaLog.Limited("sea.mage.noproj", "pirates: " + weapon.m_shared.m_name +
                               " has no projectile: this mage cannot cast at a ship.");
                return;
            }
            Vector3 mage = human.GetEyePoint();
            float vel = Mathf.Max(8f, attack.m_projectileVel);
            // Projectiles times bursts, each at least 1, clamped to 1 to 10: 3 projectiles in 4
            // bursts give 10, all fired in the same frame.
            int count = Mathf.Clamp(
                Mathf.Max(1, attack.m_projectiles) * Mathf.Max(1, attack.m_projectileBursts), 1, 10);
            // each projectile is spread around the direction to the ship
            Vector3 dir = (point - mage).normalized;
            // Each projectile turns up to the accuracy in degrees left or right and half of it up
            // or down; the accuracy is at least 1 degree.
            float accuracy = Mathf.Max(1f, attack.m_projectileAccuracy);
            for (int i = 0; i < count; i++)
            {
                Vector3 spread = UnityEngine.Quaternion.AngleAxis(
                    UnityEngine.Random.Range(-accuracy, accuracy), Vector3.up) *
                    UnityEngine.Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy) * 0.5f,
                        Vector3.Cross(dir, Vector3.up)) * dir;
                // Spawned 0.8 m ahead of the eye along its own direction. Only a prefab with a
                // projectile component receives velocity and hit data.
                GameObject go = UnityEngine.Object.Instantiate(attack.m_attackProjectile,
                    mage + spread * 0.8f, UnityEngine.Quaternion.LookRotation(spread));
                HitData hit = new HitData();
                hit.m_damage.Add(weapon.GetDamage());
                hit.m_pushForce = weapon.m_shared.m_attackForce;
                hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
                hit.m_blockable = weapon.m_shared.m_blockable;
                hit.m_dodgeable = weapon.m_shared.m_dodgeable;
                hit.m_skill = weapon.m_shared.m_skillType;
                hit.SetAttacker(human);
                hit.m_hitType = HitData.HitType.EnemyHit;
                IProjectile projectile = go.GetComponent<IProjectile>();
                if (projectile != null)
                    projectile.Setup(human, spread * vel, attack.m_attackHitNoise, hit, weapon, null);
            }
            if (zanim == null) zanim = GetComponent<ZSyncAnimation>();
            // The attack animation is only triggered when the attack names one.
            if (zanim != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
                zanim.SetTrigger(attack.m_attackAnimation);
            SeaLog.Limited("sea.mage.ship", "pirates: a mage casts " + weapon.m_shared.m_name +
                           " at the player's ship (" + count + " projectile(s)).");
        }

        /// <summary>The last action of the kind this raider does - a cast for a mage, a shot for an archer.</summary>
        internal float LastAction { get { return IsMage ? LastCast : lastShot; } }

        /// <summary>Whether this crossbowman is reloading.</summary>
        internal bool Loading { get { return reloading; } }

        /// <summary>Whether this raider is aiming right now or, as a mage, is in a cast.</summary>
        internal bool Shooting
        {
            // An archer aiming with AimNeed 4.25 counts as shooting for 6.75 s after AimSince.
            get
            {
                if (Role != CorsairRole.Archer && !IsMage) return false;
                if (AimSince > 0f && Time.time - AimSince < AimNeed + 2.5f) return true;
                return IsMage && CastOpen && human != null && human.InAttack();
            }
        }

        /// <summary>A value per tier: 0.25 for tiers 1-2, rising to 0.5 from tier 6 on.</summary>
        internal static float SkillOf(int tier)
        {
            // Tiers below 1, such as a 0 from a failed parse, fall to the default of 0.5.
            switch (tier)
            {
                case 1: case 2: return 0.25f;
                case 3: return 0.3125f;
                case 4: return 0.375f;
                case 5: return 0.4375f;
                default: return 0.5f;
            }
        }

        /// <summary>This raider's draw time from its tier: higher tiers draw faster, from 5 s down to 3.5 s.</summary>
        private float DrawTime(ItemDrop.ItemData weapon)
        {
            // Tier 2 or less gives 5 s, tier 4 gives 4.25 s, and tier 6 or more gives 3.5 s.
            return Mathf.Lerp(5.0f, 3.5f, Mathf.Clamp01((Tier - 2) / 4f));
        }

        /// <summary>Resets the aim so the draw starts over.</summary>
        internal void CancelAim()
        {
            // With AimSince at 0, Aim drops the draw animation on its next call.
            AimSince = 0f;
            Aimed = false;
        }

        /// <summary>Draws the weapon at a seen target within shooting range and returns true while the draw
        /// is under way; once drawn the raider is marked as aimed. <paramref name="forced"/> shortens the
        /// draw to 0.5 s; <paramref name="closeOk"/> lets a draw start at a target closer than 2.5 m.</summary>
        internal bool Stand(Character target, float dist, bool seen, float now, bool forced = false, bool closeOk = false)
        {
            if (human == null) return false;
            // Also equips a weapon if none is held; returns true only while a draw is running and
            // false once it is aimed or when it cannot draw.
            if (Crew && DeckPost.Walking(human)) { CancelAim(); return false; }
            // a mage equips the first weapon it carries
            if (IsMage) foreach (ItemDrop.ItemData it in human.GetInventory().GetAllItems())
                if (it.IsWeapon()) { if (it.m_equipped) break; human.EquipItem(it); break; }
            ItemDrop.ItemData weapon = human.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared.m_attack == null)
            {
                human.EquipBestWeapon(target, null, null, null);
                weapon = human.GetCurrentWeapon();
                if (weapon == null) return false;
            }

            float range = ShootRange(weapon);
            // Off a hull the target's radius is subtracted. An archer with 26 m range can start at
            // a target 26.3 m away whose radius is 0.5.
            float radius = !Crew && target != null ? target.GetRadius() : 0f;
            bool drawn = AimSince > 0f;
            // a new draw only starts in range and, unless allowed, not closer than 2.5 m
            if (!seen || !drawn &&
                (dist - radius > range || dist < 2.5f && !forced && !closeOk)) { CancelAim(); return false; }
            // An unloaded crossbow never begins a draw; Reload has to finish first.
            if (IsCrossbow(weapon) && !loaded) { CancelAim(); return false; }
            float draw = IsMage ? 1f : IsCrossbow(weapon) ? 1f : DrawTime(weapon);
            if (forced) draw = 0.5f;
            float nextAt = IsMage ? NextCast : lastShot + Mathf.Max(2.5f, weapon.m_shared.m_aiAttackInterval);
            if (Aimed)
            {
                if (now - AimSince > draw + 2f) CancelAim();
                return false;
            }
            if (now < nextAt - draw)
            { CancelAim(); return false; }
            if (AimSince == 0f) AimSince = now;
            AimNeed = draw;
            // The AI is alerted on each call until the draw completes.
            if (Mind != null) Mind.Alert();
            if (now - AimSince < draw)
                return true;
            Aimed = true;
            return false;
        }

        /// <summary>How far this raider shoots: a mage by its weapon's AI range, an archer 34 m as crew and 26 m otherwise.</summary>
        internal float ShootRange(ItemDrop.ItemData weapon)
        {
            if (IsMage) return weapon != null ? Mathf.Max(8f, weapon.m_shared.m_aiAttackRange) : 8f;
            // Unlike RangedReach, an archer off a hull gets only 26 m.
            return !Crew ? 26f : 34f;
        }

        /// <summary>Off a hull, a shooter with a visible player in range stops, faces the nearest one and
        /// aims at him; returns whether it took over the turn.</summary>
        internal bool ShootOnTheWay()
        {
            // Only shooters off a hull with an AI take part.
            if (Crew || (Role != CorsairRole.Archer && !IsMage) || human == null || Mind == null) return false;
            float range = ShootRange(human.GetCurrentWeapon());
            // A mage's range comes from the first weapon it carries, even if another one is held.
            if (IsMage) foreach (ItemDrop.ItemData it in human.GetInventory().GetAllItems())
                if (it.IsWeapon()) { range = ShootRange(it); break; }
            float bestD = float.MaxValue;
            Player nearest = null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || p.InGhostMode()) continue;
                Vector3 d = p.transform.position - transform.position;
                d.y = 0f;
                float flat = d.magnitude;
                // Horizontal distance minus the player's radius must be within range, and players
                // no nearer than the current best are skipped before the sight test.
                if (flat - p.GetRadius() > range || flat >= bestD) continue;
                if (!Mind.CanSeeTarget(p)) continue;
                bestD = flat;
                nearest = p;
            }
            if (nearest == null)
            {
                // With no player in sight but an attack running, the raider stands still and keeps
                // the turn, so the attack is not cut off.
                if (human.InAttack()) { human.SetMoveDir(Vector3.zero); return true; }
                TargetOf(Mind) = null;
                CancelAim();
                return false;
            }
            TargetOf(Mind) = nearest;
            Mind.Alert();
            Vector3 to = nearest.transform.position - transform.position;
            to.y = 0f;
            human.SetMoveDir(Vector3.zero);
            if (to.sqrMagnitude > 0.01f) human.SetLookDir(to.normalized, 0f);
            // Passed as seen, since the sight test already passed, and with close shots allowed.
            Stand(nearest, to.magnitude, true, Time.time, false, true);
            // a mage that has aimed and faces the player starts its attack
            if (IsMage && Aimed && Vector3.Angle(transform.forward, to) <= 25f)
                human.StartAttack(nearest, false);
            return true;
        }

        /// <summary>Why a character is not seen, for the report of a raider that never starts to shoot.</summary>
        private string WhyBlind(Character who)
        {
            // Runs the sight checks in order and names the first that fails: ghost or fly mode,
            // range scaled by the stealth factor, view angle unless alerted, then a raycast on the
            // view-block layers.
            Player p = who as Player;
            if (p != null && (p.InGhostMode() || p.InDebugFlyMode())) return "the player is a ghost or flies (debug)";
            float d = Vector3.Distance(who.transform.position, transform.position);
            float ownRange = mind.m_viewRange * who.GetStealthFactor();
            if (d > ownRange) return "too far (" + d.ToString("0") + " m, he sees " + ownRange.ToString("0") + " m)";
            float angle = Vector3.Angle(who.transform.position - transform.position, transform.forward);
            if (!mind.IsAlerted() && angle > mind.m_viewAngle)
                return "outside his view (" + angle.ToString("0") + " deg off, he sees " + mind.m_viewAngle.ToString("0") + ")";
            Vector3 eye = human.GetEyePoint();
            // A crouching target is tested at its centre, otherwise at its eyes.
            Vector3 to = (who.IsCrouching() ? who.GetCenterPoint() : who.GetEyePoint()) - eye;
            RaycastHit hit;
            if (Physics.Raycast(eye, to.normalized, out hit, to.magnitude, (int)ViewBlock.GetValue(null)))
                return "in the way: " + hit.collider.name + " of " + hit.collider.transform.root.name +
                       ", " + hit.distance.ToString("0.0") + " m from him";
            return "nothing in the way (mist)";
        }

        private static bool IsCrossbow(ItemDrop.ItemData weapon)
        {
            // A null ammo type is treated as empty, so such a weapon is no crossbow.
            return weapon != null && (weapon.m_shared.m_ammoType ?? "").IndexOf("bolt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>A crossbowman reloads for 4 s after each shot, playing the reload animation; a stagger
        /// or death breaks the reload off. Owner side only.</summary>
        private void Reload()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || human == null) return;
            ItemDrop.ItemData weapon = human.GetCurrentWeapon();
            // Any other weapon clears the crossbow state, so switching back to a crossbow starts
            // unloaded.
            if (!IsCrossbow(weapon)) { loaded = false; reloading = false; return; }
            if (zanim == null) zanim = GetComponent<ZSyncAnimation>();
            if (zanim == null) return;
            // Falls back to a fixed reload animation name when the attack gives none.
            string anim = string.IsNullOrEmpty(weapon.m_shared.m_attack.m_reloadAnimation)
                ? "reload_crossbow"
                : weapon.m_shared.m_attack.m_reloadAnimation;
            if (loaded) return;
            // A stagger or death ends the reload without loading, so the next call starts a full 4
            // s again.
            if (reloading && (human.IsStaggering() || human.IsDead()))
            {
                reloading = false;
                zanim.SetBool(anim, false);
                return;
            }
            if (!reloading)
            {
                reloading = true;
                reloadEnd = Time.time + 4f;
                zanim.SetBool(anim, true);
                return;
            }
            // When the 4 s pass, the crossbow is loaded and the finishing trigger is the reload
            // name with "_done" appended.
            if (Time.time >= reloadEnd)
            {
                reloading = false;
                loaded = true;
                zanim.SetBool(anim, false);
                zanim.SetTrigger(anim + "_done");
            }
        }

        /// <summary>Fires the drawn weapon by hand at the target or at the player's ship once aimed, when the
        /// interval is over, the target is in range and in front and nothing solid is in the way, using the
        /// carried ammunition. Owner side only.</summary>
        private void ManualShot()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || human == null) return;
            // Swimming drops any aim, so a raider in the water never fires.
            if (human.IsSwimming()) { Aimed = false; AimSince = 0f; return; }
            if (mind == null) mind = GetComponent<MonsterAI>();
            if (mind == null) return;
            Character target = mind.GetTargetCreature();
            bool shipTarget = Crew && this.shipTarget != null;
            // A crewed raider with a ship target needs only to be aimed and not fleeing; otherwise
            // a living AI target is needed as well.
            if (shipTarget ? Fleeing || !Aimed : target == null || target.IsDead() || Fleeing || !Aimed)
            {
                noShot = "not aimed yet or no target"; return;
            }
            ItemDrop.ItemData weapon = human.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared.m_attack == null) { noShot = "no weapon"; return; }
            // The prefab follows the tier and weapon on every call, so a weapon swap takes effect
            // at the next shot.
            arrow = AmmoFor(weapon);
            if (arrow == null) { noShot = "no arrow prefab"; return; }
            if (IsCrossbow(weapon) && !loaded) { noShot = "crossbow not loaded"; return; }
            // while the game's own attack runs, it counts as the shot
            if (human.InAttack())
            {
                lastShot = Time.time;
                noShot = "in the game's own attack";
                return;
            }
            // Both this raider's last shot and the weapon's last attack must be older than the
            // interval, which is at least 2.5 s: an interval of 1.5 still waits 2.5 s.
            if (Time.time - lastShot < Mathf.Max(2.5f, weapon.m_shared.m_aiAttackInterval) ||
                Time.time - weapon.m_lastAttackTime < Mathf.Max(2.5f, weapon.m_shared.m_aiAttackInterval))
            {
                noShot = "interval (last shot " + (Time.time - lastShot).ToString("0.0") +
                    " s ago, weapon's last attack " + (Time.time - weapon.m_lastAttackTime).ToString("0.0") + " s ago)";
                return;
            }

            Vector3 eye = human.GetEyePoint();
            Vector3 aimPoint;
            // ShipAim cannot fail here, because shipTarget is known to be set.
            if (shipTarget) ShipAim(out aimPoint);
            else aimPoint = target.GetCenterPoint();
            float distance = Vector3.Distance(eye, aimPoint);
            // Crew measure the 34 m limit from the eye to the aim point; off a hull only sight is
            // tested.
            if (Crew && distance > 34f)
            { noShot = "range or sight"; return; }
            if (!shipTarget && !Sees(target)) { noShot = "range or sight"; return; }
            Vector3 toTarget = aimPoint - transform.position;
            toTarget.y = 0f;
            // A target within 1 m horizontally skips the 35 degree facing test.
            if (toTarget.sqrMagnitude > 1f && Vector3.Angle(transform.forward, toTarget) > 35f)
                { noShot = "facing away"; return; }
            Inventory inv = human.GetInventory();
            ItemDrop.ItemData ammo = inv.GetAmmoItem(weapon.m_shared.m_ammoType, null);
            if (ammo == null) { noShot = "no ammunition in the inventory"; return; }
            // The projectile comes from the ammunition's attack if it has one, otherwise from the
            // weapon's attack.
            GameObject prefab = ammo.m_shared.m_attack != null && ammo.m_shared.m_attack.m_attackProjectile != null
                ? ammo.m_shared.m_attack.m_attackProjectile : weapon.m_shared.m_attack.m_attackProjectile;
            if (prefab == null) { noShot = "no projectile"; return; }
            // Speed is the weapon's projectile speed plus the ammunition's.
            float vel = weapon.m_shared.m_attack.m_projectileVel + (ammo.m_shared.m_attack != null ? ammo.m_shared.m_attack.m_projectileVel : 0f);
            // Characters are led by their velocity over the flight time. At 20 m with speed 60, a
            // target running 5 m/s sideways is led by about 1.7 m; speeds below 5 count as 5.
            if (!shipTarget) aimPoint += target.GetVelocity() * (distance / Mathf.Max(5f, vel));

            // off a hull, anything solid between the eye and the target is cover; the raider itself,
            // the target and ships are not
            Vector3 aimDir = aimPoint - eye;
            RaycastHit[] hits = Physics.RaycastAll(eye, aimDir.normalized, aimDir.magnitude,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"),
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.transform.IsChildOf(transform)) continue;
                if (hit.collider.GetComponentInParent<Character>() == target) continue;
                if (hit.collider.GetComponentInParent<Ship>() != null) continue;
                // Crew ignore cover altogether; off a hull, a hit within 1.5 m of the aim point is
                // taken as the target itself.
                if (Crew || Vector3.Distance(hit.point, aimPoint) <= 1.5f) continue;
                noShot = "cover: " + hit.collider.name; return;
            }

            // Clearing the aim and unloading a crossbow here makes Aim drop the draw and Reload
            // start again on the next frame.
            noShot = "";
            lastShot = Time.time;
            weapon.m_lastAttackTime = Time.time;
            if (!Crew) SinceAttack(mind) = 0f;
            Aimed = false;
            AimSince = 0f;
            if (IsCrossbow(weapon)) loaded = false;
            Vector3 dir = (aimPoint - eye).normalized;
            // Raises the direction by 0.004 per metre: at 30 m that adds 0.12, about 7 degrees,
            // before a random spread of 3.5 degrees sideways and 2 degrees up or down.
            dir.y += distance * 0.004f;
            dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-3.5f, 3.5f), Vector3.up) *
                  Quaternion.AngleAxis(UnityEngine.Random.Range(-2f, 2f), Vector3.Cross(dir, Vector3.up)) * dir;
            GameObject go = UnityEngine.Object.Instantiate(prefab, eye + dir.normalized * 0.8f, Quaternion.LookRotation(dir));
            HitData hitData = new HitData();
            hitData.m_damage.Add(weapon.GetDamage());
            hitData.m_damage.Add(ammo.GetDamage());
            hitData.m_pushForce = weapon.m_shared.m_attackForce + ammo.m_shared.m_attackForce;
            hitData.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hitData.m_blockable = weapon.m_shared.m_blockable;
            hitData.m_dodgeable = weapon.m_shared.m_dodgeable;
            hitData.m_skill = weapon.m_shared.m_skillType;
            hitData.SetAttacker(human);
            hitData.m_hitType = HitData.HitType.EnemyHit;
            IProjectile projectile = go.GetComponent<IProjectile>();
            if (projectile != null)
                projectile.Setup(human, dir.normalized * vel, weapon.m_shared.m_attack.m_attackHitNoise, hitData, weapon, ammo);
            // One unit of ammunition is used per hand shot; Refill tops it up every 3 s.
            inv.RemoveItem(ammo, 1);
            if (zanim == null) zanim = GetComponent<ZSyncAnimation>();
            // Without an attack animation, the fixed bow firing trigger is used.
            if (zanim != null) zanim.SetTrigger(
                string.IsNullOrEmpty(weapon.m_shared.m_attack.m_attackAnimation)
                ? "bow_fire" : weapon.m_shared.m_attack.m_attackAnimation);
            SeaLog.Limited("sea.archer.hand", "an archer shot by hand at " +
                           (shipTarget ? "the player's ship" : target.name) + " from " + distance.ToString("0") + " m (the game's own attack did not come).");
        }

        /// <summary>Logs, a limited number of times, what an archer or mage targets and why it has no
        /// target or does not see it.</summary>
        private void Diagnose()
        {
            // The per-instance delay is set only when something is logged, so with no target and
            // no player near, the check repeats on every frame.
            if (diagLines >= 40 || Time.time < nextDiag || view == null || !view.IsValid()
                || !view.IsOwner() || human == null) return;
            if (mind == null) mind = GetComponent<MonsterAI>();
            Character target = mind != null ? mind.GetTargetCreature() : null;
            if (target == null)
            {
                // no target although the local player is near
                Player near = Player.m_localPlayer;
                // The local player counts as near within the larger of 35 m and view range plus 5
                // m.
                if (near != null && mind != null && Vector3.Distance(near.transform.position, transform.position) < Mathf.Max(35f, mind.m_viewRange + 5f))
                {
                    nextDiag = Time.time + 5f;
                    diagLines++;
                    SeaLog.Info((IsMage ? "mage " : "archer ") + view.GetZDO().m_uid + ": NO TARGET with the player " +
                                Vector3.Distance(near.transform.position, transform.position).ToString("0") + " m away (sees him " +
                                mind.CanSeeTarget(near) + (mind.CanSeeTarget(near) ? "" : ", why not: " + WhyBlind(near)) +
                                ", alerted " + mind.IsAlerted() + ", ai on " + mind.enabled + ", faction " +
                                human.GetFaction() + ", weapon " + (human.GetCurrentWeapon() != null ? human.GetCurrentWeapon().m_shared.m_name : "NONE") + ", view range " + mind.m_viewRange.ToString("0") + ").");
                }
                return;
            }
            nextDiag = Time.time + 4f;
            diagLines++;
            ItemDrop.ItemData weapon = human.GetCurrentWeapon();
            // Counts ammunition by the item name of the chosen prefab, or reports "?" before one
            // is chosen.
            string ammo = arrow != null ? human.GetInventory().CountItems(arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToString() : "?";
            Attack atk = weapon != null ? weapon.m_shared.m_attack : null;
            // A blind raider writes two entries: the reason it is blind, then its full state.
            if (!mind.CanSeeTarget(target))
                SeaLog.Info((IsMage ? "mage " : "archer ") + view.GetZDO().m_uid + ": does not see its target, why not: " + WhyBlind(target) + ".");
            SeaLog.Info((IsMage ? "mage " : "archer ") + view.GetZDO().m_uid + ": target " + target.name + " at " +
                Vector3.Distance(target.transform.position, transform.position).ToString("0.0") + " m, weapon " +
                (weapon != null ? weapon.m_shared.m_name + " (ai range " + weapon.m_shared.m_aiAttackRange.ToString("0") +
                    "-" + weapon.m_shared.m_aiAttackRangeMin.ToString("0") + ", interval " + weapon.m_shared.m_aiAttackInterval.ToString("0.0") +
                    ", angle " + weapon.m_shared.m_aiAttackMaxAngle.ToString("0") + ", type " + (atk != null ? atk.m_attackType.ToString() : "?") +
                    ", animation " + (atk != null ? atk.m_attackAnimation : "?") + ", draw " + (atk != null ? atk.m_drawAnimationState : "?") + ")" : "NONE") +
                ", arrows " + ammo + ", in attack " + human.InAttack() + ", aiming " + aiming +
                ", alerted " + mind.IsAlerted() + ", staggering " + human.IsStaggering() + ", blocking " + human.IsBlocking() +
                ", visible target " + mind.CanSeeTarget(target) + ".");
        }

        /// <summary>Plays the weapon's draw animation while aiming, and warns when an archer aims for long without shooting.</summary>
        private void Aim()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || human == null) return;
            if (zanim == null) zanim = GetComponent<ZSyncAnimation>();
            if (mind == null) mind = GetComponent<MonsterAI>();
            ItemDrop.ItemData weapon = human.GetCurrentWeapon();
            string drawState = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_drawAnimationState : "";
            // Only projectile attacks with a named draw state animate a draw.
            bool drawsWeapon = !string.IsNullOrEmpty(drawState) && weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
            bool hunting = mind != null && mind.enabled &&
                (mind.GetTargetCreature() != null || (Crew && shipTarget != null));
            // A draw is shown only while the AI runs, has a target or a crewed ship target, is not
            // fleeing and has a draw started.
            bool want = drawsWeapon && hunting && !Fleeing && AimSince != 0f;
            if (want != aiming)
            {
                aiming = want;
                aimingSince = Time.time;
                if (zanim != null && !string.IsNullOrEmpty(drawState))
                {
                    // Every switch also resets drawpercent, so a new draw starts from an empty
                    // bow.
                    zanim.SetBool(drawState, want);
                    zanim.SetFloat("drawpercent", 0f);
                }
            }
            // With AimNeed 4.25 and 2.1 s elapsed, drawpercent is about 0.49; the divisor is at
            // least 0.2 s.
            if (aiming && AimSince != 0f && zanim != null)
                zanim.SetFloat("drawpercent",
                    Mathf.Clamp01((Time.time - AimSince) / Mathf.Max(0.2f, AimNeed)));
            // Aiming implies a weapon with an attack, so the weapon name below is always
            // available; the warning needs 8 s of aiming without an attack and appears at most
            // every 20 s.
            if (aiming && !human.InAttack() && Time.time - aimingSince > 8f && Time.time > nextReport)
            {
                nextReport = Time.time + 20f;
                Character target = mind.GetTargetCreature();
                int ammo = arrow != null ? human.GetInventory().CountItems(arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : -1;
                Vector3 toTarget = target != null ? target.transform.position - transform.position : Vector3.zero;
                toTarget.y = 0f;
                SeaLog.Warn("an archer aims at " + (target != null ? Vector3.Distance(target.transform.position, transform.position).ToString("0") + " m" : "nothing") + " for " +
                    (Time.time - aimingSince).ToString("0") + " s and does not shoot (arrows " + ammo + ", weapon " +
                    weapon.m_shared.m_name + ", ai range " + weapon.m_shared.m_aiAttackRange.ToString("0") +
                    ", facing " + (toTarget.sqrMagnitude > 0.01f ? Vector3.Angle(transform.forward, toTarget).ToString("0") + " deg off the target" : "-") +
                    ", sees the target " + (target != null && Sees(target)) +
                    ", the last reason for no shot: " + noShot + ").");
            }
        }

        /// <summary>The arrow or bolt prefab for this tier and weapon: charred ammunition at tier 7,
        /// otherwise bronze arrows, or carapace or black metal bolts.</summary>
        private GameObject AmmoFor(ItemDrop.ItemData weapon)
        {
            // Without a weapon or a scene, the previous choice is kept.
            if (weapon == null || ZNetScene.instance == null) return arrow;
            bool bolt = (weapon.m_shared.m_ammoType ?? "").IndexOf("bolt", StringComparison.OrdinalIgnoreCase) >= 0;
            // Tier 7 takes charred ammunition. Otherwise bolt weapons take carapace bolts when the
            // weapon name contains "ripper" and black metal bolts if not, and bows take bronze
            // arrows. A prefab missing from the scene gives null.
            return ZNetScene.instance.GetPrefab(Tier == 7
                ? (bolt ? "BoltCharred" : "ArrowCharred")
                : (bolt ? (weapon.m_shared.m_name.IndexOf("ripper", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "BoltCarapace" : "BoltBlackmetal") : "ArrowBronze"));
        }

        private void Refill()
        {
            if (human == null) return;
            ItemDrop.ItemData weapon = human.GetCurrentWeapon();
            // Only a held weapon that uses ammunition is refilled.
            if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return;
            arrow = AmmoFor(weapon);
            if (arrow == null) return;
            Inventory inv = human.GetInventory();
            if (inv == null) return;
            // below 20 of the tier's ammunition, add a stack of up to 60
            ItemDrop.ItemData proto = arrow.GetComponent<ItemDrop>().m_itemData;
            // At 20 or more units nothing is added; 12 left gets a new stack of 60, or of the
            // item's maximum stack if that is lower, making 72.
            if (inv.CountItems(proto.m_shared.m_name) >= 20) return;
            ItemDrop.ItemData ammo = proto.Clone();
            // The clone gets the prefab as its drop prefab, so the added stack is tied to that
            // prefab.
            ammo.m_dropPrefab = arrow;
            ammo.m_stack = Mathf.Min(60, ammo.m_shared.m_maxStackSize);
            inv.AddItem(ammo);
        }
    }
}
