using System;
using System.Collections.Generic;
using System.Linq;

namespace Submersion.Model
{
    // Delegation by a strict majority of the players present. Only players actually
    // in the round are counted, so an idle or departed player is neither counted nor
    // able to block. An empty round never delegates.
    public sealed class DelegationBallot
    {
        private readonly Dictionary<ulong, bool> votes = new Dictionary<ulong, bool>();

        public void Vote(ulong player, bool delegated) { votes[player] = delegated; }

        /// <summary>True when a strict majority of the players present say they want
        /// the work done by someone else. Players not in the round are ignored.</summary>
        public bool Resolve(IEnumerable<ulong> present)
        {
            // Duplicates are dropped, so a player listed twice counts once.
            ulong[] roster = present.Distinct().ToArray();
            if (roster.Length == 0) return false;
            int say = roster.Count(p => { bool d; return votes.TryGetValue(p, out d) && d; });
            // Strict majority: 2 of 3 delegates, 2 of 4 does not. Votes from absent players stay
            // stored but are not counted.
            return say * 2 > roster.Length;
        }

        public void Clear() { votes.Clear(); }
        public bool Said(ulong player) { bool d; return votes.TryGetValue(player, out d) && d; }
    }
}
