/*
 * Implements a press device that either fires at once or collects several presses inside a
 * countdown window. Use counts presses in the presses state and rearms window with a tick count on
 * each partial press. Tick decrements that window and wipes the count when it runs out, so the two
 * methods share those two state values.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Press-activated. Use: press. With `simultaneous` N > 1, the button requires
    /// N uses within `window` seconds (emits 'pressed' on completion, 'partial' otherwise).</summary>
    public sealed class Button : DeviceType
    {
        public override string Name { get { return "button"; } }
        public override string[] Params { get { return new string[] { "simultaneous", "window" }; } }
        public override string[] Actions { get { return new string[] { "press" }; } }
        public override string[] Events { get { return new string[] { "pressed", "partial" }; } }

        /// <summary>
        /// Applies the same simultaneous-above-1 test that Use applies before it starts counting
        /// presses.
        /// </summary>
        public override bool Cooperative(DeviceData d) { return ParamInt(d, "simultaneous", 1) > 1; }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("presses", 0), ("window", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "press") return UseResult.UnknownAction;
            var need = d.Int("simultaneous", 1);
            if (need <= 1)
            {
                d.Emit("pressed");
                return UseResult.Done;
            }
            var c = d.Get("presses") + 1;
            if (c >= need)
            {
                d.Set("presses", 0);
                d.Set("window", 0);
                d.Emit("pressed");
            }
            else
            {
                d.Set("presses", c);
                // Each partial press restarts the countdown, so the window runs from the latest
                // press, not the first.
                d.Set("window", d.Ticks(d.Seconds("window", 1)));
                d.Emit("partial", c);
            }
            return UseResult.Done;
        }

        public override void Tick(DeviceContext d)
        {
            var w = d.Get("window");
            if (w <= 0) return;
            d.Set("window", w - 1);
            // Only the tick that takes the window from 1 to 0 clears the count. With simultaneous
            // 3, two presses followed by an expired window start over from zero.
            if (w == 1) d.Set("presses", 0);
        }
    }
}
