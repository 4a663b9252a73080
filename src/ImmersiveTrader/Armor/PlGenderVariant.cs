/*
 * Reads the model index of the nearest VisEquipment above it once at Start and then every 45th
 * frame. Index 0 enables the male body and antlers, and any other index enables the female ones.
 */
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    // Plains Studded: shows the body model and the antlers that match the wearer's model index (0 male, else female).
    internal sealed class PlGenderVariant : MonoBehaviour
    {
        public SkinnedMeshRenderer male, female, maleHorns, femaleHorns;

        /// <summary>
        /// -1 matches no model index, so the first Apply always sets all four renderers.
        /// </summary>
        private int shown = -1;
        private int tick;

        private void Start() => Apply();

        private void Update()
        {
            if (++tick % 45 != 0) return;
            Apply();
        }

        private void Apply()
        {
            int model = 0;
            try
            {
                VisEquipment ve = GetComponentInParent<VisEquipment>();
                if (ve != null) model = ve.GetModelIndex();
            }
            catch { model = 0; }
            if (model == shown) return;
            shown = model;
            if (male != null) male.enabled = model == 0;
            if (maleHorns != null) maleHorns.enabled = model == 0;
            if (female != null) female.enabled = model != 0;
            if (femaleHorns != null) femaleHorns.enabled = model != 0;
        }
    }
}
