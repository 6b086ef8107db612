/*
 * Models a row of symbol channels, each held in a state c0, c1 and so on, created by State from
 * the channels parameter. Use reads channels and positions on every call and checks the lock
 * expression. It then advances one channel with wraparound, writes a packed channel and position,
 * or just signals submission.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>N symbol channels. Use: turn (value = channel), set
    /// (value = channel*1000+pos), submit. Turning and setting are refused while `locked`.</summary>
    public sealed class Dials : DeviceType
    {
        public override string Name { get { return "dials"; } }
        public override string[] Params { get { return new string[] { "channels!", "positions", "locked", "labels" }; } }
        public override string[] ExprParams { get { return new string[] { "locked" }; } }
        public override string[] Actions { get { return new string[] { "turn", "set", "submit" }; } }
        public override string[] Events { get { return new string[] { "changed", "submitted", "refused" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return Enumerable.Range(0, ParamInt(d, "channels", 3))
                .Select(i => ("c" + i, 0));
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            var n = d.Int("channels", 3);
            var positions = d.Int("positions", 10);
            // The lock only applies when the parameter exists and evaluates non-zero. submit is
            // exempt and still emits submitted while locked.
            if (action != "submit" && d.Param("locked") != null && d.Int("locked", 0) != 0)
            { d.Emit("refused"); return UseResult.Refused; }
            switch (action)
            {
                case "turn":
                    if (value < 0 || value >= n) return UseResult.Refused;
                    // Turning wraps modulo positions: with 10 positions, a channel at 9 goes back
                    // to 0.
                    d.Set("c" + value, (d.Get("c" + value) + 1) % positions);
                    d.Emit("changed", value);
                    return UseResult.Done;
                case "set":
                    // Example: value 2007 gives channel 2 and position 7. A negative value such as
                    // -5 gives position -5, which the range check below refuses.
                    var ch = value / 1000;
                    var pos = value % 1000;
                    if (ch < 0 || ch >= n || pos < 0 || pos >= positions) return UseResult.Refused;
                    d.Set("c" + ch, pos);
                    d.Emit("changed", ch);
                    return UseResult.Done;
                case "submit":
                    d.Emit("submitted");
                    return UseResult.Done;
                default:
                    return UseResult.UnknownAction;
            }
        }
    }
}
