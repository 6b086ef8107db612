using System;

namespace Submersion.Model
{
    // The footholds inside the elevator cage. Each foothold is a band of Rise metres
    // above its bottom; a player at the foot of a band can climb it, by the box, a
    // boost or a hand from another player.
    public static class CageLedges
    {
        public const double Rise = 2.2;
        public const double BoostSeconds = 2.0;
        public const double HandSeconds = 3.0;
        public const double HandBothSeconds = 2.0;
        /// <summary>Seconds per foothold in a solo run.</summary>
        public const double BoxSeconds = 4.0;

        /// <summary>Vertical distance from a landing at which the bands are read.</summary>
        public const double Reach = 0.45;

        /// <summary>Floor heights of the footholds in a cage of this height:
        /// one metre, and 55% of the height but at least 4.2 m.</summary>
        public static double[] Bottoms(double height)
        {
            // For example, height 10 gives bottoms 1.0 and 5.5; height 6 gives 3.3, raised to 4.2.
            return new[] { 1.0, Math.Max(4.2, height * 0.55) };
        }

        /// <summary>Index of the zone containing y, or -1 between floors.</summary>
        public static int Within(double y, double[] bottoms)
        {
            for (int i = 0; i < bottoms.Length; i++)
                if (y >= bottoms[i] - 1e-6 && y < bottoms[i] + Rise - 1e-6) return i;
            return -1;
        }

        /// <summary>On a landing: where a climb starts. Within reach the actor is
        /// on the foothold; the lowest zone also serves everything below it.</summary>
        public static bool AtFoot(double y, double[] bottoms, int i)
        {
            return Math.Abs(y - bottoms[i]) <= Reach
                || (i == 0 && y <= bottoms[0] + Reach);
        }

        /// <summary>Near the top of the band and up to two metres above it.</summary>
        public static bool Above(double y, double[] bottoms, int i)
        {
            // For example, bottom 1.0 gives 2.75 to 5.2.
            return y >= bottoms[i] + Rise - Reach && y <= bottoms[i] + Rise + 2.0;
        }

        /// <summary>The climb in metres per second: the given pace with the box,
        /// 1.1 m/s with a boost, or the band over the hand's time.</summary>
        public static double Speed(bool box, bool boost, bool hand, bool climberHolds, double normal)
        {
            // The box takes precedence over a boost, and a boost over a hand; no aid gives 0.
            if (box) return normal;
            if (boost) return 1.1;
            // 2.2 / 3 is about 0.73 m/s, or 1.1 m/s when the climber also holds.
            if (hand) return Rise / (climberHolds ? HandBothSeconds : HandSeconds);
            return 0;
        }

        /// <summary>A solo run: the box time per foothold plus the cage's height
        /// at the given pace.</summary>
        public static double SoloSeconds(double height, double normal)
        {
            // For example, height 10 at 1 m/s takes two footholds × 4 s + 10 s = 18 s.
            return Bottoms(height).Length * BoxSeconds + height / normal;
        }
    }
}
