// A plain on/off power zone over some rooms. A `locked` expression that holds refuses any
// toggle or set.
namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Stores a single `on` flag, seeded from the literal param. Use handles toggle and set and
    /// emits changed only on a real change.
    /// </summary>
    public sealed class PowerZone : DeviceType
    {
        public override string Name { get { return "power_zone"; } }

        public override string[] Params { get { return new[] { "rooms!", "on", "locked" }; } }

        public override string[] ExprParams { get { return new[] { "locked" }; } }

        public override string[] Actions { get { return new[] { "toggle", "set" }; } }

        public override string[] Events { get { return new[] { "changed" }; } }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("on", ParamInt(d, "on", 0)) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            // The lock is checked before the action is recognised, so an unknown action on a
            // locked zone reports Refused rather than UnknownAction.
            if (d.Param("locked") != null && d.Int("locked", 0) != 0) return UseResult.Refused;
            // Toggle flips 0 and 1, set maps any nonzero value to 1, and -1 marks an unknown
            // action.
            int next = action == "toggle" ? 1 - d.Get("on")
                : action == "set" ? (value != 0 ? 1 : 0) : -1;
            if (next < 0) return UseResult.UnknownAction;
            // Setting the current value again emits nothing. A change emits the new value.
            if (next != d.Get("on")) { d.Set("on", next); d.Emit("changed", next); }
            return UseResult.Done;
        }
    }
}
