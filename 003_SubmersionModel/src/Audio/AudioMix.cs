/*
 * Pure static audio rules with no state of their own: track names are built from a floor string,
 * the pad level ramps with a clock percentage, and unease sounds get a delay, a distance and a
 * clip index from unit values the caller draws. Fade moves a level toward a target by the elapsed
 * time, so the caller keeps the current level and supplies dt each frame.
 */
using System;

namespace Submersion.Model.Audio
{
    /// <summary>
    /// Règles audio : noms des pistes, niveau de la nappe, délais et
    /// distances des sons d'inquiétude, sans dépendre d'un AudioSource ou
    /// d'une horloge.
    /// </summary>
    public static class AudioMix
    {
        public const string Folder = "Audio";

        public const string Rhythm = "musique_rythme";
        public const string Menu = "musique_menu";

        /// <summary>
        /// The pad stays at PadFloor up to 25% of the clock and reaches 1.0 at 90%; for example,
        /// 57.5% gives t = 0.5 and a level of 0.20 + 0.8 × 0.5 = 0.60.
        /// </summary>
        public const double PadStart = 25.0;      // % de l'horloge
        public const double PadFull = 90.0;
        public const double PadFloor = 0.20;
        public const double PadDuringAscent = 0.35;

        public const int UneaseCount = 8;
        public const double UneaseFirst = 75.0;
        public const double UneaseMin = 55.0;
        public const double UneaseMax = 140.0;
        public const double UneaseNear = 14.0;
        public const double UneaseFar = 26.0;

        public static string Ambience(string floor) { return "ambiance_" + floor; }
        public static string Pad(string floor) { return "musique_nappe_" + floor; }
        public static string Motif(string floor) { return "motif_" + floor; }

        /// <summary>
        /// Un clockPercent négatif donne le niveau plancher. En remontée, la
        /// nappe garde un niveau fixe.
        /// </summary>
        public static double PadLevel(double clockPercent, bool ascending)
        {
            if (ascending) return PadDuringAscent;
            if (clockPercent < 0.0) return PadFloor;

            double span = PadFull - PadStart;
            // Clamping t to [0,1] holds the level at 1.0 above 90% and at the floor below 25%.
            double t = Math.Max(0.0, Math.Min(1.0,
                (clockPercent - PadStart) / span));
            return PadFloor + (1.0 - PadFloor) * t;
        }

        public static string Unease(int index)
        {
            // Indices are zero-based but names are one-based, so index 0 gives "inquietude_1".
            return "inquietude_" + (index + 1);
        }

        public static double UneaseDelay(double u)
        {
            // u is clamped to [0,1], so the delay stays between 55 and 140; u = 0.5 gives 97.5.
            return UneaseMin + (UneaseMax - UneaseMin) * Math.Max(0.0, Math.Min(1.0, u));
        }

        public static double UneaseDistance(double u)
        {
            // u = 0.5 gives a distance of 14 + 12 × 0.5 = 20.
            return UneaseNear + (UneaseFar - UneaseNear) *
                Math.Max(0.0, Math.Min(1.0, u));
        }

        public static int UneasePick(double u, int last, int count)
        {
            // A count of 0 or 1 returns 0, including when there is no clip.
            if (count <= 1) return 0;
            // Clamping below 1 keeps the computed index under the slot count.
            u = Math.Max(0.0, Math.Min(0.999999, u));
            bool hasLast = last >= 0 && last < count;
            // When last is valid, the draw uses count − 1 slots and then steps past last, so the
            // same clip never plays twice in a row; for example, count 8, last 3 and u 0.5 give 3,
            // which becomes 4.
            int i = (int) (u * (hasLast ? count - 1 : count));
            if (hasLast && i >= last) i++;
            return i;
        }

        public static bool UneaseAllowed(string floor, bool ascending)
        {
            // The comparison is exact and case-sensitive.
            return !ascending && floor != "Surface";
        }

        /// <summary>
        /// Rythme à plein en cas de brèche ou de remontée, absent sinon.
        /// </summary>
        public static double RhythmLevel(bool breach, bool ascending)
        {
            return breach || ascending ? 1.0 : 0.0;
        }

        public static double Fade(double current, double target, double dt,
                                  double seconds = 2.0)
        {
            // A non-positive duration snaps straight to the target.
            if (seconds <= 0.0) return target;
            // Each call moves by dt / seconds without overshooting the target; for example, 0.2
            // toward 1.0 with dt 0.5 and seconds 2 gives 0.45.
            double step = dt / seconds;
            return current < target
                ? Math.Min(target, current + step)
                : Math.Max(target, current - step);
        }
    }
}
