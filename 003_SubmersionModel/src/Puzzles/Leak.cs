// A leak: repaired by holding for `seconds` while `while` (a boolean expression over device
// state) holds; a repair key speeds the hold up to `keySeconds`. Once fixed it stays fixed.
namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Each repair call adds to `progress` until it reaches the tick count for `seconds` (default
    /// 4). Then `fixed` is set for good and emitted, and later repairs just report Done. The
    /// `while` expression is checked on every call, and release also wipes progress, so the hold
    /// must be unbroken.
    /// </summary>
    public sealed class Leak : DeviceType
    {
        public override string Name { get { return "leak"; } }
        public override string[] Params { get { return new[] { "seconds", "while", "keySeconds" }; } }
        public override string[] ExprParams { get { return new[] { "while" }; } }
        public override string[] Actions { get { return new[] { "repair", "release" }; } }
        public override string[] Events { get { return new[] { "fixed", "blocked" }; } }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("fixed", 0), ("progress", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action == "release") { d.Set("progress", 0); return UseResult.Done; }
            if (action != "repair") return UseResult.UnknownAction;
            if (d.Get("fixed") != 0) return UseResult.Done;
            // A false condition wipes progress, not just pauses it, and emits blocked on each
            // refused call.
            if (!d.Holds("while")) { d.Set("progress", 0); d.Emit("blocked"); return UseResult.Refused; }
            int total = d.Ticks(d.Seconds("seconds", 4));
            // A keyed gain needs both a nonzero value and a keySeconds param, and uses integer
            // division. With seconds 4 at a tick rate of 10 the total is 40. keySeconds 3 gives 40
            // / 30 = 1, no speed-up. keySeconds 1 gives 4 per call, fixed in 10 calls. Both Max(1)
            // guards keep a zero tick count from dividing by zero or yielding no gain.
            int gain = value != 0 && d.Param("keySeconds") != null
                ? System.Math.Max(1, total / System.Math.Max(1, d.Ticks(d.Seconds("keySeconds", 3))))
                : 1;
            int progress = d.Get("progress") + gain;
            if (progress >= total)
            { d.Set("fixed", 1); d.Set("progress", 0); d.Emit("fixed"); }
            else
                d.Set("progress", progress);
            return UseResult.Done;
        }
    }
}
