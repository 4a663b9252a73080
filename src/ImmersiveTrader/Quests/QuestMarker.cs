using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>A quest's mark in the world, with its effect and its beacon, which go with it when it stops.</summary>
    internal sealed class QuestMarker : MonoBehaviour
    {
        internal GameObject Vfx;
        internal Beacon Wish;

        private void Awake()
        {
            QuestMarkers.All.Add(this);
        }

        private void OnDestroy()
        {
            QuestMarkers.All.Remove(this);
        }

        internal void Stop()
        {
            if (Vfx)
            {
                Object.Destroy(Vfx);
            }

            if (Wish)
            {
                Object.Destroy(Wish);
            }

            // Only this component goes; the GameObject it sits on stays.
            Object.Destroy(this);
        }
    }
}
