/*
 * Defines the JSON-bound puzzle tables (pipes, water inflows, variables, devices and rules), a
 * text template filler, and PuzzleEngine, which keeps every piece of puzzle state as one int array
 * addressed by name. The constructor registers players, tick, extra variables, declared variables,
 * device state and two hidden variables per rule, in that order; the order fixes each slot in the
 * array. Start, Use, Tick and SetPlayers change state and then call Process. Process fires rules
 * from queued events and from `when` conditions that turn true, until nothing more happens. Rule
 * actions either change variables and queue events, or add Effects that the caller collects with
 * DrainEffects. The Solver types carry commands, search limits and results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles {
  /// <summary>Tuyau entre deux salles, ouvert tant que <c>while</c> est vrai</summary>
  public sealed class PipeData {
    [JsonProperty("id")] public string Id;
    [JsonProperty("a")] public string A;
    [JsonProperty("b")] public string B;
    [JsonProperty("rate")] public int Rate;
    /// <summary>
    /// The engine tests this through Expr.True each time OpenPipes is enumerated; the engine never
    /// reads A, B or Rate itself.
    /// </summary>
    [JsonProperty("while")] public JToken While;
  }

  /// <summary>Apport ext&#233;rieur : ajoute ce que d&#233;clare <c>amount</c> (&#233;valu&#233;) dans <c>room</c> &#224; chaque tick</summary>
  public sealed class WaterFlowData {
    [JsonProperty("id")] public string Id;
    [JsonProperty("room")] public string Room;
    [JsonProperty("amount")] public JToken Amount;
    [JsonProperty("while")] public JToken While;
    /// <summary>
    /// WaterFlows skips this inflow on ticks where tick % Every is not zero, so Every = 3
    /// contributes on ticks 0, 3, 6 and so on. Zero or negative values act like 1, because only
    /// Every &gt; 1 is checked.
    /// </summary>
    [JsonProperty("every")] public int Every = 1;
  }

  /// <summary>Variable déclarée du puzzle</summary>
  public sealed class VarData {
    [JsonProperty("id")] public string Id;
    /// <summary>
    /// Used only when pick, range, draw and derive are all absent; null gives 0.
    /// </summary>
    [JsonProperty("init")] public int? Init;
    /// <summary>Codes au hasard : la liste des valeurs possibles, l'une est tirée au hasard</summary>
    [JsonProperty("pick")] public List<int> Pick;
    /// <summary>Amorce au hasard&#8239;: un entier au hasard dans l'intervalle inclus</summary>
    [JsonProperty("range")] public int[] Range;
    /// <summary>Prochaine valeur de la réserve nommée, mélangée au départ</summary>
    [JsonProperty("draw")] public string Draw;
    /// <summary>
    /// Evaluated when the variable is declared, so it can only read players, tick, the extra
    /// variables and variables declared above it; a later name fails in Get.
    /// </summary>
    [JsonProperty("derive")] public JToken Derive;
    [JsonProperty("input")] public bool Input;
    /// <summary>
    /// The key looked up in the constructor's memory dictionary; a value found there replaces the
    /// initial value chosen for this variable.
    /// </summary>
    [JsonProperty("carry")] public string Carry;
    [JsonProperty("note")] public string Note;
  }

  /// <summary>Dispositif jouable dans la sc&#232;ne</summary>
  public sealed class DeviceData {
    [JsonProperty("id")] public string Id;
    [JsonProperty("type")] public string Type;
    [JsonProperty("room")] public string Room;
    [JsonProperty("title")] public string Title;
    [JsonProperty("at")] public double[] At;
    [JsonProperty("facing")] public string Facing;
    [JsonProperty("solo")] public JObject Solo;
    /// <summary>
    /// Starts as an empty object so the readers below can call TryGetValue when the JSON has no
    /// params key.
    /// </summary>
    [JsonProperty("params")] public JObject Params = new JObject();

    public string Text(string name) {
      JToken t;
      // Gives null when the key is missing or holds a non-string; numbers are not converted.
      return Params.TryGetValue(name, out t) && t.Type == JTokenType.String ? (string)t : null;
    }

    public string[] List(string name) {
      JToken t;
      JArray a = Params.TryGetValue(name, out t) ? t as JArray : null;
      // Non-string elements are dropped. A missing key or a non-array value gives an empty array,
      // never null.
      return a == null ? new string[0] : a.Where(x => x.Type == JTokenType.String).Select(x => (string)x).ToArray();
    }

    public int Number(string name, int fallback) {
      JToken t;
      // Only integer tokens count; a float such as 2.5 returns the fallback.
      return Params.TryGetValue(name, out t) && t.Type == JTokenType.Integer ? (int)t : fallback;
    }

    /// <summary>La paire de textes <c>between</c>, ou null si elle manque</summary>
    public string[] Between() {
      JToken t;
      JArray a = Params.TryGetValue("between", out t) ? t as JArray : null;
      // Any length other than exactly two gives null.
      return a != null && a.Count == 2 ? new[] { (string)a[0], (string)a[1] } : null;
    }
  }

  /// <summary>Gabarits de texte à trous</summary>
  public static class TextTemplate {
    /// <summary>
    /// Group 1 is the variable name, group 2 the optional ":°" marker, and group 3 the choices
    /// after "|". The choices cannot contain braces, so a hole nested inside choices only matches
    /// once its inner hole has been replaced.
    /// </summary>
    private static readonly Regex Hole = new Regex(@"\{([A-Za-z0-9_.\-]+)(?::(°))?(?:\|([^{}]*))?\}");

    /// <summary>Remplace chaque <c>{nom}</c> par la valeur lue via <paramref name="get"/>, chaque
    /// <c>{nom:°}</c> par une température signée en °C, chaque <c>{nom|a|b}</c> par le morceau dont le rang
    /// est la valeur. Une variable inconnue laisse le morceau visible. Les substitutions sont rejouées tant
    /// qu'il y en a (trois passes au plus)</summary>
    public static string Format(string template, Func<string, int> get) {
      // A null template yields an empty string.
      if (template == null) return "";
      string text = template;
      // Example: "{x|{n} left|none}" with n = 3 and x = 0. Pass one cannot match the outer hole,
      // because its choices contain "{", so it turns "{n}" into "3". Pass two turns "{x|3
      // left|none}" into "3 left". The loop stops early when a pass changes nothing.
      for (int pass = 0; pass < 3; pass++) {
        string next = Once(text, get);
        if (next == text) break;
        text = next;
      }
      return text;
    }

    static string Once(string template, Func<string, int> get) {
      return Hole.Replace(template, match => {
        int value;
        // Only ContentException is caught; the raw hole text then stays in the output.
        try { value = get(match.Groups[1].Value); } catch (ContentException) { return match.Value; }
        if (match.Groups[3].Success) {
          string[] pieces = match.Groups[3].Value.Split('|');
          // The value is clamped into range: with "a|b|c", -1 gives "a" and 5 gives "c".
          return pieces[Math.Max(0, Math.Min(pieces.Length - 1, value))];
        }
        // When a hole has both a marker and choices, the choices win. Zero prints as "+0 °C", and
        // negatives use the "−" sign character rather than a hyphen.
        if (match.Groups[2].Success) return (value < 0 ? "−" : "+") + Math.Abs(value) + " °C";
        return value.ToString(CultureInfo.InvariantCulture);
      });
    }
  }

  /// <summary>R&#232;gle r&#233;active : quand son &#233;v&#233;nement survient (ou que son <c>when</c> passe &#224; vrai),
  /// ex&#233;cute en s&#233;quence les actions de <c>do</c>, ou de <c>else</c> si <c>if</c> est faux</summary>
  public sealed class RuleData {
    [JsonProperty("id")] public string Id;
    [JsonProperty("on")] public string On;
    [JsonProperty("when")] public JToken When;
    [JsonProperty("if")] public JToken If;
    /// <summary>
    /// Each action is a JSON array whose first element is the verb handled in PuzzleEngine.Run.
    /// </summary>
    [JsonProperty("do")] public List<JArray> Do = new List<JArray>();
    [JsonProperty("else")] public List<JArray> Else = new List<JArray>();
    /// <summary>
    /// Enforced through the hidden variable ~ruleN.fired, which survives Snapshot and Restore like
    /// any other variable.
    /// </summary>
    [JsonProperty("once")] public bool Once;
    [JsonProperty("note")] public string Note;
  }

  /// <summary>Action de mise en scène émise par une règle</summary>
  public sealed class Effect {
    public string Name;
    public JToken[] Args;

    public string Str(int i) {
      // Gives null when the index is past the end or the argument is not a string.
      return i < Args.Length && Args[i].Type == JTokenType.String ? (string)Args[i] : null;
    }

    public float Num(int i) {
      // Accepts integer and float tokens; anything else, or an index past the end, gives 0.
      return i < Args.Length && (Args[i].Type == JTokenType.Float || Args[i].Type == JTokenType.Integer) ? (float)Args[i] : 0f;
    }

    public override string ToString() {
      // Arguments are written as compact JSON.
      return Name + "(" + string.Join(", ", Array.ConvertAll(Args, a => a.ToString(Formatting.None))) + ")";
    }
  }

  /// <summary>Événement émis pendant un tick, numéroté par un compteur croissant</summary>
  public struct GameEvent {
    /// <summary>
    /// Taken from the engine's counter, which starts at 1 for the first logged event.
    /// </summary>
    public int Serial;
    public string Name;
    public int Value;
    public override string ToString() { return string.Format("#{0} {1}={2}", Serial, Name, Value); }
  }

  public sealed class PuzzleEngine {
    public const string PlayersVar = "players";
    public const string TickVar = "tick";

    public IReadOnlyDictionary<string, string> AppliedForms { get { return data.AppliedForms; } }
    public int Seed { get; }
    public int TickRate { get { return data.TickRate; } }
    public IReadOnlyList<string> VarNames { get { return names; } }
    /// <summary>
    /// Callers keep this value and pass it to EventsSince later to receive only newer events.
    /// </summary>
    public int EventSerial { get { return serial; } }

    /// <summary>
    /// Run accepts these verbs in addition to its built-in ones; any other verb throws
    /// ContentException.
    /// </summary>
    public static readonly string[] EffectNames = { "say", "spawn", "despawn", "video", "water", "power",
                                                    "clock", "condemn", "reclaim", "siege", "propose",
                                                    "objective", "hint", "checkpoint", "end_chapter", "fail",
                                                    "trap", "trap_avoided", "whisper" };

    /// <summary>Actions que le moteur effectue lui-même ; les autres sont des effets de scène</summary>
    public static readonly string[] CoreActions = { "set", "add", "unlock", "lock", "open", "close", "timer", "event" };

    /// <summary>Nombre d'événements récents conservés</summary>
    public const int EventLogSize = 32;

    readonly PuzzleData data;
    readonly List<string> names = new List<string>();
    /// <summary>
    /// Maps each registered name to its slot in values; names holds the same names in registration
    /// order.
    /// </summary>
    readonly Dictionary<string, int> index = new Dictionary<string, int>();
    int[] values;
    /// <summary>
    /// deviceIndex maps a device id to its position in this list.
    /// </summary>
    readonly List<(DeviceData, DeviceType, DeviceContext)> devices = new List<(DeviceData, DeviceType, DeviceContext)>();
    readonly Dictionary<string, int> deviceIndex = new Dictionary<string, int>();
    /// <summary>
    /// Pending (event name, value) pairs, consumed only by Process.
    /// </summary>
    readonly Queue<(string, int)> queue = new Queue<(string, int)>();
    readonly List<Effect> effects = new List<Effect>();
    /// <summary>
    /// A ring buffer indexed by serial % EventLogSize, so event 33 overwrites event 1.
    /// </summary>
    readonly GameEvent[] log = new GameEvent[EventLogSize];
    int serial;
    /// <summary>
    /// One shared budget for the events handled and the when-passes made within a single Process
    /// call.
    /// </summary>
    const int MaxSteps = 10000;

    public PuzzleEngine(PuzzleData data, int seed, int players = 1,
                        IEnumerable<string> extraVars = null, IReadOnlyDictionary<string, int> memory = null) {
      // A zero or negative TickRate is rejected before any variable is registered.
      this.data = data ?? throw new ArgumentNullException("data");
      Seed = seed;
      if (data.TickRate <= 0) throw new ContentException("tickRate doit être positif");

      var init = new List<int>();
      // Gives each name the next slot and records its initial value. A duplicate throws, so a
      // declared variable named players or tick, or one matching a device state name, is an error.
      Func<string, int, int> add = (name, value) => {
        if (index.ContainsKey(name)) throw new ContentException("variable déclarée deux fois : " + name);
        index[name] = names.Count;
        names.Add(name);
        init.Add(value);
        return value;
      };

      // At least one player, even if 0 is passed.
      add(PlayersVar, Math.Max(1, players));
      add(TickVar, 0);
      if (extraVars != null) foreach (string v in extraVars) add(v, 0);
      // All random choices below come from this generator in a fixed order, so the same seed and
      // data give the same values.
      var rng = new SeededRandom(seed, 0x9E3779B9u);
      var pools = new Dictionary<string, Queue<int>>();
      // Pools are shuffled in ordinal key order so the random sequence does not depend on
      // dictionary enumeration order.
      foreach (string key in data.Pools.Keys.OrderBy(k => k, StringComparer.Ordinal)) {
        var cards = new List<int>(data.Pools[key]);
        rng.Shuffle(cards);
        pools[key] = new Queue<int>(cards);
      }

      values = new int[0];
      foreach (VarData decl in data.Vars) {
        int value;
        // The first present source wins: pick, then range, then draw, then derive, then init.
        if (decl.Pick != null && decl.Pick.Count > 0) value = decl.Pick[rng.Next(decl.Pick.Count)];
        else if (decl.Range != null && decl.Range.Length == 2)
          value = decl.Range[0] + rng.Next(decl.Range[1] - decl.Range[0] + 1);
        else if (decl.Draw != null) {
          Queue<int> q;
          // Each draw removes a card, so two variables drawing from one pool get different cards;
          // an exhausted pool throws.
          if (!pools.TryGetValue(decl.Draw, out q) || q.Count == 0)
            throw new ContentException(decl.Id + " : réserve « " + decl.Draw + " » vide ou inconnue");
          value = q.Dequeue();
        } else if (decl.Derive != null) {
          // Exposes the values registered so far, so Get can read earlier variables while Derive
          // is evaluated.
          values = init.ToArray();
          value = Expr.Eval(decl.Derive, Get);
        } else value = decl.Init ?? 0;
        int carried;
        // Applied after the random choice, so the generator is still consumed and later variables
        // get the same values whether or not memory is supplied.
        if (decl.Carry != null && memory != null && memory.TryGetValue(decl.Carry, out carried)) value = carried;
        add(decl.Id, value);
      }

      foreach (DeviceData dd in data.Devices) {
        DeviceType type;
        // A null type is looked up as an empty string and fails like any unknown type.
        if (!DeviceCatalog.Types.TryGetValue(dd.Type ?? "", out type))
          throw new ContentException(dd.Id + " : type de dispositif inconnu « " + dd.Type + " »");
        if (deviceIndex.ContainsKey(dd.Id)) throw new ContentException("dispositif déclaré deux fois : " + dd.Id);
        deviceIndex[dd.Id] = devices.Count;
        devices.Add((dd, type, new DeviceContext(this, dd)));
        // Each device state entry becomes a variable named id.key, for example "d1.open" for
        // device d1.
        foreach (var kv in type.State(dd)) add(dd.Id + "." + kv.Item1, kv.Item2);
      }

      for (int i = 0; i < data.Rules.Count; i++) {
        // Per-rule bookkeeping: fired marks that the rule has run, and prev holds the last result
        // of its when condition.
        add(RuleVar(i, "fired"), 0);
        add(RuleVar(i, "prev"), 0);
      }
      // The final array replaces the temporary copy made for derived variables.
      values = init.ToArray();
    }

    static string RuleVar(int rule, string what) { return "~rule" + rule + "." + what; }

    /// <summary>
    /// Has, Get and Set all normalize the name through Expr.VarName before the lookup.
    /// </summary>
    public bool Has(string name) { return index.ContainsKey(Expr.VarName(name)); }

    public int Get(string name) {
      int i;
      if (!index.TryGetValue(Expr.VarName(name), out i)) throw new ContentException("variable inconnue « " + name + " »");
      return values[i];
    }

    public void Set(string name, int value) {
      int i;
      if (!index.TryGetValue(Expr.VarName(name), out i)) throw new ContentException("variable inconnue « " + name + " »");
      values[i] = value;
    }

    /// <summary>
    /// Process runs right away so rules that depend on the player count react now.
    /// </summary>
    public void SetPlayers(int players) { Set(PlayersVar, Math.Max(1, players)); Process(); }

    /// <summary>Les apports à incorporer pendant ce tick : une paire (salle, débit) pour chaque apport actif
    /// et dû selon <c>Every</c>, dans l'ordre de la table</summary>
    public List<(string, int)> WaterFlows() {
      var result = new List<(string, int)>();
      int now = Get(TickVar);
      foreach (WaterFlowData w in data.Water) {
        if (w.Every > 1 && now % w.Every != 0) continue;
        // Inflows whose while condition is false are skipped, and inflows that evaluate to 0 are
        // left out.
        if (!Expr.True(w.While, Get)) continue;
        int amount = Expr.Eval(w.Amount, Get);
        if (amount != 0) result.Add((w.Room, amount));
      }
      return result;
    }

    /// <summary>Les tuyaux ouverts &#224; ce tick, dans l'ordre de la table</summary>
    public IEnumerable<PipeData> OpenPipes() { return data.Pipes.Where(p => Expr.True(p.While, Get)); }

    /// <summary>Le remplissage initial de chaque salle</summary>
    public Dictionary<string, int> StartWater() {
      // Each fill expression is evaluated against the current variables.
      return data.StartWater.ToDictionary(kv => kv.Key, kv => Expr.Eval(kv.Value, Get));
    }

    /// <summary>La valeur que montre l'affichage</summary>
    public int Display(string deviceId) {
      var d = Device(deviceId);
      if (!(d.Item2 is Submersion.Model.Puzzles.Display)) throw new ContentException(deviceId + " n'est pas un affichage");
      // Read through the device context from the "show" parameter, with 0 as the default.
      return d.Item3.Int("show", 0);
    }

    (DeviceData, DeviceType, DeviceContext) Device(string id) {
      int i;
      if (!deviceIndex.TryGetValue(id, out i)) throw new ContentException("dispositif inconnu « " + id + " »");
      return devices[i];
    }

    public bool HasDevice(string id) { return deviceIndex.ContainsKey(id); }

    public string DeviceType(string id) { return Device(id).Item2.Name; }

    /// <summary>
    /// Queues a "start" event with value 0, then lets the rules react to it.
    /// </summary>
    public void Start() { Emit("start", 0); Process(); }

    /// <summary>Indique si ce dispositif est verrouillé</summary>
    public bool IsLocked(string deviceId) {
      int i;
      if (!deviceIndex.TryGetValue(deviceId, out i)) return false;
      var d = devices[i];
      var type = d.Item2;
      var ctx = d.Item3;
      // If the device type declares locked as an expression parameter, that parameter decides, and
      // an absent parameter means unlocked. Otherwise the id.locked state variable decides; an
      // unknown device reports false.
      if (type.ExprParams.Contains("locked"))
        return ctx.Param("locked") != null && ctx.Int("locked", 0) != 0;
      return Has(deviceId + ".locked") && Get(deviceId + ".locked") != 0;
    }

    public UseResult Use(string deviceId, string action, int value = 0) {
      int i;
      // An unknown id returns UnknownDevice instead of throwing as Device does.
      if (!deviceIndex.TryGetValue(deviceId, out i)) return UseResult.UnknownDevice;
      var dev = devices[i];
      UseResult result = dev.Item2.Use(dev.Item3, action, value);
      // Process runs whatever result the device returned.
      Process();
      return result;
    }

    /// <summary>Avance le jeu d'un tick : le compteur <c>tick</c>, la chronologie des dispositifs, puis les
    /// événements</summary>
    public void Tick() {
      // The counter rises before the devices tick, so devices see the new tick number.
      Set(TickVar, Get(TickVar) + 1);
      foreach (var d in devices) d.Item2.Tick(d.Item3);
      Process();
    }

    /// <summary>
    /// Only queues the event; rules react to it during the next Process.
    /// </summary>
    internal void Emit(string name, int value) { queue.Enqueue((name, value)); }

    /// <summary>
    /// First drains the queue: each event is logged, and every rule whose on matches fires, in
    /// table order. Events queued by those actions join the same loop. Then a when-pass fires each
    /// rule whose condition has gone from false to true. The loop repeats until a pass fires
    /// nothing and the queue is empty.
    /// </summary>
    void Process() {
      int steps = 0;
      while (true) {
        while (queue.Count > 0) {
          if (++steps > MaxSteps)
            throw new ContentException("boucle de règles sans fin (plus de 10 000 événements)");
          var ev = queue.Dequeue();
          Log(ev.Item1, ev.Item2);
          for (int i = 0; i < data.Rules.Count; i++)
            if (data.Rules[i].On == ev.Item1) Fire(i);
        }
        bool changed = false;
        for (int i = 0; i < data.Rules.Count; i++) {
          RuleData r = data.Rules[i];
          if (r.When == null) continue;
          // Rising edge only: a rule with when x > 2 fires when x goes from 1 to 3, and cannot
          // fire again until the condition has been false in a later pass.
          int now = Expr.True(r.When, Get) ? 1 : 0;
          int prev = Get(RuleVar(i, "prev"));
          // prev is updated even when Fire then returns early for a once rule.
          Set(RuleVar(i, "prev"), now);
          if (now == 1 && prev == 0) { Fire(i); changed = true; }
        }
        if (!changed && queue.Count == 0) break;
        if (++steps > MaxSteps) throw new ContentException("boucle de règles sans fin");
      }
    }

    void Fire(int r) {
      RuleData rule = data.Rules[r];
      // fired is set for every rule, but only rules marked once read it.
      if (rule.Once && Get(RuleVar(r, "fired")) != 0) return;
      Set(RuleVar(r, "fired"), 1);
      // The if condition picks between the Do and Else lists.
      Run(Expr.True(rule.If, Get) ? rule.Do : rule.Else);
    }

    void Run(List<JArray> actions) {
      if (actions == null) return;
      foreach (JArray a in actions) {
        string verb = (string)a[0];
        switch (verb) {
          case "set": Set((string)a[1], Expr.Eval(a[2], Get)); break;
          // Reads the current value and then writes the sum; an unknown variable throws in Get.
          case "add": Set((string)a[1], Get((string)a[1]) + Expr.Eval(a[2], Get)); break;
          // The four door verbs write id.locked or id.open and queue id.unlocked, id.locked,
          // id.opened or id.closed.
          case "unlock": SetDoor((string)a[1], "locked", 0, "unlocked"); break;
          case "lock": SetDoor((string)a[1], "locked", 1, "locked"); break;
          case "open": SetDoor((string)a[1], "open", 1, "opened"); break;
          case "close": SetDoor((string)a[1], "open", 0, "closed"); break;
          // The arguments are the timer verb, the device id and an optional duration in seconds.
          case "timer": TimerAction((string)a[1], (string)a[2], a.Count > 3 ? a[3] : null); break;
          case "event": Emit((string)a[1], a.Count > 2 ? Expr.Eval(a[2], Get) : 0); break;
          default:
            if (Array.IndexOf(EffectNames, verb) < 0) throw new ContentException("action inconnue « " + verb + " »");
            // Arguments are deep-cloned from the rule data, and the effect is also logged as
            // effect.verb with value 0.
            effects.Add(new Effect { Name = verb, Args = a.Skip(1).Select(x => x.DeepClone()).ToArray() });
            Log("effect." + verb, 0);
            break;
        }
      }
    }

    void SetDoor(string door, string prop, int value, string evt) {
      // No write and no event if the door is already in the target state, so opening it twice
      // queues d.opened once.
      if (Get(door + "." + prop) == value) return;
      Set(door + "." + prop, value);
      Emit(door + "." + evt, 0);
    }

    void TimerAction(string verb, string id, JToken seconds) {
      var dev = Device(id);
      switch (verb) {
        case "start":
          // A Timer device converts seconds into remaining ticks. Any other device has its
          // progress, charged and paused variables reset instead.
          if (dev.Item2 is Timer) {
            string remaining = id + ".remaining";
            DeviceContext ctx = dev.Item3;
            // La durée vient des données si l'action n'en porte pas
            double d = seconds != null ? Expr.Eval(seconds, Get) : ctx.Seconds("seconds", 0);
            Set(remaining, ctx.Ticks(d));
            Set(id + ".fraction", 0);
          } else {
            Set(id + ".progress", 0);
            Set(id + ".charged", 0);
            Set(id + ".paused", 0);
          }
          Set(id + ".running", 1);
          Emit(id + ".started", 0);
          break;
        case "resume":
          // Resuming sets running without resetting anything and without an event.
          Set(id + ".running", 1);
          break;
        case "stop":
          // Stopping a device that is not running queues no stopped event.
          if (Get(id + ".running") == 0) return;
          Set(id + ".running", 0);
          Emit(id + ".stopped", 0);
          break;
        default:
          throw new ContentException("timer : verbe inconnu « " + verb + " »");
      }
    }

    void Log(string name, int value) {
      // The counter rises before the write, so the first event has serial 1.
      serial++;
      log[serial % EventLogSize] = new GameEvent { Serial = serial, Name = name, Value = value };
    }

    /// <summary>Les événements encore conservés, émis après le numéro donné</summary>
    public IEnumerable<GameEvent> EventsSince(int after) {
      // Starts at whichever is later, after + 1 or the oldest event still kept: with serial 40 and
      // after 2, it yields events 9 to 40.
      for (int s = Math.Max(after + 1, serial - EventLogSize + 1); s <= serial; s++) yield return log[s % EventLogSize];
    }

    /// <summary>Les effets &#233;mis depuis le dernier appel&#8239;: la mise en sc&#232;ne les consomme</summary>
    public List<Effect> DrainEffects() { var copy = new List<Effect>(effects); effects.Clear(); return copy; }

    /// <summary>Copie de l'état de toutes les variables</summary>
    public int[] Snapshot() { return (int[])values.Clone(); }

    /// <summary>Remet l'état pris par <see cref="Snapshot"/> et vide la file d'événements</summary>
    public void Restore(int[] snapshot) {
      // A null snapshot is reported as having 0 values.
      if (snapshot == null || snapshot.Length != values.Length)
        throw new ContentException(string.Format("instantané incompatible ({0} valeurs, {1} attendues)",
                                                  snapshot != null ? snapshot.Length : 0, values.Length));
      values = (int[])snapshot.Clone();
      // Pending events are dropped, but the collected effects, the event log and the serial
      // counter are kept.
      queue.Clear();
    }
  }

  /// <summary>Une commande : le nom du dispositif, l'action et son argument, ou l'attente de
  /// <c>Ticks</c> ticks</summary>
  public sealed class SolverCommand {
    public string Device { get; }
    public string Action { get; }
    public int Value { get; }
    public int Ticks { get; }

    SolverCommand(string device, string action, int value, int ticks) {
      Device = device; Action = action; Value = value; Ticks = ticks;
    }

    /// <summary>Une commande de dispositif</summary>
    public static SolverCommand Use(string device, string action, int value = 0) {
      // Ticks = 0 marks this as a device command.
      return new SolverCommand(device, action, value, 0);
    }

    public static SolverCommand Wait(int ticks) {
      // A positive tick count is what ToString uses to tell a wait from a device command.
      if (ticks <= 0) throw new ArgumentOutOfRangeException("ticks");
      return new SolverCommand(null, null, 0, ticks);
    }

    public override string ToString() {
      return Ticks > 0 ? string.Format("wait {0}", Ticks) : string.Format("{0}.{1}({2})", Device, Action, Value);
    }
  }

  /// <summary>Bornes de la recherche</summary>
  public sealed class SolverBudget {
    public int MaxStates = 100000;
    public int MaxTransitions = 1000000;
    public int MaxDepth = 1000;
    public int MaxTicks = 10000;
  }

  /// <summary>Résultat de la recherche</summary>
  public sealed class SolverResult {
    public SolverStatus Status { get; internal set; }
    /// <summary>Commandes dans l'ordre</summary>
    public IReadOnlyList<SolverCommand> Commands { get; internal set; } = new SolverCommand[0];
    /// <summary>Pourquoi la recherche s'est arrêtée sans conclure</summary>
    public string Diagnostic { get; internal set; }
    public int States { get; internal set; }
    public int Transitions { get; internal set; }
    public int[] FinalState { get; internal set; }
  }
}
