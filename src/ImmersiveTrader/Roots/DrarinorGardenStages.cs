using UnityEngine;

namespace ImmersiveTrader.Roots
{
    // Shows the trimmed model whenever the grown model is hidden.
    public sealed class DrarinorGardenStages : MonoBehaviour
    {
        public GameObject Trimmed;
        public GameObject Grown;
        /// <summary>
        /// Checked every frame because the Pickable toggles the grown model itself.
        /// </summary>
        private void Update()
        {
            if (Trimmed && Grown) Trimmed.SetActive(!Grown.activeSelf);
        }
    }
}
