/*
 * Checks a puzzle file, and optionally its floor, and returns a list of readable error messages,
 * each prefixed with the floor id. An empty list means the file passed. The checks run in stages
 * that depend on their order. Variables are declared first, then devices, whose state fields and
 * events join the name sets. Event names from rule actions are collected next, and only then are
 * expressions, rules and actions checked against those sets. The trap rules, the trial advisor
 * engine and the keypad code lengths are checked only while no error has been found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles;

/// <summary>
/// Validation d'un fichier d'énigmes, seul ou avec son étage. Les espaces de noms sont déclarés à
/// part : les variables des énigmes, les événements, les champs des dispositifs
/// (<see cref="DeviceType.State"/>) et leurs événements (<see cref="DeviceType.Events"/>).
/// </summary>
public static class PuzzleValidator
{
    /// <summary>
    /// Without a floor, every room, link and floor check is skipped and only the file's own
    /// consistency is verified. Errors are collected rather than thrown, so a single call reports
    /// every problem at once.
    /// </summary>
    public static List<string> Validate(PuzzleData data, FloorData? floor = null)
    {
        var errors = new List<string>();
        // This prefix appears on every message, including those built by CheckExpr and
        // CheckAction, which receive it as their floor argument.
        var where = floor?.Id ?? "énigmes";
        void Err(string msg) => errors.Add("[" + where + "] " + msg);

        if (data.TickRate <= 0) Err("tickRate doit être positif");

        // Espaces de noms : d'abord les variables — celles des conseillers y sont incluses.
        var known = new HashSet<string> { "players", "tick" };
        // Advisor and condemnation variables are pre-declared, so a file variable with the same id
        // counts as a duplicate.
        known.UnionWith(AdvisorDirector.Variables(data.Advisors));
        if (floor != null && floor.CondemnationCycle.HasValue)
            known.UnionWith(CondemnDirector.Variables(floor));
        var types = new Dictionary<string, DeviceType>();
        // Events that rules may listen to with "on". The set grows with device events and with
        // "event" actions.
        var events = new HashSet<string> { "start" };

        // Réserves : chaque tirage consomme une valeur.
        var poolLeft = data.Pools.ToDictionary(p => p.Key, p => p.Value.Count);

        foreach (var v in data.Vars)
        {
            // A variable with an invalid id skips every other check, so its id never enters the
            // known set.
            if (!ValidId(v.Id)) { Err($"variable « {v.Id} » : identifiant invalide (lettres, chiffres, _ ; pas de point)"); continue; }
            // HashSet.Add returns false for an id that is already known. This catches repeats
            // among the variables and clashes with players, tick and the pre-declared variables.
            if (!known.Add(v.Id)) Err($"variable « {v.Id} » déclarée deux fois");
            // At most one source is allowed, and none at all is accepted here.
            if (new object?[] { v.Init, v.Pick, v.Range, v.Draw, v.Derive }.Count(x => x != null) > 1)
                Err($"variable « {v.Id} » : une seule source parmi init, pick, range, draw, derive");
            if (v.Pick is { Count: 0 }) Err($"variable « {v.Id} » : pick vide");
            // Equal bounds, such as [3, 3], pass. Only a wrong length or min > max fails.
            if (v.Range is { } r && (r.Length != 2 || r[0] > r[1]))
                Err($"variable « {v.Id} » : range [min, max] attendu");
            if (v.Draw is { } dp)
            {
                if (!poolLeft.ContainsKey(dp)) Err($"variable « {v.Id} » : réserve inconnue « {dp} »");
                else if (--poolLeft[dp] < 0) Err($"variable « {v.Id} » : réserve « {dp} » épuisée");
            }
            if (v.Derive is { } dr)
            {
                Expr.Check(dr, $"variable « {v.Id} »", errors);
                // Variables enter known in declaration order, so a derive may only reference
                // variables declared before it. The id itself was already added above, which is
                // why self-reference is excluded explicitly. For example, if a derives from b and
                // b is declared after a, the check fails.
                foreach (var ref_ in Expr.Refs(dr).Where(r2 => !known.Contains(r2) || r2 == v.Id))
                    Err($"variable « {v.Id} » : dérive de « {ref_} », inconnue ou déclarée après");
            }
        }

        foreach (var d in data.Devices)
        {
            if (!ValidId(d.Id)) { Err($"dispositif « {d.Id} » : identifiant invalide"); continue; }
            // The known set is checked as well, so a device cannot reuse a variable's id. A
            // duplicate is skipped entirely and the first declaration keeps its type.
            if (types.ContainsKey(d.Id) || known.Contains(d.Id)) { Err($"dispositif « {d.Id} » déclaré deux fois"); continue; }
            // An unknown type never reaches types, so the second pass silently ignores this
            // device.
            if (!DeviceCatalog.Types.TryGetValue(d.Type ?? "", out var t))
            {
                Err($"dispositif « {d.Id} » : type inconnu « {d.Type} »");
                continue;
            }
            types[d.Id] = t;
            // With a floor, a missing Room is looked up as an empty name and reported as unknown.
            if (floor != null && !floor.HasRoom(d.Room ?? "")) Err($"dispositif « {d.Id} » : salle inconnue « {d.Room} »");
            if (d.At is { Length: not 2 }) Err($"dispositif « {d.Id} » : « at » attend [x, z]");
            if (d.Facing is { } f && Array.IndexOf(new[] { "n", "s", "e", "w" }, f) < 0)
                Err($"dispositif « {d.Id} » : « facing » vaut n, s, e ou w");
            // Un dispositif doit se trouver dans le rectangle de sa salle, à 0,6 près.
            var r = floor?.Room(d.Room ?? "")?.Rect;
            // Rect is read as [minX, minZ, maxX, maxZ] with a 0.6 margin. For a rect [0, 0, 4, 3],
            // a device at (4.5, 1) passes, while one at (4.7, 1) fails.
            if (d.At is { Length: 2 } at && r != null
                && (at[0] < r[0] - 0.6 || at[0] > r[2] + 0.6
                    || at[1] < r[1] - 0.6 || at[1] > r[3] + 0.6))
                Err($"dispositif « {d.Id} » : position ({at[0]}, {at[1]}) hors de sa salle « {d.Room} »");
            // Un champ de t.State qu'on ne déclare pas resterait inadressable dans les conditions.
            foreach (var (field, _) in t.State(d))
            {
                // State fields are addressed as "deviceId.field", which later expressions can
                // reference.
                known.Add(d.Id + "." + field);
            }
            // Device events are named "deviceId.event", which rules can name in "on".
            foreach (var ev in t.Events) events.Add(d.Id + "." + ev);
        }

        // This pass runs only after every device type is registered, so a reference may point to a
        // device declared later in the list.
        foreach (var d in data.Devices) // après tous les types : les références entre dispositifs
        {
            if (!types.TryGetValue(d.Id ?? "", out var t)) continue;
            // A trailing '!' marks a mandatory parameter. "code!" means "code" is allowed and also
            // required.
            var paramNames = t.Params.Select(p => p.TrimEnd('!')).ToHashSet();
            foreach (var p in d.Params.Properties())
                if (!paramNames.Contains(p.Name)) Err($"dispositif « {d.Id} » ({t.Name}) : paramètre inconnu « {p.Name} »");
            foreach (var p in t.Params.Where(p => p.EndsWith("!")).Select(p => p.TrimEnd('!')))
                if (!d.Params.ContainsKey(p)) Err($"dispositif « {d.Id} » ({t.Name}) : paramètre « {p} » obligatoire");
            // The solo variant only needs to use known parameter names, and mandatory ones are not
            // enforced for it.
            if (d.Solo is { } solo)
            {
                foreach (var p in solo.Properties())
                    if (!paramNames.Contains(p.Name)) Err($"dispositif « {d.Id} » : variante solo, paramètre inconnu « {p.Name} »");
            }
            if (t.Cooperative(d) && d.Solo is null) Err($"dispositif coopératif « {d.Id} » sans variante « solo »");
            // An absent reference parameter is skipped. When it is present, it must name a
            // registered device whose type name equals refType.
            foreach (var (field, refType) in t.DeviceRefs)
            {
                var target = d.Params.Value<string>(field);
                if (target is null) continue;
                if (!types.TryGetValue(target, out var tt)) Err($"dispositif « {d.Id} » : {field} « {target} » inconnu");
                else if (tt.Name != refType) Err($"dispositif « {d.Id} » : {field} « {target} » n'est pas un {refType}");
            }
            // Only WordKeypad answers are checked, in both the normal params and the solo variant.
            // A string is wrapped as a ["word", …] expression, and an array is checked as an
            // expression. An integer must be a canonical word code: 28 ("AA" in base 27) passes,
            // while 27 fails because its base-27 digit is zero.
            foreach (var jo in t is WordKeypad ? new[] { d.Params, d.Solo } : Array.Empty<JObject?>())
                if (jo is not null && jo.TryGetValue("answer", out var answer))
                {
                    var label = "dispositif « " + d.Id + " » (answer)";
                    if (answer.Type == JTokenType.String)
                        CheckExpr(new JArray("word", answer.DeepClone()), label, known, errors, where); // un mot
                    else if (answer.Type == JTokenType.Array)
                        CheckExpr(answer, label, known, errors, where); // une expression
                    else if (answer.Type != JTokenType.Integer || (long)answer < 1 || (long)answer > WordCode.MaxCode || !WordCode.IsValid((int)answer))
                        Err($"{label} : réponse de mot invalide");
                }
            // "conditions" is checked for every device type. It is split into separate expressions
            // only for a BreachConsole array, and any other value is checked as one expression.
            foreach (var field in t.ExprParams.Concat(new[] { "conditions" }))
                foreach (var jo in new[] { d.Params, d.Solo })
                    if (jo is not null && jo.TryGetValue(field, out var tok))
                    {
                        // Les « conditions » du sas d'entrée sont un tableau : chaque élément est une
                        // expression à part.
                        var items = field == "conditions" && tok is JArray arr && t is BreachConsole
                            ? arr.ToList() : new List<JToken> { tok };
                        foreach (var item in items)
                            CheckExpr(item, "dispositif « " + d.Id + " » (" + field + ")", known, errors, where);
                    }
        }

        // Event names from the Do and Else actions are gathered before the rules are checked, so a
        // rule's "on" can name an event raised by a later rule.
        foreach (var rule in data.Rules)
        {
            foreach (var act in rule.Do.Concat(rule.Else))
                if (act.Count > 1 && act[0].Type == JTokenType.String && (string?)act[0] == "event" && act[1].Type == JTokenType.String)
                    events.Add((string)act[1]!);
        }


        // An absent amount gets its own message. CheckExpr then returns early on null, so the
        // error is not reported twice.
        foreach (var flow in data.Water)
        {
            var label = "débit d'eau « " + (flow.Id ?? flow.Room) + " »";
            if (floor != null && !floor.HasRoom(flow.Room ?? "")) Err(label + " : salle inconnue « " + flow.Room + " »");
            if (flow.Every < 1) Err(label + " : « every » doit valoir 1 ou plus");
            if (flow.Amount is null) Err(label + " : « amount » obligatoire");
            CheckExpr(flow.Amount, label + " (amount)", known, errors, where);
            CheckExpr(flow.While, label + " (while)", known, errors, where);
        }

        foreach (var hint in data.Hints)
        {
            var label = "indice « " + hint.Id + " »";
            // An empty id is reported, and the label above then contains an empty name.
            if (string.IsNullOrEmpty(hint.Id)) Err("indice sans id");
            if (hint.Levels.Count == 0) Err(label + " : aucun palier");
            CheckExpr(hint.Requires, label + " (requires)", known, errors, where);
            CheckExpr(hint.Until, label + " (until)", known, errors, where);
        }

        // Plomberie : les conduites entre deux salles.
        foreach (var pipe in data.Pipes)
        {
            var label = "conduite « " + (pipe.Id ?? pipe.A + "-" + pipe.B) + " »";
            // Both ends are checked against the floor's rooms. Only one message is added when
            // either end is unknown.
            if (floor != null && !floor.HasRoom(pipe.A ?? "") || floor != null && !floor.HasRoom(pipe.B ?? ""))
                Err(label + " : salle inconnue");
            // Two missing ends are also equal, so they are reported as a self-link.
            if (pipe.A == pipe.B) Err(label + " : relie une salle à elle-même");
            // A rate of zero fails as well, because the rate must be strictly positive.
            if (pipe.Rate <= 0) Err(label + " : débit (« rate ») positif attendu");
            CheckExpr(pipe.While, label + " (while)", known, errors, where);
        }

        // L'eau qui est déjà là au démarrage.
        foreach (var (room, expr) in data.StartWater)
        {
            // The start water of each room is an expression, checked against the full set of known
            // names.
            if (floor != null && !floor.HasRoom(room)) Err("eau de départ : salle inconnue « " + room + " »");
            CheckExpr(expr, "eau de départ « " + room + " »", known, errors, where);
        }

        // Portes : les deux salles de « between » doivent correspondre à une liaison de l'étage, et
        // « freeFrom », s'il est donné, être l'une d'elles.
        if (floor != null)
            foreach (var d in data.Devices.Where(x => x.Type == "door" && x.Params.ContainsKey("between")))
            {
                // Any between value that is not a two-element array leaves a null, and the door is
                // then reported as matching no link.
                var b = d.Params["between"] as JArray;
                string? a = b is { Count: 2 } ? (string?)b[0] : null, z = b is { Count: 2 } ? (string?)b[1] : null;
                if (a is null || !floor.Links.Any(l => l.Joins(a, z)))
                    Err($"porte « {d.Id} » : « between » ne désigne aucune liaison de l'étage");
                // freeFrom is optional. When it is given, it must equal one of the two rooms named
                // in between.
                var ff = d.Params.Value<string>("freeFrom");
                if (ff != null && ff != a && ff != z)
                    Err($"porte « {d.Id} » : « freeFrom » doit être l'une des deux salles de « between »");
            }

        // An index loop is used so that rules without an id can be labelled by position, starting
        // at 1.
        for (var n = 0; n < data.Rules.Count; n++)
        {
            var rule = data.Rules[n];
            var label = rule.Id != null ? $"règle « {rule.Id} »" : $"règle n° {n + 1}";
            // This fails when both on and when are set, and also when neither is.
            if ((rule.On == null) == (rule.When == null)) Err($"{label} : il faut « on » ou « when » (un seul)");
            // Only events known by this point are accepted: start, device events and those raised
            // by actions.
            if (rule.On != null && !events.Contains(rule.On)) Err($"{label} : événement inconnu « {rule.On} »");
            CheckExpr(rule.When, $"{label} (when)", known, errors, where);
            CheckExpr(rule.If, $"{label} (if)", known, errors, where);
            if (rule.Do.Count == 0 && rule.Else.Count == 0) Err($"{label} : aucune action");
            // Actions from both branches are validated, even when the rule fails the checks above.
            foreach (var act in rule.Do.Concat(rule.Else)) CheckAction(act, label, known, types, errors, where);
        }

        // Accessoires : leurs expressions résolvent les noms comme une condition.
        {
            // Prop ids use their own set and are not compared with variable or device ids.
            var ids = new HashSet<string>();
            foreach (var prop in data.Props)
            {
                var label = "accessoire « " + prop.Id + " »";
                if (!ValidId(prop.Id)) { Err(label + " : identifiant invalide"); continue; }
                if (!ids.Add(prop.Id)) Err(label + " déclaré deux fois");
                if (Array.IndexOf(PropData.Kinds, prop.Kind ?? "") < 0)
                    Err(label + " : genre inconnu « " + prop.Kind + " » (" + string.Join(", ", PropData.Kinds) + ")");
                if (floor != null && !floor.HasRoom(prop.Room ?? "")) Err(label + " : salle inconnue « " + prop.Room + " »");
                // « dark » ne se place pas : pas de position attendue.
                if (prop.Kind != "dark" && prop.At is not { Length: 2 }) Err(label + " : « at » attend [x, z]");
                if (prop.Facing is { } face && Array.IndexOf(new[] { "n", "s", "e", "w" }, face) < 0)
                    Err(label + " : « facing » vaut n, s, e ou w");
                // Size is optional, but when it is present both values must be strictly positive.
                if (prop.Size is { } s && (s.Length != 2 || s[0] <= 0 || s[1] <= 0))
                    Err(label + " : « size » attend [largeur, hauteur] positifs");
                var rp = floor?.Room(prop.Room ?? "")?.Rect;
                // This applies the same 0.6 margin around the room rectangle as for devices.
                if (prop.At is { Length: 2 } point && rp != null
                    && (point[0] < rp[0] - 0.6 || point[0] > rp[2] + 0.6 || point[1] < rp[1] - 0.6 || point[1] > rp[3] + 0.6))
                    Err($"{label} : position ({point[0]}, {point[1]}) hors de sa salle « {prop.Room} »");
                // A ribbon requires a value, while every other kind requires a while condition.
                if (prop.Kind == "ribbon" ? prop.Value is null : prop.While is null)
                    Err(label + " : « " + (prop.Kind == "ribbon" ? "value" : "while") + " » attendu");
                CheckExpr(prop.While, label + " (while)", known, errors, where);
                CheckExpr(prop.Value, label + " (value)", known, errors, where);
            }
        }

        foreach (var p in data.Advisors)
        {
            if (!ValidId(p.Id)) Err("proposition : identifiant invalide " + p.Id);
            // An advisor's station must be a registered device whose type name is advisor_station.
            if (!types.TryGetValue(p.Station ?? "", out var st) || st.Name != "advisor_station") Err(p.Id + " : poste de proposition inconnu");
            // With a floor, each advisor must declare that same floor id.
            if (floor != null && p.Floor != floor.Id) Err(p.Id + " : mauvais étage");
            CheckExpr(p.When, p.Id + " (when)", known, errors, where);
            CheckExpr(p.Value, p.Id + " (value)", known, errors, where);
        }

        // Règles de pièges, seulement si le reste est sain.
        if (errors.Count == 0) errors.AddRange(TrapRules.Check(data));

        // Les conseillers : on construit un moteur d'essai pour faire remonter leurs erreurs de contenu.
        if (errors.Count == 0 && data.Advisors.Count > 0)
            try
            {
                // A trial engine is built so that content errors raised during construction come
                // out as a ContentException and are reported. The engine instance itself is
                // discarded.
                _ = new AdvisorDirector(new PuzzleEngine(data, 0, 1, AdvisorDirector.Variables(data.Advisors)), data.Advisors);
            }
            catch (ContentException e)
            {
                Err(e.Message);
            }

        // The keypad code lengths are checked last, and only on an otherwise error-free file.
        if (errors.Count == 0)
            errors.AddRange(KeypadCodeLengths.Validate(data, where));
        return errors;
    }

    /// <summary>
    /// An id may not be empty or begin with '~', and may contain only letters, digits, '_' and '-'.
    /// Because a '.' is rejected, an id can never collide with a "device.field" name.
    /// </summary>
    private static bool ValidId(string? id) => !string.IsNullOrEmpty(id) && !id.StartsWith('~') && id.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');

    /// <summary>
    /// A null token means an optional field was absent, so it is not an error. Messages go to a
    /// local list first, so that every line, including those from Expr.Check, receives the floor
    /// prefix.
    /// </summary>
    private static void CheckExpr(JToken? e, string where, HashSet<string> known, List<string> errors, string floor)
    {
        if (e is null) return;
        var local = new List<string>();
        Expr.Check(e, where, local);
        foreach (var r in Expr.Refs(e))
            if (!known.Contains(r)) local.Add(where + " : variable inconnue « " + r + " »");
        errors.AddRange(local.Select(m => "[" + floor + "] " + m));
    }

    /// <summary>
    /// This checks a single action array [op, args…] against the known variables and the registered
    /// devices, prefixing its messages with the floor and rule labels.
    /// </summary>
    private static void CheckAction(JArray a, string rule, HashSet<string> known, Dictionary<string, DeviceType> devices, List<string> errors, string floor)
    {
        void Err(string msg) => errors.Add("[" + floor + "] " + rule + " : " + msg);
        // Arg yields the argument at index i only when it exists and is a string, and null
        // otherwise.
        string? Arg(int i) => a.Count > i && a[i].Type == JTokenType.String ? (string?)a[i] : null;
        // An empty array, or one whose first element is not a string, stops all further checking
        // of the action.
        if (a.Count == 0 || a[0].Type != JTokenType.String) { Err("action vide"); return; }
        var op = (string)a[0]!;

        switch (op)
        {
            case "set" or "add":
                if (a.Count != 3) { Err("« " + op + " » attend une variable et une valeur"); break; }
                // The target name is passed through Expr.VarName before the lookup. A non-string
                // target yields null and is reported as unknown.
                var v = Arg(1) is { } vv ? Expr.VarName(vv) : null;
                if (v is null || !known.Contains(v)) Err("« " + op + " » : variable inconnue « " + Arg(1) + " »");
                else if (v is "players" or "tick") Err("« " + op + " » : « " + v + " » est en lecture seule");
                CheckExpr(a[2], rule + " (" + op + ")", known, errors, floor);
                break;
            case "unlock" or "lock" or "open" or "close":
                if (a.Count != 2) Err("« " + op + " » attend une porte");
                // The door check runs even after an arity error, so a single action can produce
                // two messages.
                Device(1, "door");
                break;
            case "timer":
                // A timer action takes start, stop or resume, then a timer device, and an optional
                // fourth expression.
                if (a.Count is < 3 or > 4 || Arg(1) is not ("start" or "stop" or "resume")) { Err("« timer » attend start|stop|resume et un minuteur"); break; }
                Device(2, "timer", "hold_timer");
                if (a.Count == 4) CheckExpr(a[3], rule + " (timer)", known, errors, floor);
                break;
            case "event":
                if (Arg(1) is null || a.Count > 3) Err("« event » attend un nom (et une valeur facultative)");
                if (a.Count == 3) CheckExpr(a[2], rule + " (event)", known, errors, floor);
                break;
            case "trap":
                if (a.Count != 3 || Arg(1) is null) { Err("« trap » attend un identifiant de piège et un témoin"); break; }
                // This only checks that the witness is a registered device, whatever its type.
                Device(2); // un témoin : le type n'est pas imposé
                break;
            case "whisper":
                if (a.Count != 2 || Arg(1) is null) Err("« whisper » attend une clé de texte");
                break;
            case "trap_avoided":
                if (a.Count != 2 || Arg(1) is null) Err("« trap_avoided » attend un identifiant de piège");
                break;
            case "water":
                if (a.Count is < 3 or > 4 || Arg(1) is null) { Err("« water » attend une salle, une quantité et une durée facultative"); break; }
                CheckExpr(a[2], rule + " (water)", known, errors, floor);
                // An optional duration must be a non-negative number, so 0 is accepted.
                if (a.Count == 4 && (a[3].Type is not (JTokenType.Integer or JTokenType.Float) || (double)a[3] < 0)) Err("« water » : durée en secondes positive attendue");
                break;
            default:
                // Any other op must be one of PuzzleEngine.EffectNames, and its arguments are not
                // checked here.
                if (Array.IndexOf(PuzzleEngine.EffectNames, op) < 0) Err("action inconnue « " + op + " »");
                break;
        }

        // Checks that the argument at index i names a registered device. When types is empty, any
        // device type is accepted.
        void Device(int i, params string[] types)
        {
            var id = Arg(i);
            if (id is null) { Err("« " + op + " » : identifiant de dispositif attendu"); return; }
            if (!devices.TryGetValue(id, out var t)) { Err("« " + op + " » : dispositif inconnu « " + id + " »"); return; }
            if (types.Length > 0 && Array.IndexOf(types, t.Name) < 0) Err("« " + op + " » : « " + id + " » est un " + t.Name + ", attendu " + string.Join(" ou ", types));
        }
    }
}
