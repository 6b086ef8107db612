/*
 * Checks a subtitle script against a video duration and gathers every problem as a French message
 * numbered from 1 in list order, without stopping at the first. For each cue it checks the minimum
 * length and whether the cue lies within the video. It also checks overlap with the previous cue,
 * the number of lines, the length of each line and the reading rate. The overlap test compares
 * neighbours in list order only, so it relies on cues being sorted by start, as Subtitles.Parse
 * leaves them.
 */
using System;

namespace Submersion.Model
{
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>Contrôle partagé du script de sous-titres : lisibilité et alignement sur la
    /// durée de la vidéo.</summary>
    public static class SubtitleRules
    {
        /// <summary>Bandeau : deux lignes de 42 caractères au plus.</summary>
        public const int MaxLines = 2;
        public const int MaxLineLength = 42;

        /// <summary>Seuil de lecture confortable et durée minimale d'une réplique.</summary>
        public const double MaxCharsPerSecond = 17;
        public const double MinCueSeconds = 1;

        /// <summary>Problèmes du script face à la vidéo ; liste vide si valide.</summary>
        public static List<string> Check(Subtitles subtitles, double duration)
        {
            if (subtitles == null)
            {
                throw new ArgumentNullException(nameof(subtitles));
            }

            var problems = new List<string>();
            List<Subtitles.Cue> cues = subtitles.Cues;
            for (int i = 0; i < cues.Count; i++)
            {
                Subtitles.Cue cue = cues[i];
                int n = i + 1;
                // A cue whose End is before its Start gives a negative length, fails the minimum,
                // and skips the rate check below.
                double length = cue.End - cue.Start;
                if (length < MinCueSeconds)
                {
                    problems.Add($"réplique {n} : moins d'une seconde");
                }
                // The end gets 0.05 s of slack: a cue ending at 10.04 fits a 10 s video, but one
                // ending at 10.06 does not.
                if (cue.Start < 0 || cue.End > duration + 0.05)
                {
                    problems.Add($"réplique {n} : hors de la vidéo");
                }
                // The 1 ms slack absorbs rounding of millisecond timestamps, so touching cues
                // never count as overlapping.
                if (i > 0 && cue.Start < cues[i - 1].End - 0.001)
                {
                    problems.Add($"réplique {n} : chevauche la précédente");
                }

                // Only '\n' separates lines; Subtitles.Parse has already turned CRLF into '\n'.
                string[] lines = cue.Text.Split('\n');
                if (lines.Length > MaxLines)
                {
                    problems.Add($"réplique {n} : plus de {MaxLines} lignes");
                }
                foreach (string line in lines)
                {
                    if (line.Length > MaxLineLength)
                    {
                        problems.Add($"réplique {n} : ligne de plus de {MaxLineLength} caractères");
                        // One message per cue, however many of its lines are too long.
                        break;
                    }
                }

                // This guard avoids dividing by a zero or near-zero length; such cues were already
                // flagged as too short.
                if (length > 0.001)
                {
                    // Newlines are not counted. 34 characters over 2 s gives 17.0, which passes;
                    // over 1.9 s it gives 17.9, which is reported.
                    double rate = cue.Text.Replace("\n", "").Length / length;
                    if (rate > MaxCharsPerSecond)
                    {
                        problems.Add($"réplique {n} : lecture trop rapide ({rate.ToString("0.0", CultureInfo.InvariantCulture)} car/s)");
                    }
                }
            }
            return problems;
        }
    }
}
