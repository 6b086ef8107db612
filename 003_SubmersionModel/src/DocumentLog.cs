using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>One document the party has read.</summary>
    public sealed class DocumentRecord
    {
        [JsonProperty("floor")] public string Floor;
        [JsonProperty("key")] public string Key;
        [JsonProperty("title")] public string Title;
        [JsonProperty("text")] public string Text;
        [JsonProperty("by")] public string By;
    }

    /// <summary>
    /// The documents the run has read, with who read them. Pure and static on top of data.
    /// </summary>
    public static class DocumentLog
    {
        /// <summary>A document's text is cut to this length when it is filed.</summary>
        public const int MaxLength = 1200;

        /// <summary>
        /// Files a document once per section and key. Reports whether it was new.
        /// </summary>
        public static bool Record(CampaignState state, string floor, string key, string title, string text, string by = null)
        {
            // Bad input files nothing and answers false instead of throwing.
            if (state == null || string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(key)) return false;
            // Entries are deduplicated by section and key alone. A second reading by someone else,
            // or with other text, is dropped and the first reader is kept.
            if (state.Documents.Any(d => d.Floor == floor && d.Key == key)) return false;
            text = text ?? "";
            // A 1500-character text keeps its first 1200 characters plus an ellipsis, 1201 in all.
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength) + "…";
            // An empty title falls back to the key.
            state.Documents.Add(new DocumentRecord
            {
                Floor = floor,
                Key = key,
                Title = string.IsNullOrEmpty(title) ? key : title,
                Text = text,
                By = by
            });
            return true;
        }

        /// <summary>The whole file, ready to lay out. Pure.</summary>
        public static List<string> Lines(CampaignState state, IEnumerable<string> floorOrder)
        {
            var lines = new List<string>();
            if (state == null || state.Documents.Count == 0)
            {
                lines.Add("Aucun document lu pour l'instant.");
                return lines;
            }
            var order = (floorOrder ?? Enumerable.Empty<string>()).ToList();
            // Sections named in floorOrder come in that order, and the rest follow sorted by name.
            // Within a section, documents keep the order they were filed in.
            foreach (var group in state.Documents
                .GroupBy(d => d.Floor)
                .OrderBy(g => { var i = order.IndexOf(g.Key); return i >= 0 ? i : int.MaxValue; })
                .ThenBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("— " + group.Key + " —");
                foreach (var record in group)
                {
                    lines.Add("• " + record.Title + (string.IsNullOrEmpty(record.By) ? "" : "  · lu par " + record.By));
                    lines.Add(record.Text);
                    // A blank line closes each document.
                    lines.Add("");
                }
            }
            return lines;
        }
    }
}
