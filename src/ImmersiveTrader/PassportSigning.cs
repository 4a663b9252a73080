#nullable enable
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ImmersiveTrader
{
    // One entry of a passport: the points at a trader in a given epoch.
    internal readonly struct PassportEntry
    {
        /// <summary>
        /// A readonly struct, so an entry cannot change once it has been added to a passport.
        /// </summary>
        internal readonly string Trader;
        internal readonly int Points;
        internal readonly int Epoch;
        internal PassportEntry(string trader, int points, int epoch) { Trader = trader; Points = points; Epoch = epoch; }
    }

    // The parts of a passport: who it is for, its tag, when it was issued,
    // its entries, and the payload with its codes.
    internal sealed class PassportData
    {
        /// <summary>
        /// Strings start empty rather than null, so a passport that is built but never filled still
        /// reads as empty strings.
        /// </summary>
        internal long PlayerId;
        internal string Tag = "";
        internal long Issued;
        internal List<PassportEntry> Entries = new List<PassportEntry>();
        internal string Payload = "";
        internal string MacMain = "";
        internal string MacWorld = "";
    }
}
