/*
 * Tests the launcher end to end as separate processes: a release server, built as a separate dll,
 * serves a temporary published folder on a free loopback port, and the launcher installs it into a
 * game folder, either in console mode or in its window on a private Xvfb display driven with
 * xdotool. Each test gets its own temporary folder, seeded with three files by the constructor,
 * and every started process is tracked so Dispose can kill it before the folder is deleted. Serve,
 * or an explicit port, must come before Run or OpenWindow because Url is built from the port.
 * Downloads are counted from the server's GET /blobs/ log lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Submersion.Lanceur.Tests
{
    /// <summary>
    /// Runs the launcher as a user does: the release server stand-in publishes a temporary folder,
    /// then `mono SubmersionLanceur.exe --console --serveur ... --dossier ...` installs it into
    /// another one. The window runs on an Xvfb display of its own, driven with xdotool.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        private static readonly string Launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SubmersionLanceur.exe");
        /// <summary>
        /// The server's path comes from the test assembly's ReleaseServer metadata; Single throws
        /// when the type initialises if that entry is missing or repeated.
        /// </summary>
        private static readonly string ServerDll = typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ReleaseServer").Value;

        /// <summary>
        /// A fresh folder for each test instance, so tests never share published or installed
        /// files.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "lanceur-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every process started, in order, so Dispose can stop them all, including servers that
        /// Serve already replaced.
        /// </summary>
        private readonly List<Running> started = new List<Running>();
        private Running server;
        /// <summary>
        /// Zero until Serve or a test sets it; Url reads it at each call.
        /// </summary>
        private int port;
        /// <summary>
        /// Set by OpenWindow and read by Xdotool, so xdotool only acts on the launcher's own
        /// display.
        /// </summary>
        private string display;

        // Centres of the window's buttons (MainForm's bounds), in its coordinates: the window has
        // no frame under Xvfb, which has no window manager.
        private const string PlayButton = "470 172", VerifyButton = "305 172", QuitButton = "70 172";

        private string Published { get { return Path.Combine(temp, "publie"); } }
        private string Game { get { return Path.Combine(temp, "jeu"); } }
        private string Url { get { return "http://127.0.0.1:" + port + "/"; } }

        public LauncherTests()
        {
            // The published release starts with these three files; tests add, change or delete
            // some of them, then call Serve again.
            Publish("Submersion.exe", "jeu");
            Publish("Data/niveau.json", "{\"id\":\"N-7\"}");
            Publish("Data/notes.txt", "notes");
        }

        public void Dispose()
        {
            // Processes are stopped first so none still holds a file when the folder is deleted
            // recursively.
            foreach (var p in started) p.Dispose();
            Directory.Delete(temp, true);
        }

        [Fact]
        public void FirstInstallThenASecondRunDownloadsNothing()
        {
            // The version is read from the server's first printed line.
            var version = Serve();
            var first = Run(Launcher);
            Assert.Equal(0, first.Code);
            Assert.Contains("A JOUR " + version, first.Output);
            Assert.Equal("notes", Read("Data/notes.txt"));

            // Blob requests after the first install; the second run must add none.
            var fetched = Blobs().Length;
            var second = Run(Launcher);
            Assert.Equal(0, second.Code);
            Assert.Contains("A telecharger : 0 fichiers", second.Output);
            // The second run decides from the installed state alone, so the server's blob count
            // stays the same.
            Assert.Equal(fetched, Blobs().Length);
        }

        [Fact]
        public void OnlyAChangedFileIsFetched()
        {
            Serve();
            Run(Launcher);
            // New content means a new hash, and the server is restarted so it serves the changed
            // listing.
            Publish("Data/notes.txt", "notes v2");
            Serve();

            var run = Run(Launcher);
            Assert.Equal(0, run.Code);
            Assert.Equal(new[] { "  recu Data/notes.txt" }, run.Lines.Where(l => l.Contains("recu")));
            // Blobs reads only the restarted server's log, so exactly one request means only the
            // changed file was fetched.
            Assert.Single(Blobs());
            Assert.Equal("notes v2", Read("Data/notes.txt"));
        }

        [Fact]
        public void AFileDroppedFromTheReleaseIsDeleted()
        {
            Serve();
            Run(Launcher);
            File.Delete(Path.Combine(Published, "Data", "niveau.json"));
            // Restarted so the listing no longer contains the deleted file.
            Serve();

            var run = Run(Launcher);
            Assert.Equal(0, run.Code);
            Assert.Contains("  supprime Data/niveau.json", run.Lines);
            Assert.False(File.Exists(Path.Combine(Game, "Data", "niveau.json")));
        }

        [Fact]
        public void VerifierRedownloadsAFileDamagedWithItsSizeAndTimeKept()
        {
            Serve();
            Run(Launcher);
            // The damaged file keeps its size and write time.
            Damage("Data/notes.txt");

            // The state entry spares re-hashing, so a plain check does not see the damage.
            Assert.Contains("A telecharger : 0 fichiers", Run(Launcher).Output);

            // --verifier hashes every file again, which finds the damaged byte and downloads the
            // file.
            var run = Run(Launcher, "--verifier");
            Assert.Equal(0, run.Code);
            Assert.Contains("  ! Fichier endommag", run.Output);
            Assert.Contains("  recu Data/notes.txt", run.Lines);
            Assert.Equal("notes", Read("Data/notes.txt"));
        }

        [Fact]
        public void AnUnreachableServerFails()
        {
            // A free port with nothing listening; the launcher exits with code 1 and starts its
            // output with the failure message.
            port = FreePort();
            var run = Run(Launcher);
            Assert.Equal(1, run.Code);
            Assert.StartsWith("ECHEC : Serveur injoignable", run.Output);
        }

        [Fact]
        public void TheLauncherReplacesItselfUnlessToldNotToAndTheNextStartRemovesTheOldCopy()
        {
            // A copy in its own folder, so replacing it leaves the test's launcher untouched.
            var self = Path.Combine(temp, "lanceur", "SubmersionLanceur.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(self));
            File.Copy(Launcher, self);
            // Another launcher: the same program with one byte more.
            var newer = Path.Combine(temp, "SubmersionLanceur.exe");
            // One extra zero byte gives different bytes and a different hash.
            File.WriteAllBytes(newer, File.ReadAllBytes(Launcher).Concat(new byte[] { 0 }).ToArray());
            // Passing the file also makes the server offer it as the new launcher.
            Serve(newer);

            // With --sans-maj-lanceur the update is reported as skipped and the running copy keeps
            // its bytes.
            var skipped = Run(self, "--sans-maj-lanceur");
            Assert.Equal(0, skipped.Code);
            Assert.Contains("(ignorée)", skipped.Output);
            Assert.Equal(File.ReadAllBytes(Launcher), File.ReadAllBytes(self));

            var replaced = Run(self);
            // Exit code 3 marks a replaced launcher; the previous copy stays beside it as .old.
            Assert.Equal(3, replaced.Code);
            Assert.Contains("LANCEUR REMPLACE", replaced.Output);
            Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(self));
            Assert.True(File.Exists(self + ".old"));

            // The next start, by the replaced launcher, deletes the .old copy.
            var next = Run(self);
            Assert.Equal(0, next.Code);
            Assert.False(File.Exists(self + ".old"));
        }

        [Fact]
        public void FilesSharingASha256AreDownloadedOnce()
        {
            // Same content as notes.txt, so both files share one SHA-256.
            Publish("Data/copie.txt", "notes");
            Serve();

            Assert.Equal(0, Run(Launcher).Code);
            // Four published files with only three distinct contents make three blob requests.
            Assert.Equal(3, Blobs().Length);
            Assert.Equal("notes", Read("Data/copie.txt"));
        }

        [Fact]
        public async Task AFileNotMatchingItsSha256IsRefusedBeforeItReplacesTheOldOne()
        {
            Serve();
            Directory.CreateDirectory(Path.Combine(Game, "Data"));
            File.WriteAllText(Path.Combine(Game, "Data", "notes.txt"), "ancien");
            // Used in-process so the plan can be edited before it is applied.
            var updater = new Updater(Url, Game);
            var release = await updater.FetchAsync(CancellationToken.None);
            var plan = new UpdatePlan { Release = release };
            plan.Download.Add(release.Files.Single(f => f.Path == "Data/notes.txt"));
            // The expected hash is replaced, so the downloaded bytes cannot match it.
            plan.Download[0].Sha256 = new string('0', 64);

            // The mismatch throws UpdaterException, and the old content still being there shows
            // the check runs before the file is replaced.
            await Assert.ThrowsAsync<UpdaterException>(() => updater.ApplyAsync(plan, null, CancellationToken.None, null));
            Assert.Equal("ancien", Read("Data/notes.txt"));
        }

        [Fact]
        public async Task PathsDifferingOnlyInCaseAreNotDeleted()
        {
            Serve();
            Run(Launcher);
            var updater = new Updater(Url, Game);
            var release = await updater.FetchAsync(CancellationToken.None);
            // Every listed path now differs from the installed ones only in letter case.
            foreach (var f in release.Files) f.Path = f.Path.ToUpperInvariant();

            // None of the installed files may be planned for deletion just because their case
            // differs.
            Assert.Empty(updater.Plan(release, false, null, CancellationToken.None).Delete);
        }

        [Fact]
        public void TheWindowRunsTheCheckAndVerifierRepairsADamagedFile()
        {
            Serve();
            Run(Launcher);
            Damage("Data/notes.txt");

            // With --verifier the window checks every file on its own, with no click, and stays
            // open afterwards.
            var window = OpenWindow("--verifier");

            Assert.True(WaitFor(() => Read("Data/notes.txt") == "notes"), "la fenêtre n'a pas réparé le fichier");
            Assert.False(window.Process.HasExited);
        }

        [Fact]
        public void TheWindowAsksBeforeAFirstInstallThenJouerStartsTheGameAndCloses()
        {
            // Replaces the text Submersion.exe with a real program, so Jouer has something to
            // start.
            PublishGame();
            Serve();
            var window = OpenWindow();
            // The main window's id; later searches exclude it to find its dialogs.
            var main = Find("lanceur$", null);

            // Annuler (Escape) installs nothing and leaves the window open.
            Xdotool("windowfocus --sync " + Find("^Installer Project ECHO$", main) + " key Escape");
            Assert.True(WaitFor(() => Find("^Installer", main, false) == null), "la question reste ouverte");
            // The game folder is either missing or empty.
            Assert.False(Directory.Exists(Game) && Directory.EnumerateFileSystemEntries(Game).Any());
            Assert.Empty(Blobs());
            Assert.False(window.Process.HasExited);

            // "Vérifier les fichiers" checks again and asks again; OK (Return) installs.
            Assert.True(ClickUntil(main, VerifyButton, () => Find("^Installer Project ECHO$", main, false) != null), "pas de seconde question");
            Xdotool("windowfocus --sync " + Find("^Installer Project ECHO$", main) + " key Return");
            // The state file appears once an install has finished.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(Game, "lanceur-etat.json"))), "rien n'est installé");
            Assert.Equal("notes", Read("Data/notes.txt"));

            // Jouer starts the game (it writes "lance" in its working folder) and the launcher closes.
            Assert.True(ClickUntil(main, PlayButton, () => File.Exists(Path.Combine(Game, "lance"))), "le jeu n'a pas démarré");
            Assert.True(window.Process.WaitForExit(30000), "le lanceur reste ouvert");
        }

        [Fact]
        public void VerifierLesFichiersRechecksEveryFile()
        {
            Serve();
            Run(Launcher);
            Damage("Data/notes.txt");
            // Blob requests before the window opens; the repair adds exactly one.
            var fetched = Blobs().Length;
            var window = OpenWindow();
            var main = Find("lanceur$", null);

            Assert.True(ClickUntil(main, VerifyButton, () => Read("Data/notes.txt") == "notes"), "le fichier n'est pas réparé");
            Assert.Equal(fetched + 1, Blobs().Length);
            Assert.False(window.Process.HasExited);
        }

        [Fact]
        public void ClosingDuringACheckAsksFirst()
        {
            // A server that takes the connection and never answers keeps the check running.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                port = ((IPEndPoint)silent.LocalEndpoint).Port;
                var window = OpenWindow();
                Assert.True(WaitFor(silent.Pending), "la fenêtre ne cherche pas de mise à jour");
                var main = Find("lanceur$", null);

                // Quitter asks (the question bears the window's title); Non (Escape) keeps the window.
                Assert.True(ClickUntil(main, QuitButton, () => Find("lanceur$", main, false) != null), "Quitter ne demande rien");
                Xdotool("windowfocus --sync " + Find("lanceur$", main) + " key Escape");
                Assert.True(WaitFor(() => Find("lanceur$", main, false) == null), "la question reste ouverte");
                Assert.False(window.Process.HasExited);

                // Oui (Return) cancels the check and closes.
                Assert.True(ClickUntil(main, QuitButton, () => Find("lanceur$", main, false) != null), "Quitter ne demande plus rien");
                Xdotool("windowfocus --sync " + Find("lanceur$", main) + " key Return");
                Assert.True(window.Process.WaitForExit(30000), "le lanceur reste ouvert");
            }
            finally
            {
                silent.Stop();
            }
        }

        /// <summary>
        /// Writes a file under the published folder, creating its subfolders.
        /// </summary>
        private void Publish(string path, string text)
        {
            var file = Path.Combine(Published, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// Publishes a game that Jouer can start: a managed Submersion.exe (Mono's shell execute
        /// runs a CLR image with mono itself) that writes "lance" into its working folder.
        /// </summary>
        private void PublishGame()
        {
            // Save access lets the emitted program be written to disk as Submersion.exe in the
            // published folder.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Submersion"), AssemblyBuilderAccess.Save, Published);
            var type = assembly.DefineDynamicModule("Submersion", "Submersion.exe").DefineType("Jeu");
            var main = type.DefineMethod("Main", MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            var il = main.GetILGenerator();
            // Pushes the path and then the contents, the argument order of
            // File.WriteAllText(string, string).
            il.Emit(OpCodes.Ldstr, "lance");
            il.Emit(OpCodes.Ldstr, "");
            il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ret);
            type.CreateType();
            // Main is set as the entry point so the saved file runs as an executable.
            assembly.SetEntryPoint(main);
            assembly.Save("Submersion.exe");
        }

        /// <summary>
        /// Opens the launcher's window on a display of its own.
        /// </summary>
        private Running OpenWindow(params string[] args)
        {
            // -displayfd 1 makes Xvfb print its display number on standard output once it is
            // ready, so the first line gives the display.
            var xvfb = Start("Xvfb", "-displayfd 1 -screen 0 800x600x24", null);
            Assert.True(WaitFor(() => xvfb.Lines.Length > 0), "Xvfb ne démarre pas");
            display = ":" + xvfb.Lines[0];
            // The launcher is started with DISPLAY set to that display.
            return Start("mono", Quote(Launcher) + " " + string.Join(" ", args) + " --serveur " + Url + " --dossier " + Quote(Game), display);
        }

        /// <summary>
        /// Returns a visible window of the display whose title matches, other than the main one,
        /// waiting for it unless told not to (null then when there is none).
        /// </summary>
        private string Find(string title, string main, bool wait = true)
        {
            string found = null;
            // The lambda stores the match in found as a side effect; FirstOrDefault skips the main
            // window and returns null when nothing else matches.
            Func<bool> seen = () => (found = Xdotool("search --onlyvisible --name \"" + title + "\"").FirstOrDefault(w => w != main)) != null;
            if (wait) Assert.True(WaitFor(seen), "pas de fenêtre " + title);
            else seen();
            return found;
        }

        /// <summary>
        /// Clicks a button of the main window (its centre, in the window's coordinates) until the
        /// click shows: a button does nothing while disabled, during a check.
        /// </summary>
        private bool ClickUntil(string main, string button, Func<bool> shown)
        {
            return WaitFor(() =>
            {
                // Each try clicks once and then polls for up to 2 s (20 × 100 ms); 15 tries allow
                // about 30 s for a button that is disabled during a check.
                Xdotool("mousemove --window " + main + " " + button + " click 1");
                return WaitFor(shown, 20);
            }, 15);
        }

        private string[] Xdotool(string args)
        {
            var run = Start("xdotool", args, display);
            Assert.True(run.Process.WaitForExit(30000), "xdotool " + args + " ne finit pas");
            // The untimed wait lets the redirected output finish reading before Lines is returned.
            run.Process.WaitForExit();
            return run.Lines;
        }

        private string Read(string path)
        {
            return File.ReadAllText(Path.Combine(Game, path));
        }

        /// <summary>
        /// Changes a byte but keeps the size and the write time. The time is first set to a whole
        /// second (Mono sets times to the microsecond) and recorded by a plain check.
        /// </summary>
        private void Damage(string path)
        {
            var file = Path.Combine(Game, path);
            // A whole second that the state can record exactly, so the restored time compares
            // equal later.
            var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(file, time);
            // A plain run records the new write time in the launcher's state.
            Run(Launcher);
            var bytes = File.ReadAllBytes(file);
            // Toggles bit 0x20 of the first byte, which swaps an ASCII letter's case: "notes"
            // becomes "Notes" and the size stays the same.
            bytes[0] ^= 0x20;
            File.WriteAllBytes(file, bytes);
            // Writing changed the time, so it is set back to the recorded value.
            File.SetLastWriteTimeUtc(file, time);
        }

        /// <summary>
        /// (Re)starts the server over the published folder and returns the version it publishes.
        /// </summary>
        private string Serve(string launcher = null)
        {
            // Stops the previous server so only one serves; it stays in started, where a second
            // Dispose finds it already exited.
            if (server != null) server.Dispose();
            port = FreePort();
            // The optional third argument is a launcher file for the server to offer.
            server = Start("dotnet", Quote(ServerDll) + " " + Quote(Published) + " " + port + (launcher != null ? " " + Quote(launcher) : ""), null);
            Assert.True(WaitFor(() => server.Lines.Length > 0), "le serveur ne démarre pas");
            // Takes the text between " version " and the next comma of the server's first line.
            return server.Lines[0].Split(new[] { " version " }, StringSplitOptions.None)[1].Split(',')[0];
        }

        private string[] Blobs()
        {
            // Lines come only from the current server, so counts restart after each Serve.
            return server.Lines.Where(l => l.StartsWith("GET /blobs/")).ToArray();
        }

        private Running Run(string exe, params string[] args)
        {
            // Console mode, with the extra arguments appended last.
            var run = Start("mono", Quote(exe) + " --console --serveur " + Url + " --dossier " + Quote(Game) + " " + string.Join(" ", args), null);
            Assert.True(run.Process.WaitForExit(60000), "le lanceur ne finit pas");
            run.Process.WaitForExit();
            return run;
        }

        private Running Start(string file, string arguments, string display)
        {
            // Shell execute is off, which redirecting the output requires.
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Only the window and xdotool need a display; the server and console runs get none.
            if (display != null) info.EnvironmentVariables["DISPLAY"] = display;
            var running = new Running(Process.Start(info));
            started.Add(running);
            return running;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again so the server can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 100 ms, 600 times at most by default.
        /// </summary>
        private static bool WaitFor(Func<bool> done, int tries = 600)
        {
            // Checks up to tries times with 100 ms sleeps, then once more for the result; the
            // default allows about 60 s.
            for (var i = 0; i < tries && !done(); i++) Thread.Sleep(100);
            return done();
        }

        private static string Quote(string s)
        {
            // Wraps in double quotes so paths with spaces stay one argument.
            return "\"" + s + "\"";
        }

        private sealed class Running : IDisposable
        {
            public readonly Process Process;
            private readonly List<string> lines = new List<string>();

            public Running(Process process)
            {
                Process = process;
                // Output events arrive on another thread, hence the lock; a null line marks the
                // end of the stream.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                // Standard error is read and discarded so a full pipe cannot block the child.
                process.ErrorDataReceived += (s, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public int Code { get { return Process.ExitCode; } }
            /// <summary>
            /// Returns a copy, so callers can read it while output is still arriving.
            /// </summary>
            public string[] Lines { get { lock (lines) return lines.ToArray(); } }
            public string Output { get { return string.Join("\n", Lines); } }

            public void Dispose()
            {
                // Kills the process if it still runs, then waits for it to finish.
                if (!Process.HasExited) Process.Kill();
                Process.WaitForExit();
            }
        }
    }
}
