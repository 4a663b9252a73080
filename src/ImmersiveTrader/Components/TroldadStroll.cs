using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    ///     Lets the Troldad *stroll* around his hideout rather than stand fixed
    ///     at it.
    ///     <para>
    ///     Like <see cref="TraderNpcIdle" /> it is a plain
    ///     <see cref="MonoBehaviour" /> on the NPC shell, so the game's AI never sees
    ///     him. It drives the transform directly:
    ///     </para>
    ///     <list type="bullet">
    ///         <item>
    ///             Roam a short distance from the fixed home point, pausing at
    ///             each spot.
    ///         </item>
    ///         <item>
    ///             Stand still while a player is within <see cref="StopNearPlayer" />
    ///             (<see cref="Player.GetClosestPlayer" />) or while the trade
    ///             window is open on him.
    ///         </item>
    ///         <item>
    ///             Bounce off anything solid found by a capsule cast: after being
    ///             blocked for a while, choose a different way, and after several
    ///             of those in a row head back toward the middle of the hideout.
    ///         </item>
    ///     </list>
    ///     Only the owner of this prefab's view drives this.
    /// </summary>
    public sealed class TroldadStroll : MonoBehaviour
    {
        /// <summary>
        /// Pauses at a reached waypoint last a random 3 to 8 seconds, drawn with Random.Range.
        /// </summary>
        internal const float CampRange = 6f;

        /// <summary>He stands still while a player is within this distance.</summary>
        internal const float StopNearPlayer = 4.5f;

        internal const float PauseMin = 3f;

        internal const float PauseMax = 8f;


        /// <summary>Beyond this flat distance from home he walks straight back in.</summary>
        private const float MaxRange = 5.5f;

        /// <summary>Beyond this distance from home he is put back next to it at once.</summary>
        private const float HardRadius = 40f;

        /// <summary>Height above his feet where the obstacle cast starts; also the reach when walking back in.</summary>
        private const float Step = 0.6f;

        /// <summary>How far below a step the ground may lie for it to still carry him.</summary>
        private const float Drop = 1.6f;

        /// <summary>
        /// Seconds between the HardRadius checks, so a far position can last up to this long before
        /// he is put back.
        /// </summary>
        private const float CheckEvery = 2f;

        /// <summary>
        /// Seconds of blocked time, added up over frames, before he gives up on the waypoint. A
        /// successful step, an open trade window or a nearby player resets it.
        /// </summary>
        private const float StuckAfter = 2.5f;

        /// <summary>
        /// Give-ups in a row before he spends 4 seconds heading toward the middle.
        /// </summary>
        private const int StuckBeforeToCenter = 3;

        /// <summary>
        /// Bearings tried per pick. The step grows 0.7, 0.9, 1.1 radians and so on, so 14 tries
        /// sweep 28 radians, about four and a half turns.
        /// </summary>
        private const int Candidates = 14;

        /// <summary>
        /// A waypoint not reached within this many seconds is replaced.
        /// </summary>
        private const float RingTimeout = 16f;

        /// <summary>
        /// The fallback of walking home gets a shorter time limit than a ring spot.
        /// </summary>
        private const float CenterTimeout = 8f;

        /// <summary>Captured from the Troll prefab in Awake; these are only guessed defaults until then.</summary>
        private float _speed = 3f;

        /// <summary>
        /// Degrees per second, applied per frame as _turnSpeed * dt.
        /// </summary>
        private float _turnSpeed = 100f;

        /// <summary>
        ///     Keeps its guess if the Troll prefab wasn't available when this
        ///     component woke, rather than stalling him outright.
        /// </summary>
        private float _moveAngle = 10f;

        /// <summary>
        /// Shared by every instance and built once; zero means not built yet.
        /// </summary>
        private static int _solid;

        /// <summary>
        /// Either +1 or -1, the sign of the bearing step in NextWaypoint; Blocked flips it.
        /// </summary>
        private float _dir = -1f;

        private float _pauseUntil;
        private float _stuckFor;
        private int _stuckCount;

        private Vector3 _waypoint;

        // Timing / state.
        private bool _hasWaypoint;
        private float _waypointTimeout;
        private float _headCentreUntil;
        private float _nextCheck;

        private CapsuleCollider _body; // the shell's body capsule -- the obstacle cast reuses its size.
        private bool _homeSet;

        // The home point; captured from the transform in Awake unless
        // SetHomePosition pinned it already.
        private Vector3 _home;
        private ZNetView _view;

        /// <summary>
        /// Called before Awake, this wins over the spawn position; called later, it replaces the
        /// home.
        /// </summary>
        public void SetHomePosition(Vector3 home)
        {
            _home = home;
            _homeSet = true;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<CapsuleCollider>();
            if (!_homeSet)
            {
                // No one pinned it; Update is not running yet, so the
                // transform cannot have moved.
                _home = transform.position;
                _homeSet = true;
            }

            // The layers he treats as solid.
            if (_solid == 0)
            {
                _solid = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece",
                    "character", "character_net", "vehicle");
            }

            var troll = PrefabManager.Instance.GetPrefab("Troll");
            var m = troll != null ? troll.GetComponent<Character>() : null;
            if (m != null)
            {
                _speed = m.m_speed;
                _turnSpeed = m.m_turnSpeed;
            }

            var ai = troll != null ? troll.GetComponent<BaseAI>() : null;
            if (ai != null)
            {
                // The floor of 1 keeps Walk's division by _moveAngle away from zero.
                _moveAngle = Mathf.Max(1f, ai.m_moveMinAngle);
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        // The ground under x,z, from ZoneSystem rather than the physics world.
        private static float Ground(Vector3 p)
        {
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
        }

        // One stroll step per frame: snap back if far away, stand still while
        // trading or near a player, walk back in when past MaxRange, otherwise
        // pause or walk to the current waypoint.
        private void Update()
        {
            // Without a view he runs on every client; with one, only the owner moves him.
            if (_view != null)
            {
                if (!_view.IsValid() || !_view.IsOwner())
                {
                    return;
                }
            }

            var dt = Time.deltaTime;
            if (dt <= 0f || ZoneSystem.instance == null)
            {
                return; // not simulating yet
            }

            // Every couple of seconds, put him back next to home if he has
            // ended up far away from it.
            var pos = transform.position;
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckEvery;
                // Uses full 3D distance, unlike MaxRange, which ignores height.
                if (Vector3.Distance(pos, _home) > HardRadius)
                {
                    // The offset lies about 2.2 m from home on the flat, well inside MaxRange, and
                    // 0.2 m higher.
                    transform.position = _home + new Vector3(1.8f, 0.2f, 1.2f);
                    _hasWaypoint = false;
                    return;
                }
            }

            // Stands still while the trade window is open on him, and while a
            // player is in reach.
            var active = NativeTraderWindow.ActiveNpc;
            if (active != null && (active == gameObject || active.transform.IsChildOf(transform)))
            {
                // Clearing this keeps blocked time from before he stopped from carrying over.
                _stuckFor = 0f;
                return;
            }

            if (Player.GetClosestPlayer(pos, StopNearPlayer) != null)
            {
                _stuckFor = 0f;
                return;
            }

            var away = Flat(pos) - Flat(_home);
            // This runs before the pause check, so a pause never holds him outside MaxRange.
            if (away.magnitude > MaxRange)
            {
                // 3.85 is 0.7 × MaxRange, on his current bearing. He leaves this branch once back
                // under 5.5 m, long before reaching the point.
                var toward = _home + away.normalized * 3.85f;
                _hasWaypoint = false;
                Walk(toward, Step, dt);
                return;
            }

            if (Time.time < _pauseUntil)
            {
                return;
            }

            if (Time.time < _headCentreUntil)
            {
                // 1.375 is 0.25 × MaxRange. At home, away is zero and normalized gives zero, so
                // the point is home itself.
                var half = _home + away.normalized * 1.375f;
                _hasWaypoint = false;
                Walk(half, 0.8f, dt);
                return;
            }

            if (!_hasWaypoint || Time.time > _waypointTimeout)
            {
                NextWaypoint(away);
            }

            if (Walk(_waypoint, 1f, dt))
            {
                _hasWaypoint = false;
                _pauseUntil = Time.time + Random.Range(PauseMin, PauseMax);
            }
        }

        // Turn toward `point` at the troll's turn speed and step along his
        // facing at the troll's speed, scaled down the further he faces away
        // from the way to go; outside the `moveMinAngle` cone he only turns.
        // The step lands on the surface found by TraderLocationAnchor.SupportBelow
        // within `Drop`; no surface or an obstacle ahead counts as blocked.
        // True once within `reach` of the destination.
        private bool Walk(Vector3 point, float reach, float dt)
        {
            var from = transform.position;
            var toward = Flat(point) - Flat(from);
            // Only the flat distance counts, so a height difference never stops arrival.
            if (toward.magnitude < reach)
            {
                return true;
            }

            var dir = toward.normalized;
            var want = Quaternion.LookRotation(dir);
            transform.rotation =
                Quaternion.RotateTowards(transform.rotation, want, _turnSpeed * dt);

            // 1 when facing the way he is about to go, 0 at the edge of the
            // forward cone (and behind it).
            var face = 1f - Mathf.Clamp01(Vector3.Angle(Flat(transform.forward), dir) / _moveAngle);
            if (face <= 0f)
            {
                return false;
            }

            // Advance a little along the way he is actually facing.
            var forward = Flat(transform.forward).normalized;
            var step = _speed * face * dt;
            // He steps along his actual facing, not dir, so turning and walking blend into a
            // curve.
            var moved = from + forward * step;

            var ground = TraderLocationAnchor.SupportBelow(moved, Drop);
            if (!ground.HasValue)
            {
                Blocked(); // no ground here at all
                return false;
            }

            if (Something(from, forward, step))
            {
                Blocked();
                return false;
            }

            moved.y = ground.Value.y;
            transform.position = moved;
            _stuckFor = 0f;
            // This is false even after a step, because arrival is only detected at the start of
            // the next call.
            return false;
        }

        /// <summary>
        ///     Whether a capsule the size of his body, lifted by <see cref="Step" />
        ///     above <paramref name="charFeet" />, hits anything solid within
        ///     <paramref name="distance" /> along <paramref name="forward" />,
        ///     skipping triggers, this shell's own colliders, terrain and item drops.
        /// </summary>
        private bool Something(Vector3 charFeet, Vector3 forward, float distance)
        {
            var r = _body != null ? _body.radius : 0.42f;
            var height = _body != null ? _body.height : 2.78f;
            // With r 0.42 and height 2.78, the capsule runs from 1.02 m to 2.36 m above his feet.
            // The Max keeps the top from dropping below the bottom on a short body.
            var bottom = charFeet + Vector3.up * (Step + r);
            var top = charFeet + Vector3.up * Mathf.Max(Step + r, height - r);
            foreach (var hit in Physics.CapsuleCastAll(
                         bottom, top, r, forward, distance + 0.1f, _solid, QueryTriggerInteraction.Ignore))
            {
                // Unity reports colliders already overlapping the capsule at the start with
                // distance 0 and point zero. Those do not count as ahead of him.
                if (hit.distance <= 0f && hit.point == Vector3.zero)
                {
                    continue;
                }

                var col = hit.collider;
                if (col == null || col.transform.IsChildOf(transform)) // this shell's own collider
                {
                    continue;
                }

                // Ground is judged by SupportBelow in Walk, so terrain must not also block the
                // cast.
                if (col.GetComponentInParent<Heightmap>() != null ||
                    col.GetComponentInParent<ItemDrop>() != null)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        ///     The bounce-off-something behaviour for a step in Walk that has no
        ///     ground or hits something: once blocked long enough, give up on the
        ///     waypoint, turn the other way round for the next one, and after a
        ///     few of those head back toward the middle of the hideout instead.
        /// </summary>
        private void Blocked()
        {
            // Grows by one frame per blocked step; a successful step in Walk sets it back to zero.
            _stuckFor += Time.deltaTime;
            if (_stuckFor < StuckAfter)
            {
                return;
            }

            _stuckFor = 0f;
            _stuckCount++;
            _dir = -_dir; // try the other way round next time
            _hasWaypoint = false;
            // A short pause before the next waypoint is picked.
            _pauseUntil = Time.time + 0.4f;
            if (_stuckCount >= StuckBeforeToCenter)
            {
                _headCentreUntil = Time.time + 4f;
                _stuckCount = 0;
            }
        }

        // Pick the next spot around home: a radius from a slow perlin wander,
        // and a bearing stepped on from his current one, so consecutive
        // waypoints curve the same way.
        private void NextWaypoint(Vector3 away)
        {
            // Within 0.1 m of home the bearing from home is meaningless, so a random one is used.
            var bearing = away.sqrMagnitude < 0.01f
                ? Random.value * Mathf.PI * 2f
                : Mathf.Atan2(away.z, away.x); // his current bearing from home
            // Radius is 0.55 to 0.85 × 5.5, that is 3.0 to 4.7 m, always inside MaxRange. The
            // noise moves at 0.05 per second, so the radius drifts slowly.
            var wander = Mathf.Lerp(
                0.55f, 0.85f,
                Mathf.PerlinNoise(Time.time * 0.05f, 3.7f)) * MaxRange;
            var seaLevel = ZoneSystem.instance.m_waterLevel;
            for (var tries = 0; tries < Candidates; tries++)
            {
                bearing += _dir * (0.7f + tries * 0.2f);
                var spot = _home + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * wander;
                var ground = Ground(spot);
                // Refuse a spot that would have him wade into the water, or
                // one with a surface standing 0.3 m or more above the ground.
                if (ground < seaLevel + 0.8f)
                {
                    continue;
                }

                var drop = TraderNoticeBoard.SurfaceBelow(
                               new Vector3(spot.x, ground, spot.z), ground + 8f, transform) - ground;
                if (drop >= 0.3f)
                {
                    continue;
                }

                _waypoint = new Vector3(spot.x, ground, spot.z);
                _hasWaypoint = true;
                _waypointTimeout = Time.time + RingTimeout;
                return;
            }

            // If all 14 candidates fail, home is the waypoint.
            _waypoint = _home; // nothing better was found: turn back
            _hasWaypoint = true;
            _waypointTimeout = Time.time + CenterTimeout;
        }
    }
}
