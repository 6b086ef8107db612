using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>
    /// Le carnet de l'investigatrice : d'un étage à l'autre, les images
    /// emportées demeurent, avec leur étage, leur pièce et leur état.
    /// </summary>
    public sealed class Notebook
    {
        /// <summary>
        /// Serialized under "entries". A deserialized null list is tolerated by every member below,
        /// and Add recreates it.
        /// </summary>
        [JsonProperty("entries")]
        public List<NotebookEntry> Entries = new List<NotebookEntry>();

        /// <summary>
        /// Linear scan using ordinal string equality that returns the first match, or null for a
        /// null or empty clip. Add keeps clips unique, so at most one entry matches.
        /// </summary>
        public NotebookEntry Find(string clip)
        {
            if (string.IsNullOrEmpty(clip) || Entries == null)
            {
                return null;
            }
            foreach (NotebookEntry e in Entries)
            {
                if (e != null && e.Clip == clip)
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// Une image emportée : une pièce, un étage d'origine. Une
        /// seule entrée par clip.
        /// </summary>
        /// <returns>false si la pièce y figurait déjà.</returns>
        public bool Add(string clip, string floor, string room,
                        bool corrupted)
        {
            return Add(clip, floor, room, corrupted, null);
        }

        /// <summary>
        /// Une image emportée, avec l'investigateur qui l'a ramenée :
        /// l'entrée dit qui l'a lue.
        /// </summary>
        public bool Add(string clip, string floor, string room,
                        bool corrupted, string foundBy)
        {
            if (string.IsNullOrEmpty(clip))
            {
                throw new ArgumentException("Clip manquant.", "clip");
            }
            if (Entries == null)
            {
                Entries = new List<NotebookEntry>();
            }
            // A duplicate clip is refused, not merged, so the first entry's floor, room and flags
            // stand.
            if (Find(clip) != null)
            {
                return false;
            }
            // Order is the 1-based position at insertion, so the third entry added gets 3. Nothing
            // here removes entries, so Order stays unique and increasing.
            Entries.Add(new NotebookEntry
            {
                Clip = clip,
                Floor = floor,
                Room = room,
                Flags = corrupted ? EntryFlags.Corrupted : 0,
                Order = Entries.Count + 1,
                FoundBy = foundBy
            });
            return true;
        }

        /// <summary>Image revue.</summary>
        public void MarkSeen(string clip)
        {
            AddFlag(clip, EntryFlags.Seen);
        }

        /// <summary>Image reçue.</summary>
        public void MarkDownloaded(string clip)
        {
            AddFlag(clip, EntryFlags.Downloaded);
        }

        /// <summary>
        /// Rétablit une carte corrompue. La corruption se lève,
        /// « rétablie » demeure.
        /// </summary>
        public bool Restore(string clip)
        {
            NotebookEntry e = Find(clip);
            // Only an entry that is currently corrupted can be restored. A missing clip or one
            // already restored returns false, and RestoreBudget then spends nothing.
            if (e == null
                || (e.Flags & EntryFlags.Corrupted) == 0)
            {
                return false;
            }
            // Corrupted is swapped for Restored in one step, so Corrupted|Seen becomes
            // Restored|Seen. Nothing here clears Restored, so a second call returns false.
            e.Flags = (e.Flags & ~EntryFlags.Corrupted) | EntryFlags.Restored;
            return true;
        }

        /// <summary>
        /// Counts entries holding every bit of flag, so with Seen|Downloaded both must be set. A
        /// flag of 0 counts every non-null entry.
        /// </summary>
        public int Count(EntryFlags flag)
        {
            return Entries == null ? 0 : Entries.Count(
                e => e != null && (e.Flags & flag) == flag);
        }

        /// <summary>Les images d'un étage, dans l'ordre où elles sont
        /// tombées.</summary>
        public IEnumerable<NotebookEntry> OnFloor(string floor)
        {
            if (Entries == null)
            {
                return Enumerable.Empty<NotebookEntry>();
            }
            // ToList makes a snapshot, so later Add calls do not change what the caller holds.
            return Entries.Where(e => e != null && e.Floor == floor)
                .OrderBy(e => e.Order).ToList();
        }

        /// <summary>Les images groupées par étage, dans l'ordre où elles
        /// tombent. <paramref name="floorOrder"/> fixe l'ordre des
        /// groupes ; les images d'un étage qui n'y figure pas se
        /// regroupent à la fin sous « ? ».
        /// </summary>
        public IReadOnlyList<(string Floor, IReadOnlyList<NotebookEntry>
            Entries)> ByFloor(IReadOnlyList<string> floorOrder)
        {
            if (floorOrder == null || Entries == null)
            {
                return new List<(string, IReadOnlyList<NotebookEntry>)>();
            }
            var groups = new List<(string, IReadOnlyList<NotebookEntry>)>();
            // Entries whose floor is absent from floorOrder, a null floor included, fall into the
            // trailing "?" group. A floor listed twice in floorOrder yields its group twice.
            var known = new HashSet<string>(floorOrder);
            foreach (string floor in floorOrder)
            {
                List<NotebookEntry> of = Entries.Where(
                    e => e != null && e.Floor == floor)
                    .OrderBy(e => e.Order).ToList();
                // A floor with no entries adds no empty group.
                if (of.Count > 0)
                {
                    groups.Add((floor, of));
                }
            }
            List<NotebookEntry> rest = Entries.Where(
                e => e != null && !known.Contains(e.Floor))
                .OrderBy(e => e.Order).ToList();
            if (rest.Count > 0)
            {
                groups.Add(("?", rest));
            }
            return groups;
        }

        private void AddFlag(string clip, EntryFlags flag)
        {
            NotebookEntry e = Find(clip);
            if (e != null)
            {
                e.Flags |= flag;
            }
        }

        /// <summary>
        /// Pour chaque question du catalogue, son état :
        /// <c>not_started</c> (rien au dossier qui s'y rapporte),
        /// <c>in_progress</c> (des pièces, pas toutes, ou un lien faux
        /// sur la frise), <c>complete</c> (toutes, liens justes).
        /// <paramref name="dossier"/> les clips au dossier, <paramref
        /// name="placements"/> le carnet du joueur (seuls les liens
        /// vérifiés comptent).
        /// </summary>
        public IReadOnlyList<InvestigationTrack> Investigation(
            InvestigationCatalog catalog, Timeline timeline,
            IEnumerable<string> dossier,
            IReadOnlyDictionary<string, string> placements)
        {
            if (catalog == null || timeline == null)
            {
                throw new ArgumentNullException();
            }
            // A null dossier counts as empty, so every question comes out Open.
            var held = new HashSet<string>(dossier ?? Array.Empty<string>());
            var tracks = new List<InvestigationTrack>();
            foreach (InvestigationQuestion q in catalog.Questions)
            {
                var known = q.Evidence.Where(held.Contains).ToList();
                // Resolved needs non-empty evidence, all of it held, and each clip placed
                // correctly on the timeline. A question with no evidence is always Open, and
                // with null placements nothing gets past Illuminated.
                bool solved = q.Evidence.Count > 0
                    && known.Count == q.Evidence.Count
                    && known.All(v =>
                        placements != null
                        && placements.TryGetValue(v, out string c)
                        && timeline.IsCorrect(v, c));
                tracks.Add(new InvestigationTrack(q,
                    solved ? InvestigationStatus.Resolved
                    : known.Count > 0 ? InvestigationStatus.Illuminated
                    : InvestigationStatus.Open, known));
            }
            return tracks;
        }
    }

    /// <summary>Une question de l'investigation (catalogue).</summary>
    public sealed class InvestigationQuestion
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("text")] public string Text;
        [JsonProperty("evidence")] public List<string> Evidence
            = new List<string>();
    }

    /// <summary>Où en est une question, au dossier.</summary>
    public sealed class InvestigationTrack
    {
        public string Id { get; }
        public string Text { get; }
        public InvestigationStatus Status { get; }
        /// <summary>Les clips de la question déjà au dossier.</summary>
        public IReadOnlyList<string> KnownEvidence { get; }

        public InvestigationTrack(InvestigationQuestion q,
                                  InvestigationStatus status,
                                  List<string> known)
        {
            Id = q.Id;
            Text = q.Text;
            Status = status;
            KnownEvidence = known;
        }
    }

    /// <summary>Le catalogue des questions (investigation.json).</summary>
    public sealed class InvestigationCatalog
    {
        [JsonProperty("questions")]
        public List<InvestigationQuestion> Questions
            = new List<InvestigationQuestion>();

        /// <summary>
        /// Throws if the file is missing or malformed, and returns null if the file holds a JSON
        /// null.
        /// </summary>
        public static InvestigationCatalog Load(string directory)
        {
            return JsonConvert.DeserializeObject<InvestigationCatalog>(
                File.ReadAllText(
                    System.IO.Path.Combine(directory,
                                           "investigation.json")));
        }

        /// <summary>Contrôle le catalogue : ids uniques, textes connus,
        /// clips distincts et tous au dossier.
        /// Retourne les erreurs (vide = valide).</summary>
        public List<string> Validate(CampaignData campaign,
            IReadOnlyDictionary<string, string> texts)
        {
            var errors = new List<string>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var dossier = new HashSet<string>(
                campaign.Videos.Where(v => v.Dossier).Select(v => v.Id));
            foreach (InvestigationQuestion q in Questions)
            {
                // An empty id and a repeated id give the same message. One question can add up to
                // three errors.
                if (string.IsNullOrEmpty(q.Id) || !ids.Add(q.Id))
                {
                    errors.Add("invalid question id");
                }
                // Text is a key into texts, not the displayed string.
                if (q.Text == null || !texts.ContainsKey(q.Text))
                {
                    errors.Add("missing question text");
                }
                // Evidence must be non-empty and free of repeats, and each clip must be a campaign
                // video marked Dossier.
                if (q.Evidence.Count == 0
                    || q.Evidence.Distinct().Count() != q.Evidence.Count
                    || q.Evidence.Any(v => !dossier.Contains(v)))
                {
                    errors.Add("invalid dossier evidence");
                }
            }
            return errors;
        }
    }
}
