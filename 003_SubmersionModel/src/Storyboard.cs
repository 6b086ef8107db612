using System;
using Newtonsoft.Json;

namespace Submersion.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// Note d'intention d'une scène : titre, source, date, texte de la scène et répliques
    /// (locuteur, texte), d'où se tirent des sous-titres.
    /// </summary>
    public sealed class Storyboard
    {
        [JsonProperty("title")] public string Title;
        [JsonProperty("source")] public string Source;
        [JsonProperty("date")] public string Date;
        [JsonProperty("scene")] public string Scene;
        /// <summary>
        /// Each line is [speaker, text]; shorter arrays or blank text are skipped by Cues.
        /// </summary>
        [JsonProperty("lines")] public List<string[]> Lines = new List<string[]>();

        /// <summary>Rythme de la note : durée de référence d'une scène, débit de lecture,
        /// plancher d'une réplique, blanc entre répliques et queue après la dernière.</summary>
        public const double SceneSeconds = 4;
        public const double CharsPerSecond = 14;
        public const double MinLine = 2.5;
        public const double Gap = 0.3;
        public const double Tail = 2.0;

        /// <summary>Storyboards indexés par vidéo ; vide si le texte l'est.</summary>
        public static Dictionary<string, Storyboard> Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, Storyboard>();
            }
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, Storyboard>>(json) ??
                       new Dictionary<string, Storyboard>();
            }
            catch (JsonException e)
            {
                throw new ContentException("storyboards : " + e.Message);
            }
        }

        private static double LineSeconds(string text)
        {
            // A 28-character line lasts 28 / 14 = 2 s, raised to the 2.5 s floor; a 70-character
            // one lasts 5 s.
            return Math.Max(MinLine, (text ?? "").Length / CharsPerSecond);
        }

        /// <summary>Les répliques de la note, enchaînées après le temps de lecture de la scène
        /// (au moins 4 s) ; les répliques sans texte sont sautées.</summary>
        public Subtitles Cues()
        {
            var result = new Subtitles();
            // The first cue waits for the scene text at 21 characters per second, at least 4 s: a
            // 126-character scene starts the lines at 6 s.
            double t = Math.Max(4.0, (Scene ?? "").Length / 21.0);
            foreach (string[] line in Lines ?? new List<string[]>())
            {
                if (line == null || line.Length < 2 || string.IsNullOrWhiteSpace(line[1]))
                {
                    continue;
                }
                double d = LineSeconds(line[1]);
                result.Cues.Add(new Subtitles.Cue
                {
                    Start = t,
                    End = t + d,
                    Speaker = string.IsNullOrWhiteSpace(line[0]) ? null : line[0],
                    Text = line[1]
                });
                // The next cue starts after this end plus the 0.3 s gap, so generated cues never
                // overlap.
                t += d + Gap;
            }
            return result;
        }

        /// <summary>Durée de la note : au moins deux fois la scène de référence ou le temps de
        /// lecture de la scène, et au moins la dernière réplique suivie de sa queue.</summary>
        public double Duration()
        {
            List<Subtitles.Cue> cues = Cues().Cues;
            // No lines and a 70-character scene give max(8, 5) = 8 s; a last cue ending at 9 s
            // gives 11 s.
            double frame = Math.Max(SceneSeconds * 2, (Scene ?? "").Length / CharsPerSecond);
            return cues.Count == 0 ? frame : Math.Max(frame, cues[cues.Count - 1].End + Tail);
        }
    }
}
