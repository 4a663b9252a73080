using UnityEngine;
using System.Collections;

namespace ImmersiveTrader.Armor
{
    /// <summary>
    /// Holds the Berserker Pelt's two body models (x_vikingMale = model 0,
    /// x_vikingFemale = model 1) and enables only the renderer that matches the
    /// wearer's model index, checking again every 45 frames.
    /// </summary>
    internal sealed class BfGenderVariant : MonoBehaviour
    {
        public SkinnedMeshRenderer male;     // x_vikingMale clone child (model 0)
        public SkinnedMeshRenderer female;   // x_vikingFemale clone child (model 1)

        /// <summary>
        /// Starts at -1 so the first Apply always sets both renderers, since no real model index
        /// equals it.
        /// </summary>
        private int shown = -1;
        private int tick;

        private void Start()
        {
            Apply();
            StartCoroutine(Later());
        }

        private IEnumerator Later()
        {
            yield return new WaitForSeconds(3f);
            // Logs the gear state once for the local player.
            Player p = GetComponentInParent<Player>();
            if (p != null && p == Player.m_localPlayer)
            {
                BfGear.Diag(m => Plugin.Log.LogInfo(m));
            }
        }

        private void Update()
        {
            // The wearer's model index can change, so check it periodically.
            if (++tick % 45 != 0) return;
            Apply();
        }

        // Enables the child matching the wearer's model index when that index has changed.
        private void Apply()
        {
            // A missing VisEquipment or a throwing GetModelIndex falls back to model 0, which
            // shows the male renderer.
            int model = 0;
            try
            {
                VisEquipment ve = GetComponentInParent<VisEquipment>();
                if (ve != null) model = ve.GetModelIndex();
            }
            catch { model = 0; }
            if (model == shown) return;
            shown = model;
            if (male != null) male.enabled = (model == 0);
            // Any index other than 0 counts as female, so exactly one of the two renderers is
            // enabled.
            if (female != null) female.enabled = (model != 0);
        }
    }
}
