using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Submersion
{
    /// <summary>Logique du chapitre, pour le chef de salle et ses invités.
    ///
    /// Chaque geste remonte en demande côté serveur (<see cref="HostUse"/>) ; les invités
    /// reconstruisent l'étage localement et appliquent l'état répliqué
    /// (<see cref="ApplyRemote"/>).</summary>
    public sealed partial class ChapterNet : NetworkBehaviour
    {
        public static ChapterNet Instance { get; private set; }

        /// <summary>Effets mis en scène rejoués sur chaque machine.</summary>
        public event Action<Effect> EffectRaised;

        internal Campaign Content()
        {
            // Content is parsed once and cached. Only a missing floor is fatal; puzzle, solution
            // and advisor data may be absent.
            if (campaign != null) return campaign;
            if (CampaignJson == null)
                throw new ContentException("ChapterNet : campaign.json non référencé (régénérer les scènes)");
            return campaign = ContentLoader.FromJson(CampaignJson.text,
                id => AssetText(FloorJson, id) ?? throw new ContentException("étage " + id + " non référencé"),
                id => AssetText(PuzzlesJson, id + ".puzzles"),
                id => AssetText(SolutionsJson, id + ".solution"),
                AdvisorJson != null ? AdvisorJson.text : null);
        }

        public PuzzleEngine Engine => runtime?.Engine;
        public PuzzleData Data { get; private set; }

        private IEnumerator SayLater(VideoReactions.Line line)
        {
            yield return new WaitForSeconds((float)line.Delay);
            // Speaker byte is 1 for "egide", 0 for every other speaker.
            SayRpc(line.Ai == "egide" ? (byte)1 : (byte)0, new FixedString64Bytes(line.Say));
            // The trap is recorded and saved only once the delayed line has been said, and only
            // while a campaign and floor are loaded.
            if (!string.IsNullOrEmpty(line.Trap) && Campaign != null && runtime != null)
            {
                Campaign.RecordTrap(runtime.Floor.Id, line.Trap, true, line.Witness);
                SaveCampaign();
            }
        }

        /// <summary>Les zones de danger (<c>hazard_zone</c>) se <i>passent</i> : l'entrée d'un
        /// joueur dans leur rayon déclenche « enter » une fois, jusqu'à sa sortie.</summary>
        private void TrackZoneEntries(NetworkPlayer p)
        {
            foreach (DeviceData d in Data.Devices)
            {
                if (d.Type != "hazard_zone" || d.At == null) continue;
                var key = (p.OwnerClientId, d.Id);
                float dx = p.transform.position.x - (float)d.At[0], dz = p.transform.position.z - (float)d.At[1];
                bool inside = Mathf.Abs(p.transform.position.y - Lift) < 3.0f
                    && dx * dx + dz * dz <= 2.4f * 2.4f;
                // HashSet.Add returns false while the pair is already inside, so "enter" fires
                // once per entry. Leaving removes the pair, so the next entry fires again. The
                // radius test compares squares: 2.4² = 5.76.
                if (inside && insideZones.Add(key))
                    runtime.Use(d.Id, "enter", 0);
                else if (!inside) insideZones.Remove(key);
            }
        }
        public FloorRuntime Runtime => runtime;

        /// <summary>Assez booté pour répondre aux demandes des invités.</summary>
        public bool Ready => runtime != null;

        /// <summary>
        /// FloorIndex below zero means no floor is loaded.
        /// </summary>
        public string FloorId => campaign != null && FloorIndex.Value >= 0
            ? campaign.Data.FloorOrder[FloorIndex.Value]
            : null;

        public event Action Changed;

        // === Contenu ===

        /// <summary>Plan d'un étage. Retour nul : la scène n'a pas été régénérée depuis
        /// l'ajout de l'étage.</summary>
        public FloorData FloorPlan(string id)
        {
            // Returns null for any ContentException, including a missing campaign.json, not only
            // an unknown floor.
            try { return Content().Floor(id); }
            catch (ContentException) { return null; }
        }

        private void Awake()
        {
            // Instance is the most recently awakened ChapterNet; OnDestroy clears it only if it
            // still points here.
            Instance = this;
            if (GetComponent<AerosolDetector>() == null) gameObject.AddComponent<AerosolDetector>();
            if (GetComponent<ChapterObjective>() == null) gameObject.AddComponent<ChapterObjective>();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // === Cycle réseau ===

        public override void OnNetworkSpawn()
        {
            // Ajoutés à l'exécution plutôt que dans l'éditeur.
            if (GetComponent<ChapterInteraction>() == null) gameObject.AddComponent<ChapterInteraction>();
            if (GetComponent<ChapterVoice>() == null) gameObject.AddComponent<ChapterVoice>();
            if (GetComponent<CondemnView>() == null) gameObject.AddComponent<CondemnView>();
            if (GetComponent<AdvisorView>() == null) gameObject.AddComponent<AdvisorView>();
            if (GetComponent<ToolsView>() == null) gameObject.AddComponent<ToolsView>();
            if (GetComponent<ChapterMap>() == null) gameObject.AddComponent<ChapterMap>();
            // The server drives state itself. Only guests request a copy and subscribe to
            // replicated changes.
            if (IsServer) return;
            WantCopyRpc();
            FloorIndex.OnValueChanged += (_, index) => LoadLocal(index);
            Vars.OnListChanged += _ => ApplyRemote();
            // Spawn après charge : les valeurs initiales arrivent dans la spawn info.
            if (FloorIndex.Value >= 0) LoadLocal(FloorIndex.Value);
        }

        public override void OnNetworkDespawn()
        {
            // Dropping the subscribers on despawn keeps views from receiving effects or changes
            // from a later spawn.
            EffectRaised = null;
            Changed = null;
        }

        // === Côté chef de salle ===

        /// <summary>Charge (ou recharge, au changement d'effectif/de salle) l'étage sous la
        /// forme d'état courante (<see cref="CampaignBridge"/>) et publie le tout.</summary>
        public void HostLoad(string floorId, int seed, int players)
        {
            if (!IsServer) return;
            int index = Content().Data.FloorOrder.IndexOf(floorId);
            if (index < 0) throw new ContentException("étage inconnu : " + floorId);
            Seed.Value = seed;
            Completed.Value = false;
            Failure.Value = 0;
            EnsureCampaign(seed);
            /// Le premier soir, le patron est tiré (<see cref="TwistSubject.Pick"/>) et tenu —
            /// la promesse de la fiche transmission reste vraie d'un reboot à l'autre.
            if (Campaign.TwistSlot < 0)
                Campaign.TwistSlot = TwistSubject.Pick(seed, NetworkManager.ConnectedClientsIds.Select(id => (int)(id % 4)));
            TwistSlot.Value = Campaign.TwistSlot;
            FailureMode.Value = HostFailureMode();
            // Build must precede the campaign steps below, which need the fresh runtime.
            Build(index, seed, players);
            Campaign.Floor = floorId;
            /// Les choix de la plage (Chapitre 0) s'imputent à la campagne avant son entrée
            /// dans l'étage (CampaignBridge.Enter).
            if (Workshop.Any && !workshopDone)
            {
                // Workshop trust choices must be written before CampaignBridge.Enter reads the
                // campaign.
                if (Workshop.TrustEgide.HasValue) Campaign.TrustEgide = Workshop.TrustEgide.Value;
                if (Workshop.TrustEcho.HasValue) Campaign.TrustEcho = Workshop.TrustEcho.Value;
            }
            CampaignBridge.Enter(Campaign, runtime);
            SaveCampaign();
            runtime.Start();
            ApplyWorkshop(floorId);
            HostToolsReset();
            ResetEpilogue();
            // The index is set only after the runtime has started and been reset. Guests rebuild
            // on this change and then apply the published vars.
            FloorIndex.Value = index;
            Publish();
            if (resumed && !recapShown)
            {
                recapShown = true;
                string recap = BuildRecap(floorId);
                if (recap != null) DebriefRpc(recap);
            }
            Debug.Log($"CHAPTER_LOGIC {floorId} : {runtime.Engine.VarNames.Count} variables, {Data.Devices.Count} dispositifs");
        }

        private void Build(int index, int seed, int players)
        {
            var content = Content();
            string floorId = content.Data.FloorOrder[index];
            Data = content.Puzzles.TryGetValue(floorId, out PuzzleData data)
                ? ContentLoader.Clone(data) : new PuzzleData();
            /// Variante circonstancielle, décidée côté serveur, répliquée aux clients
            /// (NetworkVariable) : les dispositifs prennent des formes multiples.
            if (IsServer && IsSpawned)
                AltForms.Value = FreeChapter || Campaign?.NgPlus == true;
            if (AltForms.Value)
                foreach (PuzzleForm f in PuzzleForms.Apply(Data, ChapterState.FloorSeed(seed, floorId)))
                    Debug.Log("CHAPTER_FORM " + floorId + " " + f.Puzzle + " forme " + f.Form);
            doorFrames = null;
            airlocks = null;
            runtime = new FloorRuntime(content.Floor(floorId), Data,
                    ChapterState.FloorSeed(seed, floorId), players,
                    content.Data.Rules.OpeningFloor, Campaign?.Difficulty ?? Difficulty.Standard,
                    Campaign?.Memory);
            runtime.UseRetries(Campaign?.Retries);
            if (Campaign?.NgPlus == true && runtime.Incidents != null)
                runtime.Incidents.Extra = 1;
            /// Le mode NG+ est publié aux clients.
            if (IsServer && IsSpawned)
                NgPlusOn.Value = Campaign?.NgPlus == true;
            // Per-floor transient state is reset so nothing carries over from the previous floor.
            sent = Array.Empty<int>();
            tickClock = 0f;
            feedbackSerial = 0;
            advisorHolds.Clear();
        }

        private void LoadLocal(int index)
        {
            // A negative index drops the local floor. Guests always build for one player; the
            // replicated vars carry the real state.
            if (index < 0) { runtime = null; return; }
            Build(index, Seed.Value, 1);
            ApplyRemote();
        }

        // === Demandes des invités ===

        public UseResult HostUse(string device, string action, int value, NetworkPlayer actor = null)
        {
            if (!IsServer || runtime == null) return UseResult.UnknownDevice;
            var dev = Data.Devices.FirstOrDefault(d => d.Id == device);
            if (dev != null && (dev.Type == "advisor_station" || dev.Type == "access_console"))
            {
                if (actor == null || !actor.CanAct || dev.At == null) return UseResult.Refused;
                Vector3 at = new Vector3((float)dev.At[0], Lift, (float)dev.At[1]);
                if (Vector2.Distance(new Vector2(actor.transform.position.x, actor.transform.position.z),
                        new Vector2(at.x, at.z)) > 2.4f
                    || Mathf.Abs(actor.transform.position.y - Lift) > 3f) return UseResult.Refused;
                var key = (actor.OwnerClientId, device);
                if (action == "release") { advisorHolds.Remove(key); return UseResult.Done; }
                // "cancel" skips the hold and acts at once; "release" only drops the hold entry.
                if (action != "cancel")
                {
                    // Hold timing on server time: the hold restarts when the action or value
                    // changes or no ping arrived for over 0.9 s, and the gesture completes only
                    // after 3 s of continuous pings, once per hold. Example: pings at 0, 0.5 … 3.0 s
                    // complete it, but a 1 s gap at 2 s restarts the count.
                    double now = NetworkManager.ServerTime.Time;
                    if (!advisorHolds.TryGetValue(key, out var hold) || hold.Action != action
                        || hold.Value != value || now - hold.Ping > 0.9)
                        hold = (action, value, now, now, false);
                    hold.Ping = now;
                    bool due = !hold.Credited && now - hold.Start >= 3.0;
                    hold.Credited |= due;
                    advisorHolds[key] = hold;
                    if (!due) return UseResult.Done;
                }
                if (dev.Type == "access_console")
                {
                    var crew = NetworkManager.ConnectedClients.Values
                        .Where(c => c.PlayerObject != null)
                        .Select(c => c.PlayerObject.GetComponent<NetworkPlayer>())
                        .Where(p => p != null && p.CanAct
                            && Mathf.Abs(p.transform.position.y - Lift) < 3f
                            && runtime.RoomAt(p.transform.position.x, p.transform.position.z) == dev.Room)
                        .Select(p => p.OwnerClientId).ToArray();
                    // Captured before the vote so that Campaign.MarkDelegation runs only when this
                    // vote takes the advisor sum from zero to positive, not on later votes.
                    bool delegated = runtime.Engine.Get("advisor.maintenance")
                        + runtime.Engine.Get("advisor.security") > 0;
                    bool accepted = runtime.VoteDelegation(device, action, actor.OwnerClientId, value != 0, crew);
                    if (!delegated && runtime.Engine.Get("advisor.maintenance")
                        + runtime.Engine.Get("advisor.security") > 0)
                        Campaign?.MarkDelegation();
                    Publish();
                    return accepted ? UseResult.Done : UseResult.Refused;
                }
            }
            /// Levier en vote : la bascule vient du quorum, pas du geste unique.
            if (dev?.Type == "lever" && dev.Params.ContainsKey("vote") && actor != null)
                return HostVote(dev, action, actor);
            // Crew slot is the client id modulo 4. For example, client 5 and client 1 both map to
            // slot 1.
            runtime.Actor = actor != null ? Crew.Short((int)(actor.OwnerClientId % 4)) : null;
            var kit = actor != null ? actor.GetComponent<PlayerKit>() : null;
            bool passkeyReady = false;
            string overrideDoor = null, passkeyLeak = null;
            if (dev?.Type == "leak" && action == "repair" && actor != null
                && dev.Params.ContainsKey("keySeconds"))
            {
                passkeyReady = kit != null && kit.ServerReady(SpecialtyTool.Passkey);
                value = passkeyReady ? 1 : 0;
                if (passkeyReady) passkeyLeak = dev.Id;
            }
            // The leak's ".fixed" value is read before the use, so the passkey is spent only when
            // this call turns it from 0 to nonzero. A repair that fails or repeats costs nothing.
            int leakBefore = passkeyLeak != null ? runtime.Engine.Get(passkeyLeak + ".fixed") : 0;
            if (dev?.Type == "manual_override" && action == "hold" && actor != null)
            {
                passkeyReady = kit != null && kit.ServerReady(SpecialtyTool.Passkey);
                value = passkeyReady ? 1 : 0;
                overrideDoor = dev.Text("door");
            }
            // Same rule for the held door: the passkey is spent only when this hold opens a
            // closed door.
            int doorBefore = overrideDoor != null ? runtime.Engine.Get(overrideDoor + ".open") : 0;
            // Read before the use so that the CO2 charge and the empty-extinguisher conversion
            // apply only to a fire that was burning when the gesture came in.
            bool burning = dev?.Type == "fire" && runtime.Engine.Get(device + ".burning") != 0;
            /// La lance est le geste d'éteindre un feu allumé, pas un préalable décoratif.
            bool extinguisherReady = false;
            if (dev?.Type == "fire" && action == "extinguish" && actor != null)
            {
                extinguisherReady = kit != null && kit.ServerReady(SpecialtyTool.Extinguisher);
                // Without a ready CO2 kit, the actor must carry "extincteur". The actor is cleared
                // before the early return so no later use is attributed to this player.
                if (!extinguisherReady && !actor.Carries("extincteur"))
                {
                    runtime.Actor = null;
                    return UseResult.Refused;
                }
            }
            var result = actor == null
                ? runtime.Use(device, action, value)
                : runtime.Use(device, action, value, actor.OwnerClientId.ToString());
            if (passkeyReady && overrideDoor != null
                && doorBefore == 0 && runtime.Engine.Get(overrideDoor + ".open") != 0)
                kit.ServerSpend(SpecialtyTool.Passkey);
            if (passkeyLeak != null
                && leakBefore == 0 && runtime.Engine.Get(passkeyLeak + ".fixed") != 0)
                kit.ServerSpend(SpecialtyTool.Passkey);
            if (extinguisherReady && burning)
            {
                kit.ServerSpend(SpecialtyTool.Extinguisher);
                CloudHold(device, kit);
            }
            else if (burning && action == "extinguish" && actor != null
                && runtime.Engine.Get(device + ".burning") == 0)
                actor.TryConvertItem("extincteur", "extincteur_co2_vide");
            if (result == UseResult.Done && actor != null
                && dev?.Type == "advisor_station" && action == "accept")
            {
                tally.Accepted((int)(actor.OwnerClientId % 4));
            }
            else if (result == UseResult.Done && actor != null
                && dev?.Type == "advisor_station" && action == "cancel")
                tally.Cancelled((int)(actor.OwnerClientId % 4));
            else if (result == UseResult.Done && dev?.Type == "document"
                && action == "read")
            {
                RecordDocument(dev.Text("text"), dev.Title, actor?.OwnerClientId);
                if (actor != null) actor.AddFeat(NetworkPlayer.Feat.Read);
            }
            else if (result == UseResult.Done && actor != null && dev?.Type == "door" && action == "open")
                actor.AddFeat(NetworkPlayer.Feat.Door);
            else if (result == UseResult.Done && actor != null && dev?.Type is "keypad" or "word_keypad")
                actor.AddFeat(NetworkPlayer.Feat.Key);
            Publish();
            // Cleared after every use so an actorless call from the host is never attributed to
            // the previous player.
            runtime.Actor = null;
            return result;
        }

        /// <summary>Lecture d'un document affiché en interface (journal du capitaine par
        /// exemple) : passe par l'hôte, seul habilité à l'enregistrer.</summary>
        public void ReadPaper(string key, string title)
        {
            if (string.IsNullOrEmpty(key)) return;
            ReadPaperRpc(new FixedString64Bytes(key),
                new FixedString128Bytes(title.Length > 40 ? title.Substring(0, 40) : title));
        }

        /// <summary>
        /// Any guest may send this; the reader is taken from the sender id, not from the payload.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void ReadPaperRpc(FixedString64Bytes key, FixedString128Bytes title,
            RpcParams rpcParams = default)
        {
            RecordDocument(key.ToString(), title.ToString(), rpcParams.Receive.SenderClientId);
        }

        private void RecordDocument(string key, string title, ulong? reader)
        {
            // A document is logged only when a campaign and a floor are loaded and the key is not
            // empty.
            if (Campaign == null || runtime == null || string.IsNullOrEmpty(key)) return;
            if (DocumentLog.Record(Campaign, runtime.Floor.Id, key, title,
                Text(key), reader.HasValue ? Crew.Short((int)(reader.Value % 4)) : null))
                Debug.Log($"CHAPTER_READ {key} @{FloorSeconds}s {runtime.Floor.Id}");
        }

        /// <summary>Vote d'un joueur sur un levier : maintenir le geste près du levier pendant
        /// 3 s compte pour son vote, le maintien expire sans renouvellement (0,9 s) ; le
        /// résultat se décide parmi les présents de la salle.</summary>
        private UseResult HostVote(DeviceData dev, string action, NetworkPlayer actor)
        {
            var key = (actor.OwnerClientId, dev.Id);
            if (action == "release") { voteHolds.Remove(key); return UseResult.Done; }
            if (action != "vote" || !actor.CanAct || dev.At == null) return UseResult.Refused;
            Vector2 at = new Vector2((float)dev.At[0], (float)dev.At[1]);
            if (Vector2.Distance(new Vector2(actor.transform.position.x, actor.transform.position.z), at) > 2.4f)
                return UseResult.Refused;
            double now = NetworkManager.ServerTime.Time;
            // Same hold rule as the consoles: a gap over 0.9 s restarts the 3 s count. Credited
            // stays true for the rest of the hold, so one continuous hold casts at most one vote.
            if (!voteHolds.TryGetValue(key, out var hold) || now - hold.Ping > 0.9)
                hold = (now, now, false);
            hold.Ping = now;
            if (!hold.Credited && now - hold.Start >= 3.0)
            {
                hold.Credited = true;
                voteHolds[key] = hold;
                // Only acting players within 3 m of the floor height and in the lever's room take
                // part, so absent players do not dilute the quorum.
                var voters = NetworkManager.ConnectedClients.Values
                    .Where(c => c.PlayerObject != null)
                    .Select(c => c.PlayerObject.GetComponent<NetworkPlayer>())
                    .Where(p => p != null && p.CanAct
                        && Mathf.Abs(p.transform.position.y - Lift) < 3f
                        && runtime.RoomAt(p.transform.position.x, p.transform.position.z) == dev.Room)
                    .Select(p => p.OwnerClientId).ToArray();
                bool on = runtime.VoteLever(dev.Id, actor.OwnerClientId, voters);
                Debug.Log($"CHAPTER_VOTE {dev.Id} : {Get(dev.Id + ".yes")}/{Get(dev.Id + ".voters")} oui → {(Get(dev.Id + ".on") != 0 ? "OUI" : "non")}");
                Publish();
                return on ? UseResult.Done : UseResult.Refused;
            }
            voteHolds[key] = hold;
            return UseResult.Done;     // le maintien suffit (action répétée)
        }

        /// <summary>L'effectif connecté a changé (mi-partie) : le moteur de l'étage prend le
        /// nouveau décompte.</summary>
        public void HostSetPlayers(int players)
        {
            if (!IsServer || runtime == null) return;
            runtime.Engine.SetPlayers(players);
            Publish();
        }

        /// <summary>
        /// Unknown names and a missing runtime both read as 0.
        /// </summary>
        public int Get(string name) => runtime != null && runtime.Engine.Has(name)
            ? runtime.Engine.Get(name) : 0;

        /// <summary>Secondes de jeu écoulées sur l'étage. 0 avant le premier chargement.</summary>
        public int FloorSeconds => runtime != null
            ? runtime.Engine.Get("tick") / Mathf.Max(1, runtime.Engine.TickRate) : 0;

        /// <summary>Inscription du badge de la Sûreté ; nulle tant que l'étage n'a pas de
        /// variable <c>inscription_morvan</c>.</summary>
        public string MorvanBadge()
        {
            if (runtime == null || !runtime.Engine.Has("inscription_morvan")) return null;
            return Loc.L("« Cne Y. MORVAN — Sûreté » ; le numéro, usé, ne se lit plus.");
        }

        /// <summary>Niveau d'eau local (hauteur absolue de la surface) : lu dans la variable
        /// d'eau de la pièce, pas une constante. NaN au sec.</summary>
        public float SurfaceAt(Vector3 p)
        {
            if (runtime == null) return float.NaN;
            string room = runtime.RoomAt(p.x, p.z);
            if (room == null || !runtime.Engine.Has("eau_" + room)) return float.NaN;
            // The water variable is scaled so 400 means 2.8 m. Example: 200 gives 1.4 m above
            // Lift. Results of 0.05 m or less, i.e. raw values up to 7, count as dry and give NaN.
            float h = runtime.Engine.Get("eau_" + room) / 400f * 2.8f;
            return h > 0.05f ? Lift + h : float.NaN;
        }

        private Vector3? Electrified(string room, Vector3 at)
        {
            if (room == null) return null;
            foreach (DeviceData d in Data.Devices)
            {
                if (d.Type != "hazard_zone" || d.Room != room
                    || d.Text("kind") != "electric"
                    || runtime.Engine.Get(d.Id + ".level") <= 0) continue;
                float radius = d.Params.TryGetValue("radius", out JToken r) ? (float)r : 0f;
                // A live electric zone with no position or no radius electrifies its whole room
                // and reports the queried point itself. Otherwise the first zone whose radius
                // covers the point is returned.
                if (d.At == null || radius <= 0f) return at;
                Vector3 zone = new Vector3((float)d.At[0], at.y, (float)d.At[1]);
                if (new Vector2(at.x - zone.x, at.z - zone.z).sqrMagnitude <= radius * radius)
                    return zone;
            }
            return null;
        }

        /// <summary>Chaque porte ouverte avec un joueur dans son cadre est tenue
        /// (<c>.held</c>) côté serveur. Les cadres viennent de la position du dispositif, à
        /// défaut du lien entre ses deux salles.</summary>
        private void HoldDoors()
        {
            // Door frames are built once per floor; Build sets doorFrames back to null so a new
            // floor rebuilds them. The device's own position wins over the link between its two
            // rooms. Doors without a "between" array get no frame.
            if (doorFrames == null)
            {
                doorFrames = new List<(string, Vector2)>();
                foreach (DeviceData d in Data.Devices.Where(d =>
                    d.Type == "door" && d.Params["between"] is JArray))
                {
                    var route = (JArray)d.Params["between"];
                    string a = (string)route[0], b = (string)route[1];
                    LinkData l = runtime.Floor.Links.FirstOrDefault(link =>
                        link.X.HasValue && link.Z.HasValue && ((link.A == a && link.B == b) || (link.A == b && link.B == a)));
                    if (d.At != null)
                        doorFrames.Add((d.Id, new Vector2((float)d.At[0], (float)d.At[1])));
                    else if (l != null)
                        doorFrames.Add((d.Id, new Vector2((float)l.X.Value, (float)l.Z.Value)));
                }
            }
            foreach (var (device, frame) in doorFrames)
            {
                int held = 0;
                // A door counts as held only while open and while some acting player stands within
                // 1.2 m of its frame.
                if (runtime.Engine.Get(device + ".open") != 0)
                    foreach (var c in NetworkManager.ConnectedClients.Values)
                    {
                        var p = c.PlayerObject != null
                            ? c.PlayerObject.GetComponent<NetworkPlayer>() : null;
                        if (p != null && p.CanAct && (new Vector2(p.transform.position.x,
                                p.transform.position.z) - frame).sqrMagnitude <= 1.2f * 1.2f)
                        { held = 1; break; }
                    }
                if (runtime.Engine.Get(device + ".held") != held)
                    runtime.Engine.Set(device + ".held", held);
            }
        }

        /// <summary>Niveau maximal des zones de danger d'un type donné dans une pièce.</summary>
        private int Zone(string room, string kind)
        {
            if (room == null) return 0;
            // 0 when the room is null or has no matching zone.
            int level = 0;
            foreach (DeviceData d in Data.Devices)
                if (d.Type == "hazard_zone" && d.Room == room && d.Text("kind") == kind)
                    level = Mathf.Max(level, runtime.Engine.Get(d.Id + ".level"));
            return level;
        }

        private bool Huddled(NetworkPlayer p)
        {
            foreach (var c in NetworkManager.ConnectedClients.Values)
            {
                var o = c.PlayerObject != null ? c.PlayerObject.GetComponent<NetworkPlayer>() : null;
                // The player itself and players who cannot act do not count. One other acting
                // player within 2 m is enough.
                if (o == null || o == p || !o.CanAct) continue;
                if (Vector3.Distance(o.transform.position, p.transform.position) <= 2f) return true;
            }
            return false;
        }
    }
}
