/*
 * Records timestamped events for one floor and ranks them by a fixed weight per kind. Selected
 * keeps the eight heaviest events, with earlier arrival winning ties, and returns them in time
 * order; CampaignState.SaveChronicle stores that list per floor. Clock and Line turn each kept
 * event into a timestamped, localized sentence. ChronicleNames builds the lookup that swaps raw
 * argument ids for display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>Un événement daté de la chronique d'un étage.</summary>
    public sealed class ChronicleEvent
    {
        /// <summary>
        /// Never negative, because Add clamps the value to 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("t")] public int Seconds;
        [Newtonsoft.Json.JsonProperty("kind")] public string Kind;
        [Newtonsoft.Json.JsonProperty("args")] public List<string> Args = new List<string>();
    }

    public sealed class Chronicle
    {
        public const int MaxShown = 8;
        /// <summary>
        /// Kept in insertion order; Selected uses each event's index here to break ties in both of
        /// its sorts.
        /// </summary>
        public readonly List<ChronicleEvent> Events = new List<ChronicleEvent>();

        /// <summary>Poids des moments racontables; plus grand plus mémorable.</summary>
        public static int Gravity(string kind) => kind switch
        {
            "trap_sprung" => 100,
            "trap_sprung_by" => 100,
            "incident" => 25,
            "room_reclaimed" => 70,
            "room_reclaimed_occupied" => 80,
            "trap_avoided" => 60,
            "room_condemned" => 50,
            "room_spared" => 30,
            "section_failed" => 85,
            "archive_found" => 40,
            "floor_cleared" => 20,
            "cancel_late" => 90,
            "archive_restored" => 35,
            "player_down" => 75,
            "player_revived" => 65,
            _ => 10,
        };

        /// <summary>
        /// A negative timestamp is stored as 0. Null args become an empty list, so Line can read
        /// Args.Count without a null check.
        /// </summary>
        public void Add(int seconds, string kind, params string[] args)
        {
            if (string.IsNullOrEmpty(kind)) throw new ArgumentException("Kind d'événement manquant.", nameof(kind));
            Events.Add(new ChronicleEvent { Seconds = Math.Max(0, seconds), Kind = kind, Args = args?.ToList() ?? new List<string>() });
        }

        /// <summary>Huit preuves, par gravité décroissante puis ordre d'arrivée,
        /// remises ensuite dans l'ordre chronologique.</summary>
        public List<ChronicleEvent> Selected() =>
            Events.Count == 0 ? new List<ChronicleEvent>() : Events
                .Select((e, i) => (e: e, i: i))
                .OrderByDescending(x => Gravity(x.e.Kind))
                .ThenBy(x => x.i)
                .Take(MaxShown)
                .OrderBy(x => x.e.Seconds).ThenBy(x => x.i)
                .Select(x => x.e)
                .ToList();

        /// <summary>mm:ss, ou h:mm:ss au-delà d'une heure.</summary>
        public static string Clock(int seconds)
        {
            if (seconds < 0) seconds = 0;
            // Example: 3725 gives h=1, m=2, s=5, so "1:02:05"; 125 gives h=0, so only "02:05".
            int h = seconds / 3600, m = (seconds % 3600) / 60, s = seconds % 60;
            return h > 0 ? $"{h}:{m:D2}:{s:D2}" : $"{m:D2}:{s:D2}";
        }

        /// <summary>Ligne localisée et remplie; les arguments deviennent leur nom humain.</summary>
        public static string Line(ChronicleEvent e, Func<string, string> text, Func<string, string> name)
        {
            // A null from the text lookup means no template exists for this kind; the fallback
            // below shows the raw kind and its arguments.
            string s = text("chronique." + e.Kind);
            if (s == null)
            {
                // Each argument falls back to its raw id when the name lookup returns null.
                string a = e.Args.Count > 0 ? " " + string.Join(" ", e.Args.Select(x => name(x) ?? x)) : "";
                return Clock(e.Seconds) + " — " + e.Kind + a;
            }
            // Placeholders "{0}", "{1}", … match args by position. Placeholders beyond Args.Count
            // stay in the text as written.
            for (int i = 0; i < e.Args.Count; i++)
                s = s.Replace("{" + i + "}", name(e.Args[i]) ?? e.Args[i]);
            return Clock(e.Seconds) + " — " + s;
        }
        /// <summary>
        /// With no name lookup, every argument is printed as its raw id.
        /// </summary>
        public static string Line(ChronicleEvent e, Func<string, string> text) => Line(e, text, _ => null);
    }

    /// <summary>Les noms racontables d'un étage : salle, appareil, puis texte de piège.</summary>
    public static class ChronicleNames
    {
        /// <summary>
        /// The returned lookup tries three sources in order and returns the first non-empty match:
        /// room name, then device title, then the "piege."-prefixed text. It returns null when none
        /// match, which Line treats as "use the raw id".
        /// </summary>
        public static Func<string, string> For(FloorData floor, PuzzleData puzzles, Dictionary<string, string> texts) => key =>
        {
            if (floor != null && floor.HasRoom(key))
            {
                var r = floor.Room(key);
                if (r != null && !string.IsNullOrEmpty(r.Name)) return r.Name;
            }
            if (puzzles != null)
            {
                var d = puzzles.Devices.Find(x => x.Id == key);
                if (d != null && !string.IsNullOrEmpty(d.Title)) return d.Title;
            }
            if (texts != null && texts.TryGetValue("piege." + key, out string t)) return t;
            return null;
        };
    }
}
