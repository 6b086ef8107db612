using Newtonsoft.Json.Linq;

// A door: open/locked/openFor/held. It opens only when allow holds and, while closed, when
// no interlocked door is open or still closing and it isn't barred; equalize runs down on
// its own. A held door doesn't count towards autoClose.
namespace Submersion.Model.Puzzles
{
    public sealed class Door : DeviceType
    {
        /// <summary>
        /// Converted to ticks in Close, so this is how long an interlocked partner stays refused
        /// after this door shuts.
        /// </summary>
        public const double ClosingSeconds = 4;

        public override string Name { get { return "door"; } }

        public override string[] Params
        {
            get { return new[] { "locked", "open", "badge", "allow", "between", "freeFrom", "equalizeSeconds", "interlock", "autoClose" }; }
        }

        public override (string, string)[] DeviceRefs
        {
            get { return new[] { ("interlock", "door") }; }
        }

        public override string[] ExprParams { get { return new[] { "allow" }; } }

        public override string[] Actions
        {
            get { return new[] { "open", "close", "equalize", "exit", "cancel" }; }
        }

        public override string[] Events
        {
            get { return new[] { "opened", "closed", "refused", "unlocked", "locked", "blocked", "equalizing", "cancelled", "interlocked", "barred" }; }
        }

        public override System.Collections.Generic.IEnumerable<(string, int)> State(DeviceData d)
        {
            // Unless "locked" is given, a door with a badge param starts locked and one without
            // starts unlocked.
            return new[] { ("open", ParamInt(d, "open", 0)),
                           ("locked", ParamInt(d, "locked", d.Params.ContainsKey("badge") ? 1 : 0)),
                           ("equalizing", 0), ("held", 0), ("closing", 0), ("openFor", 0),
                           ("barred", 0), ("stuck", 0) };
        }

        // Airlock: opening one door of a pair requires the other closed and not still
        // closing.
        private static bool Interlocked(DeviceContext d)
        {
            string other = d.Text("interlock");
            // A partner still closing counts as open, so closing the other door does not
            // immediately free this one.
            return other != null && (d.Engine.Get(other + ".open") != 0
                || d.Engine.Get(other + ".closing") > 0);
        }

        // Only a closed door is refused: by its interlocked partner, or while barred.
        private static bool AirlockRefuses(DeviceContext d)
        {
            // An already open door is never refused. The interlock is checked before the bar, so a
            // refusal emits only one of the two events.
            if (d.Get("open") != 0) return false;
            if (Interlocked(d)) { d.Emit("interlocked"); return true; }
            if (d.Get("barred") != 0) { d.Emit("barred"); return true; }
            return false;
        }

        private static void Opened(DeviceContext d)
        {
            d.Set("open", 1);
            d.Set("openFor", 0);
            d.Emit("opened");
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            switch (action)
            {
                case "open":
                    if (d.Get("locked") != 0)
                    {
                        JToken badge = d.Param("badge");
                        // A locked door without a positive badge level refuses every "open". It
                        // can still be opened by "exit" or by a manual override.
                        int required = badge != null ? d.Int("badge", 0) : 0;
                        // A badge of at least the required level unlocks it.
                        if (required <= 0 || value < required)
                        { d.Emit("refused", required); return UseResult.Refused; }
                        // The unlock is kept even if allow or the airlock then refuses the
                        // opening.
                        d.Set("locked", 0);
                        d.Emit("unlocked", value);
                    }
                    if (!d.Holds("allow")) { d.Emit("blocked"); return UseResult.Refused; }
                    if (AirlockRefuses(d)) return UseResult.Refused;
                    // Opening a door that is already open emits nothing.
                    if (d.Get("open") == 0) Opened(d);
                    return UseResult.Done;
                // Exit from the free side: only doors with freeFrom, and no badge needed.
                case "exit":
                    // "exit" never checks the lock, but allow and the airlock still apply.
                    if (d.Text("freeFrom") == null) return UseResult.Refused;
                    if (!d.Holds("allow")) { d.Emit("blocked"); return UseResult.Refused; }
                    if (AirlockRefuses(d)) return UseResult.Refused;
                    if (d.Get("open") == 0) Opened(d);
                    return UseResult.Done;
                case "cancel":
                    d.Emit("cancelled");
                    return UseResult.Done;
                case "close":
                    if (d.Get("open") != 0) Close(d);
                    return UseResult.Done;
                case "equalize":
                    // Starts only on a closed door, then runs down by itself.
                    if (d.Get("equalizing") > 0 || d.Get("open") != 0) return UseResult.Refused;
                    // Defaults to 10 s.
                    d.Set("equalizing", d.Ticks(d.Seconds("equalizeSeconds", 10)));
                    d.Emit("equalizing");
                    return UseResult.Done;
                default: return UseResult.UnknownAction;
            }
        }

        private static void Close(DeviceContext d)
        {
            d.Set("open", 0);
            // An airlock door is heavy: it's still in motion while closing, and the other
            // door stays interlocked until it lands.
            if (d.Text("interlock") != null) d.Set("closing", d.Ticks(ClosingSeconds));
            d.Emit("closed");
        }

        public override void Tick(DeviceContext d)
        {
            // These countdowns run every tick, whether or not autoClose is set.
            int equalizing = d.Get("equalizing");
            if (equalizing > 0) d.Set("equalizing", equalizing - 1);
            int closing = d.Get("closing");
            if (closing > 0) d.Set("closing", closing - 1);

            // Without an autoClose param the door never shuts by itself.
            if (d.Param("autoClose") == null || d.Get("open") == 0) return;
            // While held, the count restarts, so the full delay runs again after release.
            if (d.Get("held") != 0) { d.Set("openFor", 0); return; }
            int openFor = d.Get("openFor") + 1;
            d.Set("openFor", openFor);
            // Example: with an autoClose of 6 s at 10 ticks/s, the door closes on its 60th open
            // tick.
            if (openFor >= d.Ticks(d.Seconds("autoClose", 6))) Close(d);
        }
    }
}
