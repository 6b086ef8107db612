// A locker: searching it sets `searched` once; while a `locked` expression holds the
// search is refused.
namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Sets `searched` once on the first allowed search and emits it. The `locked` expression is
    /// evaluated against live state on every search, before the searched check.
    /// </summary>
    public sealed class Container : DeviceType
    {
        public override string Name { get { return "container"; } }
        public override string[] Params { get { return new[] { "contents", "locked", "text" }; } }
        public override string[] ExprParams { get { return new[] { "locked" }; } }
        public override string[] Actions { get { return new[] { "search" }; } }
        public override string[] Events { get { return new[] { "searched", "refused" }; } }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("searched", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "search") return UseResult.UnknownAction;
            // An absent `locked` never refuses. A holding one refuses and emits refused each time,
            // even on an already searched container.
            if (d.Param("locked") != null && d.Int("locked", 0) != 0)
            { d.Emit("refused"); return UseResult.Refused; }
            // Repeat searches report Done with no event.
            if (d.Get("searched") != 0) return UseResult.Done;
            d.Set("searched", 1);
            d.Emit("searched");
            return UseResult.Done;
        }
    }
}
