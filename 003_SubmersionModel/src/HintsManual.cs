using System;
using System.Collections.Generic;

namespace Submersion.Model
{
    /// <summary>
    /// Le manuel des secours : les paliers lus par énigme, et le coût de
    /// la première lecture de chaque palier selon la difficulté.
    /// </summary>
    public sealed class HintsManual
    {
        /// <summary>
        /// A bit mask per puzzle id: bit l is set once level l has been read. Bit 0 is the trial.
        /// </summary>
        readonly Dictionary<string, int> read = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Palier de secours le plus élevé lu, 0 si rien.</summary>
        public int Highest(string id)
        {
            read.TryGetValue(id, out int mask);
            // Bit 0 is ignored, so having read only the trial returns 0.
            for (int l = 3; l > 0; l--)
                if ((mask & 1 << l) != 0) return l;
            return 0;
        }

        /// <summary>
        /// Lit le palier <paramref name="level"/> (0 essai, 1-3 secours).
        /// Renvoie true et la <paramref name="cost"/> en secondes (le coût selon
        /// la difficulté n'est déduit qu'à la première lecture de ce
        /// palier) ; false si le palier est hors limites ou fermé.
        /// </summary>
        public bool Consult(string id, int level, Difficulty difficulty, out int cost)
        {
            cost = 0;
            if (string.IsNullOrEmpty(id) || level < 0 || level > 3) return false;
            int c = DifficultyRules.HintCostSeconds(difficulty, level);
            // A negative cost means the level is closed at this difficulty, and nothing is
            // recorded.
            if (c < 0) return false;
            read.TryGetValue(id, out int mask);
            // Only the first read is charged. A reread returns true with a cost of 0.
            if ((mask & 1 << level) == 0) cost = c;
            read[id] = mask | 1 << level;
            return true;
        }
    }
}
