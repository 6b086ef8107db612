using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    public sealed class SolutionStep
    {
        // The longest, in seconds, a step with a condition may run before it is judged stuck.
        [JsonProperty("max")] public double Max = 60;
        [JsonProperty("use")] public string Use;
        [JsonProperty("action")] public string Action;
        [JsonProperty("value")] public JToken Value;
        /// <summary>Seconds to simply let run.</summary>
        [JsonProperty("wait")] public double? Wait;
        /// <summary>Run until this holds.</summary>
        [JsonProperty("until")] public JToken Until;
        /// <summary>A step left out when fast-forwarding.</summary>
        [JsonProperty("test")] public bool Test;
        /// <summary>What should be happening here, for whoever reads the file.</summary>
        [JsonProperty("note")] public string Note;
        /// <summary>A refuge touched on the way.</summary>
        [JsonProperty("refuge")] public string Refuge;
        /// <summary>Names the final form this step belongs to — "variable:value" — and an empty
        /// field plays on.</summary>
        [JsonProperty("form")] public string Form;

        public bool AppliesTo(IReadOnlyDictionary<string, string> applied)
        {
            // A step with no form belongs to every form. Otherwise it applies only when the named
            // variable's applied value equals the text after the colon. For example, "door:open"
            // applies when applied["door"] is "open". A variable with no applied value compares as
            // "-".
            if (string.IsNullOrEmpty(Form)) return true;
            var p = Form.Split(':');
            string f; var a = applied != null && applied.TryGetValue(p[0], out f) ? f : "-";
            // A form without exactly one colon, such as "door" or "a:b:c", never applies.
            return p.Length == 2 && p[1] == a;
        }

        public int ValueIn(PuzzleEngine engine) => Value == null ? 0 : Expr.Eval(Value, engine.Get);

        public bool Reached(PuzzleEngine engine) => Until == null || Expr.True(Until, engine.Get);

        public bool HasUntil => Until != null;

        public override string ToString()
        {
            if (Refuge != null && Use == null && Wait == null && Until == null)
                return "refuge " + Refuge;
            if (Use == null) return Wait.HasValue ? $"attendre {Wait} s" : "attendre " + Until?.ToString(Formatting.None);
            return Use + "." + Action + "(" + Value?.ToString(Formatting.None) + ")" + (Until != null ? " jusqu'à " + Until.ToString(Formatting.None) : "");
        }
    }

    public sealed class ReplayResult
    {
        public ReplayStatus Status;
        /// <summary>Why: the step the replay judged, and what never happened.</summary>
        public string Diagnostic;
        public int Steps;
        public int Ticks;
        public readonly List<Effect> Effects = new List<Effect>();
    }

    /// <summary>
    /// Plays the floor's solution through its runtime: the same devices, the same engine, the
    /// same physics. A step that cannot complete, or a floor that is lost, says so, and where.
    /// </summary>
    public static class FloorSolver
    {
        /// <summary>The solution for the floor's applied forms, played from the runtime's current
        /// state; <paramref name="alter"/> replaces the step at <paramref name="alterAt"/>.</summary>
        public static ReplayResult Replay(FloorRuntime runtime, FloorSolution solution,
            Func<SolutionStep, SolutionStep> alter = null, int alterAt = -1)
        {
            // Filtered to the applied forms first, so alterAt indexes the filtered list.
            return Replay(runtime, solution.For(runtime.Engine.AppliedForms), alter, alterAt, null);
        }

        /// <summary>
        /// The solution up to the first step at <paramref name="refuge"/>; where no step marks it,
        /// up to the state where the refuge is reachable.
        /// </summary>
        public static ReplayResult FastForward(FloorRuntime runtime, FloorSolution solution, string refuge)
        {
            solution = solution.For(runtime.Engine.AppliedForms);
            // A refuge marker is a refuge step with no device.
            var at = solution.Steps.FindIndex(s => s.Refuge == refuge && s.Use == null);
            // With no marker, the replay stops at the first step before which the refuge is
            // reachable.
            if (at < 0) return FastForward(runtime, solution,
                () => runtime.Reachable(refuge));
            // Test steps are skipped when fast-forwarding. The marker is found again by reference
            // in the shortened list.
            var play = new FloorSolution { Steps = solution.Steps.Where(s => !s.Test).ToList() };
            var offset = play.Steps.IndexOf(solution.Steps[at]);
            return Replay(runtime, play, null, -1, i => i == offset);
        }

        /// <summary>
        /// The solution up to the state where <paramref name="reached"/> first holds, checked
        /// before each step.
        /// </summary>
        public static ReplayResult FastForward(FloorRuntime runtime, FloorSolution solution, Func<bool> reached)
        {
            if (reached == null) throw new ArgumentNullException(nameof(reached));
            solution = solution.For(runtime.Engine.AppliedForms);
            var play = new FloorSolution { Steps = solution.Steps.Where(s => !s.Test).ToList() };
            // Checked only before each step. If the state holds only after the last step, the
            // replay runs to its end.
            return Replay(runtime, play, null, -1, _ => reached());
        }

        static ReplayResult Replay(FloorRuntime runtime, FloorSolution solution,
            Func<SolutionStep, SolutionStep> alter, int alterAt, Func<int, bool> stopBefore)
        {
            var result = new ReplayResult();
            var engine = runtime.Engine;

            // These scan every effect since the replay began, including those collected before the
            // first step.
            bool Done() => result.Effects.Any(l => l.Name == "end_chapter");
            bool Lost() => result.Effects.Any(m => m.Name == "fail");

            void Collect() => result.Effects.AddRange(runtime.DrainEffects());

            // The replay answers every condemnation warning as a player would: by cancelling it.
            void Tick()
            {
                runtime.Step();
                result.Ticks++;
                Collect();
                if (runtime.Condemn != null)
                    foreach (var room in runtime.Floor.Rooms)
                        if (runtime.Condemn.State(room.Id) == Condemnation.Warned)
                            runtime.Condemn.Cancel(room.Id);
            }

            ReplayResult Stop(ReplayStatus status, string why)
            {
                result.Status = status;
                result.Diagnostic = why;
                return result;
            }

            // Effects already pending when the replay starts count too, so a pending fail makes
            // the first step fail.
            Collect();
            for (var i = 0; i < solution.Steps.Count; i++)
            {
                // The check runs before step i plays, so Steps reports i steps played.
                if (stopBefore != null && stopBefore(i))
                {
                    result.Steps = i;
                    return Stop(ReplayStatus.Stopped, $"arrêt avant l'étape {i + 1} ({solution.Steps[i]})");
                }
                var step = i == alterAt && alter != null ? alter(solution.Steps[i]) : solution.Steps[i];
                result.Steps = i + 1;
                // Ticks allowed for a conditional step. With the default 60 s and 30 ticks a
                // second, that is 1800 ticks; a fraction of a tick rounds up.
                var budget = (int)Math.Ceiling(step.Max * engine.TickRate);

                if (step.Use != null)
                {
                    var value = step.Value == null ? 0 : Expr.Eval(step.Value, engine.Get);
                    if (step.Until == null)
                    {
                        var use = runtime.Use(step.Use, step.Action, value);
                        Collect();
                        if (use == UseResult.UnknownDevice || use == UseResult.UnknownAction)
                            return Stop(ReplayStatus.Stuck, $"étape {i + 1} ({step}) : {use}");
                    }
                    else if (!Expr.True(step.Until, engine.Get))
                    {
                        var spent = 0;
                        while (!Expr.True(step.Until, engine.Get))
                        {
                            // The condition is tested before the budget, so it may still be met on
                            // the last allowed tick. With a budget of 2, at most 2 ticks run
                            // before the step is stuck.
                            if (spent++ >= budget) return Stop(ReplayStatus.Stuck,
                                $"étape {i + 1} ({step}) : condition non atteinte en {step.Max} s");
                            // The action is repeated on every tick until the condition holds, and
                            // its result is ignored here.
                            runtime.Use(step.Use, step.Action, value);
                            Collect();
                            Tick();
                            if (Lost()) return Stop(ReplayStatus.Failed, $"échec pendant l'étape {i + 1} ({step})");
                        }
                    }
                }
                else if (step.Wait != null)
                {
                    // Rounded to whole ticks. At 30 ticks a second, 0.5 s gives 15 ticks and 0.01
                    // s gives none.
                    var ticks = (int)Math.Round(step.Wait.Value * engine.TickRate);
                    for (var w = 0; w < ticks; w++)
                    {
                        Tick();
                        if (Lost()) return Stop(ReplayStatus.Failed, $"échec pendant l'étape {i + 1} ({step})");
                    }
                }
                else if (step.Until != null)
                {
                    var spent = 0;
                    while (!Expr.True(step.Until, engine.Get))
                    {
                        if (spent++ >= budget) return Stop(ReplayStatus.Stuck,
                            $"étape {i + 1} ({step}) : condition non atteinte en {step.Max} s");
                        Tick();
                        if (Lost()) return Stop(ReplayStatus.Failed, $"échec pendant l'étape {i + 1} ({step})");
                    }
                }

                // An immediate use drains effects without ticking, so a loss can appear only here.
                if (Lost()) return Stop(ReplayStatus.Failed, $"échec à l'étape {i + 1} ({step})");
                // Loss is checked first, so a step that both fails and ends the floor counts as
                // failed.
                if (Done()) return Stop(ReplayStatus.Won, $"gagné à l'étape {i + 1} sur {solution.Steps.Count}, en {(double)result.Ticks / engine.TickRate:0.#} s");
            }
            // All steps played without an end_chapter effect means the solution does not win.
            return Stop(ReplayStatus.Stuck, "solution terminée sans fin d'étage");
        }

        /// <summary>
        /// Every submit in the solution, replayed with a wrong answer given first: for a keypad,
        /// the answer plus one just before the step; for any other device, an empty submit before
        /// its first use. Each one after which the floor can no longer be won is reported.
        /// </summary>
        public static List<string> DeadEnds(Func<FloorRuntime> make, FloorSolution solution)
        {
            var found = new List<string>();
            for (var i = 0; i < solution.Steps.Count; i++)
            {
                var step = solution.Steps[i];
                // Only immediate submits are tried; a submit with a condition is skipped.
                if (step.Use == null || step.Until != null || step.Action != "submit") continue;
                // A fresh runtime for each trial, since a replay changes the runtime it plays on.
                var runtime = make();
                var deviceType = runtime.Engine.DeviceType(step.Use);
                // The list is copied so that the insertion leaves the solution unchanged; the
                // steps themselves are shared.
                var test = new FloorSolution { Steps = new List<SolutionStep>(solution.Steps) };
                bool keypad = deviceType == "keypad" || deviceType == "word_keypad";
                // For a keypad, an answer of 42 is preceded by a submit of 43; a missing value
                // becomes 0 + 1. Other devices get the empty submit before their first use in the
                // solution.
                int at = keypad ? i : solution.Steps.FindIndex(s => s.Use == step.Use);
                test.Steps.Insert(at, keypad
                    ? new SolutionStep { Use = step.Use, Action = "submit", Value = new JArray("+", step.Value ?? new JValue(0L), 1) }
                    : new SolutionStep { Use = step.Use, Action = "submit" });
                var result = Replay(runtime, test, null, -1);
                // Either a stuck or a failed replay counts as a dead end.
                if (result.Status != ReplayStatus.Won)
                    found.Add($"mauvaise réponse à « {step} » : {result.Diagnostic}");
            }
            return found;
        }

        /// <summary>
        /// Every step is one the replayer can play and one the engine can resolve: a device, one
        /// of its actions, the shape it asks in, variables that exist. Where the floor is known
        /// too, a refuge step must name a room that is really one.
        /// </summary>
        public static List<string> Validate(FloorSolution solution, PuzzleData data, string where, FloorData floor = null)
        {
            var issues = new List<string>();
            var engine = new PuzzleEngine(data, 0);
            for (var i = 0; i < solution.Steps.Count; i++)
            {
                var step = solution.Steps[i];
                var near = $"[{where}] solution, étape {i + 1}";
                if (step.Use != null)
                {
                    // An unknown device skips the rest of this step's checks, expressions
                    // included.
                    if (!engine.HasDevice(step.Use)) { issues.Add(near + " : dispositif inconnu « " + step.Use + " »"); continue; }
                    var type = DeviceCatalog.Types[engine.DeviceType(step.Use)];
                    if (!type.Actions.Contains(step.Action)) issues.Add(near + " : action « " + step.Action + " » inconnue pour un " + type.Name);
                }
                else if (step.Refuge != null)
                {
                    if (step.Wait != null || step.Until != null) issues.Add(near + " : un repère de refuge ne fait rien d'autre");
                    // The room is checked only when the floor is given. A missing room counts as
                    // not a refuge.
                    if (floor != null && floor.Room(step.Refuge)?.HasTag("refuge") != true)
                        issues.Add(near + " : « " + step.Refuge + " » n'est pas un refuge de l'étage");
                    // Each step marking the same refuge reports this, so two markers give two
                    // issues.
                    if (solution.Steps.Count(o => o.Refuge == step.Refuge) > 1)
                        issues.Add(near + " : refuge « " + step.Refuge + " » marqué deux fois");
                }
                else if (step.Wait == null && step.Until == null)
                {
                    issues.Add(near + " : étape vide");
                }
                // Expressions are checked for every kind of step, refuge markers included.
                foreach (var expr in new[] { step.Value, step.Until })
                {
                    if (expr == null) continue;
                    var shape = new List<string>();
                    Expr.Check(expr, near, shape);
                    issues.AddRange(shape);
                    foreach (var name in Expr.Refs(expr))
                        if (!engine.Has(name)) issues.Add(near + " : variable inconnue « " + name + " »");
                }
            }
            return issues;
        }
    }
}
