/*
 * Parses command-line switches into Options and removes a leftover old launcher. It then either
 * opens the window or runs the same update sequence as plain text, returning an exit code. In
 * console mode 0 means up to date, 1 means failure, and 3 means the launcher was replaced and must
 * be started again.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Submersion.Lanceur
{
    internal sealed class Options
    {
        /// <summary>
        /// The server comes from the assembly's "ServerUrl" metadata when present, otherwise from a
        /// built-in fallback. "--serveur" overrides both.
        /// </summary>
        public string Server = DefaultServer();
        /// <summary>
        /// By default the game folder is the launcher's own folder.
        /// </summary>
        public string Root = AppDomain.CurrentDomain.BaseDirectory;
        public bool Console;
        public bool Verify;
        public bool NoSelfUpdate;
        /// <summary>
        /// The untouched arguments are kept so a replaced launcher can be restarted with them.
        /// </summary>
        public string[] Raw = new string[0];

        public static Options Parse(string[] args)
        {
            var options = new Options { Raw = args };

            // Unknown arguments are ignored. A switch that needs a value but comes last is also
            // ignored.
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--serveur":
                        // The pre-increment consumes the value, so the loop does not read it as a
                        // switch.
                        if (i + 1 < args.Length) options.Server = args[++i];
                        break;
                    case "--dossier":
                        if (i + 1 < args.Length) options.Root = args[++i];
                        break;
                    case "--console": options.Console = true; break;
                    case "--verifier": options.Verify = true; break;
                    case "--sans-maj-lanceur": options.NoSelfUpdate = true; break;
                }
            }
            return options;
        }

        public string RawArguments
        {
            // Rebuilds a command line for Process.Start, quoting any argument that contains a
            // space. For example, "--dossier" followed by "Mes Jeux" becomes --dossier "Mes Jeux".
            get { return string.Join(" ", Raw.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)); }
        }

        private static string DefaultServer()
        {
            var attribute = typeof(Options).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "ServerUrl");
            return attribute != null && attribute.Value != null ? attribute.Value : "http://127.0.0.1:8765/";
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var options = Options.Parse(args);
            // Runs before either mode, so every start tries to remove the old launcher left by a
            // self-update.
            Updater.CleanAfterSelfUpdate();

            if (options.Console)
                return RunConsole(options);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(options));
            return 0;
        }

        private static int RunConsole(Options options)
        {
            var updater = new Updater(options.Server, options.Root);
            updater.Log = line => System.Console.WriteLine("  ! " + line);
            // Console mode cannot be cancelled.
            var token = CancellationToken.None;

            try
            {
                var release = updater.FetchAsync(token).GetAwaiter().GetResult();
                System.Console.WriteLine("Serveur " + updater.Server + " : version " + release.Version + ", " + release.Files.Count + " fichiers");

                if (updater.LauncherOutdated(release))
                    System.Console.WriteLine("Lanceur : une nouvelle version existe" + (options.NoSelfUpdate ? " (ignorée)" : ""));

                // The replaced launcher is not started again here. Exit code 3 tells the caller to
                // rerun it.
                if (!options.NoSelfUpdate && updater.LauncherOutdated(release))
                {
                    updater.UpdateSelfAsync(release.Launcher, token).GetAwaiter().GetResult();
                    System.Console.WriteLine("LANCEUR REMPLACE : relancer");
                    return 3;
                }

                // If nothing differs, Plan itself saves the refreshed state.
                var plan = updater.Plan(release, options.Verify, new ConsoleProgress(), token);
                System.Console.WriteLine("A telecharger : " + plan.Download.Count + " fichiers, " +
                                         plan.DownloadBytes + " octets ; a supprimer : " + plan.Delete.Count);

                if (plan.UpToDate)
                {
                    System.Console.WriteLine("A JOUR " + release.Version);
                    return 0;
                }

                // In the window a running game only shows a message, but here it is a failure with
                // exit code 1.
                if (updater.GameRunning())
                    throw new UpdaterException("Le jeu est lancé : fermez-le d'abord.");

                updater.CheckDiskSpace(plan);
                updater.ApplyAsync(plan, new ConsoleProgress(), token, f => System.Console.WriteLine("  recu " + f.Path)).GetAwaiter().GetResult();
                // ApplyAsync has already deleted these files. They are only listed afterwards.
                foreach (var d in plan.Delete)
                    System.Console.WriteLine("  supprime " + d);

                System.Console.WriteLine("A JOUR " + release.Version);
                return 0;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ECHEC : " + MainForm.Describe(e));
                return 1;
            }
        }

        /// <summary>
        /// Prints a line only when the text changes, so the many byte-count reports of a download
        /// collapse into one line.
        /// </summary>
        private sealed class ConsoleProgress : IProgress<Step>
        {
            private string last;

            public void Report(Step step)
            {
                if (step.Text == last) return;
                last = step.Text;
                System.Console.WriteLine("  " + step.Text);
            }
        }
    }
}
