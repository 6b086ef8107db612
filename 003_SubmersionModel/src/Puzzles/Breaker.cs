// A breaker: `trip` throws it at once; once tripped, holding it for `seconds` re-arms it.
namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Keeps `tripped` and `progress` in engine state and works only through Use, with no Tick.
    /// Trip sets `tripped` once and emits. Each hold on a tripped breaker adds one to progress
    /// until it reaches the tick count for `seconds` (default 3), which clears both and emits
    /// rearmed. Release throws partial progress away.
    /// </summary>
    public sealed class Breaker : DeviceType
    {
        public override string Name { get { return "breaker"; } }

        public override string[] Params
        {
            get { return new[] { "room!", "seconds" }; }
        }

        public override string[] Actions
        {
            get { return new[] { "hold", "release", "trip" }; }
        }

        public override string[] Events
        {
            get { return new[] { "tripped", "rearmed" }; }
        }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("tripped", 0), ("progress", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            switch (action)
            {
                case "release":
                    d.Set("progress", 0);
                    break;
                case "trip":
                    // Tripping an already tripped breaker does nothing, so partial re-arm progress
                    // survives.
                    if (d.Get("tripped") == 0)
                    { d.Set("tripped", 1); d.Set("progress", 0); d.Emit("tripped"); }
                    break;
                case "hold":
                    if (d.Get("tripped") == 0) break;   // only a tripped breaker is re-armed
                    int progress = d.Get("progress") + 1;
                    // With seconds 3 at a tick rate of 10, Ticks gives 30, so the 30th hold
                    // without a release re-arms it.
                    if (progress >= d.Ticks(d.Seconds("seconds", 3)))
                    { d.Set("progress", 0); d.Set("tripped", 0); d.Emit("rearmed"); }
                    else d.Set("progress", progress);
                    break;
                default:
                    return UseResult.UnknownAction;
            }
            return UseResult.Done;
        }
    }
}
