using System;

namespace Submersion.Model
{
    using System.Globalization;

    /// <summary>
    /// Le montant d'eau est un nombre entier d'unités, affiché en mètres,
    /// en français.
    /// </summary>
    public static class WaterUnits
    {
        /// <summary>Une unité de niveau d'eau vaut 7 mm.</summary>
        public const double MetresPerUnit = 0.006999999999999999;

        /// <summary>Mètres d'un montant d'eau.</summary>
        public static double ToMetres(int units)
        {
            // 100 units give about 0.7 m.
            return units * MetresPerUnit;
        }

        public static int FromMetres(double metres)
        {
            // Rounds to the nearest unit, halves away from zero: 0.7 m gives 100 units.
            return (int)Math.Round(metres / MetresPerUnit, MidpointRounding.AwayFromZero);
        }

        /// <summary>Libellé d'affichage en mètres, virgule décimale ; zéro pour un montant
        /// négatif.</summary>
        public static string Label(int units)
        {
            if (units < 0)
            {
                return "0,00 m";
            }
            // fr-FR uses a decimal comma: 100 units read "0,70 m".
            return ToMetres(units).ToString("F2", CultureInfo.GetCultureInfo("fr-FR")) + " m";
        }
    }
}
