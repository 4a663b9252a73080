using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Lets a quest body come to rest where it was laid and then stay there. For a few
    /// seconds, or until it has strayed too far from where it started, it may fall and
    /// roll; if it sinks more than 0.3 m below the ground it is lifted back above it.
    /// Then every physics body in it is switched to kinematic so the pose holds, and
    /// its colliders are switched off as well.
    /// </summary>
    internal sealed class QuestBodyRest : MonoBehaviour
    {
        private const float Settle = 4f;
        private const float Stray = 2f;

        internal Rigidbody[] Bodies = new Rigidbody[0];
        private Vector3 pinned;
        private float passed;

        void Start()
        {
            if (Bodies.Length > 0)
            {
                pinned = Bodies[0].position;
            }
        }

        void FixedUpdate()
        {
            // A destroyed first body ends the settling, since every check is measured from it.
            if (Bodies.Length == 0 || !Bodies[0])
            {
                Destroy(this);
                return;
            }
            passed += Time.fixedDeltaTime;
            Vector3 position = Bodies[0].position;
            if (ZoneSystem.instance != null)
            {
                float sunk = ZoneSystem.instance.GetGroundHeight(position) - position.y;
                // The lift of sunk + 0.4 m puts the body back 0.4 m above the ground, and its
                // velocity is cleared so it does not keep falling through.
                if (sunk > 0.3f)
                {
                    foreach (Rigidbody body in Bodies)
                    {
                        body.position = body.position + Vector3.up * (sunk + 0.4f);
                        body.velocity = Vector3.zero;
                    }
                }
            }
            Vector3 offset = Bodies[0].position - pinned;
            // Only sideways drift counts, so falling or being lifted does not end the settling
            // early.
            offset.y = 0f;
            // Settling ends after 4 seconds or once the body has drifted 2 m sideways, whichever
            // comes first.
            if (passed < Settle && offset.magnitude < Stray)
            {
                return;
            }
            foreach (Rigidbody body in Bodies)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                collider.enabled = false;
            }
            Destroy(this);
        }
    }
}
