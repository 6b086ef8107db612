using System; // Math
using System.Collections.Generic;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>The <see cref="CondemnDirector"/> of every floor: how rooms
    /// are warned, condemned, spared and reclaimed.</summary>
    /// <remarks>
    /// The director will not condemn a room whose removal would cut the
    /// refuges off from an exit or from a room a pending task needs.
    ///
    /// State lives in the engine's variables (<see cref="StateVar"/>).
    /// </remarks>
    public sealed class CondemnDirector
    {
        /// <summary>Prefix of the flags that hold a room's condemnation state.</summary>
        public const string Prefix = "salle_";

        readonly FloorData floor;
        /// <summary>
        /// Not readonly because Rescale replaces it. Durations are read from it at each use, so a
        /// new pace also changes the warning lead and the air of rooms already condemned.
        /// </summary>
        CondemnSettings settings;
        readonly PuzzleEngine engine;
        readonly SeededRandom random;

        /// <summary>Rooms that are never condemned: the refuges, the ascent,
        /// the arrival and the floor's exits.</summary>
        readonly HashSet<string> never;

        int nextCycleTick;
        int cycle;           // how many cycle pictures were taken (for sparing)
        int nextSiegeTick;

        /// <summary>The variable for one room's state (the <see cref="Condemnation"/>
        /// value).</summary>
        public static string StateVar(string room) => Prefix + room;

        /// <summary>The tick at which the room changed state (for the warning lead).</summary>
        public static string SinceVar(string room) => Prefix + room + "_t";

        /// <summary>The director's own variables for every room of a floor.</summary>
        public static System.Collections.Generic.IEnumerable<string> Variables(FloorData floor)
        {
            // Two variables per room, e.g. room "a" gives "salle_a" for its state and "salle_a_t"
            // for the tick it last changed.
            return floor.Rooms.SelectMany(r => new[] { StateVar(r.Id), SinceVar(r.Id) });
        }

        /// <summary>Last tick a room was occupied: the cycle condemns the
        /// emptiest room first.</summary>
        readonly Dictionary<string, int> lastOccupied = new Dictionary<string, int>();

        /// <summary>Per-room cooldown after a cancellation.</summary>
        readonly Dictionary<string, int> sparedUntil = new Dictionary<string, int>();

        /// <summary>The rooms that changed in the last <see cref="Step"/>.</summary>
        public readonly List<(string, Condemnation)> Changes = new List<(string, Condemnation)>();

        public CondemnDirector(FloorData floor, PuzzleEngine engine, CondemnSettings settings, int seed)
        {
            this.floor = floor;
            this.engine = engine;
            this.settings = settings;
            this.random = new SeededRandom(seed, 0xC0DE5EEDu);
            var never = new HashSet<string>(floor.Rooms.Where(r => r.HasTag("refuge") || r.HasTag("ascent")).Select(r => r.Id));
            never.Add(floor.Arrival);
            // The field and the local are the same set, so the exits added on the next line are
            // still protected.
            this.never = never;
            foreach (var exit in floor.Exits) never.Add(exit.Room);
            // Every room starts at tick 0, so a room nobody has entered counts as emptiest, and
            // the lookups in Step never miss a floor room.
            foreach (var room in floor.Rooms) lastOccupied[room.Id] = 0;
            // The first picture comes one full cycle after construction, dilated by the player
            // count at that moment.
            nextCycleTick = CycleTicks();
        }

        /// <summary>Whether this floor condemns anything at all (it is optional).</summary>
        public bool Active => settings.CycleSeconds > 0;

        /// <summary>Applies a new pace (used when the floor is scaled after
        /// the director already exists).</summary>
        public void Rescale(CondemnSettings next)
        {
            // A null pace is ignored. The next picture tick is not recomputed, so the new cycle
            // length applies only from the picture after it.
            if (next != null) settings = next;
        }

        /// <summary>
        /// Rounds half to even: 1.25 s at 10 ticks per second is 12.5, which gives 12 ticks.
        /// </summary>
        int Ticks(double seconds) => (int)Math.Round(seconds * engine.TickRate);

        /// <summary>The cycle, dilated by the number of players: longer for
        /// one or two players.</summary>
        public int CycleTicks()
        {
            int players = engine.Get("players");
            // With a 60 s cycle, one player (or a count of zero) gives 90 s, two players give 75
            // s, and three or more give 60 s.
            double dilation = players <= 1 ? 1.5 : players == 2 ? 1.25 : 1;
            return Ticks(settings.CycleSeconds * dilation);
        }

        /// <summary>
        /// A room with no state variable reads as Open, so a fresh engine needs no setup per room.
        /// </summary>
        public Condemnation State(string room) => engine.Has(StateVar(room ?? ""))
            ? (Condemnation)engine.Get(StateVar(room)) : Condemnation.Open;

        /// <summary>
        /// Every change stamps the current tick into the room's since variable, which the warning
        /// lead, reclaim protection and Air all measure from. Each change is also reported in
        /// Changes.
        /// </summary>
        void Set(string room, Condemnation state)
        {
            engine.Set(StateVar(room), (int)state);
            engine.Set(SinceVar(room), engine.Get("tick"));
            Changes.Add((room, state));
        }

        /// <summary>Whether a door is shut by condemnation rather than by lack
        /// of a key: <c>true</c> when one of the rooms it opens on is condemned.</summary>
        public bool Condemned(string door, IEnumerable<string> rooms)
            => rooms.Any(r => State(r) == Condemnation.Condemned);

        /// <summary>Air left in a room (1 good, 0 none), counted from the
        /// moment it was condemned.</summary>
        public double Air(string room)
        {
            // Only a condemned room loses air. Warned and reclaimed rooms read as full.
            if (State(room) != Condemnation.Condemned) return 1;
            int held = engine.Get("tick") - engine.Get(SinceVar(room));
            // With AirSeconds 30 at 10 ticks per second (300 ticks), 150 ticks after condemnation
            // gives 0.5, and from 300 ticks on it stays at 0.
            return Math.Max(0, 1 - (double)held / Ticks(settings.AirSeconds));
        }

        /// <summary>The rooms the next picture may condemn: open, not a refuge,
        /// not held for a task, not spared, and removable without splitting
        /// the floor.</summary>
        public List<string> SafeTargets(ISet<string> pending)
        {
            // Warned rooms count as gone because they will become condemned. The test is therefore
            // against the floor after every pending warning runs out. Reclaimed rooms stay
            // passable.
            var shut = new HashSet<string>(floor.Rooms.Where(r =>
                State(r.Id) == Condemnation.Condemned || State(r.Id) == Condemnation.Warned).Select(r => r.Id));
            var targets = new List<string>();
            foreach (string room in floor.Rooms.Select(r => r.Id))
            {
                if (never.Contains(room)) continue;
                if (pending.Contains(room)) continue;            // a pending task keeps its room
                if (shut.Contains(room)) continue;
                if (State(room) == Condemnation.Reclaimed) continue;
                // The room is skipped while the picture counter is below the stored cycle. See
                // Cancel for how that cycle is set.
                if (sparedUntil.TryGetValue(room, out int until) && cycle < until) continue;
                // Each candidate is tested alone on top of the current shut set, because a picture
                // warns one room.
                var removed = new HashSet<string>(shut) { room };
                if (KeepsEverythingReachable(removed, pending)) targets.Add(room);
            }
            return targets;
        }

        /// <summary>Whether, without the removed rooms, every refuge (or the
        /// arrival) still reaches every exit and every pending room.</summary>
        bool KeepsEverythingReachable(ISet<string> removed, ISet<string> pending)
        {
            // A need that is itself removed is never reached, so if an exit or pending room is
            // already shut, every candidate fails.
            var need = new HashSet<string>(pending);
            foreach (var exit in floor.Exits) need.Add(exit.Room);
            var start = floor.Rooms.Where(r => r.HasTag("refuge")).Select(r => r.Id).ToList();
            // A floor with no refuge tests from the arrival instead.
            if (start.Count == 0) start.Add(floor.Arrival);
            foreach (string from in start)
            {
                // A removed start is skipped, and if every start is removed the test passes.
                if (removed.Contains(from)) continue;
                // The start counts as reached, so a start that is itself an exit or pending room
                // satisfies that need.
                var reach = new[] { from }.ToHashSet();
                var queue = new Queue<string>(reach);
                while (queue.Count > 0)
                {
                    string room = queue.Dequeue();
                    foreach (var link in floor.Links)
                    {
                        // Links work both ways, and locks and requirements are ignored here; only
                        // removed rooms block the search.
                        string other = link.A == room ? link.B : link.B == room ? link.A : null;
                        if (other == null || removed.Contains(other)) continue;
                        if (reach.Add(other)) queue.Enqueue(other);
                    }
                }
                // Every start must reach every need on its own, not just the union of starts.
                if (!need.All(reach.Contains)) return false;
            }
            return true;
        }

        /// <summary>Advances the clock: cycle pictures, siege breaches,
        /// warning→condemned, and reclamation expiry.</summary>
        public void Step(IEnumerable<string> occupied, ISet<string> pending)
        {
            // Cleared even on an inactive floor, so Changes never carries over a previous step.
            Changes.Clear();
            // With no cycle, nothing moves at all, including warned rooms that would otherwise
            // become condemned.
            if (!Active) return;
            int tick = engine.Get("tick");

            // Null entries are skipped.
            foreach (string room in occupied)
                if (room != null) lastOccupied[room] = tick;

            // Expiries run before any picture, so a room reopened this step can be warned again in
            // the same step.
            foreach (var room in floor.Rooms)
            {
                var state = State(room.Id);
                // Warned rooms become condemned once the warning lead has elapsed. Reclaimed rooms
                // reopen after ReclaimProtectCycles dilated cycles, e.g. 2 cycles of 90 s at 10
                // ticks per second is 1800 ticks.
                int since = engine.Get(SinceVar(room.Id));
                if (state == Condemnation.Warned && tick - since >= Ticks(settings.WarningSeconds))
                    Set(room.Id, Condemnation.Condemned);
                else if (state == Condemnation.Reclaimed && tick - since >= settings.ReclaimProtectCycles * CycleTicks())
                    Set(room.Id, Condemnation.Open);
            }

            // During a siege the cycle pictures stop entirely. Siege picks ignore the never set,
            // sparing and the reachability test.
            if (Siege)
            {
                if (tick >= nextSiegeTick)
                {
                    // The next breach is scheduled before picking, so a breach with no open post
                    // still waits a full interval. One player or fewer uses the solo interval.
                    nextSiegeTick = tick + Ticks(engine.Get("players") <= 1 ? settings.SiegeSoloSeconds : settings.SiegeSeconds);
                    // A floor without a breach yields no targets. A room shared by several posts
                    // is counted once.
                    var targets = floor.Breach?.Posts.Select(p => p.Room).Distinct().Where(r => State(r) == Condemnation.Open).ToList() ?? new List<string>();
                    if (targets.Count > 0) Set(targets[random.Next(targets.Count)], Condemnation.Warned);
                }
                return;
            }

            // The next picture is timed from this tick, not from the missed one, so a late step
            // does not bunch pictures together.
            if (tick < nextCycleTick) return;
            // The counter advances even when no room qualifies, so sparing is counted in pictures,
            // not in warnings.
            cycle++;
            nextCycleTick = tick + CycleTicks();
            var safe = SafeTargets(pending);
            if (safe.Count == 0) return;
            // The emptiest room goes first.
            int oldest = safe.Min(r => lastOccupied[r]);
            // The smallest last-occupied tick wins, and ties are broken by the seeded random.
            var pool = safe.Where(r => lastOccupied[r] == oldest).ToList();
            Set(pool[random.Next(pool.Count)], Condemnation.Warned);
        }

        /// <summary>Cancels a warning: the room is spared for
        /// <see cref="CondemnSettings.SpareCycles"/> more pictures. Only a
        /// warned room can be cancelled.</summary>
        public bool Cancel(string room)
        {
            // Cancelling is refused when settings disallow it or the room is not warned.
            if (!settings.Cancellable || State(room) != Condemnation.Warned) return false;
            Set(room, Condemnation.Open);
            // The +1 offsets the increment done before each picture. Cancelled at cycle 4 with
            // SpareCycles 2 gives 7, so pictures 5 and 6 skip the room and picture 7 may pick it.
            sparedUntil[room] = cycle + settings.SpareCycles + 1;
            return true;
        }

        /// <summary>Reclaims a warned or condemned room: it reopens after
        /// <see cref="CondemnSettings.ReclaimProtectCycles"/> cycles and is
        /// never picked by the cycle meanwhile.</summary>
        public bool Reclaim(string room)
        {
            var state = State(room);
            if (state != Condemnation.Condemned && state != Condemnation.Warned) return false;
            // Protection is measured from this tick. A reclaimed room does not shut doors and is
            // not treated as removed in the reachability test.
            Set(room, Condemnation.Reclaimed);
            return true;
        }

        /// <summary>
        /// Only StartSiege sets it, and nothing here clears it.
        /// </summary>
        public bool Siege { get; private set; }

        /// <summary>Switches to the siege: random pictures every
        /// <see cref="CondemnSettings.SiegeSeconds"/>, starting after a
        /// full warning lead.</summary>
        public void StartSiege()
        {
            Siege = true;
            // Calling this again restarts the lead.
            nextSiegeTick = engine.Get("tick") + Ticks(settings.WarningSeconds);
        }

        /// <summary>Forces a condemnation now. Goes straight to condemned.</summary>
        public bool Force(string room)
        {
            // Unknown rooms are refused. Forcing skips the warning, the never set and the
            // reachability test, and air counts from now.
            if (floor.Room(room ?? "") == null || State(room) == Condemnation.Condemned) return false;
            Set(room, Condemnation.Condemned);
            return true;
        }

        /// <summary>Condemns every room at once.</summary>
        public void CondemnAll()
        {
            // Rooms already condemned are left alone, so their air keeps draining from their
            // original condemnation tick.
            foreach (var room in floor.Rooms)
                if (State(room.Id) != Condemnation.Condemned) Set(room.Id, Condemnation.Condemned);
        }
    }
}
