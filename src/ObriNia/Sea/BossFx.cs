/*
 * When the object starts, this picks a set of effect names from the last character of its prefab
 * name. It attaches them to its Character through ScrollFx and logs a warning instead of throwing
 * if that fails.
 */
using System;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The glow around a leader, picked by the tier digit at the end of its prefab name.
    /// </summary>
    public sealed class BossFx : MonoBehaviour
    {
        private void Start()
        {
            Character character = GetComponent<Character>();
            // Without a Character there is nothing to attach the glow to, so the object is left as
            // it is.
            if (character == null) return;
            string asset = Utils.GetPrefabName(gameObject);
            // An empty prefab name falls back to '3', which lands in the default case like any
            // unlisted character. For example, a name ending in '5' gets lightningward, storm and
            // pathfinder.
            char last = asset.Length > 0 ? asset[asset.Length - 1] : '3';
            string[] names;
            switch (last)
            {
                case '2':
                    names = new[] { "bluntward", "pathfinder" };
                    break;
                case '4':
                    names = new[] { "frostward", "frost", "pathfinder" };
                    break;
                case '5':
                    names = new[] { "lightningward", "storm", "pathfinder" };
                    break;
                case '6':
                    names = new[] { "spiritward", "spirit", "pathfinder" };
                    break;
                case '7':
                    names = new[] { "fireward", "embers", "pathfinder" };
                    break;
                default:
                    names = new[] { "poisonward", "venom", "pathfinder" };
                    break;
            }
            try
            {
                ScrollFx.AttachTo(character, names, 1f);
            }
            catch (Exception ex)
            {
                SeaLog.Warn("boss effects of " + asset + ": " + ex.Message);
            }
        }
    }
}
