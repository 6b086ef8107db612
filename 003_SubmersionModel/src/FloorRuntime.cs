/*
 * Runs one floor of play: it builds the puzzle engine, the advisor, incident and condemnation
 * directors and a hydraulic graph from the floor and puzzle data, then advances them together one
 * tick per Step. Each Step copies door and pipe openness into the water graph, resolves transfers,
 * writes room levels into the engine's "eau_" variables, ticks the engine, then handles hazard
 * spread, refuge checkpoints, advisors, poured water, hints and condemnation. Effects from the
 * engine and from this class gather in one pending list that callers empty through DrainEffects,
 * which also feeds the chronicle and stats and marks rule-raised failures. Collect runs after
 * every engine action so that new events are processed and water effects become levels or gushes.
 */
namespace Submersion.Model;

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;

/// <summary>One floor in play: its map, plan and living puzzle state, with water
/// flowing through the network and out of taps into the rooms.</summary>
public sealed class FloorRuntime
{
    /// <summary>
    /// Engine variables named this prefix plus a room id receive that room's water level;
    /// WriteInputs skips rooms the engine has no such variable for.
    /// </summary>
    public const string WaterInputPrefix = "eau_";
    /// <summary>
    /// Consecutive seconds a floor clock may stay critical before WatchCritical fails the floor; at
    /// 10 ticks per second that is 900 ticks.
    /// </summary>
    public const double CriticalSeconds = 90;
    /// <summary>
    /// Cooldown between two player hint requests; at 10 ticks per second a request is refused for
    /// 200 ticks after the last.
    /// </summary>
    public const double HintRequestSeconds = 20;

    public readonly FloorData Floor;
    public readonly PuzzleEngine Engine;
    public readonly HydraulicGraph Water;
    public readonly CondemnDirector Condemn;
    public readonly AdvisorDirector Advisor;
    public readonly Chronicle Chronicle = new Chronicle();
    public readonly FloorStats Stats = new FloorStats();
    /// <summary>
    /// Room ids the players stand in, kept by the caller; read by refuge checkpointing,
    /// condemnation and Apply.
    /// </summary>
    public readonly HashSet<string> Occupied = new HashSet<string>();
    /// <summary>
    /// Rooms that still hold an unfinished device, rebuilt by RefreshPending and passed to the
    /// condemnation director each step.
    /// </summary>
    public readonly HashSet<string> Pending = new HashSet<string>();
    /// <summary>
    /// Sections for which a reinforcement was accepted, in order of acceptance.
    /// </summary>
    public readonly List<string> Reinforced = new List<string>();
    public bool Failed { get; private set; }
    /// <summary>
    /// True only after a failure, and only when the failure rules grant a reinforcement for this
    /// difficulty, retry record and section.
    /// </summary>
    public bool ReinforcementOffered => Failed && FailureRules.OffersReinforcement(this.Difficulty, this.Retries, this.Section);
    /// <summary>
    /// Tick of the latest progress event seen by ReclaimFromOverrides; automatic hints measure
    /// their wait from it.
    /// </summary>
    public int LastProgressTick { get; private set; }
    public PuzzleData Data => this.data;
    public IncidentDirector Incidents { get; }
    public string Actor { get; set; }
    public Difficulty Difficulty { get; private set; }
    public SectionRetries Retries { get; private set; } = new SectionRetries();
    public string CheckpointRoom { get; private set; }
    /// <summary>
    /// Key for retries, reinforcements and incidents: the floor id, a slash, then the checkpoint
    /// room.
    /// </summary>
    public string Section => this.Floor.Id + "/" + this.CheckpointRoom;
    public bool HasClock => this.Clocks.Any();

    /// <summary>
    /// Event name suffixes that count as progress and restart the automatic hint wait.
    /// </summary>
    private static readonly string[] ProgressEvents =
    {
        ".ok", ".opened", ".inserted", ".searched", ".fixed", ".armed", ".charged", ".unlocked", ".forced", ".overridden",
    };
    /// <summary>
    /// Items whose insertion into a receptacle raises a flag effect once per floor.
    /// </summary>
    private static readonly string[] FlagItems = { "chaufferette" };

