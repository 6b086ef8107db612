/*
 * Builds the notebook text for each tab from the campaign, draws the notebook window with IMGUI,
 * turns chronicles into readable lines and recaps, and handles a lost section. BuildNotebook
 * returns one string per tab; the timeline tab starts it with "#FRISE" and pipe-separated rows,
 * and the archives tab ends it with "#RESTAURABLE|" and "#REVOIR|" marker lines. NotebookGUI
 * checks notebookText for "#FRISE" before it draws the placement interface, and it takes its
 * buttons from the replayable, restorable, unplaced and frieze lists. FailureText and HostRetry
 * use the same test to choose between a checkpoint retry and a floor restart or jump back, so the
 * message matches what the server does.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.InputSystem;
using Submersion.Model;
using Submersion.Model.Puzzles;
using Screen = UnityEngine.Screen;

namespace Submersion
{
    public sealed partial class ChapterNet
    {
        /// <summary>
        /// Tabs 6, 5, 4 and 0 each have their own branch, and every other tab value falls through
        /// to the team chronicle branch. Lines are joined with "\n", except on tab 6.
        /// </summary>
        private string BuildNotebook(int tab)
        {
            // With no campaign loaded, every tab gets this message.
            if (Campaign == null) return Loc.L("Carnet indisponible : aucune campagne chargée.");
            var data = Content().Data;
            var lines = new List<string>();
            // Tab 6 passes the whole work to DocumentLog and joins with the platform newline, not
            // "\n" like the other tabs.
            if (tab == 6) return string.Join(System.Environment.NewLine, DocumentLog.Lines(Campaign, data.FloorOrder));
            if (tab == 5) // Enquête
            {
                // The timeline data is required for this tab, and the catalog is optional: with no
                // catalog, only the track list is left out and the established facts are still
                // listed.
                var investigation = TimelineData();
                if (investigation == null) return Loc.L("Enquête indisponible.");
                var catalog = InvestigationData();
                if (catalog != null)
                {
                    // The title text can be missing, so the code falls back to "Pistes" before it
                    // uppercases.
                    lines.Add((Text("investigation.title") ?? "Pistes").ToUpperInvariant());
                    foreach (var track in Campaign.Notebook.Investigation(catalog, investigation, Campaign.Dossier, Campaign.Placements))
                    {
                        // Resolved maps to "investigation.resolved" and Illuminated to
                        // "investigation.illuminated", and any other status maps to "open". The
                        // same three-way choice picks the ■, ◧ or □ glyph on the next line.
                        var status = Text("investigation." + (track.Status == InvestigationStatus.Resolved ? "resolved" : track.Status == InvestigationStatus.Illuminated ? "illuminated" : "open"));
                        // Evidence is added only when some is known; for two items a and b the
                        // line ends with "  (a, b)".
                        lines.Add((track.Status == InvestigationStatus.Resolved ? "■" : track.Status == InvestigationStatus.Illuminated ? "◧" : "□") + " " + Text(track.Text) + " — " + status + (track.KnownEvidence.Count > 0 ? "  (" + string.Join(", ", track.KnownEvidence) + ")" : ""));
                    }
                    lines.Add("");
                }
                lines.Add(Loc.L("ENQUÊTE — ce que la chronologie a établi :"));
                lines.Add("");
                lines.AddRange(investigation.InvestigationLines(Campaign.Syntheses));
                return string.Join("\n", lines);
            }
            if (tab == 4) // Chronologie
            {
                var t = TimelineData();
                if (t == null) return Loc.L("Chronologie indisponible.");
                // This header is the marker NotebookGUI tests with StartsWith before it shows the
                // placement interface instead of plain text.
                lines.Add("#FRISE");
                foreach (var c in t.Cases)
                {
                    // Placements maps a clip to a case id, so this does a reverse lookup and keeps
                    // the first clip placed on the case. When none is placed, FirstOrDefault gives
                    // a default pair whose Key is null, which becomes "".
                    var archive = Campaign.Placements.FirstOrDefault(kv => kv.Value == c.Id).Key ?? "";
                    lines.Add("case|" + c.Id + "|" + c.Date + "|" + c.Event + "|" + archive);
                }
                // The studio case can hold several clips, so it is added after the dated cases as
                // one extra row listing all of them with ", ".
                var studioClips = Campaign.Placements.Where(kv => kv.Value == t.Studio).Select(kv => kv.Key);
                lines.Add("case|" + t.Studio + "|" + Loc.L("Hors frise") + "|" + Loc.L("Tournages du studio (plusieurs archives)") + "|" + string.Join(", ", studioClips));
                // The candidates are the clips of all non-null notebook entries, and t.Unplaced
                // decides which of them are still free; each is written as "libre|clip".
                foreach (var leftover in t.Unplaced(Campaign.Notebook.Entries.Where(e => e != null).Select(e => e.Clip), Campaign.Placements))
                    lines.Add("libre|" + leftover);
                return string.Join("\n", lines);
            }
            if (tab == 0) // Archives
            {
                foreach (var (floorId, floorItems) in Campaign.Notebook.ByFloor(data.FloorOrder))
                {
                    lines.Add("— " + floorId + " —");
                    foreach (var it in floorItems)
                    {
                        var watched = (it.Flags & EntryFlags.Seen) != 0;
                        // Corrupted comes first, then Restored (with ", vue" added when also
                        // Seen), then Seen, then Downloaded, and otherwise found but not seen. For
                        // example, Restored|Seen gives "restaurée, vue".
                        var state = (it.Flags & EntryFlags.Corrupted) != 0 ? Loc.L("corrompue (ÉCHO peut la restaurer au refuge)")
                            : (it.Flags & EntryFlags.Restored) != 0 ? Loc.L("restaurée") + (watched ? Loc.L(", vue") : "")
                            : watched ? Loc.L("vue") : (it.Flags & EntryFlags.Downloaded) != 0 ? Loc.L("téléchargée") : Loc.L("trouvée, pas encore vue");
                        // The room's display name is used when the floor and room resolve, and the
                        // raw room id otherwise.
                        var roomName = Content().Floor(floorId)?.Room(it.Room ?? "")?.Name ?? it.Room;
                        lines.Add(it.Clip + " · " + roomName + " · " + state + (string.IsNullOrEmpty(it.FoundBy) ? "" : string.Format(Loc.L(" · trouvée par {0}"), it.FoundBy)));
                        // The transcript comes from the subtitle file only when a .webm sits
                        // beside it. The path loses two extensions first, so a path like a.b.c is
                        // checked as a.webm.
                        var subtitles = ChapterVideo.SubtitlePath(it.Clip);
                        if ((it.Flags & EntryFlags.Seen) != 0 && File.Exists(subtitles)
                            && File.Exists(Path.ChangeExtension(Path.ChangeExtension(subtitles, null), ".webm")))
                            lines.Add(TwistSubject.Apply(Subtitles.Parse(File.ReadAllText(subtitles)).Transcript(), Campaign?.TwistSlot ?? -1));
                        else if ((it.Flags & EntryFlags.Seen) != 0)
                        {
                            // For a seen clip with no usable subtitles, the storyboard is used
                            // instead: a source, date and scene header, then its cue transcript,
                            // with the same twist substitution applied.
                            var board = ChapterVideo.Board(it.Clip);
                            if (board != null)
                            {
                                lines.Add("[" + board.Source + " · " + board.Date + "] " + board.Scene);
                                lines.Add(TwistSubject.Apply(board.Cues().Transcript(), Campaign?.TwistSlot ?? -1));
                            }
                        }
                        lines.Add("");
                    }
                }
                // This check runs before the marker lines below are added, so it only looks at
                // whether ByFloor gave any floor sections.
                if (lines.Count == 0) lines.Add(Loc.L("Aucune archive trouvée pour l'instant."));
                // Corrupted clips get a restore marker, and seen clips that are not corrupted get
                // a replay marker, so a corrupted clip is never offered for replay even if it was
                // seen.
                foreach (var broken in Campaign.Notebook.Entries.Where(e => e != null && (e.Flags & EntryFlags.Corrupted) != 0))
                    lines.Add("#RESTAURABLE|" + broken.Clip);
                foreach (var seen in Campaign.Notebook.Entries.Where(e => e != null && (e.Flags & EntryFlags.Seen) != 0 && (e.Flags & EntryFlags.Corrupted) == 0))
                    lines.Add("#REVOIR|" + seen.Clip);
            }
            else // Chronique de l'équipe
            {
                foreach (var floorId in data.FloorOrder)
                {
                    // These lines come from the saved campaign chronicle of each floor, and floors
                    // with no facts get no heading.
                    var facts = Debrief.ChronicleLines(Campaign, floorId, RawText);
                    if (facts.Count == 0) continue;
                    lines.Add("— " + floorId + " —");
                    lines.AddRange(facts);
                    lines.Add("");
                }
                // L'étage en cours n'est pas encore dans la campagne → on le traduit pour soi.
                if (runtime != null && runtime.Chronicle.Events.Count > 0)
                {
                    // The current floor's arguments go through Readable and not NameIn. Only the
                    // Selected() events are listed, even though the test above counts all events.
                    lines.Add(string.Format(Loc.L("— {0} (en cours) —"), runtime.Floor.Id));
                    foreach (var e in runtime.Chronicle.Selected())
                        lines.Add(Chronicle.Line(new ChronicleEvent { Seconds = e.Seconds, Kind = e.Kind, Args = e.Args.Select(Readable).ToList() }, RawText));
                }
                // The fallback is added only when neither saved floors nor the current floor added
                // any line.
                if (lines.Count == 0) lines.Add(Loc.L("La chronique est vide pour l'instant."));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The result for each clip is cached, null included, so a missing or unreadable JPEG is
        /// checked on disk only once per clip.
        /// </summary>
        private Texture2D Thumbnail(string clip)
        {
            if (thumbnails.TryGetValue(clip, out var t)) return t;
            var jpg = Path.Combine(Application.streamingAssetsPath, "Video", clip + ".jpg");
            if (File.Exists(jpg))
            {
                t = new Texture2D(2, 2);
                // LoadImage resizes the 2×2 placeholder to the image. On failure the texture is
                // destroyed and null is cached.
                if (!t.LoadImage(File.ReadAllBytes(jpg))) { Destroy(t); t = null; }
            }
            return thumbnails[clip] = t;
        }

        private void NotebookGUI()
        {
            if (!NotebookOpen) return;
            // The window is at most 900×640 and keeps a margin of at least 30 and 40 pixels on
            // each side, centred on screen.
            var width = Mathf.Min(900, Screen.width - 60);
            var height = Mathf.Min(640, Screen.height - 80);
            var box = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.Box(box, Gamepad.current != null ? "CARNET  ·  LB / RB : onglets · stick droit : défiler · X : revoir · Y : restaurer · B : fermer" : "CARNET  ·  J ou Échap pour fermer");
            // A new tab only asks for its content; notebookText keeps the old tab's text until it
            // is replaced.
            var selected = GUI.Toolbar(new Rect(box.x + 16, box.y + 28, width - 32, 30), notebookTab, NotebookTabs);
            if (selected != notebookTab)
            {
                notebookTab = selected;
                RequestNotebook();
            }
            // Rich text is off, so brackets and markers in the notebook text are shown as they
            // are.
            var body = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 15, richText = false };
            var area = new Rect(box.x + 16, box.y + 68, width - 32, height - 84);
            // Only the newest whisper key, whisperKeys[^1], can be shared, and the text area gives
            // up 34 pixels for the button.
            if (notebookTab == 3 && whisperKeys.Count > 0) // Ce que l'équipe sait
            {
                if (GUI.Button(new Rect(area.x, area.y + area.height - 30, 260, 28), Loc.L("Partager avec l'équipe")))
                    ShareWhisperRpc(new FixedString64Bytes(whisperKeys[^1]));
                area.height -= 34;
            }
            if (notebookTab == 0 && replayable.Count > 0)
            {
                // Up to five thumbnails of 160×90 are drawn 172 pixels apart. An invisible button
                // over each one sends the replay, and the area moves down 116 pixels to cover the
                // thumbnail, the label and a gap.
                for (var i = 0; i < replayable.Count && i < 5; i++)
                {
                    var row = new Rect(area.x + i * 172, area.y, 160, 90);
                    var t = Thumbnail(replayable[i]);
                    if (t != null) GUI.DrawTexture(row, t, ScaleMode.ScaleAndCrop); else GUI.Box(row, Loc.L("fiche"));
                    GUI.Label(new Rect(row.x, row.yMax + 2, 160, 20), replayable[i], body);
                    if (GUI.Button(row, GUIContent.none, GUIStyle.none)) ReplayRpc(new FixedString64Bytes(replayable[i]));
                }
                area.y += 116; area.height -= 116;
            }
            if (notebookTab == 0 && replayable.Count > 0)
            {
                var replayHeight = 34;
                // Up to six text buttons are placed 150 pixels apart along the bottom, and the
                // area is shortened so the next row sits above them.
                for (var i = 0; i < replayable.Count && i < 6; i++)
                    if (GUI.Button(new Rect(area.x + i * 150, area.y + area.height - replayHeight + 4, 144, 28), Loc.L("Revoir ") + replayable[i])) ReplayRpc(new FixedString64Bytes(replayable[i]));
                area.height -= replayHeight;
            }
            if (notebookTab == 0 && restorable.Count > 0)
            {
                var extra = 34;
                // The area was already shortened by the replay row, so these restore buttons sit
                // just above it.
                for (var i = 0; i < restorable.Count && i < 6; i++)
                    if (GUI.Button(new Rect(area.x + i * 150, area.y + area.height - extra + 4, 144, 28), Loc.L("Restaurer ") + restorable[i]))
                        RestoreRpc(new FixedString64Bytes(restorable[i]));
                area.height -= extra;
            }

            // The early return at the end of this block keeps the plain-text view from being drawn
            // over the placement interface.
            if (notebookTab == 4 && notebookText.StartsWith("#FRISE")) // interface de placement
            {
                // A fixed 220-pixel left column holds the clips to place and the compile button,
                // and the frieze fills the rest.
                var bank = 220f;
                GUI.Label(new Rect(area.x, area.y, bank, 22), unplaced.Count == 0 ? Loc.L("Aucune archive à placer.") : Loc.L("Archives à placer :"), body);
                for (var i = 0; i < unplaced.Count; i++)
                {
                    // The toggles act like radio buttons: clicking the selected clip clears the
                    // selection, and clicking another clip selects it.
                    var was = unplaced[i] == selectedClip;
                    if (GUI.Toggle(new Rect(area.x, area.y + 26 + i * 28, bank - 10, 24), was, unplaced[i], GUI.skin.button) != was)
                        selectedClip = was ? null : unplaced[i];
                }
                if (GUI.Button(new Rect(area.x, area.y + area.height - 70, bank - 10, 28), Loc.L("Compiler (refuge)"))) CompileRpc();
                if (Gamepad.current != null) GUI.Label(new Rect(area.x, area.y + area.height - 132, bank - 10, 60), Loc.L("Manette : X archive · croix case · A placer · Y retirer · croix droite compiler"), body);
                if (compileMessage != null) GUI.Label(new Rect(area.x, area.y + area.height - 36, area.width, 36), compileMessage, body);
                // The frieze leaves 40 pixels at the bottom when a compile message is shown.
                var track = new Rect(area.x + bank, area.y, area.width - bank, area.height - (compileMessage != null ? 40 : 0));
                // Each frieze row is 30 pixels tall, so the scroll content is frieze.Count × 30 +
                // 10.
                notebookScroll = GUI.BeginScrollView(track, notebookScroll, new Rect(0, 0, track.width - 20, frieze.Count * 30 + 10));
                for (var i = 0; i < frieze.Count; i++)
                {
                    var (room, device, title, placed) = frieze[i];
                    var y = i * 30;
                    var highlighted = Gamepad.current != null && i == padSlot;
                    GUI.Label(new Rect(0, y, track.width - 200, 28), (highlighted ? "▶ " : "") + device + " — " + title + (placed.Length > 0 ? "  [" + placed + "]" : ""), body);
                    // The remove button only appears when exactly one clip is listed; the studio
                    // row joins several with commas and gets none. It sends the clip with a
                    // default, empty room.
                    if (placed.Length > 0 && !placed.Contains(",") && GUI.Button(new Rect(track.width - 190, y, 80, 24), Loc.L("Retirer"))) PlaceRpc(new FixedString64Bytes(placed), default);
                    // This places the selected clip in this row's room and then clears the
                    // selection, so each choice is placed once.
                    if (selectedClip != null && GUI.Button(new Rect(track.width - 105, y, 80, 24), Loc.L("Placer ici")))
                    { PlaceRpc(new FixedString64Bytes(selectedClip), new FixedString32Bytes(room)); selectedClip = null; }
                }
                GUI.EndScrollView();
                return;
            }
            // The text height is measured with word wrap, and the scroll content is never shorter
            // than the area.
            var h = body.CalcHeight(new GUIContent(notebookText), area.width - 24) + 12;
            notebookScroll = GUI.BeginScrollView(area, notebookScroll, new Rect(0, 0, area.width - 20, Mathf.Max(h, area.height)));
            GUI.Label(new Rect(0, 0, area.width - 24, h), notebookText, body);
            GUI.EndScrollView();
        }

        // Nom lisible d'un identifiant, quel que soit l'étage.
        private string NameIn(string floorId, string id)
        {
            // Lookup order is room name on that floor, then device title in that floor's puzzle,
            // then the trap text, and finally the id itself; a null or empty id is returned
            // unchanged.
            if (string.IsNullOrEmpty(id)) return id;
            var content = Content();
            var room = content.Floor(floorId)?.Room(id);
            if (!string.IsNullOrEmpty(room?.Name)) return room.Name;
            var device = content.Puzzles.TryGetValue(floorId, out var puzzle) ? puzzle.Devices.FirstOrDefault(d => d.Id == id) : null;
            if (!string.IsNullOrEmpty(device?.Title)) return device.Title;
            return RawText("piege." + id) ?? id; // les pièges ne sont pas des dispositifs
        }

        /// <summary>
        /// This works like the chronicle tab, but each argument is resolved to a name on its own
        /// floor through NameIn.
        /// </summary>
        private List<string> ChronicleOf(string floorId, List<ChronicleEvent> events)
            => events.Select(e => Chronicle.Line(new ChronicleEvent { Seconds = e.Seconds, Kind = e.Kind, Args = e.Args.Select(a => NameIn(floorId, a)).ToList() }, RawText)).ToList();

        /// <summary>La chronique de toute la campagne sauvegardée, étage par étage (menu Chronique).</summary>
        public List<string> CampaignChronicleLines(CampaignState save)
            => save == null ? new List<string>() : Debrief.CampaignChronicle(save, Content().Data.FloorOrder, RawText);

        // Bilan du dernier étage précédent qui a une chronique.
        private string BuildRecap(string current)
        {
            var content = Content();
            var order = content.Data.FloorOrder;
            // The search walks back from the floor before current. For order [A, B, C] and current
            // C it checks B, then A. A current floor that is first or not in the order (IndexOf
            // −1) gives null.
            for (var i = order.IndexOf(current) - 1; i >= 0; i--)
            {
                var floorId = order[i];
                if (Campaign.Chronicles.TryGetValue(floorId, out var events) && events != null && events.Count > 0)
                {
                    var recap = new List<string> { "PRÉCÉDEMMENT — " + (content.Floor(floorId)?.Title ?? floorId), "" };
                    recap.AddRange(ChronicleOf(floorId, events));
                    return string.Join("\n", recap);
                }
            }
            return null;
        }

        [Rpc(SendTo.Everyone)]
        private void DebriefRpc(string text)
        {
            // This runs on every peer. The debrief stays visible until DebriefSeconds of real time
            // have passed, and newlines are flattened for the one-line log.
            debriefText = text; debriefUntil = Time.realtimeSinceStartup + DebriefSeconds;
            Debug.Log("CHAPTER_DEBRIEF " + text.Replace("\n", " | "));
        }

        // Échec de section : message et remède.
        private string FailureText(string reason)
        {
            // An unknown reason gets the generic section-failed sentence.
            var sentence = reason switch
            {
                "critical" => Loc.L("L'horloge de l'étage est allée au bout."),
                "downed" => Loc.L("Plus personne n'est conscient."),
                "timeout" => Loc.L("Le temps est écoulé."),
                "flooding" => Loc.L("L'eau a tout envahi."),
                _ => Loc.L("La section a échoué.")
            };
            var authored = ChapterFlow.Instance != null ? ChapterFlow.Instance.Floor.Value : 0;
            var restart = RestartTarget(authored);
            // The condition is the inverse of the one in HostRetry, so the remedy text names the
            // path the server will take: checkpoint, floor restart, start of the game, or a
            // milestone whose name has its hyphen shown as a minus sign.
            var remedy = FailureMode.Value == 0 && runtime != null && runtime.HasClock
                ? Loc.L("Reprise au dernier point de contrôle. Le carnet est conservé.")
                : restart >= authored ? Loc.L("L'étage recommence. Le carnet est conservé ; les dispositifs et les objets de l'étage sont réinitialisés.")
                : restart == 0 ? Loc.L("Retour au début du jeu (N−7). Le carnet est conservé ; les étages rejoués recommencent.")
                : string.Format(Loc.L("Retour au début du jalon ({0}). Le carnet est conservé ; les étages rejoués recommencent."), ChapterFlow.FloorContent[restart].Replace("-", "−"));
            return string.Format(Loc.L("SECTION ÉCHOUÉE — {0}"), sentence) + "\n" + remedy;
        }

        [Rpc(SendTo.Everyone)]
        private void FailureRpc(string text, bool offer)
        {
            // An empty text clears the failure panel and writes no log line.
            failureText = text; failureOffer = offer;
            if (!string.IsNullOrEmpty(text))
                Debug.Log("CHAPTER_SECTION_LOST " + text.Replace("\n", " | ") + (offer ? " | renfort proposé" : ""));
        }

        /// <summary>
        /// Any client may call this, and the retry runs on the server.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        private void RetryRpc(bool reinforce) => HostRetry(reinforce);

        public void HostRetry(bool reinforce)
        {
            // Only the server acts, and only while the runtime is marked failed.
            if (!IsServer || runtime == null || !runtime.Failed) return;
            // Without a checkpoint mode or clock, the team goes back to an earlier floor or
            // restarts this one. The reinforcement is accepted before the campaign is saved.
            if (FailureMode.Value != 0 || !runtime.HasClock)
            {
                if (reinforce) runtime.AcceptReinforcement(); // le joueur a accepté le renfort
                if (Campaign != null) SaveCampaign();
                var authored = ChapterFlow.Instance != null ? ChapterFlow.Instance.Floor.Value : 0;
                var target = RestartTarget(authored);
                // A target at or after the current floor, or no ChapterFlow, means restarting the
                // floor in place.
                if (target >= authored || ChapterFlow.Instance == null) { HostRestartFloor(); return; }
                // Before the jump, items are cleared, every player's survival state is reset and
                // the failure is cleared on every peer, so nothing from the lost floor carries
                // over.
                ClearFloorItems();
                foreach (var client in NetworkManager.ConnectedClients.Values) client.PlayerObject?.GetComponent<PlayerSurvival>()?.ResetState();
                Failure.Value = 0;
                FailureRpc("", false);
                ChapterFlow.Instance.HostJumpTo(target);
                return;
            }
            runtime.Retry(reinforce);
            if (Campaign != null) SaveCampaign();
            // This is null when there is no checkpoint room or the room is unknown, and players
            // then use the normal spawn positions.
            var checkpoint = runtime.Floor.Room(runtime.CheckpointRoom ?? "")?.Rect;
            foreach (ulong id in NetworkManager.ConnectedClients.Keys)
            {
                if (!NetworkManager.ConnectedClients.TryGetValue(id, out var client)) continue;
                var player = client.PlayerObject != null ? client.PlayerObject.GetComponent<NetworkPlayer>() : null;
                if (player == null) continue;
                // Players get four spots around the rect's centre, each offset by ±0.5 on both
                // axes: index 0 goes to (−0.5, −0.5) and index 3 to (+0.5, +0.5). A fifth client
                // shares index 0's spot.
                int index = (int)(client.ClientId % 4);
                var pos = checkpoint != null
                    ? new Vector3((float)(checkpoint[0] + checkpoint[2]) / 2f + (index % 2 - 0.5f), Lift + 0.1f, (float)(checkpoint[1] + checkpoint[3]) / 2f + (index / 2 - 0.5f))
                    : ChapterFlow.SpawnPosition(index);
                player.ChapterTeleport(pos);
                player.GetComponent<PlayerSurvival>()?.ResetState();
            }
            // The failure is cleared and hidden on every peer, and then the new state is
            // published.
            Failure.Value = 0;
            FailureRpc("", false);
            Publish();
        }

        /// <summary>
        /// Every inventory slot is set to ulong.MaxValue, the same value the Holder check below
        /// treats as not held. Spawned, non-scene items are then despawned if they lie within 6
        /// units of Lift in height or are held, and the count is returned.
        /// </summary>
        private int ClearFloorItems()
        {
            // On vide les inventaires des joueurs.
            foreach (var client in NetworkManager.ConnectedClients.Values)
                if (client.PlayerObject != null && client.PlayerObject.TryGetComponent<NetworkPlayer>(out var player))
                    for (int slot = 0; slot < player.Inventory.Count; slot++) player.Inventory[slot] = ulong.MaxValue;

            int count = 0;
            foreach (var item in FindObjectsByType<NetworkItem>(FindObjectsSortMode.None))
            {
                var networkObject = item.NetworkObject;
                if (networkObject == null || !networkObject.IsSpawned) continue;
                // IsSceneObject is compared with true, so only a value of true skips the item.
                if (networkObject.IsSceneObject == true) continue; // un objet natif de scène n'est pas un objet d'étage
                if (Mathf.Abs(item.transform.position.y - Lift) < 6f || item.Holder.Value != ulong.MaxValue) { networkObject.Despawn(true); count++; }
            }
            return count;
        }
    }
}
