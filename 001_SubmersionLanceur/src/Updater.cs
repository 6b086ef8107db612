/*
 * Compares the release list fetched from the server with the game folder and a saved state, and
 * builds an UpdatePlan of files to download and delete. Plan must come before CheckDiskSpace and
 * ApplyAsync, which both read the plan it returns. The state records the version and each file's
 * size, write time and hash, so later checks can skip rehashing unchanged files. Each download
 * goes through temporary files and is checked against its size and SHA-256 before anything in the
 * game folder is overwritten. The launcher can also replace its own executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Submersion.Lanceur
{
    /// <summary>
    /// One step of a check, shown as the status text and the progress bar (Done of Total).
    /// </summary>
    public sealed class Step
    {
        public string Text;
        public long Done;
        /// <summary>
        /// A zero Total means there is no fraction to show, and the window then draws an empty bar.
        /// </summary>
        public long Total;
    }

    /// <summary>
    /// Brings the game folder up to date with the release published on the server. The server
    /// serves the release list at "release.json" and each blob, gzip-compressed, at
    /// "blobs/" + its name. A state file in the game folder keeps the installed version and a
    /// StateEntry for each installed file.
    /// </summary>
    public sealed class Updater
    {
        private const string StateFile = "lanceur-etat.json";
        private const string GameExe = "Submersion.exe";
        /// <summary>
        /// A single client shared by every Updater and reused for all requests.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Always ends with a slash.
        /// </summary>
        public readonly string Server;
        public readonly string GameDir;
        /// <summary>
        /// Receives the warnings that do not stop a check.
        /// </summary>
        public Action<string> Log = line => { };

        public Updater(string server, string root)
        {
            // Request paths are appended to Server by plain concatenation, so the slash must
            // already be there.
            Server = server.EndsWith("/") ? server : server + "/";
            // A relative root is resolved against the current directory.
            GameDir = Path.GetFullPath(root);
        }

        public static string SelfPath { get { return typeof(Updater).Assembly.Location; } }
        public string GameExePath { get { return Path.Combine(GameDir, GameExe); } }
        /// <summary>
        /// The version of the last complete install or update, null when there is none.
        /// </summary>
        public string InstalledVersion { get { return LoadState().Version; } }
        /// <summary>
        /// Needs both a recorded version and the game executable. With the executable deleted the
        /// game counts as not installed, even though the state file remains.
        /// </summary>
        public bool Installed { get { return InstalledVersion != null && File.Exists(GameExePath); } }

        public async Task<Release> FetchAsync(CancellationToken token)
        {
            using (var response = await Http.GetAsync(Server + "release.json", token))
            {
                response.EnsureSuccessStatusCode();
                return new JavaScriptSerializer().Deserialize<Release>(await response.Content.ReadAsStringAsync());
            }
        }

        public bool LauncherOutdated(Release release)
        {
            // A release without a Launcher entry never makes the launcher outdated.
            return release.Launcher != null && !SameHash(Hash(SelfPath), release.Launcher.Sha256);
        }

        /// <summary>
        /// A running program can be renamed but not overwritten, so the old launcher is moved
        /// aside and the next start removes it.
        /// </summary>
        public async Task UpdateSelfAsync(FileEntry launcher, CancellationToken token)
        {
            // The new launcher is downloaded and verified before the running one is touched.
            var data = await DownloadAsync(launcher, token, null);
            try
            {
                // Removes any earlier ".old" first, because Move fails when the destination
                // exists.
                File.Delete(SelfPath + ".old");
                File.Move(SelfPath, SelfPath + ".old");
                File.Copy(data, SelfPath);
            }
            finally
            {
                // The temporary copy is removed whether or not the replacement succeeded.
                File.Delete(data);
            }
        }

        public static void CleanAfterSelfUpdate()
        {
            // The old launcher may still be closing. A later start removes it then.
            try { File.Delete(SelfPath + ".old"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public UpdatePlan Plan(Release release, bool verifyAll, IProgress<Step> progress, CancellationToken token)
        {
            var state = LoadState();
            var plan = new UpdatePlan { Release = release, FirstInstall = state.Version == null };
            // Case-insensitive, like the state dictionary, so paths that differ only in case count
            // as the same file.
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var f in release.Files)
            {
                token.ThrowIfCancellationRequested();
                // Reported before the file is added, so the loop shows 0 up to n-1. The report
                // after the loop shows n of n.
                Report(progress, "Vérification des fichiers…", listed.Count, release.Files.Count);
                listed.Add(f.Path);

                var file = new FileInfo(FullPath(f.Path));
                // A missing file or one with the wrong size is downloaded without being hashed.
                if (!file.Exists || file.Length != f.Size)
                {
                    plan.Download.Add(f);
                    continue;
                }

                // A file whose size and write time match its state entry is not hashed again,
                // unless every file is verified.
                StateEntry known;
                var recorded = state.Files.TryGetValue(f.Path, out known);
                var ticks = file.LastWriteTimeUtc.Ticks;
                // For example, a 1000-byte file whose state entry also says 1000 bytes with the
                // same ticks reuses the stored hash without reading the file. A changed time, a
                // missing entry or verifyAll forces a full hash.
                var sha = !verifyAll && recorded && known.Size == file.Length && known.Ticks == ticks ? known.Sha256 : Hash(file.FullName);

                if (SameHash(sha, f.Sha256))
                    plan.Verified[f.Path] = new StateEntry { Size = file.Length, Ticks = ticks, Sha256 = sha };
                else
                {
                    // A warning is logged only when the state once recorded this file with the
                    // release's hash. Such a file changed after install, rather than simply being
                    // out of date.
                    if (recorded && SameHash(known.Sha256, f.Sha256))
                        Log("Fichier endommagé : " + f.Path);
                    plan.Download.Add(f);
                }
            }

            // Installed files that the release no longer lists are deleted.
            foreach (var path in state.Files.Keys)
                if (!listed.Contains(path) && File.Exists(FullPath(path)))
                    plan.Delete.Add(path);

            Report(progress, "Vérification des fichiers…", listed.Count, release.Files.Count);
            // When nothing differs, saving here records the version and the freshly computed
            // hashes, so the next check can skip hashing.
            if (plan.UpToDate)
                SaveState(release.Version, plan.Verified);
            return plan;
        }

        public bool GameRunning()
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExePath)).Length > 0;
        }

        public void CheckDiskSpace(UpdatePlan plan)
        {
            // Compares the free space on the drive holding GameDir with the unpacked size of every
            // file to be written.
            var free = new DriveInfo(Path.GetPathRoot(GameDir)).AvailableFreeSpace;
            if (free < plan.WrittenBytes)
                throw new UpdaterException("Espace disque insuffisant : " + FormatBytes(plan.WrittenBytes) + " nécessaires, " + FormatBytes(free) + " libres.");
        }

        /// <summary>
        /// Downloads each blob once, writes it to every path that shares its Sha256, deletes the
        /// files the release dropped, then records the new version.
        /// </summary>
        public async Task ApplyAsync(UpdatePlan plan, IProgress<Step> progress, CancellationToken token, Action<FileEntry> onFileReceived)
        {
            var text = "Téléchargement de " + FormatBytes(plan.DownloadBytes) + "…";
            long done = 0;

            // One download per distinct content. For example, three paths sharing one hash cause
            // one download and three copies.
            foreach (var group in plan.Download.GroupBy(f => f.Sha256, StringComparer.OrdinalIgnoreCase))
            {
                // The lambda adds each chunk to done, which spans all groups, so the bar runs from
                // 0 to DownloadBytes over the whole update.
                var data = await DownloadAsync(group.First(), token, read => Report(progress, text, done += read, plan.DownloadBytes));
                try
                {
                    foreach (var f in group)
                    {
                        var target = FullPath(f.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(data, target, true);
                        // The write time is read after the copy, so the next Plan finds matching
                        // ticks and skips hashing this file.
                        plan.Verified[f.Path] = new StateEntry { Size = f.Size, Ticks = File.GetLastWriteTimeUtc(target).Ticks, Sha256 = f.Sha256 };
                        if (onFileReceived != null) onFileReceived(f);
                    }
                }
                finally
                {
                    File.Delete(data);
                }
            }

            // Deletions happen only after every download succeeded. If a download fails, nothing
            // is deleted and the state is not saved, so the next check plans the remaining work
            // again.
            foreach (var path in plan.Delete)
                File.Delete(FullPath(path));
            // The new version is recorded last, only after every file is in place.
            SaveState(plan.Release.Version, plan.Verified);
        }

        /// <summary>
        /// Formats a byte count with French units, e.g. 1,5 Mo.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            var units = new[] { "o", "Ko", "Mo", "Go", "To" };
            double value = bytes;
            var unit = 0;
            // Divides by 1024 until the value is below 1024 or the largest unit is reached. For
            // example, 500 gives "500 o", and 2047 gives 1.999, which the "0.#" format rounds to
            // "2 Ko".
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.GetCultureInfo("fr-FR")) + " " + units[unit];
        }

        /// <summary>
        /// Downloads a blob (BlobSize bytes), unpacks it (Size bytes) into a temporary file and
        /// checks it against its Sha256 before anything is replaced. Returns the temporary file.
        /// </summary>
        private async Task<string> DownloadAsync(FileEntry entry, CancellationToken token, Action<long> received)
        {
            // Two random temporary names: one for the compressed blob as received and one for the
            // unpacked data.
            var blob = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                // The blob name is escaped as a single path segment. ResponseHeadersRead lets the
                // body be read in chunks as it arrives.
                using (var response = await Http.GetAsync(Server + "blobs/" + Uri.EscapeDataString(entry.Blob), HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(blob))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, token);
                            // Reports the compressed bytes of each chunk, matching BlobSize.
                            if (received != null) received(read);
                        }
                    }
                }

                // The whole blob is on disk before it is unpacked.
                using (var input = new GZipStream(File.OpenRead(blob), CompressionMode.Decompress))
                using (var output = File.Create(data))
                    input.CopyTo(output);

                // Both the unpacked size and the hash must match. A mismatch throws, and the catch
                // below removes the unpacked file.
                if (new FileInfo(data).Length != entry.Size || !SameHash(Hash(data), entry.Sha256))
                    throw new UpdaterException("Fichier reçu endommagé : " + entry.Path + ". Réessayez plus tard.");
                // From here the caller owns the returned file and must delete it, as ApplyAsync
                // and UpdateSelfAsync do in their finally blocks.
                return data;
            }
            catch
            {
                File.Delete(data);
                throw;
            }
            finally
            {
                // The compressed blob is removed on every path, success or failure.
                File.Delete(blob);
            }
        }

        private string FullPath(string path)
        {
            // Release paths use forward slashes. They are converted to the local separator before
            // being joined to GameDir.
            return Path.Combine(GameDir, path.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }

        private static bool SameHash(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static void Report(IProgress<Step> progress, string text, long done, long total)
        {
            if (progress != null) progress.Report(new Step { Text = text, Done = done, Total = total });
        }

        private sealed class State
        {
            public string Version;
            public Dictionary<string, StateEntry> Files;
        }

        private State LoadState()
        {
            var path = Path.Combine(GameDir, StateFile);
            // Without a state file the State is empty with a null Version, which Plan treats as a
            // first install.
            var state = File.Exists(path) ? new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(path)) : new State();
            // Rebuilt with a case-insensitive comparer so lookups by release path ignore case. A
            // null Files becomes empty.
            state.Files = new Dictionary<string, StateEntry>(state.Files ?? new Dictionary<string, StateEntry>(), StringComparer.OrdinalIgnoreCase);
            return state;
        }

        private void SaveState(string version, Dictionary<string, StateEntry> files)
        {
            // The game folder may not exist yet when the first state is saved.
            Directory.CreateDirectory(GameDir);
            File.WriteAllText(Path.Combine(GameDir, StateFile), new JavaScriptSerializer().Serialize(new State { Version = version, Files = files }));
        }
    }

    /// <summary>
    /// One file of a release. Path is relative with forward slashes, Size and Sha256 describe the
    /// unpacked content, and Blob and BlobSize describe the compressed file on the server.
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
        /// <summary>
        /// Null when the release offers no launcher, which disables self-update.
        /// </summary>
        public FileEntry Launcher;
    }

    /// <summary>
    /// What the state remembers about one file, so an unchanged size and write time can reuse
    /// Sha256.
    /// </summary>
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
        /// Files known to match the release, keyed case-insensitively. Plan fills it with checked
        /// files, ApplyAsync adds written ones, and it becomes the saved state.
        /// </summary>
        public readonly Dictionary<string, StateEntry> Verified = new Dictionary<string, StateEntry>(System.StringComparer.OrdinalIgnoreCase);
        public bool FirstInstall;
        /// <summary>
        /// Counts each distinct hash once by its compressed BlobSize. For example, two paths
        /// sharing a 300-byte blob add 300.
        /// </summary>
        public long DownloadBytes { get { return Download.GroupBy(f => f.Sha256).Sum(g => g.First().BlobSize); } }
        /// <summary>
        /// Sums the unpacked Size of every path, shared content included, because each path is
        /// written separately.
        /// </summary>
        public long WrittenBytes { get { return Download.Sum(f => f.Size); } }
        public bool UpToDate { get { return Download.Count == 0 && Delete.Count == 0; } }
    }

    /// <summary>
    /// Its message is meant for the user, and Describe shows it unchanged.
    /// </summary>
    public sealed class UpdaterException : Exception
    {
        public UpdaterException(string message) : base(message) { }
    }
}