    private PuzzleData data;
    /// <summary>
    /// Set when this floor is the opening floor, which keeps its arrival section free of incidents.
    /// </summary>
    private readonly bool opening;
    /// <summary>
    /// Engine event serial already handled, so each event is processed once.
    /// </summary>
    private int seenSerial;
    /// <summary>
    /// Ticks in a row during which at least one floor clock was critical.
    /// </summary>
    private int criticalTicks;
    /// <summary>
    /// Starts far in the past so the first request passes the cooldown; halving leaves room to
    /// subtract it from a tick without overflow.
    /// </summary>
    private int lastHintRequest = int.MinValue / 2;
    /// <summary>
    /// Door device ids paired with the hydraulic connection each one gates.
    /// </summary>
    private readonly List<(string Door, int Connection)> doors = new List<(string, int)>();
    /// <summary>
    /// Pipes paired with the hydraulic connection added for them.
    /// </summary>
    private readonly List<(PipeData Pipe, int Connection)> pipes = new List<(PipeData, int)>();
    /// <summary>
    /// Effects waiting for the next DrainEffects.
    /// </summary>
    private readonly List<Effect> pending = new List<Effect>();
    /// <summary>
    /// Water still being poured in over several ticks.
    /// </summary>
    private readonly List<Gush> gushes = new List<Gush>();
    /// <summary>
    /// Ballots keyed by lever id, or by console id plus "." plus domain.
    /// </summary>
    private readonly Dictionary<string, DelegationBallot> ballots = new Dictionary<string, DelegationBallot>();
    /// <summary>
    /// Refuges already used as a checkpoint, so each one triggers a checkpoint only once.
    /// </summary>
    private readonly HashSet<string> visitedRefuges = new HashSet<string>();
    /// <summary>
    /// Automatic hint level reached per hint id.
    /// </summary>
    private readonly Dictionary<string, int> hintLevel = new Dictionary<string, int>();
    private readonly HintsManual manual = new HintsManual();
    /// <summary>
    /// Tick at which each hint last advanced a level.
    /// </summary>
    private readonly Dictionary<string, int> hintTick = new Dictionary<string, int>();
    /// <summary>
    /// Budget in seconds as loaded; every rescale starts from it, so difficulty and bonus factors
    /// never compound.
    /// </summary>
    private readonly Dictionary<string, double> baseClockSeconds = new Dictionary<string, double>();
    /// <summary>
    /// Fail effects this class raised itself, so DrainEffects can tell them from failures raised by
    /// the rules.
    /// </summary>
    private readonly HashSet<Effect> ownFails = new HashSet<Effect>();
    /// <summary>
    /// Each floor clock's progress at the last checkpoint, restored by Retry.
    /// </summary>
    private readonly Dictionary<string, int> checkpointProgress = new Dictionary<string, int>();
    /// <summary>
    /// Item placements that Start turns into spawn effects.
    /// </summary>
    private readonly List<ItemPlacement> items = new List<ItemPlacement>();
    /// <summary>
    /// Every puzzle device by id.
    /// </summary>
    private readonly Dictionary<string, DeviceData> devices = new Dictionary<string, DeviceData>();
    /// <summary>
    /// Room of each device that names one.
    /// </summary>
    private readonly Dictionary<string, string> rooms = new Dictionary<string, string>();
    /// <summary>
    /// A door's locked value from before condemnation locked it, kept until no condemned room holds
    /// the door.
    /// </summary>
    private readonly Dictionary<string, int> lockBefore = new Dictionary<string, int>();
    /// <summary>
    /// The two rooms of every door whose "between" param is an array, whether or not a link of this
    /// floor joins them.
    /// </summary>
    private readonly Dictionary<string, string[]> doorRooms = new Dictionary<string, string[]>();
    /// <summary>
    /// Ticks counted since each burning hazard zone last spread.
    /// </summary>
    private readonly Dictionary<string, int> spreadSince = new Dictionary<string, int>();
    /// <summary>
    /// Flag items already reported.
    /// </summary>
    private readonly HashSet<string> flagged = new HashSet<string>();

    /// <summary>
    /// Built in a fixed order: clock budgets are recorded and scaled first, then the engine is
    /// created with every extra variable the directors need, then the directors, the water graph,
    /// door gates, device lookups and pipes.
    /// </summary>
    public FloorRuntime(FloorData floor, PuzzleData puzzles, int seed, int players, string openingFloor = "N-7",
                        Difficulty difficulty = Difficulty.Standard,
                        System.Collections.Generic.IReadOnlyDictionary<string, int> memory = null)
    {
        this.Floor = floor ?? throw new System.ArgumentNullException(nameof(floor));
        this.data = puzzles ?? new PuzzleData();
        this.Difficulty = difficulty;
        // Standard must stay exactly as the designer tuned it, so the factor is
        // applied only outside it and the untouched budget is remembered.
        foreach (DeviceData device in this.TimedBudgets.Where(d => d.Params.ContainsKey("seconds")))
        {
            // Every timed budget's raw value is kept, but only floor clocks are scaled by
            // difficulty here; timers keep their loaded seconds.
            this.baseClockSeconds[device.Id] = (double)device.Params["seconds"];
            if (device.Type == "floor_clock" && difficulty != Difficulty.Standard)
                device.Params["seconds"] = (Newtonsoft.Json.Linq.JToken)System.Math.Round(
                    this.baseClockSeconds[device.Id] * DifficultyRules.ClockFactor(difficulty));
        }
        // Advisors, incidents (not on a final floor) and condemnation each declare engine
        // variables, gathered before the engine exists so it knows them from the start.
        var extraVars = AdvisorDirector.Variables(this.data.Advisors).ToList();
        if (!floor.Final)
            extraVars.AddRange(IncidentDirector.Variables(floor));
        if (floor.CondemnationCycle != null)
            extraVars.AddRange(CondemnDirector.Variables(floor));
        this.Engine = new PuzzleEngine(this.data, seed, players, extraVars, memory);
        this.Advisor = new AdvisorDirector(this.Engine, this.data.Advisors);
        if (!floor.Final)
            this.Incidents = new IncidentDirector(floor, this.data, this.Engine, seed,
                difficulty == Difficulty.Abyssal);
        // Compared with the floor id given as the opening floor, "N-7" unless the caller names
        // another.
        this.opening = floor.Id == openingFloor;
        if (floor.CondemnationCycle != null)
            this.Condemn = new CondemnDirector(floor, this.Engine,
                CondemnSettings.For(floor).Scaled(DifficultyRules.CondemnFactor(difficulty)), seed);
        this.Water = new HydraulicGraph(floor, openingFloor);
        // The plan's opening levels, clamped; rooms it doesn't name still start dry.
        foreach (KeyValuePair<string, int> start in this.Engine.StartWater())
            if (this.Water.ContainsRoom(start.Key))
                this.Water.SetWater(start.Key, System.Math.Max(0, System.Math.Min(HydraulicGraph.Capacity, start.Value)));
        // A door between two rooms that exist here becomes a hydraulic gate and drops
        // out when the mechanism reports it open; one to another floor isn't wired up.
        foreach (DeviceData door in (puzzles ?? new PuzzleData()).Devices.Where(d => d.Type == "door" && d.Params["between"] is Newtonsoft.Json.Linq.JArray))
        {
            var pair = (Newtonsoft.Json.Linq.JArray)door.Params["between"];
            // Index of the first floor link that Joins the door's two rooms, or -1 when none does.
            var link = floor.Links.FindIndex(l => l.Joins((string)pair[0], (string)pair[1]));
            this.doorRooms[door.Id] = new[] { (string)pair[0], (string)pair[1] };
            // Only a door over a link with a non-negative hydraulic connection is gated; the room
            // pair is recorded above either way.
            if (link >= 0 && this.Water.ConnectionForLink(link) is int connection && connection >= 0)
                this.doors.Add((door.Id, connection));
        }
        foreach (DeviceData device in (puzzles ?? new PuzzleData()).Devices)
        {
            this.devices[device.Id] = device;
            if (device.Room != null)
                this.rooms[device.Id] = device.Room;
        }
        this.items.AddRange((puzzles ?? new PuzzleData()).Items);
        // Pipes the floor asked for, so running one means water in the rooms it joins.
        foreach (PipeData pipe in (puzzles ?? new PuzzleData()).Pipes)
            if (this.Water.ContainsRoom(pipe.A) && this.Water.ContainsRoom(pipe.B))
                this.pipes.Add((pipe, this.Water.AddConnection(pipe.A, pipe.B, pipe.Rate, false)));
        // Seeds the engine's water variables with the opening levels before any rule runs.
        WriteInputs();
    }

