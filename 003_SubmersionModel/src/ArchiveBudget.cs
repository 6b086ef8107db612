/*
 * Checks the byte size of each archive file, keyed by video id, against a per-file ceiling and a
 * total budget, and returns French problem messages. It first maps each campaign video id to its
 * type. The final clip variants of Epilogue then take the type of V-S-01, and Egide clips are
 * marked rare so they get 16 MiB instead of 8 MiB. Files are visited in ordinal key order, so the
 * problem list comes out in the same order for the same input.
 */
using System;

namespace Submersion.Model
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>Budget de l'archive.</summary>
    public static class ArchiveBudget
    {
        /// <summary>
        /// A binary megabyte of 1,048,576 bytes, so 8 * Megabyte is 8,388,608 bytes.
        /// </summary>
        public const long Megabyte = 1024 * 1024;

        /// <summary>Plafond d'une vidéo standard.</summary>
        public const long MaxFileBytes = 8 * Megabyte;

        /// <summary>Plafond d'une vidéo marquée rare.</summary>
        public const long MaxRareFileBytes = 16 * Megabyte;

        /// <summary>Plafond total de l'archive.</summary>
        public const long MaxTotalBytes = 600 * Megabyte;

        /// <summary>Problèmes de taille de l'archive ; liste vide si valide. Les variantes finales
        /// d'Épilogue prennent le type de V-S-01, les vidéos d'Égide sont rares.</summary>
        public static List<string> Check(IReadOnlyDictionary<string, long> sizes, CampaignData campaign)
        {
            if (sizes == null)
            {
                throw new ArgumentNullException(nameof(sizes));
            }
            if (campaign == null)
            {
                throw new ArgumentNullException(nameof(campaign));
            }

            var types = new System.Collections.Generic.Dictionary<string, string>();
            foreach (VideoData video in campaign.Videos)
            {
                if (video != null && video.Id != null)
                {
                    types[video.Id] = video.Type;
                }
            }
            // The variants get a type only when V-S-01 is a campaign video; otherwise any variant
            // found in the sizes is reported as unknown.
            if (types.TryGetValue("V-S-01", out string finalType))
            {
                foreach (string variant in Epilogue.FinalClipVariants)
                {
                    types[variant] = finalType;
                }
            }
            // This runs last, so "rare" overrides any type set earlier for these clips.
            foreach (string clip in NgPlusRules.EgideClips(campaign))
            {
                types[clip] = "rare";
            }

            var problems = new System.Collections.Generic.List<string>();
            long total = 0;
            // Ordinal sorting makes the order of the messages independent of how the dictionary
            // enumerates.
            foreach (KeyValuePair<string, long> file in sizes.OrderBy(kv => kv.Key, System.StringComparer.Ordinal))
            {
                // The size is added before the unknown-video check, so unknown files still count
                // toward the total.
                total += file.Value;
                if (!types.TryGetValue(file.Key, out string type))
                {
                    problems.Add(file.Key + " : vidéo inconnue de la campagne");
                    continue;
                }
                // The test is strictly greater, so a standard file of exactly 8 MiB passes. A 10
                // MiB rare clip passes, while a 10 MiB standard one gets "10,0 Mo, plafond 8 Mo".
                long max = type == "rare" ? MaxRareFileBytes : MaxFileBytes;
                if (file.Value > max)
                {
                    problems.Add($"{file.Key} : {Mo(file.Value)} Mo, plafond {max / Megabyte} Mo");
                }
            }
            // The total is checked once, after every file, so its message is always last.
            if (total > MaxTotalBytes)
            {
                problems.Add($"total : {Mo(total)} Mo, budget {MaxTotalBytes / Megabyte} Mo");
            }
            return problems;
        }

        private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

        private static string Mo(long bytes)
        {
            // 12,582,912 bytes gives 12.0, which is written "12,0" with the French decimal comma.
            return (bytes / (double)Megabyte).ToString("0.0", French);
        }
    }
}
