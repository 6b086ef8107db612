/*
 * Holds a workshop starting setup built from three command-line strings: an optional refuge, trust
 * levels for the two AIs, and a list of condemned. Parse trims the refuge and turns a blank one
 * into null. It reads each trust entry as name=integer and throws ContentException for a malformed
 * pair or an unknown name. Any tells whether at least one of these was given.
 */
using System;

namespace Submersion.Model
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Départ d'atelier : refuge, confiance des IA et
    /// condamnés posés d'avance.</summary>
    public sealed class WorkshopStart
    {
        public readonly List<string> Condemned = new List<string>();
        public string Refuge;
        public int? TrustEgide;
        public int? TrustEcho;

        public bool Any
        {
            get { return Refuge != null || TrustEgide != null || TrustEcho != null || Condemned.Count > 0; }
        }

        /// <summary>Les arguments de ligne de commande : <c>trust</c> est <c>egide=7,echo=3</c>,
        /// <c>condemn</c> la liste des condamnés, séparés par virgules ou points-virgules.</summary>
        public static WorkshopStart Parse(string refuge, string trust, string condemn)
        {
            var result = new WorkshopStart
            {
                Refuge = string.IsNullOrWhiteSpace(refuge) ? null : refuge.Trim()
            };
            foreach (string kv in Split(trust))
            {
                string[] parts = kv.Split('=');
                // "egide=7=2" splits into three parts and is rejected, as is a non-numeric value
                // such as "egide=x".
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int value))
                {
                    throw new ContentException("--trust : « " + kv + " » (attendu egide=0..10 ou echo=0..10)");
                }
                // Out-of-range values are clamped, not rejected: egide=15 gives 10 and echo=-2
                // gives 0.
                value = Math.Max(0, Math.Min(10, value));
                // Names are trimmed and case-insensitive; if a name repeats, its last value wins,
                // so "egide=2,egide=5" gives 5.
                switch (parts[0].Trim().ToLowerInvariant())
                {
                    case "egide":
                        result.TrustEgide = value;
                        break;
                    case "echo":
                        result.TrustEcho = value;
                        break;
                    default:
                        throw new ContentException("--trust : IA inconnue « " + parts[0].Trim() + " » (egide ou echo)");
                }
            }
            // Duplicates are removed with the default case-sensitive string comparison, keeping
            // the first occurrence and the original order.
            result.Condemned.AddRange(Split(condemn).Distinct());
            return result;
        }

        private static IEnumerable<string> Split(string list)
        {
            // A null list counts as empty, and blank entries are dropped, so "a; ;b," yields a and
            // b.
            return (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0);
        }
    }
}
