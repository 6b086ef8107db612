/*
 * Runs the floor simulation on the host and mirrors it to the other peers. It also relays the
 * crew's campaign save to clients and rules on each player's tool kit. FixedUpdate turns elapsed
 * time into whole engine ticks, then Publish logs and raises effects and copies only the changed
 * variables into the networked list, and ApplyRemote restores that list into a client's engine.
 * RelaySave and WantCopyRpc lead to SendCopy, which packs the campaign into numbered chunks that
 * SaveChunkRpc collects on each client until it can join and save them. The kit methods rebuild a
 * Loadout from the unlocked tools and the slot count, and store it in Campaign.Loadouts under the
 * key OwnerClientId % 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Unity.Collections;
using UnityEngine;
using Unity.Netcode;
using Submersion.Model;
using Submersion.Model.Puzzles;

namespace Submersion
{
    /// <summary>Running floor, server-authoritative: the <see cref="FloorRuntime"/> ticks on the host, every
    /// peer reads the variables.</summary>
    public sealed partial class ChapterNet : NetworkBehaviour
    {
        // ---- The relayed team copy: the host sends the crew's save in chunks; a joiner reaching Square asks for it
        // (WantCopyRpc) and keeps what he receives.

        /// <summary>Where the team keeps its latest exchanged copy.</summary>
        public static TeamCopies TeamCopies => teamCopies ??= new TeamCopies(
            System.IO.Path.Combine(CommandLine.Has("--chapter-test") ? System.IO.Path.Combine(Application.persistentDataPath, "essais") : Application.persistentDataPath, "equipe"));

        /// <summary>
        /// Relaying happens only on the server, with a campaign loaded, outside a free chapter and
        /// with no workshop active.
        /// </summary>
        bool RelayAllowed => IsServer && Campaign != null && !FreeChapter && !Workshop.Any;

        /// <summary>The host saved, or a joiner came back through Square: re-send once.</summary>
        void RelaySave()
        {
            // relayPending lets only one delayed send be queued at a time, and there must be at
            // least two connected ids, the host and one other, for a send to matter.
            if (!RelayAllowed || relayPending || NetworkManager.ConnectedClientsIds.Count < 2) return;
            relayPending = true;
            StartCoroutine(RelayLater());
        }

        System.Collections.IEnumerator RelayLater()
        {
            // A realtime wait is not scaled by Time.timeScale. Saves made during these 2 s are
            // sent together in the one copy, and RelayAllowed is checked again because things may
            // have changed during the wait.
            yield return new WaitForSecondsRealtime(2f);
            relayPending = false;
            if (RelayAllowed) SendCopy(null);
        }

        void SendCopy(ulong? to)
        {
            var chunks = TeamCopies.Split(TeamCopies.Pack(Campaign), RelayChunk);
            // Every send gets a fresh id, so a client can keep pieces of different sends apart in
            // relayParts.
            int id = ++relayId;
            for (int i = 0; i < chunks.Count; i++)
            {
                // A null target sends to every client except the server, while a given id sends
                // only to that client.
                SaveChunkRpc(id, i, chunks.Count, chunks[i], to == null ? RpcTarget.NotServer : RpcTarget.Single(to.Value, RpcTargetUse.Temp));
            }
            Debug.Log($"CHAPTER_SAVE copie d'équipe envoyée ({chunks.Count} morceau(x)) à {(to == null ? "tous" : "client " + to)}");
        }

        /// <summary>A client reaching Square asks for the team's latest copy.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void WantCopyRpc(RpcParams rpcParams = default)
        {
            if (!RelayAllowed) return;
            // The copy goes back only to the client that asked for it.
            SendCopy(rpcParams.Receive.SenderClientId);
        }

        /// <summary>One piece of the host's team copy reaching a client; once all pieces are in, it is saved.</summary>
        [Rpc(SendTo.SpecifiedInParams)]
        void SaveChunkRpc(int id, int index, int total, byte[] part, RpcParams rpcParams = default)
        {
            // Chunks arriving on the server are dropped, as are chunks whose total falls outside 1
            // to 4096 or whose index falls outside 0 to total - 1.
            if (IsServer || total <= 0 || total > 4096 || index < 0 || index >= total) return;
            // A new slot array is made when the id is unseen or when an earlier chunk under this
            // id gave a different total, which drops what was kept for it.
            if (!relayParts.TryGetValue(id, out var parts) || parts.Length != total) relayParts[id] = parts = new byte[total][];
            parts[index] = part ?? Array.Empty<byte>();
            byte[] blob = TeamCopies.Join(parts);
            // While Join gives null, the pieces stay stored and wait for later chunks.
            if (blob == null) return;
            // Once one copy is complete, partial pieces from every other id are dropped as well.
            relayParts.Clear();
            try
            {
                // If Unpack or Save throws, the error is only logged and nothing is written.
                TeamCopies.Save(TeamCopies.Unpack(blob));
                Debug.Log("CHAPTER_SAVE TEAM_COPY_OK (copie d'équipe reçue)");
            }
            catch (Exception e) { Debug.LogWarning("CHAPTER_SAVE copie d'équipe illisible : " + e.Message); }
        }

        /// <summary>Any player may ask: a countdown already running is not restarted.</summary>
        internal void HostCountdown(int crew)
        {
            // A countdown still in the future is left alone. For example, a request at 10.0 s sets
            // the end to 13.6 s, and a second request at 12.0 s is ignored.
            if (!IsServer || CountdownUntil.Value > NetworkManager.ServerTime.Time) return;
            CountdownUntil.Value = NetworkManager.ServerTime.Time + 3.6;
            CountdownBy.Value = crew;
            Debug.Log("CHAPTER_COUNTDOWN " + crew);
        }

        /// <summary>The host's answer to a tools reset: publishes the unlocked tools and variants, clears what
        /// was laid down, and rebuilds every kit.</summary>
        void HostToolsReset()
        {
            if (Campaign == null) return;
            var unlocked = SpecialtyTools.Unlocked(Campaign, Content().Data.FloorOrder);
            ToolsUnlocked.Value = new FixedString128Bytes(string.Join(",", unlocked.Select(t => t.Id)));
            VariantsUnlocked.Value = new FixedString128Bytes(string.Join(",", HostVariants().Select(v => v.Id)));
            // Placed heaters, beacons and the state that goes with them are cleared, so nothing
            // laid before the reset survives it.
            Heaters.Clear();
            Beacons.Clear();
            thaw.Clear();
            refilled.Clear();
            wornHeaters.Clear();
            remoteHolds.Clear();
            // Every player's kit is rebuilt through the same path a joining player uses.
            foreach (var kit in Kits()) HostRestoreKit(kit);
        }

        IEnumerable<PlayerKit> Kits()
        {
            // Clients with no player object, or whose player has no PlayerKit, are skipped.
            return NetworkManager.ConnectedClients.Values
                .Where(c => c.PlayerObject != null)
                .Select(c => c.PlayerObject.GetComponent<PlayerKit>())
                .Where(k => k != null);
        }

        /// <summary>
        /// The count is never below 1, so the slot count is never worked out for an empty crew.
        /// </summary>
        int PlayerCount => Mathf.Max(1, NetworkManager.ConnectedClients.Count);

        /// <summary>Rebuilds this player's kit from the crew's save and what the host knows right now.</summary>
        internal void HostRestoreKit(PlayerKit kit)
        {
            if (!IsServer || Campaign == null || kit == null) return;
            var unlocked = SpecialtyTools.Unlocked(Campaign, Content().Data.FloorOrder)
                .Select(t => t.Tool).ToList();
            EnsureVariants();
            // Save keys repeat every four client ids, so client 5 reads key "1", the same key as
            // client 1. With no saved entry, the kit starts from an empty Loadout.
            var saved = Campaign.Loadouts.TryGetValue((kit.OwnerClientId % 4).ToString(), out var code)
                ? Loadout.Decode(code) : new Loadout();
            var fresh = new Loadout();
            // Choose fits the saved tools to what is unlocked and to the slot count for the
            // current crew size.
            fresh.Choose(saved.Tools, unlocked, SpecialtyTools.Slots(PlayerCount));
            foreach (var tool in fresh.Tools)
            {
                var variant = saved.Variant(tool);
                // Saved variants are carried over only for tools that were kept, and SetVariant
                // checks them against the campaign's challenges.
                if (variant != null) fresh.SetVariant(tool, variant.Id, Campaign.Challenges);
            }
            // Refill is called here, on a full restore, but not when a player changes tools or
            // variants.
            fresh.Refill();
            kit.ServerSet(fresh);
        }

        void FixedUpdate()
        {
            if (!IsServer || runtime == null) return;
            CountGatherings();
            // tickClock keeps the fraction of a tick. For example, a TickRate of 10 with a
            // fixedDeltaTime of 0.02 adds 0.2 per call, so one tick runs on every fifth call.
            tickClock += Time.fixedDeltaTime * runtime.Engine.TickRate;
            bool advanced = false;
            while (tickClock >= 1f)                                  // catch up: after a stall, run every missed tick
            {
                tickClock -= 1f;
                // Occupied is rebuilt every tick. Only players who can act and stand within 3
                // units of the Lift height count toward it.
                runtime.Occupied.Clear();
                foreach (var client in NetworkManager.ConnectedClients.Values)
                {
                    var pl = client.PlayerObject ? client.PlayerObject.GetComponent<NetworkPlayer>() : null;
                    if (pl == null || !pl.CanAct || Mathf.Abs(pl.transform.position.y - Lift) > 3f) continue;
                    string room = runtime.RoomAt(pl.transform.position.x, pl.transform.position.z);
                    if (room != null) runtime.Occupied.Add(room);
                }
                runtime.RefreshPending();
                runtime.Step();
                // Once the floor has failed, survival stops ticking, but tools, airlocks and the
                // epilogue keep ticking.
                if (!runtime.Failed) TickSurvival();
                TickTools();
                TickAirlocks();
                TickEpilogue();
                advanced = true;
            }
            // A catch-up of several ticks still publishes only once, after the loop.
            if (advanced) Publish();
        }

        void Publish()
        {
            foreach (var effect in runtime.DrainEffects())
            {
                Debug.Log($"CHAPTER_EFFECT {effect} @{FloorSeconds}s {runtime.Floor.Id}");
                Handle(effect);
                EffectRaised?.Invoke(effect);
            }
            var snap = runtime.Engine.Snapshot();
            // When the count differs, the list is rebuilt. Otherwise only entries that differ from
            // the last sent snapshot are written: sent [0,1,2] and snap [0,5,2] write only
            // Vars[1].
            if (Vars.Count != snap.Length) { Vars.Clear(); foreach (var v in snap) Vars.Add(v); }
            else
                for (int i = 0; i < snap.Length; i++)
                    if (i >= sent.Length || sent[i] != snap[i]) Vars[i] = snap[i];
            sent = snap;
            SendFeedback();
            EventSerial.Value = runtime.Engine.EventSerial;
            Changed?.Invoke();
        }

        /// <summary>Replaces the engine's variables with the server's snapshot, in place — no <see cref="PuzzleEngine.Load"/>, so nothing runs.</summary>
        void ApplyRemote()
        {
            // A length mismatch means the list belongs to another floor or is still loading, so it
            // is ignored.
            if (runtime == null || Vars.Count != runtime.Engine.VarNames.Count) return; // wrong floor, or still loading
            var snap = new int[Vars.Count];
            for (int i = 0; i < snap.Length; i++) snap[i] = Vars[i];
            runtime.Engine.Restore(snap);
            Changed?.Invoke();
        }

        /// <summary>
        /// Gives -1 when no data is loaded or no device has that id.
        /// </summary>
        public int DeviceIndex(string id) => Data?.Devices.FindIndex(d => d.Id == id) ?? -1;
        public static int ActionIndex(DeviceData device, string action) => DeviceCatalog.Types.TryGetValue(device.Type, out var t) ? Array.IndexOf(t.Actions, action) : -1;
        public static string ActionName(DeviceData device, int index) => DeviceCatalog.Types.TryGetValue(device.Type, out var t) && index >= 0 && index < t.Actions.Length ? t.Actions[index] : null;

        internal string HostChooseTools(PlayerKit kit, SpecialtyTool[] wanted)
        {
            if (runtime == null || Campaign == null) return "Pas d'étage en cours.";
            var pl = kit.GetComponent<NetworkPlayer>();
            string room = runtime.RoomAt(pl.transform.position.x, pl.transform.position.z);
            // Because && binds tighter than ||, the change is refused when the player is in no
            // room, or in a room that is neither the arrival nor tagged as a refuge.
            if (room == null || room != runtime.Floor.Arrival && !runtime.Floor.HasTag(room, "refuge")) return "On change d'outils à l'arrivée de l'étage ou dans un refuge.";
            var unlocked = SpecialtyTools.Unlocked(Campaign, Content().Data.FloorOrder).Select(t => t.Tool).ToList();
            var previous = kit.Kit;
            var fresh = new Loadout();
            // Variants from the current kit carry over only to tools that are chosen again.
            fresh.Choose(wanted, unlocked, SpecialtyTools.Slots(PlayerCount));
            foreach (var tool in fresh.Tools)
            {
                var variant = previous.Variant(tool);
                if (variant != null) fresh.SetVariant(tool, variant.Id, Campaign.Challenges);
            }
            kit.ServerSet(fresh);
            // The new kit is saved under the seat key and the campaign is written at once.
            Campaign.Loadouts[(kit.OwnerClientId % 4).ToString()] = SavedKit(fresh);
            SaveCampaign();
            Debug.Log($"CHAPTER_KIT {Crew.Short((int)(kit.OwnerClientId % 4))} : {fresh.Encode()}");
            kit.Tell(fresh.Tools.Count == 0 ? "Aucun outil." : "Équipé : " + string.Join(", ", fresh.Tools.Select(t => SpecialtyTools.Of(t).Name)));
            return null;
        }

        internal string HostChooseVariant(PlayerKit kit, SpecialtyTool tool, string id)
        {
            if (runtime == null || Campaign == null) return "Pas d'étage en cours.";
            var pl = kit.GetComponent<NetworkPlayer>();
            string room = runtime.RoomAt(pl.transform.position.x, pl.transform.position.z);
            if (room == null || room != runtime.Floor.Arrival && !runtime.Floor.HasTag(room, "refuge")) return "On change d'outils à l'arrivée de l'étage ou dans un refuge.";
            EnsureVariants();
            // The kit is copied through Encode and Decode, so a rejected variant leaves the live
            // kit as it was.
            var fresh = Loadout.Decode(kit.Kit.Encode());
            // An empty id becomes null, which puts the tool back to its base form.
            if (!fresh.SetVariant(tool, string.IsNullOrEmpty(id) ? null : id, Campaign.Challenges)) return "Variante non débloquée (défi à obtenir).";
            kit.ServerSet(fresh);
            Campaign.Loadouts[(kit.OwnerClientId % 4).ToString()] = SavedKit(fresh);
            SaveCampaign();
            Debug.Log($"CHAPTER_KIT {Crew.Short((int)(kit.OwnerClientId % 4))} : {fresh.Encode()}");
            kit.Tell(fresh.Variant(tool) is { } variant ? "Variante : " + Text(variant.Name) : "Outil de base : " + SpecialtyTools.Of(tool).Name);
            return null;
        }

        public void EnsureVariants()
        {
            // The catalog is static and loaded once. If parsing fails it is set to an empty
            // catalog, so the bad text is not parsed again.
            if (Loadout.Catalog != null || ToolVariantsJson == null) return;
            try { Loadout.Catalog = JsonConvert.DeserializeObject<SpecialtyToolVariants>(ToolVariantsJson.text); }
            catch (Exception e) { Debug.LogWarning("CHAPTER_KIT variantes illisibles : " + e.Message); Loadout.Catalog = new SpecialtyToolVariants(); }
        }

        List<SpecialtyToolVariant> HostVariants()
        {
            EnsureVariants();
            if (Campaign == null || Loadout.Catalog == null) return new List<SpecialtyToolVariant>();
            var tools = SpecialtyTools.Unlocked(Campaign, Content().Data.FloorOrder).Select(t => t.Tool).ToList();
            return Loadout.Catalog.Variants.Where(v => v.Unlocked(tools, Campaign.Challenges)).ToList();
        }

        /// <summary>
        /// Each tool is written as its id, with "~" and the variant id added when a variant is set,
        /// and the entries are joined by commas, for example "a~b,c".
        /// </summary>
        static string SavedKit(Loadout l) => string.Join(",", l.Tools.Select(t => SpecialtyTools.Of(t).Id + (l.Variant(t) is { } v ? "~" + v.Id : "")));

        internal string HostUseTool(PlayerKit kit, SpecialtyTool tool)
        {
            var pl = kit.GetComponent<NetworkPlayer>();
            if (pl == null || !pl.CanAct) return "Impossible maintenant.";
            // ServerReady failing means the tool has no charge left.
            if (!kit.ServerReady(tool)) return "Plus de charge : elles reviennent au prochain refuge.";
            var at = pl.transform.position;
            var variant = kit.Kit.Variant(tool);
            switch (tool)
            {
                case SpecialtyTool.Heater:
                    // A wearable heater is stored like a placed one, with its expiry time in w.
                    // wornHeaters links its index, Heaters.Count - 1 after the Add, to the player
                    // wearing it.
                    if (variant?.Wearable == true)
                    {
                        kit.ServerSpend(tool);
                        Heaters.Add(new Vector4(at.x, at.y, at.z, (float)(NetworkManager.ServerTime.Time + variant.Seconds)));
                        wornHeaters[Heaters.Count - 1] = kit.OwnerClientId;
                        kit.Tell(Loc.L("Chaufferette portée : la chaleur vous suit 20 s."));
                        break;
                    }
                    kit.ServerSpend(tool);
                    Heaters.Add(new Vector4(at.x, at.y, at.z, (float)(NetworkManager.ServerTime.Time + SpecialtyTools.HeaterSeconds)));
                    kit.Tell("Chaufferette posée : 40 s de chaleur.");
                    break;
                case SpecialtyTool.Beacons:
                    kit.ServerSpend(tool);
                    // For beacons, w holds the order modulo 4 plus 4 when the variant is audible.
                    // The sixth beacon, placed at Count 5, gets 1 + 4 = 5 if audible.
                    Beacons.Add(new Vector4(at.x, at.y, at.z, Beacons.Count % 4 + (variant?.Audible == true ? 4 : 0)));
                    kit.Tell(string.Format(Loc.L("Balise posée ({0} restantes)."), Mathf.Max(0, kit.Kit.ChargesOf(tool))));
                    break;
                // Without a variant, Passkey falls to the default branch and is refused here.
                case SpecialtyTool.Passkey when variant != null:
                    // This picks the nearest manual_override device whose door variable
                    // "<door>.open" reads 0 and whose horizontal distance, from At[0] and At[1]
                    // taken as x and z, the variant accepts.
                    var door = Data.Devices
                        .Where(d => d.Type == "manual_override" && d.At != null && runtime.Engine.Get(d.Text("door") + ".open") == 0)
                        .Select(d => (d, distance: Vector2.Distance(new Vector2(at.x, at.z), new Vector2((float)d.At[0], (float)d.At[1]))))
                        .Where(x => variant.CanOperateDoor(x.distance)).OrderBy(x => x.distance).Select(x => x.d).FirstOrDefault();
                    if (door == null) return Loc.L("Aucune commande de porte à 10 m.");
                    kit.ServerSpend(tool);
                    // The hold ends one second after the variant's duration.
                    remoteHolds.Add((door.Id, kit.OwnerClientId, NetworkManager.ServerTime.Time + variant.Seconds + 1));
                    kit.Tell(Loc.L("Passe-partout à distance : la porte s'ouvre dans 6 s."));
                    break;
                default: return "Cet outil agit seul.";
            }
            // runtime is read with ?. because the heater and beacon paths never check it.
            Debug.Log($"CHAPTER_TOOL_USE {SpecialtyTools.Of(tool).Id}{(variant != null ? "~" + variant.Id : "")} @{FloorSeconds}s {runtime?.Floor.Id}");
            return null;
        }

        /// <summary>A live heater within 2 m of <paramref name="at"/>, on the same level.</summary>
        bool Heated(Vector3 at)
        {
            // A heater counts while its expiry w is still ahead, within 3 units in height and
            // within HeaterRadius on the horizontal plane.
            double now = NetworkManager.ServerTime.Time;
            foreach (var heater in Heaters)
                if (heater.w > now && Mathf.Abs(heater.y - at.y) < 3f
                    && new Vector2(heater.x - at.x, heater.z - at.z).magnitude <= SpecialtyTools.HeaterRadius) return true;
            return false;
        }
    }
}
