using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Pack
{
    // The colliders added to a pack beast never collide with the beast's own
    // other colliders. A collider that appears later is caught on the next check.
    // The local player passes through them while riding this beast.
    internal sealed class PackSolid : MonoBehaviour
    {
        private readonly List<Collider> packs = new List<Collider>();
        private PackBeast beast;
        private float next;
        private bool riderThrough;

        internal void Init(List<Collider> made)
        {
            packs.AddRange(made);
            beast = GetComponent<PackBeast>();
            if (beast != null) beast.Refresh();
            Apart();
        }

        private void Apart()
        {
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                // Only enabled colliders are paired; one enabled later is handled on the next 0.2
                // s check.
                if (c == null || !c.enabled || packs.Contains(c)) continue;
                foreach (Collider p in packs)
                    if (p != null && p.enabled && p.gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(p, c);
            }
        }

        private void FixedUpdate()
        {
            if (Time.time < next) return;
            next = Time.time + 0.2f;
            Apart();

            // While riding, the rider passes through; after dismounting, the
            // collisions come back only once he is clear of the colliders.
            Player local = Player.m_localPlayer;
            if (local == null || beast == null) return;
            Sadle seat = local.IsRiding() ? local.GetDoodadController() as Sadle : null;
            bool rides = seat != null && seat.GetCharacter() == beast.Body;
            // Nothing to do unless the player rides now or collisions were turned off for him
            // before.
            if (!rides && !riderThrough) return;

            var body = local.GetComponentInChildren<CapsuleCollider>();
            // After dismounting, collisions stay off while the player's capsule still overlaps a
            // pack collider, so he is not pushed out.
            if (!rides && body != null && !Clear(body)) return;

            foreach (Collider c in local.GetComponentsInChildren<Collider>())
                foreach (Collider p in packs)
                    if (c != null && c.enabled && p != null && p.enabled)
                        Physics.IgnoreCollision(p, c, rides);
            // Set only once the state was applied, so a dismount still inside is retried every
            // check.
            riderThrough = rides;
        }

        private bool Clear(Collider body)
        {
            foreach (Collider p in packs)
            {
                if (p == null || !p.enabled) continue;
                Vector3 dir;
                float depth;
                if (Physics.ComputePenetration(body,
                        body.transform.position, body.transform.rotation,
                        p, p.transform.position, p.transform.rotation,
                        out dir, out depth)) return false;
            }
            return true;
        }
    }
}
