using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Countdown. While running, each logic tick decreases the remainder at
    /// `rate` (expr, default 1000 = normal speed). Reaching 0: 'expired'.</summary>
    public sealed class Timer : DeviceType
    {
        public override string Name { get { return "timer"; } }
        public override string[] Params { get { return new string[] { "seconds!", "rate" }; } }
        public override string[] ExprParams { get { return new string[] { "rate" }; } }
        public override string[] Events { get { return new string[] { "started", "stopped", "expired" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("remaining", 0),
                ("running", 0), ("fraction", 0) };
        }

        /// <summary>Exact speed handling: 'rate' is in thousandths (1000 = normal);
        /// 'fraction' accumulates the remainder of rate/1000 between ticks.</summary>
        public override void Tick(DeviceContext d)
        {
            if (d.Get("running") == 0) return;
            // A missing rate means 1000. A negative rate counts as 0, which freezes the countdown
            // without stopping it.
            var fraction = d.Get("fraction") + (d.Param("rate") == null ? 1000 : Math.Max(0, d.Int("rate", 0)));
            // Worked example: rate 1500 subtracts 1, 2, 1, 2… per tick, as the fraction alternates
            // between 500 and 0.
            var sub = fraction / 1000;
            var rem = d.Get("remaining") - sub;
            d.Set("fraction", fraction % 1000);
            d.Set("remaining", Math.Max(0, rem));
            // The unclamped remainder is tested, so overshooting below 0 still fires 'expired'
            // once; running is then 0.
            if (rem <= 0) { d.Set("running", 0); d.Emit("expired"); }
        }
    }
}
