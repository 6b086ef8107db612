using System;

namespace Submersion.Model
{
    /// <summary>
    /// Refroidissement d'un joueur, de 0 à Max. Au froid il monte selon le
    /// palier, blotti il monte moins vite, au chaud il redescend de
    /// WarmRate/s, hors du froid de 1/s. Ralenti dès Slow, figé à Max.
    /// </summary>
    public sealed class ColdMeter
    {
        public const double Max = 100;
        public const double Slow = 50; // Mi-jauge.
        public const double WarmRate = 10;
        public const double HuddleRate = 1;  // Blotti, la montée ralentit.
        public const int FrozenAir = 25;
        public const double SlowSpeed = 0.8;   // Mouvement 0,8x...
        public const double SlowActions = 1.25; // ...actions 1,25x.

        public double Value { get; private set; }

        /// <summary>Montée par seconde selon le palier.</summary>
        public static double Rate(int level) { return level <= 0 ? 0 : level == 1 ? 1 : level == 2 ? 2 : 4; }

        public void Tick(double seconds, int level, bool warm, bool huddled)
        {
            // Zero or negative elapsed time leaves Value unchanged.
            if (seconds <= 0) return;
            // Warmth ignores level and huddling and cools by 10 per second. Huddling removes 1 per
            // second: level 1 gives 0, level 2 gives 1, level 3 and above give 3.
            double rate = warm ? -WarmRate : Rate(level) - (huddled ? HuddleRate : 0);
            // Outside the cold, without warmth, Value drops by 1 per second, or by 2 when huddled:
            // 30 becomes 20 after 5 s huddled.
            if (level <= 0 && !warm) rate = -1 - (huddled ? HuddleRate : 0);
            // Value is clamped between 0 and Max, so it can't go negative or past Max.
            Value = Math.Max(0, Math.Min(Max, Value + rate * seconds));
        }

        /// <summary>Ralenti dès Slow : mouvement 0,8x, actions 1,25x.</summary>
        public bool Slowed { get { return Value >= Slow; } }

        /// <summary>Immobilisé à Max.</summary>
        public bool Frozen { get { return Value >= Max - 1e-9; } }

        /// <summary>Le facteur à appliquer aux déplacements.</summary>
        public double SpeedFactor { get { return Slowed ? SlowSpeed : 1; } }

        /// <summary>Le facteur à appliquer aux actions.</summary>
        public double ActionFactor { get { return Slowed ? SlowActions : 1; } }

        /// <summary>Un joueur relevé repart d'un corps chaud.</summary>
        public void Reset() { Value = 0; }
    }
}
