/*
 * Picks a slot from 0 to 3 deterministically from a seed, then writes the matching "T-n" label
 * into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Submersion.Model
{
    public static class TwistSubject
    {
        public const string Placeholder = "T-x";

        public static int Pick(int seed, IEnumerable<int> slots)
        {
            List<int> pool = slots.Where(s => s >= 0 && s <= 3).Distinct().OrderBy(s => s).ToList();
            // Out-of-range and duplicate slots are dropped, and the rest is sorted. The uint cast
            // keeps negative seeds valid. For example, slots {3,1,1} with seed 5 give the pool
            // [1,3], and index 5 % 2 = 1 picks 3.
            return pool.Count == 0 ? -1 : pool[(int)((uint)seed % (uint)pool.Count)];
        }

        /// <summary>T-x dans le texte, remplacé par T-(slot + 1) ; null si le texte est null.</summary>
        public static string Apply(string text, int slot)
        {
            // A slot outside 0–3, including Pick's -1, leaves the text unchanged.
            return text == null || slot < 0 || slot > 3
                ? text
                : text.Replace(Placeholder, "T-" + (slot + 1));
        }
    }
}
