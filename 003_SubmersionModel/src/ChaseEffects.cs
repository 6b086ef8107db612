namespace Submersion.Model
{
    /// <summary>
    /// Effets d'ambiance des poursuites selon le danger : air, dose, montée
    /// et glissade.
    /// </summary>
    public static class ChaseEffects
    {
        /// <summary>Réserve d'air : 40 s sous l'eau, 80 s dans la fumée ou le gaz.</summary>
        public static double AirSeconds(string kind)
        {
            switch (kind)
            {
                case "water": return 40;
                case "smoke": return 80;
                case "gas": return 80;
                // Any other kind, including null, returns 0.
                default: return 0;
            }
        }

        /// <summary>Le noir alourdit la montée.</summary>
        public static double ClimbFactor(string kind, bool underFront)
        {
            // Only darkness under the front changes the climb, halving it; every other case keeps
            // factor 1.
            return underFront && kind == "dark" ? 0.5 : 1;
        }

        /// <summary>Sous le front, la contamination dose.</summary>
        public static double DoseRate(string kind, bool underFront)
        {
            // The rate is 5 only for contamination under the front; otherwise it is 0.
            return kind == "contamination" && underFront ? 5 : 0;
        }

        /// <summary>Le givre rend le barreau glissant.</summary>
        public static bool Slippery(string kind, bool underFront)
        {
            return underFront && kind == "frost";
        }
    }
}