    /// <summary>Once the game's running: props that start the floor in its rooms,
    /// and the rules' starting actions.</summary>
    public void Start()
    {
        // A placement with coordinates spawns at that point and height; one without spawns with
        // only item and room.
        foreach (ItemPlacement item in this.items)
            this.pending.Add(Spawn(item.Item, item.Room, item.At?[0], item.At?[1], item.Y));
        // The arrival becomes the first checkpoint, recording clock progress before the engine
        // starts; Collect then gathers the starting actions' effects, and only then is the first
        // section begun.
        this.SaveCheckpoint(this.Floor.Arrival);
        this.Engine.Start();
        this.Collect();
        this.BeginSection();
    }

    private void BeginSection()
    {
        // Final floors have no incident director, so no section incidents.
        if (this.Incidents == null)
            return;
        // The opening floor's arrival stays quiet.
        if (this.opening && this.CheckpointRoom == this.Floor.Arrival)
            return;
        // The director's opening effects for the current section join the pending list.
        this.pending.AddRange(this.Incidents.BeginSection(this.Section, this.CheckpointRoom));
    }

    public void UseRetries(SectionRetries saved)
    {
        // A null record keeps the current one.
        if (saved != null)
            this.Retries = saved;
    }

    public bool AcceptReinforcement()
    {
        // Refused when no reinforcement is offered or the retry record won't give one for this
        // section.
        if (!this.ReinforcementOffered || !this.Retries.TakeReinforcement(this.Section))
            return false;
        this.Reinforced.Add(this.Section);
        // Recomputes budgets so the 1.25 bonus applies to this section.
        this.RefreshClockBudgets();
        return true;
    }

    /// <summary>Floor clocks, and timers whose expiry fails the floor.</summary>
    private IEnumerable<DeviceData> TimedBudgets => this.data.Devices.Where(d => d.Type == "floor_clock"
        || d.Type == "timer" && this.data.Rules.Any(rule => rule.On == d.Id + ".expired"
            && rule.Do.Any(action => action.Count > 0 && (string)action[0] == "fail")));

    private void RefreshClockBudgets()
    {
        // The bonus applies only on Standard and only to a section whose reinforcement was
        // recorded.
        bool bonus = this.Difficulty == Difficulty.Standard && this.Retries.Reinforced.Contains(this.Section);
        foreach (DeviceData device in this.TimedBudgets)
        {
            // Devices without a stored base are left alone. A reinforced timer of 120 seconds on
            // Standard becomes round(120 × 1 × 1.25) = 150; a floor clock also takes its
            // difficulty factor.
            if (this.baseClockSeconds.TryGetValue(device.Id, out double seconds))
                device.Params["seconds"] = (JToken)System.Math.Round(seconds
                    * (device.Type == "floor_clock" ? DifficultyRules.ClockFactor(this.Difficulty) : 1d)
                    * (bonus ? 1.25 : 1d));
        }
    }

    private IEnumerable<DeviceData> Clocks => this.data.Devices.Where(d => d.Type == "floor_clock");

    private void SaveCheckpoint(string room)
    {
        // Clocks are rebudgeted for the new section before their progress is recorded as the retry
        // baseline.
        this.CheckpointRoom = room;
        this.RefreshClockBudgets();
        this.checkpointProgress.Clear();
        foreach (DeviceData clock in this.Clocks)
            this.checkpointProgress[clock.Id] = this.Engine.Get(clock.Id + ".progress");
    }

    public void Fail(string reason)
    {
        // Only the first failure counts until Retry clears it.
        if (this.Failed)
            return;
        // A null reason becomes an empty string.
        var effect = new Effect { Name = "fail", Args = new JToken[] { reason ?? "" } };
        this.ownFails.Add(effect);
        this.pending.Add(effect);
        this.MarkFailed();
    }

    private void MarkFailed()
    {
        if (this.Failed)
            return;
        this.Failed = true;
        // The retry record counts the failure against the section current at that moment.
        this.Retries.RecordFailure(this.Section);
    }

    /// <summary>Back to the last checkpoint: clocks rewound, condemned rooms given back.</summary>
    public bool Retry(bool reinforce)
    {
        // Only a failed floor can retry.
        if (!this.Failed)
            return false;
        // Water still pouring is dropped.
        this.gushes.Clear();
        // Reinforcement is tried while Failed is still true, since the offer exists only during a
        // failure.
        bool reinforced = reinforce && this.AcceptReinforcement();
        // Runs even without a reinforcement so budgets match the section.
        this.RefreshClockBudgets();
        foreach (DeviceData clock in this.Clocks)
        {
            // A clock without saved progress restarts at 0.
            this.checkpointProgress.TryGetValue(clock.Id, out int progress);
            this.Engine.Set(clock.Id + ".progress", progress);
            // Integer division: saved progress 450000 gives percent 45.
            this.Engine.Set(clock.Id + ".percent", progress / 10000);
            this.Engine.Set(clock.Id + ".critical", 0);
        }
        if (this.Condemn != null)
        {
            foreach (RoomData room in this.Floor.Rooms)
            {
                Condemnation state = this.Condemn.State(room.Id);
                // Warned and condemned rooms are given back whenever the director accepts the
                // reclaim, and Apply restores their doors.
                if ((state == Condemnation.Condemned || state == Condemnation.Warned) && this.Condemn.Reclaim(room.Id))
                    this.Apply(room.Id, Condemnation.Reclaimed);
            }
        }
        // Cleared only after the state is restored.
        this.Failed = false;
        this.criticalTicks = 0;
        // Args are the section and 1 when a reinforcement was taken, else 0.
        this.pending.Add(new Effect { Name = "retry", Args = new JToken[] { this.Section, reinforced ? 1 : 0 } });
        return true;
    }

