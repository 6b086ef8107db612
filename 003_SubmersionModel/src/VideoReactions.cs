/*
 * Loads replay reactions keyed by video from reactions.json. For returns the lines for a first or
 * a repeated viewing, sorted by delay. Validate checks the file against the campaign's videos and
 * a table of text keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>
    /// Ce que les IA disent quand un joueur rejoue une vidéo : une première
    /// fois, puis les fois suivantes.
    /// </summary>
    public sealed class VideoReactions
    {
        public const string FileName = "reactions.json";

        /// <summary>
        /// The keys are video ids, and Validate checks them against campaign.Videos.
        /// </summary>
        [JsonProperty("videos")]
        public Dictionary<string, Reaction> Videos = new Dictionary<string, Reaction>();

        public sealed class Reaction
        {
            [JsonProperty("first")]
            public List<Line> First = new List<Line>();

            /// <summary>
            /// For uses this list on later viewings, and falls back to First when it is empty.
            /// </summary>
            [JsonProperty("again")]
            public List<Line> Again = new List<Line>();
        }

        public sealed class Line
        {
            /// <summary>
            /// Validate accepts only "egide" or "echo".
            /// </summary>
            [JsonProperty("ai")]
            public string Ai;

            /// <summary>
            /// This is a key into the texts dictionary given to Validate, not the text itself.
            /// </summary>
            [JsonProperty("say")]
            public string Say;

            /// <summary>
            /// For sorts by this value, and Validate reports a negative value.
            /// </summary>
            [JsonProperty("delay")]
            public double Delay;

            [JsonProperty("trap")]
            public string Trap;

            [JsonProperty("witness")]
            public string Witness;
        }

        public static VideoReactions Parse(string json)
        {
            try
            {
                // JSON "null" deserializes to null and is reported as empty content. Syntax errors
                // are rethrown as ContentException with a "réactions" prefix.
                return JsonConvert.DeserializeObject<VideoReactions>(json)
                    ?? throw new ContentException("réactions vides", null);
            }
            catch (JsonException ex)
            {
                throw new ContentException("réactions : " + ex.Message, null);
            }
        }

        public static VideoReactions Load(string contentDirectory)
        {
            return Parse(File.ReadAllText(Path.Combine(contentDirectory, FileName)));
        }

        /// <summary>Les répliques d'une vidéo, dans l'ordre des délais.</summary>
        public IReadOnlyList<Line> For(string video, bool firstTime)
        {
            // A null or unknown video yields an empty list. OrderBy is stable, so lines with equal
            // delays keep their file order.
            return video != null && Videos.TryGetValue(video, out Reaction r)
                ? (firstTime || r.Again.Count == 0 ? r.First : r.Again).OrderBy(l => l.Delay).ToList()
                : System.Array.Empty<Line>();
        }

        /// <summary>Les incohérences, dans l'ordre du fichier.</summary>
        public List<string> Validate(CampaignData campaign, IReadOnlyDictionary<string, string> texts)
        {
            List<string> errors = new List<string>();
            HashSet<string> known = new HashSet<string>(campaign.Videos.Select(v => v.Id));
            foreach (KeyValuePair<string, Reaction> kv in Videos)
            {
                if (!known.Contains(kv.Key))
                    errors.Add("réactions : vidéo inconnue " + kv.Key);
                // First and Again are checked together, and one line can add up to three errors.
                foreach (Line l in kv.Value.First.Concat(kv.Value.Again))
                {
                    if (l.Ai != "egide" && l.Ai != "echo")
                        errors.Add("réactions : " + kv.Key + " IA inconnue « " + l.Ai + " »");
                    // A null Say is reported as missing without a lookup.
                    if (l.Say == null || !texts.ContainsKey(l.Say))
                        errors.Add("réactions : " + kv.Key + " texte manquant « " + l.Say + " »");
                    if (l.Delay < 0)
                        errors.Add("réactions : " + kv.Key + " délai négatif");
                }
            }
            // An empty list means every entry matched the campaign and the text table.
            return errors;
        }
    }
}
