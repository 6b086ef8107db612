/*
 * Maps crew slots 0 to 3 to a fixed name table. Label prefixes the 1-based slot number, so slot 0
 * gives "T-1" followed by the first name. Any slot outside 0 to 3 throws.
 */
using System;

namespace Submersion.Model
{
    /// <summary>
    /// Équipe d'intervention : quatre slots stables dans toute la campagne.
    /// </summary>
    public static class Crew
    {
        public static readonly string[] Names = { "Marchand", "Benali", "Garnier", "Fontaine" };
        public static string Label(int slot)
        {
            if (slot < 0 || slot > 3) throw new ArgumentOutOfRangeException(nameof(slot), "Le slot doit être entre 0 et 3.");
            return $"T-{slot + 1} {Names[slot]}";
        }
        public static string Short(int slot)
        {
            if (slot < 0 || slot > 3) throw new ArgumentOutOfRangeException(nameof(slot), "Le slot doit être entre 0 et 3.");
            return Names[slot];
        }
    }
}