    private void WatchCritical()
    {
        if (this.Failed)
            return;
        // Any critical clock keeps the streak going; none resets it.
        if (!this.Clocks.Any(c => this.Engine.Get(c.Id + ".critical") != 0))
        {
            this.criticalTicks = 0;
            return;
        }
        // The floor fails on the tick the streak reaches CriticalSeconds in ticks.
        if (++this.criticalTicks >= (int)System.Math.Round(CriticalSeconds * this.Engine.TickRate))
            this.Fail("critical");
    }

    /// <summary>
    /// When x is given, z must be too, since z.Value is read alongside it.
    /// </summary>
    private static Effect Spawn(string item, string room, double? x, double? z, double y)
    {
        return new Effect
        {
            Name = "spawn",
            Args = x.HasValue
                ? new JToken[] { item, room, x.Value, z.Value, y }
                : new JToken[] { item, room },
        };
    }

    public UseResult Use(string device, string action, int value, string actor)
    {
        // When the incident director keeps the device for this actor, the action is swallowed and
        // reported Done, but Collect still runs.
        if (this.Incidents != null && this.Incidents.Retains(device, actor))
        {
            this.Collect();
            return UseResult.Done;
        }
        return this.Use(device, action, value);
    }

    public UseResult Use(string device, string action, int value = 0)
    {
        // Advisor stations are handled here and never reach the engine.
        if (this.devices.TryGetValue(device, out DeviceData found) && found.Type == "advisor_station")
        {
            // The first proposal at this station that is offered or in its warning phase.
            AdvisorProposalData proposal = this.data.Advisors.FirstOrDefault(p => p.Station == device
                && (this.Advisor.State(p.Id) == ProposalState.Offered || this.Advisor.State(p.Id) == ProposalState.Warning));
            // Releasing a station always succeeds, even with no proposal.
            if (action == "release")
                return UseResult.Done;
            if (proposal == null || action != "accept" && action != "cancel")
                return UseResult.Refused;
            // "cancel" withdraws the proposal, "accept" takes it.
            return this.Advisor.Request(proposal.Id, action == "cancel") ? UseResult.Done : UseResult.Refused;
        }
        // Cancelling a door also withdraws the advisors' proposals beside it.
        if (action == "cancel" && found?.Type == "door")
        {
            foreach (AdvisorProposalData proposal in this.data.Advisors)
            {
                // Every proposal whose station stands in either of the door's rooms is withdrawn.
                if (this.devices.TryGetValue(proposal.Station, out DeviceData station) && this.DoorRooms(device).Contains(station.Room))
                    this.Advisor.Request(proposal.Id, true);
            }
        }
        // The engine acts first; Collect then processes its events and effects.
        UseResult result = this.Engine.Use(device, action, value);
        this.Collect();
        return result;
    }

    public void Step()
    {
        // A failed floor stays frozen until Retry.
        if (this.Failed)
            return;
        // A door's connection carries water only while the engine reports it open.
        foreach (var (door, connection) in this.doors)
            this.Water.SetConnectionOpen(connection, this.Engine.Get(door + ".open") != 0);
        // Pipes the engine reports running open their connection; every other pipe is closed.
        var openPipes = new HashSet<PipeData>(this.Engine.OpenPipes());
        foreach (var (pipe, connection) in this.pipes)
            this.Water.SetConnectionOpen(connection, openPipes.Contains(pipe));
        // Transfers are resolved and written to the engine before it ticks, so its rules see this
        // step's levels.
        this.Water.ResolveTransfers();
        this.WriteInputs();
        this.Engine.Tick();
        this.Incidents?.Tick();
        this.WatchCritical();
        this.SpreadZones();
        // A refuge reached for the first time becomes the checkpoint and clears the delegations.
        foreach (RoomData refuge in this.Floor.Rooms.Where(r => r.HasTag("refuge") && this.Occupied.Contains(r.Id)))
        {
            // Add returns false for a refuge already used, so it checkpoints only once.
            if (!this.visitedRefuges.Add(refuge.Id))
                continue;
            // The checkpoint moves before BeginSection so the new section key is the refuge's.
            this.SaveCheckpoint(refuge.Id);
            this.BeginSection();
            // Delegation votes and their grants, global and per console, all start over at a
            // refuge.
            this.ballots.Clear();
            this.Engine.Set("advisor.maintenance", 0);
            this.Engine.Set("advisor.security", 0);
            foreach (DeviceData console in this.data.Devices.Where(d => d.Type == "access_console"))
            {
                this.Engine.Set(console.Id + ".maintenance", 0);
                this.Engine.Set(console.Id + ".security", 0);
            }
        }
        // Advisors step after any refuge reset so a cleared delegation is already seen.
        this.Advisor.Step();
        this.pending.AddRange(this.Advisor.DrainEffects());
        // Water the engine's rules move into or out of rooms this tick.
        foreach (var (room, amount) in this.Engine.WaterFlows())
            this.AddWater(room, amount);
        // Pours the next share of each gush after the instant flows.
        this.Pour();
        this.Hints();
        if (this.Condemn != null)
        {
            // The director works from the occupied and pending rooms as the caller last set them.
            this.Condemn.Step(this.Occupied, this.Pending);
            foreach (var (room, state) in this.Condemn.Changes)
                this.Apply(room, state);
        }
        // The closing Collect and WriteInputs let the engine see water added during this step.
        this.Collect();
        this.WriteInputs();
    }

