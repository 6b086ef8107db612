using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    // The oxygen drain made deterministic for a shared floor.
    //
    // The air level advances on whole steps, so every peer drains at the same
    // step and a losing floor fails everywhere or nowhere.

    public static class AirBudget
    {
        /// <summary>Seconds of supply per step of the drain period.</summary>
        public const double BaseSeconds = 40.0;

        /// <summary>
        /// Steps between two drains for a given supply.
        ///
        /// The supply is rounded rather than truncated: a value that lands one
        /// ulp short of a whole multiple must still give that multiple.
        /// </summary>
        public static int Period(double airSeconds)
        {
            if (airSeconds <= 0) return 0;                 // no bottle: no clock
            // Math.Round rounds half to even: 100 s gives 2.5, so 2, and 60 s gives 1.5, so 2.
            // Supplies under 20 s round to 0 and are raised to 1.
            return Math.Max(1, (int)Math.Round(airSeconds / BaseSeconds));
        }

        /// <summary>True on the steps where the air level drains.</summary>
        public static bool DrainNow(long step, double airSeconds)
        {
            int period = Period(airSeconds);
            // Step 0 always drains when there is a supply.
            return period != 0 && step % period == 0;
        }

    }
}
