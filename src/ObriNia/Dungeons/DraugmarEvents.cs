/*
 * Each animation event looks up the Draugmar among this object's parents on first use, caches it,
 * and passes the event's step number on; when no Draugmar is found, the event does nothing.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Animation events from the Draugmar's clips, forwarded to the
    // Draugmar component above this object.
    public sealed class DraugmarEvents : MonoBehaviour
    {
        private Draugmar owner;

        private Draugmar Owner
        {
            get
            {
                // Unity's overloaded null check is also true for a destroyed Draugmar, so the
                // parent lookup runs again rather than returning a dead reference.
                if (owner == null)
                {
                    owner = GetComponentInParent<Draugmar>();
                }
                return owner;
            }
        }

        public void TdCharge(int step)
        {
            Draugmar d = Owner;
            if (d != null)
            {
                d.OnCharge(step);
            }
        }

        public void TdLeap(int step)
        {
            Draugmar d = Owner;
            if (d != null)
            {
                d.OnLeap(step);
            }
        }
    }
}
