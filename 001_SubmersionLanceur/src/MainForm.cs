/*
 * Drives one Updater from a small window. When the window is first shown it fetches the release,
 * and it may replace the launcher and restart it. It then plans which files differ, asks before a
 * first install, checks disk space and applies the plan, showing each step in a status label and a
 * bar. The busy flag links the check, the buttons and the closing handler. Only one check runs at
 * a time, and closing during a check offers to cancel it through the shared token.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Submersion.Lanceur
{
    internal sealed class MainForm : Form
    {
        private readonly Options options;
        private readonly Updater updater;
        /// <summary>
        /// True while CheckAsync runs. CheckAsync uses it to refuse a second run, SetBusy uses it
        /// to enable buttons, and the closing handler uses it to decide whether to ask before
        /// closing.
        /// </summary>
        private bool busy;

        private readonly Label status = new Label();
        private readonly Label version = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button play = new Button();
        private readonly Button verify = new Button();
        private readonly Button quit = new Button();

        /// <summary>
        /// Cancelled only when the user confirms closing during a check. It is never reset, so one
        /// source serves the whole life of the form.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public MainForm(Options options)
        {
            this.options = options;
            updater = new Updater(options.Server, options.Root);

            Text = "Project ECHO — lanceur";
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 200);
            BackColor = Color.FromArgb(18, 22, 26);
            ForeColor = Color.FromArgb(220, 226, 230);
            // If the icon cannot be extracted, the failure is ignored and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            var titre = new Label
            {
                Text = "PROJECT ECHO",
                Font = new Font("Segoe UI Semibold", 18, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(18, 14),
                ForeColor = Color.FromArgb(235, 240, 242)
            };

            version.SetBounds(20, 52, 520, 20);
            version.AutoEllipsis = true;
            version.ForeColor = Color.FromArgb(140, 150, 158);

            status.SetBounds(20, 82, 520, 40);
            bar.SetBounds(20, 124, 520, 16);
            // A maximum of 1000 lets ShowStep draw progress in tenths of a percent.
            bar.Maximum = 1000;

            play.Text = "Jouer";
            play.SetBounds(400, 156, 140, 32);
            play.Click += (s, e) => Play();

            verify.Text = "Vérifier les fichiers";
            verify.SetBounds(220, 156, 170, 32);
            // Runs the same check as at startup, but rehashes every file. A click during a running
            // check does nothing, because CheckAsync returns when busy.
            verify.Click += async (s, e) => await CheckAsync(true);

            quit.Text = "Quitter";
            quit.SetBounds(20, 156, 100, 32);
            quit.Click += (s, e) => Close();

            foreach (var b in new[] { play, verify, quit })
            {
                b.FlatStyle = FlatStyle.System;
                b.ForeColor = SystemColors.ControlText;
            }
            AcceptButton = play;

            Controls.AddRange(new Control[] { titre, version, status, bar, play, verify, quit });
            ShowVersion();

            // The first check starts once the window is visible. It verifies every file only when
            // the verify switch was given.
            Shown += async (s, e) => await CheckAsync(options.Verify);

            FormClosing += (s, e) =>
            {
                // Outside a check the window closes without asking.
                if (!busy) return;

                if (MessageBox.Show(this,
                        "Une mise à jour est en cours. Elle reprendra au prochain lancement.\n" + "Quitter quand même ?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    cancel.Cancel();
                else
                    e.Cancel = true;
            };
        }

        private void ShowVersion()
        {
            // InstalledVersion rereads the state file, and Installed reads it again.
            var installed = updater.InstalledVersion;
            version.Text = updater.Installed
                ? "Version installée : " + Pretty(installed) + "  ·  " + updater.GameDir
                : "Jeu non installé  ·  " + updater.GameDir;
        }

        /// <summary>
        /// Shows a version as a date when its first 17 characters parse as yyyy-MM-dd-HHmmss. Any
        /// other version is shown unchanged, and null is shown as "inconnue".
        /// </summary>
        private static string Pretty(string version)
        {
            DateTime date;
            if (version != null && version.Length >= 17 &&
                DateTime.TryParseExact(version.Substring(0, 17), "yyyy-MM-dd-HHmmss",
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None, out date))
                return "du " + date.ToString("dd/MM/yyyy 'à' HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            return version ?? "inconnue";
        }

        private void SetBusy(bool value)
        {
            busy = value;
            // Play stays disabled while the game is not installed, even when no check runs.
            play.Enabled = !value && updater.Installed;
            verify.Enabled = !value;
            UseWaitCursor = value;
        }

        private void ShowStep(Step step)
        {
            status.Text = step.Text;
            // Done and Total are longs, so the product cannot overflow int first. For example,
            // Done 512 and Total 2048 give 1000*512/2048 = 250, a quarter of the bar. The clamp
            // keeps the value inside the bar's range, and a zero Total shows an empty bar.
            bar.Value = step.Total > 0
                            ? (int)Math.Max(0, Math.Min(1000, 1000 * step.Done / step.Total))
                            : 0;
        }

        private async Task CheckAsync(bool verifyAll)
        {
            // Guards against re-entry: the Shown event and the Verify button can both call this
            // method.
            if (busy) return;
            SetBusy(true);

            try
            {
                status.Text = "Recherche d'une mise à jour…";
                bar.Value = 0;

                var release = await updater.FetchAsync(cancel.Token);

                // LauncherOutdated hashes the launcher's own file, so it runs off the UI thread.
                if (!options.NoSelfUpdate && await Task.Run(() => updater.LauncherOutdated(release)))
                {
                    status.Text = "Mise à jour du lanceur…";
                    await updater.UpdateSelfAsync(release.Launcher, cancel.Token);
                    // Restarts the replaced launcher with the same arguments. Clearing busy first
                    // lets Close pass the closing handler without a question.
                    Process.Start(Updater.SelfPath, options.RawArguments);
                    busy = false;
                    Close();
                    return;
                }

                // Created on the UI thread, so reports from Plan and ApplyAsync on worker threads
                // are posted back to ShowStep there.
                var progress = new Progress<Step>(ShowStep);

                var plan = await Task.Run(() => updater.Plan(release, verifyAll, progress, cancel.Token));

                if (plan.UpToDate)
                {
                    ShowStep(new Step { Text = "Le jeu est à jour (version " + Pretty(release.Version) + ").", Done = 1, Total = 1 });
                    return;
                }

                // The running game is checked only once there is something to change. Nothing has
                // been written at this point.
                if (updater.GameRunning())
                {
                    status.Text = "Une mise à jour est prête : fermez le jeu, puis relancez le lanceur.";
                    return;
                }

                if (plan.FirstInstall)
                {
                    var yes = MessageBox.Show(this,
                        "Project ECHO va être installé dans :" + "\n" + updater.GameDir + "\n\n" +
                        "Téléchargement : " + Updater.FormatBytes(plan.DownloadBytes) + " (" + Updater.FormatBytes(plan.WrittenBytes) + " sur le disque)." + "\n\n" +
                        "Pour l'installer ailleurs, choisissez Annuler, déplacez le lanceur dans le dossier voulu et relancez-le.",
                        "Installer Project ECHO", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    if (yes != DialogResult.OK)
                    {
                        status.Text = "Installation annulée.";
                        return;
                    }
                }

                // If space is short it throws an UpdaterException, and the catch below shows its
                // message.
                updater.CheckDiskSpace(plan);

                // Task.Run with an async lambda finishes only when ApplyAsync itself finishes. The
                // null callback means no per-file notice in the window.
                await Task.Run(() => updater.ApplyAsync(plan, progress, cancel.Token, null));

                ShowStep(new Step
                {
                    Text = (plan.FirstInstall ? "Jeu installé" : "Mise à jour terminée") + " (version " + Pretty(release.Version) + ").",
                    Done = 1,
                    Total = 1
                });
            }
            catch (OperationCanceledException)
            {
                status.Text = "Annulé.";
            }
            catch (Exception e)
            {
                // The installed game stays playable after a failed update, so the message says so
                // whenever Installed is still true.
                status.Text = Describe(e) + (updater.Installed ? " Vous pouvez jouer avec la version installée." : "");
            }
            finally
            {
                // After a confirmed close the form may already be disposed, and then its controls
                // must not be touched.
                if (!IsDisposed)
                {
                    SetBusy(false);
                    ShowVersion();
                }
            }
        }

        private void Play()
        {
            if (!updater.Installed) return;
            // Starts the game from its own folder, then closes the launcher.
            Process.Start(new ProcessStartInfo(updater.GameExePath)
            {
                WorkingDirectory = updater.GameDir,
                UseShellExecute = true
            });
            Close();
        }

        /// <summary>
        /// Also used by console mode, so both modes report failures in the same words.
        /// </summary>
        public static string Describe(Exception e)
        {
            var aggregate = e as AggregateException;
            // An AggregateException is reduced to its first inner exception after flattening,
            // falling back to the aggregate itself when it has none.
            var real = aggregate != null ? aggregate.Flatten().InnerException ?? e : e;

            if (real is UpdaterException) return real.Message;
            if (real is System.Net.Http.HttpRequestException || real is System.Net.WebException) return "Serveur injoignable (connexion Internet ?).";
            // HttpClient reports a request timeout as TaskCanceledException, which this shows as
            // an unresponsive server.
            if (real is TaskCanceledException) return "Le serveur ne répond plus.";
            // Access and IO errors on game files usually come from a file held open, hence the
            // question about the game.
            if (real is UnauthorizedAccessException || real is IOException)
                return "Fichier inaccessible (" + real.Message + "). Le jeu est-il encore ouvert ?";

            return real.Message;
        }
    }
}
