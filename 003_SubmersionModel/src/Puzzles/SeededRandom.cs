/*
 * Produces repeatable pseudo-random indexes from an integer seed using a xorshift32 state, and
 * uses them to shuffle lists in place.
 */
using System.Collections.Generic;

namespace Submersion.Model.Puzzles
{
    /// <summary>Small deterministic xorshift RNG: the same seed gives the same sequence.
    /// 'salt' separates independent streams.</summary>
    public sealed class SeededRandom
    {
        private uint state;

        public SeededRandom(int seed, uint salt = 0x9E3779B9u)
        {
            state = unchecked((uint)seed * 0x9E3779B1u) ^ salt;
            // A zero state would stay zero under xorshift forever, so it is replaced with 1.
            if (state == 0) state = 1;
        }

        public int Next(int count)
        {
            // xorshift32
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // The state advances even when count is zero or negative; in that case the method
            // returns 0.
            return count <= 0 ? 0 : (int)(state % (uint)count);
        }

        public void Shuffle<T>(IList<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                // Fisher–Yates: j is drawn from 0 to i inclusive, so each element can also stay
                // where it is.
                var j = Next(i + 1);
                var t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }
    }
}
