/*
 * Passes hover text and interaction on to a linked trader, so a separate collider can act for him.
 */
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// A separate hover and interaction target that forwards everything to its trader.
    /// </summary>
    public sealed class TraderInteractionProxy : MonoBehaviour, Hoverable, Interactable
    {
        public TraderNpc Owner;

        public string GetHoverName() { return Owner?.GetHoverName() ?? string.Empty; }
        public string GetHoverText() { return Owner?.GetHoverText() ?? string.Empty; }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // With no owner set, the proxy does nothing and reports the interaction as unhandled.
            return Owner != null && Owner.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return Owner != null && Owner.UseItem(user, item);
        }
    }
}
