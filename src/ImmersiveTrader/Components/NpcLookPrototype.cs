using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Look settings for an NPC: the prefab its visual is taken from and the scale it is shown at.
    /// </summary>
    public sealed class NpcLookPrototype : MonoBehaviour
    {
        /// <summary>
        /// Empty means no source prefab is given.
        /// </summary>
        public string VisualSource = string.Empty;
        public float VisualScale = 1f;
    }
}