    public void Note(string name, params string[] args)
    {
        // Empty or null names are ignored.
        if (string.IsNullOrEmpty(name))
            return;
        // A null argument list becomes empty.
        this.pending.Add(new Effect { Name = name, Args = (args ?? new string[0]).Select(a => (JToken)a).ToArray() });
    }

    public List<Effect> DrainEffects()
    {
        // Copied before clearing so effects added while observing go to the next drain.
        var drained = new List<Effect>(this.pending);
        this.pending.Clear();
        // Integer seconds: tick 250 at 10 ticks per second gives 25.
        int seconds = this.Engine.Get("tick") / this.Engine.TickRate;
        // Keeps the highest value seen, so the recorded time never decreases.
        this.Stats.Seconds = System.Math.Max(this.Stats.Seconds, seconds);
        foreach (Effect effect in drained)
        {
            // A failure the rules raised, not one of ours, still marks the floor failed.
            if (effect.Name == "fail" && !this.ownFails.Remove(effect))
                this.MarkFailed();
            // Every drained effect goes to the chronicle and stats, tagged with the current actor.
            ChronicleRecorder.Observe(this.Chronicle, effect, seconds, this.Actor);
            this.Stats.Observe(effect, seconds);
            if (effect.Name == "propose")
            {
                string id = effect.Str(0);
                AdvisorProposalData proposal = this.data.Advisors.FirstOrDefault(p => p.Id == id);
                // A proposal effect carries its proposal id and new state; unknown ids are
                // ignored.
                if (proposal != null)
                    this.Stats.ObserveProposal(proposal.Ai, (ProposalState)(int)effect.Args[1]);
            }
        }
        return drained;
    }

    /// <summary>
    /// Rooms outside the water graph read as dry.
    /// </summary>
    public int WaterOf(string room) => this.Water.ContainsRoom(room) ? this.Water.GetWater(room) : 0;

    public bool VoteLever(string lever, ulong player, IEnumerable<ulong> present)
    {
        // Only levers with a "vote" param take votes.
        if (!this.devices.TryGetValue(lever, out DeviceData device) || device.Type != "lever" || !device.Params.ContainsKey("vote"))
            return false;
        // Duplicate presences are counted once.
        ulong[] voters = present.Distinct().ToArray();
        // The voter must be present and the lever unlocked.
        if (!voters.Contains(player) || this.Engine.IsLocked(lever))
            return false;
        if (!this.ballots.TryGetValue(lever, out DelegationBallot ballot))
            this.ballots[lever] = ballot = new DelegationBallot();
        // Each call flips this player's vote: a yes becomes a no and back.
        ballot.Vote(player, !ballot.Said(player));
        // The lever is set to the ballot's outcome over those present.
        this.Engine.Use(lever, "set", ballot.Resolve(voters) ? 1 : 0);
        // Yes votes are counted only among players present now.
        this.Engine.Set(lever + ".yes", voters.Count(ballot.Said));
        this.Engine.Set(lever + ".voters", voters.Length);
        this.Collect();
        return true;
    }

    public bool VoteDelegation(string console, string domain, ulong player, bool yes, IEnumerable<ulong> present)
    {
        if (!this.devices.TryGetValue(console, out DeviceData device) || device.Type != "access_console"
            || domain != "maintenance" && domain != "security")
            return false;
        ulong[] voters = present.ToArray();
        if (!voters.Contains(player))
            return false;
        // Ballots for the two domains of one console are kept apart.
        string key = console + "." + domain;
        if (!this.ballots.TryGetValue(key, out DelegationBallot ballot))
            this.ballots[key] = ballot = new DelegationBallot();
        // Unlike VoteLever, the vote is set to the given value rather than toggled.
        ballot.Vote(player, yes);
        int granted = ballot.Resolve(voters) ? 1 : 0;
        this.Engine.Use(console, domain, granted);
        // The grant is mirrored into the global advisor variable for that domain.
        this.Engine.Set(domain == "maintenance" ? "advisor.maintenance" : "advisor.security", granted);
        this.Collect();
        return true;
    }

    private void Hints()
    {
        // Automatic hints: at most one hint advances per step.
        int now = this.Engine.Get("tick");
        foreach (HintData hint in this.data.Hints)
        {
            if (!Expr.True(hint.Requires, this.Engine.Get))
                continue;
            // A hint stops once its Until condition is set and true.
            if (Expr.True(hint.Until, this.Engine.Get) && hint.Until is not null)
                continue;
            this.hintLevel.TryGetValue(hint.Id, out int level);
            // All levels of this hint have been given.
            if (level >= hint.Levels.Count)
                continue;
            // The wait runs from the later of the last progress and this hint's last advance.
            int since = System.Math.Max(this.LastProgressTick, this.hintTick.TryGetValue(hint.Id, out int last) ? last : 0);
            // Level 0 waits After seconds, later levels Next; After 60 at 10 ticks per second
            // needs 600 ticks without progress.
            int wait = (int)System.Math.Round((level == 0 ? hint.After : hint.Next) * this.Engine.TickRate);
            if (now - since < wait)
                continue;
            this.hintLevel[hint.Id] = level + 1;
            this.hintTick[hint.Id] = now;
            this.pending.Add(new Effect { Name = "say", Args = new JToken[] { "echo", hint.Levels[level] } });
            this.pending.Add(new Effect { Name = "hint", Args = new JToken[] { hint.Id, level + 1 } });
            // Only the first eligible hint in list order advances this step.
            return;
        }
    }

    public bool RequestHint()
    {
        int now = this.Engine.Get("tick");
        // Compared in ticks: 20 seconds at 10 ticks per second is 200.
        if (now - this.lastHintRequest < HintRequestSeconds * this.Engine.TickRate)
            return false;
        foreach (HintData hint in this.data.Hints)
        {
            if (!this.HintActive(hint))
                continue;
            // The next manual page after the highest consulted, up to three pages or the hint's
            // level count if smaller.
            int level = this.manual.Highest(hint.Id) + 1;
            if (level > System.Math.Min(3, hint.Levels.Count))
                continue;
            // The cooldown starts even when the page is refused.
            this.lastHintRequest = now;
            // A refused page tells the players the manual is disabled.
            if (!this.ReadManual(hint.Id, level))
                this.pending.Add(new Effect { Name = "say", Args = new JToken[] { "manuel", "manuel.desactive" } });
            return true;
        }
        // No active hint has a page left.
        return false;
    }

