/*
 * Turns JSON content text into campaign, floor, puzzle, solution, item and interface text data,
 * wrapping JSON errors and null results in a ContentException that names the kind of content.
 * FromJson builds the campaign: it parses the catalogue, then for each id in FloorOrder calls the
 * caller's callbacks, checks the floor's declared id, and attaches puzzles and solutions only when
 * a callback returns text. Advisor proposals are added last because they go into puzzle data that
 * must already exist. FromDirectory supplies those callbacks from files and then merges items,
 * while LoadTexts lays one language's strings over the French ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// Lecture des fichiers de contenu (formats Newtonsoft.Json).
    /// </summary>
    public static class ContentLoader
    {
        /// <summary>
        /// Shared by every parse and by Clone: an unknown JSON property makes the parse fail
        /// instead of being dropped, and JSON nulls are skipped, so the member keeps its default
        /// value.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Error,
            NullValueHandling = NullValueHandling.Ignore,
        };

        public static FloorData ParseFloor(string json) => Parse<FloorData>(json, "étage");

        public static CampaignData ParseCampaign(string json) => Parse<CampaignData>(json, "campagne");

        public static PuzzleData ParsePuzzles(string json) => Parse<PuzzleData>(json, "énigmes");

        public static Dictionary<string, string> ParseTexts(string json) =>
            Parse<Dictionary<string, string>>(json, "textes");

        public static Dictionary<string, ItemData> ParseItems(string json) =>
            Parse<Dictionary<string, ItemData>>(json, "objets");

        /// <summary>
        /// Campagne entière depuis les textes JSON (étages dans l'ordre du catalogue ;
        /// énigmes, solutions et propositions de l'IA optionnelles).
        /// </summary>
        public static Campaign FromJson(string campaignJson, Func<string, string> floorJson,
            Func<string, string> puzzlesJson = null, Func<string, string> solutionJson = null,
            string advisorJson = null)
        {
            var campaign = new Campaign { Data = ParseCampaign(campaignJson) };
            foreach (var id in campaign.Data.FloorOrder)
            {
                var floor = ParseFloor(floorJson(id));
                // The catalogue id and the file must agree; for example, asking for "N-3" and
                // getting a file that declares "N-4" stops the whole load.
                if (floor.Id != id)
                    throw new ContentException($"le fichier de l'étage {id} déclare l'id {floor.Id}");
                campaign.Floors.Add(floor);

                // A missing callback and a null return mean the same thing: the floor gets no
                // Puzzles entry, so any advisor proposal for that floor will throw below.
                var puzzles = puzzlesJson?.Invoke(id);
                if (puzzles != null)
                    campaign.Puzzles[id] = ParsePuzzles(puzzles);

                var solution = solutionJson?.Invoke(id);
                if (solution != null)
                    campaign.Solutions[id] = Parse<FloorSolution>(solution, "solution");
            }

            if (advisorJson != null)
            {
                foreach (var proposal in Parse<List<AdvisorProposalData>>(advisorJson, "IA"))
                {
                    // A null Floor is looked up as an empty key so that TryGetValue does not throw
                    // ArgumentNullException; any floor without puzzle data rejects the proposal.
                    if (!campaign.Puzzles.TryGetValue(proposal.Floor ?? "", out var puzzles))
                        throw new ContentException($"Proposition : étage sans logique {proposal.Floor}");
                    puzzles.Advisors.Add(proposal);
                }
            }
            return campaign;
        }

        /// <summary>
        /// Chargement depuis un dossier de contenu (tests). Chaque étage du catalogue doit
        /// avoir son fichier ; énigmes et solutions restent optionnelles.
        /// </summary>
        public static Campaign FromDirectory(string contentDirectory) => FromJson(
            File.ReadAllText(Path.Combine(contentDirectory, "campaign.json")),
            id => File.ReadAllText(Path.Combine(contentDirectory, "floors", id + ".json")),
            id =>
            {
                // An absent puzzles or solution file gives null, which FromJson treats as
                // optional, whereas an absent floor file makes ReadAllText throw.
                var path = Path.Combine(contentDirectory, "floors", id + ".puzzles.json");
                return File.Exists(path) ? File.ReadAllText(path) : null;
            },
            id =>
            {
                var path = Path.Combine(contentDirectory, "floors", id + ".solution.json");
                return File.Exists(path) ? File.ReadAllText(path) : null;
            },
            File.Exists(Path.Combine(contentDirectory, "ai.json"))
                ? File.ReadAllText(Path.Combine(contentDirectory, "ai.json")) : null)
            // items.json puis les fichiers de items/ ; un objet défini deux fois est une erreur.
            .WithItems(Path.Combine(contentDirectory, "items.json"));

        private static Campaign WithItems(this Campaign campaign, string path)
        {
            if (File.Exists(path))
                campaign.Items = ParseItems(File.ReadAllText(path));
            var dir = Path.Combine(Path.GetDirectoryName(path), "items");
            if (Directory.Exists(dir))
                foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                    foreach (var (id, item) in ParseItems(File.ReadAllText(file)))
                    {
                        if (campaign.Items.ContainsKey(id))
                            throw new ContentException(
                                $"objet « {id} » défini deux fois (items.json ou items/*.json ; dernier : {Path.GetFileName(file)})");
                        campaign.Items[id] = item;
                    }
            return campaign;
        }

        /// <summary>
        /// Chaînes d'interface d'une langue posées sur celles du français : le français
        /// (langue source) sert de repli pour les clés que la langue choisie ne couvre pas.
        /// </summary>
        public static Dictionary<string, string> LoadTexts(string contentDirectory, string language = Localisation.Default)
        {
            // French is always loaded as the base; for another language, its keys overwrite
            // matching French keys one by one.
            var texts = LoadLanguage(contentDirectory, Localisation.Default);
            if (language != Localisation.Default)
                foreach (var pair in LoadLanguage(contentDirectory, language))
                    texts[pair.Key] = pair.Value; // une clé absente garde son texte français
            return texts;
        }

        /// <summary>
        /// Chaînes d'une seule langue, dans l'ordre du catalogue : base
        /// <c>text.&lt;code&gt;.json</c> d'abord, puis tout <c>texts/*.&lt;code&gt;.json</c> dans
        /// l'ordre alphabétique ; ce qui vient après l'emporte sur la clé de même nom.
        /// </summary>
        public static Dictionary<string, string> LoadLanguage(string contentDirectory, string language)
        {
            // The base file is optional; texts/ files then override in ordinal name order, so a
            // key in texts/b.en.json beats the same key in texts/a.en.json and in text.en.json.
            var basePath = Path.Combine(contentDirectory, $"text.{language}.json");
            var texts = File.Exists(basePath)
                ? ParseTexts(File.ReadAllText(basePath))
                : new Dictionary<string, string>();
            var dir = Path.Combine(contentDirectory, "texts");
            if (Directory.Exists(dir))
                foreach (var file in Directory.GetFiles(dir, $"*.{language}.json")
                             .OrderBy(f => f, StringComparer.Ordinal))
                    foreach (var pair in ParseTexts(File.ReadAllText(file)))
                        texts[pair.Key] = pair.Value;
            return texts;
        }

        /// <summary>Le dossier Assets/Submersion/Content, cherché en remontant depuis un dossier de départ.</summary>
        public static string FindContentDirectory(string start)
        {
            // Climbs from start through each parent until Parent is null, so the content folder
            // nearest to start wins; a folder counts only if it holds campaign.json.
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "Assets", "Submersion", "Content");
                if (File.Exists(Path.Combine(candidate, "campaign.json")))
                    return candidate;
            }
            throw new ContentException($"Assets/Submersion/Content introuvable au-dessus de {start}");
        }

        /// <summary>
        /// A JSON literal null becomes "&lt;what&gt; vide". That ContentException is not a
        /// JsonException, so the catch does not wrap it again. Parse errors, including unknown
        /// members, are wrapped with the content kind and keep the original exception as inner.
        /// </summary>
        private static T Parse<T>(string json, string what)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, Settings)
                    ?? throw new ContentException($"{what} vide");
            }
            catch (JsonException ex)
            {
                throw new ContentException($"{what} : JSON invalide ({ex.Message})", ex);
            }
        }

        /// <summary>
        /// A deep copy made by a JSON round trip under the same settings: the copy holds only what
        /// serializes and deserializes, and null members come back as their defaults.
        /// </summary>
        public static T Clone<T>(T value) =>
            JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, Settings), Settings);
    }

    /// <summary>
    /// A single exception type for every content failure; when parsing caused it, the JsonException
    /// is kept as the inner exception.
    /// </summary>
    public sealed class ContentException : Exception
    {
        public ContentException(string message, Exception inner = null) : base(message, inner) { }
    }
}
