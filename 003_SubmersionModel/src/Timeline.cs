using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>Chronologie : une frise et des archives à récupérer.</summary>
    public sealed class Timeline
    {
        /// <summary>
        /// Parse only wraps JSON errors in ContentException; a missing file or a read error from
        /// Load reaches the caller unchanged.
        /// </summary>
        public const string FileName = "timeline.json";

        [JsonProperty("studio")]
        public string Studio = "Studio";

        [JsonProperty("cases")]
        public List<Case> Cases = new List<Case>();

        [JsonProperty("videos")]
        public Dictionary<string, string> Videos = new Dictionary<string, string>();

        [JsonProperty("syntheses")]
        public List<Synthesis> Syntheses = new List<Synthesis>();

        public static Timeline Parse(string json)
        {
            try
            {
                // The JSON literal null deserializes to null, and this turns it into a
                // ContentException instead of returning null.
                return JsonConvert.DeserializeObject<Timeline>(json)
                    ?? throw new ContentException("frise vide", null);
            }
            catch (JsonException ex)
            {
                throw new ContentException("frise : " + ex.Message, null);
            }
        }

        public static Timeline Load(string contentDirectory)
        {
            // The file name is fixed, so the directory decides which timeline is loaded.
            return Parse(File.ReadAllText(Path.Combine(contentDirectory, FileName)));
        }

        /// <summary>
        /// Les places dans l'ordre. Les cases numérotées d'abord, le Studio
        /// toujours tout en bas.
        /// </summary>
        public IEnumerable<string> Slots { get { return Cases.Select(c => c.Id).Concat(new string[] { Studio }); } }

        /// <summary>La pièce est dans la case, pas seulement quelque part.</summary>
        public bool IsCorrect(string video, string slot) { return slot != null && Videos.TryGetValue(video, out string correct) && correct != null && correct == slot; }

        /// <summary>Chaque bonne place compte.</summary>
        public int Compile(IReadOnlyDictionary<string, string> placements)
        { return placements.Count(p => IsCorrect(p.Key, p.Value)); }

        public int DossierWellPlaced(IReadOnlyDictionary<string, string> placements, IEnumerable<string> dossierFound)
        {
            return dossierFound.Count(v => placements.TryGetValue(v, out string s) && IsCorrect(v, s));
        }

        /// <summary>Les synthèses déjà acquises, dans l'ordre de la frise.</summary>
        public IEnumerable<Synthesis> Unlocked(IReadOnlyDictionary<string, string> placements)
        {
            // Keeps the slot of each correct placement, repeats included, so several videos placed
            // in the Studio are counted one by one.
            List<string> correct = placements.Where(p => IsCorrect(p.Key, p.Value)).Select(p => p.Value).ToList();
            foreach (Synthesis s in Syntheses)
            {
                // s.Studio is a minimum count of correct Studio placements, while one correct
                // video is enough to satisfy each listed case. A synthesis with Studio 0 and no
                // cases is always unlocked, even with no placements.
                if (correct.Count(slot => slot == Studio) >= s.Studio && s.Cases.All(c => correct.Contains(c)))
                    yield return s;
            }
        }

        /// <summary>
        /// Cohérence de la frise : chaque pièce connue et dans une case de la frise,
        /// les dossiers rangés dans une case, chaque synthèse sur des cases de la frise.
        /// Les erreurs, dans l'ordre du fichier.
        /// </summary>
        public List<string> Validate(CampaignData campaign)
        {
            List<string> errors = new List<string>();
            // Slots includes Studio, so the Studio is a valid target both for a video and for a
            // synthesis case.
            HashSet<string> slots = new HashSet<string>(Slots);
            HashSet<string> known = new HashSet<string>(campaign.Videos.Select(v => v.Id));
            foreach (KeyValuePair<string, string> kv in Videos)
            {
                if (!known.Contains(kv.Key))
                    errors.Add("frise : vidéo inconnue " + kv.Key);
                // A null value is accepted here, meaning the video has no case; only dossier
                // pieces are required to have one.
                if (kv.Value != null && !slots.Contains(kv.Value))
                    errors.Add("frise : " + kv.Key + " dans une case inconnue " + kv.Value);
            }
            // A dossier video that is missing from Videos and one mapped to null are reported
            // alike.
            foreach (VideoData v in campaign.Videos.Where(v => v.Dossier))
            {
                // Les pièces ont une case, pas posées au hasard.
                if (!Videos.TryGetValue(v.Id, out string c) || c == null)
                    errors.Add("frise : la pièce du dossier " + v.Id + " n'a pas de case");
            }
            foreach (Synthesis s in Syntheses)
            {
                foreach (string c in s.Cases)
                    if (!slots.Contains(c))
                        errors.Add("frise : la synthèse " + s.Id + " cite une case inconnue " + c);
            }
            return errors;
        }

        /// <summary>
        /// Les synthèses que la frise ne permet pas d'atteindre.
        /// Les identifiants, dans l'ordre du fichier.
        /// </summary>
        public List<string> Unreachable()
        {
            // Counts which slots have at least one video assigned, ignoring how many videos share
            // a slot.
            HashSet<string> filled = new HashSet<string>(Videos.Values.Where(v => v != null));
            int studio = Videos.Values.Count(v => v == Studio);
            // A synthesis is reachable when the videos assigned to the Studio number at least its
            // Studio count and each of its cases holds at least one video.
            return Syntheses.Where(s => !(studio >= s.Studio && s.Cases.All(c => filled.Contains(c))))
                .Select(s => s.Id).ToList();
        }

        /// <summary>
        /// Ce que Kael sait déjà du projet : les synthèses acquises, dans
        /// l'ordre de la frise. Sert quand un IA prend une nouvelle fonction
        /// et rattrape ce qu'elle n'a pas entendu. La ligne sans rien dit
        /// quoi, plutôt que rien.
        /// </summary>
        public List<string> InvestigationLines(IEnumerable<string> acquired)
        {
            // A null argument counts as nothing acquired, so the caller gets the placeholder line
            // and never an empty list.
            HashSet<string> have = new HashSet<string>(acquired ?? System.Array.Empty<string>());
            List<string> lines = new List<string>();
            // The output follows the order of Syntheses, so the order of acquired and any repeated
            // ids in it have no effect.
            foreach (Synthesis s in Syntheses)
                if (have.Contains(s.Id))
                    lines.Add("« " + s.Text + " »");
            if (lines.Count == 0)
                lines.Add("Aucune synthèse pour l'instant : compilez la chronologie au terminal d'un refuge.");
            return lines;
        }

        /// <summary>
        /// Les archives dont Crowe n'a pas nommé la case, triées. Exception
        /// si l'argument est null : « rien à ranger », jamais « tout est
        /// rangé ».
        /// </summary>
        public IReadOnlyList<string> Unplaced(IEnumerable<string> found, IReadOnlyDictionary<string, string> placements)
        {
            // A null argument throws instead of being read as an empty set, so a missing list
            // can't pass for "everything placed".
            if (found == null) throw new ArgumentNullException("found");
            if (placements == null) throw new ArgumentNullException("placements");
            List<string> rest = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (string id in found)
            {
                // Each found id is listed at most once, even if it is repeated in the input.
                if (!seen.Add(id))
                    continue;
                // An id mapped to null counts as unplaced, the same as one with no entry.
                if (!placements.TryGetValue(id, out string c) || c == null)
                    rest.Add(id);
            }
            // An ordinal sort gives the same order on every machine, whatever the culture setting.
            rest.Sort(System.StringComparer.Ordinal);
            return rest;
        }

        /// <summary>
        /// Id is a slot name; placements, Videos values and Synthesis.Cases all refer to it.
        /// </summary>
        public sealed class Case
        {
            [JsonProperty("id")]
            public string Id;

            [JsonProperty("date")]
            public string Date;

            [JsonProperty("event")]
            public string Event;
        }

        public sealed class Synthesis
        {
            [JsonProperty("id")]
            public string Id;

            /// <summary>
            /// Number of videos that must be correctly placed in the Studio.
            /// </summary>
            [JsonProperty("studio")]
            public int Studio;

            [JsonProperty("text")]
            public string Text;

            [JsonProperty("cases")]
            public List<string> Cases = new List<string>();
        }
    }
}
