using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>The full run: the puzzles, the picture rules and the floors.</summary>
    public sealed class Campaign
    {
        public CampaignData Data;
        public List<FloorData> Floors = new List<FloorData>();
        public Dictionary<string, PuzzleData> Puzzles = new Dictionary<string, PuzzleData>();
        public Dictionary<string, FloorSolution> Solutions = new Dictionary<string, FloorSolution>();
        public Dictionary<string, ItemData> Items = new Dictionary<string, ItemData>();
        /// <summary>
        /// Returns null when no loaded floor has that id.
        /// </summary>
        public FloorData Floor(string id) => Floors.Find(f => f.Id == id);
    }

    /// <summary>
    /// A short digest of the content files, so results recorded under one
    /// set of rules are never compared against another.
    /// </summary>
    public static class ContentFingerprint
    {
        /// <summary>
        /// Content digest over (relative path, file bytes) pairs.
        /// </summary>
        public static string Compute(IEnumerable<(string path, byte[] bytes)> files)
        {
            // Fails early on a null sequence.
            if (files == null) throw new System.ArgumentNullException(nameof(files));
            // Copied once, so the caller's sequence is enumerated a single time and never
            // reordered.
            var sorted = files.ToArray();
            // Ordinal comparison keeps the order independent of the current culture.
            System.Array.Sort(sorted, (a, b) => string.Compare(a.path, b.path, System.StringComparison.Ordinal));
            using (SHA256 sha = SHA256.Create())
            using (var concat = new MemoryStream())
            {
                foreach (var (path, bytes) in sorted)
                {
                    // Each entry is the path, a zero byte, the 8-byte length, then the content.
                    // The length prefix keeps file boundaries fixed, so moving bytes between
                    // adjacent files changes the digest.
                    byte[] name = Encoding.UTF8.GetBytes(Normalize(path));
                    byte[] length = System.BitConverter.GetBytes((long)bytes.Length);
                    concat.Write(name, 0, name.Length);
                    concat.WriteByte(0);
                    concat.Write(length, 0, length.Length);
                    concat.Write(bytes, 0, bytes.Length);
                }
                // Only the first 16 hex characters (8 bytes) of the SHA-256 digest are kept, in
                // lowercase.
                return System.BitConverter.ToString(sha.ComputeHash(concat.ToArray())).Replace("-", "").ToLowerInvariant().Substring(0, 16);
            }
        }

        /// <summary>The digest of every content file in a directory. Ordinal
        /// ordering and backslash normalisation keep it the same on every OS.</summary>
        public static string OfDirectory(string directory)
            => Compute(Directory.GetFiles(directory, "*.json", SearchOption.AllDirectories)
                .Select(full => (Path.GetRelativePath(directory, full), File.ReadAllBytes(full))));

        /// <summary>
        /// Backslashes become slashes, so a relative path hashes the same whichever separator the
        /// OS produced.
        /// </summary>
        static string Normalize(string path) => path.Replace('\\', '/');
    }
}
