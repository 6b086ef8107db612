using System;

namespace Submersion.Model
{
    /// <summary>
    /// Compteur de dose : monte pendant l'exposition ; à 100 % c'est l'évanouissement et
    /// le compteur repart de <see cref="AfterKnockdown"/> ; la douche le vide.
    /// </summary>
    public sealed class DoseMeter
    {
        public const double Max = 100;

        /// <summary>Valeur à la reprise après l'évanouissement.</summary>
        public const double AfterKnockdown = 60;

        /// <summary>Vitesse de montée par défaut, en %/s d'exposition.</summary>
        public const double Rate = 5;

        /// <summary>
        /// Valeur de la dose (0..<see cref="Max"/>).
        /// </summary>
        public double Value { get; private set; }

        /// <summary>Remplissage du compteur, en pour cent (0..100).</summary>
        public double Percent => Value / Max * Max;

        /// <summary>
        /// Monte pendant une exposition, à la vitesse donnée (%/s). Retourne vrai quand le
        /// compteur vient de saturer.
        /// </summary>
        public bool Tick(double seconds, bool exposed, double rate = Rate)
        {
            // A zero duration is allowed and changes nothing.
            if (seconds < 0)
                throw new ArgumentOutOfRangeException(nameof(seconds), "seconds ne peut pas être négatif.");
            // A tick without exposure never lowers the dose. Only Shower empties it.
            if (!exposed)
                return false;
            // For example, 95 plus 5 %/s over 1.5 s gives 102.5, which saturates. The excess is
            // discarded, so one long tick saturates at most once.
            Value += rate * seconds;
            if (Value >= Max)
            {
                // The reset is below Max, so the next saturation needs 40 more points.
                Value = AfterKnockdown;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Vide le compteur : la dose revient à zéro.
        /// </summary>
        public void Shower() => Value = 0;
    }
}
