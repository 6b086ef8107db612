// The floor clock: a count-up bar from 0 to 100% over `seconds` (scaled by the player
// count), reaching its critical state at 100%. `rate` (an expression, 100 = normal pace)
// speeds it up or slows it down; 0 stops it. Crossing 50, 75 and 90% emits a threshold.
namespace Submersion.Model.Puzzles
{
    public sealed class FloorClock : DeviceType
    {
        private static readonly int[] Thresholds = { 50, 75, 90 };
        public const int Full = 1000000;       // millionths: the bar is exact, never rounded per tick

        public override string Name { get { return "floor_clock"; } }

        public override string[] Params { get { return new[] { "seconds!", "rate" }; } }
        public override string[] ExprParams { get { return new[] { "rate" }; } }
        public override string[] Events { get { return new[] { "threshold", "critical" }; } }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("progress", 0), ("percent", 0), ("critical", 0) };   // seconds live on params
        }

        public override void Tick(DeviceContext d)
        {
            // Once critical, the clock stops for good.
            if (d.Get("critical") != 0) return;
            // At least 1 tick, so the division below never divides by zero. Example: 600 s at 10
            // ticks/s with a factor of 1 is 6000 ticks, giving a step of 1000000 / 6000 ≈ 166.67,
            // rounded to 167 per tick.
            int ticks = System.Math.Max(1, (int)System.Math.Round(
                d.Ticks(d.Seconds("seconds", 600)) * DifficultyRules.PlayersFactor(d.Players)));
            // No `rate` param = the normal pace.
            int percent = d.Param("rate") == null ? 100 : System.Math.Max(0, d.Int("rate", 0));
            int before = d.Get("percent");
            int progress = System.Math.Min(Full, d.Get("progress")
                + (int)System.Math.Round((double)Full * percent / 100 / ticks));
            d.Set("progress", progress);
            // Each percent point is 10000 millionths.
            int now = progress / 10000;    // percent points rounded down: the bar only rises to 100
            d.Set("percent", now);
            foreach (int t in Thresholds)
                if (before < t && now >= t) d.Emit("threshold", t);
            if (progress >= Full)
            { d.Set("critical", 1); d.Emit("critical"); }
        }
    }
}
