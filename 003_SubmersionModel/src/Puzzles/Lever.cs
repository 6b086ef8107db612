/*
 * Keeps a single on/off position in the on state, seeded from the on parameter. It changes only
 * through toggle or set, and only while the lock expression is absent or zero.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>On/off. Use: toggle | set (value 0/1). Refused while `locked`;
    /// 'changed' carries the new position.</summary>
    public sealed class Lever : DeviceType
    {
        public override string Name { get { return "lever"; } }
        public override string[] Params { get { return new string[] { "on", "locked", "vote" }; } }
        public override string[] ExprParams { get { return new string[] { "locked" }; } }
        public override string[] Actions { get { return new string[] { "toggle", "set", "vote", "release" }; } }
        public override string[] Events { get { return new string[] { "changed" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("on", ParamInt(d, "on", 0)),
                ("yes", 0), ("voters", 0),
                ("stuck", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            // The lock is checked before the action name, so while locked even an unrecognised
            // action returns Refused rather than UnknownAction.
            if (d.Param("locked") != null && d.Int("locked", 0) != 0)
                return UseResult.Refused;
            // toggle flips between 0 and 1, set maps any non-zero value to 1, and any other action
            // gives the -1 sentinel.
            var target = action == "toggle" ? 1 - d.Get("on")
                       : action == "set" ? (value != 0 ? 1 : 0) : -1;
            if (target < 0) return UseResult.UnknownAction;
            // Setting the current position again emits nothing.
            if (target != d.Get("on")) { d.Set("on", target); d.Emit("changed", target); }
            return UseResult.Done;
        }
    }
}
