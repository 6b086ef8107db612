using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Submersion.Lanceur
{
    /// <summary>
    /// BlobSize is the download size, which can differ from Size, the size written to disk.
    /// </summary>
    public sealed class FileEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
        public string Blob;
        public long BlobSize;
    }

    public sealed class Release
    {
        public string Version;
        public string Date;
        public readonly List<FileEntry> Files = new List<FileEntry>();
        public FileEntry Launcher;
    }

    public sealed class StateEntry
    {
        public long Size;
        public long Ticks;
        public string Sha256;
    }

    public sealed class UpdatePlan
    {
        public Release Release;
        public readonly List<FileEntry> Download = new List<FileEntry>();
        public readonly List<string> Delete = new List<string>();
        /// <summary>
        /// Keys ignore case, like Windows paths.
        /// </summary>
        public readonly Dictionary<string, StateEntry> Verified = new Dictionary<string, StateEntry>(System.StringComparer.OrdinalIgnoreCase);
        public bool FirstInstall;
        /// <summary>
        /// Entries sharing a Sha256 are downloaded once. Two files with the same hash and BlobSize
        /// 10 count 10 here, while WrittenBytes counts both Sizes.
        /// </summary>
        public long DownloadBytes { get { return Download.GroupBy(f => f.Sha256).Sum(g => g.First().BlobSize); } }
        public long WrittenBytes { get { return Download.Sum(f => f.Size); } }
        /// <summary>
        /// Up to date means there is nothing to download and nothing to delete.
        /// </summary>
        public bool UpToDate { get { return Download.Count == 0 && Delete.Count == 0; } }
    }

    /// <summary>
    /// Describe shows this message to the user as it is.
    /// </summary>
    public sealed class UpdaterException : Exception
    {
        public UpdaterException(string message) : base(message) { }
    }
}
