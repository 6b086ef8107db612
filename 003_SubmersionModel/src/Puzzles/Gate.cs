/*
 * Opens once when a force action's value is at least the `players` param, an expression defaulting
 * to 2. Otherwise it emits refused carrying that value. Cooperative judges from the raw param
 * alone whether several players are needed.
 */
using Newtonsoft.Json.Linq;

// A gate forced open only by enough players at once (`players`, 2 by default).
namespace Submersion.Model.Puzzles
{
    public sealed class Gate : DeviceType
    {
        public override string Name { get { return "gate"; } }
        public override string[] Params { get { return new[] { "players" }; } }
        public override string[] ExprParams { get { return new[] { "players" }; } }
        public override string[] Actions { get { return new[] { "force" }; } }
        public override string[] Events { get { return new[] { "forced", "refused" }; } }

        /// <summary>
        /// Only a literal integer of 1 or less makes it non-cooperative. An absent param or any
        /// non-integer value, such as an expression, counts as cooperative.
        /// </summary>
        public override bool Cooperative(DeviceData d)
        { return d.Params.TryGetValue("players", out JToken p) != true || p.Type != JTokenType.Integer || (int)p > 1; }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("open", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "force") return UseResult.UnknownAction;
            // Forcing an open gate reports Done with no event.
            if (d.Get("open") != 0) return UseResult.Done;
            // With players 3, a force with value 2 is refused and emits refused with 2.
            if (value < d.Int("players", 2)) { d.Emit("refused", value); return UseResult.Refused; }
            d.Set("open", 1);
            d.Emit("forced", value);
            return UseResult.Done;
        }
    }
}
