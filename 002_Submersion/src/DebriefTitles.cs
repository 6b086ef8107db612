using System.Linq;
using Submersion.Model;
using UnityEngine;

namespace Submersion
{
    /// A diver's debrief title, from what they did in the chapter: revives,
    /// downs, documents read, doors and keys opened, hints taken.
    public static class DebriefTitles
    {
        public static string For(NetworkPlayer p) => PlayerTitles.For(
            p.FeatCount(NetworkPlayer.Feat.Revive), p.FeatCount(NetworkPlayer.Feat.Down),
            p.FeatCount(NetworkPlayer.Feat.Read), p.FeatCount(NetworkPlayer.Feat.Door),
            p.FeatCount(NetworkPlayer.Feat.Key), p.FeatCount(NetworkPlayer.Feat.Hint));

        /// The most helpful diver of the crew, revives and keys weighing most.
        /// A lone diver is their own standout.
        public static NetworkPlayer Standout()
        {
            var crew = Object.FindObjectsByType<NetworkPlayer>().Where(p => p.IsSpawned).ToArray();
            // With no spawned diver this returns null. A lone diver is returned without scoring.
            if (crew.Length < 2) return crew.FirstOrDefault();
            // Score is revives×5 + keys×3 + reads + doors; downs and hints count for nothing. One
            // revive and one key (8) beat seven reads (7). The sort is stable, so a tie goes to
            // whoever comes first in crew.
            return crew.OrderByDescending(p => p.FeatCount(NetworkPlayer.Feat.Revive) * 5
                + p.FeatCount(NetworkPlayer.Feat.Key) * 3 + p.FeatCount(NetworkPlayer.Feat.Read)
                + p.FeatCount(NetworkPlayer.Feat.Door)).First();
        }
    }
}
