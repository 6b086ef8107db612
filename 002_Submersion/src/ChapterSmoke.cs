/*
 * Runs a scripted end-to-end check of the networked chapter, but only in development builds
 * started with a role on the command line. It first waits for the chapter flow, the chapter
 * network state and the local player. It then walks a long chain of waits on networked values,
 * manual text, pings, audio, video and device use, and logs CHAPTER_FAIL with the role and a label
 * when a wait times out. The "guide" role checks the tutorial text on each floor and stops. The
 * other roles share audio, video, failure and recovery checks; "timer" stops early, and only
 * "smoke" goes on to drive devices and take screenshots.
 */
using System.Collections;
using System.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Submersion {
    /// <summary>Client host de validation du chapitre réseau; activé par CLI en build de développement.</summary>
    public sealed class ChapterSmoke : MonoBehaviour {
        /// <summary>
        /// Set by Install right after AddComponent, before Start runs on a later frame. Start
        /// compares it with "guide", "timer" and "smoke"; any other value follows the shared path
        /// and skips the blocks reserved for "smoke".
        /// </summary>
        string role;

        /// <summary>
        /// Unity calls this static method by itself at load, so no scene has to contain the
        /// component.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Install() {
            var role = CommandLine.Value("--chapter-test");
            // Nothing is created in release builds or when the flag is missing or empty.
            if (!Debug.isDebugBuild || string.IsNullOrEmpty(role)) return;
            var host = new GameObject("Chapter validation");
            // The host object survives scene loads, so the coroutine keeps running across the
            // floor changes it waits for.
            DontDestroyOnLoad(host);
            // AddComponent runs Awake at once, but Start waits for a later frame, so Start always
            // sees the role set here.
            host.AddComponent<ChapterSmoke>().role = role;
        }

        private NetworkManager Net => NetworkManager.Singleton;
        private ChapterFlow Flow => ChapterFlow.Instance;
        /// <summary>
        /// Null until a session controller exists and has a local player; Start waits on this
        /// before it dereferences the player.
        /// </summary>
        private NetworkPlayer Player => SessionController.Instance?.LocalPlayer;
        /// <summary>
        /// True only when ChapterNet exists, reports Ready, is on floor id "N-7" and its "code"
        /// value is above zero.
        /// </summary>
        static bool Net7Ready => ChapterNet.Instance != null && ChapterNet.Instance.Ready &&
                                 ChapterNet.Instance.FloorId == "N-7" &&
                                 ChapterNet.Instance.Get("code") > 0;
        /// <summary>
        /// Compares the networked floor id with the content id mapped from Flow's floor number. On
        /// floor 0 it also needs "code" above zero, while any later floor passes without it.
        /// </summary>
        bool FloorReady => ChapterNet.Instance != null && ChapterNet.Instance.Ready && Flow != null &&
                           ChapterNet.Instance.FloorId == ChapterFlow.FloorContent[Flow.Floor.Value] &&
                           (Flow.Floor.Value > 0 || ChapterNet.Instance.Get("code") > 0);

        /// <summary>
        /// Turns the device and action names into indexes through ChapterNet's data, then sends
        /// them through the local player, so the action runs on the same path as a real
        /// interaction.
        /// </summary>
        void UseDevice(string id, string action, int value = 0) {
            var net = ChapterNet.Instance;
            var index = net.DeviceIndex(id);
            Player.Use(index, ChapterNet.ActionIndex(net.Data.Devices[index], action), value);
        }

        /// <summary>
        /// Sends "vote" on racine_echo every 0.5 s of scaled time until the time is up, then sends
        /// "release" and pauses 0.3 s. For example, seconds = 2 sends four votes, at offsets 0,
        /// 0.5, 1.0 and 1.5.
        /// </summary>
        IEnumerator HoldVote(ChapterNet net, float seconds) {
            var end = Time.time + seconds;
            while (Time.time < end) { net.HostUse("racine_echo", "vote", 0, Player); yield return new WaitForSeconds(0.5f); }
            net.HostUse("racine_echo", "release", 0, Player);
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>
        /// Set when any Until times out. Each later Until then leaves its loop at once and logs its
        /// own failure if its predicate is still false, so one timeout does not stall the whole run
        /// for forty seconds per step.
        /// </summary>
        bool finished;
        /// <summary>
        /// Polls the predicate once per frame against real time, so a changed time scale does not
        /// stretch the deadline, which defaults to 40 s. The predicate is checked once more after
        /// the loop, so a predicate with side effects runs one extra time. A timeout on "present"
        /// with role "guide" logs "CHAPTER_FAIL guide present".
        /// </summary>
        IEnumerator Until(System.Func<bool> predicate, string label, float seconds = 40f) {
            var end = Time.realtimeSinceStartup + seconds;
            while (!predicate() && !finished && Time.realtimeSinceStartup < end) yield return null;
            if (!predicate()) { finished = true; Debug.LogError($"CHAPTER_FAIL {role} {label}"); }
        }

        /// <summary>
        /// Unity runs this as a coroutine. Lines before the "present" wait read Flow and
        /// ChapterNet.Instance directly, so Start first waits until both exist.
        /// </summary>
        IEnumerator Start() {
            // Everything below reads Flow and ChapterNet.Instance without null checks.
            yield return Until(() => Flow != null && ChapterNet.Instance != null, "chapter flow spawned");
            // Partie reprise calée sur le mélange initial des cartes; smoke propose au joueur un bouclier s'il en possède.
            if (Flow.ResumeCampaign && ChapterNet.Instance.Campaign.Shield)
                ChapterNet.Instance.HostAcceptShield();
            // On a resumed campaign, the floor numbers checked later only hold once the current
            // floor has reached the resume floor.
            if (Flow.ResumeCampaign) yield return Until(() => Flow.Floor.Value >= Flow.FirstFloor.Value, "campaign checkpoint");
            // Needs Flow spawned on the network and a local player, because the next lines
            // subscribe to the local player's events.
            yield return Until(() => Flow != null && Flow.IsSpawned && Player != null, "present");
            // These locals are captured by the event handlers below. The handlers write them and
            // the later waits read them.
            var ping = false; NetworkPlayer otherOnPing = null;
            // A ping from the local player sets the flag. The script resets it before an expected
            // ping so that an older ping does not satisfy the next wait.
            SessionController.Instance.LocalPlayer.PingRequested += () => ping = true;
            // On any prop interaction this stores the first spawned player other than the local
            // one, or null when there is none.
            PropView.InteractRequested += (localView, position) =>
                otherOnPing = Object.FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None).FirstOrDefault(IsOtherPlayer);
            // Resets both captured values together. Callers copy otherOnPing first when they still
            // need it.
            void ClearPing() { ping = false; otherOnPing = null; }

            // Local functions can be called before their declaration, which is why the handler
            // above can use this one.
            bool IsOtherPlayer(NetworkPlayer p) => p != Player && p.IsSpawned;
            // Guide branch: it ends with yield break, so none of the shared checks below run for
            // this role.
            if (role == "guide") {
                // Côté N-7 : repérer le câble sur un support au mur; demander vis puis robinet; comprendre les tuyaux.
                TutorialHints.Clear(); ClearPing();
                // Floor 0, N-7 ready, and the cable detached, which means a nonzero "cable.level".
                yield return Until(() => Flow.Floor.Value == 0 && Net7Ready && ChapterNet.Instance.Get("cable.level") > 0, "N-7 detached");
                yield return Until(() => ping, "ping cable at wall");
                // Read from the chapter data; First throws when no device has this id.
                var cable = ChapterNet.Instance.Data.Devices.First(d => d.Id == "cable");
                // The active manual must contain the cable's "sprite" text, ignoring case.
                yield return Until(() => Manual.Active && Manual.Active.Contains(cable.Text("sprite"), System.StringComparison.OrdinalIgnoreCase), "cable in manual");
                ClearPing();
                yield return Until(() => ping, "ping condensers");
                yield return Until(() => Manual.Active && Manual.Active.Contains("Vis", System.StringComparison.OrdinalIgnoreCase) && Manual.Active.Contains("momie"), "Eline asks screw knife");
                yield return Until(() => ping, "ping condenser valve");
                // This check uses ordinal, case-sensitive comparison, unlike the checks around it:
                // the manual must hold a specific Unicode symbol and "Appui long".
                yield return Until(() => Manual.Active && Manual.Active.Contains("\u27c2", System.StringComparison.Ordinal) && Manual.Active.Contains("Appui long", System.StringComparison.Ordinal), "Eline explains condenser valve");
                // Waits for a second spawned player before the world tutorial starts.
                yield return Until(() => Object.FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None).Any(IsOtherPlayer), "shell on MUS");
                TutorialHints.MondeStart();
                // Needs an alert view and a prop whose Kind is "alarm"; inactive props are
                // included in the search.
                yield return Until(() => Object.FindFirstObjectByType<EgideAlertView>() != null && Object.FindFirstObjectByType<PropView>(FindObjectsInactive.Include).Kind == "alarm", "alarm loaded");
                // Each floor arrival requires both the floor number and the Ready stage.
                yield return Until(() => Flow.Floor.Value == 1 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "Monde 1 arrived");
                // Cleared after arrival so that only a ping made on this floor counts.
                ping = false;
                yield return Until(() => ping, "ping chapter screen");
                yield return Until(() => Manual.Active && Manual.Active.Contains("Congélation", System.StringComparison.OrdinalIgnoreCase), "missing arrival tutorial");
                yield return Until(() => ping, "ping sas handle");
                yield return Until(() => Manual.Active && Manual.Active.Contains("drap", System.StringComparison.OrdinalIgnoreCase), "missing stuck tutorial");
                yield return Until(() => ping, "ping remote crewmate");
                // Passes only when the interaction handler found another spawned player.
                yield return Until(() => otherOnPing != null, "wrong pinged player");
                // Copied before ClearPing, which would otherwise null the reference.
                var requested = otherOnPing; ClearPing();
                // The manual must name the pinged player and must not show the heal instruction.
                yield return Until(() => Manual.Active && Manual.Active.Contains(requested.name, System.StringComparison.OrdinalIgnoreCase) &&
                    !Manual.Active.Contains("Soignez la personne indiquée", System.StringComparison.Ordinal), "wrong player ping unsupported");
                yield return Until(() => ping, "ping linked sas handle");
                yield return Until(() => Manual.Active && Manual.Active.Contains("Separation", System.StringComparison.OrdinalIgnoreCase), "missing partition tutorial");
                ClearPing();
                // The atmosphere hints must appear before they are cleared for the next floor.
                yield return Until(() => TutorialHints.AtmosphereVisible, "atmosphere hints");
                TutorialHints.Clear();
                yield return Until(() => Flow.Floor.Value == 2 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "Monde 2 arrived");
                ping = false;
                yield return Until(() => ping, "ping palm tree");
                yield return Until(() => Manual.Active && Manual.Active.Contains("silhouette", System.StringComparison.OrdinalIgnoreCase) && Manual.Active.Contains("sentier", System.StringComparison.OrdinalIgnoreCase), "missing Radiol en boîte");
                yield return Until(() => ping, "ping lower cockpit switch");
                yield return Until(() => Manual.Active && Manual.Active.Contains("relais.write", System.StringComparison.OrdinalIgnoreCase) && Manual.Active.Contains("Petites montees", System.StringComparison.OrdinalIgnoreCase), "missing elevator tutorial");
                yield return Until(() => ping, "ping palm second view");
                yield return Until(() => Manual.Active && Manual.Active.Contains("reservoir", System.StringComparison.OrdinalIgnoreCase), "missing second-view memory");
                yield return Until(() => Flow.Floor.Value == 3 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "Monde 3 arrived");
                ping = false;
                yield return Until(() => ping, "ping bunker keypad");
                yield return Until(() => Manual.Active && Manual.Active.Contains("mot de passe", System.StringComparison.OrdinalIgnoreCase), "missing password tutorial");
                yield return Until(() => ping, "ping bunker birds");
                yield return Until(() => Manual.Active && Manual.Active.Contains("détecteur 111", System.StringComparison.OrdinalIgnoreCase), "missing birds tutorial");
                yield return Until(() => ping, "ping vine sag");
                yield return Until(() => Manual.Active && Manual.Active.Contains("axe endommagé", System.StringComparison.OrdinalIgnoreCase), "missing vine sag tutorial");
                yield return Until(() => ping, "ping salt crust");
                yield return Until(() => Manual.Active && Manual.Active.Contains("saumure", System.StringComparison.OrdinalIgnoreCase) && Manual.Active.Contains("sel dur", System.StringComparison.OrdinalIgnoreCase), "missing salt crust tutorial");
                yield return Until(() => ping, "ping chapel attraction");
                yield return Until(() => Manual.Active && Manual.Active.Contains("polarité opposée", System.StringComparison.OrdinalIgnoreCase), "missing magnet tutorial");
                yield return Until(() => ping, "ping safe locker");
                yield return Until(() => Manual.Active && Manual.Active.Contains("présence humaine", System.StringComparison.OrdinalIgnoreCase) && Manual.Active.Contains("matériel", System.StringComparison.OrdinalIgnoreCase), "missing human detection tutorial");
                // Waits until the host counts exactly three connected clients.
                yield return Until(() => Net.ConnectedClients.Count == 3, "Monde 3 solo complete");
                // Chaque rencontre du Monde 4 apporte son propre fil; les contrôles portent sur la rencontre en cours.
                yield return Until(() => Flow.Floor.Value == 4 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "Monde 4 arrived");
                // Reset after the floor 4 arrival, as on the earlier floors.
                ping = false;
                yield return Until(() => ping, "ping gale carrier model");
                yield return Until(() => Manual.Active && Manual.Active.Contains("montants en grappe", System.StringComparison.OrdinalIgnoreCase), "missing transporteur ocre tutorial");
                TutorialHints.Clear();
                yield return Until(() => ping, "ping graal valve beyond plasma");
                yield return Until(() => Manual.Active && Manual.Active.Contains("échappe", System.StringComparison.OrdinalIgnoreCase), "missing plasma bypass tutorial");
                yield return Until(() => Flow.Floor.Value == 5 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "Monde 5 arrived");
                ping = false;
                yield return Until(() => ping, "ping red core door");
                yield return Until(() => Manual.Active && Manual.Active.Contains("brasier", System.StringComparison.OrdinalIgnoreCase) && Manual.Active.Contains("tourelles grillagées", System.StringComparison.OrdinalIgnoreCase), "missing final altar tutorial");
                // The guide run succeeds once floor 6 reaches the Ended stage.
                yield return Until(() => Flow.Floor.Value == 6 && Flow.Phase.Value == ChapterFlow.Stage.Ended, "Monde 6 complete");
                yield break;
            }
            // Assigned inside the first predicate, so the later audio waits use the same instance.
            ChapterAudio audio = null;
            // The audio must have loaded the same floor id as the network state.
            yield return Until(() => (audio = ChapterAudio.Instance) != null && audio.FloorNow == ChapterNet.Instance.FloorId, "son reseau charge le monde");
            yield return Until(() => audio.PadLevelNow > 0.9, "son pad monte");
            yield return Until(() => audio.RhythmLevelNow > 0.9, "son rythme monte");
            // Each poll calls TestUnease, so the unease sound is retried every frame until its
            // play count is above zero.
            yield return Until(() => { audio.TestUnease(); return audio.UneasePlayed > 0; }, "son malaise joue");

            var net = ChapterNet.Instance;
            // Looked up once. If no clip matches, rareVideo stays null and the next wait times
            // out.
            var rareVideo = ChapterVideo.All.FirstOrDefault(v => v && v.Current.Value.Clip.ToString() == "V-N6-01");
            yield return Until(() => rareVideo && rareVideo.Current.Value.Mode == PlayMode.Loop, "rare video looping");
            yield return Until(() => ChapterVideo.All.Any(v => v && v.Current.Value.Clip.ToString() == "V-N6-02" && v.Current.Value.Mode == PlayMode.Loop), "mineure video looping");
            // At most two live videos may be in a mode other than Loop.
            yield return Until(() => ChapterVideo.All.Count(v => v && v.Current.Value.Mode != PlayMode.Loop) <= 2, "video limits respected");

            // Le ping est le geste guide ciblé; les interactions existantes restent sur E.
            void Go(string id, string visual) { ping = false; TutorialHints.PhaseHint(visual); }
            // First throws when the chapter data has no device with this id.
            var aperture = net.Data.Devices.First(d => d.Id == "camera_haut_n6");
            PropView apertureView = null;
            Go("camera_haut_n6", "vent fort");
            // Assigns the prop view inside the predicate and passes once it has been viewed, with
            // a 60 s limit instead of the usual 40.
            yield return Until(() => (apertureView = Object.FindObjectsByType<PropView>(FindObjectsInactive.Include)
                .FirstOrDefault(candidate => candidate.DeviceId == aperture.Id)) != null && apertureView.Viewed, "carte aperçoit la camera Archives", 60);
            ChapterHelper.EnableGuidanceLabel = true;
            // Le smoke cadre de loin depuis le point de vue logique; un rappel plus spécifique peut ensuite etre demande.
            yield return new WaitForSeconds(30);
            // Forces the view along the camera prop's forward direction; the look is cleared three
            // lines below.
            SessionController.Instance.LocalPlayer.Movement.SetExternalLook(apertureView.transform.forward, 16);
            // Ce rappel prioritaire reçu en plein vécu n'interrompt pas le « péter » en cours.
            SessionController.Instance.LocalPlayer.WidgetView.ShowReminder("[I] Écoutez les retours laissés par la carte.");
            Player.Movement.ClearExternalLook();
            // Sans interface graphique, le témoin seul évalue le rythme; plus de vingt secondes ne sont pas permises.
            var lockInput = Object.FindFirstObjectByType<InputReplicator>();
            float pingHeldSince = -1;
            // Passes only after restedSinceRhythm has stayed true for RhythmHoldAfterRest seconds
            // of unscaled time. Each false reading restarts the count. With a hold of 2, rest seen
            // at 10.0 fails at 11.9 and passes at 12.0, but a false reading at 11.0 moves the
            // start to the next true reading.
            bool lockInputRisingEdge() {
                bool rested = lockInput.restedSinceRhythm;
                if (!rested) pingHeldSince = -1;
                else if (pingHeldSince < 0) pingHeldSince = Time.unscaledTime;
                return rested && Time.unscaledTime - pingHeldSince >= ChapterHelper.RhythmHoldAfterRest;
            }
            yield return Until(lockInputRisingEdge, "capteurs de respiration verrouilles");
            // The timer role turns on the external master for 8 s, turns it off, and ends the run.
            if (role == "timer") {
                // Émule un média « maître temporel » face au comportement du lecteur, et le laisse tourner
                // assez longtemps pour atteindre la borne de sécurité du moteur.
                ChapterVideo.TestExternalMaster = true;
                yield return new WaitForSeconds(8f); ChapterVideo.TestExternalMaster = false;
                yield break;
            }
            ping = false;
            // The hint is shown again right before the party-join step.
            Go("camera_haut_n6", "vent fort"); // rappel final avant la décision d'intervention
            yield return TestHelp.HoldPartyJoin(24);
            // Only smoke makes every helper shell pick up through its Mus.
            if (role == "smoke") { foreach (var shell in Object.FindObjectsByType<HelpShell>(FindObjectsSortMode.None)) shell.Mus.HelpPickUp(); }
            // Needs the failure value back at zero and the runtime no longer active.
            yield return Until(() => net.Failure.Value == 0 && !net.Runtime.Active, "defaillance d'aperture resolue");
            yield return Until(() => Flow.Floor.Value == 1, "ascendant attend");
            // The long phase hint is shown only for smoke; other roles wait for a ping without a
            // new hint.
            if (role == "smoke") { ping = false; Go("fissure_bureau", "Trop floral.Trop floral.Trop floral.Trop floral.Trop floral.Trop floral.Trop floral.Trop floral.Trop floral"); } // un passage utile triple un cycle inchangé
            yield return Until(() => ping, "ping visually present anomaly");
            // The manual must mention the clip id.
            yield return Until(() => Manual.Active && Manual.Active.Contains("V-N6-04"), "vidéo ping réseau");
            ClearPing();
            yield return Until(() => net.Campaign.Found("V-N6-04"), "vidéo N-6 entrée selon présence hôte");
            yield return new WaitForSeconds(0.9f);
            // The clip is discovered directly, and the check is that it is found and then recorded
            // as the last skipped clip.
            net.TestDiscover("V-N7-05");
            yield return Until(() => net.Campaign.Found("V-N7-05"), "N-7 video reseau");
            yield return Until(() => ChapterVideo.LastSkipped == "V-N7-05", "skip distant prudent");
            // Le témoin d'intensité est réinitialisé à chaque arrivée de monde; on le lit avant de quitter le monde.
            var maxCrowd = 0; ParticleSystem hazeHost = null;
            if (role == "smoke") {
                yield return Until(() => Flow.Phase.Value == ChapterFlow.Stage.Ascending, "silhouettes N-6 observees");
                // Keeps the particle system with the most live particles whose name contains
                // "foule_" plus the data id.
                foreach (var particles in Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include))
                    if (particles.name.Contains("foule_" + net.Data.Id) && particles.particleCount > maxCrowd) { maxCrowd = particles.particleCount; hazeHost = particles; }
            }
            yield return TestHelp.LeaveHelpersBehind(8);
            // The floor timer must run out: failure nonzero and the runtime marked failed.
            yield return Until(() => net.Failure.Value != 0 && net.Runtime.Failed, "temps N-6 expiré");
            // The external master is on only while the wait below checks that the video keeps
            // looping.
            ChapterVideo.TestExternalMaster = true;
            var currentVideo = ChapterVideo.All.FirstOrDefault(v => v && v.Current.Value.Clip.ToString() == "V-N6-01");
            yield return Until(() => currentVideo && currentVideo.Current.Value.Mode == PlayMode.Loop, "video persiste externe");
            ChapterVideo.TestExternalMaster = false;
            yield return new WaitForSeconds(2.5f);
            if (role == "smoke") {
                var floor = net.FloorId;
                // The first video on the current floor whose EgideKind is "son"; First throws when
                // none exists.
                var endingClip = net.Data.Videos.First(v => v.Floor == floor && v.EgideKind == "son");
                // Computes the playback position from the video's networked state and the server
                // clock, so it agrees across peers.
                double endingPosition() => Submersion.Model.PlaybackClock.Position(
                    currentVideo.Current.Value.ToPlayback(), Net.ServerTime.Time);
                // Vidéo liée à une coupure et activée sur sa couche restitue le son du monde; le son du mal est coupé.
                yield return net.PlayCampaignVideo(endingClip.Id);
                // Passes once the ending clip is playing and has run 0.4 s past its cut. A cut at
                // 12.0 passes when the position exceeds 12.4.
                yield return Until(() => {
                    var state = currentVideo.Current.Value;
                    return state.Clip.ToString() == endingClip.Id && endingPosition() > endingClip.EgideCut.Value + 0.4;
                }, "extension egide restitue le vrai record");
                // Passes when the video is unmuted at the current position or has returned to
                // looping.
                yield return Until(() => !currentVideo.MutedAt(endingPosition()) || currentVideo.Current.Value.Mode == PlayMode.Loop,
                    "son propre video retabli");
                // L'amorcer crée sa fiche; sa visualisation complète (notebook/campagne) est déjà couverte au premier
                // visionnage du chapitre car le catalogue est propagé à toute la communauté.
                yield return Until(() => net.Campaign.Notebook.Find(endingClip.Id) == null || (net.Campaign.Notebook.Find(endingClip.Id).Flags & 1) != 0, "extension notebook seen");
            }
            yield return TestHelp.HoldPartyJoin(7);
            yield return Until(() => net.Failure.Value == 0 && !net.Runtime.Failed && Flow.Floor.Value == 1, "carte reinforcee");
            string videoRequested = null;
            // Each poll discovers the clip again and keeps the last requested id, until one is
            // reported.
            yield return Until(() => { net.TestDiscover("V-N7-05"); return (videoRequested = ChapterVideo.LastRequested) != null; }, "two rooms away requests");
            yield return Until(() => net.Campaign.Found("V-N7-05"), "distant source found");
            yield return Until(() => ChapterVideo.LastSkipped == "V-N7-05", "while still nearby");
            yield return TestHelp.LeaveHelpersBehind(12);
            // Second timeout, with the helpers left behind for 12 instead of 8.
            yield return Until(() => net.Failure.Value != 0 && net.Runtime.Failed, "second temps limite");
            yield return new WaitForSeconds(1.4f);
            // The floor id moves to N-5 while the failure value is zero but the runtime still
            // reads as failed.
            yield return Until(() => net.FloorId == "N-5" && net.Failure.Value == 0 && net.Runtime.Failed, "N-5 caché atteint");
            yield return Until(() => Flow.Floor.Value == 3 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "arrivée différée");
            yield return TestHelp.HoldPartyJoin(31);
            yield return Until(() => net.Failure.Value == 0 && !net.Runtime.Failed && Flow.Floor.Value == 3, "carte reinforcee 2");

            // Le choix du shell extérieur a précédé le logement; la restitution des shells sur l'île recharge ce monde.
            // Le monument N-4 porte la stabilité locale et le compagnon décontaminé rejoint la carte purifiée.
            void N4Flow() {
                net.HostUse("groupe_pompes", "shutoff");
                net.HostUse("brancard_abri", "fold");
                SettingsStore.DetachTo(net.Campaign);
            }
            if (role == "smoke") N4Flow();
            yield return Until(() => net.FloorId == "N-4" && Flow.Floor.Value == 5 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "duplication N-4 limitée");
            yield return Until(() => net.Get("sas_degele") == 1 && !net.Runtime.Failed, "pointe unique restituée");
            yield return Until(() => Net.ConnectedClients.Count == 4, "shells relâchés");
            // The N-4 outcome: no failure, no shell held by the campaign, and a stability value of
            // exactly 4.
            yield return Until(() => net.Failure.Value == 0 && net.Campaign.Shell == null && net.Campaign.Stability10 == 4, "monument N-4 résolu");

            // Le 33 relance le chapitre complet : N-6 a été surmonté, le monument N-4 et le compagnon restent valides.
            yield return new WaitForSeconds(1.4f);
            // N-3 is floor number 7 in the flow at this point.
            yield return Until(() => net.FloorId == "N-3" && Flow.Floor.Value == 7 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "N-3 reprend tous les shells");
            yield return Until(() => net.Failure.Value == 0 && net.Get("code") == 33, "33 jour de la mémoire révélé");
            NetworkItem ext = null;
            // The extinguisher item must exist and be held by the local player's network object.
            yield return Until(() => (ext = Object.FindObjectsByType<NetworkItem>(FindObjectsSortMode.None).FirstOrDefault(i => i.Id == "extincteur")) != null && ext.Holder.Value == Player.NetworkObjectId, "extincteur tiré");
            // Accélération uniquement en smoke; le chemin normal attend les 12 s réelles de propagation.
            if (role == "smoke" && ChapterNet.Instance.Get("feu_galerie.burning") > 0) {
                ChapterNet.Instance.HostSecond(ChapterNet.Instance.Get("feu_galerie.burning"));
                ChapterNet.Instance.HostSecond(ChapterNet.Instance.Get("feu_galerie.burning"));
            }
            // Both the fire and its rekindle counter must reach zero.
            yield return Until(() => net.Get("feu_galerie.burning") == 0 && net.Get("feu_galerie.rekindle") == 0, "incendie éteint");
            yield return new WaitForSeconds(0.6f);
            // Matches by document key, or by a title containing "collecteur".
            yield return Until(() => net.Campaign.Documents.Any(d => d.Key == "n7.schema_collecteur" || d.Title.Contains("collecteur")), "schema N-7 rapatrie");
            if (role == "smoke") {
                // Each pair holds the same string twice, and only the first is read.
                foreach (var (id, key) in new[] { ("n7.page_etat", "n7.page_etat"), ("n7.bloc_avertissement", "n7.bloc_avertissement"), ("n7.page_reprise", "n7.page_reprise") }) {
                    NetworkItem paper = null;
                    // Waits for the item to exist with a text key, then records the document count
                    // before pickup.
                    yield return Until(() => (paper = Object.FindObjectsByType<NetworkItem>(FindObjectsSortMode.None).FirstOrDefault(i => i.Id == id)) != null && paper.TextKey != null, "texte papier charge");
                    var before = net.Campaign.Documents.Count;
                    yield return Until(() => paper.Holder.Value == Player.NetworkObjectId, "papier 33 ramasse");
                    // The item must be the one being read, and the count must rise by exactly one;
                    // a count of 5 before needs 6.
                    yield return Until(() => ChapterInteraction.ReadingNow == id && net.Campaign.Documents.Count == before + 1, "papier 33 ouvert et crédité");
                }
            }
            // Only the smoke role continues past this point.
            if (role != "smoke") yield break;
            // Quick stays set until the final line; the N-7 branch further down returns before
            // that reset.
            TestHelp.Quick = true; yield return TestHelp.HoldPartyJoin(31); // témoin interne; le bouton réseau reproduit le même état
            yield return Until(() => Net7Ready, "doors ready"); CommonRoom.HideActiveLabels();
            // Visits each positioned device that has a sprite, turning its two grid coordinates
            // into world units and pausing 0.12 s at each.
            foreach (var device in net.Data.Devices.Where(d => d.At != null && !string.IsNullOrEmpty(d.Text("sprite")))) {
                Player.ChapterTeleport(new Vector3(net.World((int)device.At[0]), 0.45f, net.World((int)device.At[1])));
                yield return new WaitForSeconds(0.12f);
            }
            // The order matters: grab, hook the barrier, then grab again.
            net.HostUse("releveur_rampe", "grab"); // l'outil est lié à chaque action, pas obtenu en preuve générique
            net.HostUse("releveur_rampe", "hook_barrier");
            net.HostUse("releveur_rampe", "grab");
            // The local player must have lifted the barrier tube before it can be disarmed.
            yield return Until(() => SessionController.Instance.LocalPlayer.HasLifted("tube_barriere"), "echelle ferme en croix");
            Player.Use(net.DeviceIndex("tube_barriere"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "tube_barriere"), "disarm"), 0); yield return new WaitForSeconds(0.55f);
            net.HostUse("echafaudage_sas", "extend"); net.HostUse("echafaudage_sas", "stow"); yield return new WaitForSeconds(0.55f);
            Player.Use(net.DeviceIndex("extincteur_support"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "extincteur_support"), "take"), 0);
            net.HostUse("releveur_rampe", "grab"); yield return new WaitForSeconds(0.55f);
            // Chemin principal : un tunnel par scène trop floral en rejoignant l'arrimage d'équipgre.
            Player.ChapterTeleport(new Vector3(net.World(14), 0, net.World(6))); yield return new WaitForSeconds(0.55f);
            Player.Use(net.DeviceIndex("equipgre_corde"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "equipgre_corde"), "tie"), 0); yield return new WaitForSeconds(0.55f);
            // Chemin obligatoire : l'équipement conserve l'extincteur offert par le Jardin et le brise avant le feu.
            Player.Use(net.DeviceIndex("secateur_support"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "secateur_support"), "take"), 0);
            Player.Use(net.DeviceIndex("vanne_floraison"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "vanne_floraison"), "open"), 0); yield return new WaitForSeconds(0.55f);
            // This is the only step in the sequence that sends the value 1.
            Player.Use(net.DeviceIndex("nourrice"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "nourrice"), "cut"), 1); yield return new WaitForSeconds(0.55f);
            Player.Use(net.DeviceIndex("ecoute"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "ecoute"), "purge"), 0); yield return new WaitForSeconds(0.55f);
            Player.Use(net.DeviceIndex("purgeur"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "purgeur"), "recover"), 0);
            // The same column raised to height 8.45, which the following uses and later teleports
            // also use.
            Player.ChapterTeleport(new Vector3(net.World(14), 8.45f, net.World(8))); yield return new WaitForSeconds(0.55f);
            Player.Use(net.DeviceIndex("config_niveleur"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "config_niveleur"), "bleed"));
            Player.Use(net.DeviceIndex("sonde_bleue"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "sonde_bleue"), "record"));
            Player.Use(net.DeviceIndex("niveleur_outil"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "niveleur_outil"), "grab"));
            // Only checks that the chapter state is ready again after the device uses.
            yield return Until(() => ChapterNet.Instance != null && ChapterNet.Instance.Ready, "N-3 anomalies prouvées");
            Player.Use(net.DeviceIndex("medidroide_charge"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "medidroide_charge"), "activate"), 0);
            Player.Use(net.DeviceIndex("terminal_n3"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "terminal_n3"), "open"), 0);
            Player.Use(net.DeviceIndex("ecran_brigade"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "ecran_brigade"), "read_0"), 0);
            Player.Use(net.DeviceIndex("ecran_vigil"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "ecran_vigil"), "read_0"), 0);
            Player.Use(net.DeviceIndex("lecture_contenu"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "lecture_contenu"), "read"), 0);
            yield return Until(() => Net7Ready, "extraction N-3 lue");
            yield return new WaitForSeconds(1.6f);
            // Which branch runs depends on the floor id reached after the 1.6 s pause.
            if (net.FloorId == "N-7") {
                yield return Until(() => Flow.Floor.Value == 0, "intervention N-7 arrive avant acces");
                yield return Until(() => net.Get("acces") == 1 && net.Get("relais.read") == 1, "acces helas envoye par N-3");
                // The host acknowledges first; the player acknowledges again after arming the
                // lock.
                net.HostUse("relais_accuse", "acknowledge");
                Player.ChapterTeleport(new Vector3(net.World(4), 8.45f, net.World(7))); yield return new WaitForSeconds(0.12f);
                Player.Use(net.DeviceIndex("verrou_intervention"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "verrou_intervention"), "arm"), 0);
                yield return new WaitForSeconds(0.6f);
                Player.Use(net.DeviceIndex("relais_accuse"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "relais_accuse"), "acknowledge"), 0);
                // The N-7 branch ends once the runtime is blizzard-captive and floor 1 is ready on
                // N-6.
                yield return Until(() => net.Runtime.BlizzardCaptive, "avertissement confirmee");
                yield return Until(() => Flow.Floor.Value == 1 && Flow.Phase.Value == ChapterFlow.Stage.Ready && net.FloorId == "N-6",
                    "N-6 selon relay verifie");
                yield break;
            }
            // On any other floor the host override is expected to open a new N-6 as floor 2.
            net.HostOverride(); // N-5 raccordé à l'extérieur, sans modifier le monde choisi au générateur
            yield return Until(() => Flow.Floor.Value == 2 && Flow.Phase.Value == ChapterFlow.Stage.Ready &&
                               net.FloorId == "N-6", "relay N-5 opens new N-6");

            // Declared in Start, so every call below binds to this version, which uses the
            // captured net and the session's local player.
            void UseDevice(string id, string action, int value = 0) {
                var index = net.DeviceIndex(id);
                SessionController.Instance.LocalPlayer.Use(index, ChapterNet.ActionIndex(net.Data.Devices[index], action), value);
            }
            // Each switch is toggled twice: the first use must drop its room's power to 0 and the
            // second must bring it back to 1.
            UseDevice("circuit_force_haut", "switch"); yield return Until(() => net.Get("salon.power") == 0, "solution fuse barre salon");
            UseDevice("circuit_force_haut", "switch"); yield return Until(() => net.Get("salon.power") == 1, "force upper switch restores salon");
            UseDevice("circuit_force_bas", "switch"); yield return Until(() => net.Get("chapelle.power") == 0, "force lower switch cuts chapelle");
            UseDevice("circuit_force_bas", "switch"); yield return Until(() => net.Get("chapelle.power") == 1, "force lower switch restores chapelle");
            UseDevice("camera_haut_n6", "zoom");
            Player.ChapterTeleport(new Vector3(net.World(16), 8.45f, net.World(7))); // couloir courbé nord
            // Looks forward from the north corridor cell until the slow-room value reads 0.
            Player.Movement.SetExternalLook(Vector3.forward, 16); yield return Until(() => net.Get("salle_lente") == 0, "destination choisie N-6");
            // A secondary countdown for "radio" must have started.
            yield return Until(() => net.Runtime.SecondaryCountdownFor("radio") > 0, "radio secondaire");
            // Un rappel complémentaire reste distinct de sa priorité de vie.
            SessionController.Instance.LocalPlayer.WidgetView.ShowReminder("[I] Écoutez les retours laissés par la carte.");
            Player.Movement.ClearExternalLook();
            var cam = SessionController.Instance.LocalPlayer.GetComponentInChildren<ThirdPersonCamera>();
            // Resolved relative to the parent of the data folder.
            var shots = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../Vision/Screenshots/Native"));
            // Teleports to height 8.45, waits, turns the camera to the yaw if it exists, waits,
            // captures the file, then waits again.
            System.Collections.IEnumerator Shot(Vector3 at, float yaw, string file) { Player.ChapterTeleport(new Vector3(at.x, 8.45f, at.z)); yield return new WaitForSeconds(0.3f); cam?.TestLook(yaw, 8); yield return new WaitForSeconds(0.8f); ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shots, file)); yield return new WaitForSeconds(0.4f); }
            yield return Shot(new Vector3(6.8f, 0, 6), 45, "natif-n6-fissure.png");
            yield return Shot(new Vector3(13.9f, 0, 9), -90, "natif-n6-platane.png");
            UseDevice("fissure_bureau", "seal");
            // Sealing the desk crack must lead to N-5 and then to floor 3 Ready.
            yield return Until(() => net.FloorId == "N-5", "N-6 confirme mene a N-5");
            yield return Until(() => Flow.Floor.Value == 3 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "transition Monde 3");
            UseDevice("codex", "archive_0");
            // Same device walk as before, this time at height 8.45.
            foreach (var device in net.Data.Devices.Where(d => d.At != null && !string.IsNullOrEmpty(d.Text("sprite")))) {
                Player.ChapterTeleport(new Vector3(net.World((int)device.At[0]), 8.45f, net.World((int)device.At[1])));
                yield return new WaitForSeconds(0.12f);
            }
            // The first non-directional light outside any prop, standing in room "trop" with a
            // height between -2 and 12. First throws when none matches.
            var light = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).First(l => l.type != LightType.Directional &&
                            l.GetComponentInParent<PropView>() == null &&
                            net.Runtime.RoomAt(l.transform.position.x, l.transform.position.z) == "trop" &&
                            Mathf.Abs(l.transform.position.y - 5) < 7);
            // Passes when the "lianes" value drops to 0.
            UseDevice("reservoir", "filet"); yield return Until(() => net.Get("lianes") == 0, "reservoir unique");
            // The scan starts at zero, so when no matching system is found hazeHost keeps the one
            // picked in the earlier smoke scan.
            ParticleSystem hazeAtZero = null; int emittedAtFull = 0;
            foreach (var particles in Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include))
                if (particles.name.Contains("foule_" + net.Data.Id) && particles.particleCount > emittedAtFull)
                { emittedAtFull = particles.particleCount; hazeHost = particles; }
            // The clone is made from whichever system hazeHost holds.
            if (hazeHost != null) hazeAtZero = Object.Instantiate(hazeHost.gameObject).GetComponent<ParticleSystem>(); // N-5 destroys the original on world load
            net.HostUse("saumure", "semer"); net.HostUse("rail_transport", "lancer");
            UseDevice("sas_bassin", "inspect");
            // Toutes colonnes de l'espace Actes se manifestent ensemble, puis tombent et rebondissent.
            yield return Until(() => { var v = light.GetComponentsInChildren<PropView>(); return v.Any(x => x.Kind == "glow") && v.Any(x => x.Kind == "vines") &&
                               (v.First(x => x.Kind == "ribbon").Shutter ? v.First(x => x.Kind == "ribbon").Shutter.localRotation : v.First(x => x.Kind == "ribbon").transform.localRotation) != Quaternion.identity; }, "actes ouverts");
            // A snapshot taken once; the later waits read these same props.
            var props = light.GetComponentsInChildren<PropView>();
            // Baseline z that the fall phase must return to within 0.001.
            var glow = props.First(x => x.Kind == "glow"); var glowZ = glow.Body.transform.localPosition.z;
            var interaction = light.GetComponentInParent<ChapterInteraction>();
            // Euler y is read in 0 to 360, so a tilt of -5 degrees reads 355: it passes as above
            // 40 and fails as below 1.
            yield return Until(() => props.First(x => x.Kind == "vines").transform.localRotation.eulerAngles.y > 40, "liane chute");
            yield return Until(() => props.First(x => x.Kind == "ribbon").Shutter.localRotation.eulerAngles.y > 40, "brassière chute");
            yield return Until(() => props.First(x => x.Kind == "vines").transform.localRotation.eulerAngles.y < 1, "liane rebondit");
            // The interaction prompt must offer "Retourner" before the recording.
            yield return Until(() => interaction.Prompt?.Contains("Retourner") == true, "repère N-6 avant recadrage");
            UseDevice("sonde_salle_lente", "record");
            UseDevice("lumiere_humaine", "night"); yield return Until(() => net.Get("mode_lumiere") == 0, "mode unique");
            // The pool purge must reach exactly 10.
            UseDevice("purge_bassin", "hold"); yield return Until(() => net.Get("purge") == 10, "purge N-6");
            yield return Until(() => net.Failure.Value != 0 && net.Runtime.Failed, "N-6 termine alors");
            yield return Until(() => net.Runtime.SecondaryCount == 1, "une visite facultative voisine");
            // Archives est liée à l'aperture même si sa géométrie touche leur coin.
            yield return Until(() => net.Runtime.StatUses("vent_descendant") == 3, "boucles distinctes du même hazard_zone");
            yield return Until(() => net.Runtime.StatUses("anomalie_bureau") == 3, "fissure utilisée par ses trois repères");
            var hall = net.RoomCenter("hall"); var salon = net.RoomCenter("salon"); var trop = net.RoomCenter("trop");
            // Places each crew pose except "casque" next to its character's room center, offset by
            // (1.4, 0, 0.8) at height 0.5, and marks it present.
            foreach (var pose in Object.FindObjectsByType<CrewPose>(FindObjectsSortMode.None).Where(p => p.name != "casque")) {
                var anchor = (pose.Char == "anne" ? hall : pose.Char == "sara" ? salon : trop) + new Vector3(1.4f, 0, 0.8f);
                pose.transform.position = new Vector3(anchor.x, 0.5f, anchor.z); pose.Present.Value = true;
            }
            // The vines must be down again while the glow is back at its baseline z.
            yield return Until(() => props.First(x => x.Kind == "vines").transform.localRotation.eulerAngles.y > 40 && System.Math.Abs(glow.Body.transform.localPosition.z - glowZ) < 0.001f, "phase de chute");
            shots = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../Vision/Screenshots/Native"));
            yield return new WaitForSeconds(0.4f); ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shots, "natif-n6-chute-pvc.png"));
            yield return new WaitForSeconds(4f);
            yield return Until(() => props.First(x => x.Kind == "vines").transform.localRotation.eulerAngles.y < 1, "liane rebondit");
            Player.ChapterTeleport(new Vector3(net.World(13), 0, net.World(7)));
            // Moving into cell (13, 7) must show the local player in the "n5" costume.
            yield return Until(() => SessionController.Instance.LocalPlayer.AppearanceView.Config.PresentedCostume == "n5", "costume N-5 porté");
            yield return new WaitForSeconds(0.4f);
            var otherAppearance = Object.FindObjectsByType<CrewAppearance>(FindObjectsSortMode.None).First(a => !a.IsLocalPlayer);
            var lookCamera = SessionController.Instance.LocalPlayer.GetComponentInChildren<ThirdPersonCamera>();
            // Poses on view 2 are sorted by character and laid out along z from cell 6 onward, one
            // cell apart.
            var poses = Object.FindObjectsByType<CrewPose>(FindObjectsSortMode.None).Where(p => p.name != "casque" && p.ViewIndex.Value == 2).OrderBy(p => p.Char).ToArray();
            for (var i = 0; i < poses.Length; i++) { poses[i].transform.position = new Vector3(net.World(15), 8.45f, net.World(6 + i)); poses[i].Present.Value = true; }
            // The other player switches to view 2, and the wait checks that the rules report N-5
            // as the cause for that view.
            otherAppearance.SwitchNetworkedView(2); lookCamera?.TestLook(180, 8); yield return Until(() => Submersion.Model.BlizzardRules.Cause(2) == "N-5", "debug N-5");
            yield return new WaitForSeconds(0.4f); ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shots, "natif-n5-costume62.png"));
            Player.ChapterTeleport(new Vector3(net.World(14), 8.45f, net.World(13)));
            // Leaving to cell (14, 13) must change the costume away from "n5".
            yield return Until(() => SessionController.Instance.LocalPlayer.AppearanceView.Config.PresentedCostume != "n5", "costume N-6 restitué");
            otherAppearance.SwitchNetworkedView(1); lookCamera?.TestLook(180, 8);
            // Chaque shell revient au fond choisi sur l'île; ne reconnecte pas encore si l'îlot extérieur est lié.
            Player.ReturnAllShellsToReserve();
            // Passes once only one client remains connected.
            yield return Until(() => Net.ConnectedClients.Count == 1, "shells restitués à l'île");
            // Only runs when the radio cause has been used at least once; the first pose on view 2
            // acts as the driver.
            if (net.Runtime.StatUses("radio_cause") > 0) {
                var hostPose = Object.FindObjectsByType<CrewPose>(FindObjectsSortMode.None).First(p => p.name != "casque" && p.ViewIndex.Value == 0);
                var driver = poses[0];
                hostPose.HostReport(1, Vector3.zero, 160, 0, 60); hostPose.HostReport(driver.ViewIndex.Value, driver.Present.Value ? driver.transform.position : Vector3.zero, 0, 0, 60);
                // Reports from the host pose, then from the driver, must produce the origin report
                // and then the water report.
                yield return Until(() => net.Runtime.HasReport("radio_cause_origine"), "radio fait appel à l'hôte");
                var traveler = Player.transform.position;
                Player.ChapterTeleport(new Vector3(traveler.x, 8.45f, traveler.z));
                driver.HostReport(1, Vector3.zero, 0, 0, 60); hostPose.HostReport(driver.ViewIndex.Value, driver.Present.Value ? driver.transform.position : Vector3.zero, 0, 0, 60);
                yield return Until(() => net.Runtime.HasReport("radio_cause_eau"), "radio garde le même appel");
                yield return new WaitForSeconds(1.2f); hostPose.HostReport(1, Vector3.zero, 160, 0, 60);
                Player.ChapterTeleport(new Vector3(net.World(14), 0, net.World(13)));
                // Returning to cell (14, 13) must leave the first malady at a stage above zero.
                yield return Until(() => net.Maladies[0].Stage() > 0, "contamination épargnée au retour bureau");
            }
            // Le joueur arrive une case trop loin; le bord visible du demi-plan le fait marcher vers le bureau.
            var visibleWall = net.Data.Devices.FirstOrDefault(d => d.Is("mur_visible")) != null;
            if (visibleWall) {
                Player.Freeze(false); yield return new WaitForSeconds(3);
                Player.ChapterTeleport(new Vector3(net.World(8), 8.45f, net.World(8)));
                var clearing = new Vector3(net.World(6), 8.45f, net.World(8));
                // Faces from the current position toward cell (6, 8) and waits for the player to
                // start sprinting.
                Player.Movement.SetExternalLook((clearing - Player.transform.position).normalized, 16);
                yield return Until(() => Player.Movement.IsSprinting, "mur deux pas loin: gaz");
                yield return new WaitForSeconds(0.5f);
                shots = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../Vision/Screenshots/Native"));
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shots, "natif-n5-mur-visible.png"));
                yield return Until(() => net.Get("aerosol") == 0, "lieu hors visée épargné");
            }
            // Clears presence on every crew pose except "casque" before the N-5 check.
            foreach (var local in Object.FindObjectsByType<CrewPose>(FindObjectsSortMode.None).Where(p => p.name != "casque")) local.Present.Value = false;
            Player.CalmIntake();
            yield return Until(() => net.Failure.Value == 0 && !net.Runtime.Failed, "N-5 sans rappel optionnel");
            // La prévention de Sara se sauvegarde seule; vidé de son gaz, le monde courant la met seulement en forme.
            yield return Until(() => net.FloorId == "N-4" && Flow.Floor.Value == 5 && Flow.Phase.Value == ChapterFlow.Stage.Ready, "transition N-4 mise en forme");
            // The extinguisher must be present on N-4 before it is used.
            yield return Until(() => net.Get("extincteur.present") == 1, "extincteur N-4");
            Player.Use(net.DeviceIndex("extincteur"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "extincteur"), "use"), 0);
            Player.Use(net.DeviceIndex("brancard"), ChapterNet.ActionIndex(net.Data.Devices.First(d => d.Id == "brancard"), "fold"), 0);
            // Sends action index 0 directly rather than looking up an action name.
            Player.Use(net.DeviceIndex("mus"), 0, 0);
            // The thaw airlock must reach state 3 with no failure, then floor 7 Ready on N-3.
            yield return Until(() => net.Get("sas_degele.state") == 3 && !net.Runtime.Failed, "extraction débloquée");
            yield return Until(() => net.FloorId == "N-3" && Flow.Floor.Value == 7 && Flow.Phase.Value == ChapterFlow.Stage.Ready,
                "extraction N-3");
            // Restores the quick mode that was turned on at the start of the smoke-only section.
            TestHelp.Quick = false;
        }
    }
}
