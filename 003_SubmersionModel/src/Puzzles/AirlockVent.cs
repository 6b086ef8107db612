// An airlock vent: once soiled, holding it for `seconds` cleans it; with `auto` it cleans
// itself while both doors are closed, and holding does nothing.
namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Tracks `dirty` and `progress` in engine state. Soiling sets `dirty`, and then progress is
    /// stepped through Advance until it reaches the tick count for `seconds` (default 10), which
    /// clears both and emits vented. In manual mode each hold call steps it. In auto mode each tick
    /// steps it while both referenced doors read closed, and Use swallows hold and release.
    /// </summary>
    public sealed class AirlockVent : DeviceType
    {
        public override string Name { get { return "airlock_vent"; } }

        public override string[] Params
        {
            get { return new[] { "outer!", "inner!", "seconds", "auto" }; }
        }

        public override (string, string)[] DeviceRefs
        {
            get { return new[] { ("outer", "door"), ("inner", "door") }; }
        }

        public override string[] Actions
        {
            get { return new[] { "hold", "release", "soil" }; }
        }

        public override string[] Events
        {
            get { return new[] { "soiled", "vented" }; }
        }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("dirty", 0), ("progress", 0) };
        }

        /// <summary>
        /// Reads the raw param with no solo override, so only an integer or boolean literal
        /// switches auto on; any other value counts as off.
        /// </summary>
        public static bool Auto(DeviceData d) { return ParamInt(d, "auto", 0) != 0; }

        public override void Tick(DeviceContext d)
        {
            if (!Auto(d.Data) || d.Get("dirty") == 0) return;
            PuzzleEngine engine = d.Engine;
            // An open door wipes partial progress, so an auto cycle must run with both doors
            // closed the whole time.
            if (engine.Get(d.Text("outer") + ".open") != 0 || engine.Get(d.Text("inner") + ".open") != 0)
            { if (d.Get("progress") != 0) d.Set("progress", 0); return; }
            Advance(d);
        }

        private static void Advance(DeviceContext d)
        {
            int progress = d.Get("progress") + 1;
            // Seconds is re-read on each call. At a tick rate of 10 with seconds 10, Ticks gives
            // 100: progress 1 to 99 is stored, and the 100th step vents.
            if (progress < d.Ticks(d.Seconds("seconds", 10)))
            { d.Set("progress", progress); return; }
            d.Set("progress", 0);
            d.Set("dirty", 0);
            d.Emit("vented");
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            // In auto mode hold and release report Done without touching state, so players cannot
            // speed up or reset the cycle.
            if (Auto(d.Data) && (action == "hold" || action == "release")) return UseResult.Done;
            switch (action)
            {
                case "release":
                    d.Set("progress", 0);
                    break;
                // Only a changed state is an event, so a re-soil can't restart a half cycle.
                case "soil":
                    if (d.Get("dirty") == 0) { d.Set("dirty", 1); d.Set("progress", 0); d.Emit("soiled"); }
                    break;
                case "hold":
                    // Holding a clean vent changes nothing but still reports Done.
                    if (d.Get("dirty") != 0) Advance(d);
                    break;
                default:
                    return UseResult.UnknownAction;
            }
            return UseResult.Done;
        }
    }
}
