namespace Submersion.Model
{
    /// <summary>
    /// Le type d'une liaison dit à quelle allure on la traverse.
    /// </summary>
    public static class Passages
    {
        public const string Ladder = "ladder";
        public const string Conduit = "conduit";
        public const string Stairs = "stairs";
        public const string Cage = "cage";

        /// <summary>
        /// Allure en secondes par mètre ; tout autre passage, null
        /// compris, vaut l'échelle (1,5).
        /// </summary>
        public static double Speed(string passage)
        {
            // In seconds per metre. For example, 10 m takes 22 s by stairs and 10 s by conduit.
            switch (passage)
            {
                case Conduit: return 1.0;
                case Stairs: return 2.2;
                case Cage: return 1.2;
                default: return 1.5;
            }
        }

        /// <summary>
        /// Null counts as known, matching the ladder default. Unknown strings still get 1.5 from
        /// Speed.
        /// </summary>
        public static bool Known(string passage) =>
            passage == null || passage == Ladder || passage == Conduit
                || passage == Stairs || passage == Cage;
    }
}
