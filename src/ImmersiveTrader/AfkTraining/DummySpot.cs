using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    // Puts a training dummy down beside the campfire of a trader's camp.
    public sealed class DummySpot : MonoBehaviour
    {
        public string TraderId = string.Empty;

        // True while the spot is the default one; a saved place sets it to false.
        public bool IsDefault;

        internal const string KeyTrader = "it_dummy_trader";

        /// <summary>
        /// Every enabled spot, used to find the camp nearest to a point.
        /// </summary>
        private static readonly List<DummySpot> Active = new List<DummySpot>();

        private GameObject _dummy;
        private bool _owned;

        private void OnEnable()
        {
            _enabledAt = Time.time;
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }

            // Only that one trader's camp gets the ground heap.
            if (TraderId != "mokra_dzika")
            {
                return;
            }
            // Her camp gets a heap of ground once, when there is none yet.
            var bed = MokraGround.Of(gameObject);
            if (bed.Empty)
            {
                bed.Heap(Vector3.zero, 1.5f);
            }
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        // The nearest camp spot within range.
        internal static DummySpot Nearest(Vector3 point, float range)
        {
            // Sorted nearest first, so the first one within range is also the nearest.
            return Active
                .Where(c => c != null)
                .OrderBy(c => (c.transform.position - point).sqrMagnitude)
                .FirstOrDefault(c => Vector3.Distance(c.transform.position, point) <= range);
        }

        private bool _groundReady;
        private float _enabledAt;

        private float _nextCheck;

        /// <summary>
        /// At most three dummies are made within a 60 s window; a fourth attempt pauses making for
        /// 300 s.
        /// </summary>
        private const int MadeLimit = 3;
        private const float MadeWindow = 60f;
        private const float MadePause = 300f;
        private int _made;
        private float _madeSince;
        private float _pausedUntil;

        private System.Collections.IEnumerator Start()
        {
            // The dedicated server does not make dummies, so it never waits for the ground.
            if (MultiplayerNetwork.IsDedicatedServer)
            {
                yield break;
            }
            yield return CampGroundPad.WaitForGround(transform);
            _groundReady = true;
        }

        // Moves the spot; a dummy made here is taken away and put down afresh at the new place on the next check.
        internal void Relocate(Vector3 localPosition, float rotationY)
        {
            IsDefault = false;
            transform.localPosition = localPosition;
            transform.localRotation = Quaternion.Euler(0f, rotationY, 0f);
            // Only a dummy this spot made itself is taken away; one found lying there is left
            // alone.
            if (_owned)
            {
                Remove();
            }
            // Resetting the timers lets the next Update check and make the dummy again straight
            // away.
            _nextCheck = 0f;
            _made = 0;
            _pausedUntil = 0f;
        }

        private void Update()
        {
            if (Time.time < _nextCheck)
            {
                return;
            }
            // Checks run at most every 2 s.
            _nextCheck = Time.time + 2f;
            if (MultiplayerNetwork.IsDedicatedServer || string.IsNullOrEmpty(TraderId) || !_groundReady)
            {
                return;
            }
            if (!DummyConfig.Enabled.Value)
            {
                Remove();
                return;
            }
            if (_dummy == null)
            {
                // A dummy that has been destroyed elsewhere clears ownership before a new one is
                // looked for.
                _owned = false;
                Ensure();
                return;
            }
            ResolveDuplicates();
        }

        private System.Collections.Generic.IEnumerable<DummyUse> Mine()
        {
            // Dummies of this trader closer than 3 m to the spot count as this spot's own; at the default
            // spot, which may look up to 8 m out, closer than 8 m plus 3 m across the ground.
            return DummyUse.All.Where(d => d.TraderId == TraderId && (IsDefault
                ? Vector2.Distance(new Vector2(d.transform.position.x, d.transform.position.z),
                    new Vector2(transform.position.x, transform.position.z)) < 8f + 3f
                : Vector3.Distance(d.transform.position, transform.position) < 3f));
        }

        // The spot is set on the ground; at the default spot a steep drop makes it look around in rings up to 8 m
        // for ground closer to the spot's own height.
        private Vector3 StandAt()
        {
            var at = transform.position;
            float groundY = at.y;
            at.y = TraderNoticeBoard.SurfaceBelow(at, groundY + 1.5f, transform) + 0.05f;
            // A saved place, or a drop of 2.5 m or less, is used as it is.
            if (!IsDefault || Mathf.Abs(at.y - groundY) <= 2.5f)
            {
                return at;
            }
            var best = at;
            float bestDrop = Mathf.Abs(at.y - groundY);
            // Rings of radius 2, 4, 6 and 8 m, 8 points each, 45 degrees apart; the first point
            // within 1.2 m of the spot's height wins, else the point with the smallest drop.
            for (float radius = 2f; radius <= 8f; radius += 2f)
            {
                for (int k = 0; k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    var alt = new Vector3(at.x + Mathf.Cos(a) * radius, groundY,
                        at.z + Mathf.Sin(a) * radius);
                    alt.y = TraderNoticeBoard.SurfaceBelow(alt, groundY + 1.5f, transform) + 0.05f;
                    float d = Mathf.Abs(alt.y - groundY);
                    if (d < bestDrop)
                    {
                        best = alt;
                        bestDrop = d;
                    }
                    if (d <= 1.2f)
                    {
                        return alt;
                    }
                }
            }
            return best;
        }

        private void Ensure()
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null
                || !ZNetScene.instance.IsAreaReady(transform.position) || Time.time - _enabledAt < 4f)
            {
                return;
            }
            var existing = Mine().FirstOrDefault();
            if (existing != null)
            {
                _dummy = existing.gameObject;
                _owned = false;
                return;
            }

            var prefab = ZNetScene.instance.GetPrefab(DummyPrefab.Name);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Dummy " + TraderId + ": prefab " + DummyPrefab.Name + " is missing.");
                // A missing prefab is checked again only after 30 s instead of every 2 s.
                _nextCheck = Time.time + 30f;
                return;
            }
            if (Time.time < _pausedUntil)
            {
                return;
            }
            // A dummy that keeps vanishing right after it was made is not made again for a while.
            if (Time.time - _madeSince > MadeWindow)
            {
                _madeSince = Time.time;
                _made = 0;
            }
            if (_made >= MadeLimit)
            {
                _pausedUntil = Time.time + MadePause;
                _made = 0;
                Plugin.Log.LogWarning($"Dummy {TraderId}: made {MadeLimit} times within a minute and gone again each time "
                    + $"(another mod removing it?), not made again for {MadePause / 60f:0} minutes.");
                return;
            }
            _made++;
            var spot = StandAt();
            // Inactive prefab: no Start while it is still being positioned.
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject placed;
            try
            {
                placed = Object.Instantiate(prefab, spot, transform.rotation);
            }
            finally
            {
                prefab.SetActive(wasActive);
            }
            var nview = placed.GetComponent<ZNetView>();
            if (nview != null)
            {
                // Not persistent, so the made dummy is not saved with the world and camps make it
                // again on load.
                nview.m_persistent = false;
            }
            placed.SetActive(true);
            var nviewC = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (nviewC != null)
            {
                // The trader id goes into the ZDO so every peer sees which trader the dummy
                // belongs to.
                nviewC.Set(KeyTrader, TraderId);
            }
            _dummy = placed;
            _owned = true;
            Plugin.Log.LogDebug($"Dummy {TraderId}: stands at {spot.x:0.0}, {spot.y:0.0}, {spot.z:0.0}.");
        }

        // Several dummies of one trader at this spot: the one with the lowest id is kept, one made here is taken away.
        private void ResolveDuplicates()
        {
            GameObject best = null;
            ZDOID bestId = ZDOID.None;
            foreach (var d in Mine())
            {
                var id = d.Id;
                // Dummies without a network id are left out of the comparison.
                if (id == ZDOID.None)
                {
                    continue;
                }
                // UserID first, then ID, so every client picks the same dummy to keep.
                if (best == null || id.UserID < bestId.UserID
                    || (id.UserID == bestId.UserID && id.ID < bestId.ID))
                {
                    best = d.gameObject;
                    bestId = id;
                }
            }
            if (best == null || best == _dummy)
            {
                return;
            }
            // Only a dummy made here is erased; a foreign duplicate is merely adopted.
            if (_owned)
            {
                Plugin.Log.LogInfo($"Dummy {TraderId}: a duplicate was removed, keeping {bestId}.");
                Erase(_dummy);
            }
            _dummy = best;
            _owned = false;
        }

        private void Remove()
        {
            if (_owned)
            {
                Erase(_dummy);
            }
            _dummy = null;
            _owned = false;
        }

        private static void Erase(GameObject obj)
        {
            if (obj == null)
            {
                return;
            }
            var nview = obj.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && ZNetScene.instance != null)
            {
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(obj);
            }
            else
            {
                Object.Destroy(obj);
            }
        }

        /// <summary>
        /// A spot that goes away takes the dummy it made with it.
        /// </summary>
        private void OnDestroy()
        {
            if (MultiplayerNetwork.IsDedicatedServer)
            {
                return;
            }
            if (_owned)
            {
                Erase(_dummy);
            }
            _dummy = null;
        }
    }
}
