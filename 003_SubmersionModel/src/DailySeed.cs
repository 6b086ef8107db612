using System;
using System.Globalization;

namespace Submersion.Model
{
    /// <summary>
    /// Graine de l'épreuve quotidienne : la même pour tous à une date UTC donnée,
    /// quelle que soit la langue.
    /// </summary>
    public static class DailySeed
    {
        /// <summary>Hachage 32 bits FNV-1a des 8 chiffres AAAAMMJJ, bit de signe retiré.</summary>
        public static int For(DateTime utc) =>
            Fnv1a32(utc.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)) & 0x7fffffff;

        /// <summary>Libellé de la date, jj/mm/aaaa.</summary>
        public static string Label(DateTime utc) =>
            $"Quotidienne du {utc.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}";

        private static int Fnv1a32(string text)
        {
            // Multiplication must wrap modulo 2^32, even in builds that check overflow.
            unchecked
            {
                // These are the FNV-1a 32-bit offset basis and prime. The input is only ASCII
                // digits, one UTF-16 unit per character.
                uint hash = 2166136261;
                foreach (var c in text)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }
    }
}
