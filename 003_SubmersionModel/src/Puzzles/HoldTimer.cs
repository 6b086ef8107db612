/*
 * Implements a charge-up device driven entirely by Tick. While the device is running and not yet
 * charged, each tick in which the while expression holds adds one to progress, and a tick where it
 * fails marks the device paused. The paused flag makes paused and resumed fire once per
 * transition. Reaching the threshold clears running and sets charged, after which Tick does
 * nothing.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Hold-and-hold: charges while `while` (expr) remains true.
    /// reset = 1 -> progress cleared when released; reset = 0 (default) -> paused, progress
    /// kept. 'charged' at the threshold of `seconds`.</summary>
    public sealed class HoldTimer : DeviceType
    {
        public override string Name { get { return "hold_timer"; } }
        public override string[] Params { get { return new string[] { "seconds!", "while", "reset" }; } }
        public override string[] ExprParams { get { return new string[] { "while" }; } }
        public override string[] Events { get
        { return new string[] { "started", "stopped", "paused", "resumed", "charged" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("progress", 0), ("running", 0),
                ("paused", 0), ("charged", 0) };
        }

        public override void Tick(DeviceContext d)
        {
            if (d.Get("running") == 0 || d.Get("charged") != 0) return;
            if (!d.Holds("while"))
            {
                // With reset set, progress is cleared on every tick in which the expression is
                // false, not just the first.
                if (d.Int("reset", 0) != 0) d.Set("progress", 0);
                if (d.Get("paused") == 0) { d.Set("paused", 1); d.Emit("paused", d.Get("progress")); }
                return;
            }
            if (d.Get("paused") != 0) { d.Set("paused", 0); d.Emit("resumed", d.Get("progress")); }
            var p = d.Get("progress") + 1;
            d.Set("progress", p);
            // Progress counts ticks, so the seconds parameter is converted to ticks before the
            // comparison.
            if (p >= d.Ticks(d.Seconds("seconds", 60)))
            {
                d.Set("charged", 1);
                d.Set("running", 0);
                d.Emit("charged");
            }
        }
    }
}
