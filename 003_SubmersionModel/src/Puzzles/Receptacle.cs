/*
 * Tracks whether an item sits in the receptacle through a single present flag. insert and remove
 * each succeed only from the opposite state, then flip the flag and emit the matching event.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Takes an item; can release it again. Use: insert, remove.</summary>
    public sealed class Receptacle : DeviceType
    {
        public override string Name { get { return "receptacle"; } }
        public override string[] Params { get { return new string[] { "item!" }; } }
        public override string[] Actions { get { return new string[] { "insert", "remove" }; } }
        public override string[] Events { get { return new string[] { "inserted", "removed" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("present", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            switch (action)
            {
                // A second insert while full, or a remove while empty, is refused without changing
                // state or emitting anything.
                case "insert": if (d.Get("present") != 0) return UseResult.Refused; break;
                case "remove": if (d.Get("present") == 0) return UseResult.Refused; break;
                default: return UseResult.UnknownAction;
            }
            // Reaching here means the action is insert or remove, so the ternaries only need to
            // test for insert.
            d.Set("present", action == "insert" ? 1 : 0);
            d.Emit(action == "insert" ? "inserted" : "removed");
            return UseResult.Done;
        }
    }
}
