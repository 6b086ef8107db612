/*
 * Runs the server side of a networked chapter: airlock ventilation, per-player survival hazards,
 * text lookup, difficulty and hint requests, archive replays and the end-of-floor debrief.
 * TickAirlocks turns an airlock's vent dirty when a door opens onto fouled air and bars the doors
 * on clean sides; Contaminated and AerosolAt then read that dirty flag instead of the hazard field
 * while a player stands inside the airlock. TickSurvival walks every connected player each tick,
 * folds floor height, stale air, the front, CO2 zones, contamination, cold and shock into
 * PlayerSurvival calls, and fails the run once everyone has been unable to act for long enough.
 * UnlockChallenges fills unlockedNow and weeklyLine, which BuildDebrief reads, so it has to run
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Submersion
{
    /// <summary>
    /// Chapitre coopératif en ligne. Le serveur (client hôte) joue le chapitre ; les lunettes
    /// numériques sont affichées sur chaque client depuis l'état réseau.
    /// </summary>
    public sealed partial class ChapterNet : NetworkBehaviour
    {
        /// <summary>
        /// Inside an airlock only the vent's dirty flag counts, and the room's aerosol or
        /// contamination field is ignored; outside one, either hazard kind at the point counts.
        /// </summary>
        bool Contaminated(string room, Vector3 p)
        {
            var a = AirlockAt(p);
            if (a != null) return Get(a.Vent.Id + ".dirty") != 0;
            return HazardField.Exposed(Data.Devices, Get, room, p.x, p.z, "aerosol", "contamination");
        }

        List<Airlock> Airlocks()
        {
            // The result is stored in airlocks and reused on later calls, including the empty list
            // built when there is no runtime yet.
            return airlocks ?? (airlocks = runtime == null ? new List<Airlock>() : Airlock.Of(runtime.Floor, Data));
        }

        /// <summary>Le joueur à cet endroit est-il dans un sas, sur son niveau ?</summary>
        public Airlock AirlockAt(Vector3 p)
        {
            // A point more than 3 units above or below the current Lift height is never in an
            // airlock; otherwise the first airlock whose footprint contains x and z is returned.
            if (runtime == null || Mathf.Abs(p.y - Lift) > 3f) return null;
            foreach (var a in Airlocks())
                if (a.Contains(p.x, p.z)) return a;
            return null;
        }

        /// <summary>Ventilation des sas : une porte ouverte sur un air vicié souille le sas ;
        /// un sas souillé barre ses portes côté sain.</summary>
        void TickAirlocks()
        {
            foreach (var a in Airlocks())
            {
                var outer = a.Vent.Text("outer");
                var inner = a.Vent.Text("inner");
                // step is perpendicular to the link's axis and signed by Inward. For example, a
                // link at (10, 5) on axis "x" with Inward 1 gives step (0, 1), so the sea side is
                // sampled at (10, 4.2) and the home side 0.8 past the inner point.
                var step = a.Link.Axis == "x" ? new Vector2(0f, a.Inward) : new Vector2(a.Inward, 0f);
                var atSea = new Vector2((float)a.Link.X.Value, (float)a.Link.Z.Value) - step * 0.8f;
                var atHome = new Vector2((float)a.InnerX, (float)a.InnerZ) + step * 0.8f;
                bool seaFouled = HazardField.Exposed(Data.Devices, Get, a.Other, atSea.x, atSea.y, "aerosol", "contamination");
                bool homeFouled = HazardField.Exposed(Data.Devices, Get, a.Room, atHome.x, atHome.y, "aerosol", "contamination");
                // && binds tighter than ||: the airlock is soiled when the outer door is open onto
                // fouled sea air, or when the inner door is open onto a fouled home room.
                bool vicied = Get(outer + ".open") != 0 && seaFouled || Get(inner + ".open") != 0 && homeFouled;
                if (vicied) runtime.Engine.Use(a.Vent.Id, "soil", 0);

                bool dirty = Get(a.Vent.Id + ".dirty") != 0;
                // A dirty airlock bars only a door whose far side is clean, so a door facing
                // fouled air stays usable. The engine is written only when the barred value
                // actually changes.
                int barOuter = dirty && !seaFouled ? 1 : 0;
                int barInner = dirty && !homeFouled ? 1 : 0;
                if (Get(outer + ".barred") != barOuter) runtime.Engine.Set(outer + ".barred", barOuter);
                if (Get(inner + ".barred") != barInner) runtime.Engine.Set(inner + ".barred", barInner);
            }
        }

        /// <summary>Niveau d'aérosol (0–3) à cet endroit — et 3 si le joueur est dans un sas vicié.</summary>
        public int AerosolAt(Vector3 p)
        {
            // Returns 0 off this level; inside an airlock it returns 3 if the vent is dirty and 0
            // otherwise, whatever the field says there.
            if (runtime == null || Data == null || Mathf.Abs(p.y - Lift) > 3f) return 0;
            string room = runtime.RoomAt(p.x, p.z);
            var airlock = AirlockAt(p);
            if (airlock != null) return Get(airlock.Vent.Id + ".dirty") != 0 ? 3 : 0;
            // Outside an airlock the level is the higher of the aerosol and contamination levels
            // at that point.
            return Mathf.Max(
                HazardField.LevelAt(Data.Devices, Get, room, p.x, p.z, "aerosol"),
                HazardField.LevelAt(Data.Devices, Get, room, p.x, p.z, "contamination"));
        }

        // --- Survie ---

        void TickSurvival()
        {
            // Counts down-time over the players who have a NetworkPlayer; while at least one
            // exists and none can act, the counter grows by one each tick.
            HoldDoors();
            var connected = NetworkManager.ConnectedClients.Values
                .Where(c => c.PlayerObject != null)
                .Select(c => c.PlayerObject.GetComponent<NetworkPlayer>())
                .Where(p => p != null)
                .ToList();
            // Any tick with no such players, or with one who can act, resets the counter to zero.
            allDownTicks = connected.Count > 0 && connected.All(p => !p.CanAct) ? allDownTicks + 1 : 0;
            // The limit is 20 seconds expressed in ticks; with a TickRate of 10 the run fails on
            // the 200th consecutive tick. The counter is cleared before Fail so it does not fire
            // again on the next tick.
            if (allDownTicks >= 20 * runtime.Engine.TickRate)
            {
                allDownTicks = 0;
                runtime.Fail("downed");
            }

            // Floor height beneath each player, and which rooms are vented (stale air).
            foreach (var client in NetworkManager.ConnectedClients.Values)
            {
                var player = client.PlayerObject != null ? client.PlayerObject.GetComponent<NetworkPlayer>() : null;
                var survival = player != null ? player.GetComponent<PlayerSurvival>() : null;
                if (survival == null) continue;
                float surface = SurfaceAt(player.transform.position);
                // A NaN surface means no floor was found, which is never treated as being under
                // the floor; otherwise the player is under it when the surface is above head
                // height.
                bool underFloor = !float.IsNaN(surface) && surface > player.transform.position.y + NetworkPlayer.HeadHeight;

                string room = runtime.RoomAt(player.transform.position.x, player.transform.position.z);
                // A room is stale when the condemnation state reports zero or less air left for
                // it.
                bool stale = room != null && runtime.Condemn != null && runtime.Condemn.Air(room) <= 0;
                bool underFront = ChapterFlow.Instance != null && ChapterFlow.Instance.UnderFront(player.transform.position);
                if (player.CanAct) TrackZoneEntries(player);
                // While autoplaying, contamination exposure is always off.
                bool contaminated = !autoplaying && (
                    Contaminated(room, player.transform.position)
                    || (ChapterFlow.Instance != null && ChapterFlow.Instance.UnderContamination(player.transform.position)));
                // Each Server call receives one tick's duration in seconds; being in a refuge room
                // is passed to the dose as well.
                survival.ServerDose(1d / runtime.Engine.TickRate, contaminated,
                    room != null && runtime.Floor.HasTag(room, "refuge"));
                bool refuge = room != null && runtime.Floor.HasTag(room, "refuge");
                survival.ServerCold(1d / runtime.Engine.TickRate,
                    refuge ? 0 : Zone(room, "cold"), refuge || Zone(room, "warm") > 0 || Heated(player.transform.position), Huddled(player));
                var shockAt = Electrified(room, player.transform.position);
                survival.ServerShock(1d / runtime.Engine.TickRate, shockAt != null, shockAt ?? Vector3.zero);
                // Under the front, AirBudget.DrainNow decides from the tick counter and the
                // chase's air seconds whether this tick costs air; CO2 zones use 80 in place of
                // the chase value.
                bool frontDown = underFront && AirBudget.DrainNow(runtime.Engine.Get("tick"),
                    ChaseEffects.AirSeconds(ChapterFlow.Chase(ChapterFlow.Instance.Floor.Value)?.Kind));
                bool vacuum = !refuge && Zone(room, "co2") > 0;
                bool vacuumDown = vacuum && AirBudget.DrainNow(runtime.Engine.Get("tick"), 80);
                // The mask is shown for any breathing hazard, even on ticks that cost no air.
                MaskFor(player, survival, underFloor || stale || underFront || vacuum);
                // The first flag means air is lost this tick; the second means the player is under
                // the front or in CO2 but this tick costs nothing.
                survival.ServerTick(underFloor || stale || frontDown || vacuumDown,
                    underFront && !frontDown || vacuum && !vacuumDown);
            }
        }

        // --- Lunettes ---

        /// <summary>Texte d'une clé pour l'affichage, repli à la clé.</summary>
        public string Text(string key)
        {
            // A null or empty key returns an empty string.
            if (string.IsNullOrEmpty(key)) return "";
            // The merged dictionary is rebuilt only on the first call or after the language
            // changes. The base file is laid first, floor files in ordinal name order override it,
            // and for any language but "fr" the files named ".<language>" override both.
            if (texts == null || textsLanguage != GameSettings.Language)
            {
                textsLanguage = GameSettings.Language;
                texts = TextJson != null ? ContentLoader.ParseTexts(TextJson.text) : new Dictionary<string, string>();
                // Floor texts override the base file; other languages then lay their translations on top.
                foreach (var f in FloorTexts.Where(a => a != null).OrderBy(a => a.name, System.StringComparer.Ordinal))
                    foreach (var kv in ContentLoader.ParseTexts(f.text)) texts[kv.Key] = kv.Value;
                if (textsLanguage != "fr")
                    foreach (var t in TranslatedTexts.Where(a => a != null && a.name.EndsWith("." + textsLanguage)).OrderBy(a => a.name, System.StringComparer.Ordinal))
                        foreach (var kv in ContentLoader.ParseTexts(t.text)) texts[kv.Key] = kv.Value;
            }
            string alias;
            // Any alias is applied before the NG+ rule picks the effective key.
            if (Data?.TextAliases != null && Data.TextAliases.TryGetValue(key, out alias)) key = alias;
            string effective = NgPlusRules.DocumentKey(key, NgPlusOn.Value, texts);
            string raw;
            // A missing key returns the key itself, after aliasing. Found text has its
            // placeholders filled from engine values, with 0 used when there is no runtime.
            return texts.TryGetValue(effective, out raw) ? TextTemplate.Format(raw, n => runtime?.Engine.Get(n) ?? 0) : key;
        }

        string RawText(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Text is called only to make sure the dictionary is loaded. The lookup here skips
            // aliases, NG+ keys and formatting, and returns null when the key is absent.
            Text(key); // charge le fichier au besoin
            string raw; return texts.TryGetValue(key, out raw) ? raw : null;
        }

        /// <summary>
        /// Returns the short crew name of the connected player nearest to the point, or null if
        /// none has a player object; on equal distance the first one found is kept.
        /// </summary>
        string Finder(Vector3 point)
        {
            string name = null; float best = float.MaxValue;
            foreach (var c in NetworkManager.ConnectedClients.Values)
            {
                if (c.PlayerObject == null) continue;
                float d = Vector3.Distance(c.PlayerObject.transform.position, point);
                // The crew slot is ClientId modulo 4, so client 5 maps to slot 1.
                if (d < best) { best = d; name = Crew.Short((int)(c.ClientId % 4UL)); }
            }
            return name;
        }

        /// <summary>Test driver: fail with a freeform cause, then publish.</summary>
        public void TestFail(string reason)
        {
            // Ignored on clients and before the runtime exists.
            if (!IsServer || runtime == null) return;
            runtime.Fail(reason);
            Publish();
        }

        /// <summary>True when the host is in a recognised refuge — the only place the
        /// difficulty can change.</summary>
        public bool CanChangeDifficultyHere
        {
            get
            {
                // False unless this is the server, the runtime and campaign exist, the chapter is
                // not free, and the campaign currently allows a change.
                if (!IsServer || runtime == null || Campaign == null || FreeChapter || !Campaign.CanChangeDifficulty) return false;
                // The host is the local client, so only its position decides whether a refuge is
                // in reach.
                var host = NetworkManager.LocalClient?.PlayerObject;
                if (host == null) return false;
                var room = runtime.RoomAt(host.transform.position.x, host.transform.position.z);
                return room != null && runtime.Floor.HasTag(room, "refuge");
            }
        }

        public Difficulty CurrentDifficulty { get { return Campaign?.Difficulty ?? Difficulty.Standard; } }

        public void HostChangeDifficulty(Difficulty d)
        {
            // Stops if the change is not allowed here, the difficulty is unchanged, or the
            // campaign refuses it. Only then are the runtime updated, the campaign saved and the
            // change announced.
            if (!CanChangeDifficultyHere || d == Campaign.Difficulty || !Campaign.ChangeDifficulty(d)) return;
            runtime.SetDifficulty(d);
            SaveCampaign();
            SayRpc(0, new FixedString64Bytes(d == Difficulty.Recit ? "difficulte.recit" : "difficulte.standard"));
        }

        public void AskHint()
        {
            // The RPC is sent only while this object is spawned on the network.
            if (IsSpawned) HintRpc();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void HintRpc(RpcParams rpcParams = default)
        {
            if (runtime == null) return;
            // On a granted hint, the requesting player gets the Hint feat and the state is
            // published; a refusal is announced instead.
            if (runtime.RequestHint())
            {
                if (NetworkManager.ConnectedClients.TryGetValue(rpcParams.Receive.SenderClientId, out var client) && client.PlayerObject != null)
                    client.PlayerObject.GetComponent<NetworkPlayer>().AddFeat(NetworkPlayer.Feat.Hint);
                Publish();
            }
            else SayRpc(0, new FixedString64Bytes("echo.pas_d_indice"));
        }

        // --- Bilan de fin de niveau ---

        internal PlayerTally Tally { get { return tally; } }

        string Readable(string id)
        {
            // Prefers a room name, then a device title, then the "piege." text for the id, and
            // finally the id itself.
            if (string.IsNullOrEmpty(id) || runtime == null) return id;
            var room = runtime.Floor.Room(id);
            if (!string.IsNullOrEmpty(room?.Name)) return room.Name;
            var device = Data.Devices.FirstOrDefault(d => d.Id == id);
            if (!string.IsNullOrEmpty(device?.Title)) return device.Title;
            return RawText("piege." + id) ?? id;
        }

        void UnlockChallenges()
        {
            // Cleared before the early return so a missing campaign or runtime never leaves the
            // previous floor's unlocks in the debrief.
            unlockedNow.Clear();
            if (Campaign == null || runtime == null) return;
            var content = Content();
            string floor = runtime.Floor.Id;
            var clips = Campaign.Notebook.Entries.Where(e => e != null).Select(e => e.Clip);
            bool allVideos = Challenges.AllVideosOf(content.Data, clips, floor);
            // The player count is at least 1, even if the engine reports 0.
            int players = Mathf.Max(1, runtime.Engine.Get("players"));
            var earned = Challenges.ForFloor(floor, runtime.Stats, players, Campaign.Difficulty, allVideos);
            // This is the last floor when it matches the final entry of FloorOrder; an empty order
            // never counts as last.
            bool lastFloor = content.Data.FloorOrder.Count > 0 && content.Data.FloorOrder[content.Data.FloorOrder.Count - 1] == floor;
            earned.AddRange(Challenges.ForCampaign(Campaign, lastFloor));
            earned.AddRange(Challenges.ForDailyFloor(runtime.Stats, Campaign.IsDaily));
            // Only ids that Unlock reports as newly unlocked go into unlockedNow, so earlier
            // unlocks are not repeated in the debrief.
            foreach (var id in earned)
                if (Campaign.Unlock(id)) unlockedNow.Add(id);

            weeklyLine = null;
            // A free chapter outside a weekly challenge is scored, with a flag for zero downs, and
            // ranked on the saved board. A rank of 0 or less means the score did not place.
            if (FreeChapter && Weekly == null)
            {
                int score = FreeRunScore.Of(runtime.Stats, runtime.Stats.Downs == 0);
                var board = FreeBoard();
                int rank = board.Add(floor, score, players, System.DateTime.Now);
                SaveFreeBoard(board);
                weeklyLine = rank > 0
                    ? string.Format(Loc.L("SCORE DU CHAPITRE LIBRE : {0} — rang {1} sur {2}"), score, rank, FreeRunBoard.Size)
                    : string.Format(Loc.L("SCORE DU CHAPITRE LIBRE : {0} (hors classement)"), score);
                UnityEngine.Debug.Log(string.Format("CHAPTER_FREE_SCORE {0} {1} rang {2}", floor, score, rank));
            }
            // The weekly challenge is judged only on its own floor; success is recorded in
            // PlayerPrefs under a key built from its seed.
            if (Weekly != null && Weekly.Floor == floor)
            {
                bool done = Weekly.Completed(floor, runtime.Stats, players, Campaign.Difficulty, allVideos);
                if (done)
                {
                    PlayerPrefs.SetInt("defi.semaine." + Weekly.Seed.ToString(), 1);
                    PlayerPrefs.Save();
                }
                weeklyLine = done
                    ? Loc.L("DÉFI DE LA SEMAINE : réussi.")
                    : Loc.L("DÉFI DE LA SEMAINE : manqué (une contrainte n'a pas tenu).");
                UnityEngine.Debug.Log("CHAPTER_WEEKLY " + Weekly.Seed.ToString() + " " + (done ? "OK" : "manqué"));
            }
            if (unlockedNow.Count > 0)
                UnityEngine.Debug.Log("CHAPTER_CHALLENGES " + floor + " : " + string.Join(", ", unlockedNow));
            // Sends the campaign's full unlocked challenge list to the clients, not just this
            // floor's new unlocks.
            ProfileRpc(new FixedString512Bytes(string.Join(",", Campaign.Challenges)), new FixedString32Bytes(floor),
                default(FixedString32Bytes), false);
        }

        string BuildDebrief()
        {
            var floor = runtime.Floor;
            // Starts with the title line and a blank line.
            var lines = new List<string> { string.Format(Loc.L("BILAN — {0}"), floor.Title), "" };
            if (Campaign != null)
            {
                var story = Debrief.FloorLines(Campaign, floor.Id);
                if (story.Count > 0)
                {
                    lines.AddRange(story);
                    lines.Add("");
                }
            }
            var stats = runtime.Stats;
            // Insert at Count - 1 places the proposals line before the trailing blank line. For
            // example, [title, ""] becomes [title, proposals, ""], or it lands after the story
            // lines when there are any.
            if (stats.EgideExecuted + stats.EgideCancelled + stats.EchoExecuted + stats.EchoCancelled > 0)
                lines.Insert(lines.Count - 1, string.Format(
                    Loc.L("Propositions : ÉGIDE {0} suivie(s), {1} annulée(s) ; ÉCHO {2} suivie(s), {3} annulée(s)"),
                    stats.EgideExecuted, stats.EgideCancelled, stats.EchoExecuted, stats.EchoCancelled));
            var events = runtime.Chronicle.Selected();
            foreach (var ev in events)
            {
                // A copy of the event with its ids turned into readable names, so the chronicle's
                // own event is left unchanged.
                var readable = new ChronicleEvent
                {
                    Seconds = ev.Seconds,
                    Kind = ev.Kind,
                    Args = ev.Args.Select(id => Readable(id)).ToList()
                };
                lines.Add(Chronicle.Line(readable, RawText));
            }
            if (events.Count == 0) lines.Add(Loc.L("Aucun événement marquant."));
            lines.Add("");
            if (runtime.Reinforced.Count > 0)
            {
                lines.Add(string.Format(Loc.L("Renfort de la station pris ({0} section(s))."), runtime.Reinforced.Count));
                lines.Add("");
            }
            if (unlockedNow.Count > 0)
            {
                lines.Add(string.Format(Loc.L("DÉFIS : {0}"),
                    string.Join(" · ", unlockedNow.Select(id => RawText("defi." + id) ?? id))));
                lines.Add("");
            }
            if (weeklyLine != null)
            {
                lines.Add(weeklyLine);
                lines.Add("");
            }
            // One line per connected player with a NetworkPlayer, ordered by ClientId.
            foreach (var client in NetworkManager.ConnectedClients.Values.OrderBy(c => c.ClientId))
            {
                NetworkPlayer player;
                if (client.PlayerObject != null && client.PlayerObject.TryGetComponent(out player))
                    lines.Add(Crew.Label((int)(client.ClientId % 4UL)) + " : " + DebriefTitles.For(player));
            }
            return string.Join("\n", lines);
        }

        public static bool NotebookOpen { get; private set; }

        /// <summary>Test driver: open the notebook directly at a tab.</summary>
        public void TestOpenNotebook(int tab)
        {
            // Sets the tab and the open flag before asking for the page.
            notebookTab = tab;
            NotebookOpen = true;
            RequestNotebook();
        }

        Timeline TimelineData()
        {
            // Parsed once and cached; when the asset is missing the result stays null and the
            // check repeats on each call.
            return timelineData ?? (timelineData = TimelineJson != null ? Timeline.Parse(TimelineJson.text) : null);
        }

        InvestigationCatalog InvestigationData()
        {
            // Same lazy caching as the timeline, using Json.NET to deserialize the catalog.
            return investigationData ?? (investigationData = InvestigationJson != null
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<InvestigationCatalog>(InvestigationJson.text) : null);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void ReplayRpc(FixedString64Bytes clip, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            // The sender's position, or the origin if it has no player object.
            Vector3 at = NetworkManager.ConnectedClients.TryGetValue(sender, out var c) && c.PlayerObject != null
                ? c.PlayerObject.transform.position : Vector3.zero;
            // here is null when there is no runtime or the position is in no room.
            var here = runtime?.Floor.Room(runtime.RoomAt(at.x, at.z) ?? "");
            string text;
            // The checks run in order: a campaign and runtime must exist, the sender must stand in
            // a refuge room, and the clip must be marked Seen in the notebook.
            if (Campaign == null || runtime == null) text = Loc.L("Relecture impossible.");
            else if (here == null || !here.HasTag("refuge")) text = Loc.L("On ne revoit une archive qu'au terminal d'un refuge.");
            else if (!Campaign.Notebook.Entries.Any(e => e != null && e.Clip == clip.ToString() && (e.Flags & EntryFlags.Seen) != 0))
                text = Loc.L("Cette archive n'a pas encore été vue.");
            else
            {
                string key = clip.ToString();
                // The video is requested at the sender's head height.
                ChapterVideo.HostRequest(key, at + Vector3.up * NetworkPlayer.HeadHeight);
                text = string.Format(Loc.L("Relecture de {0} au terminal du refuge."), key);
                UnityEngine.Debug.Log("CHAPTER_REPLAY " + key);
            }
            // Only the sender receives the reply: notebook page 0 followed by the outcome message.
            NotebookPageRpc(BuildNotebook(0) + "\n\n" + text, RpcTarget.Single(sender, RpcTargetUse.Temp));
        }

        public void TestReplay(string clip)
        {
            // Calls the RPC with default parameters, so the sender is whatever default RpcParams
            // carries.
            ReplayRpc(new FixedString64Bytes(clip));
        }
    }
}
