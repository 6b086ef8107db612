/*
 * Runs the notebook overlay over the network. Clients send requests to restore an archive, compile
 * the frieze, place a clip, share a private message or fetch a page. The server checks each
 * request against the sender's player position and the campaign state, then sends a page from
 * BuildNotebook back to that sender only, through NotebookPageRpc. On the client, NotebookInput
 * reads keyboard and gamepad input each frame to toggle, turn and drive the notebook.
 * NotebookPageRpc parses the marker lines in each returned page into the lists those gamepad
 * controls act on. Tabs 2 and 3 are filled locally without asking the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Submersion
{
    public sealed partial class ChapterNet : NetworkBehaviour
    {
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void RestoreRpc(FixedString64Bytes clip, RpcParams rpcParams = default)
        {
            // The sender id locates the sender's player and also addresses the reply.
            var from = rpcParams.Receive.SenderClientId;
            // A sender with no player object gets the default position, so the room lookup runs at
            // x = 0, z = 0.
            var position = NetworkManager.ConnectedClients.TryGetValue(from, out var cc) && cc.PlayerObject != null
                ? cc.PlayerObject.transform.position : default;
            // When runtime is null, current is null too, but the first branch below catches that
            // case before current is used.
            var current = runtime?.Floor.Room(runtime.RoomAt(position.x, position.z) ?? "");
            string message;
            // ÉCHO restores an archive only at a refuge terminal, within the floor's budget.
            if (Campaign == null || runtime == null) message = Loc.L("Restauration impossible.");
            else if (current == null || !current.HasTag("refuge")) message = Loc.L("ÉCHO ne peut restaurer une archive qu'au terminal d'un refuge.");
            else
            {
                // The budget resets only here, the first time a restore is tried on a floor whose
                // id differs from the one last recorded.
                if (restoreBudgetFloor != runtime.Floor.Id)
                {
                    restoreBudgetFloor = runtime.Floor.Id;
                    // The budget for a new floor depends on whether the engine value
                    // advisor.maintenance is nonzero and on the campaign's EchoUnbridled flag.
                    restoreBudget.NewFloor(runtime.Engine.Get("advisor.maintenance") != 0, Campaign.EchoUnbridled);
                }

                // A false result covers two cases, which the else branch tells apart by whether
                // Left has reached zero.
                if (restoreBudget.TryRestore(Campaign.Notebook, clip.ToString()))
                {
                    // The campaign is saved only when a restore succeeds.
                    SaveCampaign();
                    // Converts the engine tick count to the chronicle's time scale, e.g. 600 ticks
                    // at a rate of 20 gives 30.
                    var tick = runtime.Engine.Get("tick") / runtime.Engine.TickRate;
                    ChronicleRecorder.Observe(runtime.Chronicle,
                        new Effect { Name = "restore", Args = new JToken[] { clip.ToString() } }, tick, null);
                    message = string.Format(Loc.L("ÉCHO a restauré {0}. Restaurations restantes sur cet étage : {1}."), clip, restoreBudget.Left);
                }
                else
                    message = restoreBudget.Left == 0 ? Loc.L("ÉCHO ne peut plus rien restaurer sur cet étage.") : Loc.L("Cette archive n'a pas besoin d'être restaurée.");
            }
            // The reply goes only to the sender: tab 0's page, a blank line, then the message. It
            // also refreshes the sender's restorable and replayable lists.
            NotebookPageRpc(BuildNotebook(0) + "\n\n" + message, RpcTarget.Single(from, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void CompileRpc(RpcParams rpcParams = default)
        {
            var from = rpcParams.Receive.SenderClientId;
            // A null timeline blocks compiling the same way a missing campaign does.
            var timeline = TimelineData();
            var position = NetworkManager.ConnectedClients.TryGetValue(from, out var cc) && cc.PlayerObject != null
                ? cc.PlayerObject.transform.position : default;
            var current = runtime?.Floor.Room(runtime.RoomAt(position.x, position.z) ?? "");
            string message;
            // Unlike RestoreRpc, this does not test runtime directly; a null runtime leaves
            // current null and ends in the refuge message.
            if (Campaign == null || timeline == null) message = Loc.L("Compilation impossible.");
            else if (current == null || !current.HasTag("refuge")) message = Loc.L("Le terminal de compilation se trouve dans les refuges.");
            else
            {
                // Compile returns the number of well-placed archives, reported against the total
                // count of placements.
                var placed = timeline.Compile(Campaign.Placements);
                var syntheses = new List<Timeline.Synthesis>(timeline.Unlocked(Campaign.Placements));
                // The campaign is saved only when RecordSyntheses returns a positive count.
                if (Campaign.RecordSyntheses(syntheses.Select(s => s.Id)) > 0) SaveCampaign();
                var texts = syntheses.Select(s => "« " + s.Text + " »").ToList();
                message = string.Format(Loc.L("Compilation : {0} archive(s) bien placée(s) sur {1}."), placed, Campaign.Placements.Count)
                    + (texts.Count > 0 ? Loc.L(" Synthèses : ") + string.Join(" ", texts) : Loc.L(" Aucune synthèse pour l'instant."));
                Debug.Log("CHAPTER_COMPILE " + message);
            }
            // The msg| line is picked up by NotebookPageRpc as compileMessage, because tab 4's
            // page begins with #FRISE.
            NotebookPageRpc(BuildNotebook(4) + "\nmsg|" + message, RpcTarget.Single(from, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void PlaceRpc(FixedString64Bytes clip, FixedString32Bytes slot, RpcParams rpcParams = default)
        {
            var timeline = TimelineData();
            if (Campaign != null && timeline != null)
            {
                var slotKey = slot.ToString();
                var clipKey = clip.ToString();
                // A clip that has no notebook entry is silently ignored, but the page is still
                // sent back.
                var known = Campaign.Notebook.Entries.Any(e => e != null && e.Clip == clipKey);
                // An empty slot key means returning the clip to the stock; any other key must be
                // one of the timeline's slots.
                if (known && (slotKey.Length == 0 || timeline.Slots.Contains(slotKey)))
                {
                    // A frieze slot holds one clip: whatever else sits there goes back to the stock.
                    // The studio holds any number of clips.
                    if (slotKey.Length > 0 && slotKey != timeline.Studio)
                    {
                        // The matching keys are copied to a list first, so the loop does not
                        // enumerate the live Placements while Place is called.
                        foreach (var other in Campaign.Placements.Where(kv => kv.Value == slotKey && kv.Key != clipKey).Select(kv => kv.Key).ToList())
                            Campaign.Place(timeline, other, null);
                    }
                    // Passing null as the slot clears the clip's placement.
                    Campaign.Place(timeline, clipKey, slotKey.Length == 0 ? null : slotKey);
                    SaveCampaign();
                }
            }
            // The reply is sent even when the request was rejected, so the client's frieze stays
            // in step with the server.
            NotebookPageRpc(BuildNotebook(4), RpcTarget.Single(rpcParams.Receive.SenderClientId, RpcTargetUse.Temp));
        }

        /// <summary>A player shares a private message from the Gardienne with the whole crew.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void ShareWhisperRpc(FixedString64Bytes key, RpcParams rpcParams = default)
        {
            // The crew slot is the sender id modulo 4, e.g. client 5 maps to slot 1, so ids above
            // 3 wrap onto the same four slots.
            SharedWhisperRpc((byte)(rpcParams.Receive.SenderClientId % 4), key);
        }

        /// <summary>Every peer hears which crew member shared a private message and what it said.</summary>
        [Rpc(SendTo.Everyone)]
        void SharedWhisperRpc(byte slot, FixedString64Bytes key)
        {
            // Each peer resolves the key to text itself through Text.
            ChapterVoice.Instance?.Say("egide",
                string.Format(Loc.L("{0} rapporte ce que la Gardienne lui a dit en privé : « {1} »"), Crew.Short(slot), Text(key.ToString())), null);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        void WhisperRpc(FixedString64Bytes key, RpcParams rpcParams = default)
        {
            // Text and key are kept on this client, so tab 3 can list every private message
            // without a server round trip. Repeats are stored again.
            var text = Text(key.ToString());
            whispers.Add(text);
            whisperKeys.Add(key.ToString());
            ChapterVoice.Instance?.Say("egide", "PRIVÉ — Gardienne : " + text, key.ToString());
        }

        void NotebookInput()
        {
            if (!IsSpawned) return;
            // One overlay at a time: the game menu closes the notebook.
            if (GameMenu.Visible) { NotebookOpen = false; return; }
            // Opening the notebook immediately requests the current tab.
            if (Controls.Pressed(Act.Journal))
            {
                NotebookOpen = !NotebookOpen;
                if (NotebookOpen) RequestNotebook();
            }
            if (NotebookOpen && Keyboard.current?.escapeKey.wasPressedThisFrame == true)
            {
                NotebookOpen = false;
                NotebookClosedFrame = Time.frameCount;
            }
            // RB/LB switch the page.
            var pad = Gamepad.current;
            if (!NotebookOpen || pad == null) return;
            // If both shoulders are pressed, the right one wins.
            var turn = pad.rightShoulder.wasPressedThisFrame ? 1 : pad.leftShoulder.wasPressedThisFrame ? -1 : 0;
            if (turn != 0)
            {
                // Adding the tab count before the modulo keeps the result non-negative, e.g. tab 0
                // turned back with 5 tabs gives (0 - 1 + 5) % 5 = 4.
                notebookTab = (notebookTab + turn + NotebookTabs.Length) % NotebookTabs.Length;
                RequestNotebook();
            }
            // Pushing the stick up lowers the scroll offset, never below 0, by up to 900 units per
            // second. Unscaled time keeps it moving when time is scaled.
            notebookScroll.y = Mathf.Max(0, notebookScroll.y - pad.rightStick.ReadValue().y * 900 * Time.unscaledDeltaTime);
            // B closes it too.
            if (pad.buttonEast.wasPressedThisFrame) { NotebookOpen = false; NotebookClosedFrame = Time.frameCount; }
            // X and Y act only on the first key of each marker list from the last page.
            if (notebookTab == 0 && pad.buttonWest.wasPressedThisFrame && replayable.Count > 0)
                ReplayRpc(new FixedString64Bytes(replayable[0])); // X — replay the first replayable clip
            if (notebookTab == 0 && pad.buttonNorth.wasPressedThisFrame && restorable.Count > 0)
                RestoreRpc(new FixedString64Bytes(restorable[0])); // Y — restore the first restorable archive
            // frieze holds the rows from the last #FRISE page, so this block stays idle until such
            // a page arrives.
            if (notebookTab == 4 && frieze.Count > 0)
            {
                // Frieze: d-pad up/down picks a slot, X cycles the free clips, A places the selected one, Y returns the slot's clip to the stock.
                if (pad.dpad.down.wasPressedThisFrame) padSlot = Mathf.Min(frieze.Count - 1, padSlot + 1);
                if (pad.dpad.up.wasPressedThisFrame) padSlot = Mathf.Max(0, padSlot - 1);
                // Clamps again because a new page may have shrunk frieze below the stored padSlot.
                padSlot = Mathf.Clamp(padSlot, 0, frieze.Count - 1);
                // Keeps the selected row in view at 30 units per row, e.g. slot 12 bounds the
                // scroll between 60 and 360.
                notebookScroll.y = Mathf.Clamp(notebookScroll.y, padSlot * 30 - 300, padSlot * 30);
                if (pad.buttonWest.wasPressedThisFrame && unplaced.Count > 0)
                    selectedClip = unplaced[(unplaced.IndexOf(selectedClip ?? "") + 1) % unplaced.Count];
                var row = frieze[padSlot];
                if (pad.buttonSouth.wasPressedThisFrame && selectedClip != null)
                {
                    // Item1 is the slot key from the case line.
                    PlaceRpc(new FixedString64Bytes(selectedClip), new FixedString32Bytes(row.Item1));
                    selectedClip = null;
                }
                // Item4 is the slot's clip text. A slot that is empty or lists several
                // comma-separated clips is skipped; an empty slot string returns the clip to the
                // stock.
                if (pad.buttonNorth.wasPressedThisFrame && row.Item4.Length > 0 && !row.Item4.Contains(","))
                    PlaceRpc(new FixedString64Bytes(row.Item4), new FixedString32Bytes(""));
                // D-pad right compiles the frieze.
                if (pad.dpad.right.wasPressedThisFrame) CompileRpc();
            }
        }

        void RequestNotebook()
        {
            // Tabs 3 and 2 are built locally and return before any server request.
            if (notebookTab == 3)
            {
                // Private messages are kept locally.
                notebookText = whispers.Count == 0 ? "Rien de privé pour l'instant."
                    : "Ce que la Gardienne vous a dit, à vous seul :\n\n" + string.Join("\n\n", whispers);
                return;
            }
            if (notebookTab == 2)
            {
                // The floor debrief is kept locally.
                notebookText = string.IsNullOrEmpty(debriefText)
                    ? "Aucun bilan pour l'instant : il s'affiche à la fin de chaque étage." : debriefText;
                return;
            }
            // The placeholder stays until NotebookPageRpc replaces it.
            notebookText = "Ouverture du carnet…";
            NotebookRequestRpc(notebookTab);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void NotebookRequestRpc(int tab, RpcParams rpcParams = default)
            => NotebookPageRpc(BuildNotebook(tab), RpcTarget.Single(rpcParams.Receive.SenderClientId, RpcTargetUse.Temp));

        /// <summary>The notebook page for the given tab, built on the server; null on clients.</summary>
        public string NotebookPage(int tab)
        {
            // Only the server holds the data needed to build pages.
            if (!IsServer) return null;
            return BuildNotebook(tab);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        void NotebookPageRpc(string text, RpcParams rpcParams = default)
        {
            // Restorable and replayable clip keys ride along as marker lines in the page; they are stripped from the text shown.
            restorable.Clear();
            replayable.Clear();
            if (text.Contains("#RESTAURABLE|") || text.Contains("#REVOIR|"))
            {
                var lines = new List<string>();
                foreach (var line in text.Split('\n'))
                {
                    // 13 and 8 are the lengths of the two marker prefixes, so only the clip key
                    // remains.
                    if (line.StartsWith("#RESTAURABLE|")) restorable.Add(line.Substring(13));
                    else if (line.StartsWith("#REVOIR|")) replayable.Add(line.Substring(8));
                    else lines.Add(line);
                }
                text = string.Join("\n", lines);
            }
            notebookText = text;
            // Frieze lines are case|slot|x|y|clip, libre|clip and msg|text. Shorter lines are
            // ignored.
            if (text.StartsWith("#FRISE"))
            {
                frieze.Clear();
                unplaced.Clear();
                compileMessage = null;
                foreach (var l in text.Split('\n'))
                {
                    var p = l.Split('|');
                    if (p[0] == "case" && p.Length >= 5) frieze.Add((p[1], p[2], p[3], p[4]));
                    else if (p[0] == "libre" && p.Length >= 2) unplaced.Add(p[1]);
                    else if (p[0] == "msg" && p.Length >= 2) compileMessage = string.Join("|", p.Skip(1));
                }
                // The selection is dropped once its clip is no longer in the free stock.
                if (selectedClip != null && !unplaced.Contains(selectedClip)) selectedClip = null;
            }
            else notebookScroll = Vector2.zero;
        }
    }
}
