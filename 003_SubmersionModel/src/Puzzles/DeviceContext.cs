using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Per-device view of the engine. Every state key and event is prefixed with the device id, so
    /// "open" on device d1 is "d1.open".
    /// </summary>
    public sealed class DeviceContext
    {
        private readonly PuzzleEngine engine;
        public readonly DeviceData Data;

        internal DeviceContext(PuzzleEngine engine, DeviceData data)
        { this.engine = engine; Data = data; }

        public string Id { get { return Data.Id; } }
        public int TickRate { get { return engine.TickRate; } }
        public int Players { get { return engine.Get("players"); } }

        public int Get(string prop) { return engine.Get(Id + "." + prop); }
        public void Set(string prop, int value) { engine.Set(Id + "." + prop, value); }
        public void Emit(string evt, int value = 0) { engine.Emit(Id + "." + evt, value); }

        /// <summary>
        /// Rounds to the nearest tick. At 10 ticks/s, 2.5 s is 25 ticks and 0.04 s is 0 ticks, so
        /// callers can receive 0.
        /// </summary>
        public int Ticks(double seconds) { return (int)System.Math.Round(seconds * engine.TickRate); }

        // A param in solo play prefers its solo override when one exists.
        public JToken Param(string name)
        {
            JToken value;
            // A player count of 0 or 1 is treated as solo play.
            if (Players <= 1 && Data.Solo != null && Data.Solo.TryGetValue(name, out value)) return value;
            if (!Data.Params.TryGetValue(name, out value)) return null;
            return value;
        }

        // Whole numbers come from a param that may be an expression — evaluated against the
        // state at call time, like the other bare names.
        public int Int(string name, int fallback = 0)
        {
            JToken v = Param(name);
            return v != null ? Expr.Eval(v, engine.Get) : fallback;
        }

        public double Seconds(string name, double fallback)
        {
            JToken v = Param(name);
            if (v == null) return fallback;
            // Numbers are returned as they are. Any other token is evaluated as an expression,
            // which yields whole seconds.
            if (v.Type != JTokenType.Float && v.Type != JTokenType.Integer) return Expr.Eval(v, engine.Get);
            return (double)v;
        }

        public string Text(string name)
        {
            JToken v = Param(name);
            return v != null && v.Type == JTokenType.String ? (string)Param(name) : null;
        }

        // A boolean param: an absent one counts as holding.
        public bool Holds(string name)
        {
            return Param(name) == null || Expr.True(Param(name), engine.Get);
        }

        internal PuzzleEngine Engine { get { return engine; } }
    }
}
