using System;
using System.Collections.Generic;
using System.Linq;

namespace Submersion.Model
{
    /// <summary>
    /// Le défi de la semaine : deux contraintes compatibles, tirées d'après la semaine ISO.
    /// N-5, N-4 et N-3 ont leur propre exigence ; deux exigences de floors différents s'excluent.
    /// Abyssale et solo standard s'excluent.
    /// </summary>
    public sealed class WeeklyChallenge
    {
        /// <summary>
        /// Difficulty is chosen by this modifier; ForFloor never awards it.
        /// </summary>
        public const string Hard = "difficulty.abyssal";

        // L'ordre du pool compte : il fixe la paire tirée chaque semaine.
        private static readonly string[] pool = { "no_hint", "no_room_lost", "nobody_down", "all_videos", "n5_power_on", "n4_no_heater", "n3_no_full_dose", "solo_standard", Hard };

        /// <summary>Les contraintes possibles.</summary>
        public static IReadOnlyList<string> Modifiers { get { return Array.AsReadOnly(pool); } }

        public int Year { get; }
        public int Week { get; }

        /// <summary>seed = Year * 100 + Week, 202516 pour la semaine 16 de 2025.</summary>
        public int Seed { get { return Year * 100 + Week; } }

        public IReadOnlyList<string> Selected { get; }
        public string Floor { get; }
        public Difficulty Difficulty { get { return Selected.Contains(Hard) ? Difficulty.Abyssal : Difficulty.Standard; } }

        /// <summary>Solo standard exige un joueur. Les autres defis s'executent a deux comme a un.</summary>
        public int? RequiredPlayers { get { return Selected.Contains(Challenges.SoloStandard) ? 1 : (int?)null; } }

        private WeeklyChallenge(int year, int week, string a, string b)
        {
            Year = year; Week = week;
            Selected = Array.AsReadOnly(new[] { a, b });
            // Compatible ensures that two required floors agree, so the order of the ?? checks
            // doesn't matter. With no floor requirement, the floor comes from the seed and falls
            // between N-1 and N-7: 202516 % 7 = 6, which gives "N-1".
            Floor = RequiredFloor(a) ?? RequiredFloor(b) ?? "N-" + (7 - (Seed % 7));
        }

        private static string RequiredFloor(string id)
        {
            return id == "n5_power_on" ? "N-5" : id == "n4_no_heater" ? "N-4" : id == "n3_no_full_dose" ? "N-3" : null;
        }

        public static bool Compatible(string a, string b)
        {
            // A modifier paired with itself, or one outside the pool, is never compatible.
            if (a == b || !pool.Contains(a) || !pool.Contains(b))
                return false;
            // solo_standard is only awarded at Standard difficulty, so pairing it with Abyssal
            // would make the week impossible to complete.
            if ((a == Hard && b == Challenges.SoloStandard) || (b == Hard && a == Challenges.SoloStandard))
                return false;
            string fa = RequiredFloor(a);
            string fb = RequiredFloor(b);
            return fa == null || fb == null || fa == fb;
        }

        /// <summary>La semaine UTC courante, même pour tous les joueurs.</summary>
        public static WeeklyChallenge For(DateTimeOffset instant)
        {
            DateTime day = instant.UtcDateTime.Date;
            // Monday is 0 and Sunday is 6. The Thursday of the same week decides the ISO year:
            // Monday 2025-12-29 falls on Thursday 2026-01-01, so it is week 1 of 2026.
            int day0 = ((int)day.DayOfWeek + 6) % 7;
            DateTime thursday = day.AddDays(3 - day0);
            return ForIsoWeek(thursday.Year, 1 + (thursday.DayOfYear - 1) / 7);
        }

        /// <summary>Les deux contraintes d'une semaine ISO (1 à 52 ou 53).</summary>
        public static WeeklyChallenge ForIsoWeek(int year, int week)
        {
            if (year < 1 || year > 9999)
                throw new ArgumentOutOfRangeException("year");
            DayOfWeek jan1 = new DateTime(year, 1, 1).DayOfWeek;
            // An ISO year has 53 weeks when it starts on a Thursday, or on a Wednesday in a leap
            // year.
            int weeks = jan1 == DayOfWeek.Thursday || (jan1 == DayOfWeek.Wednesday && DateTime.IsLeapYear(year)) ? 53 : 52;
            if (week < 1 || week > weeks)
                throw new ArgumentOutOfRangeException("week");

            // Les paires compatibles, dans l'ordre du pool.
            var pairs = new List<(string, string)>();
            // The pairs are listed in pool order, so reordering or extending the pool changes the
            // draw for every week.
            for (int i = 0; i < pool.Length; i++)
                for (int j = i + 1; j < pool.Length; j++)
                    if (Compatible(pool[i], pool[j]))
                        pairs.Add((pool[i], pool[j]));

            // Tirage déterministe d'après l'année et la semaine.
            uint x = unchecked((uint)(year * 100 + week));
            // Xorshift on the same value as Seed, so every player gets the same pair for the same
            // week.
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            var chosen = pairs[(int)(x % (uint)pairs.Count)];
            return new WeeklyChallenge(year, week, chosen.Item1, chosen.Item2);
        }

        /// <summary>Le run entier a été propre (Difficulté et Joueurs exigés), toutes les exigences gagnées.</summary>
        public bool Completed(string floor, FloorStats stats, int players, Difficulty difficulty, bool allVideos)
        {
            // A run on another floor, at another difficulty, or with the wrong player count never
            // completes the challenge, whatever stats it has.
            if (floor != Floor || difficulty != Difficulty || (RequiredPlayers.HasValue && players != RequiredPlayers.Value))
                return false;
            var won = Challenges.ForFloor(floor, stats, players, difficulty, allVideos);
            // Hard needs no per-floor award; the difficulty check above already covers it.
            return Selected.All(id => id == Hard || won.Contains(id));
        }
    }
}
