/*
 * Turns the configured list of items and their training minutes into name and minutes pairs sorted
 * by minutes, parsing it again only when the setting's text changes. It also gives the dummy's
 * capacity as three configured segments, and finds an item's ItemDrop by prefab name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    internal static class DummyItems
    {
        private static string raw;
        private static List<KeyValuePair<string, float>> list = new List<KeyValuePair<string, float>>();

        internal static List<KeyValuePair<string, float>> All
        {
            get
            {
                string text = DummyConfig.ItemMinutes.Value ?? "";
                // The cache is keyed on the raw text. For example, "Wood=2, Stone=0.5" becomes
                // Stone 0.5 followed by Wood 2. Any entry without exactly one '=', or whose
                // minutes are not a positive number, is dropped.
                if (text != raw)
                {
                    raw = text;
                    list = new List<KeyValuePair<string, float>>();
                    foreach (string pair in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] half = pair.Split('=');
                        if (half.Length == 2 && float.TryParse(half[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && value > 0f)
                            list.Add(new KeyValuePair<string, float>(half[0].Trim(), value));
                    }
                    list.Sort((a, b) => a.Value.CompareTo(b.Value));
                }
                return list;
            }
        }

        /// <summary>
        /// For example, a segment of 10 minutes allows at most 30 stored minutes.
        /// </summary>
        internal static float Capacity { get { return DummyConfig.SegmentMinutes.Value * 3f; } }

        internal static ItemDrop Item(string prefab)
        {
            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return obj != null ? obj.GetComponent<ItemDrop>() : null;
        }
    }
}
