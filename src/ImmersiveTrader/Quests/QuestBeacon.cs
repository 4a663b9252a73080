/*
 * Holds the beacon's light, its upright piece and its registered materials together with their
 * starting colours.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // A beacon's pulse: the light and the registered materials' alpha beat
    // together, and the top piece is kept upright.
    internal sealed class QuestBeacon : MonoBehaviour
    {
        internal float Phase;
        internal float Base = 2.2f;
        internal Light Lamp;
        internal Transform Up;
        private readonly List<Material> mats = new List<Material>();
        private readonly List<Color> bases = new List<Color>();

        void LateUpdate()
        {
            // Runs after the frame's movement, so the top piece's world rotation is reset once
            // everything else has turned it.
            if (Up) Up.rotation = Quaternion.identity;
        }

        internal void Add(Material m, Color c)
        {
            mats.Add(m);
            bases.Add(c);
        }

        void Update()
        {
            // beat swings between 0.64 and 1.0 about every three seconds. With Base 2.2 the light
            // runs from about 1.41 to 2.2, and Phase offsets one beacon from another.
            float beat = 0.82f + 0.18f * Mathf.Sin(Time.time * 2.1f + Phase);
            if (Lamp) Lamp.intensity = Base * beat;
            for (int i = 0; i < mats.Count; i++)
                if (mats[i]) mats[i].color = new Color(bases[i].r, bases[i].g, bases[i].b, bases[i].a * beat);
        }
    }
}
