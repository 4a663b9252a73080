using System;

namespace ImmersiveTrader
{
    // The pure decisions of where an order item belongs: the world tags
    // compared, and whether the order is still listed.
    internal static class OrderWorld
    {
        /// <summary>
        /// Only ids starting with this prefix count as world tags; empty or null is never a tag.
        /// </summary>
        const string TagPrefix = "w-";

        static bool IsTag(string id)
        {
            return !string.IsNullOrEmpty(id) && id.StartsWith(TagPrefix, StringComparison.Ordinal);
        }

        internal static bool Here(string entryWorld, string tag, string stateId)
        {
            // Tag ids are compared with the item tag; other ids with the state id.
            if (IsTag(entryWorld)) return tag != null && entryWorld == tag;
            return entryWorld == stateId;
        }

        // What becomes of a carried item.
        internal static Fate Carried(string itemTag, string here, bool listed, bool listKnown)
        {
            // An unknown or still listed order is always kept in hand.
            if (!listKnown || listed) return Fate.Keep;
            if (!IsTag(itemTag)) return Fate.Dead;
            // Where this world has no tag, a tagged item is kept rather than guessed about.
            if (!IsTag(here)) return Fate.Keep;
            return itemTag == here ? Fate.Dead : Fate.PutAway;
        }

        // What becomes of an item kept with the character.
        internal static Waiting Stashed(string itemTag, string here, bool listed, bool listKnown)
        {
            // Without a known list nothing leaves the stash, and nothing is dropped.
            if (!listKnown) return Waiting.Stay;
            if (listed) return Waiting.Return;
            if (!IsTag(here)) return Waiting.Stay;
            return itemTag == here ? Waiting.Gone : Waiting.Stay;
        }

        internal static bool OldCooldownRuns(double issued, double now, double cooldownSeconds)
        {
            // A time issued in the future, for example issued = 100 and now = 90, never counts as
            // a running cooldown.
            return issued <= now && now - issued < cooldownSeconds;
        }

        internal enum Fate { Keep, PutAway, Dead }

        internal enum Waiting { Stay, Return, Gone }
    }
}
