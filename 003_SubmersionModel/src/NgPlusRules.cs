using System;
using System.Collections.Generic;
using System.Linq;

namespace Submersion.Model
{
    /// <summary>
    /// New game plus: the run plays at abyssal difficulty, documents may read a new-game-plus
    /// variant and an archive's clip may be an egide variant (<c>V-N1-02-egide</c>).
    /// Pure and static: the catalogue it reads is the caller's.
    /// </summary>
    public static class NgPlusRules
    {
        /// <summary>The suffix a new-game-plus document variant carries after its key.</summary>
        public const string Suffix = ".ngplus";

        /// <summary>The extra incidents of a new-game-plus run.</summary>
        public const int ExtraIncidents = 1;

        /// <summary>The rare documents shown to a new-game-plus run.</summary>
        public const int RareDocuments = 8;

        /// <summary>The suffix an egide variant clip carries after its catalogue id.</summary>
        public const string EgideSuffix = "-egide";

        /// <summary>Whether the profile has new game plus available.</summary>
        public static bool Available(PlayerProfile profile)
        {
            return profile != null && profile.NgPlus;
        }

        /// <summary>The surface's replay clip: the egide variant of the final clip.</summary>
        public static string SurfaceClip => Epilogue.FinalClip + EgideSuffix;

        /// <summary>
        /// An archive's clip for a run: the plain id, or under new game plus the egide variant when
        /// one is published. Whether a clip is published is the caller's catalogue fact, handed in
        /// as the predicate; the final clip and ids already varied are never rewritten.
        /// </summary>
        public static string ArchiveClip(string clip, bool ngPlus, Func<string, bool> exists)
        {
            // Any id starting with the final clip, its variants included, stays as it is. So does
            // any id that is already an egide variant. Without a predicate the plain id is
            // returned.
            if (!ngPlus || string.IsNullOrEmpty(clip) || clip.StartsWith(Epilogue.FinalClip, StringComparison.Ordinal)
                || clip.EndsWith(EgideSuffix, StringComparison.Ordinal) || exists == null)
            {
                return clip;
            }

            // For example, "V-N1-02" becomes "V-N1-02-egide" only when the predicate reports that
            // id.
            var variant = clip + EgideSuffix;
            return exists(variant) ? variant : clip;
        }

        /// <summary>The egide variants the rule set expects, for the campaign's completeness check: one per rare archive.</summary>
        public static IEnumerable<string> EgideClips(CampaignData campaign)
        {
            // Only videos typed exactly "rare" with an id count, and null entries are skipped.
            return campaign == null
                ? Enumerable.Empty<string>()
                : campaign.Videos.Where(v => v?.Type == "rare" && v.Id != null).Select(v => v.Id + EgideSuffix);
        }

        /// <summary>The difficulty a run plays at: whatever the player picked, abyssal under new game plus.</summary>
        public static Difficulty DifficultyFor(Difficulty chosen, bool ngPlus)
        {
            // Under new game plus the player's choice is ignored.
            return ngPlus ? Difficulty.Abyssal : chosen;
        }

        /// <summary>The document variant a new-game-plus run reads, falling back to the base key when none is published.</summary>
        public static string DocumentKey(string key, bool ngPlus, IReadOnlyDictionary<string, string> texts)
        {
            // For example, "note.a" reads "note.a.ngplus" when the map holds it, and otherwise
            // stays "note.a". A null key comes back null.
            return ngPlus && key != null && texts != null && texts.ContainsKey(key + Suffix) ? key + Suffix : key;
        }

        /// <summary>The variant keys a text map publishes, in key order, for the completeness check.</summary>
        public static List<string> Variants(IReadOnlyDictionary<string, string> texts)
        {
            // Ordinal ordering keeps the list the same whatever the culture.
            return texts == null
                ? new List<string>()
                : new List<string>(texts.Keys.Where(k => k.EndsWith(Suffix, StringComparison.Ordinal)).OrderBy(k => k, StringComparer.Ordinal));
        }
    }
}
