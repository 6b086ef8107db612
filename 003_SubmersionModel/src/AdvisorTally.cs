/*
 * Tallies resolved proposal outcomes per AI in a nested dictionary. Record accepts only "egide" or
 * "echo" and counts one of three tracked states, Count reads one tally, and AcceptanceRate divides
 * executed outcomes by all resolved ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Submersion.Model
{
    /// <summary>
    /// Outcomes of advisor proposals, counted per AI. Only resolved outcomes
    /// (executed, cancelled, expired) are counted.
    /// </summary>
    public sealed class AdvisorTally
    {
        private readonly Dictionary<string, Dictionary<ProposalState, int>> _counts =
            new Dictionary<string, Dictionary<ProposalState, int>>(StringComparer.Ordinal);

        private static readonly ProposalState[] _tracked =
            { ProposalState.Executed, ProposalState.Cancelled, ProposalState.Expired };

        public void Record(string ai, ProposalState outcome)
        {
            // An unknown AI throws even when its outcome would be ignored, since this check runs
            // first.
            if (ai != "egide" && ai != "echo")
                throw new ArgumentException("IA inconnue : " + ai, "ai");
            // Any other state returns silently, so it never reaches counts or the rate's
            // denominator.
            if (!_tracked.Contains(outcome)) return;
            Dictionary<ProposalState, int> c;
            if (!_counts.TryGetValue(ai, out c)) { c = new Dictionary<ProposalState, int>(); _counts[ai] = c; }
            int n;
            c[outcome] = c.TryGetValue(outcome, out n) ? n + 1 : 1;
        }

        public int Count(string ai, ProposalState outcome)
        {
            Dictionary<ProposalState, int> c;
            // Count does not validate the AI, so an unknown name just reads zero.
            if (!_counts.TryGetValue(ai, out c)) return 0;
            int n;
            return c.TryGetValue(outcome, out n) ? n : 0;
        }

        public double AcceptanceRate(string ai)
        {
            Dictionary<ProposalState, int> c;
            if (!_counts.TryGetValue(ai, out c)) return 0.0;
            int executed = c.TryGetValue(ProposalState.Executed, out executed) ? executed : 0,
                cancelled = c.TryGetValue(ProposalState.Cancelled, out cancelled) ? cancelled : 0,
                expired = c.TryGetValue(ProposalState.Expired, out expired) ? expired : 0;
            int total = executed + cancelled + expired;
            // For example, 3 executed, 1 cancelled and 2 expired give 3/6 = 0.5, and no outcomes
            // give 0.0 rather than a division by zero.
            return total == 0 ? 0.0 : (double)executed / total;
        }
    }
}
