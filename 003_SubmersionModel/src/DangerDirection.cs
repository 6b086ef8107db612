using System;

namespace Submersion.Model
{
    /// <summary>
    /// Direction énoncée d'un danger par rapport au joueur ("devant à droite"). Géométrie
    /// pure, sans capteur ni son.
    /// </summary>
    public static class DangerDirection
    {
        /// <summary>
        /// Huit secteurs de 45°, sens horaire depuis devant : <c>devant</c>,
        /// <c>devant à droite</c>, <c>à droite</c>, <c>derrière à droite</c>, <c>derrière</c>,
        /// <c>derrière à gauche</c>, <c>à gauche</c>, <c>devant à gauche</c>.
        /// </summary>
        public static string Label(int sector) => sector switch
        {
            0 => "devant",
            1 => "devant à droite",
            2 => "à droite",
            3 => "derrière à droite",
            4 => "derrière",
            5 => "derrière à gauche",
            6 => "à gauche",
            7 => "devant à gauche",
            _ => throw new ArgumentOutOfRangeException(nameof(sector), $"secteur invalide : {sector}"),
        };

        /// <summary>
        /// Angle de la cible par rapport au cap, dans (−180, 180] (0 = devant, 90 = à droite).
        /// <paramref name="yawDegrees"/> : 0 = +z, 90 = +x.
        /// </summary>
        public static double Angle(double fromX, double fromZ, double yawDegrees, double toX, double toZ)
        {
            // The arguments are ordered (dx, dz), so 0° is +z and 90° is +x, matching the yaw
            // convention. For example, from (0,0) to (1,1) with yaw 0 the result is 45°, sector 1.
            var world = Math.Atan2(toX - fromX, toZ - fromZ) * 180.0 / Math.PI;
            return Normalize(world - yawDegrees);
        }

        /// <summary>Secteur (indice dans <see cref="Label"/>) d'un angle signé, centré sur 0° pour devant.</summary>
        public static int Sector(double angle) =>
            (int)(((angle + 22.5) % 360 + 360) % 360 / 45.0) % 8;

        /// <summary>Libellé du secteur où se trouve la cible.</summary>
        public static string Describe(
            double fromX, double fromZ, double yawDegrees, double toX, double toZ) =>
            Label(Sector(Angle(fromX, fromZ, yawDegrees, toX, toZ)));

        /// <summary>Signé dans (−180, 180].</summary>
        private static double Normalize(double angle)
        {
            // C# % keeps the dividend's sign, so −190 stays −190 here and becomes 170 below.
            angle %= 360;
            if (angle > 180)
                angle -= 360;
            if (angle <= -180)
                angle += 360;
            return angle;
        }

    }
}
