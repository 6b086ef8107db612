using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>
    /// État mutable de la campagne. Flags nommés, chiffrés, additifs.
    /// SaveVersion bumpe quand la forme change — pas quand on ajoute un flag.
    /// </summary>
    public sealed class CampaignState
    {
        /// <summary>
        /// FromJson refuses any save whose Version is above this value, so raising it makes older
        /// builds reject the new saves.
        /// </summary>
        public const int SaveVersion = 1;

        [JsonProperty("version")] public int Version = SaveVersion;
        /// <summary>
        /// Ordinal SortedSets iterate in ordinal order, so the same set always serializes in the
        /// same order whatever the insertion order or culture.
        /// </summary>
        [JsonProperty("flags")] public SortedSet<string> Flags = new SortedSet<string>(StringComparer.Ordinal);
        [JsonProperty("seed")] public int Seed;
        [JsonProperty("floor")] public string Floor;
        [JsonProperty("twistSlot")] public int TwistSlot = -1;
        /// <summary>
        /// Trust starts mid-range; AdjustTrust keeps it within 0..10 and Validate reports anything
        /// outside.
        /// </summary>
        [JsonProperty("trustEgide")] public int TrustEgide = 5;
        [JsonProperty("trustEcho")] public int TrustEcho = 5;
        [JsonProperty("videosSeen")] public SortedSet<string> VideosSeen = new SortedSet<string>(StringComparer.Ordinal);
        [JsonProperty("dossier")] public SortedSet<string> Dossier = new SortedSet<string>(StringComparer.Ordinal);
        [JsonProperty("timeline")] public Dictionary<string, string> Placements = new Dictionary<string, string>(StringComparer.Ordinal);
        [JsonProperty("notebook")] public Notebook Notebook = new Notebook();
        [JsonProperty("ending")] public string EndingReached;
        [JsonProperty("ngplus")] public bool NgPlus;
        /// <summary>
        /// -1 means the root console has not been used yet: both Ending overloads throw while it is
        /// negative, and Validate accepts only -1..3.
        /// </summary>
        [JsonProperty("root")] public int Root = -1;
        [JsonProperty("memory")] public Dictionary<string, int> Memory = new Dictionary<string, int>(StringComparer.Ordinal);
        [JsonProperty("traps")] public List<TrapRecord> Traps = new List<TrapRecord>();
        /// <summary>Snapshot de l'étage en cours, effacé au passage à l'étage suivant.</summary>
        [JsonProperty("chapter")] public int[] ChapterSnapshot;
        /// <summary>Chroniques par étage, restituées dans l'ordre des événements.</summary>
        [JsonProperty("chronicles")] public Dictionary<string, List<ChronicleEvent>> Chronicles = new Dictionary<string, List<ChronicleEvent>>();
        /// <summary>Statistiques par étage terminé.</summary>
        [JsonProperty("floorStats")] public Dictionary<string, FloorStats> FloorStats = new Dictionary<string, FloorStats>();
        /// <summary>Synthèses découvertes; union additive.</summary>
        [JsonProperty("syntheses")] public List<string> Syntheses = new List<string>();
        [JsonProperty("echoUnbridled")] public bool EchoUnbridled;
        /// <summary>Nombre de délégations comptées.</summary>
        [JsonProperty("delegations")] public int Delegations;
        /// <summary>Difficulté de la partie; Abyssal ne se change plus.</summary>
        [JsonProperty("difficulty")] public Difficulty Difficulty = Difficulty.Standard;
        /// <summary>Défis achevés dans cette partie.</summary>
        [JsonProperty("challenges")] public List<string> Challenges = new List<string>();
        /// <summary>Défaites par section dans la partie courante.</summary>
        [JsonProperty("retries")] public SectionRetries Retries = new SectionRetries();
        /// <summary>Clé de défi quotidien; vide pour une partie normale.</summary>
        [JsonProperty("daily")] public string Daily;
        /// <summary>
        /// Null and empty both count as a normal game.
        /// </summary>
        public bool IsDaily => !string.IsNullOrEmpty(Daily);
        /// <summary>Registre des documents de l'archive.</summary>
        [JsonProperty("documents")] public List<DocumentRecord> Documents = new List<DocumentRecord>();
        /// <summary>Tenue choisie par étage.</summary>
        [JsonProperty("loadouts")] public Dictionary<string, string> Loadouts = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Floor is null when the campaign lists no floors.
        /// </summary>
        public static CampaignState New(Campaign campaign, int seed)
        {
            return new CampaignState { Seed = seed, Floor = campaign.Data.FloorOrder.FirstOrDefault() };
        }

        /// <summary>
        /// The delta is applied first and the sum is then clamped to 0..10: 8 + 5 gives 10, and 2 −
        /// 5 gives 0.
        /// </summary>
        public void AdjustTrust(bool egide, int delta)
        {
            if (egide)
                TrustEgide = Math.Max(0, Math.Min(10, TrustEgide + delta));
            else
                TrustEcho = Math.Max(0, Math.Min(10, TrustEcho + delta));
        }

        /// <summary>Étage suivant. Null après le dernier étage ou pour un étage inconnu.</summary>
        public string NextFloor(Campaign campaign)
        {
            var order = campaign.Data.FloorOrder;
            int i = order.IndexOf(Floor);
            // With order [A, B, C], floor B gives C while C or an unlisted floor gives null.
            return i < 0 || i + 1 >= order.Count ? null : order[i + 1];
        }

        /// <summary>True si l'étage suivant est chargé, false si la campagne est finie.</summary>
        public bool Advance(Campaign campaign)
        {
            string next = NextFloor(campaign);
            if (next == null) return false;
            Floor = next;
            ChapterSnapshot = null; // le retry repart du début de l'étage
            return true;
        }

        /// <summary>Marque une vidéo vue. Retourne true si elle n'avait pas encore été vue.</summary>
        public bool MarkSeen(CampaignData data, string video)
        {
            // A null or empty id changes nothing, not even the notebook.
            if (string.IsNullOrEmpty(video)) return false;
            bool added = VideosSeen.Add(video);
            // Only videos flagged Dossier in the data join the dossier; with null data or an
            // unknown id, the video is still recorded with a null floor and room.
            if (data != null && data.Videos.Any(v => v.Id == video && v.Dossier)) Dossier.Add(video);
            var def = data != null ? data.Videos.FirstOrDefault(v => v.Id == video) : null;
            // The notebook is updated on every call, even for a video already seen; the return
            // value reflects VideosSeen only.
            Notebook.Add(video, def != null ? def.Floor : null, def != null ? def.Room : null, false);
            Notebook.MarkSeen(video);
            return added;
        }

        /// <summary>Pose une vidéo dans une case, ou retire (slot=null).</summary>
        public void Place(Timeline timeline, string video, string slot)
        {
            // Removal skips the timeline check; removing a video that was never placed does
            // nothing.
            if (slot == null) { Placements.Remove(video); return; }
            if (!timeline.Slots.Contains(slot))
                throw new ArgumentException("case inconnue " + slot, nameof(slot));
            // Keyed by video: placing again moves the video, and several videos may share one
            // slot.
            Placements[video] = slot;
        }

        /// <summary>Piège déclenché ou évité dans un étage — première trace gagne.</summary>
        public void RecordTrap(string floor, string id, bool sprung, string witness)
        {
            // A repeated floor and id pair is ignored, so a later outcome never overwrites the
            // first.
            if (Traps.Any(t => t.Floor == floor && t.Id == id)) return;
            Traps.Add(new TrapRecord { Floor = floor, Id = id, Sprung = sprung, Witness = witness });
        }

        /// <summary>Conserve les preuves retenues d'un étage terminé.</summary>
        public void SaveChronicle(string floor, Chronicle chronicle)
        {
            if (string.IsNullOrEmpty(floor))
                throw new ArgumentException("L'identifiant d'étage est vide.", nameof(floor));
            if (chronicle == null) throw new ArgumentNullException(nameof(chronicle));
            // Only Chronicle.Selected is kept, at most MaxShown events, and it replaces any
            // earlier chronicle for this floor.
            Chronicles[floor] = chronicle.Selected().ToList();
        }

        /// <summary>Conserve les statistiques finales d'un étage terminé.</summary>
        public void SaveFloorStats(string floor, FloorStats stats)
        {
            if (string.IsNullOrEmpty(floor))
                throw new ArgumentException("L'identifiant d'étage est vide.", nameof(floor));
            if (stats == null) throw new ArgumentNullException(nameof(stats));
            // Replaces earlier stats for the floor; the instance itself is stored, so later
            // changes to it show here.
            FloorStats[floor] = stats;
        }

        /// <summary>Ajoute les synthèses obtenues; retourne le nombre de nouvelles.</summary>
        public int RecordSyntheses(IEnumerable<string> ids)
        {
            if (ids == null) return 0;
            int added = 0;
            // Earlier additions count for the Contains check, so a duplicate inside ids is added
            // and counted once.
            foreach (var id in ids)
                if (!string.IsNullOrEmpty(id) && !Syntheses.Contains(id))
                {
                    Syntheses.Add(id); added++;
                }
            return added;
        }

        /// <summary>Abyssal est définitif dans une partie.</summary>
        public bool CanChangeDifficulty => Difficulty != Difficulty.Abyssal;

        public bool ChangeDifficulty(Difficulty d)
        {
            // Abyssal can never be chosen here, and once it is set every change is refused.
            // Choosing the current difficulty still returns true.
            if (!CanChangeDifficulty || d == Difficulty.Abyssal) return false;
            Difficulty = d;
            return true;
        }

        /// <summary>La fin de la saison, déterminée par la console et le dossier final.</summary>
        public Ending Ending(Timeline timeline)
        {
            if (Root < 0) throw new InvalidOperationException("la console racine de N−1 n'a pas encore été utilisée");
            // Only well-placed dossier videos count here; the overload without a timeline counts
            // the whole dossier.
            return Endings.Resolve(Endings.FromVariable(Root), timeline.DossierWellPlaced(Placements, Dossier));
        }

        /// <summary>Variante sans frise : compte tout le dossier.</summary>
        public Ending Ending()
        {
            if (Root < 0) throw new InvalidOperationException("la console racine de N−1 n'a pas encore été utilisée");
            return Endings.Resolve(Endings.FromVariable(Root), Dossier.Count);
        }

        /// <summary>Refuse toute sauvegarde dont les références ne correspondent pas aux données chargées.</summary>
        public List<string> Validate(CampaignData campaign)
        {
            var errors = new List<string>();
            if (campaign == null) throw new ArgumentNullException(nameof(campaign));
            if (TrustEgide < 0 || TrustEgide > 10) errors.Add("confiance ÉGIDE hors limites");
            if (TrustEcho < 0 || TrustEcho > 10) errors.Add("confiance ÉCHO hors limites");
            if (Root < -1 || Root > 3) errors.Add("racine invalide");
            // A null floor passes; only trust, root, floor and video ids are checked.
            if (Floor != null && !campaign.FloorOrder.Contains(Floor)) errors.Add("étage inconnu " + Floor);
            foreach (var video in VideosSeen)
                if (!campaign.Videos.Any(v => v.Id == video)) errors.Add("vidéo inconnue " + video);
            foreach (var dossier in Dossier)
                if (!campaign.Videos.Any(v => v.Id == dossier)) errors.Add("vidéo inconnue " + dossier);
            // Problems are collected, not thrown; an empty list means the save matches the data.
            return errors;
        }

        public bool Unlock(string id)
        {
            // Challenges is a List, so this check alone keeps it free of duplicates.
            if (string.IsNullOrEmpty(id) || Challenges.Contains(id)) return false;
            Challenges.Add(id);
            return true;
        }

        public void MarkDelegation() => Delegations++;

        public CampaignState Clone()
        {
            // A deep copy through JSON, so it also passes FromJson's null repair and version
            // check.
            return FromJson(ToJson());
        }

        public string Summary()
        {
            // Hyphens become minus signs for display only; Floor is unchanged.
            string floor = Floor == null ? "?" : Floor.Replace("-", "−");
            return $"{floor} · dossier {Dossier.Count} · vidéos {VideosSeen.Count}";
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static CampaignState FromJson(string json)
        {
            // Empty text or a JSON null gives no object and is reported as an empty save.
            var s = JsonConvert.DeserializeObject<CampaignState>(json)
                ?? throw new ContentException("sauvegarde vide");
            // An explicit null in the JSON overwrites the field initializers, so these collections
            // are rebuilt empty.
            if (s.Notebook == null) s.Notebook = new Notebook();
            if (s.Chronicles == null) s.Chronicles = new Dictionary<string, List<ChronicleEvent>>();
            if (s.FloorStats == null) s.FloorStats = new Dictionary<string, FloorStats>();
            if (s.Syntheses == null) s.Syntheses = new List<string>();
            if (s.Challenges == null) s.Challenges = new List<string>();
            if (s.Retries == null) s.Retries = new SectionRetries();
            // Checked after the repairs; saves of this version or older load as they are.
            if (s.Version > SaveVersion)
                throw new ContentException($"sauvegarde de version {s.Version}, plus récente que le jeu ({SaveVersion})");
            return s;
        }
    }
}
