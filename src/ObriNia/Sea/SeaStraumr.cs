using System;
using System.Reflection;
using HarmonyLib;

namespace ObriNia.Sea
{
    /// <summary>
    /// Straumr, kept off the pirate ships.
    ///
    /// Straumr's anchor and sway (Straumr.BoatAnchor.Hold and Straumr.BoatYaw.Swing) are found by name, since
    /// no reference to Straumr is compiled into this mod, and patched once with a prefix that skips them for a
    /// pirate ship. If Straumr or either method is not there, that part is left alone.
    /// </summary>
    internal static class SeaStraumr
    {
        /// <summary>
        /// Set before the attempt, so a failed patch is never tried again in this session.
        /// </summary>
        private static bool done;

        /// <summary>
        /// Patches Straumr once, whatever happens.
        /// </summary>
        internal static void Ensure()
        {
            if (done)
            {
                return;
            }

            done = true;

            try
            {
                // A single Harmony id is used for both patches, so the two can be taken out
                // together under it.
                var harmony = new Harmony("obrinia.sea.straumr");
                var skip = new HarmonyMethod(AccessTools.Method(typeof(SeaStraumr), nameof(NotForPirates)));

                int made = 0;
                foreach (string[] patch in new[]
                         {
                             new[] { "Straumr.BoatAnchor", "Hold" },
                             new[] { "Straumr.BoatYaw", "Swing" }
                         })
                {
                    Type type = AccessTools.TypeByName(patch[0]);
                    if (type == null)
                    {
                        // If Straumr is not installed, nothing is reported: that is the usual
                        // case.
                        continue;
                    }

                    MethodInfo method = AccessTools.Method(type, patch[1]);
                    if (method == null)
                    {
                        SeaLog.Warn("pirates: this Straumr has no " + patch[0] + "." + patch[1]
                            + ": it may hold the pirate ships.");
                        continue;
                    }

                    harmony.Patch(method, skip);
                    made++;
                }

                if (made > 0)
                {
                    SeaLog.Info("pirates: Straumr is here: its anchor and its swing are skipped for the pirate hulls ("
                        + made + " of 2).");
                }
            }
            catch (Exception e)
            {
                SeaLog.Warn("pirates: Straumr's anchor could not be skipped for the pirate hulls: " + e.Message);
            }
        }

        /// <summary>
        /// The prefix: Straumr's method runs unless the ship is a pirate ship or one that <see cref="Held"/> says
        /// is held.
        /// </summary>
        private static bool NotForPirates(Ship __0)
        {
            return __0 == null || (!PirateShip.Is(__0) && (Held == null || !Held(__0)));
        }

        /// <summary>
        /// Whether a ship is held in place by the mod, handed in from elsewhere.
        /// </summary>
        internal static Func<Ship, bool> Held;
    }
}