    private bool HintActive(HintData hint)
    {
        return Expr.True(hint.Requires, this.Engine.Get)
            && (hint.Until is null || !Expr.True(hint.Until, this.Engine.Get));
    }

    /// <summary>
    /// Ids of the hints whose pages can be read now.
    /// </summary>
    public IReadOnlyList<string> ManualTracks() => this.data.Hints.Where(this.HintActive).Select(h => h.Id).ToList();

    public bool ReadManual(string id, int level)
    {
        HintData hint = this.data.Hints.FirstOrDefault(h => h.Id == id);
        // Level 0 is valid; higher levels are capped like RequestHint.
        if (hint == null || !this.HintActive(hint) || level < 0 || level > System.Math.Min(3, hint.Levels.Count))
            return false;
        // The manual decides whether the page may be read and its cost in seconds for this
        // difficulty.
        if (!this.manual.Consult(id, level, this.Difficulty, out int cost))
            return false;
        // A paid page eats into the clocks.
        if (cost > 0)
        {
            // The cost is spent as clock time, and the message key carries the cost.
            this.AdvanceClocks(cost);
            this.pending.Add(new Effect { Name = "say", Args = new JToken[] { "manuel", "manuel.payant." + cost } });
        }
        // Level 0 is consulted without showing hint text.
        if (level == 0)
            return true;
        // Level n shows the text at index n - 1.
        this.pending.Add(new Effect { Name = "say", Args = new JToken[] { "manuel", hint.Levels[level - 1] } });
        this.pending.Add(new Effect { Name = "hint", Args = new JToken[] { hint.Id, level } });
        return true;
    }

    public void SetDifficulty(Difficulty difficulty)
    {
        // Rebudgets clocks and rescales condemnation from the unscaled settings.
        this.Difficulty = difficulty;
        this.RefreshClockBudgets();
        this.Condemn?.Rescale(CondemnSettings.For(this.Floor).Scaled(DifficultyRules.CondemnFactor(difficulty)));
    }

    private void AdvanceClocks(int seconds)
    {
        // Running timers lose the cost in ticks, not below 0.
        foreach (DeviceData timer in this.TimedBudgets.Where(d => d.Type == "timer"))
        {
            if (this.Engine.Get(timer.Id + ".running") != 0)
                this.Engine.Set(timer.Id + ".remaining",
                    System.Math.Max(0, this.Engine.Get(timer.Id + ".remaining") - seconds * this.Engine.TickRate));
        }
        foreach (DeviceData clock in this.Clocks)
        {
            // Clocks already critical are left as they are.
            if (this.Engine.Get(clock.Id + ".critical") != 0)
                continue;
            // A missing budget counts as 600 seconds and any budget below 1 as 1.
            double budget = clock.Params.TryGetValue("seconds", out JToken token) ? System.Math.Max(1d, (double)token) : 600d;
            // Progress grows by the cost's share of the budget: 30 seconds against 600 adds Full /
            // 20.
            int progress = this.Engine.Get(clock.Id + ".progress") + (int)System.Math.Round(FloorClock.Full * seconds / budget);
            // Capped at 999999.
            this.Engine.Set(clock.Id + ".progress", System.Math.Min(999999, progress));
        }
    }

    public int HintLevel(string id)
    {
        // The higher of the manual's page and the automatic level.
        return System.Math.Max(this.manual.Highest(id), this.hintLevel.TryGetValue(id, out int level) ? level : 0);
    }

    private void Apply(string room, Condemnation state)
    {
        // Condemning locks the room's doors; reclaiming or sparing restores their lock
        // once no condemned room holds them.
        foreach (string door in this.Doors(room))
        {
            if (state == Condemnation.Condemned)
            {
                // Only the first lock value is kept, so a door shared by two condemned rooms
                // restores its original state.
                if (!this.lockBefore.ContainsKey(door))
                    this.lockBefore[door] = this.Engine.Get(door + ".locked");
                // A condemned room's doors are shut and locked.
                this.Engine.Set(door + ".open", 0);
                this.Engine.Set(door + ".locked", 1);
            }
            else if (state == Condemnation.Reclaimed || state == Condemnation.Open)
            {
                // Restored only when the director no longer counts the door's rooms as condemned.
                if (this.lockBefore.TryGetValue(door, out int locked) && !this.Condemn.Condemned(door, this.DoorRooms(door)))
                {
                    this.Engine.Set(door + ".locked", locked);
                    this.lockBefore.Remove(door);
                }
            }
        }
        // Open and any other state are reported as "spared".
        string name = state switch
        {
            Condemnation.Warned => "warned",
            Condemnation.Condemned => "condemned",
            Condemnation.Reclaimed => "reclaimed",
            _ => "spared",
        };
        // A reclaimed room with players in it gets a third argument, "occupied".
        JToken[] args = state == Condemnation.Reclaimed && this.Occupied.Contains(room)
            ? new JToken[] { room, name, "occupied" }
            : new JToken[] { room, name };
        this.pending.Add(new Effect { Name = "condemn", Args = args });
        // Sparing a room during a siege also cancels its breach.
        if (name == "spared" && this.Condemn.Siege)
            this.pending.Add(new Effect { Name = "breach_cancel", Args = new JToken[] { room } });
        if (state == Condemnation.Warned)
            this.pending.Add(new Effect { Name = "say", Args = new JToken[] { "egide", "condamnation.preavis" } });
    }

    public string RoomAt(double x, double z)
    {
        // Rect is read as minimum x, minimum z, maximum x, maximum z with inclusive bounds; rooms
        // without one are skipped, and null means no room contains the point.
        return this.Floor.Rooms.FirstOrDefault(r => r.Rect != null
            && x >= r.Rect[0] && x <= r.Rect[2] && z >= r.Rect[1] && z <= r.Rect[3])?.Id;
    }

