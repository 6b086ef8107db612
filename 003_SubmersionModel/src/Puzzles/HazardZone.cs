using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Dynamic zone marker. `level` is exposed as a state; kind/radius/spread are
    /// static interface metadata. Use: enter reports the current zone level. If `while` is
    /// present, the logic sets level to `level` (at least 1) while the expression is true,
    /// otherwise 0.</summary>
    public sealed class HazardZone : DeviceType
    {
        public override string Name { get { return "hazard_zone"; } }
        public override string[] Params { get { return new string[] { "kind!", "level", "while", "radius", "spread" }; } }
        public override string[] ExprParams { get { return new string[] { "while" }; } }
        public override string[] Actions { get { return new string[] { "enter" }; } }
        public override string[] Events { get { return new string[] { "entered" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            // The initial level is the param as given, so it can be 0 even if 'while' later forces
            // at least 1.
            return new[] { ("level", ParamInt(d, "level", 0)) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "enter") return UseResult.UnknownAction;
            d.Emit("entered", d.Get("level"));
            return UseResult.Done;
        }

        public override void Tick(DeviceContext d)
        {
            // Without 'while', the level keeps its initial value for good.
            if (d.Param("while") == null) return;
            // A configured level of 0 or less still gives 1 while active, so an active zone is
            // never level 0.
            var target = d.Holds("while") ? Math.Max(1, d.Int("level", 1)) : 0;
            // Writes only on a change; level changes emit no event.
            if (d.Get("level") != target) d.Set("level", target);
        }
    }
}
