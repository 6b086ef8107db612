/*
 * Drives the chapter's surface epilogue and campaign persistence. TickEpilogue reads engine
 * counters and the rooms where acting players stand, fires each narration or dialogue step once
 * through its flag, and starts Finale once every acting player is in the street after the hall has
 * been seen. Finale plays optional videos and the closing lines, records the ending in the
 * campaign, saves it and broadcasts the end screen through EndRpc; it can also send a twist line
 * to a single client. Save slots, the chosen slot and the free-run leaderboard are static and
 * resolved lazily from command-line options and the persistent data path, and test runs use a
 * separate folder. A workshop start can replay the floor up to a chosen refuge and condemn doors,
 * at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.U2D;
using Action = System.Action;

namespace Submersion
{
    /// Le chapitre jouable en réseau : l'épilogue de surface, la campagne et ses
    /// emplacements de sauvegarde, le classement libre et le refuge de départ.
    public sealed partial class ChapterNet : NetworkBehaviour
    {
        // L'épilogue, étape par étape. « stairsTold » ne devient vrai que
        // quand l'escalier est emprunté.
        private bool stairsTold;

        /// <summary>
        /// Set on the first final-floor tick that finds an acting player on the floor, so the
        /// reading line waits until someone is actually there.
        /// </summary>
        private bool lectureTold;
        /// <summary>
        /// Set when any acting player enters "hall"; it is also required before the finale can
        /// start.
        /// </summary>
        private bool hallTold;
        private bool streetTold;
        /// <summary>
        /// Once true, TickEpilogue skips all final-floor logic, so Finale runs only once until
        /// ResetEpilogue clears it.
        /// </summary>
        private bool finaleStarted;

        /// <summary>
        /// Becomes true on the first press under the LesNotres ending; later presses under that
        /// ending get the "already published" line instead.
        /// </summary>
        private bool published;

        /// <summary>
        /// The last seen value of the "publications" counter; any difference, not only an increase,
        /// counts as a new press.
        /// </summary>
        private int postPresses;

        public const string PublishStation = "poste_publication";

        /// <summary>La narration tient l'écran jusqu'à la fin de son délai,
        /// sauf quand le carnet est ouvert.</summary>
        private string narration;

        /// <summary>
        /// Deadline in real time since startup, compared in EpilogueGUI, so narration expires by
        /// wall-clock time.
        /// </summary>
        private float narrationUntil;

        private string endTitle;
        private string endBody;
        /// <summary>
        /// Guards against calling LeaveAsync again on later Enter presses while leaving is under
        /// way.
        /// </summary>
        private bool leaving;

        public TextAsset? CampaignJson;
        public TextAsset? TextJson;
        public TextAsset? ItemsJson;
        public TextAsset? TimelineJson;
        public TextAsset? InvestigationJson;
        public TextAsset? ToolVariantsJson;
        public TextAsset? CosmeticsJson;
        private string textsLanguage;
        public TextAsset? AdvisorJson;

        public GameObject? PropPrefab;

        public GameObject[]? ItemModels;

        /// <summary>Les réactions aux vidéos : la première vision et les suivantes
        /// ne donnent pas les mêmes répliques.</summary>
        public TextAsset? ReactionsJson;

        /// <summary>
        /// Parsed on the first VideoEnded call, or left as an empty set when no ReactionsJson is
        /// assigned.
        /// </summary>
        private VideoReactions? reactions;

        // ───────────────────────── la campagne ─────────────────────────

        /// <summary>Le refuge atteint par le rejeu de l'étage, ou rien.</summary>
        public string? WorkshopRoom { get; private set; }

        private static WorkshopStart ReadWorkshop()
        {
            // A ContentException from malformed --refuge, --trust or --condemn values only logs a
            // warning and yields an empty WorkshopStart, so the chapter still starts.
            try
            {
                return WorkshopStart.Parse(
                    CommandLine.Value("--refuge"), CommandLine.Value("--trust"), CommandLine.Value("--condemn"));
            }
            catch (ContentException error)
            {
                Debug.LogWarning("CHAPTER_WORKSHOP options ignorées : " + error.Message);
                return new WorkshopStart();
            }
        }

        /// <summary>Rejoue l'étage jusqu'au refuge choisi, puis condamne les portes demandées.</summary>
        private void ApplyWorkshop(string floorId)
        {
            // workshopDone is set before any work, so a warning path below still counts as applied
            // and is not retried.
            if (Workshop is not { Any: true } || workshopDone)
                return;
            workshopDone = true;
            if (Workshop.Refuge != null)
            {
                // The room must exist on the floor and carry the "refuge" tag, and the content
                // must hold a reference solution for this floor id, or only a warning is logged.
                var room = runtime!.Floor.Room(Workshop.Refuge);
                if (room == null || !room.HasTag("refuge"))
                    Debug.LogWarning($"CHAPTER_WORKSHOP {Workshop.Refuge} n'est pas un refuge de {floorId}");
                else if (!Content().Solutions.TryGetValue(floorId, out var solution))
                    Debug.LogWarning($"CHAPTER_WORKSHOP pas de solution de référence pour {floorId}");
                else
                {
                    // Replays the reference solution, adapted to the applied forms, until the
                    // refuge is reached; spawn effects from the replay are the only ones turned
                    // into objects here, through SpawnItem.
                    var replay = Model.Puzzles.FloorSolver.FastForward(runtime!, solution.For(Data.AppliedForms), room.Id);
                    foreach (var effect in replay.Effects)
                        if (effect.Name == "spawn")
                            SpawnItem(effect);
                    // WorkshopRoom is set only when the replay stops at the room, so WorkshopSpot
                    // returns false after any other status.
                    if (replay.Status == ReplayStatus.Stopped)
                        WorkshopRoom = room.Id;
                    // Ticks over TickRate gives seconds, e.g. 600 ticks at a rate of 30 log as "20
                    // s".
                    Debug.Log($"CHAPTER_WORKSHOP refuge {room.Id} : {replay.Status}, {replay.Steps} étape(s), {replay.Ticks / (double)runtime!.Engine.TickRate:0.#} s rejouées");
                }
            }
            // Doors are condemned whether or not the refuge replay succeeded; a false result is
            // logged as unknown or already condemned.
            foreach (var door in Workshop.Condemned)
                Debug.Log($"CHAPTER_WORKSHOP condamnée {door} : {(runtime!.CondemnNow(door) ? "oui" : "non (inconnue ou déjà condamnée)")}");
        }

        /// <summary>Le point de pose dans le refuge, à la n-ième demande du joueur :
        /// autour du milieu du refuge, sur une petite grille.</summary>
        public bool WorkshopSpot(int slot, out Vector3 at)
        {
            // Reads rect[0] and rect[2] as the x bounds and rect[1] and rect[3] as the z bounds,
            // and places the point at the centre height Lift + 0.1.
            at = default;
            var rect = WorkshopRoom == null ? null : runtime?.Floor.Room(WorkshopRoom)?.Rect;
            if (rect == null)
                return false;
            // slot % 2 picks the column and slot / 2 the row, 1.5 apart and shifted by -0.75: slot
            // 0 lands at centre (-0.75, -0.75), slot 3 at (+0.75, +0.75), and slot 4 starts a new
            // row at z + 2.25.
            at = new Vector3(
                (float)(rect[0] + rect[2]) / 2 + (slot % 2) * 1.5f - 0.75f,
                Lift + 0.1f,
                (float)(rect[1] + rect[3]) / 2 + (slot / 2) * 1.5f - 0.75f);
            return true;
        }

        /// <summary>
        /// Choisi au lancement du chapitre (--difficulty recit|reflexion|abyssal) ;
        /// la réflexion par défaut.
        /// </summary>
        private static Difficulty ParseDifficulty()
        {
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, "--difficulty");
            // A trailing "--difficulty" with no value, or an unknown value, gives Standard. The
            // value is lowercased, so "RECIT" is accepted.
            if (index < 0 || index + 1 >= args.Length)
                return Difficulty.Standard;
            // Only the token right after the flag is read; "recit" and "abyssal" are the only
            // values that change the result.
            return args[index + 1].ToLowerInvariant() switch
            {
                "recit" => Difficulty.Recit,
                "abyssal" => Difficulty.Abyssal,
                _ => Difficulty.Standard,
            };
        }

        /// <summary>Les emplacements de sauvegarde.</summary>
        public static SaveSlots Slots
        {
            get
            {
                // Built once per process and cached in the static field, so later option changes
                // are not seen.
                if (slots != null)
                    return slots;
                // Un essai ne doit jamais toucher aux sauvegardes du joueur.
                var test = CommandLine.Has("--chapter-test");
                // Test runs use the "essais" subfolder for slots, the same folder FreeBoardPath
                // uses for the leaderboard.
                slots = new SaveSlots(test
                    ? Path.Combine(Application.persistentDataPath, "essais")
                    : Application.persistentDataPath);
                // L'ancienne sauvegarde devient l'emplacement 1.
                try
                {
                    // The old single save file is adopted only outside tests; an IOException here
                    // is logged and the slots are still returned.
                    if (!test && slots.AdoptLegacy(Path.Combine(Application.persistentDataPath, "campagne.json")))
                        Debug.Log("CHAPTER_SAVE ancienne sauvegarde reprise en emplacement 1");
                }
                catch (IOException error)
                {
                    Debug.LogWarning("CHAPTER_SAVE reprise de l'ancienne sauvegarde impossible : " + error.Message);
                }
                return slots;
            }
        }

        private static SaveSlots? slots;
        private static int slot;

        /// <summary>L'emplacement en jeu : celui demandé par `--slot`, sinon
        /// le plus récent, sinon le 1.</summary>
        public static int Slot
        {
            get
            {
                // Zero means not yet resolved: a parsable --slot is clamped into 1..Count, so a
                // value above Count gives Count; otherwise the most recent slot is used, or 1 if
                // none exists.
                if (slot == 0)
                    slot = int.TryParse(CommandLine.Value("--slot"), out var chosen)
                        ? Mathf.Clamp(chosen, 1, SaveSlots.Count)
                        : Slots.MostRecent()?.Index ?? 1;
                return slot;
            }
            // The setter clamps too, so assigning 0 stores 1 and never sends the getter back to
            // resolution.
            set => slot = Mathf.Clamp(value, 1, SaveSlots.Count);
        }

        /// <summary>
        /// Reading this can trigger both slot resolution and SaveSlots creation.
        /// </summary>
        public static string SavePath => Slots.PathOf(Slot);

        /// <summary>Le classement du chapitre libre, hors des emplacements de sauvegarde.</summary>
        private static string FreeBoardPath => Path.Combine(CommandLine.Has("--chapter-test")
            ? Path.Combine(Application.persistentDataPath, "essais") : Application.persistentDataPath,
            "classement.json");

        public static FreeRunBoard FreeBoard()
        {
            try
            {
                // A missing file passes null to Parse; only IOException is caught, and it yields
                // an empty board.
                return FreeRunBoard.Parse(File.Exists(FreeBoardPath) ? File.ReadAllText(FreeBoardPath) : null);
            }
            catch (IOException)
            {
                return new FreeRunBoard();
            }
        }

        private static void SaveFreeBoard(FreeRunBoard board)
        {
            try
            {
                // The folder is created first, because the test folder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(FreeBoardPath)!);
                File.WriteAllText(FreeBoardPath, board.Save());
            }
            catch (IOException error)
            {
                Debug.LogWarning("CHAPTER_FREE_SCORE écriture impossible : " + error.Message);
            }
        }

        /// <summary>Le défi de la semaine, ou rien.</summary>
        public static WeeklyChallenge? Weekly;

        /// <summary>La New Game+ choisie au menu pour la campagne qui démarre.</summary>
        public static bool NewNgPlus;

        private string? weeklyLine;

        /// <summary>Le refuge de départ n'est appliqué qu'une fois.</summary>
        private bool workshopDone;

        /// <summary>La reprise de la sauvegarde demandée au menu.</summary>
        public static bool ResumeRequested;

        private Dictionary<string, ItemData> catalog;

        private bool autoplaying;

        private Dictionary<string, string> texts = new();

        private Campaign? campaign;

        private FloorRuntime? runtime;
        private int feedbackSerial;

        private float tickClock;

        private List<(string DoorId, Vector2 Frame)>? doorFrames;

        private List<Airlock>? airlocks;

        private int notebookTab;

        private Vector2 notebookScroll;

        private Timeline? timelineData;

        private InvestigationCatalog? investigationData;

        private string? selectedClip;
        private string? compileMessage;

        private string restoreBudgetFloor = string.Empty;

        private int padSlot;

        private bool resumed;

        private bool recapShown;

        private string debriefText;

        private float debriefUntil;
        public const float DebriefSeconds = 30f;

        private string failureText;

        private int allDownTicks;

        private bool failureOffer;

        private const byte RefugeMode = 0;

        private const int RelayChunk = 1024;

        private static TeamCopies? teamCopies;

        private bool relayPending;

        private int relayId;

        // ───────────────────────── l'épilogue ─────────────────────────

        public bool EpilogueOver => !string.IsNullOrEmpty(endTitle);

        private void ResetEpilogue()
        {
            // Clears only the step flags and press count; narration and the end screen texts are
            // left as they are.
            stairsTold = lectureTold = hallTold = streetTold = finaleStarted = published = false;
            postPresses = 0;
        }

        /// <summary>La fin en cours : la racine choisie compte dès que l'escalier est pris.</summary>
        private Ending CurrentEnding()
        {
            // Without a campaign a fresh state is used, so an ending can still be computed.
            var state = Campaign ?? new CampaignState();
            var root = state.Root;
            // Once the stairs counter reads 1, the engine's "racine" value, clamped to 0..3 (5
            // gives 3), temporarily replaces Root.
            if (runtime != null && runtime.Engine.Has("racine") && runtime.Engine.Has("escalier") && runtime.Engine.Get("escalier") == 1)
                state.Root = Mathf.Clamp(runtime.Engine.Get("racine"), 0, 3);
            var ending = Epilogue.Of(state, TimelineData());
            // Root is restored so the campaign itself changes only when Finale stores it.
            state.Root = root;
            return ending;
        }

        private void TickEpilogue()
        {
            if (runtime == null)
                return;
            // The stairs lines play once per reset, on any floor whose engine has the counter.
            if (!stairsTold && runtime.Engine.Has("escalier") && runtime.Engine.Get("escalier") == 1)
            {
                stairsTold = true;
                var ending = CurrentEnding();
                Debug.Log("CHAPTER_EPILOGUE escalier " + Endings.Key(ending));
                StartCoroutine(PlayLines(Epilogue.Stairs(ending)));
            }
            // The remaining steps run only on the final floor and only before the finale starts.
            if (!runtime.Floor.Final || finaleStarted)
                return;
            if (runtime.Engine.Has("publications") && Get("publications") != postPresses)
            {
                postPresses = Get("publications");
                var ours = CurrentEnding() == Ending.LesNotres;
                // A different ending gives the "other" line; under LesNotres, the first press
                // gives the publication line and later ones the "already" line.
                var key = !ours ? "surface.poste.autre" : published ? "surface.poste.deja" : "fin.les_notres.publication";
                if (ours && !published)
                {
                    published = true;
                    Debug.Log("CHAPTER_EPILOGUE publication");
                }
                NarrateRpc(new FixedString64Bytes(key), 8f);
            }
            // The rooms of acting players are computed each tick; with none, the tick stops before
            // any room-based step.
            var rooms = ActingPlayers()
                .Select(p => runtime.RoomAt(p.transform.position.x, p.transform.position.z))
                .ToList();
            if (rooms.Count == 0)
                return;
            if (!lectureTold)
            {
                lectureTold = true;
                NarrateRpc(new FixedString64Bytes("surface.lecture"), 8f);
            }
            if (!hallTold && rooms.Contains("hall"))
            {
                hallTold = true;
                var ending = CurrentEnding();
                Debug.Log("CHAPTER_EPILOGUE hall " + Endings.Key(ending));
                // A 7-second narrator line is put ahead of the ending-specific hall lines.
                StartCoroutine(PlayLines(new[] { new EpilogueLine("narrateur", "surface.hall", 7f) }
                    .Concat(Epilogue.Hall(ending)).ToList()));
            }
            if (!streetTold && rooms.Contains("rue"))
            {
                streetTold = true;
                NarrateRpc(new FixedString64Bytes("surface.rue"), 7f);
            }
            // Every acting player must stand in "rue" after the hall step; the street line itself
            // is not required.
            if (hallTold && rooms.All(r => r == "rue"))
            {
                finaleStarted = true;
                StartCoroutine(Finale());
            }
        }

        /// <summary>Les joueurs connectés qui peuvent agir et se tiennent à l'étage.</summary>
        private IEnumerable<NetworkPlayer> ActingPlayers() =>
            NetworkManager.ConnectedClients.Values
                .Where(c => c.PlayerObject != null)
                .Select(c => c.PlayerObject.GetComponent<NetworkPlayer>())
                .Where(p => p != null && p.CanAct && Mathf.Abs(p.transform.position.y - Lift) < 3f);

        /// <summary>
        /// Each line waits its own Seconds before the next starts, so lines play one after another
        /// and never overlap.
        /// </summary>
        private IEnumerator PlayLines(IReadOnlyList<EpilogueLine> lines)
        {
            foreach (var line in lines)
            {
                Speak(line);
                yield return new WaitForSeconds(line.Seconds);
            }
        }

        /// <summary>
        /// Narrator lines go to NarrateRpc with their duration; other speakers go to SayRpc with 1
        /// for "egide" and 0 for anyone else.
        /// </summary>
        private void Speak(EpilogueLine line)
        {
            var key = new FixedString64Bytes(line.Key);
            if (line.Speaker == "narrateur")
            {
                NarrateRpc(key, line.Seconds);
                return;
            }
            SayRpc((byte)(line.Speaker == "egide" ? 1 : 0), key);
        }

        private IEnumerator Finale()
        {
            var ending = CurrentEnding();
            // Counts as solo when at most one client is connected, which selects the solo variant
            // of the finale lines.
            var solo = NetworkManager.ConnectedClientsIds.Count <= 1;
            Debug.Log("CHAPTER_EPILOGUE final " + Endings.Key(ending) + (solo ? " (solo)" : ""));
            var lines = Epilogue.Finale(ending, solo);
            var clip = Epilogue.FinalClipFor(ending);
            var clipPath = clip == null ? null : Path.Combine(Application.streamingAssetsPath, "Video", clip + ".webm");
            // Videos are placed at head height above the first acting player, or above Lift when
            // nobody is acting.
            var at = ActingPlayers().FirstOrDefault()?.transform.position + Vector3.up * NetworkPlayer.HeadHeight
                ?? Vector3.up * (Lift + NetworkPlayer.HeadHeight);
            var played = false;
            // The ending clip plays only if its .webm exists under StreamingAssets/Video and a
            // ChapterVideo component is present.
            if (clipPath != null && File.Exists(clipPath))
            {
                var video = GetComponent<ChapterVideo>();
                if (video is not null)
                {
                    video.HostPlay(clip, at);
                    played = true;
                }
            }
            var surfaceClip = NgPlusRules.SurfaceClip;
            // With New Game+ the surface clip can also start, after the ending clip; if either
            // starts, the lines wait 4 seconds.
            if (NgPlusOn.Value && File.Exists(Path.Combine(Application.streamingAssetsPath, "Video", surfaceClip + ".webm")))
            {
                var video = GetComponent<ChapterVideo>();
                if (video is not null)
                {
                    video.HostPlay(surfaceClip, at);
                    played = true;
                }
            }
            if (played)
                yield return new WaitForSeconds(4f);
            yield return PlayLines(lines);
            // Records the ending key, sends the profile update, fills Root from "racine" only if
            // it was still negative, and saves.
            if (Campaign != null)
            {
                Campaign.EndingReached = Endings.Key(ending);
                ProfileRpc(new FixedString512Bytes(string.Join(",", Campaign.Challenges)),
                    new FixedString32Bytes("Surface"), new FixedString32Bytes(Campaign.EndingReached), true);
                if (Campaign.Root < 0 && runtime!.Engine.Has("racine"))
                    Campaign.Root = Mathf.Clamp(runtime.Engine.Get("racine"), 0, 3);
                SaveCampaign();
            }
            // Completed is set even without a campaign.
            Completed.Value = true;
            var summary = Campaign == null ? "" : string.Format(
                Loc.L("Dossier : {0} pièce(s) sur 18 · archives vues : {1} · défis : {2}"),
                Campaign.Dossier.Count, Campaign.VideosSeen.Count, Campaign.Challenges.Count);
            EndRpc(Epilogue.Title(ending), new FixedString64Bytes(Endings.Key(ending)), summary);
            // The target is the lowest client id whose id mod 4 equals TwistSlot (ids 0, 1, 5 with
            // slot 1 give 1); otherwise Seed modulo the client count picks one.
            if (Campaign != null && Epilogue.Twist(Campaign))
            {
                var ids = NetworkManager.ConnectedClientsIds.OrderBy(id => id).ToList();
                var target = ids.Any(id => (int)(id % 4) == Campaign.TwistSlot)
                    ? ids.First(id => (int)(id % 4) == Campaign.TwistSlot)
                    : ids[(int)((uint)Seed.Value % (uint)ids.Count)];
                // The 6-second wait lets EndRpc set endBody before TwistRpc appends to it.
                yield return new WaitForSeconds(6f);
                TwistRpc(new FixedString64Bytes("fin.twist"), RpcTarget.Single(target, RpcTargetUse.Temp));
            }
            Debug.Log("CHAPTER_EPILOGUE fin " + Endings.Key(ending));
        }

        [Rpc(SendTo.Everyone)]
        private void NarrateRpc(FixedString64Bytes key, float seconds)
        {
            // Runs on every peer, and each one resolves the key against its own texts.
            narration = Text(key.ToString());
            narrationUntil = Time.realtimeSinceStartup + seconds;
            Debug.Log("CHAPTER_NARRATE " + narration);
        }

        [Rpc(SendTo.Everyone)]
        private void EndRpc(string title, FixedString64Bytes key, string summary)
        {
            endTitle = title;
            // The body text comes from the key "fin.<key>.texte", followed by the summary when one
            // is given.
            endBody = Text($"fin.{key}.texte") + (string.IsNullOrEmpty(summary) ? "" : "\n\n" + summary);
            Debug.Log("CHAPTER_END " + title);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void TwistRpc(FixedString64Bytes key, RpcParams rpcParams = default)
        {
            endBody = endBody + "\n\n" + Text(key.ToString());
            Debug.Log("CHAPTER_TWIST " + Text(key.ToString()));
        }

        private void Update()
        {
            ChapterUpdate();
            // Enter returns to the menu only on the end screen, with the game menu hidden and no
            // leave already started.
            if (EpilogueOver && !GameMenu.Visible
                && (Keyboard.current?.enterKey.wasPressedThisFrame ?? false) && !leaving)
            {
                leaving = true;
                SessionController.Instance?.LeaveAsync();
            }
        }

        private void EpilogueGUI()
        {
            HudSkin.Use();
            if (GameMenu.Visible)
                return;
            if (!string.IsNullOrEmpty(endTitle))
            {
                // The full-screen overlay is drawn with an 88% opaque black tint, then the
                // previous GUI colour is restored so later drawing is not tinted.
                var previous = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.88f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = previous;
                var titleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter, fontSize = 42, fontStyle = FontStyle.Bold, wordWrap = true,
                };
                var bodyStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter, fontSize = 20, wordWrap = true,
                };
                float width = Mathf.Min(820, Screen.width - 32);
                GUI.Label(new Rect((Screen.width - width) / 2f, Screen.height * 0.22f, width, 60f),
                    "FIN — " + endTitle, titleStyle);
                GUI.Label(new Rect((Screen.width - width) / 2f, Screen.height * 0.22f + 80f, width, Screen.height * 0.5f),
                    endBody + "\n\n\nProject ECHO\nMerci d'avoir joué.\n\nEntrée : retour au menu", bodyStyle);
                return;
            }
            // Narration is hidden when empty, past its deadline, or while the notebook is open; it
            // is not cleared, so it comes back if the notebook closes before the deadline.
            if (string.IsNullOrEmpty(narration) || Time.realtimeSinceStartup > narrationUntil || NotebookOpen)
                return;
            var style = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                fontSize = 19,
                fontStyle = FontStyle.Italic,
                padding = new RectOffset(20, 20, 14, 14),
            };
            float boxWidth = Mathf.Min(900, Screen.width - 32);
            // The box height follows the wrapped text, plus 6 pixels.
            var height = style.CalcHeight(new GUIContent(narration), boxWidth) + 6f;
            GUI.Box(new Rect((Screen.width - boxWidth) / 2f, Screen.height * 0.72f, boxWidth, height), narration, style);
        }

        // ───────────────────────── les vidéos ─────────────────────────

        public void VideoEnded(string video)
        {
            // Only the server records the viewing and starts reactions.
            if (!IsServer)
                return;
            // MarkSeen's result chooses between first-viewing and later lines; without a campaign
            // the viewing counts as a first one.
            var first = Campaign?.MarkSeen(Content().Data, video) ?? true;
            SaveCampaign();
            reactions ??= ReactionsJson != null
                ? VideoReactions.Parse(ReactionsJson.text)
                : new VideoReactions();
            foreach (var line in reactions.For(video, first))
                StartCoroutine(SayLater(line));
        }

        // ───────────────────────── la sauvegarde ─────────────────────────

        public CampaignState? Campaign { get; private set; }

        /// <summary>
        /// Completion is stored per challenge seed as a PlayerPrefs flag equal to 1.
        /// </summary>
        public static bool WeeklyDone(WeeklyChallenge? challenge) =>
            challenge != null && PlayerPrefs.GetInt("defi.semaine." + challenge.Seed, 0) == 1;

        /// <summary>
        /// Any exception during loading yields null, and EnsureCampaign then starts a new campaign.
        /// </summary>
        public static CampaignState? ReadSave()
        {
            try
            {
                return Slots.Load(Slot);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void EnsureCampaign(int seed)
        {
            if (Campaign != null)
                return;
            // A resume needs a campaign chapter, a request from the menu or --continue, and an
            // existing slot file; an unreadable file falls through to a new campaign.
            if (!FreeChapter && (ResumeRequested || CommandLine.Has("--continue")) && File.Exists(SavePath))
            {
                var saved = ReadSave();
                if (saved != null)
                {
                    Campaign = saved;
                    resumed = true;
                    Debug.Log("CHAPTER_SAVE reprise " + SavePath);
                    return;
                }
                Debug.LogWarning("CHAPTER_SAVE illisible (copie de secours comprise), nouvelle campagne : " + SavePath);
            }
            Campaign = CampaignState.New(Content(), seed);
            // New Game+ comes from the menu choice when the profile allows it, or from the test
            // option "ngplus".
            Campaign.NgPlus = (NewNgPlus && NgPlusRules.Available(CosmeticsStore.Profile))
                || CommandLine.Value("--chapter-test") == "ngplus";
            Campaign.Difficulty = NgPlusRules.DifficultyFor(NewDifficulty, Campaign.NgPlus);
        }

        private void SaveCampaign()
        {
            // Free chapters and workshop starts never write to the slots, so a replayed floor
            // cannot overwrite the player's save.
            if (Campaign == null || FreeChapter || Workshop.Any)
                return;
            try
            {
                // RelaySave runs only after a successful local save; an IOException logs a warning
                // and skips the relay.
                Slots.Save(Slot, Campaign);
                RelaySave();
            }
            catch (IOException error)
            {
                Debug.LogWarning("CHAPTER_SAVE écriture impossible : " + error.Message);
            }
        }
    }
}
