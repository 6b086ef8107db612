using System;

namespace Submersion.Model
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Sous-titres d'une vidéo, format SubRip. Un même fichier sert à l'incrustation
    /// dans l'image, au sidecar pour les lecteurs externes et au terminal.
    /// </summary>
    public sealed class Subtitles
    {
        /// <summary>Durée et, le cas échéant, locuteur d'une réplique.</summary>
        public sealed class Cue
        {
            public double Start;
            public double End;

            /// <summary>Locuteur, s'il y en a un : marqué entre crochets au début de la réplique,
            /// par exemple <c>[Egide]</c>.</summary>
            public string Speaker;

            public string Text;
        }

        public readonly List<Cue> Cues = new List<Cue>();

        /// <summary>Ligne de minutage SubRip, virgule ou point avant la fraction de seconde.</summary>
        private static readonly Regex Timing = new Regex(
            @"(\d+):(\d+):(\d+)[,.](\d+)\s*-->\s*(\d+):(\d+):(\d+)[,.](\d+)");

        /// <summary>
        /// Only a bracketed tag at the very start of the text is taken as the speaker.
        /// </summary>
        private static readonly Regex Speaker = new Regex(@"^\[([^\]]+)\]\s*");

        /// <summary>Lit un SRT : blocs séparés par des lignes blanches, fins de ligne CRLF
        /// acceptées, répliques triées par début.</summary>
        public static Subtitles Parse(string srt)
        {
            var result = new Subtitles();
            if (string.IsNullOrWhiteSpace(srt))
            {
                return result;
            }

            // Trim drops leading and trailing blank lines so they make no empty blocks; separator
            // lines may hold spaces.
            string[] blocks = Regex.Split(srt.Replace("\r\n", "\n").Trim(), @"\n\s*\n");
            foreach (string block in blocks)
            {
                string[] lines = block.Split('\n');
                // The timing line is searched for, so the cue number is optional and any lines
                // before the timing are ignored.
                int timing = Array.FindIndex(lines, l => Timing.IsMatch(l));
                // Blocks without a timing line are skipped silently.
                if (timing < 0)
                {
                    continue;
                }

                Match m = Timing.Match(lines[timing]);
                string text = string.Join("\n", lines, timing + 1, lines.Length - timing - 1).Trim();
                var cue = new Cue
                {
                    Start = Seconds(m, 1),
                    End = Seconds(m, 5),
                };

                Match who = Speaker.Match(text);
                if (who.Success)
                {
                    cue.Speaker = who.Groups[1].Value.Trim();
                    // The tag and the spaces after it are cut from the text.
                    text = text.Substring(who.Length);
                }

                cue.Text = text;
                // A zero or negative length rejects the whole file rather than dropping the cue.
                if (cue.End <= cue.Start)
                {
                    throw new ContentException(
                        $"sous-titres : réplique de durée nulle à {cue.Start:0.0} s");
                }
                result.Cues.Add(cue);
            }
            // List.Sort is not stable, so cues with the same start may swap.
            result.Cues.Sort((a, b) => a.Start.CompareTo(b.Start));
            return result;
        }

        /// <summary>Secondes d'un horodatage lu à partir du groupe <paramref name="g"/> ; la
        /// fraction est complétée ou coupée à trois chiffres.</summary>
        private static double Seconds(Match m, int g)
        {
            // "01:02:03,5" gives 3600 + 120 + 3 + 500 / 1000 = 3723.5 s; a fraction "1234" is cut
            // to 123 ms.
            return int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture) * 3600 +
                   int.Parse(m.Groups[g + 1].Value, CultureInfo.InvariantCulture) * 60 +
                   int.Parse(m.Groups[g + 2].Value, CultureInfo.InvariantCulture) +
                   int.Parse(m.Groups[g + 3].Value.PadRight(3, '0').Substring(0, 3), CultureInfo.InvariantCulture) / 1000.0;
        }

        /// <summary>Réplique en cours à <paramref name="time"/>, ou <c>null</c>.</summary>
        public Cue At(double time)
        {
            foreach (Cue cue in Cues)
            {
                // Half-open: at exactly End this cue no longer matches. With overlaps the first in
                // list order wins.
                if (time >= cue.Start && time < cue.End)
                {
                    return cue;
                }
            }
            return null;
        }

        /// <summary>
        /// Les même répliques décalées de <paramref name="offset"/> secondes : c'est le déplacement
        /// d'une vidéo recadrée, dont le fichier recommence à 0.
        /// </summary>
        public Subtitles Shifted(double offset)
        {
            // A negative offset can give negative times; ToSrt writes those as 0.
            var result = new Subtitles();
            foreach (Cue cue in Cues)
            {
                result.Cues.Add(new Cue
                {
                    Start = cue.Start + offset,
                    End = cue.End + offset,
                    Speaker = cue.Speaker,
                    Text = cue.Text
                });
            }
            return result;
        }

        /// <summary>
        /// Plusieurs vidéos à la file ont chacune un SRT à zéro : décalés bout à bout,
        /// la durée de chacune, on obtient les répliques de la séquence entière.
        /// </summary>
        public static Subtitles Concat(IEnumerable<(Subtitles subtitles, double duration)> parts)
        {
            if (parts == null)
            {
                throw new ArgumentNullException(nameof(parts));
            }

            var result = new Subtitles();
            // Each part is shifted by the sum of the durations before it, not by its last cue:
            // parts (A, 10 s) and (B, 5 s) put B's 1 s cue at 11 s.
            double offset = 0;
            foreach (var part in parts)
            {
                Subtitles subtitles = part.subtitles;
                if (subtitles == null)
                {
                    // A null part fails the whole call; cues gathered so far are dropped.
                    throw new ArgumentNullException(nameof(parts));
                }
                foreach (Cue cue in subtitles.Cues)
                {
                    result.Cues.Add(new Cue
                    {
                        Start = cue.Start + offset,
                        End = cue.End + offset,
                        Speaker = cue.Speaker,
                        Text = cue.Text
                    });
                }
                offset += part.duration;
            }
            return result;
        }

        /// <summary>Répliques à plat, préfixées du locuteur : ce que le joueur lit au terminal.</summary>
        public string Transcript()
        {
            var lines = new List<string>();
            foreach (Cue cue in Cues)
            {
                lines.Add(cue.Speaker != null ? cue.Speaker + " : " + cue.Text : cue.Text);
            }
            return string.Join("\n", lines);
        }

        /// <summary>Le script au format SubRip, locuteur entre crochets en tête de réplique.</summary>
        public string ToSrt()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Cues.Count; i++)
            {
                Cue cue = Cues[i];
                if (i > 0)
                {
                    // Blank line between blocks, LF line endings, numbering from 1; Parse reads
                    // this back, speaker tag included.
                    sb.Append('\n');
                }
                sb.Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append(SrtTime(cue.Start)).Append(" --> ").Append(SrtTime(cue.End)).Append('\n');
                sb.Append(cue.Speaker != null ? "[" + cue.Speaker + "] " + cue.Text : cue.Text).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Horodatage SubRip <c>HH:MM:SS,mmm</c>, arrondi à la milliseconde, jamais négatif.</summary>
        private static string SrtTime(double seconds)
        {
            // 3723.4567 s gives 3723457 ms, "01:02:03,457"; hours above 99 take more digits.
            long ms = (long)Math.Round(Math.Max(0, seconds) * 1000, MidpointRounding.AwayFromZero);
            long h = ms / 3600000;
            long m = (ms / 60000) % 60;
            long s = (ms / 1000) % 60;
            long r = ms % 1000;
            return $"{h:00}:{m:00}:{s:00},{r:000}";
        }
    }
}
