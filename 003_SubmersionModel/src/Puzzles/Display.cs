/*
 * Declares a display device defined only by its parameters: show is evaluated as an expression,
 * with format alongside it, and the class declares no actions, events or state of its own.
 */
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Shows the `show` expression. Interface only.</summary>
    public sealed class Display : DeviceType
    {
        public override string Name { get { return "display"; } }
        public override string[] Params { get { return new string[] { "show!", "format" }; } }
        public override string[] ExprParams { get { return new string[] { "show" }; } }
    }
}
