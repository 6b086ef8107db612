/*
 * Defines several small device types that share the DeviceType contract. Each names its
 * parameters, actions, events and initial state, and Use checks the action before touching state
 * or emitting. ShedTerminal and AdvisorStation declare no state here, and AccessConsole stores one
 * flag per action name. BreachConsole evaluates its condition list through the engine's variable
 * reader, and Gather compares an occupant count with a threshold.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Turret shed terminal. Use: reclaim (value = index into the static `rooms`
    /// list).</summary>
    public sealed class ShedTerminal : DeviceType
    {
        public override string Name { get { return "shed_terminal"; } }
        public override string[] Params { get { return new string[] { "rooms!" }; } }
        public override string[] Actions { get { return new string[] { "reclaim" }; } }
        public override string[] Events { get { return new string[] { "reclaimed" }; } }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "reclaim") return UseResult.UnknownAction;
            var rooms = d.Param("rooms") as JArray;
            // A missing or non-array rooms parameter refuses every reclaim. With three rooms, only
            // values 0 to 2 are accepted.
            if (rooms == null || value < 0 || value >= rooms.Count) return UseResult.Refused;
            d.Emit("reclaimed", value);
            return UseResult.Done;
        }
    }

    /// <summary>Use: maintenance | security (value 0/1). A change emits 'delegated' with
    /// (security ? 10 : 0) + active.</summary>
    public sealed class AccessConsole : DeviceType
    {
        public override string Name { get { return "access_console"; } }
        public override string[] Actions { get { return new string[] { "maintenance", "security", "release" }; } }
        public override string[] Events { get { return new string[] { "delegated" }; } }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("maintenance", 0), ("security", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "maintenance" && action != "security") return UseResult.UnknownAction;
            var active = value != 0 ? 1 : 0;
            // The action name doubles as the state key, and repeating the current value returns
            // Done with no event.
            if (d.Get(action) == active) return UseResult.Done;
            d.Set(action, active);
            // Example: security on emits 11 and security off emits 10; maintenance on emits 1 and
            // maintenance off emits 0.
            d.Emit("delegated", (action == "security" ? 10 : 0) + active);
            return UseResult.Done;
        }
    }

    public sealed class AdvisorStation : DeviceType
    {
        public override string Name { get { return "advisor_station"; } }
        public override string[] Actions { get { return new string[] { "accept", "cancel", "release" }; } }
    }

    public sealed class BreachConsole : DeviceType
    {
        public override string Name { get { return "breach_console"; } }
        public override string[] Params { get { return new string[] { "conditions!" }; } }
        public override string[] Actions { get { return new string[] { "arm" }; } }
        public override string[] Events { get { return new string[] { "armed", "refused" }; } }
        public override System.Collections.Generic.IEnumerable<(string,int)> State(DeviceData d)
        { return new[]{("armed",0)}; }
        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "arm") return UseResult.UnknownAction;
            // Once armed, further arm actions succeed without re-checking conditions or emitting
            // anything.
            if (d.Get("armed") != 0) return UseResult.Done;
            // A missing conditions list becomes an empty array, and zero conditions count as all
            // satisfied, so arming then succeeds at once.
            var cs = d.Param("conditions") as JArray ?? new JArray();
            var done = 0; foreach (var c in cs) if (Expr.True(c, d.Engine.Get)) done++;
            // refused carries how many conditions held: with three conditions and two true, it
            // emits refused with 2.
            if (done < cs.Count) { d.Emit("refused", done); return UseResult.Refused; }
            d.Set("armed", 1); d.Emit("armed"); return UseResult.Done;
        }
    }

    /// <summary>Occupancy counter. Use: count (value = occupants). 'gathered' once `need`
    /// (default: the player count) is reached, 'left' when it drops below again.</summary>
    public sealed class Gather : DeviceType
    {
        public override string Name { get { return "gather"; } }
        public override string[] Params { get { return new string[] { "need" }; } }
        public override string[] ExprParams { get { return new string[] { "need" }; } }
        public override string[] Actions { get { return new string[] { "count" }; } }
        public override string[] Events { get { return new string[] { "gathered", "left" }; } }
        public override System.Collections.Generic.IEnumerable<(string,int)> State(DeviceData d)
        { return new[]{("count",0),("gathered",0)}; }
        public override UseResult Use(DeviceContext d, string action, int value)
        {
            // The count is stored before any threshold test, so it reflects every report.
            if (action != "count") return UseResult.UnknownAction; d.Set("count", value);
            var need = d.Param("need") == null ? d.Players : d.Int("need", 0);
            // The threshold is at least 1, so a need of 0 still requires one occupant.
            var yes = value >= System.Math.Max(1, need);
            // gathered and left fire only when the gathered flag changes: with need 4, reports of
            // 4, 5 and then 3 emit gathered once, then left.
            if (yes && d.Get("gathered") == 0) { d.Set("gathered", 1); d.Emit("gathered", value); }
            else if (!yes && d.Get("gathered") != 0) { d.Set("gathered", 0); d.Emit("left", value); }
            return UseResult.Done;
        }
    }
}
