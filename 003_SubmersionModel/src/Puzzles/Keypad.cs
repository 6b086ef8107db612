/*
 * Checks a submitted number against the code expression, which is evaluated at each submission. It
 * records the value and the attempt count whatever the outcome.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Numeric keypad. Use: submit (value = the entered code).</summary>
    public sealed class Keypad : DeviceType
    {
        public override string Name { get { return "keypad"; } }
        public override string[] Params { get { return new string[] { "code!" }; } }
        public override string[] ExprParams { get { return new string[] { "code" }; } }
        public override string[] Actions { get { return new string[] { "submit" }; } }
        public override string[] Events { get { return new string[] { "submitted", "ok", "ko" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("solved", 0),
                ("attempts", 0), ("last", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "submit") return UseResult.UnknownAction;
            d.Set("last", value);
            d.Set("attempts", d.Get("attempts") + 1);
            var ok = value == d.Int("code", 0);
            // solved is only ever set, never cleared here, so a wrong attempt after a right one
            // leaves it at 1.
            if (ok) d.Set("solved", 1);
            d.Emit("submitted", value);
            d.Emit(ok ? "ok" : "ko", value);
            // A wrong code returns Refused, but only after both events have been emitted.
            return ok ? UseResult.Done : UseResult.Refused;
        }
    }
}
