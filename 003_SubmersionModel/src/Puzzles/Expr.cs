/*
 * Interprets small JSON expression trees as integers and checks them statically. Eval dispatches
 * on the token type: strings become variable reads through the caller's delegate, and arrays
 * become operator calls handed to Apply, which recurses back into Eval for each argument. Refs
 * walks the same shape to list variable names without evaluating anything. Check validates
 * operators and argument counts against the Arity table, which also feeds Operators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Evaluates JSON expressions to int (booleans as 0/1, true = non-zero).
    /// A value is either ["op", ...args] or a plain value: number, string = variable name
    /// (optionally prefixed with $), true/false = 1/0. Variables are read through the
    /// injected delegate.</summary>
    public static class Expr
    {
        public static IEnumerable<string> Operators { get { return Arity.Keys; } }

        /// <summary>A leading "$" is stripped: "$nom" and "nom" name the same variable.</summary>
        public static string VarName(string s)
        {
            // Only one leading $ is removed, so "$$x" names the variable "$x".
            return s.StartsWith("$", StringComparison.Ordinal) ? s.Substring(1) : s;
        }

        public static int Eval(JToken t, Func<string, int> read)
        {
            // A missing expression or a JSON null evaluates to 0.
            if (t == null || t.Type == JTokenType.Null) return 0;
            switch (t.Type)
            {
                case JTokenType.Integer: return (int)(long)t;
                // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes
                // 4.
                case JTokenType.Float: return (int)Math.Round((double)t);
                case JTokenType.Boolean: return (bool)t ? 1 : 0;
                case JTokenType.String: return read(VarName((string)t));
                case JTokenType.Array: return Apply((JArray)t, read);
                default: throw new ContentException("expression invalide : " + t);
            }
        }

        public static bool True(JToken t, Func<string, int> read)
        {
            // A C# null expression counts as true, so an absent condition holds. A JSON null token
            // is not C# null; it evaluates to 0 and is therefore false.
            return t == null || Eval(t, read) != 0;
        }

        private static int Apply(JArray a, Func<string, int> read)
        {
            var op = (string)a[0];
            // word is tested before the switch because its argument is a literal word encoded by
            // WordCode, not an expression to evaluate.
            if (op == "word") return WordCode.Encode((string)a[1]);
            int I(int i) => Eval(a[i], read);
            IEnumerable<int> Rest() => a.Skip(1).Select(x => Eval(x, read));
            switch (op)
            {
                // All and Any stop at the first deciding argument, so later arguments are not
                // evaluated.
                case "all": return a.Skip(1).All(x => Eval(x, read) != 0) ? 1 : 0;
                case "any": return a.Skip(1).Any(x => Eval(x, read) != 0) ? 1 : 0;
                case "not": return I(1) == 0 ? 1 : 0;
                case "=": return I(1) == I(2) ? 1 : 0;
                case "!=": return I(1) != I(2) ? 1 : 0;
                case "<": return I(1) < I(2) ? 1 : 0;
                case "<=": return I(1) <= I(2) ? 1 : 0;
                case ">": return I(1) > I(2) ? 1 : 0;
                case ">=": return I(1) >= I(2) ? 1 : 0;
                case "+": return Rest().Sum();
                // With one argument, - negates it: ["-", 4] is -4, while ["-", 9, 4] is 5.
                case "-": return a.Count == 2 ? -I(1) : I(1) - I(2);
                case "*": return Rest().Aggregate(1, (x, y) => x * y);
                // Division and remainder by zero yield 0 instead of throwing; ["/", 7, 0] is 0.
                case "/": { var d = I(2); return d == 0 ? 0 : I(1) / d; }
                case "%": { var d = I(2); return d == 0 ? 0 : I(1) % d; }
                case "min": return Rest().Min();
                case "max": return Rest().Max();
                case "abs": return Math.Abs(I(1));
                case "if": return I(1) != 0 ? I(2) : I(3);
                case "in": { var x = I(1); return a.Skip(2).Any(y => Eval(y, read) == x) ? 1 : 0; }
                case "at":
                {
                    // The index is clamped into the values that follow it. In ["at", 5, 10, 20,
                    // 30] the Count is 5, so the index is capped at 2 and the result is 30. A
                    // negative index picks the first value.
                    var i = Math.Max(0, Math.Min(a.Count - 3, I(1)));
                    return Eval(a[i + 2], read);
                }
                case "rank":
                {
                    var x = I(1);
                    // Counts how many later values are strictly below the first: ["rank", 7, 3, 9,
                    // 5] is 2.
                    return a.Skip(2).Count(y => Eval(y, read) < x);
                }
                default: throw new ContentException("opérateur inconnu « " + op + " »");
            }
        }

        /// <summary>Variables referenced by an expression (for static validation and the admin UI).</summary>
        public static IEnumerable<string> Refs(JToken t)
        {
            if (t == null) yield break;
            if (t.Type == JTokenType.String) { yield return VarName((string)t); yield break; }
            if (t.Type != JTokenType.Array) yield break;
            if (t.Count() > 0 && t[0].Type == JTokenType.String && (string)t[0] == "word") yield break; // literal word, not a variable
            // The operator at index 0 is skipped, so it is never reported as a variable.
            foreach (var x in ((JArray)t).Skip(1)) foreach (var r in Refs(x)) yield return r;
        }

        // operator -> [min args, max args]
        private static readonly Dictionary<string, (int, int)> Arity =
            new Dictionary<string, (int, int)>
            {
                { "all", (1, 99) }, { "any", (1, 99) }, { "not", (1, 1) },
                { "=", (2, 2) }, { "!=", (2, 2) }, { "<", (2, 2) }, { "<=", (2, 2) },
                { ">", (2, 2) }, { ">=", (2, 2) }, { "+", (2, 99) }, { "-", (1, 2) },
                { "*", (2, 99) }, { "/", (2, 2) }, { "%", (2, 2) }, { "min", (2, 99) },
                { "max", (2, 99) }, { "abs", (1, 1) }, { "if", (3, 3) },
                { "in", (2, 99) }, { "at", (2, 99) }, { "rank", (2, 99) },
                { "word", (1, 1) }
            };

        /// <summary>Static validation of an expression: unknown operators, bad arity,
        /// ill-formed word literals. Unknown variables are NOT checked (runtime).</summary>
        public static void Check(JToken t, string where, List<string> errors)
        {
            if (t == null) return;
            if (t.Type != JTokenType.Array)
            {
                if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float ||
                    t.Type == JTokenType.Boolean || t.Type == JTokenType.String) return;
                errors.Add(where + " : valeur inattendue " + t);
                return;
            }
            var a = (JArray)t;
            if (a.Count == 0 || a[0].Type != JTokenType.String)
            {
                errors.Add(where + " : expression vide ou sans opérateur");
                return;
            }
            var op = (string)a[0];
            if (!Arity.TryGetValue(op, out var ar))
            {
                errors.Add(where + " : opérateur inconnu « " + op + " »");
                return;
            }
            // An arity error is recorded but checking continues into the arguments, so one pass
            // can report several problems.
            if (a.Count - 1 < ar.Item1 || a.Count - 1 > ar.Item2)
                errors.Add($"{where} : « {op} » attend {ar.Item1} à {ar.Item2} argument(s), {a.Count - 1} donné(s)");
            if (op == "word")
            {
                if (a.Count != 2 || a[1].Type != JTokenType.String)
                    errors.Add(where + " : word attend un mot littéral");
                else
                    try { WordCode.Encode((string)a[1]); }
                    catch (ArgumentException) { errors.Add(where + " : mot invalide (1 à 6 lettres A–Z)"); }
                return;
            }
            foreach (var x in a.Skip(1)) Check(x, where, errors);
        }
    }
}
