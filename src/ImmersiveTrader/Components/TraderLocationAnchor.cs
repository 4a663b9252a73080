using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// The trader's spot in his camp: keeps the camp's NPC (<c>ImmersiveTrader_NPC_&lt;id&gt;</c>) standing or seated
    /// there, moved by the camp blueprint through <see cref="RefreshHome"/>.
    /// </summary>
    public sealed class TraderLocationAnchor : MonoBehaviour
    {
        public string TraderId = string.Empty;
        public bool FindFloor;
        public bool Indoor;
        public string SeatPrefab = string.Empty;
        public float SeatPull;

        // Comfort of a trader house for a sheltered player, and how near its trader that counts.
        internal const int IndoorComfort = 2;
        internal const float IndoorReach = 12f;
        private const float AdoptReach = 40f;

        private static readonly List<TraderLocationAnchor> Active = new List<TraderLocationAnchor>();
        private GameObject _npc;
        private bool _ownsNpc;
        private float _nextCheck;

        private void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }
        private void OnDisable() => Active.Remove(this);

        private void OnDestroy()
        {
            if (_npc == null || !_ownsNpc) return;
            var view = _npc.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null) { if (!view.IsOwner()) view.ClaimOwnership(); ZNetScene.instance.Destroy(_npc); }
            else Destroy(_npc);
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 2f;
            if (_npc != null || ZNetScene.instance == null || MultiplayerNetwork.IsDedicatedServer) return;
            // A trader already standing at the camp (another player's copy) is adopted.
            foreach (var standing in FindObjectsByType<TraderNpc>(FindObjectsSortMode.None))
                if (standing != null && standing.TraderId == TraderId && Utils.DistanceXZ(standing.transform.position, transform.position) <= AdoptReach)
                { _npc = standing.gameObject; _ownsNpc = false; return; }
            var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(CampLocations.NpcPrefix + TraderId);
            if (prefab == null) return;
            // The copy is not saved with the world: the camp brings its trader each time it loads.
            bool was = prefab.activeSelf;
            prefab.SetActive(false);
            _npc = Instantiate(prefab, transform.position, transform.rotation);
            prefab.SetActive(was);
            var view = _npc.GetComponent<ZNetView>();
            if (view != null) view.m_persistent = false;
            _ownsNpc = true;
            RefreshHome();
            _npc.SetActive(true);
        }

        /// <summary>The trader goes to this spot: on the floor found here, or on his seat.</summary>
        public void RefreshHome()
        {
            if (_npc == null) return;
            Vector3 home = transform.position;
            if (FindFloor && SupportBelow(home + Vector3.up * 2f, 6f) is Vector3 floor) home.y = floor.y;
            _npc.transform.SetPositionAndRotation(home, transform.rotation);
            // Only a trader with a seat sits.
            var seated = _npc.GetComponent<TraderSeated>();
            if (seated == null && !string.IsNullOrEmpty(SeatPrefab)) seated = _npc.AddComponent<TraderSeated>();
            if (seated != null && !string.IsNullOrEmpty(SeatPrefab))
            {
                seated.Seat = transform.root.GetComponentsInChildren<TraderSeatMarker>(true)
                    .Where(m => m.Prefab == SeatPrefab)
                    .OrderBy(m => (m.transform.position - home).sqrMagnitude).FirstOrDefault();
                seated.Pull = SeatPull;
            }
            _npc.GetComponent<TroldadStroll>()?.SetHomePosition(home);
            _npc.GetComponent<NpcStayOnLand>()?.SetHome(home);
        }

        /// <summary>The highest surface point under a point within <paramref name="drop"/> metres, or null.</summary>
        public static Vector3? SupportBelow(Vector3 at, float drop)
        {
            float? best = null;
            foreach (var hit in Physics.RaycastAll(at + Vector3.up * 0.5f, Vector3.down, drop + 0.5f))
                if (hit.collider != null && !hit.collider.isTrigger && hit.collider.attachedRigidbody == null && (best == null || hit.point.y > best))
                    best = hit.point.y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground) && ground <= at.y + 0.5f && ground >= at.y - drop && (best == null || ground > best))
                best = ground;
            return best is float y ? new Vector3(at.x, y, at.z) : (Vector3?)null;
        }

        /// <summary>The trader whose spot is nearest to a point, within a range; null if none.</summary>
        internal static string NearestTraderId(Vector3 point, float range)
        {
            return Active.Where(a => a != null && Vector3.Distance(a.transform.position, point) <= range)
                .OrderBy(a => (a.transform.position - point).sqrMagnitude).Select(a => a.TraderId).FirstOrDefault();
        }

        /// <summary>The comfort of a trader house at a point: 0 where no indoor trader is near.</summary>
        internal static int IndoorComfortAt(Vector3 point) => PlayerNearIndoorTrader(point) ? IndoorComfort : 0;

        internal static bool PlayerNearIndoorTrader(Vector3 point) =>
            Active.Any(a => a != null && a.Indoor && Vector3.Distance(a.transform.position, point) <= IndoorReach);
    }
}
