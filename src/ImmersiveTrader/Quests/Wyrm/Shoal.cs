/*
 * Draws a fish shoal as decoration: three groups of fish placed around a sea point. Every live
 * shoal is kept in a shared static list, so asking for one near an existing shoal takes that one
 * back. Create either reuses a shoal within 3 m, clearing its released flag, or builds a new one.
 * Release only sets a flag; Update then destroys the shoal once the player is missing or over 300
 * m away, and OnDestroy drops it from the list.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNia.Sea;
using UnityEngine;

namespace ImmersiveTrader.Quests.Wyrm
{
    internal sealed class Shoal : MonoBehaviour
    {
        private const float Spread = 1.5f;
        private const float Length = 1.1f;
        /// <summary>
        /// One entry per group, each the number of fish handed to that group's view.
        /// </summary>
        private static readonly int[] Groups = { 54, 54, 52 };
        private static readonly List<Shoal> all = new List<Shoal>();

        private bool released;
        private Vector3 center;

        internal void Release()
        {
            released = true;
        }

        private void OnDestroy()
        {
            all.Remove(this);
        }

        // A shoal already near this point is taken back rather than made again.
        internal static Shoal Create(Vector3 center)
        {
            foreach (Shoal existing in all)
            {
                // A destroyed shoal still in the list compares as null in Unity and is skipped.
                if (!existing) continue;
                if (QuestObjectives.Flat(existing.center, center) < 3.0f)
                {
                    existing.released = false;
                    return existing;
                }
            }
            Shoal hunt = new GameObject("IT Shoal") { transform = { position = center } }.AddComponent<Shoal>();
            hunt.center = center;
            hunt.Build();
            all.Add(hunt);
            return hunt;
        }

        private void Build()
        {
            List<string> zoo = new string[] { "Fish5" }.Where(n => ZNetScene.instance.GetPrefab(n)).ToList();
            // Fish5 is preferred; only without it are these tried, and with none found no group is
            // built.
            if (zoo.Count == 0) zoo = new string[] { "Fish6", "Fish1", "Fish2" }.Where(n => ZNetScene.instance.GetPrefab(n)).ToList();
            if (zoo.Count == 0) return;
            for (int i = 0; i < Groups.Length; i++)
            {
                // 2.094 rad is about 120 degrees, so the three groups sit a third of a turn apart,
                // at 13, 18 and 23 m.
                float angle = i * 2.094f;
                float d = 13.0f + 5.0f * i;
                Vector3 p = center + new Vector3(Mathf.Cos(angle) * d, 0.0f, Mathf.Sin(angle) * d);
                p.y = SeaWater.Level;
                ShoalView.Create(p, zoo, Groups[i], Spread, Length).transform.SetParent(transform, true);
            }
        }

        // Once released, the shoal goes when the player is gone or far away.
        private void Update()
        {
            if (!released) return;
            Player player = Player.m_localPlayer;
            if (!player || QuestObjectives.Flat(player.transform.position, center) > 300.0f)
                Destroy(gameObject);
        }
    }
}
