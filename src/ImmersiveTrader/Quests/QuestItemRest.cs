using System.Linq;
using UnityEngine;
using ObriNia.Dungeons;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Lets a quest item that came to rest hanging a little above the ground down onto it,
    /// at most twice, and makes its body kinematic once it has stayed still for two reads.
    /// In the air, under a dvergr workshop or in a cave, no ground is found, so there it
    /// stays.
    /// </summary>
    internal sealed class QuestItemRest : MonoBehaviour
    {
        private bool has;
        private int letDown;
        private float next;
        private Vector3 last;
        private Rigidbody body;

        private void Start()
        {
            body   = GetComponent<Rigidbody>();
            next   = Time.time + 1.2f;
        }
        private void Freeze()
        {
            if (body && !body.isKinematic && !GetComponent<Floating>()
                     && gameObject.layer != LayerMask.NameToLayer("item")) body.isKinematic = true;
        }
        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.7f;
            // still falling: not at rest, and not seen standing still for two reads running
            if (body != null && !body.IsSleeping()
                && body.linearVelocity.sqrMagnitude >= 0.0004f) return;
            // A second read at the same place, within a millionth of a square metre, counts as
            // standing still; only then is the body made kinematic.
            if (has && (transform.position - last).sqrMagnitude < 0.000001f) { Freeze(); return; }
            last = transform.position; has = true;
            // At most two let-downs, so an item that keeps reading a gap is not lowered step by
            // step through the ground.
            if (letDown >= 2) return;
            // the lowest visible part; the ground is looked for under that part, not at the centre
            float low = float.MaxValue;
            Vector3 under = transform.position;
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Shader sh = r.sharedMaterial ? r.sharedMaterial.shader : null;
                if (sh && (sh.name == "Sprites/Default" || sh.name.StartsWith("UI/"))) continue;
                if (r.GetComponentInParent<FxRig>()) continue;
                // The centre of the renderer with the lowest bottom is kept, so the ray goes down
                // under the part that will touch.
                if (r.bounds.min.y < low) { low = r.bounds.min.y; under = r.bounds.center; }
            }
            if (low == float.MaxValue) return;
            int Mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "Default_small");
            float ground = float.NaN;
            // from just above the lowest part, with no trigger queries
            foreach (RaycastHit h in Physics.RaycastAll(
                         new Vector3(under.x, low + 0.3f, under.z), Vector3.down, 1.2f, Mask,
                         QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // Hits on the item's own colliders or on a creature are skipped; the nearest other
                // hit is taken as the ground.
                if (h.collider.transform.IsChildOf(transform) || h.collider.GetComponentInParent<Character>() != null) continue;
                ground = h.point.y; break;
            }
            if (float.IsNaN(ground)) return; // in the air: under a dvergr workshop or in a cave
            // only a small gap is let down; one below the ground or far above it is left alone
            float drop = low - ground;
            // Example: bottom at 10.40 and ground at 10.10 give a drop of 0.30, which is let down;
            // 0.02 or 0.9 are left as they are.
            if (drop < 0.03f || drop > 0.8f) return;
            // The children are moved and the root is not, so the root position read at the next
            // check stays the same.
            foreach (Transform child in transform) child.position += Vector3.down * drop;
            letDown++;
            Plugin.Instance.LoggerGarden("Quest item " + Utils.GetPrefabName(gameObject)
                                         + " hung " + drop.ToString("F2") + " m above the ground: let down.");
        }
    }
}
