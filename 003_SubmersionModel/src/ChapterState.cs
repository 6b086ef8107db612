using System;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    // Common state for a campaign floor, shared by the client and the room.
    //
    // The floor seed mixes the floor's own id into the campaign seed, so adding a
    // floor, or changing one floor's content, cannot shift another's randomness.

    /// <summary>
    /// The state one floor of a campaign is built on: its data and its puzzle engine.
    /// </summary>
    public sealed class ChapterState
    {
        public readonly FloorData Floor;
        public readonly PuzzleEngine Puzzles;

        public ChapterState(FloorData floor, PuzzleData puzzles, int seed, int players)
        {
            Floor = floor ?? throw new ArgumentNullException("floor");
            // A null PuzzleData builds the engine over empty puzzle data.
            Puzzles = new PuzzleEngine(puzzles ?? new PuzzleData(), FloorSeed(seed, floor.Id), players);
        }

        /// <summary>
        /// The seed one floor draws from, from the campaign seed and the floor's
        /// own id. FNV-1a keeps it replayable and stable across machines, since
        /// nothing here depends on the platform's string hash.
        /// </summary>
        public static int FloorSeed(int campaignSeed, string floorId)
        {
            unchecked
            {
                // The campaign seed is XORed into the FNV offset basis, so seed 0 starts from the
                // plain basis.
                uint h = (uint)(campaignSeed ^ unchecked((int)2166136261));
                // Each UTF-16 char is hashed as one unit, not as bytes; the uint arithmetic wraps.
                foreach (char c in floorId) h = (h ^ c) * 16777619u;
                return (int)h;
            }
        }
    }
}
