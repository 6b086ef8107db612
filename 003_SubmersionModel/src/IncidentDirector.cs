using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// Le directeur d'incidents : choisit les cibles vivantes pour chaque
    /// section et tient leurs effets (tenu à plusieurs, pannes).
    /// </summary>
    public sealed class IncidentDirector
    {
        /// <summary>
        /// These durations are in seconds and are turned into ticks with engine.TickRate. For
        /// example, 3 s at 20 ticks/s is 60 ticks.
        /// </summary>
        public const double ValveSeconds = 3;
        public const double DoorSoloSeconds = 6;
        public const double DoorPairSeconds = 3;
        public const double DimSeconds = 120;

        private readonly FloorData floor;
        private readonly PuzzleData data;
        private readonly PuzzleEngine engine;
        private readonly int seed;
        private readonly bool abyssal;
        /// <summary>
        /// Holds device ids, or "room:" plus an id for dimmed rooms, so no target is picked twice
        /// across sections. The prefix keeps room ids apart from device ids.
        /// </summary>
        private readonly HashSet<string> used = new HashSet<string>();
        /// <summary>
        /// For each device, the tick the current unbroken hold started and the tick of its latest
        /// push.
        /// </summary>
        private readonly Dictionary<string, (int first, int last)> holds =
            new Dictionary<string, (int first, int last)>();
        /// <summary>
        /// For each device, the latest push tick of each actor. Only pushes within the gap count as
        /// recent.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> pushers =
            new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// Extra incidents per section, passed to Incidents.For and read again at each
        /// BeginSection.
        /// </summary>
        public int Extra { get; set; }

        public IncidentDirector(FloorData floor, PuzzleData data,
            PuzzleEngine engine, int seed, bool abyssal)
        {
            this.floor = floor;
            this.data = data;
            this.engine = engine;
            this.seed = seed;
            this.abyssal = abyssal;
        }

        /// <summary>Variable de panne d'éclairage d'une salle.</summary>
        public static string DimVar(string room) => "incident.dim." + room;

        /// <summary>
        /// Les variables de panne d'éclairage de chaque salle, à persister.
        /// </summary>
        public static IEnumerable<string> Variables(FloorData floor)
        {
            return floor.Rooms.Select(r => DimVar(r.Id));
        }

        /// <summary>Appareil physique : placé, ou porte.</summary>
        private static bool Physical(DeviceData d)
        {
            // A door counts as physical even without a position.
            return d.At != null || d.Type == "door";
        }

        private IEnumerable<DeviceData> Candidates(string kind)
        {
            switch (kind)
            {
                case "vanne_grippee":
                    // Vanne ou levier placé, sans vote ni verrou.
                    return data.Devices.Where(d => (d.Type == "valve" ||
                        d.Type == "lever") && d.At != null && !d.Params.TryGetValue("vote", out _) &&
                        !d.Params.ContainsKey("locked"));
                case "porte_collee":
                    // Porte fermée sans son propre verrou : sinon le
                    // piégeage n'ajouterait rien.
                    return data.Devices.Where(d => d.Type == "door" &&
                        !d.Params.ContainsKey("badge") &&
                        !d.Params.ContainsKey("locked") &&
                        !d.Params.ContainsKey("interlock") &&
                        !d.Params.ContainsKey("freeFrom") &&
                        engine.Get(d.Id + ".open") == 0);
                case "disjoncteur":
                    return data.Devices.Where(d => d.Type == "breaker" &&
                        engine.Get(d.Id + ".tripped") == 0);
                case "conduite_cede":
                    // Fuite déjà bouchée : la conduite cède à nouveau.
                    return data.Devices.Where(d => d.Type == "leak" &&
                        engine.Get(d.Id + ".fixed") != 0);
                default:
                    return Enumerable.Empty<DeviceData>();
            }
        }

        /// <summary>
        /// Démarre une section : choisit ses incidents parmi les cibles
        /// encore vivantes, puis renvoie l'EffectList d'ouverture
        /// (annonce + octroi runtime pour le client). Une section trop
        /// petite pour son quota sort moins d'incidents, jamais les mêmes
        /// deux fois.
        /// </summary>
        public List<Effect> BeginSection(string section, string here)
        {
            var openEffects = new List<Effect>();
            // Générateur propre à la section : mêmes cibles à chaque
            // session pour une même seed.
            int sectionSeed = unchecked(seed * 486187739);
            // This is a second generator, separate from the one inside Incidents.For, and it picks
            // the targets. The same seed and section always give the same picks.
            int hashed = section.Aggregate(17, (h, c) => unchecked(h * 31 + c));
            var rnd = new Random(unchecked(sectionSeed + hashed));
            foreach (var kind in Incidents.For(seed, section, abyssal,
                Extra))
            {
                string target;
                if (kind == "eclairage_batterie")
                {
                    // Skips refuges, sealed rooms, the players' current room, rooms already
                    // dimmed, and rooms whose dim variable is not registered in the engine.
                    var rooms = floor.Rooms.Where(r => !r.HasTag("refuge")
                        && !r.HasTag("sealed") && r.Id != here
                        && !used.Contains("room:" + r.Id) &&
                        engine.Has(DimVar(r.Id))).ToList();
                    // With no eligible target the kind is skipped, so the section gets fewer
                    // incidents than its quota.
                    if (rooms.Count == 0) continue;
                    var room = rooms[rnd.Next(rooms.Count)];
                    target = room.Id;
                    used.Add("room:" + room.Id);
                    // The dim counter is in ticks; for example, 120 s at 10 ticks/s is 1200. Tick
                    // counts it down.
                    engine.Set(DimVar(room.Id),
                        (int)Math.Round(DimSeconds * engine.TickRate));
                }
                else
                {
                    var candidates = Candidates(kind)
                        .Where(d => !used.Contains(d.Id) && d.Room != here)
                        .ToList();
                    if (candidates.Count == 0) continue;
                    var device = candidates[rnd.Next(candidates.Count)];
                    target = device.Id;
                    used.Add(device.Id);
                    if (kind == "vanne_grippee" || kind == "porte_collee")
                        engine.Set(device.Id + ".stuck", 1);
                    else if (kind == "disjoncteur")
                        engine.Use(device.Id, "trip", 0);
                    else if (kind == "conduite_cede")
                    {
                        // La conduite qui cède exige d'être rebouchée.
                        engine.Set(device.Id + ".fixed", 0);
                        engine.Set(device.Id + ".progress", 0);
                    }
                }
                // Placed and both effects are added only once a target was found.
                Placed.Add((section, kind, target));
                openEffects.Add(new Effect { Name = "say",
                    Args = new JToken[] { "echo", "incident." + kind } });
                openEffects.Add(new Effect { Name = "incident",
                    Args = new JToken[] { kind, target } });
            }
            return openEffects;
        }

        // Incidents choisis à BeginSection : section, kind, cible.
        public readonly List<(string Section, string Kind, string Target)>
            Placed = new List<(string, string, string)>();

        // Décompte des pannes d'éclairage, un tic à la fois.
        public void Tick()
        {
            foreach (var room in floor.Rooms)
            {
                string dim = DimVar(room.Id);
                // Only registered variables are decremented, and they stop at zero.
                if (engine.Has(dim) && engine.Get(dim) > 0)
                    engine.Set(dim, engine.Get(dim) - 1);
            }
        }

        // Maintien commun vanne grippée / porte collée. Vanne : 3 s ;
        // porte : 6 s seul, 3 s à deux pousseurs récents. Sans acteur,
        // l'appareil est débloqué. Renvoie vrai tant qu'il reste bloqué.
        public bool Retains(string device, string actor)
        {
            string stuck = device + ".stuck";
            // Not stuck, or the variable is not registered: there is nothing to hold.
            if (!engine.Has(stuck) || engine.Get(stuck) == 0) return false;
            // A call without an actor clears the block at once.
            if (actor == null) { engine.Set(stuck, 0); return false; }
            int now = engine.Get("tick");
            // The gap is one second of ticks, at least 1. A push more than the gap after the
            // previous one restarts the hold.
            int gap = Math.Max(1, engine.TickRate);
            if (!holds.TryGetValue(device, out var hold) || now - hold.last > gap)
                hold = (now, now);
            hold.last = now;
            holds[device] = hold;
            if (!pushers.TryGetValue(device, out var seen))
                pushers[device] = seen = new Dictionary<string, int>();
            seen[actor] = now;
            var target = data.Devices.FirstOrDefault(d => d.Id == device);
            bool isDoor = target?.Type == "door";
            // Recent pushers include the current actor, so one actor alone counts as 1.
            int push = seen.Count(kv => now - kv.Value <= gap);
            double seconds = isDoor
                ? (push >= 2 ? DoorPairSeconds : DoorSoloSeconds)
                : ValveSeconds;
            // At least one tick. For example, at 10 ticks/s a door needs 60 ticks alone or 30 with
            // two pushers.
            int needed = Math.Max(1, (int)Math.Round(seconds * engine.TickRate));
            // Counted from the start of the unbroken hold, so time already held counts toward the
            // shorter two-pusher requirement.
            int heldTicks = now - hold.first;
            if (heldTicks >= needed)
            {
                // Clearing both maps makes the next block on this device start from zero.
                engine.Set(stuck, 0);
                holds.Remove(device);
                pushers.Remove(device);
                return false;
            }
            // Stuck then holds progress: 1 plus the percentage capped at 99, so it stays nonzero
            // while blocked. For example, 30 of 60 ticks stores 51.
            engine.Set(stuck, 1 + Math.Min(99, heldTicks * 100 / needed));
            return true;
        }
    }
}
