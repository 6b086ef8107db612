using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>
    /// A section's free-run score, computed from what it cost. Pure.
    /// </summary>
    public static class FreeRunScore
    {
        /// <summary>The score a run starts from before costs and bonuses.</summary>
        public const int Base = 10000;

        /// <summary>The score of a section, with a bonus when nobody went down. Never negative.</summary>
        public static int Of(FloorStats s, bool nobodyDown)
        {
            if (s is null)
                return 0;
            // For example, 600 s, 2 hints, 1 failure, 1 trap, 3 archives, 1 reclaimed room and
            // nobody down give 10000 − 1200 − 600 − 1000 − 200 + 450 + 100 + 500 = 8050.
            var score = Base
                - 2 * s.Seconds
                - 300 * s.Hints
                - 1000 * s.Failures
                - 200 * s.TrapsSprung
                + 150 * s.Archives
                + 100 * s.RoomsReclaimed
                + (nobodyDown ? 500 : 0);
            // The time cost alone reaches zero at 5000 seconds, since 2 × 5000 = 10000.
            return Math.Max(0, score);
        }
    }

    /// <summary>
    /// The local leaderboard per section, ten entries each, kept on the machine.
    /// Pure data with a json round-trip.
    /// </summary>
    public sealed class FreeRunBoard
    {
        [JsonProperty("etages")] public Dictionary<string, List<Entry>> Floors =
            new Dictionary<string, List<Entry>>(StringComparer.Ordinal);

        /// <summary>One leaderboard line.</summary>
        public sealed class Entry
        {
            [JsonProperty("score")] public int Score;
            [JsonProperty("joueurs")] public int Players;
            [JsonProperty("date")] public DateTime Date;
        }

        /// <summary>A section's entries, best first.</summary>
        public IReadOnlyList<Entry> Of(string floor)
        {
            // A null section reads as the "" key. A section with no entry returns an empty array,
            // not the stored list.
            return Floors.TryGetValue(floor ?? "", out var board) ? board : Array.Empty<Entry>();
        }

        /// <summary>How many entries a section keeps.</summary>
        public const int Size = 10;

        /// <summary>
        /// Adds a scored run and reports its rank: ten lines by score, oldest first on a tie;
        /// 0 if the run fell off the list or the section is empty.
        /// </summary>
        public int Add(string floor, int score, int players, DateTime date)
        {
            if (string.IsNullOrEmpty(floor))
                return 0;
            // The list is replaced on every Add, so a list taken earlier from Of no longer
            // reflects the board.
            if (!Floors.TryGetValue(floor, out var board))
                Floors[floor] = board = new List<Entry>();
            var entry = new Entry { Score = score, Players = players, Date = date };
            board.Add(entry);
            // Ties go oldest first. Equal score and date keep insertion order, so a newcomer ranks
            // after its equals and is cut first.
            var kept = board.OrderByDescending(e => e.Score).ThenBy(e => e.Date).Take(Size).ToList();
            Floors[floor] = kept;
            // The new entry is found by reference. If it was cut, IndexOf gives -1 and the rank is
            // 0.
            var rank = kept.IndexOf(entry);
            return rank >= 0 ? rank + 1 : 0;
        }

        public string Save()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static FreeRunBoard Parse(string json)
        {
            try
            {
                // Null or empty json, or a literal null, gives an empty board. Malformed json also
                // gives an empty board, so all stored entries are lost. Only JsonException is
                // caught.
                return JsonConvert.DeserializeObject<FreeRunBoard>(json ?? "") ?? new FreeRunBoard();
            }
            catch (JsonException)
            {
                return new FreeRunBoard();
            }
        }
    }
}
