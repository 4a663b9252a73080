using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Keeps a trader NPC on dry land at his home: put back home when he drifts away (with <see cref="HoldAtHome"/>)
    /// or ends up in the water.
    /// </summary>
    public sealed class NpcStayOnLand : MonoBehaviour
    {
        public bool HoldAtHome;
        private Vector3 _home;
        private bool _hasHome;
        private float _next;

        public void SetHome(Vector3 home) { _home = home; _hasHome = true; }

        private void Update()
        {
            if (!_hasHome || Time.time < _next) return;
            _next = Time.time + 1f;
            var view = GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner()) return;
            Vector3 at = transform.position;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
            bool drifted = HoldAtHome && Utils.DistanceXZ(at, _home) > 0.5f;
            if (drifted || at.y < water - 0.3f) transform.position = _home;
        }
    }
}
