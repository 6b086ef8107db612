using System.Collections.Generic;

// A fire: extinguishing it sticks only while `cut` (an expression) holds; otherwise it is
// refused and the fire comes back `reignite` seconds later unless `cut` holds by then.
namespace Submersion.Model.Puzzles
{
    public sealed class Fire : DeviceType
    {
        public override string Name { get { return "fire"; } }

        public override string[] Params { get { return new[] { "burning", "cut", "reignite" }; } }
        public override string[] ExprParams { get { return new[] { "cut" }; } }
        public override string[] Actions { get { return new[] { "extinguish" }; } }
        public override string[] Events { get { return new[] { "extinguished", "reignited", "refused" }; } }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("burning", ParamInt(d, "burning", 0)), ("rekindle", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "extinguish") return UseResult.UnknownAction;
            // Extinguishing a fire that isn't burning succeeds silently.
            if (d.Get("burning") == 0) return UseResult.Done;
            // The fire is out even on a refusal. It stays out until the rekindle countdown runs
            // down.
            d.Set("burning", 0);
            if (!d.Holds("cut"))   // not cut: the fire will grow back
            { d.Set("rekindle", d.Ticks(d.Seconds("reignite", 5))); d.Emit("refused"); return UseResult.Refused; }
            d.Set("rekindle", 0);
            d.Emit("extinguished");
            return UseResult.Done;
        }

        public override void Tick(DeviceContext d)
        {
            int wait = d.Get("rekindle");
            if (wait <= 0) return;
            d.Set("rekindle", wait - 1);
            // The check happens only on the tick where the wait hits its end. If "cut" holds then,
            // the fire stays out. If "reignite" rounds to 0 ticks, no rekindle is ever scheduled.
            if (wait == 1 && !d.Holds("cut"))   // wait expired and still not cut → the fire is back
            { d.Set("burning", 1); d.Emit("reignited"); }
        }
    }
}
