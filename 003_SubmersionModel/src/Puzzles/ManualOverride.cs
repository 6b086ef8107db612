// A door's manual pump: held for `seconds`, it opens and unlocks the bridged door.
namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Progress grows by one per hold, or by a keyed gain when the value is nonzero, and release
    /// drops it to zero. Reaching the tick count for `seconds` (default 6) resets progress. It then
    /// writes the bridged door's open and locked values straight into engine state, skipping the
    /// door's allow, interlock and barred checks.
    /// </summary>
    public sealed class ManualOverride : DeviceType
    {
        public override string Name { get { return "manual_override"; } }

        public override string[] Params
        {
            get { return new[] { "door!", "seconds", "keySeconds" }; }
        }

        public override (string, string)[] DeviceRefs
        {
            get { return new[] { ("door", "door") }; }
        }

        public override string[] Actions { get { return new[] { "hold", "release" }; } }

        public override string[] Events { get { return new[] { "overridden" }; } }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("progress", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action == "release") { d.Set("progress", 0); return UseResult.Done; }
            if (action != "hold") return UseResult.UnknownAction;
            int total = d.Ticks(d.Seconds("seconds", 6));
            // players push an override key to run the pump faster
            int gain = value != 0
                ? System.Math.Max(1, total / System.Math.Max(1, d.Ticks(d.Seconds("keySeconds", 3))))
                : 1;
            int progress = d.Get("progress") + gain;
            if (progress < total) { d.Set("progress", progress); return UseResult.Done; }
            d.Set("progress", 0);
            string door = d.Text("door");
            // The door id comes from the required `door` param.
            d.Engine.Set(door + ".open", 1);
            d.Engine.Set(door + ".locked", 0);
            d.Emit("overridden");
            // Emits the door's own opened event with value 0 after the override event, so
            // listeners on the door react to this opening too.
            d.Engine.Emit(door + ".opened", 0);
            return UseResult.Done;
        }
    }
}
