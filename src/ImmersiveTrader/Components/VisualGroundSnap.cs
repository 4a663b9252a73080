using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// A dropped item whose visual does not start at its pivot: once it lies still, its visual is moved so the
    /// visual's own lowest point (<see cref="VisualBottomLocal"/>, in the item's frame) rests on the ground below.
    /// </summary>
    public sealed class VisualGroundSnap : MonoBehaviour
    {
        public string VisualName = string.Empty;
        public float VisualBottomLocal;

        private Transform _visual;
        private Rigidbody _body;
        private float _next;

        private void Start()
        {
            _visual = string.IsNullOrEmpty(VisualName) ? null : transform.Find(VisualName);
            _body = GetComponent<Rigidbody>();
        }

        private void Update()
        {
            if (_visual == null || Time.time < _next) return;
            _next = Time.time + 0.5f;
            // Only a resting item is settled; a falling one lands first.
            if (_body != null && !_body.isKinematic && _body.velocity.sqrMagnitude > 0.01f) return;
            float bottom = transform.position.y + VisualBottomLocal * transform.lossyScale.y;
            Vector3? ground = TraderLocationAnchor.SupportBelow(new Vector3(transform.position.x, bottom + 0.3f, transform.position.z), 1f);
            if (ground == null) return;
            float gap = bottom - ground.Value.y;
            if (Mathf.Abs(gap) < 0.01f) return;
            _visual.position -= Vector3.up * gap;
            VisualBottomLocal -= gap / Mathf.Max(0.0001f, transform.lossyScale.y);
            enabled = false;
        }
    }
}
