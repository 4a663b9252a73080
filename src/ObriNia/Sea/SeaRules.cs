/*
 * Fixed tuning for sea events (chances, distances and times) and the string keys the mod stores
 * its data under. The pirate sets and their names are two arrays that go together by index, and
 * each key in SeaKeys is built from a short suffix through SeaNames.Key.
 */
namespace ObriNia.Sea
{

    internal static class SeaRules
    {
        /// <summary>
        /// Kept apart from ChanceNoCargo, which is a written-out literal: changing this value does
        /// not change that one (0.075 / 8 = 0.009375).
        /// </summary>
        internal const float Chance = 0.075f;

        /// <summary>
        /// The chance with no cargo aboard: an eighth of <see cref="Chance"/>.
        /// </summary>
        internal const float ChanceNoCargo = 0.009375f;
        internal const float Ahead = 200f;

        internal const float Apart = 600f;

        internal const float Lasts = 900f;
        /// <summary>
        /// Seconds of Time.time over which SeaEvent.Strength rises from 0 to 1 after Born and falls
        /// back after Over; 10 seconds after Born it stands at 0.5.
        /// </summary>
        internal const float Fade = 20f;

        internal const float Ramp = 100f;
        internal const float FogRadius = 100f;
        internal const float WaveNear = 100f;

        internal const float WaveAfter = 20f;

        internal const float ReturnFar = 1000f;
        internal const float ShoalLeaves = 20f;

        internal const float CapturedFar = 1000f;

        internal const float ContractFar = 1000f;

        internal const float LeviathanClear = 300f;

        internal const float PairNear = 9f;

        internal const float PairFar = 45f;

        // The pirates' sets, each a list of what the pirates do; named in PirateSetNames.
        internal static readonly int[][] PirateSets =
        {
            new[] { 0 },
            new[] { 1 },
            new[] { 2 },
            new[] { 0, 2 },
            new[] { 1, 2 },
        };

        /// <summary>
        /// SeaEvent.ToString reads this at the event's Pirates index, so it needs one name for each
        /// entry of PirateSets, in the same order.
        /// </summary>
        internal static readonly string[] PirateSetNames =
        {
            "ram", "board", "patrol", "ram+patrol", "board+patrol",
        };
    }

    /// <summary>
    /// This mod's own keys.
    /// </summary>
    internal static class SeaKeys
    {
        /// <summary>
        /// Each key is made again by SeaNames.Key every time it is read, not stored.
        /// </summary>
        internal static string Cargo { get { return SeaNames.Key("ev_cargo"); } }
        internal static string Ship { get { return SeaNames.Key("ev_ship"); } }
        internal static string Day { get { return SeaNames.Key("ev_day"); } }
        internal static string Event { get { return SeaNames.Key("event"); } }
        internal static string Start { get { return SeaNames.Key("start"); } }
        internal static string Return { get { return SeaNames.Key("return"); } }
        internal static string Captured { get { return SeaNames.Key("captured"); } }
        internal static string Free { get { return SeaNames.Key("free"); } }
        internal static string Contract { get { return SeaNames.Key("contract"); } }
        internal static string ContractOwner { get { return SeaNames.Key("contract_owner"); } }
        internal static string ContractBarrel { get { return SeaNames.Key("contract_barrel"); } }
        internal static string ContractDropped { get { return SeaNames.Key("contract_dropped"); } }
    }
}
