/*
 * Builds every menu screen of the game with UI Toolkit and keeps the visible screen in step with
 * the network session. Show is the single place where the current screen changes: it clears the
 * root and calls one Build method, and Update calls it again whenever the lobby, pause or title
 * state no longer matches the session. Any action that starts hosting or joining goes through
 * Begin, which stores a static Pending request and sets static flags on ChapterFlow and
 * ChapterNet. Begin then either reloads the core scene, so that Start of the new instance runs the
 * request, or runs it at once through RunPending. Keyboard and gamepad navigation walks the
 * visible enabled buttons in tree order. Command-line coroutines (Shots, Flow, Coop) drive the
 * screens by themselves, log marker lines and quit with exit code 1 when a step times out.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Submersion.Model;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Submersion
{
    /// <summary>Menus du jeu : principal, expédition, salon, pause, options, crédits.</summary>
    public sealed class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only while it still points to this component,
        /// so a newer instance registered first is never wiped.
        /// </summary>
        public static GameMenu Instance { get; private set; }

        /// <summary>
        /// True whenever any screen other than None is built; Update pushes this value into
        /// session.SetMenu so the session's menu flag follows what is actually on screen.
        /// </summary>
        public static bool Visible => Instance != null && Instance.screen != Screen.None;

        /// <summary>
        /// Exactly one screen is shown at a time; None means the document's GameObject is
        /// deactivated and nothing is drawn.
        /// </summary>
        private enum Screen { None, Title, NewGame, Join, Lobby, Pause, Options, Credits, Chronicle, Free, Slots, Weekly, Profile, Resume, Extras }

        /// <summary>Vrai quand le titre doit apparaître : pas dans une scène de jeu lancée en ligne de commande.</summary>
        public static bool ShouldRun => !CommandLine.Has("--mode");

        /// <summary>Action différée jusqu'au chargement de la scène cœur.</summary>
        private enum Pending { None, HostInternet, HostLocal, JoinCode, JoinAddress }

        /// <summary>
        /// Begin compares the active scene name with this value to decide between reloading the
        /// scene and running the request in place.
        /// </summary>
        private const string CoreScene = "ChapterCore";

        /// <summary>
        /// Static so the request outlives the scene load started by Reload; Start of the instance
        /// in the loaded scene sees it and calls RunPending, which resets it to None before
        /// awaiting.
        /// </summary>
        private static Pending pending = Pending.None;
        private static string pendingText = "";
        /// <summary>
        /// Used only for the direct (local) start and joins by address, and shown in the lobby as
        /// the local port when there is no join code.
        /// </summary>
        private static ushort pendingPort = 7777;

        private SessionController session;
        private UIDocument document;
        private VisualElement root;

        /// <summary>
        /// The screen currently built; back is where the Options screen returns to (Title or Pause)
        /// and also chooses the Options backdrop.
        /// </summary>
        private Screen screen;
        private Screen back = Screen.Title;
        /// <summary>
        /// Raw French tab key matched by the switch in BuildOptions; any value other than the first
        /// three falls through to the game tab.
        /// </summary>
        private string optionsTab = "Affichage";
        /// <summary>
        /// Non-null while a control waits for a new key: Update then calls CaptureKey instead of
        /// Navigate, and Show clears it whenever a screen other than Options is shown.
        /// </summary>
        private Act? rebinding;
        /// <summary>
        /// Message shown on the title and join screens; RunPending fills it with session.Status
        /// when a start fails, and Continue fills it when it has to move the resume floor.
        /// </summary>
        private string status = "";
        /// <summary>
        /// Text field values kept in fields because every rebuild creates new TextFields; the new
        /// field is filled from these values.
        /// </summary>
        private string code = "";
        private string address = "";
        /// <summary>
        /// Parsed with ushort.TryParse wherever a local port is needed; an unparsable value falls
        /// back to 7777.
        /// </summary>
        private string port = "7777";
        private Font regular;
        private Font condensed;
        /// <summary>
        /// Countdown in unscaled seconds; when it reaches zero on the Lobby, NewGame or Join
        /// screen, that screen is rebuilt and the countdown restarts at 0.5. Setting it to 1e9
        /// holds off the rebuild.
        /// </summary>
        private float refresh;
        /// <summary>
        /// Index into ChapterFlow.FloorContent chosen on the free chapter screen; -1 means no floor
        /// picked yet, which hides the start buttons.
        /// </summary>
        private int freeFloor = -1;
        /// <summary>
        /// Catalog slot identifier shown in the profile screen; its values match the cases of
        /// SlotLabel.
        /// </summary>
        private string profileSlot = "combinaison";
        /// <summary>
        /// Save slot a new campaign will be written to; set from Slots.ForNewGame when a new game
        /// starts and copied into ChapterNet.Slot by Begin for hosted new games.
        /// </summary>
        private int newSlot = 1;
        /// <summary>
        /// Expand flags for the slot picker on the new game screen and the address section on the
        /// join screen; they are reset by the Retour links.
        /// </summary>
        private bool slotsOpen;
        private bool localOpen;
        /// <summary>
        /// autoCopied limits the lobby's automatic clipboard copy to once per RunPending;
        /// copiedUntil is the unscaled time until which the copy button shows its confirmation
        /// label.
        /// </summary>
        private bool autoCopied;
        private float copiedUntil;

        /// <summary>
        /// Its length (four) is both the denominator of the lobby counter and the number of crew
        /// cards drawn.
        /// </summary>
        private static readonly string[] Crew = { "T-1 Marchand", "T-2 Benali", "T-3 Garnier", "T-4 Fontaine" };
        /// <summary>
        /// Static so the co-op test runs once per process even though Start runs again on each
        /// instance created by a scene reload.
        /// </summary>
        private static bool coopStarted;

        /// <summary>Essai automatique : parcourt les écrans, capture, sort.</summary>
        private static string flowFolder;
        /// <summary>
        /// Index into the list of visible enabled buttons that Navigate rebuilds every frame; -1
        /// means nothing is highlighted. Show resets it whenever the screen changes.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// Unscaled time before which a held stick produces no further step; 0 lets the next tilt
        /// step at once.
        /// </summary>
        private float repeatAt;
        /// <summary>
        /// The button that currently carries the "choisi" class, so Light can remove it when the
        /// highlight moves.
        /// </summary>
        private Button lit;
        /// <summary>
        /// Shared across instances: the gradient texture is built on first use and reused by every
        /// later backdrop.
        /// </summary>
        private static Texture2D gradient;

        /// <summary>
        /// Sets up the singleton, the session link, menu music, fonts and a panel created in code.
        /// Either font may fail to load; every use checks for null.
        /// </summary>
        void Awake()
        {
            Instance = this;
            session = GetComponent<SessionController>();
            gameObject.AddComponent<MenuMusic>();
            regular = Resources.Load<Font>("UI/Fonts/Barlow-Regular");
            condensed = Resources.Load<Font>("UI/Fonts/BarlowCondensed-SemiBold");

            PanelSettings settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/MenuTheme");
            // The panel scales against a 1920 × 1080 reference, and a match of 0.5 blends width
            // and height equally; sorting order 100 draws it above panels with a lower order.
            settings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            settings.referenceResolution = new Vector2Int(1920, 1080);
            settings.match = 0.5f;
            settings.sortingOrder = 100;

            // Le document naît désactivé : ses callbacks sont inscrits quand l'écran s'affiche, pas au démarrage de la scène.
            GameObject go = new("Menu du jeu");
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            document = go.AddComponent<UIDocument>();
            document.panelSettings = settings;
            go.SetActive(true);
            GameSettings.Apply();
        }

        /// <summary>
        /// Caches the document root and attaches the menu style sheet once and the regular font as
        /// the default. It must run again after the document's GameObject has been reactivated,
        /// which is why Show nulls root in that case.
        /// </summary>
        private void Prepare()
        {
            root = document.rootVisualElement;
            StyleSheet style = Resources.Load<StyleSheet>("UI/Menu");
            // The Contains check keeps a second call from stacking the same style sheet twice.
            if (style != null && !root.styleSheets.Contains(style)) root.styleSheets.Add(style);
            if (regular != null) root.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(regular));
        }

        /// <summary>
        /// Runs in every instance, including the one created after Begin reloaded the core scene,
        /// so it is where a stored Pending request is carried out.
        /// </summary>
        void Start()
        {
            Prepare();
            // Checked before RunPending consumes pending: a set flowFolder plus a pending request
            // means this instance was created by the reload that Shots started with --menu-flow.
            if (flowFolder != null && pending != Pending.None) StartCoroutine(Flow());
            if (pending != Pending.None)
                RunPending();
            else
                Show(session != null && session.Active ? Screen.None : Screen.Title);
            string shots = CommandLine.Value("--menu-shots");
            // Skipped once flowFolder is set so the reloaded instance does not repeat the
            // captures.
            if (!string.IsNullOrEmpty(shots) && flowFolder == null) StartCoroutine(Shots(shots));
            string coop = CommandLine.Value("--menu-coop");
            if (coop == "host" || coop == "join")
            {
                if (!coopStarted) { coopStarted = true; StartCoroutine(Coop(coop == "host")); }
            }
        }

        /// <summary>
        /// Command-line co-op run: the host creates an internet game in a fresh slot, the joiner
        /// uses --code, both wait for the lobby, the host waits for the team and launches, and both
        /// wait for the chapter to be ready. Each wait has a deadline, and the local fail logs the
        /// phase with session.Status and quits with code 1.
        /// </summary>
        private IEnumerator Coop(bool host)
        {
            void fail(string phase)
            {
                Debug.LogError("MENU_COOP_FAIL " + (host ? "host" : "join") + " " + phase + " : " + session.Status);
                Application.Quit(1);
            }
            yield return new WaitForSecondsRealtime(1f);
            if (host)
            {
                newSlot = ChapterNet.Slots.ForNewGame();
                Begin(Pending.HostInternet, "", 0, false);
            }
            else
            {
                Begin(Pending.JoinCode, CommandLine.Value("--code"), 0, false);
            }
            // The lobby must be reached within 60 s of the start request.
            float deadline = Time.realtimeSinceStartup + 60f;
            yield return new WaitForSecondsRealtime(0.5f);
            // L'hôte a son code dès ce moment ; le visiteur ne l'obtient qu'en étant dans le salon.
            while (!session.Active || !InLobby || (host && string.IsNullOrEmpty(session.JoinCode)))
            {
                // Fails at once when the session is neither starting nor running, meaning the
                // start attempt ended without a session.
                if ((!session.Busy && !session.Active) || Time.realtimeSinceStartup > deadline) { fail("salon"); yield break; }
                yield return null;
            }
            // The host logs its join code on a marker line; the joiner logs how many players are
            // spawned.
            Debug.Log(host ? "MENU_COOP_CODE " + session.JoinCode : "MENU_COOP_LOBBY joueurs " + Present());
            string shot = CommandLine.Value("--coop-shot");
            if (!string.IsNullOrEmpty(shot))
            {
                yield return new WaitForSecondsRealtime(host ? 6f : 2f);   // laisse le salon se remplir
                // The role is inserted before the extension, for example "coop.png" becomes
                // "coop-host.png" or "coop-join.png".
                ScreenCapture.CaptureScreenshot(shot.Replace(".png", "-" + (host ? "host" : "join") + ".png"));
            }
            if (host)
            {
                // Team size to wait for comes from --players, with 2 when the argument is missing
                // or not a number.
                int wanted = int.TryParse(CommandLine.Value("--players"), out int n) ? n : 2;
                deadline = Time.realtimeSinceStartup + 150f;
                // Up to 150 s for the spawned player count to reach the wanted size; the failure
                // message carries the count, for example "équipe 1/2".
                while (Present() < wanted)
                {
                    if (Time.realtimeSinceStartup > deadline) { fail("équipe " + Present() + "/" + wanted); yield break; }
                    yield return null;
                }
                Debug.Log("MENU_COOP_ALL " + Present());
                yield return new WaitForSecondsRealtime(2f);   // tout le monde a son perso
                // Only the host launches; both roles then fall through to the same readiness wait.
                ChapterFlow.Instance.Launch();
            }
            deadline = Time.realtimeSinceStartup + 180f;
            // Up to 180 s for ChapterNet to exist and report Ready; a dropped session fails this
            // phase early.
            while (ChapterNet.Instance == null || !ChapterNet.Instance.Ready)
            {
                if (!session.Active || Time.realtimeSinceStartup > deadline) { fail("départ"); yield break; }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(3f);
            Debug.Log("MENU_COOP_OK " + (host ? "host" : "join") + " étage " + ChapterNet.Instance.FloorId + " joueurs " + Present());
        }

        /// <summary>
        /// Counts NetworkPlayer objects in the loaded scenes that are spawned on the network, the
        /// local player included; used by the lobby counter and the co-op waits.
        /// </summary>
        private static int Present()
        {
            return FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None).Count(p => p.IsSpawned);
        }

        /// <summary>Parcourt tous les écrans du menu, capture chacun, quitte.</summary>
        private IEnumerator Shots(string folder)
        {
            // Creates the output folder, and does nothing when it already exists.
            Directory.CreateDirectory(folder);
            // Each entry sets up state and shows a screen. The "1b" entry sets selected after Show
            // because Show resets it, so Navigate highlights the third button on the next frame.
            // The first options entry sets back to Title, and the following option tabs keep that
            // backdrop.
            var plan = new List<(string name, System.Action show)>
            {
                ("1-titre", () => Show(Screen.Title)),
                ("1b-manette", () => { Show(Screen.Title); selected = 2; }),
                ("2-nouvelle", () => Show(Screen.NewGame)),
                ("3-rejoindre", () => Show(Screen.Join)),
                ("3b-extras", () => Show(Screen.Extras)),
                ("3c-continuer", () => Show(Screen.Resume)),
                ("4-affichage", () => { back = Screen.Title; optionsTab = "Affichage"; Show(Screen.Options); }),
                ("5-audio", () => { optionsTab = "Audio"; Show(Screen.Options); }),
                ("6-commandes", () => { optionsTab = "Commandes"; Show(Screen.Options); }),
                ("7-jeu", () => { optionsTab = "Jeu"; Show(Screen.Options); }),
                ("8-credits", () => Show(Screen.Credits)),
                ("9-parties", () => Show(Screen.Slots)),
            };
            yield return new WaitForSecondsRealtime(1.5f);
            foreach (var (name, show) in plan)
            {
                show();
                // Holds off the periodic rebuild of NewGame and Join for the time of the capture.
                refresh = 1e9f;
                yield return new WaitForSecondsRealtime(0.6f);
                // CaptureScreenshot writes its file after rendering rather than during this call;
                // the 0.4 s wait leaves time for it before the next screen replaces this one.
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, name + ".png"));
                yield return new WaitForSecondsRealtime(0.4f);
            }
            Debug.Log("MENU_SHOTS_OK " + folder);
            // Without --menu-flow the run ends here. With it, the folder is kept in the static
            // flowFolder and a local game is hosted on port 7790.
            if (!CommandLine.Has("--menu-flow")) Application.Quit(); else
            {
                flowFolder = folder;
                // True when the active scene is not the core scene: Begin then reloads it and the
                // new instance's Start starts Flow. Otherwise Begin runs the request in place,
                // pending is already None, and Flow must be started here.
                bool fromCore = SceneManager.GetActiveScene().name != CoreScene;
                Begin(Pending.HostLocal, "", 7790, false);
                if (!fromCore) StartCoroutine(Flow());
            }
        }

        /// <summary>
        /// Continues the automated run in the core scene: waits for the lobby, captures it,
        /// launches, captures the intro at fixed times when one is scheduled, then captures the
        /// game and quits. A step past its deadline logs MENU_FLOW_FAIL with the phase and quits
        /// with code 1.
        /// </summary>
        private IEnumerator Flow()
        {
            void fail(string phase)
            {
                Debug.LogError("MENU_FLOW_FAIL " + phase);
                Application.Quit(1);
            }
            float deadline = Time.realtimeSinceStartup + 40f;
            // Both conditions are needed: screen tells that the lobby was built, and InLobby tells
            // that the network state really is the lobby.
            while (screen != Screen.Lobby || !InLobby)
            {
                if (Time.realtimeSinceStartup > deadline) { fail("salon"); yield break; }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            ScreenCapture.CaptureScreenshot(Path.Combine(flowFolder, "9-salon.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            ChapterFlow.Instance.Launch();
            deadline = Time.realtimeSinceStartup + 30f;
            // The launch counts as done once the lobby state is gone and Update has hidden the
            // menu.
            while (InLobby || screen != Screen.None)
            {
                if (Time.realtimeSinceStartup > deadline) { fail("lancement"); yield break; }
                yield return null;
            }
            // A negative IntroStart means no intro was scheduled, and the intro captures are
            // skipped.
            if (ChapterFlow.Instance.IntroStart.Value >= 0d)
            {
                // Captures de l'introduction à des instants fixes depuis son début.
                double start = ChapterFlow.Instance.IntroStart.Value;
                // The times are seconds of server time after IntroStart; each capture waits until
                // that much time has passed since the intro began.
                foreach (var (at, name) in new[] { (2.6f, "10a-intro-lieu"), (11f, "10b-intro-cage"), (21f, "10c-intro-radio"), (41.6f, "10d-intro-arrivee"), (46.4f, "10e-intro-48h") })
                {
                    while (NetworkManager.Singleton.ServerTime.Time - start < at) yield return null;
                    ScreenCapture.CaptureScreenshot(Path.Combine(flowFolder, name + ".png"));
                }
                deadline = Time.realtimeSinceStartup + 30f;
                while (ChapterNet.Instance == null || !ChapterNet.Instance.Ready)
                {
                    if (Time.realtimeSinceStartup > deadline) { fail("réveil"); yield break; }
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.8f);
                ScreenCapture.CaptureScreenshot(Path.Combine(flowFolder, "10f-reveil.png"));
                Debug.Log("MENU_FLOW_INTRO_OK");
            }
            yield return new WaitForSecondsRealtime(3f);
            ScreenCapture.CaptureScreenshot(Path.Combine(flowFolder, "10-jeu.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            // The null-conditional keeps the final log line from throwing when ChapterNet has
            // disappeared.
            Debug.Log("MENU_FLOW_OK étage " + ChapterNet.Instance?.FloorId);
            Application.Quit();
        }

        /// <summary>
        /// The lobby is the state where a menu-started session is running, ChapterNet is spawned
        /// with no floor loaded (FloorIndex below 0), the flow has not failed and no intro has been
        /// scheduled. Launching sets IntroStart or a floor and ends it, and a lost session ends it
        /// too.
        /// </summary>
        private bool InLobby => session.Active && ChapterFlow.MenuRequested
            && ChapterNet.Instance != null && ChapterNet.Instance.IsSpawned && ChapterNet.Instance.FloorIndex.Value < 0
            && ChapterFlow.Instance != null && ChapterFlow.Instance.Phase.Value != ChapterFlow.Stage.Failed
            && ChapterFlow.Instance.IntroStart.Value < 0d;

        // --- navigation ------------------------------------------------

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Each frame: input (key capture or navigation), then the screen is reconciled with the
        /// session state, then the session's menu flag is synced, then the periodic rebuild runs.
        /// The sync comes after the screen changes so that it sees this frame's screen.
        /// </summary>
        void Update()
        {
            if (session == null) return;
            // While a key is being captured, menu navigation is off so the pressed key is not also
            // taken as a move or a submit.
            if (rebinding != null) CaptureKey();
            else Navigate();
            bool lobby = InLobby;
            // Any menu screen is replaced by the lobby while the lobby state holds, except
            // Options, which a player may have opened on purpose.
            if (lobby && screen != Screen.Lobby && screen != Screen.Options)
                Show(Screen.Lobby);

            // L'hôte a quitté ou la partie s'est coupée : retour au principal.
            if (!lobby && !session.Busy && screen == Screen.Lobby)
            {
                // The session menu flag is dropped only while the session still runs; if the
                // session is gone there is nothing to release.
                Show(Screen.None);
                if (session.Active) session.SetMenu(false);
            }

            // Hors du salon, l'écran de pause suit le menu de la session.
            if (session.Active && !lobby)
            {
                if (session.MenuOpen && screen == Screen.None) Show(Screen.Pause);
                if (!session.MenuOpen && screen == Screen.Pause) Show(Screen.None);
            }

            // With no session and nothing starting, a screen that only makes sense during a
            // session (hidden, pause, lobby) falls back to the title.
            if (!session.Active && !session.Busy && (screen == Screen.None || screen == Screen.Pause || screen == Screen.Lobby))
                Show(Screen.Title);

            // For example, the lobby screen is visible while the session menu is closed, so the
            // menu is opened; this keeps the session's menu flag equal to Visible.
            if (session.Active && Visible != session.MenuOpen) session.SetMenu(Visible);

            if ((refresh -= Time.unscaledDeltaTime) <= 0f)
            {
                if (screen == Screen.Lobby || screen == Screen.NewGame || screen == Screen.Join)
                {
                    refresh = 0.5f;
                    // Rebuilding the same screen keeps selected, because Show resets it only when
                    // the screen changes.
                    Show(screen);   // LAN : le compteur suit l'ordinateur qui se connecte
                }
            }
        }

        /// <summary>Navigation au clavier et à la manette : on parcourt les boutons visibles dans l'ordre, on valide ou on revient en arrière.</summary>
        private void Navigate()
        {
            // Nothing to navigate while the menu is hidden; the highlight is dropped so that no
            // stale class remains.
            if (root == null || screen == Screen.None || !document.gameObject.activeSelf)
            {
                Light(null);
                return;
            }

            // Un champ de saisie qui a le focus garde le clavier pour lui.
            if (root.focusController?.focusedElement is TextField) return;

            // Buttons come in tree order, which is the order in which the Build methods added
            // them, so down follows the layout order of the screen. Disabled and undisplayed
            // buttons are skipped.
            var buttons = root.Query<Button>().ToList().Where(b => b.enabledInHierarchy && b.resolvedStyle.display != DisplayStyle.None).ToList();
            if (buttons.Count == 0) { Light(null); return; }

            var keys = Keyboard.current;
            var pad = Gamepad.current;
            bool up = keys?.upArrowKey.wasPressedThisFrame == true || pad?.dpad.up.wasPressedThisFrame == true;
            bool down = keys?.downArrowKey.wasPressedThisFrame == true || pad?.dpad.down.wasPressedThisFrame == true;
            // Stick incliné : un pas à intervalle régulier ; revenu au centre, la répétition repart à zéro.
            float stick = pad != null ? pad.leftStick.ReadValue().y : 0f;
            // A stick tilted past 0.6 steps once and then again every 0.25 s while held. Only
            // falling under 0.3 resets the repeat, so between 0.3 and 0.6 the stick neither steps
            // nor resets.
            if (Mathf.Abs(stick) > 0.6f && Time.unscaledTime >= repeatAt)
            {
                repeatAt = Time.unscaledTime + 0.25f;
                if (stick > 0f) up = true; else down = true;
            }
            if (Mathf.Abs(stick) < 0.3f) repeatAt = 0f;

            // The first move always lands on the first button. After that the index wraps: with 5
            // buttons, up from 0 gives (0 − 1 + 5) % 5 = 4, and down from 4 gives 0.
            if (up || down) selected = selected < 0 ? 0 : (selected + (down ? 1 : -1) + buttons.Count) % buttons.Count;
            // A rebuild can leave fewer buttons than before; the index is pulled back to the last
            // one.
            if (selected >= buttons.Count) selected = buttons.Count - 1;
            if (selected >= 0) Light(buttons[selected]);

            bool submit = keys?.enterKey.wasPressedThisFrame == true || keys?.spaceKey.wasPressedThisFrame == true || pad?.buttonSouth.wasPressedThisFrame == true;
            // Escape counts as cancel only with no active session; during a session only the
            // gamepad east button cancels here.
            bool cancel = pad?.buttonEast.wasPressedThisFrame == true || (!session.Active && keys?.escapeKey.wasPressedThisFrame == true);
            if (submit && selected >= 0) Press(buttons[selected]);
            else if (cancel)
            {
                // Cancel presses the first button marked "retour"; the button helpers add that
                // class to any button created with the text "Retour".
                var backButton = buttons.FirstOrDefault(b => b.ClassListContains("retour"));
                if (backButton != null) Press(backButton);
            }
        }

        /// <summary>Le texte d'un bouton : souvent un enfant « libelle », parfois directement le bouton.</summary>
        private static string Label(Button b)
        {
            // Returns the button's own text when it has one, otherwise the text of its first Label
            // descendant, or null when there is none; MenuButton puts its text in a child Label.
            return string.IsNullOrEmpty(b.text) ? b.Q<Label>()?.text : b.text;
        }

        /// <summary>Déclenche un bouton comme le ferait un clic souris : la navigation clavier d'UI Toolkit, hors champ de texte.</summary>
        private static void Press(Button b)
        {
            using NavigationSubmitEvent e = NavigationSubmitEvent.GetPooled();
            // The Button's clickable reacts to a navigation submit event, so the onClick given at
            // construction runs as it would on a mouse click; the using statement returns the
            // pooled event.
            e.target = b;
            b.SendEvent(e);
        }

        /// <summary>Surbrillance du bouton choisi, par la classe « choisi ».</summary>
        private void Light(Button b)
        {
            // Calling it again with the same button does nothing; null removes the highlight.
            if (lit == b) return;
            lit?.RemoveFromClassList("choisi");
            lit = b;
            b?.AddToClassList("choisi");
        }

        /// <summary>
        /// The only method that changes screen. It resets the per-screen state, hides the document
        /// for None, and for any other screen reactivates it when needed and rebuilds the whole
        /// tree from scratch.
        /// </summary>
        private void Show(Screen next)
        {
            // Leaving Options cancels any key capture in progress, so a later key press cannot
            // rebind a control by surprise.
            if (next != Screen.Options) rebinding = null;
            if (next != screen) selected = -1;   // l'ancien index visait un autre menu
            // root.Clear discards the old buttons; forgetting lit keeps Light from comparing
            // against a button that no longer exists.
            lit = null;
            screen = next;
            refresh = 0.5f;   // the periodic rebuild starts again on each screen (BuildJoin pushes it out)
            if (document == null) return;
            if (next == Screen.None)
            {
                // Hiding deactivates the document's GameObject; the next shown screen reactivates
                // it through the branch below.
                if (document.gameObject.activeSelf) document.gameObject.SetActive(false);
                session?.RefreshCursor();
                return;
            }
            if (!document.gameObject.activeSelf)
            {
                document.gameObject.SetActive(true);
                // Once the document has been reactivated, the root is fetched from it again and
                // prepared, rather than reusing the cached element.
                root = null;
            }
            if (root == null)
            {
                Prepare();
            }
            root.Clear();
            root.pickingMode = next == Screen.None ? PickingMode.Ignore : PickingMode.Position;
            switch (next)
            {
                case Screen.Title: BuildTitle(); break;
                case Screen.NewGame: BuildNewGame(); break;
                case Screen.Join: BuildJoin(); break;
                case Screen.Lobby: BuildLobby(); break;
                case Screen.Pause: BuildPause(); break;
                case Screen.Options: BuildOptions(); break;
                case Screen.Credits: BuildCredits(); break;
                case Screen.Chronicle: BuildChronicle(); break;
                case Screen.Free: BuildFree(); break;
                case Screen.Weekly: BuildWeekly(); break;
                case Screen.Profile: BuildProfile(); break;
                case Screen.Slots: BuildSlots(); break;
                case Screen.Resume: BuildResume(); break;
                case Screen.Extras: BuildExtras(); break;
            }
            session?.RefreshCursor();
        }

        // --- assembly de l'interface -------------------------------------

        private VisualElement Backdrop(bool side)
        {
            // Stacks three layers on root in drawing order: the background picture (set only when
            // the resource loads), a veil, and with side set the left gradient on top. Returns the
            // background element.
            VisualElement ecran = new();
            ecran.AddToClassList("ecran");
            Texture2D sceneBg = Resources.Load<Texture2D>("UI/fond_menu");
            if (sceneBg != null)
                ecran.style.backgroundImage = new StyleBackground(sceneBg);
            root.Add(ecran);

            VisualElement voile = new(); voile.AddToClassList("voile"); root.Add(voile);
            if (side)
            {
                VisualElement lateral = new(); lateral.AddToClassList("voile-lateral");
                lateral.style.backgroundImage = new StyleBackground(Gradient());
                root.Add(lateral);
            }
            return ecran;
        }

        /// <summary>Dégradé du voile latéral : sombre à gauche, transparent à droite. Généré une fois.</summary>
        private static Texture2D Gradient()
        {
            // Built once and shared by every backdrop; later calls return the cached texture.
            if (gradient != null) return gradient;
            Texture2D texture = new Texture2D(256, 1, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            gradient = texture;
            for (int x = 0; x < 256; x++)
            {
                // The left 40 % stays fully dark. For x above 102, t rises from 0 to 1 at x = 255,
                // and the smoothstep curve fades the alpha from 0.96 to 0: at x = 178, t ≈ 0.50
                // and alpha ≈ 0.48.
                float t = Mathf.Clamp01((x / 255f - 0.4f) / 0.6f);
                float a = 0.96f * (1f - t * t * (3f - 2f * t));   // palier doux, pas une marche
                gradient.SetPixel(x, 0, new Color(0.012f, 0.030f, 0.045f, a));
            }
            gradient.Apply();
            return gradient;
        }

        /// <summary>
        /// Every text goes through Loc.L, so callers pass the source text and never an already
        /// translated one, except for session messages and numbers.
        /// </summary>
        private Label Text(string text, string cls, VisualElement parent, bool title = false)
        {
            Label label = new(Loc.L(text));
            label.AddToClassList(cls);
            if (title && condensed != null) label.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(condensed));
            parent.Add(label);
            return label;
        }

        /// <summary>
        /// kind may hold several space-separated classes, for example "bouton-principal
        /// detail-visible". The optional detail line is added inside the button, so it is part of
        /// the button's click area.
        /// </summary>
        private Button MenuButton(string text, System.Action onClick, VisualElement parent, string detail = null, bool enabled = true, string kind = null)
        {
            Button button = new(onClick);
            button.AddToClassList("bouton");
            if (kind != null) foreach (string extra in kind.Split(' ')) button.AddToClassList(extra);
            // The comparison is made on the untranslated text, so the back button is found for
            // Navigate's cancel in any language.
            if (text == "Retour") button.AddToClassList("retour");
            // Le libellé est un enfant Label qui laisse passer les clics vers le bouton.
            Label label = new(Loc.L(text)); label.pickingMode = PickingMode.Ignore;
            if (condensed != null) label.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(condensed));
            button.Add(label);
            // Le texte descriptif appartient au bouton : le groupe ne ferme pas la bordure entre les deux.
            if (detail != null)
            {
                Label descr = new(Loc.L(detail)); descr.pickingMode = PickingMode.Ignore;
                descr.AddToClassList("bouton-detail");
                button.Add(descr);
            }
            button.SetEnabled(enabled);
            parent.Add(button);
            return button;
        }

        /// <summary>
        /// Text link variant: the label is set as the button's own text instead of a child Label.
        /// </summary>
        private Button Link(string text, System.Action onClick, VisualElement parent, bool enabled = true)
        {
            Button button = new(onClick) { text = Loc.L(text) };
            button.AddToClassList("lien");
            if (text == "Retour") button.AddToClassList("retour");
            if (condensed != null) button.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(condensed));
            button.SetEnabled(enabled);
            parent.Add(button);
            return button;
        }

        /// <summary>
        /// Panel action button; main adds the highlighted style used for the primary action of a
        /// panel.
        /// </summary>
        private Button ActionButton(string text, System.Action onClick, VisualElement parent, bool main = false, bool enabled = true)
        {
            Button button = new(onClick) { text = Loc.L(text) };
            button.AddToClassList("action");
            if (main) button.AddToClassList("action-principale");
            if (text == "Retour") button.AddToClassList("retour");
            button.SetEnabled(enabled);
            parent.Add(button);
            return button;
        }

        /// <summary>
        /// Column with a screen title and either a subtitle or an empty spacer box, so the buttons
        /// start at the same height with or without a subtitle.
        /// </summary>
        private VisualElement Column(string title, string subtitle = null)
        {
            VisualElement col = new(); col.AddToClassList("colonne");
            root.Add(col);
            Text(title, "titre-ecran", col, title: true);
            if (subtitle != null) Text(subtitle, "sous-titre", col);
            else Box(col, "espace-titre");
            return col;
        }

        /// <summary>Contour pulsé autour du champ de saisie tant qu'il a le focus ; à la sortie, les bordures reviennent au thème.</summary>
        private static void FocusGlow(TextField field)
        {
            // Styles the inner input element when the field has one, and the field itself
            // otherwise.
            VisualElement input = field.Q(null, "unity-text-field__input") ?? field;
            bool focused = false;
            field.RegisterCallback<FocusInEvent>(_ => { focused = true; field.AddToClassList("champ-actif"); });
            field.RegisterCallback<FocusOutEvent>(_ =>
            {
                focused = false; field.RemoveFromClassList("champ-actif");
                input.style.borderTopColor = input.style.borderRightColor = input.style.borderBottomColor = input.style.borderLeftColor = StyleKeyword.Null;
            });
            // Runs every 40 ms for the whole life of the field, but changes colors only while the
            // shared focused flag is set. The alpha swings between 0.45 and 1.0, for example 0.45
            // when the sine crosses zero and 1.0 at its peaks, about every 1.2 s.
            field.schedule.Execute(() =>
            {
                if (!focused) return;
                float t = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 2.6f));
                Color ring = new Color(0.20f, 1.00f, 0.75f, t);
                input.style.borderTopColor = input.style.borderRightColor = input.style.borderBottomColor = input.style.borderLeftColor = ring;
            }).Every(40);
        }

        private static VisualElement Box(VisualElement parent, string cls)
        {
            VisualElement box = new(); box.AddToClassList(cls); parent.Add(box);
            return box;
        }

        // --- écrans ------------------------------------------------------

        private void BuildTitle()
        {
            Backdrop(side: true);
            VisualElement col = new(); col.AddToClassList("colonne"); root.Add(col);
            Text("PROJECT ECHO", "titre", col, title: true);
            Text("ESCAPE GAME COOPÉRATIF  ·  1 À 4 JOUEURS", "sous-titre", col, title: true);
            Box(col, "ressort");
            // A new game clears the free chapter and weekly flags, so settings left from those
            // modes do not reach Begin, and it picks a fresh save slot before showing the new game
            // screen.
            MenuButton("Nouvelle partie", () => { ChapterNet.FreeChapter = false; ChapterNet.Weekly = null; newSlot = ChapterNet.Slots.ForNewGame(); Show(Screen.NewGame); }, col, enabled: true, kind: "bouton-principal");
            MenuButton("Rejoindre une partie", () => { status = ""; Show(Screen.Join); }, col);
            // The third button depends on the save: a reached ending leads to the chronicle, an
            // unfinished save leads to Resume, and with only team copies it leads to the slot
            // list; with none of these there is no third button.
            CampaignState save = ChapterNet.ReadSave();
            string fin = save != null ? Epilogue.TitleOfKey(save.EndingReached) : null;
            if (fin != null)
                MenuButton("Campagne terminée", () => Show(Screen.Chronicle), col, string.Format(Loc.L("fin : {0} · {1}"), fin, SaveDate()), kind: "detail-visible");
            else if (save != null || ChapterNet.TeamCopies.List().Count > 0)
                MenuButton("Continuer", () => Show(save != null ? Screen.Resume : Screen.Slots), col,
                    save != null ? string.Format(Loc.L("étage {0} · {1}"), Pretty(save.Floor), SaveDate()) : Loc.L("copie d'équipe"), kind: "detail-visible");
            MenuButton("Extras", () => Show(Screen.Extras), col, "chapitre libre, défi, chronique, profil, crédits");
            if (!string.IsNullOrEmpty(status)) Text(status, "statut", col);

            VisualElement liens = Box(col, "liens");
            Link("Options", () => { back = Screen.Title; Show(Screen.Options); }, liens);
            Link("Quitter", Quit, liens);

            VisualElement pied = new(); pied.AddToClassList("pied"); root.Add(pied);
            Text("Prototype " + Application.version, "petit", pied);
        }

        /// <summary>« N−7 », pas « N-7 » : le titre d'étage est de la direction artistique, les identifiants de sauvegarde non.</summary>
        private static string Pretty(string floor) => (floor ?? "?").Replace("-", "−");

        /// <summary>Date de la dernière sauvegarde, lisible sur le menu d'accueil : « 14/07 20:46 ».</summary>
        private static string SaveDate()
        {
            // Any failure while reading the file date gives an empty string instead of an
            // exception.
            try { return File.GetLastWriteTime(ChapterNet.SavePath).ToString("dd/MM HH:mm"); }
            catch { return ""; }
        }

        /// <summary>
        /// Rebuilt after every choice (difficulty, NG+, slot), so each button shows the current
        /// value. Creating the game hosts on the internet; the link hosts locally on the port
        /// parsed from port.
        /// </summary>
        private void BuildNewGame()
        {
            Backdrop(side: true);
            VisualElement col = Column("NOUVELLE PARTIE",
                "Les techniciens de nuit se réveillent à N−7. Sept étages les séparent de la surface.");
            MenuButton("Créer la partie", () => Begin(Pending.HostInternet, "", 0, false), col,
                "en ligne · un code à donner à l'équipe", enabled: !session.Busy, kind: "bouton-principal detail-visible");
            Text("DIFFICULTÉ", "etiquette", col);
            VisualElement row = Box(col, "choix-ligne");
            // In NG+ the difficulty is forced to Abyssal before the buttons are drawn, so only
            // that level is shown and it is already marked.
            bool ngPlus = ChapterNet.NewNgPlus && NgPlusRules.Available(CosmeticsStore.Profile);
            if (ngPlus) ChapterNet.NewDifficulty = Difficulty.Abyssal;
            foreach (Difficulty level in new[] { Difficulty.Standard, Difficulty.Recit, Difficulty.Abyssal })
            {
                if (ngPlus && level != Difficulty.Abyssal) continue;   // en NG+ le niveau est imposé, pas proposé
                Button pick = new Button(() => { ChapterNet.NewDifficulty = level; Show(Screen.NewGame); }) { text = DifficultyText.Label(level) };
                pick.AddToClassList("action");
                if (ChapterNet.NewDifficulty == level) pick.AddToClassList("action-principale");
                row.Add(pick);
            }
            Text(DifficultyText.Summary(ChapterNet.NewDifficulty), "petit", col);

            // When NG+ is not available the flag is reset, so a stale value cannot reach the new
            // game.
            if (NgPlusRules.Available(CosmeticsStore.Profile))
                MenuButton(ChapterNet.NewNgPlus ? "▶ NG+ : oui" : "NG+ : non", () => { ChapterNet.NewNgPlus = !ChapterNet.NewNgPlus; Show(Screen.NewGame); }, col,
                    Loc.L("Difficile imposé, un incident de plus par section, archives rares"));
            else ChapterNet.NewNgPlus = false;

            Text("SAUVEGARDE", "etiquette", col);
            // Loading the target slot lets the screen warn, before anything is written, that an
            // existing campaign will be replaced.
            CampaignState existing = ChapterNet.Slots.Load(newSlot);
            Text(existing == null ? string.Format(Loc.L("Emplacement {0} · libre"), newSlot) : string.Format(Loc.L("Cette partie remplacera celle de l'emplacement {0} (étage {1})."), newSlot, Pretty(existing.Floor)),
                existing == null ? "petit" : "statut", col);
            if (slotsOpen)
            {
                VisualElement slots = Box(col, "choix-ligne");
                // Slots are numbered from 1 to SaveSlots.Count; picking one closes the picker and
                // rebuilds.
                for (int i = 1; i <= SaveSlots.Count; i++)
                {
                    int index = i;
                    Button pick = new Button(() => { newSlot = index; slotsOpen = false; Show(Screen.NewGame); }) { text = Loc.L("Emplacement") + " " + index };
                    pick.AddToClassList("action");
                    if (newSlot == index) pick.AddToClassList("action-principale");
                    slots.Add(pick);
                }
            }
            if (!string.IsNullOrEmpty(session.Status) && session.Busy) Text(session.Status, "statut", col);
            VisualElement liens = Box(col, "liens");
            if (!slotsOpen) Link("Changer d'emplacement", () => { slotsOpen = true; Show(Screen.NewGame); }, liens);
            Link("Réseau local ou VPN…", () => Begin(Pending.HostLocal, "", ushort.TryParse(port, out ushort p) ? p : (ushort)7777, false), liens, enabled: !session.Busy);
            Link("Retour", () => { slotsOpen = false; Show(Screen.Title); }, liens);
        }

        /// <summary>Les autres façons de jouer : chapitre libre, défi de la semaine, chronique, parties, profil, crédits.</summary>
        private void BuildExtras()
        {
            // Only extras that have content are listed: the free chapter needs a finished floor,
            // the weekly challenge a playable floor, the chronicle some entries or challenges, and
            // the saved games a slot or a team copy.
            Backdrop(side: true);
            VisualElement col = Column("EXTRAS");
            CampaignState save = ChapterNet.ReadSave();
            if (FinishedFloors(save) > 0)
                MenuButton("Chapitre libre", () => Show(Screen.Free), col, "un étage fini, rejoué avec une autre graine");
            // The week is computed from the current UTC time, so the same challenge is shown on
            // every machine at a given moment.
            WeeklyChallenge week = WeeklyChallenge.For(System.DateTimeOffset.UtcNow);
            int floor = System.Array.IndexOf(ChapterFlow.FloorContent, week.Floor);
            if (floor >= 0 && ChapterFlow.Playable(floor))
                MenuButton("Défi de la semaine", () => Show(Screen.Weekly), col,
                    string.Format(Loc.L("semaine {0} · étage {1}"), week.Week, Pretty(week.Floor)) + (ChapterNet.WeeklyDone(week) ? Loc.L(" · réussi") : ""));
            // La chronique n'est utile que si la partie courante en a fait quelque chose : avant cela c'est un cadre vide.
            bool journal = save?.Chronicles != null && save.Chronicles.Values.Any(e => e != null && e.Count > 0);
            if (journal || (save?.Challenges?.Count ?? 0) > 0)
                MenuButton("Chronique", () => Show(Screen.Chronicle), col, "ce qui s'est passé, étage par étage");
            if (ChapterNet.Slots.MostRecent() != null || ChapterNet.TeamCopies.List().Count > 0)
                MenuButton("Parties sauvegardées", () => Show(Screen.Slots), col, string.Format(Loc.L("{0} emplacements"), SaveSlots.Count));
            CosmeticCatalog catalog = CosmeticsStore.Catalog;
            MenuButton("Profil", () => Show(Screen.Profile), col,
                string.Format(Loc.L("{0} cosmétiques sur {1}"), catalog.Items.Count(CosmeticsStore.Profile.Unlocked), catalog.Items.Count));
            MenuButton("Crédits", () => Show(Screen.Credits), col);
            VisualElement liens = Box(col, "liens");
            Link("Retour", () => Show(Screen.Title), liens);
        }

        /// <summary>Combien d'étages jouables précèdent l'étage atteint par la sauvegarde.</summary>
        private static int FinishedFloors(CampaignState save)
        {
            if (save == null) return 0;
            int highest = System.Array.IndexOf(ChapterFlow.FloorContent, save.Floor);
            if (highest < 0) highest = ChapterFlow.FloorContent.Length;
            int n = 0;
            for (int i = 0; i < highest && i <= ChapterFlow.LastPlayable; i++) if (ChapterFlow.Playable(i)) n++;
            return n;
        }

        private void BuildFree()
        {
            Backdrop(side: true);
            VisualElement col = new(); col.AddToClassList("colonne"); root.Add(col);
            Text("CHAPITRE LIBRE", "titre-ecran", col, title: true);
            Text("Un étage déjà fini, avec d'autres valeurs. La campagne en cours n'est pas modifiée.", "sous-titre", col);
            CampaignState save = ChapterNet.ReadSave();
            // Same bound as FinishedFloors: a missing or unknown save floor opens every floor up
            // to LastPlayable.
            int highest = System.Array.IndexOf(ChapterFlow.FloorContent, save?.Floor);
            if (highest < 0) highest = ChapterFlow.FloorContent.Length;
            for (int i = 0; i < highest && i <= ChapterFlow.LastPlayable; i++)
            {
                if (!ChapterFlow.Playable(i)) continue;
                int floor = i;
                // The first entry of the free run board for this floor is taken as its best score.
                FreeRunBoard.Entry best = ChapterNet.FreeBoard().Of(ChapterFlow.FloorContent[i]).FirstOrDefault();
                MenuButton((freeFloor == floor ? "▶ " : "") + Pretty(ChapterFlow.FloorContent[i]),
                    () => { freeFloor = floor; ChapterNet.Weekly = null; Show(Screen.Free); }, col,
                    detail: best != null ? string.Format(Loc.L("meilleur score : {0}"), best.Score) : null);
            }
            if (freeFloor >= 0)
            {
                MenuButton("En ligne", () => BeginFree(Pending.HostInternet, 0), col, "un code à partager à l'équipe", enabled: !session.Busy);
                MenuButton("Réseau local", () => BeginFree(Pending.HostLocal, ushort.TryParse(port, out ushort p) ? p : (ushort)7777),
                    col, "même réseau ou même ordinateur", enabled: !session.Busy);
            }
            Link("Retour", () => Show(Screen.Extras), Box(col, "liens"));
        }

        /// <summary>Un étage, une difficulté et des règles imposés pour la semaine. Les règles viennent de WeeklyChallenge.</summary>
        private void BuildWeekly()
        {
            Backdrop(side: true);
            VisualElement col = new(); col.AddToClassList("colonne"); root.Add(col);
            WeeklyChallenge week = WeeklyChallenge.For(System.DateTimeOffset.UtcNow);
            Text("DÉFI DE LA SEMAINE", "titre-ecran", col, title: true);
            Text(string.Format(Loc.L("Semaine {0} de {1} · étage {2} · {3}"), week.Week, week.Year, Pretty(week.Floor), DifficultyText.Label(week.Difficulty)), "sous-titre", col);
            // Texts come from the ChapterNet component on the chapter prefab, not from a spawned
            // instance, so they are readable from the title scene; logic is null when no
            // GameBootstrap is found.
            GameBootstrap boot = FindFirstObjectByType<GameBootstrap>(); GameObject chapterPrefab = boot?.ChapterPrefab; ChapterNet logic = chapterPrefab != null ? chapterPrefab.GetComponent<ChapterNet>() : null;
            foreach (string modifier in week.Selected)
            {
                // Le texte vient du catalogue de textes, qui fait foi partout ailleurs : un modificateur inconnu s'affiche sous son identifiant, jamais vide.
                string shown = modifier == "difficulty.abyssal" ? string.Format(Loc.L("Difficulté {0}"), DifficultyText.Label(Difficulty.Abyssal))
                    : logic?.Text("defi." + modifier) is string s && s.Length > 0 && s != "defi." + modifier ? s
                    : modifier;
                Text("·  " + shown, "petit", col);
            }
            // Shown only when the challenge sets a player count.
            if (week.RequiredPlayers is int players) Text(string.Format(Loc.L("À jouer à {0}."), players), "petit", col);
            if (ChapterNet.WeeklyDone(week)) Text("Déjà réussi cette semaine sur ce poste.", "statut", col);
            int floor = System.Array.IndexOf(ChapterFlow.FloorContent, week.Floor);
            if (floor >= 0 && ChapterFlow.Playable(floor))
            {
                MenuButton("En ligne", () => BeginWeekly(week, floor, Pending.HostInternet, 0), col, "un code à partager à l'équipe", enabled: !session.Busy);
                MenuButton("Réseau local", () => BeginWeekly(week, floor, Pending.HostLocal, ushort.TryParse(port, out ushort p) ? p : (ushort)7777),
                    col, "même réseau ou même ordinateur", enabled: !session.Busy);
            }
            else Text("Cet étage n'est pas encore jouable.", "statut", col);
            Link("Retour", () => Show(Screen.Extras), Box(col, "liens"));
        }

        /// <summary>
        /// Lists one catalog slot at a time; the tabs switch profileSlot and rebuild. Items are
        /// enabled only when unlocked, and each one's detail tells how to unlock it.
        /// </summary>
        private void BuildProfile()
        {
            Backdrop(side: true);
            VisualElement panel = new(); panel.AddToClassList("panneau"); root.Add(panel);
            Text("PROFIL", "panneau-titre", panel, title: true);
            CosmeticCatalog catalog = CosmeticsStore.Catalog;
            PlayerProfile profile = CosmeticsStore.Profile;
            Text(string.Format(Loc.L("{0} défi(s), {1} étage(s) fini(s), {2} fin(s){3}"), profile.Challenges.Count, profile.Floors.Count, profile.Endings.Count, profile.NgPlus ? Loc.L(", NG+ ouvert") : ""), "petit", panel);
            VisualElement slotRow = new(); slotRow.style.flexDirection = FlexDirection.Row; panel.Add(slotRow);
            foreach (string slot in CosmeticSlots.All)
            {
                string chosen = slot;
                Button button = new Button(() => { profileSlot = chosen; Show(Screen.Profile); }) { text = (profileSlot == chosen ? "▶ " : "") + SlotLabel(chosen) };
                button.AddToClassList("action");
                if (profileSlot == chosen) button.AddToClassList("action-principale");
                slotRow.Add(button);
            }
            ScrollView liste = new(); liste.style.flexGrow = 1f; liste.style.maxHeight = 440f; panel.Add(liste);
            GameBootstrap boot = FindFirstObjectByType<GameBootstrap>(); GameObject chapterPrefab = boot?.ChapterPrefab; ChapterNet logic = chapterPrefab != null ? chapterPrefab.GetComponent<ChapterNet>() : null;
            // The worn item of the current slot gets the ▶ mark in the list.
            Cosmetic worn = profile.Worn(catalog, profileSlot);
            foreach (Cosmetic item in catalog.Of(profileSlot))
            {
                Cosmetic chosen = item;
                bool unlocked = profile.Unlocked(item);
                string label = (worn?.Id == item.Id ? "▶ " : "") + CosmeticsStore.Name(item) + (unlocked ? "" : Loc.L(" (verrouillé)"));
                MenuButton(label, () =>
                {
                    // Equip refuses the item when it returns false, and the click then does
                    // nothing: no save and no rebuild.
                    if (!profile.Equip(catalog, chosen.Id)) return;
                    CosmeticsStore.Save();
                    // L'équipé apparaît tout de suite sur son propre personnage, même avant le retour au jeu.
                    NetworkPlayer local = SessionController.Instance != null ? SessionController.Instance.LocalPlayer : null;
                    // The new look string goes into the local player's network variable only when
                    // that player is spawned, so outside a game only the saved profile changes.
                    if (local != null && local.IsSpawned) local.Look.Value = new Unity.Collections.FixedString128Bytes(profile.Look(catalog));
                    Show(Screen.Profile);
                }, liste, Condition(item, logic), unlocked);
            }
            VisualElement liens = new(); liens.AddToClassList("actions"); panel.Add(liens);
            ActionButton("Retour", () => Show(Screen.Extras), liens, main: true);
        }

        /// <summary>Nom lisible pour l'onglet de catégorie : les identifiants de catalogue (combinaison, bande...) ne sont pas du jeu.</summary>
        private static string SlotLabel(string slot)
        {
            // Any slot name other than the first three is shown as the lamp tab.
            switch (slot)
            {
                case "combinaison": return Loc.L("Combinaison");
                case "bande": return Loc.L("Bande");
                case "autocollant": return Loc.L("Autocollant");
                default: return Loc.L("Lampe");
            }
        }

        /// <summary>Phrase courte : comment débloquer, d'après la seule règle portée par le catalogue. Le texte d'un défi vient du catalogue de textes, comme partout ailleurs.</summary>
        private static string Condition(Cosmetic c, ChapterNet logic) => c.Unlock switch
        {
            "depart" => Loc.L("d'office"),
            "defi" => string.Format(Loc.L("défi : {0}"), logic?.Text("defi." + c.Ref) ?? c.Ref),
            "etage" => string.Format(Loc.L("étage {0} fini"), Pretty(c.Ref)),
            "fin" => string.Format(Loc.L("fin : {0}"), Epilogue.TitleOfKey(c.Ref) ?? c.Ref),
            _ => Loc.L("après une campagne finie (NG+)"),
        };

        /// <summary>Un défi se joue comme le chapitre libre, avec la difficulté imposée par la semaine.</summary>
        private void BeginWeekly(WeeklyChallenge week, int floor, Pending action, ushort p)
        {
            ChapterNet.Weekly = week;
            ChapterNet.NewDifficulty = week.Difficulty;
            freeFloor = floor;
            BeginFree(action, p);
        }

        /// <summary>
        /// Setting FreeChapter before Begin makes Begin keep this StartFloor and the current slot
        /// instead of resetting them for a new campaign.
        /// </summary>
        private void BeginFree(Pending action, ushort p)
        {
            ChapterNet.FreeChapter = true;
            ChapterFlow.StartFloor = freeFloor;
            Begin(action, "", p, false);
        }

        private void BuildSlots()
        {
            Backdrop(side: true);
            VisualElement col = new(); col.AddToClassList("colonne"); root.Add(col);
            Text("PARTIES SAUVEGARDÉES", "titre-ecran", col, title: true);
            // Each slot is listed; a slot that exists but does not load is marked unreadable, and
            // only slots that load can be chosen.
            foreach (SaveSlotInfo info in ChapterNet.Slots.List())
            {
                int index = info.Index;
                CampaignState state = info.Exists ? ChapterNet.Slots.Load(index) : null;
                string detail = state == null ? (info.Exists ? Loc.L("illisible") : Loc.L("vide"))
                    : string.Format(Loc.L("étage {0} · {1} · {2:dd/MM HH:mm}"), Pretty(state.Floor), DifficultyText.Label(state.Difficulty), info.LastWrite);
                MenuButton((ChapterNet.Slot == index ? "▶ " : "") + string.Format(Loc.L("Emplacement {0}"), index), () => { ChapterNet.Slot = index; Show(Screen.Resume); }, col, detail, enabled: state != null);
            }
            IReadOnlyList<TeamCopyInfo> copies = ChapterNet.TeamCopies.List();
            if (copies.Count > 0) Text("COPIES D'ÉQUIPE", "sous-titre", col, title: true);
            foreach (TeamCopyInfo copy in copies)
            {
                TeamCopyInfo captured = copy;
                // The target slot is computed while building and shown in the detail line, and the
                // closure uses that same value when the copy is adopted.
                int target = ChapterNet.Slots.ForNewGame();
                MenuButton(string.Format(Loc.L("Reprendre en hôte : étage {0}"), Pretty(copy.State.Floor)), () =>
                {
                    // The copy is adopted into the slot, that slot becomes current, and the resume
                    // screen opens on it.
                    TeamCopies.Adopt(captured, ChapterNet.Slots, target);
                    ChapterNet.Slot = target;
                    status = string.Format(Loc.L("Copie reprise dans l'emplacement {0}."), target);
                    Show(Screen.Resume);
                }, col, string.Format(Loc.L("{0} · reçue le {1:dd/MM HH:mm} · ira dans l'emplacement {2}"), DifficultyText.Label(copy.State.Difficulty), copy.LastWrite, target));
            }
            Link("Retour", () => Show(Screen.Extras), Box(col, "liens"));
        }

        /// <summary>
        /// Both hosting buttons are disabled while a start is in progress or when there is no save
        /// to resume.
        /// </summary>
        private void BuildResume()
        {
            Backdrop(side: true);
            CampaignState save = ChapterNet.ReadSave();
            VisualElement col = Column("CONTINUER", save != null ? string.Format(Loc.L("emplacement {0} · étage {1} · {2}"), ChapterNet.Slot, Pretty(save.Floor), SaveDate()) : null);
            MenuButton("Reprendre la partie", () => Continue(Pending.HostInternet), col, "en ligne · un code à donner à l'équipe", enabled: !session.Busy && save != null, kind: "bouton-principal detail-visible");
            if (ChapterNet.Slots.MostRecent() != null || ChapterNet.TeamCopies.List().Count > 0)
                MenuButton("Autre sauvegarde", () => Show(Screen.Slots), col, string.Format(Loc.L("{0} emplacements"), SaveSlots.Count));
            if (!string.IsNullOrEmpty(session.Status) && session.Busy) Text(session.Status, "statut", col);
            VisualElement liens = Box(col, "liens");
            Link("Réseau local ou VPN…", () => Continue(Pending.HostLocal), liens, enabled: !session.Busy && save != null);
            Link("Retour", () => Show(Screen.Title), liens);
        }

        /// <summary>
        /// Resumes the current slot's campaign. An index found in FloorContent within LastPlayable
        /// is used as is; otherwise the start is moved to LastPlayable and status explains why.
        /// </summary>
        private void Continue(Pending action)
        {
            ChapterNet.FreeChapter = false;
            ChapterNet.Weekly = null;
            CampaignState save = ChapterNet.ReadSave();
            // With no save the start floor is index 0.
            int floor = save != null ? System.Array.IndexOf(ChapterFlow.FloorContent, save.Floor) : 0;
            // Un étage non construit renvoyait un écran noir sans niveau : la partie reprend au plus loin possible, jamais sur du vide.
            if (floor < 0 || floor > ChapterFlow.LastPlayable)
            {
                floor = ChapterFlow.LastPlayable;
                status = string.Format(Loc.L("L'étage {0} n'est pas encore construit : reprise au dernier étage disponible."), Pretty(save?.Floor));
            }
            // Clamped at 0 so StartFloor is never negative.
            ChapterFlow.StartFloor = Mathf.Max(0, floor);
            // resume = true makes Begin keep StartFloor and the slot. The internet start does not
            // use the port; the local start uses the parsed port, or 7777.
            Begin(action, "", action == Pending.HostLocal && ushort.TryParse(port, out ushort p) ? p : (ushort)7777, true);
        }

        /// <summary>Lance un hébergement ou une adhésion, en rechargeant la scène cœur au besoin.</summary>
        private void Begin(Pending action, string text, ushort p, bool resume)
        {
            pending = action; pendingText = text; pendingPort = p;
            // MenuRequested is one of the conditions of InLobby, so a session started outside the
            // menu never shows the lobby.
            ChapterFlow.MenuRequested = true;
            // Seul l'hébergement ouvre le salon.
            ChapterFlow.HoldForLobby = action == Pending.HostInternet || action == Pending.HostLocal;
            ChapterNet.ResumeRequested = resume;
            // Only a new campaign is reset: the start floor goes back to 0 and a hosted game takes
            // the chosen slot. Resumes and free runs keep the StartFloor set by their callers.
            if (!resume && !ChapterNet.FreeChapter)
            {
                ChapterFlow.StartFloor = 0;
                // Une nouvelle partie s'écrit dans l'emplacement choisi.
                if (action == Pending.HostInternet || action == Pending.HostLocal) ChapterNet.Slot = newSlot;
            }
            if (SceneManager.GetActiveScene().name != CoreScene)
                Reload(CoreScene);
            else
                RunPending();
        }

        /// <summary>
        /// Loads the core scene in single mode; the GameObject of the running network manager is
        /// destroyed right after the load request.
        /// </summary>
        private void Reload(string scene)
        {
            SceneManager.LoadScene(scene);
            // La session vit dans GameBootstrap, détruit avec sa scène : le transport réseau n'a pas fini d'arrêter quand on le relance.
            if (session != null && session.Network != null) Destroy(session.Network.gameObject);
        }

        /// <summary>
        /// Escape cancels the capture without binding. Otherwise the first key pressed this frame
        /// is bound, and the screen is rebuilt to show the new key.
        /// </summary>
        private void CaptureKey()
        {
            Keyboard keys = Keyboard.current;
            if (keys == null || rebinding == null) return;
            if (keys.escapeKey.wasPressedThisFrame) { rebinding = null; Show(Screen.Options); return; }
            foreach (KeyControl key in keys.allKeys)
            {
                if (key == null || !key.wasPressedThisFrame) continue;
                // Escape is skipped here too, so it can never be bound to a control.
                if (key.keyCode == Key.Escape) continue;
                Controls.Bind(rebinding.Value, key.keyCode);
                rebinding = null; Show(Screen.Options); return;
            }
        }

        /// <summary>
        /// Consumes the stored request before any await, so a rebuild or another Start cannot run
        /// it a second time. It shows the lobby (which reads "Connexion…" until the session is
        /// active) and awaits the matching session start.
        /// </summary>
        private async void RunPending()
        {
            Pending action = pending; pending = Pending.None;
            autoCopied = false;   // le salon copie une fois au plus, à l'arrivée de cet hôte
            Show(Screen.Lobby);
            switch (action)
            {
                // Hosting on the internet passes an empty code; joining passes the code or address
                // kept in pendingText.
                case Pending.HostInternet: await session.StartInternetAsync(true, ""); break;
                case Pending.HostLocal: await session.StartDirectAsync(true, "127.0.0.1", pendingPort); break;
                case Pending.JoinCode: await session.StartInternetAsync(false, pendingText); break;
                case Pending.JoinAddress: await session.StartDirectAsync(false, pendingText, pendingPort); break;
            }
            // La session n'a pas démarré : retour à l'écran de départ avec son message.
            if (!session.Active)
            {
                status = session.Status;
                // A failed join returns to the join screen with its message; a failed host returns
                // to the title.
                Show(action == Pending.JoinCode || action == Pending.JoinAddress ? Screen.Join : Screen.Title);
            }
        }

        /// <summary>
        /// Code entry for joining, with an optional address section. The join screen is not rebuilt
        /// by the timer, which keeps typed text and focus in place.
        /// </summary>
        private void BuildJoin()
        {
            Backdrop(side: true);
            VisualElement col = Column("REJOINDRE", "Le code s'affiche dans le salon de l'hôte : colle-le ici.");

            TextField codeField = new() { value = code, maxLength = 8 };
            codeField.AddToClassList("champ-code");
            codeField.textEdition.placeholder = "CODE";
            codeField.textEdition.hidePlaceholderOnFocus = true;
            FocusGlow(codeField);
            codeField.RegisterValueChangedCallback(e =>
            {
                // Input is upper-cased and stripped to letters and digits, at most 8 of them:
                // "ab-12 cd" becomes "AB12CD". Writing it back without notify avoids calling this
                // handler again.
                code = CleanCode(e.newValue);
                if (code != e.newValue) codeField.SetValueWithoutNotify(code);
            });
            // Registered in the trickle-down phase so Enter is seen on the way down, before the
            // text field handles it.
            codeField.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) JoinWithCode(); }, TrickleDown.TrickleDown);
            col.Add(codeField);
            // Focus is set by the scheduler after the field has been added to the panel; with the
            // address section open, the address field takes focus instead.
            if (!localOpen) codeField.schedule.Execute(() => codeField.Focus());
            VisualElement row = Box(col, "choix-ligne");
            // The clipboard goes through the same cleaning as typed input.
            ActionButton("Coller", () => { code = CleanCode(GUIUtility.systemCopyBuffer); codeField.SetValueWithoutNotify(code); }, row);
            ActionButton("Rejoindre", JoinWithCode, row, main: true, enabled: !session.Busy);

            if (session.Busy) Text(session.Status, "petit", col);
            else if (!string.IsNullOrEmpty(status))
            {
                Text(status, "statut", col);
                // L'erreur d'accès aux services est longue et se lit mal : le détail part dans le presse-papiers au besoin.
                if (!string.IsNullOrEmpty(session.LastError))
                    Link("Copier le détail de l'erreur", () => GUIUtility.systemCopyBuffer = session.LastError, Box(col, "liens"));
            }

            if (localOpen)
            {
                Text("RÉSEAU LOCAL OU VPN : ADRESSE DE L'HÔTE", "etiquette", col).AddToClassList("ecart");
                TextField addressField = new() { value = address, maxLength = 64 };
                addressField.AddToClassList("champ");
                FocusGlow(addressField);
                addressField.textEdition.placeholder = "203.0.113.56:7777";
                addressField.RegisterValueChangedCallback(e => address = e.newValue);
                col.Add(addressField);
                addressField.schedule.Execute(() => addressField.Focus());
                // A blank address does nothing; otherwise the address is passed with a default
                // port of 7777.
                ActionButton("Rejoindre l'adresse", () => { if (!string.IsNullOrWhiteSpace(address)) { status = ""; Begin(Pending.JoinAddress, address, 7777, false); } }, Box(col, "choix-ligne"), enabled: !session.Busy);
            }

            VisualElement liens = Box(col, "liens");
            if (!localOpen) Link("Réseau local ou VPN (adresse IP)…", () => { localOpen = true; Show(Screen.Join); }, liens);
            Link("Retour", () => { localOpen = false; status = ""; Show(Screen.Title); }, liens);
            refresh = 1e9f;
        }

        /// <summary>
        /// Codes shorter than 4 characters and clicks during a start are ignored.
        /// </summary>
        private void JoinWithCode()
        {
            if (code.Length < 4 || session.Busy) return;
            status = "";
            Begin(Pending.JoinCode, code, 0, false);
        }

        private static string CleanCode(string text)
        {
            return new string((text ?? "").ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).Take(8).ToArray());
        }

        /// <summary>
        /// Rebuilt every 0.5 s by Update, so the player count, the copy label and the connection
        /// text stay current without callbacks.
        /// </summary>
        private void BuildLobby()
        {
            Backdrop(side: true);
            VisualElement panel = new(); panel.AddToClassList("panneau"); panel.AddToClassList("panneau-etroit"); root.Add(panel);
            Text("SALON", "panneau-titre", panel, title: true);
            if (!session.Active)
            {
                Text(string.IsNullOrEmpty(session.Status) ? Loc.L("Connexion…") : session.Status, "texte", panel);
                return;
            }
            // The host is the machine where the network manager runs as server; only it copies the
            // code automatically, shows it large and gets the launch button.
            bool host = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
            if (!string.IsNullOrEmpty(session.JoinCode))
            {
                // Copie automatique une fois à l'apparition côté hôte.
                if (host && !autoCopied) { GUIUtility.systemCopyBuffer = session.JoinCode; autoCopied = true; copiedUntil = Time.unscaledTime + 4f; }
                Text("CODE DE LA PARTIE", "etiquette", panel);
                Text(session.JoinCode, host ? "code-grand" : "code", panel, title: true);
                VisualElement row = Box(panel, "choix-ligne");
                // A manual copy shows the confirmation for 2 s; the periodic rebuild restores the
                // normal label once the time has passed.
                ActionButton(Time.unscaledTime < copiedUntil ? Loc.L("Copié dans le presse-papiers") : Loc.L("Copier le code"), () => { GUIUtility.systemCopyBuffer = session.JoinCode; copiedUntil = Time.unscaledTime + 2f; Show(Screen.Lobby); }, row);
                if (host) Text("Envoie ce code à tes équipiers : ils choisissent Rejoindre une partie et le collent.", "texte", panel);
            }
            else if (host)
            {
                // A host without a join code is a local game, so the port is shown in its place.
                Text(string.Format(Loc.L("Réseau local · port {0}"), pendingPort), "petit", panel);
            }

            // The first cards, up to the spawned player count, are marked present; cards do not
            // follow a particular player.
            int present = Present();
            Text(string.Format(Loc.L("ÉQUIPE · {0} / {1}"), present, Crew.Length), "etiquette", panel).AddToClassList("ecart");
            for (int i = 0; i < Crew.Length; i++)
            {
                VisualElement card = new(); card.AddToClassList("equipier");
                if (i < present) card.AddToClassList("equipier-present");
                Text(Crew[i], "equipier-nom", card, title: true);
                Text(i < present ? Loc.L("connecté") : Loc.L("place libre"), "equipier-etat", card);
                panel.Add(card);
            }

            VisualElement actions = new(); actions.AddToClassList("actions"); panel.Add(actions);
            if (!host) Text("En attente de l'hôte…", "petit", actions).style.flexGrow = 1f;
            ActionButton("Quitter la partie", () => session.LeaveAsync(), actions);
            if (host) ActionButton("Lancer l'expédition", () => ChapterFlow.Instance?.Launch(), actions, main: true);
        }

        /// <summary>
        /// Drawn over the running game with its own veil and no backdrop. Resuming only closes the
        /// session menu; Update then hides this screen on its next frame.
        /// </summary>
        private void BuildPause()
        {
            VisualElement voile = new(); voile.AddToClassList("voile-jeu"); root.Add(voile);
            VisualElement col = new(); col.AddToClassList("colonne"); root.Add(col);
            Text("PAUSE", "titre-ecran", col, title: true);
            Text("La partie continue pour l'équipe.", "sous-titre", col);
            MenuButton("Reprendre", () => session.SetMenu(false), col, kind: "bouton-principal");
            if (!string.IsNullOrEmpty(session.JoinCode)) MenuButton("Copier le code de la partie", () => GUIUtility.systemCopyBuffer = session.JoinCode, col, session.JoinCode, kind: "detail-visible");
            MenuButton("Options", () => { back = Screen.Pause; Show(Screen.Options); }, col);

            // Le choix de difficulté n'apparaît que là où la partie le permet.
            ChapterNet net = ChapterNet.Instance;
            // Only Standard and Recit are offered from the pause menu, and only where ChapterNet
            // allows a change. The current level is disabled.
            if (net != null && net.CanChangeDifficultyHere)
                foreach (Difficulty level in new[] { Difficulty.Standard, Difficulty.Recit })
                {
                    bool current = net.CurrentDifficulty == level;
                    // Each choice is sent to ChapterNet.HostChangeDifficulty, and the screen is
                    // rebuilt to move the mark to the new level.
                    MenuButton((current ? "▶ " : "") + "Difficulté : " + DifficultyText.Label(level),
                        () => { net.HostChangeDifficulty(level); Show(Screen.Pause); }, col,
                        current ? "en cours" : "au refuge seulement", enabled: !current);
                }

            VisualElement liens = Box(col, "liens");
            Link("Quitter vers le menu", () => session.LeaveAsync(), liens);
            Link("Quitter le jeu", Quit, liens);
        }

        // --- options -----------------------------------------------------

        private void BuildOptions()
        {
            if (back == Screen.Title) Backdrop(side: true);
            else { VisualElement voile = new(); voile.AddToClassList("voile-jeu"); root.Add(voile); }

            VisualElement panel = new(); panel.AddToClassList("panneau"); root.Add(panel);
            Text("OPTIONS", "panneau-titre", panel, title: true);

            VisualElement tabs = new(); tabs.AddToClassList("onglets"); panel.Add(tabs);
            foreach (string name in new[] { "Affichage", "Audio", "Commandes", "Jeu" })
            {
                // Tab names serve both as keys for optionsTab and, translated, as labels;
                // switching tabs also cancels a key capture.
                Button tab = new(() => { optionsTab = name; rebinding = null; Show(Screen.Options); }) { text = Loc.L(name) };
                tab.AddToClassList("onglet");
                if (name == optionsTab) tab.AddToClassList("onglet-actif");
                if (condensed != null) tab.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(condensed));
                tabs.Add(tab);
            }

            ScrollView list = new(ScrollViewMode.Vertical); list.AddToClassList("liste"); panel.Add(list);
            switch (optionsTab)
            {
                case "Affichage": DisplayTab(list); break;
                case "Audio": AudioTab(list); break;
                case "Commandes": ControlsTab(list); break;
                default: GameTab(list); break;
            }

            VisualElement actions = new(); actions.AddToClassList("actions"); panel.Add(actions);
            // The reset button exists only on the controls tab; it resets every binding and
            // rebuilds the list.
            if (optionsTab == "Commandes") ActionButton("Touches par défaut", () => { Controls.ResetAll(); Show(Screen.Options); }, actions);
            ActionButton("Retour", () => Show(back), actions, main: true);
        }

        /// <summary>
        /// Adds a label and value row and returns the value container, to which the caller adds its
        /// control.
        /// </summary>
        private VisualElement Row(VisualElement list, string label)
        {
            VisualElement row = new(); row.AddToClassList("ligne");
            Label libelle = new(Loc.L(label)); libelle.AddToClassList("ligne-libelle"); row.Add(libelle);
            VisualElement container = new(); container.AddToClassList("ligne-valeur"); row.Add(container);
            list.Add(row);
            return container;
        }

        /// <summary>
        /// The same format function renders the initial value and every change, so the label and
        /// the stored value never differ.
        /// </summary>
        private void SliderRow(VisualElement list, string label, float low, float high, float value, System.Action<float> set, System.Func<float, string> format)
        {
            VisualElement row = Row(list, label);
            Slider slider = new(low, high) { value = value };
            Label shown = new(format(value)); shown.AddToClassList("pourcent");
            slider.RegisterValueChangedCallback(e => { set(e.newValue); shown.text = format(e.newValue); });
            row.Add(slider);
            row.Add(shown);
        }

        private void ToggleRow(VisualElement list, string label, bool value, System.Action<bool> set)
        {
            Toggle toggle = new() { value = value };
            toggle.RegisterValueChangedCallback(e => set(e.newValue));
            Row(list, label).Add(toggle);
        }

        private void DropRow(VisualElement list, string label, List<string> choices, int index, System.Action<int> set)
        {
            List<string> shown = choices.Select(Loc.L).ToList();
            // An unknown current value (index −1) shows the first choice instead of throwing.
            DropdownField dropdown = new(shown, Mathf.Clamp(index, 0, shown.Count - 1));
            dropdown.style.flexGrow = 1f;
            // The chosen text is mapped back to its index in the translated list, which has the
            // same order as choices.
            dropdown.RegisterValueChangedCallback(e => set(shown.IndexOf(e.newValue)));
            // La police régulière est posée sur chaque texte de la liste déroulante.
            if (regular != null) foreach (TextElement option in dropdown.Query<TextElement>().ToList()) option.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(regular));
            Row(list, label).Add(dropdown);
        }

        private static string Percent(float v)
        {
            return Mathf.RoundToInt(v * 100f) + " %";
        }

        private void DisplayTab(VisualElement list)
        {
            FullScreenMode[] modes = { FullScreenMode.ExclusiveFullScreen, FullScreenMode.FullScreenWindow, FullScreenMode.Windowed };
            // A screen mode outside the three gives index −1, so the list shows the first choice;
            // a choice of −1 is stored as 0.
            DropRow(list, "Mode d'affichage", new List<string> { "Plein écran", "Plein écran fenêtré", "Fenêtré" }, System.Array.IndexOf(modes, GameSettings.ScreenMode),
                i => GameSettings.ScreenMode = modes[Mathf.Max(0, i)]);
            Resolution[] resolutions = GameSettings.Resolutions;
            List<string> labels = new() { "Résolution du bureau" };
            labels.AddRange(resolutions.Select(r => string.Format(Loc.L("{0} × {1}"), r.width, r.height)));
            // The list is offset by one: item 0 is the desktop resolution, stored as
            // ResolutionIndex −1, and ResolutionIndex 2 appears as item 3.
            DropRow(list, "Résolution", labels, GameSettings.ResolutionIndex + 1, i => GameSettings.ResolutionIndex = i - 1);
            DropRow(list, "Qualité graphique", QualitySettings.names.ToList(), GameSettings.Quality, i => GameSettings.Quality = Mathf.Max(0, i));
            ToggleRow(list, "Synchronisation verticale", GameSettings.VSync, v => GameSettings.VSync = v);
            SliderRow(list, "Luminosité", -1f, 1f, GameSettings.Brightness, v => GameSettings.Brightness = v, v => (v >= 0 ? "+" : "") + v.ToString("0.0"));
            SliderRow(list, "Champ de vision", 55f, 100f, GameSettings.FieldOfView, v => GameSettings.FieldOfView = v, v => Mathf.RoundToInt(v) + "°");
            Text("EFFETS D'IMAGE", "groupe", list);
            ToggleRow(list, "Grain de l'image", GameSettings.FilmGrain, v => GameSettings.FilmGrain = v);
            ToggleRow(list, "Aberration chromatique", GameSettings.ChromaticAberration, v => GameSettings.ChromaticAberration = v);
            ToggleRow(list, "Flou de mouvement", GameSettings.MotionBlur, v => GameSettings.MotionBlur = v);
        }

        private void AudioTab(VisualElement list)
        {
            SliderRow(list, "Volume général", 0f, 1f, GameSettings.Master, v => GameSettings.Master = v, Percent);
            SliderRow(list, "Effets (machines, dispositifs)", 0f, 1f, GameSettings.Volume(Channel.Effects), v => GameSettings.SetVolume(Channel.Effects, v), Percent);
            SliderRow(list, "Voix des IA", 0f, 1f, GameSettings.Volume(Channel.Voices), v => GameSettings.SetVolume(Channel.Voices, v), Percent);
            SliderRow(list, "Archives vidéo", 0f, 1f, GameSettings.Volume(Channel.Videos), v => GameSettings.SetVolume(Channel.Videos, v), Percent);
            SliderRow(list, "Ambiance (eau, ventilation)", 0f, 1f, GameSettings.Volume(Channel.Ambience), v => GameSettings.SetVolume(Channel.Ambience, v), Percent);
            SliderRow(list, "Musique", 0f, 1f, GameSettings.Volume(Channel.Music), v => GameSettings.SetVolume(Channel.Music, v), Percent);
        }

        private void GameTab(VisualElement list)
        {
            SliderRow(list, "Sensibilité de la souris", 0.03f, 0.4f, GameSettings.Sensitivity, v => GameSettings.Sensitivity = v,
                v => (v / 0.12f).ToString("0.00") + " ×");
            ToggleRow(list, "Inverser l'axe vertical", GameSettings.InvertY, v => GameSettings.InvertY = v);
            ToggleRow(list, "Vue à la première personne par défaut", GameSettings.FirstPersonByDefault, v => GameSettings.FirstPersonByDefault = v);
            SliderRow(list, "Taille des sous-titres", 0.8f, 1.6f, GameSettings.SubtitleScale, v => GameSettings.SubtitleScale = v, Percent);
            var languages = Localisation.Languages;
            // The current language code is looked up in the language list; an unknown code shows
            // the first language.
            DropRow(list, "Langue des textes et sous-titres", languages.Select(l => l.Name).ToList(), Mathf.Max(0, System.Array.FindIndex(languages, l => l.Code == GameSettings.Language)),
                i => GameSettings.Language = languages[i].Code);
            Text("ACCESSIBILITÉ", "groupe", list);
            ToggleRow(list, "Actions maintenues : un appui pour commencer, un appui pour arrêter", GameSettings.HoldToggle, v => GameSettings.HoldToggle = v);
            ToggleRow(list, "Réduire les clignotements (feux, arcs, lampes, préavis, gyrophares)", GameSettings.ReduceFlashes, v => GameSettings.ReduceFlashes = v);
            ToggleRow(list, "Indiquer la direction des dangers proches (feu, tension, gaz)", GameSettings.DangerDirections, v => GameSettings.DangerDirections = v);
            ToggleRow(list, "Effets de vision liés à l'état du personnage (à terre, manque d'air, froid, choc, sous l'eau)", GameSettings.StateEffects, v => GameSettings.StateEffects = v);
            Text("Les sous-titres des archives vidéo restent toujours affichés.", "petit", list).AddToClassList("ecart");
        }

        /// <summary>
        /// Controls are listed in the order of Controls.All, with a group heading whenever the
        /// group differs from the previous entry, so a group split across the list gets its heading
        /// again.
        /// </summary>
        private void ControlsTab(VisualElement list)
        {
            string group = null;
            foreach (Controls.Entry entry in Controls.All)
            {
                if (entry.Group != group) { group = entry.Group; Text(group.ToUpperInvariant(), "groupe", list); }
                VisualElement row = Row(list, entry.Label);
                Act action = entry.Action;
                // The control waiting for a key shows a prompt and its own style instead of its
                // current key.
                bool waiting = rebinding == action;
                Button key = new(() => { rebinding = action; Show(Screen.Options); }) { text = waiting ? Loc.L("Appuyez sur une touche…") : Controls.Display(action) };
                key.AddToClassList("touche");
                if (waiting) key.AddToClassList("touche-attente");
                row.Add(key);
                // Other actions bound to the same key are listed next to the control so conflicts
                // are visible.
                List<string> shared = Controls.Sharing(action).Select(e => e.Label).ToList();
                if (shared.Count > 0)
                {
                    Label attention = new("aussi : " + string.Join(", ", shared));
                    attention.AddToClassList("conflit");
                    row.Add(attention);
                }
            }
            Text("Échap ouvre le menu ; le clic gauche lance l'objet tenu. Touches physiques : Z Q S D sur un clavier AZERTY.", "petit", list).AddToClassList("ecart");
        }

        private void BuildCredits()
        {
            Backdrop(side: true);
            VisualElement panel = new(); panel.AddToClassList("panneau"); panel.AddToClassList("panneau-etroit"); root.Add(panel);
            Text("CRÉDITS", "panneau-titre", panel, title: true);
            // Each line is added to the panel in order as a separate text.
            foreach (string line in new[]
            {
                "PROJECT ECHO — nom de code « Submersion »",
                "Conception et direction : Melnoria",
                "Développement : Melnoria, avec Codex et Claude Code",
                "Modèles 3D : Meshy · Images et vidéos : Higgsfield",
                "Textures : Poly Haven (CC0) · Polices : Barlow (SIL Open Font License)",
                "Moteur : Unity 6 · Réseau : Netcode for GameObjects",
            }) Text(line, "texte", panel);
            VisualElement actions = new(); actions.AddToClassList("actions"); panel.Add(actions);
            ActionButton("Retour", () => Show(Screen.Extras), actions, main: true);
        }

        private void BuildChronicle()
        {
            Backdrop(side: true);
            VisualElement panel = new(); panel.AddToClassList("panneau"); root.Add(panel);
            Text("CHRONIQUE", "panneau-titre", panel, title: true);
            GameBootstrap bootstrap = FindFirstObjectByType<GameBootstrap>(); GameObject chapterAsset = bootstrap?.ChapterPrefab; ChapterNet logic = chapterAsset != null ? chapterAsset.GetComponent<ChapterNet>() : null;
            // The chronicle lines come from the chapter prefab's ChapterNet applied to the current
            // save; without a bootstrap the list is empty and the placeholder text is shown.
            List<string> lines = logic != null ? logic.CampaignChronicleLines(ChapterNet.ReadSave()) : new List<string>();
            ScrollView list = new(); list.style.flexGrow = 1f; list.style.maxHeight = 520f; panel.Add(list);
            if (lines.Count == 0) Text("Aucune chronique pour l'instant.", "petit", list);
            foreach (string line in lines) Text(line, "texte", list);
            VisualElement actions = new(); actions.AddToClassList("actions"); panel.Add(actions);
            ActionButton("Retour", () => Show(Screen.Extras), actions, main: true);
        }

        private static void Quit()
        {
            Application.Quit();   // sans effet dans l'éditeur
        }
    }
}
