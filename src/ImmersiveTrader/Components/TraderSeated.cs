using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Keeps a trader on his seat. While the trade window is open with him, and for a moment after, he stands
    /// beside the seat instead, facing the player.
    /// </summary>
    public sealed class TraderSeated : MonoBehaviour
    {
        public TraderSeatMarker Seat;
        public float Pull;

        private ZSyncAnimation _animation;
        private float _next;
        private bool _standing;
        private float _sitAgainAt;

        private IEnumerator Start()
        {
            // The animation component is looked up before the yield, so SetSitting can use it as
            // soon as LateUpdate runs.
            _animation = GetComponent<ZSyncAnimation>();
            yield return null;                       // let the other components start first
            if (Seat == null) yield break;

            // Pushes the board the seat belongs to back, away from the way the seat faces, by Pull.
            if (Pull > 0f && Seat.Point != null)
            {
                Transform camp = Seat.transform;
                while (camp.parent != null && !camp.name.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal)) camp = camp.parent;
                Vector3 away = -Seat.Point.forward;
                // Only the horizontal part is used, so a tilted seat never lifts or sinks the
                // board.
                away.y = 0f;
                if (away.sqrMagnitude > 0.001f) camp.position += away.normalized * Pull;
            }

            // He does not collide with the pieces of his seat.
            Collider[] mine = GetComponentsInChildren<Collider>(true);
            foreach (Collider prop in Seat.GetComponentsInChildren<Collider>(true))
                foreach (Collider body in mine)
                    if (prop != null && body != null) Physics.IgnoreCollision(body, prop, true);
        }

        /// <summary>Whether he is standing beside his seat right now.</summary>
        internal bool Standing => _standing;

        /// <summary>
        /// Only seats whose prefab name holds one of these words let him stand up; on any other
        /// seat he stays seated even while trading.
        /// </summary>
        private bool CanStand => Seat != null && new[] { "chair", "bench", "throne", "stool" }.Any(w => Seat.Prefab.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        private void LateUpdate()
        {
            if (Seat == null || Seat.Point == null) return;
            ZNetView zView = GetComponent<ZNetView>();
            // Only the owner of the network object places him, so peers do not fight over his
            // position.
            if (zView != null && zView.IsValid() && !zView.IsOwner()) return;

            bool standing = CanStand && NativeTraderWindow.ActiveNpc == gameObject;
            // Each frame of trading pushes the sit-again time forward, so he sits again 1.5 s
            // after the window closes or moves to another trader.
            if (standing) _sitAgainAt = Time.time + 1.5f;
            if (standing || (_standing && Time.time < _sitAgainAt)) { StandBeside(); return; }
            // Clearing _next makes the sitting animation be set again on the very next seated
            // frame instead of up to 2 s later.
            if (_standing) { _standing = false; _next = 0f; }

            transform.SetPositionAndRotation(Seat.Point.position, Seat.Point.rotation);
            // The rigidbody is moved as well and its velocity zeroed, so nothing he was doing comes along with it.
            Rigidbody zBody = GetComponent<Rigidbody>();
            if (zBody != null) { zBody.position = Seat.Point.position; zBody.linearVelocity = Vector3.zero; }
            if (Time.time < _next || string.IsNullOrEmpty(Seat.Animation)) return;
            // The sitting flag is sent again every 2 s, so an animator that reset it picks it up
            // again.
            _next = Time.time + 2f;
            SetSitting(true);
        }

        private void SetSitting(bool on)
        {
            if (Seat == null || string.IsNullOrEmpty(Seat.Animation)) return;
            _animation?.SetBool(Seat.Animation, on);
            // Set it on every Animator under him as well.
            foreach (Component a in GetComponentsInChildren<Component>(true)
                     .Where(c => c != null && c.GetType().Name == "Animator"))
            {
                // Animator is found by type name and called through reflection; a failing call on
                // one animator is swallowed so the others still get the flag.
                MethodInfo m = a.GetType().GetMethod("SetBool", new[] { typeof(string), typeof(bool) });
                try { m?.Invoke(a, new object[] { Seat.Animation, on }); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Puts him just beside his seat, on the first surface below that is not part of the seat's board or of himself,
        /// facing the local player, and stops showing him as seated.
        /// </summary>
        private void StandBeside()
        {
            // The sitting flag is cleared once, on the first standing frame, not every frame.
            if (!_standing) { _standing = true; SetSitting(false); }
            Transform seat = Seat.Point;
            // In front of the seat for mokra_dzika, behind it for everyone else.
            Vector3 dir = GetComponent<TraderNpc>()?.TraderId == "mokra_dzika" ? seat.forward : -seat.forward;
            dir.y = 0f;
            // 0.85 m out from the seat point; if the seat faces straight up or down, world forward
            // is used instead.
            Vector3 spot = seat.position + (dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward) * 0.85f;
            Transform camp = Seat.transform;
            while (camp.parent != null && !camp.name.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal)) camp = camp.parent;
            // Hits are taken nearest first, from 1 m above the spot down to 2 m below it; the
            // first one not on the seat's board or on himself sets his height. With no such hit he
            // keeps the seat's height.
            foreach (RaycastHit hit in Physics.RaycastAll(spot + Vector3.up * 1f, Vector3.down, 3f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (!hit.collider.transform.IsChildOf(camp) && !hit.collider.transform.IsChildOf(transform)) { spot.y = hit.point.y; break; }
            // Facing the player, or the way the seat faces when there is none.
            Vector3 face = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position - spot : seat.forward;
            face.y = 0f;
            // When the player is right above the spot the facing is kept as it was, since
            // LookRotation needs a horizontal direction.
            transform.SetPositionAndRotation(spot, face.sqrMagnitude > 0.001f ? Quaternion.LookRotation(face) : transform.rotation);
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null) { body.position = spot; body.linearVelocity = Vector3.zero; }
        }
    }
}
