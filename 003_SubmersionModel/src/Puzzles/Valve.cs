/*
 * Holds an open level clamped to 0..100 in state. Use moves it either to an absolute value or by a
 * delta, and emits changed only when the level actually moves.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>0..100 open level. Use: set (value = level) | turn (value = delta, default
    /// `step`).</summary>
    public sealed class Valve : DeviceType
    {
        public override string Name { get { return "valve"; } }
        public override string[] Params { get { return new string[] { "open", "step" }; } }
        public override string[] Actions { get { return new string[] { "set", "turn" }; } }
        public override string[] Events { get { return new string[] { "changed" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("open", ParamInt(d, "open", 0)),
                ("stuck", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            var cur = d.Get("open");
            // turn treats a value of 0 as the step parameter, so a zero delta cannot be applied,
            // and negative values close the valve.
            int target;
            if (action == "set") target = value;
            else if (action == "turn") target = cur + (value == 0 ? d.Int("step", 25) : value);
            else return UseResult.UnknownAction;
            // Example: at 90, turn with value 0 adds the default step of 25 to get 115, which is
            // clamped to 100. Another turn then leaves the level at 100 and emits nothing.
            target = Math.Max(0, Math.Min(100, target));
            if (target != cur) { d.Set("open", target); d.Emit("changed", target); }
            return UseResult.Done;
        }
    }
}
