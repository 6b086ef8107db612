/*
 * Holds the timing rules for room condemnation, starting from the field defaults. For builds
 * settings from a floor's data, and Scaled derives a copy in which only the cycle length changes.
 */
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// Paramètres du rythme de condamnation des salles. Un floor fixe son
    /// cycle en minutes.
    /// </summary>
    public sealed class CondemnSettings
    {
        public double CycleSeconds = 480;   // 8 minutes.
        public double WarningSeconds = 10;
        public double AirSeconds = 80;
        public int ReclaimProtectCycles = 2;
        public int SpareCycles = 1;
        public bool Cancellable = true;
        public double SiegeSeconds = 30;
        public double SiegeSoloSeconds = 45;

        /// <summary>Le même rythme, le cycle multiplié par factor.</summary>
        public CondemnSettings Scaled(double factor)
        {
            // A factor of zero or less is rejected, since the cycle would no longer be positive.
            // For example, a factor of 0.5 turns the 480 s default into 240 s and copies every
            // other field unchanged.
            if (factor <= 0) throw new System.ArgumentOutOfRangeException("factor", "Le facteur doit être strictement positif.");
            return new CondemnSettings
            {
                CycleSeconds = CycleSeconds * factor,
                WarningSeconds = WarningSeconds,
                AirSeconds = AirSeconds,
                ReclaimProtectCycles = ReclaimProtectCycles,
                SpareCycles = SpareCycles,
                Cancellable = Cancellable,
                SiegeSeconds = SiegeSeconds,
                SiegeSoloSeconds = SiegeSoloSeconds
            };
        }

        public static CondemnSettings For(FloorData floor)
        {
            // Only the cycle comes from the floor, converted from minutes: 6 becomes 360 s. A
            // floor without CondemnationCycle gets a cycle of 0 s, and the other fields keep their
            // defaults.
            return new CondemnSettings { CycleSeconds = (floor.CondemnationCycle ?? 0) * 60 };
        }
    }
}
