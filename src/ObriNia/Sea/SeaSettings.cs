/*
 * Binds the sea options to a BepInEx config file and exposes them as static values. The four
 * pirate entries are kept as ConfigEntry objects and read live by PirateRate. Every other option
 * is copied out of its entry once during Bind, so later config changes do not reach those fields.
 * The field initializers at the end hold the values until Bind runs and are also the defaults
 * handed to Bind.
 */
using System;
using BepInEx.Configuration;
using ObriNia.Dungeons;

namespace ObriNia.Sea
{
    /// <summary>
    /// Where the water events are allowed, and which kind there are.
    /// </summary>
    internal static class SeaSettings
    {
        private static BepInEx.Configuration.ConfigEntry<bool> piratesWithCargo;
        private static BepInEx.Configuration.ConfigEntry<bool> piratesWithoutCargo;
        private static BepInEx.Configuration.ConfigEntry<int> frequencyWithCargo;
        private static BepInEx.Configuration.ConfigEntry<int> frequencyWithoutCargo;

        /// <summary>
        /// The share of the usual pirate events: none when switched off, else the frequency in
        /// percent; the full share before the settings are bound.
        /// </summary>
        internal static float PirateRate(bool cargo)
        {
            // Before Bind the entries are null, so the full rate 1 is returned. When switched on,
            // a frequency of 150 gives 1.5, and 0 gives 0, which is the same as switching off.
            var entry = cargo ? piratesWithCargo : piratesWithoutCargo;
            if (entry == null) return 1f;
            if (!entry.Value) return 0f;
            return (cargo ? frequencyWithCargo : frequencyWithoutCargo).Value / 100f;
        }

        /// <summary>
        /// True when either the cargo rate or the no-cargo rate is above zero.
        /// </summary>
        internal static bool Pirates => PirateRate(true) > 0f || PirateRate(false) > 0f;

        private static ConfigDescription Describe(string text)
        {
            return new ConfigDescription(text, null, Tags());
        }

        internal static void Bind(ConfigFile c)
        {
            // The numbers given to ServerTags are passed along for each pirate entry. The default
            // ServerTags ignores them and yields no tags.
            string S = Section;
            piratesWithCargo = c.Bind(S, "PiratesWithCargo", true, new ConfigDescription(
                "Pirates among the water events of a ship with cargo.", null, ServerTags(40)));
            frequencyWithCargo = c.Bind(S, "PiratesWithCargoFrequency", 100, new ConfigDescription(
                "How often pirates come to a ship with cargo, in percent of the usual. Other water events stay as they are.",
                new AcceptableValueRange<int>(0, 200), ServerTags(30)));
            piratesWithoutCargo = c.Bind(S, "PiratesWithoutCargo", true, new ConfigDescription(
                "Pirates among the water events of a ship with no cargo.", null, ServerTags(20)));
            frequencyWithoutCargo = c.Bind(S, "PiratesWithoutCargoFrequency", 100, new ConfigDescription(
                "How often pirates come to a ship with no cargo, in percent of the usual. Other water events stay as they are.",
                new AcceptableValueRange<int>(0, 200), ServerTags(10)));
            // Each Range call binds with the field's current value as the default and limits
            // accepted values to the range. It then stores the value read back into the same
            // field.
            Release = Range(c, S, "PirateRelease", Release, 150f, 800f,
                "A pirate ship farther than this from every player is let go (removed).");
            PirateSpeed = Range(c, S, "PirateSpeed", PirateSpeed, 0.3f, 2f,
                "Pirate ship speed multiplier.");
            PirateHullDamage = Range(c, S, "PirateHullDamage", PirateHullDamage, 0f, 5f,
                "Multiplier of the damage a pirate ship does to another ship (rams and arrows).");
            // Read once here; DefaultIsCargo in SeaHost splits the list again whenever this text
            // changes.
            CargoPrefixes = c.Bind(S, "CargoPrefixes", CargoPrefixes, Describe(
                "Extra cargo for water events: items whose prefab name starts with one of these (comma separated). The trade cargo of Immersive Trader always counts.")).Value;

            // The island settings exist only when the host has sea islands; otherwise they are off.
            if (Host.SeaIslands)
            {
                Islands = c.Bind(S, "Islands", Islands, Describe(
                    "The corsair camps and the monster islands on the open sea.")).Value;
                RealTerrain = c.Bind(S, "RealTerrain", RealTerrain, Describe(
                    "The island of the meadow stronghold is real terrain of the world (changes the world generator at its place; needed on the server and on every client).")).Value;
                RestockDays = Range(c, S, "RestockDays", RestockDays, 0.5f, 60f,
                    "Game days after which an emptied camp or nest is filled again.");
            }
            else
            {
                // Without host islands, these two switches are forced off and RestockDays keeps
                // its default. No config entries are created for any of the three.
                Islands = false;
                RealTerrain = false;
            }

            Storms = c.Bind(S, "Storms", Storms, Describe("Storms among the water events.")).Value;
            StormDamagePercent = Range(c, S, "StormDamagePercent", StormDamagePercent, 0f, 10f,
                "Hull damage of a ship inside a storm, percent of its health per second.");
            Shoals = c.Bind(S, "Shoals", Shoals, Describe(
                "Shoals of fish among the water events, with a wreck or the fisherman's raft.")).Value;
        }

        private static float Range(ConfigFile c, string section, string key, float value,
            float min, float max, string text)
        {
            return c.Bind(section, key, value, new ConfigDescription(text,
                new AcceptableValueRange<float>(min, max), Tags())).Value;
        }

        /// <summary>
        /// These defaults add no tags. Both delegates can be replaced before Bind, which calls them
        /// for the descriptions it builds.
        /// </summary>
        internal static Func<int, object[]> ServerTags = order => new object[] { };
        internal static float Release = 330f;
        internal static float PirateSpeed = 1f;
        internal static float PirateHullDamage = 1f;
        internal static string CargoPrefixes = "";
        internal static bool Islands = true;
        internal static bool RealTerrain = true;
        internal static float RestockDays = 5f;
        internal static bool Storms = true;
        internal static float StormDamagePercent = 0.2f;
        internal static float StormHitSeconds = 2f;
        internal static bool Shoals = true;

        internal static string Section = "Sea";
        internal static Func<object[]> Tags = () => new object[] { };
    }
}
