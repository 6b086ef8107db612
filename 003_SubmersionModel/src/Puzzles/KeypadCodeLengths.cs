using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Chaque code d'un clavier, pour chaque tirage de ses variables, doit tenir dans sa saisie :
    /// six chiffres au plus (0 à 999 999) pour un clavier, un mot de 1 à 6 lettres pour un clavier de mot.</summary>
    public static class KeypadCodeLengths
    {
        public const int MaxDigits = 6;
        /// <summary>Au-delà, les tirages ne sont pas tous essayés</summary>
        const int MaxDraws = 100000;

        public static IEnumerable<string> Validate(PuzzleData data, string where)
        {
            var errors = new List<string>();
            foreach (DeviceData d in data.Devices.Where(x => x.Type == "keypad" || x.Type == "word_keypad"))
            {
                string field = d.Type == "keypad" ? "code" : "answer";
                foreach (JObject jo in new[] { d.Params, d.Solo })
                {
                    if (jo == null || !jo.TryGetValue(field, out JToken expr)) continue;
                    // A word answer written as a word is already checked by the validator.
                    if (expr.Type == JTokenType.String && d.Type == "word_keypad") continue;
                    foreach (int code in Codes(expr, data))
                    {
                        bool fits = d.Type == "keypad"
                            ? code >= 0 && code.ToString(CultureInfo.InvariantCulture).Length <= MaxDigits
                            : WordCode.IsValid(code);
                        if (!fits)
                        {
                            errors.Add("[" + where + "] dispositif « " + d.Id + " » : le code " + code + " ne tient pas dans la saisie ("
                                + (d.Type == "keypad" ? MaxDigits + " chiffres" : "1 à 6 lettres") + ")");
                            break;
                        }
                    }
                }
            }
            return errors;
        }

        /// <summary>Les valeurs que prend l'expression sur toutes les combinaisons des valeurs possibles
        /// des variables qu'elle lit ; vide s'il y en a trop à essayer</summary>
        static IEnumerable<int> Codes(JToken expr, PuzzleData data, int depth = 0)
        {
            var names = Expr.Refs(expr).Distinct().ToList();
            var choices = names.Select(n => Values(n, data, depth)).ToList();
            long count = choices.Aggregate(1L, (n, c) => n * c.Count);
            if (count > MaxDraws) yield break;
            var at = new int[names.Count];
            for (long k = 0; k < count; k++)
            {
                long rest = k;
                for (int i = 0; i < names.Count; i++) { at[i] = choices[i][(int)(rest % choices[i].Count)]; rest /= choices[i].Count; }
                yield return Expr.Eval(expr, n => at[names.IndexOf(Expr.VarName(n))]);
            }
        }

        /// <summary>Les valeurs possibles d'une variable déclarée, ses formes comprises ; un autre nom
        /// (état d'un dispositif, tick) vaut sa valeur de départ</summary>
        static List<int> Values(string name, PuzzleData data, int depth)
        {
            if (name == PuzzleEngine.PlayersVar) return new List<int> { 1, 2, 3, 4 };
            VarData v = data.Vars.FirstOrDefault(x => x.Id == name);
            var values = new List<int>();
            if (v == null || depth > 8) values.Add(0);
            else if (v.Pick != null && v.Pick.Count > 0) values.AddRange(v.Pick);
            else if (v.Range != null && v.Range.Length == 2 && (long)v.Range[1] - v.Range[0] < MaxDraws)
                values.AddRange(Enumerable.Range(v.Range[0], System.Math.Max(0, v.Range[1] - v.Range[0] + 1)));
            else if (v.Draw != null && data.Pools.TryGetValue(v.Draw, out List<int> pool)) values.AddRange(pool);
            else if (v.Derive != null) values.AddRange(Codes(v.Derive, data, depth + 1));
            else values.Add(v.Init ?? 0);
            if (v != null && data.Forms.TryGetValue(name, out List<int> forms) && forms != null) values.AddRange(forms);
            return values.Distinct().ToList();
        }
    }
}