    /// <summary>Rooms that still hold an unfinished device.</summary>
    public void RefreshPending()
    {
        // Rebuilt from scratch from the engine's variables each call.
        this.Pending.Clear();
        foreach (string name in this.Engine.VarNames)
        {
            // Split at the last dot, so "a.b.solved" names device "a.b".
            int dot = name.LastIndexOf('.');
            if (dot < 0)
                continue;
            string device = name.Substring(0, dot);
            string field = name.Substring(dot + 1);
            // A room is pending when one of these fields is still 0 for a known device that has a
            // room.
            if ((field == "solved" || field == "present" || field == "fixed" || field == "armed")
                && this.Engine.Get(name) == 0 && this.Engine.HasDevice(device))
            {
                string room = this.RoomOfDevice(device);
                if (room != null)
                    this.Pending.Add(room);
            }
        }
    }

    public string RoomOfDevice(string id) => this.rooms.TryGetValue(id, out string room) ? room : null;

    public IEnumerable<string> Doors(string room)
    {
        // Returned as a list copy.
        return this.doorRooms.Where(kv => kv.Value.Contains(room)).Select(kv => kv.Key).ToList();
    }

    private string[] DoorRooms(string door)
    {
        // An unknown door yields no rooms.
        return this.doorRooms.TryGetValue(door, out string[] pair) ? pair : System.Array.Empty<string>();
    }

    /// <summary>Burning hazards reach the calm zones of the same kind next door, each at its own pace.</summary>
    private void SpreadZones()
    {
        // Reached zones are collected first, so a zone lit this pass does not spread in the same
        // pass.
        List<DeviceData> reached = null;
        foreach (DeviceData zone in this.devices.Values)
        {
            // Only zones with a room, a "spread" interval and a level above 0 spread.
            if (zone.Type != "hazard_zone" || zone.Room == null || !zone.Params.TryGetValue("spread", out JToken every)
                || this.Engine.Get(zone.Id + ".level") <= 0)
                continue;
            this.spreadSince.TryGetValue(zone.Id, out int ticks);
            // The interval is in seconds: spread 5 at 10 ticks per second fires every 50 ticks.
            if (++ticks < (int)System.Math.Round((double)every * this.Engine.TickRate))
            {
                this.spreadSince[zone.Id] = ticks;
                continue;
            }
            this.spreadSince[zone.Id] = 0;
            foreach (string next in this.Neighbours(zone.Room))
            {
                foreach (DeviceData other in this.devices.Values)
                {
                    // Only calm zones of the same kind in a neighbouring room are lit.
                    if (other.Type == "hazard_zone" && other.Room == next && other.Text("kind") == zone.Text("kind")
                        && this.Engine.Get(other.Id + ".level") <= 0)
                        (reached ??= new List<DeviceData>()).Add(other);
                }
            }
        }
        if (reached == null)
            return;
        // A zone reached from two sides is lit once.
        foreach (DeviceData zone in reached.Distinct())
        {
            this.Engine.Set(zone.Id + ".level", 1);
            this.pending.Add(new Effect { Name = "spread", Args = new JToken[] { zone.Id, zone.Room } });
        }
    }

    /// <summary>Whether the room can be walked to from the arrival, past fires and locked doors.</summary>
    public bool Reachable(string room)
    {
        // Unknown rooms are unreachable.
        if (room == null || this.Floor.Room(room) == null)
            return false;
        // Rooms holding a burning fire block the walk.
        var burning = new HashSet<string>(this.devices.Values
            .Where(d => d.Type == "fire" && d.Room != null && this.Engine.Get(d.Id + ".burning") != 0)
            .Select(d => d.Room));
        if (burning.Contains(room))
            return false;
        // Breadth-first search from the arrival over floor links.
        var seen = new HashSet<string> { this.Floor.Arrival };
        var queue = new Queue<string>(seen);
        while (queue.Count > 0)
        {
            string here = queue.Dequeue();
            if (here == room)
                return true;
            foreach (LinkData link in this.Floor.Links)
            {
                if (link.A != here && link.B != here)
                    continue;
                string other = link.A == here ? link.B : link.A;
                var gates = this.doorRooms.Where(kv => kv.Value.Contains(here) && kv.Value.Contains(other)).Select(kv => kv.Key).ToList();
                // A link with no door is open; with doors it passes when any of them is open or
                // unlocked.
                bool passable = gates.Count == 0
                    || gates.Any(d => this.Engine.Get(d + ".open") != 0 || this.Engine.Get(d + ".locked") == 0);
                if (passable && !burning.Contains(other) && seen.Add(other))
                    queue.Enqueue(other);
            }
        }
        return false;
    }

    public bool CondemnNow(string room)
    {
        // Refused without a condemnation cycle or when the director won't condemn the room.
        if (this.Condemn == null || !this.Condemn.Force(room))
            return false;
        this.Apply(room, Condemnation.Condemned);
        return true;
    }

    private IEnumerable<string> Neighbours(string room)
    {
        // Open passages always count; a door only while it stands open.
        foreach (LinkData link in this.Floor.Links)
        {
            if (link.A != room && link.B != room)
                continue;
            string other = link.A == room ? link.B : link.A;
            // Links with a door between the same rooms are left to the door loop, which yields
            // them only while open.
            if (!this.doorRooms.Values.Any(pair => pair.Contains(room) && pair.Contains(other)))
                yield return other;
        }
        foreach (string door in this.Doors(room))
        {
            if (this.Engine.Get(door + ".open") == 0)
                continue;
            foreach (string other in this.DoorRooms(door))
            {
                if (other != room)
                    yield return other;
            }
        }
    }

