using System;

namespace Submersion.Model
{
    /// <summary>
    /// Choix de difficulté.
    /// </summary>
    public enum Difficulty
    {
        /// <summary>Horloges plus tardives, condamnations plus espacées que Standard.</summary>
        Recit = 1,

        /// <summary>Le niveau prévu par la conception.</summary>
        Standard = 0,

        /// <summary>Horloges plus courtes, pas de dernier palier d'indice. Piège ÉGIDE dès N−6.</summary>
        Abyssal = 2,
    }

    /// <summary>
    /// An undefined value shows its enum name, and its summary is empty.
    /// </summary>
    public static class DifficultyText
    {
        public static string Label(Difficulty d) => d switch
        {
            Difficulty.Recit => "Facile",
            Difficulty.Standard => "Normal",
            Difficulty.Abyssal => "Difficile",
            _ => d.ToString(),
        };

        public static string Summary(Difficulty d) => d switch
        {
            Difficulty.Recit =>
                "Horloges plus longues, condamnations plus espacées, pièges d'ÉGIDE plus rares, indices gratuits. Après un échec, l'étage recommence.",
            Difficulty.Standard =>
                "L'expérience prévue. Après un échec, retour au début du jalon (N−7, N−5, N−3, N−1).",
            Difficulty.Abyssal =>
                "Horloges courtes, condamnations serrées, pas de dernier palier d'indice, ÉGIDE piège dès N−6. Après un échec, retour au début du jeu. Choix définitif.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Barème des paliers de difficulté.
    /// </summary>
    public static class DifficultyRules
    {
        /// <summary>+20 % horloges pour un pilote seul, +10 % pour deux, rien dès trois.</summary>
        public static double PlayersFactor(int players) => players switch
        {
            <= 1 => 1.20,
            2 => 1.10,
            _ => 1.00,
        };

        /// <summary>
        /// An undefined value scales like Standard.
        /// </summary>
        public static double ClockFactor(Difficulty d) => d switch
        {
            Difficulty.Recit => 1.5,
            Difficulty.Standard => 1.0,
            Difficulty.Abyssal => 0.85,
            _ => 1.0,
        };

        /// <summary>
        /// Facteur appliqué aux fenêtres de condamnation. Le hasard du tirage reste,
        /// seule la borne bouge.
        /// </summary>
        public static double CondemnFactor(Difficulty d) => d switch
        {
            Difficulty.Recit => 1.5,
            Difficulty.Standard => 1.0,
            Difficulty.Abyssal => 0.8,
            _ => 1.0,
        };

        /// <summary>
        /// Le piège ÉGIDE de l'étage à cette difficulté (0 = aucun). Normal :
        /// <see cref="TrapRules.TrapEvery"/> ; Facile : le double ; Difficile : table propre,
        /// dès N−6.
        /// </summary>
        public static int TrapEvery(Difficulty d, string floor) => d switch
        {
            Difficulty.Standard => TrapRules.TrapEvery(floor),
            Difficulty.Recit => TrapRules.TrapEvery(floor) * 2,
            Difficulty.Abyssal => AbyssalTrapEvery(floor),
            _ => 0,
        };

        /// <summary>
        /// Piège anticipé en Difficile : de N−6 à N−2, 0 ailleurs.
        /// </summary>
        private static int AbyssalTrapEvery(string floor) => floor switch
        {
            "N-6" => 6,
            "N-5" => 5,
            "N-4" => 4,
            "N-3" => 3,
            "N-2" => 3,
            _ => 0,
        };

        /// <summary>
        /// Mise à l'échelle d'une horloge de la campagne par le palier ; une valeur nulle ou
        /// négative (sans compte à rebours) reste telle quelle.
        /// </summary>
        public static int ScaleClock(int seconds, Difficulty d) =>
            seconds <= 0 ? seconds : (int)Math.Round(seconds * ClockFactor(d), MidpointRounding.AwayFromZero);

        /// <summary>
        /// Coût en secondes d'horloge du palier d'indice (0..3) : les paliers 0 et 1 sont
        /// gratuits ; Facile : tout est gratuit ; Normal : 20 s pour le 2, 45 s pour le 3 ;
        /// Difficile : 20 s pour le 2, le 3 n'existe pas (-1).
        /// </summary>
        public static int HintCostSeconds(Difficulty d, int level)
        {
            // The range check runs before the difficulty, so level 4 throws in every difficulty. A
            // result of −1 means the tier is unavailable and must not be subtracted from a clock.
            if (level is < 0 or > 3)
                throw new ArgumentOutOfRangeException(nameof(level), "level doit être entre 0 et 3.");
            // Tiers 0 and 1 are free in every difficulty.
            if (level <= 1)
                return 0;
            return d switch
            {
                Difficulty.Recit => 0,
                Difficulty.Standard => level == 2 ? 20 : 45,
                Difficulty.Abyssal => level == 2 ? 20 : -1,
                _ => 0,
            };
        }
    }

    /// <summary>
    /// Quoi relancer après l'échec de l'étage selon le palier : Facile — l'étage
    /// recommence ; Normal — le début du jalon ; Difficile — tout.
    /// </summary>
    public static class FailureRules
    {
        /// <summary>Longueur d'un jalon, en étages.</summary>
        public const int MilestoneFloors = 2;

        /// <summary>
        /// Une reprise renforcée est-elle proposée pour cette section ? Seulement en Normal.
        /// </summary>
        public static bool OffersReinforcement(
            Difficulty difficulty, SectionRetries retries, string section) =>
            difficulty == Difficulty.Standard && retries != null && retries.ReinforcementOffered(section);

        /// <summary>
        /// Any value other than Recit and Abyssal, undefined ones included, restarts at the
        /// milestone.
        /// </summary>
        public static FailureRestart For(Difficulty d) => d switch
        {
            Difficulty.Recit => FailureRestart.Floor,
            Difficulty.Abyssal => FailureRestart.Campaign,
            _ => FailureRestart.Milestone,
        };

        /// <summary>
        /// Niveau de l'étage auquel revenir : Facile l'étage lui-même, Normal le début du
        /// jalon (niveau pair), Difficile le début du jeu ; 0 pour un niveau négatif.
        /// </summary>
        public static int RestartFloor(Difficulty d, int floor)
        {
            // Checked before the difficulty, so a negative level gives 0 in every difficulty.
            if (floor < 0)
                return 0;
            // With 2-floor milestones, floor 5 gives 4 and floor 4 stays 4 in Normal.
            return For(d) switch
            {
                FailureRestart.Floor => floor,
                FailureRestart.Milestone => floor - floor % MilestoneFloors,
                FailureRestart.Campaign => 0,
                _ => floor,
            };
        }
    }
}
