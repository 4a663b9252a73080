using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Hover marker: passes hover and interaction on to the board it belongs to.
    /// </summary>
    public sealed class NoticeBoardProxy : MonoBehaviour, Hoverable, Interactable
    {
        public TraderNoticeBoard Owner;

        /// <summary>
        /// With no Owner, hover shows empty text and interaction reports false.
        /// </summary>
        public string GetHoverName() => Owner?.GetHoverName() ?? string.Empty;
        public string GetHoverText() => Owner?.GetHoverText() ?? string.Empty;
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
            => Owner != null && Owner.Interact(user, hold, alt);

        /// <summary>
        /// Using an item is always refused here and never passed on to the board.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