    private void ReclaimFromOverrides()
    {
        // Every engine event since the last handled serial.
        foreach (GameEvent e in this.Engine.EventsSince(this.seenSerial))
        {
            if (ProgressEvents.Any(s => e.Name.EndsWith(s)))
                this.LastProgressTick = this.Engine.Get("tick");
            // Inserting a flag item into a receptacle flags it once.
            if (e.Name.EndsWith(".inserted")
                && this.devices.TryGetValue(e.Name.Substring(0, e.Name.Length - ".inserted".Length), out DeviceData receptacle)
                && receptacle.Type == "receptacle")
            {
                string item = receptacle.Text("item");
                if (item != null && FlagItems.Contains(item) && this.flagged.Add(item))
                    this.pending.Add(new Effect { Name = "flag", Args = new JToken[] { item } });
            }
            if (e.Name.EndsWith(".searched")
                && this.devices.TryGetValue(e.Name.Substring(0, e.Name.Length - ".searched".Length), out DeviceData container))
            {
                // A searched device spawns its contents.
                string[] contents = container.List("contents");
                // Facing gives the forward direction; anything but n, e or w faces -z.
                var (dx, dz) = container.Facing switch
                {
                    "n" => (0d, 1d),
                    "e" => (1d, 0d),
                    "w" => (-1d, 0d),
                    _ => (0d, -1d),
                };
                // The finds land in a row in front of the container.
                for (int n = 0; n < contents.Length; n++)
                {
                    // Items sit 0.35 apart, centred: three items get offsets -0.35, 0 and 0.35
                    // across, 0.75 in front, at height 0.4.
                    double offset = (n - (contents.Length - 1) / 2d) * 0.35;
                    this.pending.Add(container.At != null
                        ? Spawn(contents[n], container.Room, container.At[0] + dx * 0.75 - dz * offset, container.At[1] + dz * 0.75 + dx * offset, 0.4)
                        : Spawn(contents[n], container.Room, null, null, 0d));
                }
            }
            else if (e.Name.EndsWith(".cancelled"))
            {
                string door = e.Name.Substring(0, e.Name.Length - ".cancelled".Length);
                if (this.Condemn != null)
                {
                    foreach (string room in this.DoorRooms(door))
                    {
                        // Cancelling a door spares each warned room beside it.
                        if (this.Condemn.State(room) == Condemnation.Warned && this.Condemn.Cancel(room))
                            this.Apply(room, Condemnation.Open);
                    }
                }
            }
            else if (e.Name.EndsWith(".opened"))
            {
                string door = e.Name.Substring(0, e.Name.Length - ".opened".Length);
                if (this.Condemn != null)
                {
                    foreach (string room in this.DoorRooms(door))
                    {
                        // Opening a door reclaims each condemned room beside it.
                        if (this.Condemn.State(room) == Condemnation.Condemned && this.Condemn.Reclaim(room))
                            this.Apply(room, Condemnation.Reclaimed);
                    }
                }
            }
        }
        // Marks all events up to now as handled.
        this.seenSerial = this.Engine.EventSerial;
    }

    private void Collect()
    {
        // Events are handled before effects so progress and reclaims are current.
        this.ReclaimFromOverrides();
        foreach (Effect effect in this.Engine.DrainEffects())
        {
            // Water effects are consumed here and never forwarded.
            if (effect.Name == "water" && effect.Args.Length >= 2 && effect.Args[0].Type == JTokenType.String)
            {
                // The amount may be an expression over engine variables.
                int amount = Expr.Eval(effect.Args[1], this.Engine.Get);
                // The optional third argument is a duration in seconds: 40 over 2 seconds at 10
                // ticks per second is poured over 20 ticks.
                int ticks = (int)System.Math.Round((effect.Args.Length >= 3 ? (double)effect.Args[2] : 0d) * this.Engine.TickRate);
                // Water given a duration pours in over that time instead of all at once.
                if (ticks > 1 && amount != 0)
                    this.gushes.Add(new Gush { Room = (string)effect.Args[0], Left = amount, Ticks = ticks });
                else
                    this.AddWater((string)effect.Args[0], amount);
                continue;
            }
            // The siege starts and the effect is still forwarded.
            if (effect.Name == "siege")
                this.Condemn?.StartSiege();
            // A rule's condemn or reclaim names one room; the condemn effect that reaches the
            // players is the one Apply adds, with the room's new state.
            if (effect.Name == "condemn" && effect.Args.Length == 1)
            {
                this.CondemnNow(effect.Str(0));
                continue;
            }
            // A reclaim is applied when the director accepts it and is then forwarded too.
            if (effect.Name == "reclaim" && this.Condemn != null && this.Condemn.Reclaim(effect.Str(0)))
                this.Apply(effect.Str(0), Condemnation.Reclaimed);
            this.pending.Add(effect);
        }
        this.WriteInputs();
    }

    private void Pour()
    {
        // Walks backwards so RemoveAt leaves unvisited gushes in place.
        for (int i = this.gushes.Count - 1; i >= 0; i--)
        {
            Gush gush = this.gushes[i];
            // Each tick pours the remainder divided by ticks left: 40 over 20 pours 2; the last
            // tick pours all that is left.
            int share = (int)System.Math.Round((double)gush.Left / gush.Ticks);
            this.AddWater(gush.Room, share);
            gush.Left -= share;
            gush.Ticks--;
            // Done when time or water runs out.
            if (gush.Ticks <= 0 || gush.Left == 0)
                this.gushes.RemoveAt(i);
        }
    }

    private void AddWater(string room, int amount)
    {
        // Water for rooms outside the graph is dropped.
        if (!this.Water.ContainsRoom(room))
            return;
        // Negative amounts drain the room; zero does nothing.
        if (amount > 0)
            this.Water.AddWater(room, amount);
        else if (amount < 0)
            this.Water.RemoveWater(room, -amount);
    }

    private void WriteInputs()
    {
        foreach (string room in this.Water.RoomIds)
        {
            // Only rooms the engine declares a water variable for are written.
            if (this.Engine.Has(WaterInputPrefix + room))
                this.Engine.Set(WaterInputPrefix + room, this.Water.GetWater(room));
        }
    }

    /// <summary>
    /// Water still to pour into a room: the amount left and the ticks left to pour it over.
    /// </summary>
    private sealed class Gush
    {
        public string Room;
        public int Left;
        public int Ticks;
    }
}
