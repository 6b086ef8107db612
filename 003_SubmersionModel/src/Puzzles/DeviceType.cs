using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>
    /// Base device behaviour. By default a type has no state, actions or events, Use answers
    /// UnknownAction, and Tick does nothing.
    /// </summary>
    public abstract class DeviceType
    {
        public abstract string Name { get; }

        // Initial state properties, before the first tick.
        public virtual IEnumerable<(string, int)> State(DeviceData d) { return Enumerable.Empty<(string, int)>(); }

        public virtual string[] Actions { get { return Array.Empty<string>(); } }
        public virtual string[] Events { get { return Array.Empty<string>(); } }

        public virtual string[] Params { get { return Array.Empty<string>(); } }

        // Params naming another device id — (param, expected device type).
        public virtual (string, string)[] DeviceRefs { get { return Array.Empty<(string, string)>(); } }

        // Params that accept an expression — everything else must be a literal.
        public virtual string[] ExprParams { get { return Array.Empty<string>(); } }

        // Whether the device needs several players working together.
        public virtual bool Cooperative(DeviceData d) { return false; }

        public virtual UseResult Use(DeviceContext d, string action, int value)
        { return UseResult.UnknownAction; }

        public virtual void Tick(DeviceContext d)
        {
        }

        protected static int Bool(bool b) { return b ? 1 : 0; }

        /// <summary>
        /// Reads the raw param only, with no solo override and no expressions. A boolean becomes 1
        /// or 0; floats, strings and expressions fall back.
        /// </summary>
        protected static int ParamInt(DeviceData d, string name, int fallback)
        {
            JToken value;
            if (!d.Params.TryGetValue(name, out value)
                || (value.Type != JTokenType.Integer && value.Type != JTokenType.Boolean))
                return fallback;
            return value.Type == JTokenType.Boolean ? Bool((bool)value) : (int)value;
        }
    }
}
