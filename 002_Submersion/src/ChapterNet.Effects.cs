using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;
using Submersion.Model.Video;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Submersion
{
    /// <summary>
    /// Le pont entre la logique pure et le monde. L'hôte exécute le moteur d'étage et notifie
    /// chaque changement ; les clients jouent les effets (annonces, événements, objets à faire
    /// apparaître). Rien de spécifique à un étage n'est écrit ici : le contenu est dans les données.
    /// </summary>
    public sealed partial class ChapterNet : NetworkBehaviour
    {
        byte HostFailureMode()
        {
            switch (CommandLine.Value("--echec"))
            {
                case "refuge": return RefugeMode;
                case "etage": return (byte)(1 + FailureRestart.Floor);
                case "jalon": return (byte)(1 + FailureRestart.Milestone);
                case "debut": return (byte)(1 + FailureRestart.Campaign);
                default:
                    Submersion.Model.Difficulty d = Campaign != null ? Campaign.Difficulty : Submersion.Model.Difficulty.Standard;
                    // The mode is 0 for refuge, else 1 + the FailureRestart that FailureRules.For
                    // returns: a rule of Floor gives 1, the floor mode. With no campaign, the
                    // Standard difficulty is used.
                    return (byte)(1 + FailureRules.For(d));
            }
        }

        /// <summary>L'étage où ramener une épreuve ratée, selon le mode. Le téléportage
        /// et le redémarrage tirent ici, pour que jeu solo et partie en réseau se comportent pareil.</summary>
        int RestartTarget(int here)
        {
            // Milestone mode rounds down to an even floor: floor 5 goes back to 4, and floor 4
            // restarts itself. Refuge and any unknown mode keep the current floor.
            return FailureMode.Value switch
            {
                (byte)(1 + FailureRestart.Milestone) => here - (here % 2),
                (byte)(1 + FailureRestart.Campaign) => 0,
                _ => here, // refuge et étage
            };
        }

        /// <summary>
        /// Épreuve ratée en mode étage (l'aide d'Égide) : on remonte le temps — tous les objets
        /// déplaçables et remis d'origine, les dispositifs (impulsions et clefs comprises) au début
        /// de l'épreuve, l'horloge relancée — puis on ramène chacun au point d'arrivée de l'étage.
        /// Le récit (carnet, annonces, sauvegarde de campagne) n'est pas remonté : ce qui a été
        /// trouvé reste acquis. Hôte seulement.
        /// </summary>
        public void HostRestartFloor()
        {
            if (!IsServer || runtime == null)
            {
                return;
            }
            // The id is read before HostLoad replaces the floor state, so the reload and the log
            // name the floor that failed.
            string id = runtime.Floor.Id;
            // A missing or zero player count still reloads for one player.
            int players = Mathf.Max(1, runtime.Engine.Get("players"));
            int removed = ClearFloorItems();
            HostLoad(id, Seed.Value, players);
            ChapterFlow flow = ChapterFlow.Instance;
            foreach (var client in NetworkManager.ConnectedClients.Values)
            {
                NetworkPlayer p = client.PlayerObject != null ? client.PlayerObject.GetComponent<NetworkPlayer>() : null;
                if (p == null)
                {
                    continue;
                }
                // There are four arrival slots, chosen by ClientId % 4, so clients 0 and 4 share
                // one. With no ChapterFlow, floor 0's arrival is used.
                p.ChapterTeleport(ChapterFlow.Arrival(flow != null ? flow.Floor.Value : 0, (int)(client.ClientId % 4)));
                p.GetComponent<PlayerSurvival>()?.ResetState();
            }
            Failure.Value = 0;
            // Empty text and no offer are sent to every player, the same pair the failure panel
            // uses to hide.
            FailureRpc("", false);
            Debug.Log($"CHAPTER_RESTART {id} : {removed} objet(s) retiré(s), étage recommencé");
        }

        void OnGUI()
        {
            HudSkin.Use();
            EpilogueGUI();
            NotebookGUI();
            // Le verdict d'échec : il suspend la partie, il ne la finit pas.
            if (!string.IsNullOrEmpty(failureText) && !GameMenu.Visible)
            {
                var failStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, wordWrap = true,
                    fontSize = 20, padding = new RectOffset(18, 18, 16, 16) };
                // Le libellé de la reprise dit ce que choisir fera, selon l'épreuve où l'on est
                // et le mode de l'étage.
                int here = ChapterFlow.Instance ? ChapterFlow.Instance.Floor.Value : 0;
                int target = RestartTarget(here);
                // Refuge wording needs the refuge mode and a clock, or no runtime at all. Refuge
                // mode without a clock falls through to the floor restart, because RestartTarget
                // returns here.
                string verb = FailureMode.Value == RefugeMode && (runtime == null || runtime.HasClock)
                                    ? Loc.L("[1] Reprendre au dernier refuge")
                    : target >= here ? Loc.L("[1] Recommencer l'étage")
                    : target == 0 ? Loc.L("[1] Retour au début du jeu (N−7)")
                    : Loc.L("[1] Retour au début du jalon");
                // The floor name is added only for a milestone target; it is indexed by the target
                // floor.
                if (target < here && target != 0)
                {
                    // Le nom du palier s'affiche avec un tiret typographique.
                    verb += $" ({ChapterFlow.FloorContent[target].Replace("-", "−")})";
                }
                if (failureOffer)
                {
                    // Le renfort d'Ariane : proposé une fois.
                    verb += Loc.L("    [2] Reprendre avec le renfort de la station (+25 % d'horloge, une fois)");
                }
                string message = failureText + "\n\n" + verb;
                // The width is capped at 760, leaving 16 px on each side of small screens. The
                // height follows the wrapped text.
                float w = Mathf.Min(760, Screen.width - 32);
                float h = failStyle.CalcHeight(new GUIContent(message), w) + 8f;
                GUI.Box(new Rect((Screen.width - w) / 2f, Screen.height * 0.35f, w, h), message, failStyle);
            }
            // Real time is used, so the debrief still expires while timeScale is zero.
            if (NotebookOpen || string.IsNullOrEmpty(debriefText) || Time.realtimeSinceStartup > debriefUntil || GameMenu.Visible)
            {
                return;
            }
            var style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, wordWrap = true, fontSize = 15, padding = new RectOffset(14, 14, 12, 12) };
            float width = Mathf.Min(560, Screen.width - 32);
            float height = style.CalcHeight(new GUIContent(debriefText), width) + 8f;
            GUI.Box(new Rect(Screen.width - width - 16, 110, width, height), debriefText, style);
        }

        /// <summary>
        /// Résout une référence .item du JSON des objets ; null s'il n'y a pas de clef.
        /// Les listes des étages sont fusionnées dans le catalogue, dans l'ordre de leur nom ;
        /// une entrée plus tardive remplace celle de même clef.
        /// </summary>
        public ItemData Item(string id)
        {
            if (catalog == null)
            {
                // The catalog is built once, on first use; later changes to ItemsJson or
                // FloorItems are not seen. Without ItemsJson the base is empty and only floor
                // lists fill it.
                catalog = ItemsJson != null ? ContentLoader.ParseItems(ItemsJson.text) : new Dictionary<string, ItemData>();
                var extra = FloorItems != null
                    ? FloorItems.Where(a => a != null).OrderBy(a => a.name, System.StringComparer.Ordinal)
                    : Enumerable.Empty<TextAsset>();
                foreach (TextAsset asset in extra)
                {
                    foreach (var entry in ContentLoader.ParseItems(asset.text))
                    {
                        catalog[entry.Key] = entry.Value;
                    }
                }
            }
            // A null id returns null instead of reaching TryGetValue.
            return id != null && catalog.TryGetValue(id, out ItemData item) ? item : null;
        }

        /// <summary>Le modèle 3D d'un objet, à afficher à la place du cube de secours ; null si absent.</summary>
        public GameObject ItemModel(string key)
        {
            if (string.IsNullOrEmpty(key) || ItemModels == null)
                return null;
            // The first model whose name matches wins.
            foreach (GameObject g in ItemModels)
            {
                if (g != null && g.name == key)
                    return g;
            }
            return null;
        }

        /// <summary>
        /// Each floor sits 8 units above the last: floor 3 is at y = 24. With no ChapterFlow, floor
        /// 0 is assumed.
        /// </summary>
        static float Lift => ChapterFlow.Instance != null ? ChapterFlow.Instance.Floor.Value * ChapterFlow.FloorHeight : 0f;

        /// <summary>
        /// Recompte les joueurs présents dans chaque salle d'un dispositif « rassemblement »
        /// et le rapporte au moteur. Hôte seulement.
        /// </summary>
        void CountGatherings()
        {
            foreach (var d in Data.Devices)
            {
                if (d.Type != "gather") continue;
                double[] rect = runtime.Floor.Room(d.Room ?? "")?.Rect;
                if (rect == null) continue;
                int inRoom = 0;
                foreach (var player in NetworkManager.ConnectedClients.Values)
                {
                    // A player with no object is placed far below any floor, so it is never
                    // counted.
                    Vector3 pos = player.PlayerObject != null ? player.PlayerObject.transform.position : Vector3.down * 999;
                    // The bounds are inclusive, read as [minX, minZ, maxX, maxZ]. The 3-unit
                    // height band keeps players on another floor above the same rectangle from
                    // counting.
                    if (pos.x >= rect[0] && pos.x <= rect[2] && pos.z >= rect[1] && pos.z <= rect[3] && Mathf.Abs(pos.y - Lift) < 3f)
                        inRoom++;
                }
                // The engine is told only when the count changes, not on every recount.
                if (runtime.Engine.Get(d.Id + ".count") != inRoom)
                    runtime.Use(d.Id, "count", inRoom);
            }
        }

        /// <summary>Mode test des extraits de témoignage : un effet de découverte exécuté directement. Hôte seulement.</summary>
        public void TestDiscover(string clip)
        {
            if (IsServer) Handle(new Effect { Name = "video", Args = new JToken[] { "unlock", clip } });
        }

        /// <summary>Mode test de la restauration du manuel : relit le témoignage avec tout son contenu. Hôte seulement.</summary>
        public void TestRestore(string clip)
        {
            RestoreRpc(clip);
        }

        // ------------- Effets déclenchés par le moteur -------------

        void Handle(Effect effect)
        {
            switch (effect.Name)
            {
                case "say":
                    if (effect.Args.Length > 2)
                        NoticeRpc(SpeakerCode(effect.Str(0)), effect.Str(1) ?? "", (float)effect.Num(2));
                    else
                        SayRpc(SpeakerCode(effect.Str(0)), effect.Str(1) ?? "");
                    break;
                case "spawn":
                    SpawnItem(effect);
                    break;
                case "video":
                    if (effect.Str(0) != "unlock") break;
                    string clip = effect.Str(1);
                    VideoData video = Content().Data.Videos.FirstOrDefault(v => v.Id == clip);
                    double[] rect = runtime.Floor.Room(video?.Room ?? "")?.Rect;
                    // With no known room, the clip plays at head height above the floor's origin.
                    Vector3 at = rect != null ? new Vector3((float)(rect[0] + rect[2]) / 2, Lift + NetworkPlayer.HeadHeight, (float)(rect[1] + rect[3]) / 2) : Vector3.up * (Lift + NetworkPlayer.HeadHeight);
                    // La découverte alimente le carnet.
                    bool corrupted = Content().Data.Videos.FirstOrDefault(v => v.Id == clip)?.Discovery == "corrupted";
                    // The campaign is saved only when Add reports a new entry.
                    if (Campaign != null && Campaign.Notebook.Add(clip, runtime.Floor.Id, video?.Room, corrupted, Finder(at)))
                    {
                        SaveCampaign();
                    }
                    ChapterVideo.HostRequest(clip, at);
                    break;
                case "condemn":
                    // Only a warned condemnation speaks, and only while something useful is still
                    // in the room.
                    if (effect.Str(1) != "warned" || !HoldsSomethingUseful(effect.Str(0))) break;
                    string[] usefulRoomLines = { "echo.salle_utile.1", "echo.salle_utile.2", "echo.salle_utile.3" };
                    // The line is picked from the room id's hash on the host; only the chosen key
                    // goes out to the players.
                    SayRpc(SpeakerCode("echo"), usefulRoomLines[Mathf.Abs((effect.Str(0) ?? "").GetHashCode()) % usefulRoomLines.Length]);
                    break;
                case "end_chapter":
                    Completed.Value = true;
                    // Le bilan du joueur part avant l'avancement : il compare à ses tentatives
                    // précédentes, pas celles d'après — ChapterFlow les remettrait déjà à zéro.
                    if (Campaign != null && runtime != null)
                    {
                        Campaign.SaveChronicle(runtime.Floor.Id, runtime.Chronicle);
                        Campaign.SaveFloorStats(runtime.Floor.Id, runtime.Stats);
                        UnlockChallenges();
                        DebriefRpc(BuildDebrief());
                        // La station périt avec son étage : avant d'avancer.
                        CampaignBridge.Leave(Campaign, runtime);
                        Campaign.Advance(Content());
                        SaveCampaign();
                    }
                    break;
                case "whisper":
                    // Le chuchotement va au joueur qui a le plus annulé, sinon à un joueur tiré
                    // de la graine et du temps, dès qu'il y a au moins deux joueurs.
                    List<ulong> ids = NetworkManager.ConnectedClientsIds.OrderBy(id => id).ToList();
                    if (ids.Count >= 2)
                    {
                        int worst = tally.MostCancelling();
                        // The tally's worst player wins only while still connected; a negative
                        // tally means none. Otherwise the index is (Seed*31 + tick) mod count,
                        // made unsigned so it is never negative. Seed 2 at tick 10 with three
                        // players gives 72 % 3 = 0, the lowest id.
                        ulong to = worst >= 0 && ids.Contains((ulong)worst) ? (ulong)worst : ids[(int)(unchecked((uint)(Seed.Value * 31 + runtime.Engine.Get("tick"))) % ids.Count)];
                        WhisperRpc(effect.Str(0) ?? "", RpcTarget.Single(to, RpcTargetUse.Temp));
                        Debug.Log($"CHAPTER_WHISPER {effect.Str(0)} → client {to}");
                    }
                    break;
                case "trap":
                case "trap_avoided":
                    if (Campaign != null && runtime != null)
                    {
                        Campaign.RecordTrap(runtime.Floor.Id, effect.Str(0) ?? "", effect.Name == "trap", effect.Str(1));
                        SaveCampaign();
                    }
                    break;
                case "fail":
                    // Any reason other than timeout or flooding counts as Locked.
                    Failure.Value = effect.Str(0) == "timeout" ? (int)FailureKind.ObservationTimeout
                        : effect.Str(0) == "flooding" ? (int)FailureKind.Dive : (int)FailureKind.Locked;
                    FailureRpc(FailureText(effect.Str(0)), runtime != null && runtime.ReinforcementOffered);
                    break;
            }
        }

        /// <summary>
        /// « L'un de vous emporte quelque chose d'utile » : un objet utile posé dans la salle,
        /// ou une fouille encore en réserve contenant un objet utile.
        /// </summary>
        bool HoldsSomethingUseful(string room)
        {
            if (room == null) return false;
            foreach (NetworkItem item in FindObjectsByType<NetworkItem>(FindObjectsSortMode.None))
            {
                // Items held by someone (Holder not MaxValue) or with no id are not counted as
                // lying in the room.
                if (item.Holder.Value != ulong.MaxValue || item.ItemId.Value.IsEmpty) continue;
                Vector3 p = item.transform.position;
                if (Mathf.Abs(p.y - Lift) < 3f && runtime.RoomAt(p.x, p.z) == room && Item(item.Id)?.Role == "utile")
                    return true;
            }
            foreach (DeviceData d in Data.Devices)
            {
                // Only containers not yet searched still count as holding their contents.
                if (d.Type == "container" && d.Room == room && runtime.Engine.Get(d.Id + ".searched") == 0
                    && d.List("contents").Any(id => Item(id)?.Role == "utile"))
                    return true;
            }
            return false;
        }

        void SpawnItem(Effect effect)
        {
            string id = effect.Str(0);
            // Les objets complexes (cellule, volant, badges) passent par leur propre fabrique.
            ItemKind? kind = ItemOf(id);
            double[] rect = runtime.Floor.Room(effect.Str(1) ?? "")?.Rect;
            Vector3 at;
            // Explicit coordinates give x from argument 2, z from argument 3, and a height from
            // argument 4 plus 0.1, never below 0.15 above the floor.
            if (effect.Args.Length >= 4)
                at = new Vector3((float)effect.Num(2), Lift + Mathf.Max(0.15f, (float)effect.Num(4) + 0.1f), (float)effect.Num(3));
            else if (rect != null)
                at = new Vector3((float)(rect[0] + rect[2]) / 2 + 0.8f, Lift + 0.8f, (float)(rect[1] + rect[3]) / 2);
            else return;
            // Complex items skip the catalog entirely, even when it holds their id.
            if (kind != null)
            {
                FindFirstObjectByType<GameBootstrap>()?.SpawnComplexItem(kind.Value, at);
                return;
            }
            ItemData spec = Item(id);
            if (spec == null || PropPrefab == null)
            {
                Debug.LogWarning($"CHAPTER_ITEM inconnu : {id}");
                return;
            }
            var go = Object.Instantiate(PropPrefab, at, Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0));
            double[] s = spec.Size ?? new[] { 0.2, 0.2, 0.2 };
            // Un modèle garde son échelle : les dimensions ne servent qu'au cube et au cylindre de secours.
            go.transform.localScale = ItemModel(spec.Model) != null ? Vector3.one
                : new Vector3(Mathf.Max(0.05f, (float)s[0]),
                              Mathf.Max(0.025f, (float)s[1]) * (spec.Shape == "cylinder" ? 0.5f : 1f),
                              Mathf.Max(0.05f, (float)s[2]));
            if (go.TryGetComponent(out Rigidbody rb))
                rb.mass = (float)spec.Mass;
            // ItemId is set before Spawn so clients receive it with the object's first state.
            go.GetComponent<NetworkItem>().ItemId.Value = id;
            go.GetComponent<NetworkObject>().Spawn();
        }

        /// <summary>Un appareil vient de répondre : bon ou mauvais feedback. Quasi-instantané.</summary>
        void SendFeedback()
        {
            foreach (GameEvent ev in runtime.Engine.EventsSince(feedbackSerial))
            {
                int dot = ev.Name.LastIndexOf('.');
                if (dot <= 0) continue;
                // The suffix keeps its leading dot, so Good and Bad must hold entries such as
                // ".x", not "x".
                string verb = ev.Name.Substring(dot);
                // Codes are 1 for good and 2 for bad; FeedbackRpc treats anything other than 1 as
                // bad.
                byte kind = Good.Contains(verb) ? (byte)1 : Bad.Contains(verb) ? (byte)2 : (byte)0;
                if (kind == 0) continue;
                // Feedback carries the device's index in Data.Devices, not its id. Host and
                // clients must list devices in the same order, and FeedbackRpc drops indexes that
                // are out of range.
                int device = DeviceIndex(ev.Name.Substring(0, dot));
                if (device >= 0)
                    FeedbackRpc(device, kind);
            }
            // The serial moves on only after the loop, so each event is sent once, including
            // events that gave no feedback.
            feedbackSerial = runtime.Engine.EventSerial;
        }

        [Rpc(SendTo.Everyone)]
        void FeedbackRpc(int device, byte kind)
        {
            if (Data == null || device < 0 || device >= Data.Devices.Count) return;
            string id = Data.Devices[device].Id;
            foreach (var view in DeviceView.All)
            {
                if (view.Device == id)
                    view.Feedback(kind == 1);
            }
        }

        /// <summary>Un extrait de témoignage touche Égide : sa ligne de coupure, à l'image. Hôte seulement.</summary>
        public void HostEgideCut(string clip, string kind = "pause")
        {
            if (!IsServer)
                return;
            SayRpc(SpeakerCode("egide"), EgideCut.LineFor(kind, clip));
        }

        /// <summary>Envoie le profil de l'hôte aux joueurs de la partie — le client le fusionne dans le sien.</summary>
        [Rpc(SendTo.Everyone)]
        void ProfileRpc(FixedString512Bytes challenges, FixedString32Bytes floor, FixedString32Bytes ending, bool ngPlus)
        {
            PlayerProfile merged = CosmeticsStore.Profile;
            string f = floor.ToString();
            // Empty entries are dropped, and an empty floor is passed as null. The profile is
            // saved only when Merge reports a change.
            if (merged.Merge(challenges.ToString().Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries), f.Length > 0 ? new[] { f } : null, ending.ToString(), ngPlus))
            {
                CosmeticsStore.Save();
                Debug.Log($"CHAPTER_PROFILE {merged.Challenges.Count} défi(s), {merged.Floors.Count} étage(s), {merged.Endings.Count} fin(s){(merged.NgPlus ? ", NG+" : "")}");
            }
        }

        [Rpc(SendTo.Everyone)]
        void SayRpc(byte speaker, FixedString64Bytes key)
        {
            ChapterVoice.Instance?.Say(SpeakerName(speaker), Text(key.ToString()), key.ToString());
        }

        /// <summary>L'annonce marquée d'Égide : affichée le temps indiqué, sous-titrée.</summary>
        [Rpc(SendTo.Everyone)]
        void NoticeRpc(byte speaker, FixedString64Bytes key, float seconds)
        {
            ChapterVoice.Instance?.Notice(SpeakerName(speaker), Text(key.ToString()), seconds, key.ToString());
        }

        static byte SpeakerCode(string speaker)
        {
            // SpeakerCode and SpeakerName must stay mirror images. Any unknown speaker maps to 0,
            // which plays as "echo".
            return speaker == "egide" ? (byte)1 : speaker == "manuel" ? (byte)2 : speaker == "monde" ? (byte)3 : (byte)0;
        }

        static string SpeakerName(byte code)
        {
            return code == 3 ? "monde" : code == 2 ? "manuel" : code == 1 ? "egide" : "echo";
        }

        public static ItemKind? ItemOf(string id)
        {
            switch (id)
            {
                case "cellule": return ItemKind.Cell;
                case "volant": return ItemKind.Wheel;
                case "badge1": return ItemKind.Badge1;
                case "badge2": return ItemKind.Badge2;
                case "badge3": return ItemKind.Badge3;
                default: return null;
            }
        }

        void ChapterUpdate()
        {
            NotebookInput();
            // Le verdict d'échec propose de reprendre : [1] l'aide de reprise du mode de l'étage, [2] le renfort d'Ariane.
            if (!string.IsNullOrEmpty(failureText) && !GameMenu.Visible && !NotebookOpen)
            {
                Keyboard kb = Keyboard.current;
                if (kb != null)
                {
                    // If both keys are pressed, 1 wins. Key 2 counts only while the reinforcement
                    // is on offer.
                    if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame)
                        RetryRpc(false);
                    else if (failureOffer && (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame))
                        RetryRpc(true);
                }
            }
            // F8 works on the host only, and never while a replay is already running.
            if (IsServer && runtime != null && !autoplaying && (Keyboard.current?.f8Key.wasPressedThisFrame ?? false))
                StartCoroutine(Autoplay());
        }

        /// <summary>
        /// Durant le pilotage automatique, annule toute condamnation de salle annoncée : le pilote
        /// ne quitte pas une salle à temps comme le ferait un joueur.
        /// </summary>
        System.Collections.IEnumerator HoldRoomsDuringAutoplay()
        {
            var wait = new WaitForSeconds(0.25f);
            // Every 0.25 s, warned rooms are cancelled until autoplay ends or the runtime goes
            // away.
            while (autoplaying && runtime != null)
            {
                if (runtime.Condemn != null)
                    foreach (RoomData r in runtime.Floor.Rooms)
                        if (runtime.Condemn.State(r.Id) == Condemnation.Warned)
                            runtime.Condemn.Cancel(r.Id);
                yield return wait;
            }
        }

        /// <summary>
        /// Pilotage automatique de l'étage en cours (crochet de test) : rejoue sa solution dans
        /// le jeu réseau (touche F8). Les pauses « wait » passent au rythme réel ; les manipulations
        /// répétées suivent la cadence du moteur.
        /// </summary>
        public System.Collections.IEnumerator Autoplay()
        {
            string id = FloorId;
            // A final floor with no stored solution plays its epilogue instead.
            if (id != null && runtime.Floor.Final && !Content().Solutions.ContainsKey(id))
            {
                Debug.Log($"CHAPTER_AUTOPLAY épilogue {id}");
                yield return EpilogueRoute();
                yield break;
            }
            if (id == null || !Content().Solutions.TryGetValue(id, out FloorSolution sol))
            {
                Debug.Log($"CHAPTER_AUTOPLAY aucune solution pour {id}");
                yield break;
            }
            FloorSolution chosen = sol.For(Data.AppliedForms);
            autoplaying = true;
            StartCoroutine(HoldRoomsDuringAutoplay());
            Debug.Log($"CHAPTER_AUTOPLAY début {id}");
            ChapterVoice.Instance?.Say("echo", "Pilotage automatique : je résous l'étage pour vous.", null);
            // One step is one engine tick of real time, taken from the engine at the start of the
            // replay.
            var step = new WaitForSeconds(1f / runtime.Engine.TickRate);
            foreach (SolutionStep s in chosen.Steps)
            {
                // The replay stops if the runtime is gone or another floor has loaded.
                if (runtime == null || FloorId != id) break;
                if (s.Test) continue;
                PuzzleEngine engine = runtime.Engine;
                // The step's time limit is counted in ticks, rounded up: 2.5 s at 20 ticks per
                // second gives 50.
                int max = (int)System.Math.Ceiling(s.Max * engine.TickRate);
                // A single use with no target state gets a fixed 0.35 s pause instead of tick
                // polling.
                if (s.Use != null && !s.HasUntil)
                {
                    HostUse(s.Use, s.Action, s.ValueIn(engine), null);
                    yield return new WaitForSeconds(0.35f);
                    continue;
                }
                if (s.Use != null)
                {
                    for (int i = 0; i < max && !s.Reached(engine); i++)
                    {
                        HostUse(s.Use, s.Action, s.ValueIn(engine), null);
                        yield return step;
                    }
                }
                else if (s.Wait != null)
                {
                    yield return new WaitForSeconds((float)s.Wait);
                }
                else
                {
                    for (int i = 0; i < max && !s.Reached(engine); i++) yield return step;
                }
            }
            Debug.Log($"CHAPTER_AUTOPLAY fin {id}{(Completed.Value ? " (étage gagné)" : "")}");
            // The flag is cleared only here; this also ends HoldRoomsDuringAutoplay at its next
            // poll.
            autoplaying = false;
        }
    }
}
