using System;

namespace Submersion.Model
{
    /// <summary>
    /// Un joueur immobile sous le givre est saisi après cinq secondes.
    /// </summary>
    public sealed class FrostGrip
    {
        public const double Limit = 5;
        public double Still { get; private set; }

        /// <summary>
        /// Accumule <paramref name="seconds"/> quand le joueur est sous givre
        /// et immobile ; remet à zéro dès qu'il bouge ou sort. Renvoie vrai
        /// quand le seuil est dépassé, puis repart de zéro.
        /// </summary>
        public bool Update(double seconds, bool underFrost, bool moving)
        {
            if (seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds),
                "seconds doit être ≥ 0.");
            if (underFrost && !moving)
            {
                Still += seconds;
                // Strictly above the limit: in 0.5 s steps, ten steps make exactly 5 and do not
                // trigger, the eleventh does.
                if (Still > Limit)
                {
                    // After a grip the count restarts, so staying still grips again after another
                    // 5 s.
                    Still = 0;
                    return true;
                }
            }
            else
                Still = 0;
            return false;
        }
    }
}
