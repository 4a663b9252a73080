/*
 * Builds every sea prefab, item and key name from fixed text. Most prefab names go through
 * Host.Id, while Island, Pirate and Key return plain strings starting with itdung_sea_.
 */
using ObriNia.Dungeons;

namespace ObriNia.Sea
{
    /// <summary>
    /// Every prefab, item and key of the sea layer in one place, so the ids are not retyped and
    /// kept in step in many files by hand.
    /// </summary>
    internal static class SeaNames
    {
        internal const string LogName = "sea";

        internal static string Island => "itdung_sea_island";
        internal static string Pirate => "itdung_sea_pirate";

        internal static string Fire => Host.Id("TD_SeaFire");
        internal static string Brazier => Host.Id("TD_SeaBrazier");
        internal static string RiteBrazier => Host.Id("TD_SeaRiteBrazier");
        internal static string Torch => Host.Id("TD_SeaTorch");
        internal static string TorchGreen => Host.Id("TD_SeaTorchGreen");
        internal static string Reward => Host.Id("TD_SeaReward");
        internal static string Door => Host.Id("TD_SeaDoor");
        internal static string Gate => Host.Id("TD_SeaGate");
        internal static string Barrel => Host.Id("TD_SeaBarrel");

        /// <summary>
        /// The tier number is appended as is, so Raider(2) passes TD_SeaRaider2 to Host.Id.
        /// </summary>
        internal static string Raider(int tier) => Host.Id("TD_SeaRaider" + tier);
        internal static string Archer(int tier) => Host.Id("TD_SeaArcher" + tier);
        internal static string Corsair(int tier, CorsairRole role) => Corsair(tier, role, "");
        /// <summary>
        /// The role's enum name comes before the tier, and a non-empty variant is joined with an
        /// underscore. For example, Corsair(3, CorsairRole.Archer, "b") passes TD_SeaArcher3_b to
        /// Host.Id, while a null or empty variant adds nothing.
        /// </summary>
        internal static string Corsair(int tier, CorsairRole role, string variant)
        {
            return Host.Id("TD_Sea" + role + tier + (string.IsNullOrEmpty(variant) ? "" : "_" + variant));
        }
        internal static string Captain(int tier) => Host.Id("TD_SeaCaptain" + tier);

        internal static string Key(string name) => "itdung_sea_" + name;
    }
}
