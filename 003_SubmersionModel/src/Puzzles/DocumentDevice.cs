// A read-only record: reading it sets `read` and emits an event.
namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Handles only the read action; any other action is UnknownAction.
    /// </summary>
    public sealed class DocumentDevice : DeviceType
    {
        public override string Name { get { return "document"; } }
        public override string[] Params { get { return new[] { "text" }; } }
        public override string[] Actions { get { return new[] { "read" }; } }
        public override string[] Events { get { return new[] { "read" }; } }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("read", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "read") return UseResult.UnknownAction;
            // There is no already-read guard, so every read sets the flag again and emits read
            // each time, unlike Container's single event.
            d.Set("read", 1);
            d.Emit("read");
            return UseResult.Done;
        }
    }
}
