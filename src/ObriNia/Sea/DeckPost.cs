using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea;


/// <summary>
/// Holds one crew member to his ship's deck, moving him by hand each step (position, velocity, no
/// gravity) while the ship's physics carries the deck. Only the owner of the network view runs Step
/// and LateUpdate; every other client sees the position the owner writes.
/// </summary>
public sealed class DeckPost : MonoBehaviour
    {
        // Who we are holding still on his own deck, and which animation is his.
        private static readonly HashSet<Character> Held = new HashSet<Character>();
        /// <summary>
        /// Keyed by animation so that animation hooks, which only see the ZSyncAnimation, can find
        /// the post. An entry is added when a place is first settled and is removed on death, on
        /// release from the ship and on destroy.
        /// </summary>
        private static readonly Dictionary<ZSyncAnimation, DeckPost> HeldAnimations =
            new Dictionary<ZSyncAnimation, DeckPost>();
        // Everyone with one of these on him, by his character.
        private static readonly Dictionary<Character, DeckPost> Posts =
            new Dictionary<Character, DeckPost>();
        /// <summary>
        /// Reflection handles to private fields of Character. Each one is checked for null before
        /// use, except in OnDeck, where CurrentVelocity is read without a check.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVelocity =
            AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Character, float> GroundTouch =
            AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
        private static readonly AccessTools.FieldRef<Character, float> AirHeight =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        /// <summary>
        /// Gives null for a null animation or one that is not registered, so a caller can always
        /// fall back to the game's own behaviour.
        /// </summary>
        internal static DeckPost OfAnimation(ZSyncAnimation z)
        {
            return z != null && HeldAnimations.TryGetValue(z, out var d) ? d : null;
        }
        // The walk animation's speed, forward or sideways: his own velocity measured
        // against his facing.  At the wheel it is nought.
        internal void Animate(bool forward, bool sideway, ref float value)
        {
            // At the wheel and not walking to it, the walk animation speed is forced to zero so
            // the seated pose does not shuffle while the ship moves him.
            if (place == Place.Helm && !wandering) { value = 0f; return; } // holds his own
            // Only the forward and sideways speed parameters are replaced; any other value passes
            // through unchanged.
            if (!forward && !sideway) return;
            var v = character != null && CurrentVelocity != null
                ? CurrentVelocity(character) : Vector3.zero;
            v.y = 0f;
            var along = forward ? transform.forward : transform.right;
            along.y = 0f;
            // The speed is the horizontal velocity projected onto his flattened facing. For
            // example, 3 m/s straight ahead gives a forward value of 3 and a sideways value of 0.
            // When the facing points almost straight up or down, there is no usable axis and the
            // value is zero.
            value = along.sqrMagnitude > 1e-4f ? Vector3.Dot(v, along.normalized) : 0f;
        }
        // The way he is steered: his own wander, or in a brawl the way to his target.
        internal static bool Steers(Character c, Vector3 requested, out Vector3 dir)
        {
            // A true return with a zero direction means "stand still". A false return leaves
            // steering to the caller.
            dir = Vector3.zero;
            var d = Of(c);
            // Before a place is settled, after a jump off for good, or when the component is
            // disabled, he is not steered here.
            if (d == null || !d.enabled || d.jumped || !d.decided) return false;
            if (d.wandering) dir = d.wanderDir;
            else if (d.place == Place.Brawl && !d.airborne) dir = d.FightWay();
            return true;
        }

        // Whether a character is standing on the walkable part of his deck.
        private bool OnMyDeck(Character target)
        {
            // Without a ready grid nobody counts as on the deck, so FightWay gives no direction.
            if (target == null || deck == null || grid == null || !grid.Ready) return false;
            var l = deck.InverseTransformPoint(target.transform.position);
            // A target counts as on the deck within 1.8 m across the deck plane of a walkable cell
            // and within 2.5 m in height of that cell. This admits someone on a low rail or ladder
            // but not someone on another ship alongside.
            return grid.NearestWalkable(l.x, l.z, out _, out _, out var ly, out var off) && off < 1.8f
                   && Mathf.Abs(l.y - ly) < 2.5f;
        }

        // The way to what is attacking his ship, over the boards, going round what is
        // in the way.  Where there is nothing there is nothing to say.
        private Vector3 FightWay()
        {
            // Needs local to be set, because the path is measured from his own spot on the deck.
            if (mind == null || character == null || deck == null || grid == null || !grid.Ready
                || !localSet) return Vector3.zero;
            // A corsair with a bow or a staff fights from where he stands.
            if (corsair != null && (corsair.Role == CorsairRole.Archer || corsair.Role == CorsairRole.Mage))
                return Vector3.zero;
            var target = mind.GetTargetCreature();
            // While blocking he holds his ground, so that a guard is not broken by walking into
            // the target.
            if (target == null || target.IsDead() || !OnMyDeck(target) || character.IsBlocking()) return Vector3.zero;
            var at = target.transform.position - body.position;
            at.y = 0f;
            // He stops at 80% of the weapon's AI attack range, but never closer than 1.2 m. For
            // example, a range of 2.5 gives a stop at 2.0 m. Without a weapon he stops at 1.5 m.
            var reach = (character is Humanoid h && h.GetCurrentWeapon() is ItemDrop.ItemData w)
                ? Mathf.Max(1.2f, w.m_shared.m_aiAttackRange * 0.8f) : 1.5f;
            if (at.magnitude <= reach) return Vector3.zero;
            // When the straight line is open, any old path is dropped, so that a later block plans
            // a fresh one instead of following stale waypoints.
            if (!BlockedAhead(at))
            {
                path.Clear();
                return at.normalized;
            }
            // A new path is planned at most every 0.5 s, or sooner once the current one is used
            // up. Pathfinding on every frame would be costly.
            if (Time.time >= nextPath || pathAt >= path.Count)
            {
                nextPath = Time.time + 0.5f;
                pathAt = 0;
                var aim = deck.InverseTransformPoint(target.transform.position);
                // A failed search leaves an empty path, and the fallback below then sends him
                // straight at the target.
                if (!grid.Path(local.x, local.z, aim.x, aim.z, path)) path.Clear();
            }
            // Path points are Vector2 values of the deck's local (x, z). Any point within 0.5 m is
            // counted as reached and skipped.
            while (pathAt < path.Count
                   && Mathf.Sqrt((path[pathAt].x - local.x) * (path[pathAt].x - local.x)
                                 + (path[pathAt].y - local.z) * (path[pathAt].y - local.z)) < 0.5f)
                pathAt++;
            if (pathAt >= path.Count) return at.normalized; // nothing round it: go straight
            // The local offset is turned into a world direction. Subtracting Vector3.zero changes
            // nothing.
            var step = deck.TransformDirection(new Vector3(path[pathAt].x - local.x, 0f, path[pathAt].y - local.z)) - Vector3.zero;
            step.y = 0f;
            return step.sqrMagnitude > 1e-4f ? step.normalized : at.normalized;
        }

        internal static Ship DeckOf(Character c)
        {
            var d = Of(c);
            // Gives null while he is in mid-air or after he has left for good, so callers never
            // treat him as standing on a ship during a leap.
            return d != null && d.enabled && !d.jumped && !d.airborne && d.deck != null ? d.deckShip : null;
        }
        internal static bool Walking(Character c)
        {
            var d = Of(c);
            // He counts as walking during a leap, or while wandering at his post or in a brawl.
            // Pacing towards the wheel counts as not walking.
            return d != null && d.enabled && !d.jumped
                   && (d.airborne || (d.place == Place.Post || d.place == Place.Brawl) && d.wandering);
        }
        // True when a short step towards where he wants to go leaves the walkable deck.
        private bool BlockedAhead(Vector3 want)
        {
            want.y = 0f;
            // With no grid or no direction, nothing counts as blocked, and the caller then goes
            // straight.
            if (grid == null || !grid.Ready || deck == null || !localSet || want.sqrMagnitude < 1e-4f) return false;
            // If he already stands off the grid, nothing ahead counts as blocked, so he is never
            // stuck where he is.
            if (!grid.Walkable(local.x, local.z)) return false;
            var step = deck.InverseTransformDirection(want.normalized) * 0.35f;
            var x = local.x + step.x;
            var z = local.z + step.z;
            // The probe looks 0.35 m ahead. It counts as blocked only when the diagonal and both
            // single-axis steps are unwalkable, because Constrain can still slide him along a wall
            // in those cases.
            return !grid.Walkable(x, z) && !grid.Walkable(x, local.z) && !grid.Walkable(local.x, z);
        }
        internal static bool Faces(Character c, out Vector3 dir)
        {
            dir = Vector3.zero;
            var d = Of(c);
            if (d == null || !d.enabled || d.jumped || !d.wandering) return false;
            dir = d.wanderDir;
            return true;
        }
        internal static bool IsHeld(Character c) { return c != null && Held.Contains(c); }
        internal static DeckPost Of(Character c)
        {
            return c != null && Posts.TryGetValue(c, out var d) ? d : null;
        }
        internal void HoldStill(float seconds)
        {
            // The pause starts now, so it replaces any earlier pause rather than adding to it.
            stillUntil = Time.time + seconds;
            StopWandering();
        }
        // Whether he may throw at another ship's point.  Off the gunwale he always may;
        // on the rail only from the side facing it; off the rail not while at his post.
        internal bool ReadyToThrow(Vector3 other)
        {
            // Never while in mid-air.
            if (airborne) return false;
            // When the rail cannot be judged (he is not on the gunwale, has no hull, or is not the
            // owner), he may throw, so that others never hold him back.
            if (!gunwale || hull == null || hullShip == null || view == null || !view.IsValid()
                || !view.IsOwner() || !localSet) return true;
            // Off the rail he may throw unless he is at his post, where he is only pacing.
            if (!OnRail) return place != Place.Post;
            var x = hull.InverseTransformPoint(other).x;
            // A point within half the ship's width is reachable from either rail. Beyond that, he
            // only throws from the rail on the same side as the point.
            return Mathf.Abs(x) <= PirateShip.HalfBeam(hullShip) || Mathf.Sign(x) == Mathf.Sign(local.x);
        }

        // The nearest ship not his own with a player aboard, or the nearest swimming
        // player, within reach.
        private bool Quarry(out Vector3 at, out Ship ofShip)
        {
            at = Vector3.zero;
            ofShip = null;
            // Squared distances are compared, so best starts at 450² and anything at or beyond 450
            // m never counts.
            const float radius = 450f;
            var best = radius * radius;
            // Ship.Instances is filtered by type because it is a base-type list. His own ship and
            // every pirate ship are skipped.
            foreach (var inst in Ship.Instances)
            {
                if (!(inst is Ship s) || s == null || s == hullShip || PirateShip.Is(s)) continue;
                if (!s.HasPlayerOnboard()) continue;
                var d = (s.transform.position - body.position).sqrMagnitude;
                if (d < best) { best = d; at = s.transform.position; ofShip = s; }
            }
            // Swimming players compete with ships on the same distance. A nearer swimmer replaces
            // a ship and clears ofShip.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !p.IsSwimming()) continue;
                var d = (p.transform.position - body.position).sqrMagnitude;
                if (d < best) { best = d; at = p.transform.position; ofShip = null; }
            }
            return best < radius * radius;
        }

        private bool PlayerOnMyHull()
        {
            var zdo = ZDOMan.instance.GetZDO(hullId);
            // The hull's own flag counts as a player aboard even when none is seen standing on it
            // locally.
            if (zdo != null && zdo.GetInt(SeaNames.Key("fightbyplayer"), 0) == 1) return true;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && p.GetStandingOnShip() == hullShip) return true;
            return false;
        }
        private bool Boarding()
        {
            var zdo = ZDOMan.instance.GetZDO(hullId);
            return zdo != null && zdo.GetInt(SeaNames.Key("style"), 0) == 1;
        }
        // Takes a stretch of rail, writes it down, and leaps to its middle.
        private void TakeSlot(Vector3 from, Vector3 to)
        {
            // The slot is written into the ZDO, so that Decide and the next owner read the same
            // stretch of rail.
            seat = from;
            railEnd = to;
            towardRailEnd = true;
            var z = view.GetZDO();
            z.Set(SeaNames.Key("seatx"), from.x);
            z.Set(SeaNames.Key("seaty"), from.y);
            z.Set(SeaNames.Key("seatz"), from.z);
            z.Set(SeaNames.Key("railEnd"), to);
            // He lands at the middle of the stretch; from there he paces its two ends.
            BeginLeap(hullShip, grid, (from + to) * 0.5f, Landing.Slot);
        }
        // On the gunwale of his own hull: down to the deck when a player is aboard or he
        // holds the helm; otherwise over to the rail on the quarry's side, or back onto
        // the rail from his post.
        private void MindTheRail()
        {
            // Only a seated gunwale crew member who is not away, not in mid-air and not sitting at
            // the wheel uses the rail.
            if (!gunwale || away || airborne || sitting) return;
            if (!localSet || hull == null || hullShip == null || deck != hull || grid == null || !grid.Ready)
                return;
            // While a HoldStill pause lasts, he does not change rails.
            if (Time.time < stillUntil) return;
            // A pending boarding has priority; TryJump moves him to the edge itself.
            if (view.GetZDO().GetLong(SeaNames.Key("boardAt"), 0L) != 0) return;
            var mine = PlayerOnMyHull();
            var have = Quarry(out var other, out var ship);
            var side = have ? hull.InverseTransformPoint(other).x : 0f;
            // On the rail: he drops to the deck, or switches sides towards the quarry.
            if (OnRail)
            {
                // The rail is given up on his own hull with a player on it, or at the helm.
                if (mine || place == Place.Helm)
                {
                    // Over the rail to the deck, only where it can be stood and not
                    // farther out than the middle of the ship.
                    if (grid.NearestWalkable(Mathf.Sign(local.x) * 0.7f, local.z * 0.45f,
                            out var lx, out var lz, out var ly, out var off)
                        && off < 2.5f && Mathf.Abs(lx) < 2.8f)
                    {
                        // The search starts 0.7 m in from the middle line, on his own side, at 45%
                        // of his lengthwise position. The result is accepted only within 2.5 m of
                        // that point and within 2.8 m of the middle line.
                        BeginLeap(hullShip, grid, new Vector3(lx, ly, lz), Landing.Deck);
                        return;
                    }
                    // Nowhere to stand: a helmsman gives up the rail all the same.
                    if (place == Place.Helm) view.GetZDO().Set(SeaNames.Key("leftRail"), true);
                }
                else
                if (have && Mathf.Abs(side) > PirateShip.HalfBeam(hullShip)
                    && Mathf.Sign(side) != Mathf.Sign(local.x)
                    && Gunwale.Slot(hullShip, index, Boarding(), Mathf.Sign(side), out var from, out var to))
                        // A bowman or a mage stays where he is when the new stretch is out
                        // of his reach of the quarry.
                        if (!(corsair != null && (corsair.Role == CorsairRole.Archer || corsair.Role == CorsairRole.Mage)
                              && Vector3.Distance(ship != null && ship.m_floatCollider != null
                                     ? ship.m_floatCollider.ClosestPoint(hull.TransformPoint((from + to) * 0.5f))
                                     : other,
                                  hull.TransformPoint((from + to) * 0.5f)) > corsair.RangedReach()))
                            TakeSlot(from, to);
                // On the rail he never falls through to the return-to-rail step below.
                return;
            }
            // Back up onto the rail from his post, on the quarry's side or his own.
            if (place == Place.Post && !mine)
            {
                // The quarry's side is used only when the quarry is beyond half the ship's width;
                // otherwise he takes his own side, where x = 0 counts as starboard.
                var side2 = have && Mathf.Abs(side) > PirateShip.HalfBeam(hullShip)
                    ? Mathf.Sign(side) : (local.x >= 0f ? 1f : -1f);
                if (Gunwale.Slot(hullShip, index, Boarding(), side2, out var from, out var to))
                    TakeSlot(from, to);
            }
        }
        internal string Where() { return place + (jumped ? ", jumped" : ""); }
        private bool towardRailEnd = true;
        /// <summary>
        /// He has no rail without a stretch (railEnd equal to zero), when he stands on a deck that
        /// is not his own, or after leftRail has been set. A landing in a rail slot clears leftRail
        /// again.
        /// </summary>
        private bool OnRail => !away && railEnd != Vector3.zero
                               && !view.GetZDO().GetBool(SeaNames.Key("leftRail"), false);
        private bool gunwale;          // seats on the gunwale's inner edge
        private bool onEdge;           // landed at the edge of his own deck
        private enum Landing { Deck, Slot, Edge }
        private Landing landing;
        private float stillUntil;      // held in his seat until this time
        private ZNetView view;
        private Rigidbody body;
        private Character character;
        private ZSyncAnimation zanim;
        private MonsterAI mind;
        private Transform hull;        // the ship he belongs to
        private Rigidbody hullBody;
        private ZDOID hullId;
        private Vector3 seat;          // where he stands before the helm, and at watch
        private Vector3 helm;          // where he stands at the wheel
        private Vector3 local;         // where he wants to be, on his own deck
        private int index;
        private string helmAnimation = "attach_chair";
        private Vector3 railEnd;       // the other end of his stretch of rail
        private readonly HashSet<int> ignoredShips = new HashSet<int>();
        private readonly List<Vector2> path = new List<Vector2>();
        private float born;
        private float nextLook;
        private float nextRole;
        private bool helmsman;
        private bool sitting;          // down at the wheel
        private bool helmKnown;
        private bool jumped;
        private bool hullSeen;
        private bool localSet;         // local has something to be measured against
        private bool decided;          // place settled at least once on this deck
        private bool gridTried;        // the deck has been asked for a map, once
        private Ship hullShip;
        private enum Place { Post, Helm, Brawl }
        private Place place;
        private DeckGrid grid;         // the walkable area of his own deck
        private Transform helmPoint;   // the ship's own wheel spot, where it has one
        private Transform deck;
        private Rigidbody deckBody;
        private Ship deckShip;
        private bool away;             // on a deck not his own
        // One jump: from the deck he left at the moment he left it, to the other deck's
        // cell.
        private bool airborne;
        private Transform leapFrom;
        private Vector3 leapFromLocal;
        private Vector3 leapToLocal;
        private Vector3 leapFromWorld;
        private Ship leapShip;
        private DeckGrid leapGrid;
        private float leapStart;
        private float leapTime;
        private float leapHeight;
        private float nextPath;
        private float nextIgnore;
        private bool wandering;
        private bool wanderLogged;
        private Vector3 wanderTo;
        private Vector3 wanderDir;
        private float wanderUntil;
        private SeaCorsair corsair;    // his fighting role, when he has one
        private int pathAt;
        private float restUntil;
        private float shotSeen;        // last action acted on
        private bool walkingToHelm;    // walking from the deck to the wheel
        private bool leg;              // walking a stretch after a shot
        private float helmWalkUntil;
        private float knockedUntil;    // knocked off the wheel until this time
        /// <summary>
        /// He registers himself by character at once, so that Of works even before Start runs.
        /// </summary>
        private void Awake() { view = GetComponent<ZNetView>(); body = GetComponent<Rigidbody>(); character = GetComponent<Character>(); zanim = GetComponent<ZSyncAnimation>(); mind = GetComponent<MonsterAI>(); corsair = GetComponent<SeaCorsair>(); born = Time.time; if (character != null) Posts[character] = this; }
        private void Start()
        {
            // Without a valid view or a recorded hull, the post switches itself off, and Step
            // never runs for him.
            if (view == null || !view.IsValid()) { enabled = false; return; }
            var z = view.GetZDO();
            hullId = z.GetZDOID(SeaNames.Key("hull"));
            if (hullId.IsNone()) { enabled = false; return; }
            // The seat height defaults to 1.5 m when the ZDO gives none.
            seat = new Vector3(z.GetFloat(SeaNames.Key("seatx"), 0f), z.GetFloat(SeaNames.Key("seaty"), 1.5f), z.GetFloat(SeaNames.Key("seatz"), 0f));
            index = z.GetInt(SeaNames.Key("seat"), 0);
            // Until LearnHelm reads the hull's wheel, the helm is his seat.
            helm = seat;
            railEnd = z.GetVec3(SeaNames.Key("railEnd"), Vector3.zero);
            // A recorded rail stretch marks him as a gunwale crew member even without the flag.
            gunwale = z.GetInt(SeaNames.Key("gunwale"), 0) == 1 || railEnd != Vector3.zero;
        }
        /// <summary>
        /// All three static registries are cleared, so that no reference to a destroyed character
        /// stays behind.
        /// </summary>
        private void OnDestroy(){ if (character != null) { Held.Remove(character); Posts.Remove(character); } if (zanim != null) HeldAnimations.Remove(zanim); wandering = false; }
        private void Update()
        {
            if (view == null || !view.IsValid() || mind == null) return;
            var seated = view.GetZDO().GetInt(SeaNames.Key("seated"), 0) == 1;
            // The AI is switched off while he is seated at the wheel. This runs on every client,
            // because "seated" is read from the shared ZDO.
            if (mind.enabled == seated) mind.enabled = !seated;
        }
        internal void Step(float dt)
        {
            // Only the owner moves him; every client reads the result through the ZDO and the
            // synced transform.
            if (!enabled || view == null || !view.IsValid() || !view.IsOwner() || body == null) return;
            // A dead man is released and the component disabled, so that his corpse falls
            // normally.
            if (character != null && character.IsDead()) { LetGo(); return; }
            // Once he has left for good, the post does nothing more.
            if (jumped) return;
            // Every ship that comes near is told once not to collide with him.
            if (Time.time >= nextIgnore) { nextIgnore = Time.time + 1f; IgnoreShips(); }
            // During a leap, the arc alone moves him. Deciding a place or walking would fight it.
            if (airborne) { Leap(); return; }
            if (TryJump()) return;
            if (deck == null)
            {
                // A man standing on another deck whose deck is gone is set free into the sea.
                if (away) { Free(); return; }
                if (hull == null) { LookForHull(); if (hull == null) return; }
                // The first time, and again after returning, his deck is his own hull. The grid is
                // read anew.
                deck = hull; deckBody = hullBody; deckShip = hullShip; grid = null; gridTried = false; localSet = false;
                view.GetZDO().Set(SeaNames.Key("off"), 0);
            }
            if (hull != null) LearnHelm();
            // The place is settled every 0.3 s. MindTheRail may start a leap, and the rest of this
            // step is then skipped.
            if (!decided || Time.time >= nextRole) { nextRole = Time.time + 0.3f; Decide(); MindTheRail(); if (airborne) return; }
            // A helmsman on the rail, still walking to the wheel or knocked off it is
            // moved like anyone on the deck.
            if (place == Place.Helm && !OnRail && !NeedsWalkToHelm() && Time.time >= knockedUntil) AtHelm(dt);
            else OnDeck(dt);
        }
        // The ships already there, and every one that comes after: told once each that
        // this one is not to be touched, for as long as he stands with them.
        private void IgnoreShips()
        {
            // Inactive colliders are included, so that colliders switched on later are covered
            // too.
            var mine = GetComponentsInChildren<Collider>(true);
            foreach (var inst in Ship.Instances)
            {
                // Each ship is handled once by its instance id, so repeated calls are cheap. A
                // ship that is destroyed and rebuilt gets a new id.
                if (!(inst is Ship s) || s == null || ignoredShips.Contains(s.GetInstanceID())) continue;
                ignoredShips.Add(s.GetInstanceID());
                foreach (var c in s.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || c.isTrigger) continue;
                    foreach (var m in mine)
                        if (m != null && m != c) Physics.IgnoreCollision(m, c, true);
                }
            }
        }
        // When he leaves both ships, the collisions he was told about are restored, or
        // every ship sails through him.
        private void CollideAgain()
        {
            var mine = GetComponentsInChildren<Collider>(true);
            foreach (var inst in Ship.Instances)
            {
                if (!(inst is Ship s) || s == null || !ignoredShips.Contains(s.GetInstanceID())) continue;
                foreach (var c in s.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || c.isTrigger) continue;
                    foreach (var m in mine)
                        if (m != null && m != c) Physics.IgnoreCollision(m, c, false);
                }
            }
            // The ids are cleared so that, if he is ever taken up again, every ship is handled
            // afresh.
            ignoredShips.Clear();
        }
        // Tells the body that he has just touched the ground where he stands, so it
        // never takes him for falling while he is carried by his deck.
        private void Grounded()
        {
            if (character == null) return;
            // Resetting the ground-touch timer and setting the highest air height to where he is
            // now keeps the game from adding fall damage when he is moved by hand.
            if (GroundTouch != null) GroundTouch(character) = 0f;
            if (AirHeight != null) AirHeight(character) = transform.position.y;
        }
        // True when he is off his wheel and has to walk there: only while a grid has
        // been read (without one, he is moved straight to it).
        private bool NeedsWalkToHelm()
        {
            // While sitting, he is already at the wheel.
            if (sitting) return false;
            if (grid == null || !grid.Ready || hull == null) return false;
            var want = helmPoint != null ? helmPoint.position : hull.TransformPoint(helm);
            var now = body.position;
            // The distance is measured flat, ignoring height. Beyond 0.4 m he has to walk.
            return Mathf.Sqrt((now.x - want.x) * (now.x - want.x)
                              + (now.z - want.z) * (now.z - want.z)) > 0.4f;
        }
        // Finds his hull and its wheel.  A hull that was seen and is gone frees him; one
        // never found after a while takes him with it.
        private void LookForHull()
        {
            // A scene lookup happens at most every 0.7 s.
            if (Time.time < nextLook) return;
            nextLook = Time.time + 0.7f;
            var go = hullId.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(hullId);
            if (go != null)
            {
                hull = go.transform; hullBody = go.GetComponent<Rigidbody>(); hullSeen = true; hullShip = go.GetComponent<Ship>();
                var controls = go.GetComponentInChildren<ShipControlls>();
                helmPoint = controls != null ? controls.m_attachPoint : null;
                if (controls != null && !string.IsNullOrEmpty(controls.m_attachAnimation)) helmAnimation = controls.m_attachAnimation;
            }
            else
            {
                // A hull that was seen and whose ZDO is now gone has sunk or been removed, so he
                // goes into the sea.
                if (hullSeen && ZDOMan.instance.GetZDO(hullId) == null) { Free(); return; }
                // A hull never found within 6 s of his birth means an orphan spawn; he is
                // destroyed.
                if (Time.time - born > 6f
                    && (hullId.IsNone() || ZDOMan.instance.GetZDO(hullId) == null))
                    ZNetScene.instance.Destroy(gameObject);
            }
        }
        private void LearnHelm()
        {
            // The helm is read once, on the first time the hull's ZDO is available. Each axis
            // falls back to the seat.
            if (helmKnown) return;
            var zdo = ZDOMan.instance.GetZDO(hullId);
            if (zdo != null)
            {
                helm = new Vector3(zdo.GetFloat(SeaNames.Key("helmx"), seat.x),
                                   zdo.GetFloat(SeaNames.Key("helmy"), seat.y),
                                   zdo.GetFloat(SeaNames.Key("helmz"), seat.z));
                helmKnown = true;
            }
        }
        private void Decide()
        {
            // On another deck he is always fighting.
            bool fight = away || FightOn();
            // His own stretch, as last written.
            if (gunwale)
            {
                // The rail stretch is re-read every time, because TakeSlot or another owner may
                // have moved it.
                var zdo = view.GetZDO();
                seat = new Vector3(zdo.GetFloat(SeaNames.Key("seatx"), seat.x),
                    zdo.GetFloat(SeaNames.Key("seaty"), seat.y),
                    zdo.GetFloat(SeaNames.Key("seatz"), seat.z));
                railEnd = zdo.GetVec3(SeaNames.Key("railEnd"), railEnd);
            }
            // A fight empties the wheel; otherwise the first of the crew still aboard
            // takes it.
            helmsman = !fight && FirstAlive();
            var newPlace = helmsman ? Place.Helm : fight ? Place.Brawl : Place.Post;
            // An unchanged place is left alone, so the pacing state below is not reset every 0.3
            // s.
            if (decided && newPlace == place) return;
            if (decided && place == Place.Helm && newPlace != Place.Helm)
            {
                // Stood up from the wheel: from here on his own spot on the deck is
                // where he is measured from.
                if (sitting) Sit(false);
                // His spot on the deck is taken from where the wheel had him, so that he does not
                // jump back to a stale spot.
                local = deck.InverseTransformPoint(body.position);
                localSet = true;
            }
            decided = true; place = newPlace;
            if (character != null) { if (helmsman) Held.Add(character); else Held.Remove(character); }
            // The animation is registered for every place, not only the helm, because Animate uses
            // it for walking too.
            if (zanim != null) HeldAnimations[zanim] = this;
            if (place != Place.Post) StopWandering();
            walkingToHelm = false; leg = false;
            if (place == Place.Brawl) SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " is in the brawl on the deck.");
        }
        private void OnDeck(float dt)
        {
            // The map for a deck is requested once only. A null or unready grid then means he
            // moves freely.
            if (grid == null && !gridTried) { gridTried = true; grid = DeckGrid.For(deckShip, deck); }
            if (!localSet)
            {
                // Where he stands now, read on this deck: at his seat's height on his own
                // rail, else at the deck's height there.
                local = deck.InverseTransformPoint(body.position);
                // On his own rail he keeps the seat height; on a deck he takes the height of the
                // grid where he stands.
                local.y = deck == hull && (railEnd == Vector3.zero || OnRail) ? seat.y
                      : grid != null && grid.Ready ? grid.Height(local.x, local.z, local.y) : local.y;
                localSet = true;
            }
            // Where his feet need to go: the wheel, or a wander about his post.
            if (place == Place.Helm && !OnRail) UpdateHelmWalk(); else UpdateWander();
            var vel = Vector3.zero;
            if (character != null) vel = CurrentVelocity(character);
            vel.y = 0f;
            // His own walk speed is capped at 8 m/s, so that a knockback impulse cannot carry him
            // off the deck in a single step.
            if (vel.sqrMagnitude > 8f * 8f) vel = vel.normalized * 8f;
            var want = local;
            if (vel.sqrMagnitude > 0.01f)
            {
                // His velocity is turned into deck space, so that his steps stay relative to the
                // planks while the ship rolls.
                var move = deck.InverseTransformDirection(vel) * dt;
                want.x += move.x; want.z += move.z;
            }
            // On a stretch of rail he goes along it and nowhere else; elsewhere he is kept
            // on the walkable deck.
            var was = local;
            bool rail = OnRail;
            if (rail)
            {
                var along = railEnd - seat;
                // He is projected onto the segment from the seat to railEnd and clamped to its
                // ends. For example, from the seat (0,0,0) to railEnd (0,0,4), a wish at z = 5
                // gives z = 4.
                local = seat + along * Mathf.Clamp01(Vector3.Dot(want - seat, along) / along.sqrMagnitude);
            }
            else local = Constrain(local, want);
            bool moved = (local - was).sqrMagnitude > 1e-6f;
            // His height follows the grid only when he has moved on the deck; on the rail it is
            // fixed.
            float floor = !rail && moved && grid != null && grid.Ready
                ? grid.Height(local.x, local.z, local.y) : local.y;
            // He rises or sinks towards the floor at 3 m/s at most, so that steps between planks
            // are smooth.
            local.y = Mathf.MoveTowards(local.y, floor, 3.0f * dt);
            var world = deck.TransformPoint(local);
            // A player standing where he went: his feet stay put for that step.
            if (moved && PlayerInTheWay(world, deck.TransformPoint(was)))
            {
                // The step is undone, and the wander is dropped so that he does not keep pushing
                // into the player.
                local = was;
                world = deck.TransformPoint(local);
                vel = Vector3.zero;
                StopWandering();
            }
            var deckVel = deckBody != null ? deckBody.GetPointVelocity(world) : Vector3.zero;
            body.position = world;
            // The deck's velocity at that point plus his own walk, so that the physics does not
            // pull him back between frames. The vertical part comes from the deck only.
            body.linearVelocity = new Vector3(deckVel.x + vel.x, deckVel.y, deckVel.z + vel.z);
            body.useGravity = false;
            Grounded();
            if (!wandering)
            {
                // Facing the prey only on his own hull. Facing a target happens anywhere.
                if (deck == hull) FaceTheEnemy();
                TurnToTarget(dt);
            }
        }
        // Knocked back by a blow: up from the wheel, and moved like anyone on the deck
        // for a moment.
        internal void Knock()
        {
            if (!enabled || jumped) return;
            // For 0.5 s the helm code is skipped and he is moved like a deck hand.
            knockedUntil = Time.time + 0.5f;
            if (sitting) Sit(false);
            walkingToHelm = false;
            StopWandering();
        }
        private void StopWandering()
        {
            if (!wandering) return;
            wandering = false;
            // The AI is told to stop, or the last move direction would keep pushing him.
            if (character != null) character.SetMoveDir(Vector3.zero);
        }
        // Where the wheel is but he is not at it: over the planks to the wheel spot,
        // walking, or put there when the walk takes too long.
        private void UpdateHelmWalk()
        {
            if (grid == null || !grid.Ready || character == null || hull == null) { StopWandering(); return; }
            var want = hull.InverseTransformPoint(helmPoint != null ? helmPoint.position : hull.TransformPoint(helm));
            if (!walkingToHelm)
            {
                walkingToHelm = true; pathAt = 0;
                // The path is planned once per walk. A failed search means he heads straight for
                // the wheel.
                if (!grid.Path(local.x, local.z, want.x, want.z, path)) path.Clear();
                var dist = Mathf.Sqrt((want.x - local.x) * (want.x - local.x)
                                      + (want.z - local.z) * (want.z - local.z));
                // Three times the walking time, with room to spare.
                helmWalkUntil = Time.time + 3f * (dist + 2f) / Mathf.Max(0.5f, character.m_walkSpeed);
                SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " walks to the helm ("
                            + dist.ToString("0.0") + " m, " + path.Count + " steps on the planks).");
            }
            // If the walk times out, he is put straight on the wheel spot so that the helm is
            // never left empty.
            if (Time.time > helmWalkUntil) { local = new Vector3(want.x, local.y, want.z); StopWandering(); return; }
            while (pathAt < path.Count
                   && Mathf.Sqrt((path[pathAt].x - local.x) * (path[pathAt].x - local.x)
                                 + (path[pathAt].y - local.z) * (path[pathAt].y - local.z)) < 0.5f) pathAt++;
            // Once the path is used up, he aims at the wheel spot itself.
            var aim = pathAt < path.Count ? path[pathAt] : new Vector2(want.x, want.z);
            var step = new Vector3(aim.x - local.x, 0f, aim.y - local.z);
            // There: the walk is over.
            if (step.sqrMagnitude < 0.01f)
            {
                StopWandering(); return;
            }
            var dir = hull.TransformDirection(step);
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) return;
            wanderDir = dir.normalized;
            wandering = true;
            character.SetRun(false);
            character.SetMoveDir(wanderDir);
            character.SetLookDir(wanderDir, 0f);
        }
        // Turns him, a little each step, towards what his ship aims at, or else towards
        // his target.
        private void TurnToTarget(float dt)
        {
            if (character == null || corsair == null || mind == null || body == null || jumped) return;
            var target = mind.GetTargetCreature();
            // A ship's aim has priority over his own target.
            if (!corsair.ShipAim(out var aim))
            {
                if (target == null || target.IsDead()) return;
                aim = target.transform.position; // no aim of his own: he turns to his target
            }
            var look = aim - body.position;
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f) return;
            // He turns by at most the character's turn speed in degrees per second.
            body.rotation = Quaternion.RotateTowards(body.rotation,
                Quaternion.LookRotation(look.normalized, Vector3.up), character.m_turnSpeed * dt);
        }
        // A player standing where he would step, and nearer there than where he is now.
        private bool PlayerInTheWay(Vector3 to, Vector3 from)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                // Players more than 1.5 m above or below him are ignored; they are on another
                // level.
                if (p == null || Mathf.Abs(p.transform.position.y - to.y) > 1.5f) continue;
                var gap = (character != null ? character.GetRadius() : 0.5f) + p.GetRadius() + 0.1f;
                var ahead = p.transform.position - to; ahead.y = 0f;
                var now = p.transform.position - from; now.y = 0f;
                // He only stops when the step brings him closer to the player than he already is,
                // so he can always step away.
                if (ahead.magnitude < gap && ahead.magnitude < now.magnitude) return true;
            }
            return false;
        }
        // Pacing his post: along his stretch of rail or to a spot on the deck, resting
        // in between; a bowman or a mage walks a short stretch after each shot.
        private void UpdateWander()
        {
            // He can pace only on the rail or on a ready grid, and never while attacking.
            bool can = (OnRail || grid != null && grid.Ready) && character != null
                       && !character.IsDead() && !character.InAttack() && mind != null;
            // Only at his post or on the rail.
            bool armed = can && (place == Place.Post || OnRail);
            bool shooting = false;
            if (can && corsair != null && (corsair.Role == CorsairRole.Archer || corsair.Role == CorsairRole.Mage)
                && (place == Place.Post || place == Place.Brawl))
            {
                // With a target he walks only the stretch after a shot.
                var target = mind.GetTargetCreature();
                if (target != null && !target.IsDead())
                {
                    // A new shot (his own) starts a new stretch.
                    if (corsair.LastAction > shotSeen) { shotSeen = corsair.LastAction; leg = true; }
                    shooting = true;
                    // With a live target, a ranged man walks only during that one stretch.
                    armed = leg;
                }
                else { leg = false; armed = place == Place.Post || OnRail; }
            }
            if (!armed || Time.time < stillUntil) { StopWandering(); return; }
            if (wandering
                && (new Vector3(wanderTo.x - local.x, 0f, wanderTo.z - local.z).magnitude < 0.5f
                    || Time.time > wanderUntil))
            {
                StopWandering();
                if (shooting) { leg = false; return; }
                // Between wanders he rests 2 to 6 s. After a shot stretch he does not rest; he
                // aims again at once.
                restUntil = Time.time + UnityEngine.Random.Range(2f, 6f);
                return;
            }
            if (!wandering)
            {
                if (!shooting && Time.time < restUntil) return;
                float x, z;
                if (OnRail)
                {
                    // Back and forth between the ends of his stretch of rail.
                    var toward = towardRailEnd ? railEnd : seat;
                    // Within 0.8 m (0.64 squared) of one end, he turns back towards the other end.
                    if ((toward - local).sqrMagnitude < 0.64f) { towardRailEnd = !towardRailEnd; toward = towardRailEnd ? railEnd : seat; }
                    // He walks 1.6 m along the rail after a shot, otherwise up to 3 m.
                    var next = Vector3.MoveTowards(local, toward, shooting ? 1.6f : 3f);
                    x = next.x; z = next.z;
                }
                else if (!grid.RandomWalkableNear(local.x, local.z, 4f, out x, out z)
                         && !grid.RandomWalkable(out x, out z)) { StopWandering(); return; }
                wanderTo = new Vector3(x, local.y, z);
                var step = new Vector3(x - local.x, 0f, z - local.z);
                // The time allowed is twice the time needed, with a floor of 0.5 m/s, so a blocked
                // wander ends instead of hanging.
                wanderUntil = Time.time + 2f * step.magnitude / Mathf.Max(0.5f, character.m_walkSpeed);
                // A target within 0.1 m is not worth a walk; he waits for the next step.
                if (step.sqrMagnitude < 0.01f) return;
                if (shooting) SeaLog.Limited("sea.crew.leg", "pirates: " + Utils.GetPrefabName(gameObject)
                    + " walks a stretch of the deck (" + step.magnitude.ToString("0.0")
                    + " m) after his " + (corsair.Role == CorsairRole.Mage ? "cast" : "shot") + ", then aims again.");
            }
            var d = deck.TransformDirection(new Vector3(wanderTo.x - local.x, 0f, wanderTo.z - local.z));
            d.y = 0f;
            if (d.sqrMagnitude < 1e-4f) return;
            wanderDir = d.normalized;
            if (!wandering)
            {
                wandering = true;
                if (!wanderLogged)
                {
                    wanderLogged = true;
                    SeaLog.Info("pirates: " + Utils.GetPrefabName(gameObject) + " walks about the deck"
                               + " (on the ground " + character.IsOnGround()
                               + ", standing on the ship " + (character.GetStandingOnShip() != null) + ").");
                }
            }
            character.SetRun(false);
            character.SetMoveDir(wanderDir);
            character.SetLookDir(wanderDir, 0f);
        }
        // His own deck is a grid on the ship: where a step steps off it, it goes
        // only along it.
        private Vector3 Constrain(Vector3 from, Vector3 want)
        {
            // Without a grid there is nothing to hold him to.
            if (grid == null || !grid.Ready) return want;
            // At the helm, once the path is walked, the last step to the wheel is free.
            if (place == Place.Helm && pathAt >= path.Count) return want;
            if (grid.Walkable(want.x, want.z)) return want;
            // When he already stands off the grid he keeps his wish, so he can walk back on.
            if (!grid.Walkable(from.x, from.z)) return want;  // never stop him where he stands
            // He slides along one axis when the diagonal is blocked.
            if (grid.Walkable(want.x, from.z)) return new Vector3(want.x, from.y, from.z);
            if (grid.Walkable(from.x, want.z)) return new Vector3(from.x, from.y, want.z);
            return from;
        }
        private void AtHelm(float dt)
        {
            StopWandering();
            walkingToHelm = false;
            var want = helmPoint != null ? helmPoint.position : hull.TransformPoint(helm);
            var now = body.position;
            var flat = Mathf.Sqrt((now.x - want.x) * (now.x - want.x) + (now.z - want.z) * (now.z - want.z));
            bool faced = true;                   // at the wheel spot
            // Sitting allows 1 m of drift before he walks back; standing allows only 0.4 m.
            if (flat > (sitting ? 1.0f : 0.4f))
            {
                // He is carried to the wheel at 2.2 m/s and sits only once he arrives.
                now = Vector3.MoveTowards(now, want, 2.2f * dt); faced = false;
            }
            else now = want;
            body.position = now;
            // The hull's velocity at that point alone, so that the physics keeps pace with the
            // ship between frames.
            body.linearVelocity = hullBody != null ? hullBody.GetPointVelocity(now) : Vector3.zero;
            body.useGravity = false;
            Grounded();
            // At the ship's own wheel he faces the way the wheel spot does.
            if (faced && helmPoint != null)
            {
                body.rotation = helmPoint.rotation;
                transform.rotation = helmPoint.rotation;
                if (character != null) character.SetLookDir(SeaWater.Flat(helmPoint.forward), 0f);
            }
            Sit(faced);  // down at the wheel, where the walk got him
        }
        // With no target of his own he faces the prey his ship is after.
        private void FaceTheEnemy()
        {
            // Only while the AI is running, so that the seated helmsman keeps facing the way the
            // wheel does.
            if (character == null || mind == null || !mind.enabled || hull == null || jumped) return;
            if (mind.GetTargetCreature() != null) return;
            var ship = hull.GetComponent<PirateShip>();
            if (ship == null || !ship.PreyAt(out var other)) return;
            var look = other - body.position; look.y = 0f;
            // He does not turn when the prey is less than 1 m away.
            if (look.sqrMagnitude < 1f) return;
            character.SetLookDir(look.normalized, 0f);
        }
        private bool FightOn()
        {
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(hullId) : null;
            return zdo != null && zdo.GetInt(SeaNames.Key("fight"), 0) == 1;
        }
        // After the animation has moved him, he is put back where he belongs: on his
        // arc in a jump, at the wheel, or on his spot of the deck.
        private void LateUpdate()
        {
            // Only the owner corrects the position. The animation's root motion would otherwise
            // pull him off the planks.
            if (jumped || view == null || !view.IsValid() || !view.IsOwner()) return;
            // In mid-air, the arc overrides anything the animation did.
            if (airborne) { transform.position = LeapPoint(); return; }
            if (deck == null || !decided) return;
            // At the wheel, and only there while sitting, he is held to the wheel spot.
            if (place == Place.Helm && !wandering && Time.time >= knockedUntil)
            {
                if (sitting && helmPoint != null)
                {
                    transform.position = helmPoint.position;
                    transform.rotation = helmPoint.rotation;
                }
                return;
            }
            // Everyone else is held at his spot on the deck. While sitting but with no helm point,
            // he is left where he is.
            if (localSet) transform.position = deck.TransformPoint(local);
        }
        private void LetGo()
        {
            if (character != null) Held.Remove(character);
            if (zanim != null) HeldAnimations.Remove(zanim);
            if (sitting) Sit(false);
            enabled = false;
        }
        // The ship he was on is gone: he falls into the sea and is left to be a
        // monster, which is what he is.
        private void Free()
        {
            if (character != null) Held.Remove(character);
            if (zanim != null) HeldAnimations.Remove(zanim);
            // The AI and gravity are switched back on, so he swims and fights as an ordinary
            // monster.
            Sit(false);
            body.useGravity = true;
            view.GetZDO().Set(SeaNames.Key("seated"), 0);
            if (mind != null) mind.enabled = true;
            // Setting jumped stops Step for good.
            hull = null; hullBody = null; deck = null; deckBody = null; deckShip = null; jumped = true; airborne = false; wandering = false;
            view.GetZDO().Set(SeaNames.Key("off"), 1);
            CollideAgain();
            SeaLog.Info("pirates: the ship is gone, " + Utils.GetPrefabName(gameObject) + " is in the sea.");
        }
        // A boarder's time has come: first to the edge of his own deck facing the prey,
        // then across onto a walkable spot of the prey's deck near its middle.
        private bool TryJump()
        {
            var z = view.GetZDO();
            long at = z.GetLong(SeaNames.Key("boardAt"), 0);
            // The time is compared in network ticks, so that every client acts on the same
            // boarding moment.
            if (at == 0 || ZNet.instance == null || ZNet.instance.GetTime().Ticks < at) return false;
            var preyId = z.GetZDOID(SeaNames.Key("prey"));
            var to = preyId.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(preyId);
            var toShip = to != null ? to.GetComponent<Ship>() : null;
            // With no prey ship, or if he already stands on it, the boarding is called off.
            if (toShip == null || to.transform == deck) { z.Set(SeaNames.Key("boardAt"), 0L); onEdge = false; return false; }
            var toMap = DeckGrid.For(toShip, to.transform);
            if (toMap == null || !toMap.Ready)
            {
                z.Set(SeaNames.Key("boardAt"), 0L);
                // Without a map of the prey's deck there is nowhere to land, so the boarding is
                // called off instead of sending him into the sea.
                SeaLog.Warn("boarding: no deck map for " + Utils.GetPrefabName(to) + ": nobody jumps there.");
                return false;
            }
            // Not yet at the edge facing the prey: he goes there first, unless he is
            // already on his own rail on that side.
            if (!onEdge && deck != null && deckShip != null)
            {
                if (grid == null && !gridTried) { gridTried = true; grid = DeckGrid.For(deckShip, deck); }
                // The prey's side of his own deck, with x = 0 counted as starboard.
                var side = deck.InverseTransformPoint(to.transform.position).x >= 0f ? 1f : -1f;
                var here = deck.InverseTransformPoint(body.position);
                // A man already on his own rail on that side jumps straight across. Otherwise he
                // first jumps to a point on the gunwale level with him, or else amidships.
                if (!(OnRail && deck == hull && Mathf.Sign(here.x) == side)
                    && grid != null && grid.Ready
                    && (Gunwale.Point(deckShip, side, here.z, out var edge)
                        || Gunwale.Point(deckShip, side, 0f, out edge)))
                { BeginLeap(deckShip, grid, edge, Landing.Edge); return true; }
            }
            // A walkable spot near the middle of the prey's deck, or anywhere on it.
            if (!toMap.RandomWalkableNear(0f, 0f, 3.5f, out float lx, out float lz)
                && !toMap.RandomWalkable(out lx, out lz)) { z.Set(SeaNames.Key("boardAt"), 0L); return false; }
            // The boarding is spent now the jump is going.
            z.Set(SeaNames.Key("boardAt"), 0L);
            BeginLeap(toShip, toMap, new Vector3(lx, toMap.Height(lx, lz, 1f), lz), Landing.Deck);
            // "off" is set at once, so FirstAlive hands the wheel to someone still aboard.
            z.Set(SeaNames.Key("boarded"), 1);
            z.Set(SeaNames.Key("off"), 1);
            return true;
        }
        private void BeginLeap(Ship to, DeckGrid map, Vector3 target, Landing end)
        {
            leapShip = to; leapGrid = map; landing = end; onEdge = false;
            // The landing point is lifted by 3 cm, so that the feet do not start inside the
            // planks.
            leapToLocal = target + Vector3.up * 0.03f;
            leapFrom = deck;
            leapFromWorld = body.position;
            // The take-off point is kept in deck space, so that the start moves with his own ship
            // while he is in flight.
            leapFromLocal = deck != null ? deck.InverseTransformPoint(body.position) : Vector3.zero;
            var distance = to.transform.TransformPoint(leapToLocal) - body.position;
            distance.y = 0f;
            // The flight time is the flat distance divided by 6.5 m/s, kept between 0.55 s and 1.2
            // s. For example, 4 m gives about 0.62 s.
            leapTime = Mathf.Clamp(distance.magnitude / 6.5f, 0.55f, 1.2f);
            // In proportion to the length: a longer jump arches higher.
            leapHeight = Mathf.Clamp(1.35f + distance.magnitude * 0.08f, 1.35f, 2.4f);
            leapStart = Time.time;
            airborne = true;
            StopWandering();
            walkingToHelm = false;
            path.Clear();
            if (character != null) Held.Remove(character);
            if (sitting) Sit(false);
            if (zanim != null) zanim.SetTrigger("jump");
            // His mind is switched back on for the jump.
            if (mind != null) mind.enabled = true;
            // He faces the way he jumps.
            if (distance.sqrMagnitude > 0.01f && character != null)
                character.SetLookDir(distance.normalized, 0f);
            SeaLog.Info("boarding: " + Utils.GetPrefabName(gameObject) + " jumps " + distance.magnitude.ToString("0.0")
                + " m onto " + Utils.GetPrefabName(to.gameObject) + ".");
        }
        private Vector3 LeapPoint()
        {
            if (leapShip == null) return transform.position;
            var t = Mathf.Clamp01((Time.time - leapStart) / leapTime);
            var from = leapFrom != null ? leapFrom.TransformPoint(leapFromLocal) : leapFromWorld;
            var to = leapShip.transform.TransformPoint(leapToLocal);
            // The line is eased with smoothstep, and a parabola peaking at leapHeight when t = 0.5
            // is added: 4·h·0.5·0.5 = h.
            return Vector3.Lerp(from, to, t * t * (3f - 2f * t)) + Vector3.up * (4f * leapHeight * t * (1f - t));
        }
        private void Leap()
        {
            // With the target ship gone, the leap is abandoned. Without a deck to fall back on, he
            // goes into the sea.
            if (leapShip == null) { airborne = false; if (deck == null) Free(); return; }
            var now = LeapPoint();
            var shipBody = leapShip.GetComponent<Rigidbody>();
            // Him for the flight: this is what moves him.
            body.position = now;
            transform.position = now;
            body.linearVelocity = shipBody != null ? shipBody.GetPointVelocity(now) : Vector3.zero;
            body.useGravity = false;
            if (Time.time - leapStart < leapTime) return;
            airborne = false;
            // He lands on whatever deck he jumped to. "away" is true unless it is his own hull.
            deck = leapShip.transform; deckShip = leapShip; deckBody = shipBody; grid = leapGrid; gridTried = true; away = hull == null || deck != hull;
            // Back on his own hull, a rail slot keeps the rail; landing on the deck or at the edge
            // gives it up.
            if (!away && railEnd != Vector3.zero) view.GetZDO().Set(SeaNames.Key("leftRail"), landing != Landing.Slot);
            onEdge = landing == Landing.Edge;
            view.GetZDO().Set(SeaNames.Key("off"), away ? 1 : 0);
            // The landing cell: his spot on the new deck from here on.
            local = leapToLocal;
            localSet = true;
            // His place is decided again on the new deck on the next step.
            decided = false;
            SeaLog.Info("boarding: " + Utils.GetPrefabName(gameObject) + " landed on "
                        + (away ? "the deck of " + Utils.GetPrefabName(leapShip.gameObject) : "his own deck") + ".");
        }
        private bool FirstAlive()
        {
            var zdo = ZDOMan.instance.GetZDO(hullId);
            // Without the hull's ZDO, seat 0 takes the wheel.
            if (zdo == null) return index == 0;
            // Only the five seats before his own are checked. A living crew member in a lower seat
            // who has not left has priority.
            for (int i = 0; i < index && i < 5; i++)
            {
                var idz = zdo.GetZDOID(SeaNames.Key("crew" + i));
                if (idz.IsNone()) continue;
                var c = ZDOMan.instance.GetZDO(idz);
                if (c != null && c.GetFloat(ZDOVars.s_health, 1f) > 0f && c.GetInt(SeaNames.Key("off"), 0) != 1)
                    return false;
            }
            return true;
        }
        private void Sit(bool down)
        {
            // The ZDO and the animation change only on a real change, so the network is not
            // flooded.
            if (down == sitting) return;
            sitting = down;
            view.GetZDO().Set(SeaNames.Key("seated"), down ? 1 : 0);
            if (zanim != null) zanim.SetBool(helmAnimation, down);
        }
    }
