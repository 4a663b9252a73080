/*
 * Forwards TdCharge and TdLeap calls, with their step number, to the Draugmar found in a parent,
 * caching that lookup once it succeeds.
 */
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    public sealed class DraugmarEvents : MonoBehaviour
    {
        private Draugmar owner;
        private Draugmar Owner { get { if (owner == null) owner = GetComponentInParent<Draugmar>(); return owner; } }
        public void TdCharge(int step) { Draugmar d = Owner; if (d != null) d.OnCharge(step); }
        public void TdLeap(int step) { Draugmar d = Owner; if (d != null) d.OnLeap(step); }
    }
}
