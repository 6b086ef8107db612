/*
 * Drives the local player's hands-on interactions each frame and draws the windows and survival
 * gauges that go with them. Update picks one target in priority order: an open paper, the
 * backpack, an open device panel, a loose item under the aim, a nearby fire, the carried note,
 * then the nearest device. It turns presses and holds into named device actions, which Send maps
 * to indices for Player.Use. OnGUI draws the gauges and then only the window Update opened, so
 * both methods depend on the open, reading and backpack fields. Opening a window sets BlocksInput
 * and frees the cursor, closing one clears them, and most close paths record ClosedFrame.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using Submersion.Model;
using Submersion.Model.Puzzles;

namespace Submersion
{
    /// <summary>E to use the nearest device, the backpack and carried papers.</summary>
    public sealed class ChapterInteraction : MonoBehaviour
    {
        /// <summary>
        /// Horizontal reach in metres for picking a device. Update compares it on the flattened XZ
        /// distance and applies a separate 2.5 m limit on height.
        /// </summary>
        const float Reach = 2.2f;
        /// <summary>
        /// Text typed into a keypad panel. Open and SubmitEntry clear it, and the text field and
        /// KeypadPad edit it.
        /// </summary>
        string entry = "";
        /// <summary>
        /// Gamepad cursor inside entry. It is clamped to at most entry.Length and at most one below
        /// the six-character limit.
        /// </summary>
        int entryPosition;
        bool padEdited;
        /// <summary>
        /// Countdown to the next repeated hold command. At zero or below, the first held frame
        /// sends at once, and Release sets it back to zero so the next hold also starts
        /// immediately.
        /// </summary>
        float holdClock;
        /// <summary>
        /// Device id of the hold in progress. Release uses it to send a single "release" and then
        /// clears it.
        /// </summary>
        string holding; // device being held
        /// <summary>
        /// Decides each frame whether a held device is active, using the press edge, the held state
        /// and the hold-toggle setting.
        /// </summary>
        readonly HoldToggle holdLatch = new();
        /// <summary>
        /// Set while a panel, the backpack or a paper is open, and cleared by the matching close
        /// path. It is exposed statically.
        /// </summary>
        public static bool BlocksInput { get; private set; }

        /// <summary>Open device panel (puzzles only). Carried documents (reading) not counted.</summary>
        public static bool DeviceOpen { get; private set; }

        /// <summary>Frame on which a panel or the backpack was last closed.</summary>
        public static int ClosedFrame { get; private set; } = -1;

        /// <summary>Camera-centered aim (flat) — what the player is facing. On-aim options win among eligible.</summary>
        static float Aim(DeviceView v, NetworkPlayer player)
        {
            // Both positions are flattened, so only horizontal offset counts when ranking devices.
            var d = Flat(v.transform.position) - Flat(player.transform.position);
            var dist = d.magnitude;
            var cam = Camera.main;
            // Without a camera, or when standing on the device, the score is the plain distance.
            if (cam == null || dist < 0.05f) return dist;
            float dot = Vector3.Dot(Flat(cam.transform.forward).normalized, d / dist); // 1 = straight ahead, -1 = behind
            // Score is distance scaled by how far off-aim the device is. For a device 2 m away:
            // straight ahead (dot 1) scores 2, sideways (dot 0) scores 8, behind (dot -1) scores
            // 14. A device slightly farther away but ahead therefore wins over a close one behind.
            return dist * (1f + 3f * (1f - dot));
        }
        const float HoldPeriod = 0.5f; // seconds between "hold" ticks while E is held
        /// <summary>
        /// Device whose panel is open. While it is set, it is also forced as the target and most
        /// other input is skipped.
        /// </summary>
        DeviceView open;
        /// <summary>
        /// Device chosen this frame. It is cleared when an item is under the aim or a closer fire
        /// takes the key.
        /// </summary>
        DeviceView near;
        NetworkItem lit; // loose item currently targeted by the aim
        NetworkItem reading; // carried paper being read open on screen
        /// <summary>
        /// Scroll offset shared by the paper window and the device panel. Read resets it, and only
        /// one of the two is ever drawn at a time.
        /// </summary>
        Vector2 readScroll;

        /// <summary>Id of the paper being read (smoke test / debug).</summary>
        public static string ReadingNow { get; private set; }


        /// <summary>
        /// Null whenever there is no session, so every caller has to handle a missing player.
        /// </summary>
        static NetworkPlayer Player =>
            SessionController.Instance != null ? SessionController.Instance.LocalPlayer : null;

        static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

        /// <summary>
        /// Order matters here: each open window returns early, so a single press of E is consumed
        /// by at most one handler per frame.
        /// </summary>
        void Update()
        {
            var net = ChapterNet.Instance;
            var player = Player;
            var kb = Keyboard.current;
            // If the session is lost or not ready, any open panel is closed, but no ClosedFrame is
            // recorded.
            if (net == null || !net.Ready || player == null) { Close(); return; }
            if (GameMenu.Visible || ChapterNet.NotebookOpen) return; // a frozen world

            // Among eligible ones, the option on the crosshair; alone, reaching is enough.
            near = open != null ? open : DeviceView.All
                .Where(v => v.isActiveAndEnabled
                    && Vector3.Distance(Flat(v.transform.position), Flat(player.transform.position)) < Reach
                    && Mathf.Abs(v.transform.position.y - player.transform.position.y) < 2.5f)
                .OrderBy(v => Aim(v, player))
                .FirstOrDefault();

            // An open paper takes all input. Dropping the paper or having it taken also closes it,
            // because Carried is checked every frame.
            if (reading != null)
            {   // a message is open: Esc / E / backpack, or not carrying it any more, closes it
                if (kb?.escapeKey.wasPressedThisFrame == true || Controls.Pressed(Act.Interact)
                    || Controls.Pressed(Act.Backpack) || !Carried(player, reading))
                {
                    StopReading(); ClosedFrame = Time.frameCount;
                }
                return;
            }
            // The backpack key is ignored while a device panel is open. Toggling it resets
            // pickLoaded, so the specialty choices reload from the kit the next time it is shown.
            if (Controls.Pressed(Act.Backpack) && open == null)
            {   // I opens/closes the backpack; Esc also closes it
                backpack = !backpack;
                SetCursor(backpack);
                BlocksInput = backpack;
                pickLoaded = false;
            }
            // While the backpack is open, Esc or gamepad B closes it. Otherwise the gamepad drives
            // the item cursor, and nothing else in the world is handled.
            if (backpack)
            {
                if (kb?.escapeKey.wasPressedThisFrame == true
                    || (Gamepad.current?.buttonEast.wasPressedThisFrame ?? false)) // B closes too
                { backpack = false; SetCursor(false); BlocksInput = false; ClosedFrame = Time.frameCount; }
                else BackpackPad(player); // gamepad backpack: stick / A / X / Y
                return;
            }
            // With a panel open, only Esc closes it from the keyboard. Keypad panels also get
            // gamepad editing through KeypadPad.
            if (open != null)
            {
                if (kb?.escapeKey.wasPressedThisFrame == true)
                { Close(); ClosedFrame = Time.frameCount; }
                else if (open.Type == "keypad" || open.Type == "word_keypad") KeypadPad();
                return;
            }
            // a loose item under the aim is highlighted
            NetworkItem lit = player.Focus != null && player.Focus.TryGetComponent<NetworkItem>(out var shotItem)
                && shotItem.Holder.Value == ulong.MaxValue ? shotItem : null;
            // Only a loose item, one whose holder is ulong.MaxValue, is highlighted. The old
            // highlight is removed before the new one is set, and this.lit remembers which item is
            // lit.
            if (lit != this.lit)
            {
                if (this.lit != null) this.lit.SetHighlight(false);
                if (lit != null) lit.SetHighlight(true);
                this.lit = lit;
            }
            // Any networked item under the aim, loose or carried, suppresses device and fire
            // handling this frame.
            if (player.Focus != null && player.Focus.TryGetComponent<NetworkItem>(out _)) { near = null; return; }
            // The tool key uses the specialty kit: index 0 normally, or index 1 while Run is held.
            if (Controls.Pressed(Act.Tool) && player.CanAct && player.TryGetComponent<PlayerKit>(out var kit))
                kit.Use(Controls.Held(Act.Run) ? 1 : 0); // specialty tool (hold Shift for the second of two)
            // A fire closer than any device takes E: hold it to put the fire out.
            fire = player.CanAct ? NearFire(player) : null;
            // A fire wins only when no device is picked or the fire is flatter-closer than the
            // device. The fire is null when the player cannot act.
            if (fire != null && (near == null || Vector3.Distance(Flat(fire.transform.position), Flat(player.transform.position)) < Vector3.Distance(Flat(near.transform.position), Flat(player.transform.position))))
            {
                // fireHold accumulates only while E is held on this fire and the player has an
                // extinguisher. Letting go or lacking one resets it to zero, so the time must be
                // held in one go.
                if (Controls.Holding("feu", Act.Interact, fire) && CanExtinguish(player))
                {   // hold E until the extinguishing time is reached
                    fireHold += Time.deltaTime;
                    // On reaching the threshold the counter restarts at zero, so a fire that stays
                    // live needs a full new hold.
                    if (fireHold >= ExtinguishSeconds(player))
                    { fireHold = 0; SendDevice(fire.Device, "extinguish"); }
                }
                else fireHold = 0;
                // Any device hold is released so that holding E on the fire cannot also keep
                // turning a valve.
                near = null;
                Release();
                return;
            }
            else fireHold = 0;
            // With no fire in range, the fire latch is fed null so it forgets the previous fire.
            Controls.Holding("feu", Act.Interact, null); // no fire close enough: reset the latch
            // With no device in reach, E reads the note in hand. Only items with a text key
            // qualify.
            if (near == null && player.CanAct)
            {   // read the carried note, by the same key as the rest
                var held = Held(player);
                if (held != null && held.TextKey != null && Controls.Pressed(Act.Interact)) { Read(held); return; }
            }
            if (near == null || !player.CanAct) { Release(); return; }
            // The press is the frame edge and hold is the continuous state; the latch uses both.
            bool pressNow = Controls.Pressed(Act.Interact), hold = Controls.Held(Act.Interact);
            // Devices that are held rather than pressed.
            if ((near.Type == "lever" && (Voting(near) || near.Get("stuck") > 0))
                || (near.Type == "valve" && near.Get("stuck") > 0)
                || (near.Type == "door" && near.Get("stuck") > 0 && near.Get("open") == 0)
                || near.Type == "leak" || near.Type == "manual_override" || near.Type == "airlock_vent" || near.Type == "breaker")
            {
                // Chosen action: a leak always repairs. Any other stuck device turns if it is a
                // valve, opens if it is a door, and toggles otherwise. An unstuck lever here can
                // only be a voting one, so it votes, and the remaining types send "hold".
                var action = near.Type == "leak" ? "repair" :
                    near.Get("stuck") > 0 ? (near.Type == "valve" ? "turn" : near.Type == "door" ? "open" : "toggle")
                    : (near.Type == "lever" ? "vote" : "hold");
                // One command is sent immediately, then one every HoldPeriod for as long as the
                // latch stays active. When the latch drops, Release sends the single "release".
                if (holdLatch.Update(pressNow, hold, GameSettings.HoldToggle))
                {   // hold E: one command, then one more every half second while the key is held
                    holding = near.Device;
                    holdClock -= Time.deltaTime;
                    if (holdClock <= 0)
                    {
                        // A freezing player strains to keep turning: ticks a quarter slower.
                        bool ice = player.TryGetComponent<PlayerSurvival>(out var s) && s.Cold.Value >= ColdMeter.Slow;
                        // With cold at or above ColdMeter.Slow, the period becomes 0.5 × 1.25 =
                        // 0.625 s, so fewer commands go out per second of holding.
                        holdClock = HoldPeriod * (ice ? 1.25f : 1f);
                        Send(near, action);
                    }
                }
                else Release();
                return;
            }
            // Everything below acts only on the frame E goes down. Holding does not repeat it.
            if (!pressNow) return; // the other devices act on a single press
            switch (near.Type)
            {
                case "door":
                    // With a warned room on either side, E sends "cancel" instead of opening. An
                    // open door closes. Opening a closed door also sends "exit" when it is locked,
                    // and "equalize" when it is not.
                    if (WarnedRoom(near) != null) Send(near, "cancel"); // the warning holds us back before crossing
                    else if (near.Get("open") != 0) Send(near, "close");
                    else { Send(near, "open"); if (near.Get("locked") != 0) Send(near, "exit"); else Send(near, "equalize"); }
                    break;
                case "lever": case "power_zone": Send(near, "toggle"); break;
                case "button": Send(near, "press"); break;
                case "valve": Send(near, "turn"); break;
                case "receptacle":  // we insert the carried battery
                    // The insert is sent only while the receptacle reports nothing present. break
                    // sits after the if, so an occupied receptacle sends nothing.
                    if (near.Get("present") == 0) Send(near, "insert"); break;
                case "container": Send(near, "search"); break;
                case "breach_console": Send(near, "arm"); break;
                // Each press sends "force" with value 4.
                case "gate": Send(near, "force", 4); break; // each E = a powered blow (progress is shared)
                // A document both notifies the device with "read" and opens its text panel.
                case "document": Send(near, "read"); Open(near); break;
                case "dials": case "keypad": case "word_keypad": case "shed_terminal": case "display": Open(near); break;
            }
        }

        /// <summary>
        /// The gauges are drawn whenever the session is ready, even while a window is open.
        /// </summary>
        void OnGUI()
        {
            // Drawn under the same conditions as Update acts: a ready session, no menu or notebook.
            var net = ChapterNet.Instance;
            if (net == null || !net.Ready || Player == null || GameMenu.Visible || ChapterNet.NotebookOpen) return;
            HudSkin.Use();
            OxygenGauge();
            DoseGauge();
            ColdGauge();
            DangerCue();
            // One window at a time, as Update opens them: the paper, else the backpack, else the device panel.
            if (reading != null) Paper(net);
            else if (backpack) Backpack();
            else if (open != null) Panel(net);
        }

        /// <summary>The open device's panel: the code entry, the dials, the document's text or the rooms to reclaim.</summary>
        void Panel(ChapterNet net)
        {
            // Static device data, found by id. Its title, labels and text may be missing, so each
            // use falls back to something else.
            var data = net.Data.Devices.FirstOrDefault(d => d.Id == open.Device);
            // Fixed 520×400 panel centred on screen.
            var r = new Rect(Screen.width / 2f - 260, Screen.height / 2f - 200, 520, 400);
            string status = open.Status();
            // Title falls back from the view title to the data title to the raw device id. A
            // non-empty status is appended after a dash.
            GUI.Box(r, (open.Title ?? data?.Title ?? open.Device) + (string.IsNullOrEmpty(status) ? "" : " — " + status));
            GUILayout.BeginArea(new Rect(r.x + 14, r.y + 30, r.width - 28, r.height - 44));
            readScroll = GUILayout.BeginScrollView(readScroll);
            // The rich-text style is shared with the backpack and created on first use, because
            // GUI.skin is only available inside OnGUI.
            rich ??= new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
            switch (open.Type)
            {
                case "keypad": case "word_keypad":
                    // Typing is capped at six characters, the same limit the gamepad editor uses.
                    entry = GUILayout.TextField(entry, 6);
                    if (wordError != null) GUILayout.Label(wordError);
                    if (GUILayout.Button(Loc.L("Valider"))) SubmitEntry();
                    KeypadPadHelp();
                    break;
                case "dials":
                    var labels = data?.List("labels") ?? new string[0];
                    // Channel count comes from the data and defaults to 3. A dial whose position
                    // has no matching label shows the raw number. Clicking sends "turn" with the
                    // dial index.
                    for (int c = 0; c < (data?.Number("channels", 3) ?? 3); c++)
                    {
                        int at = open.Get("c" + c);
                        if (GUILayout.Button(string.Format(Loc.L("Molette {0} : {1}"), c + 1, at < labels.Length ? labels[at] : at.ToString()))) Send(open, "turn", c);
                    }
                    if (GUILayout.Button(Loc.L("Valider"))) Send(open, "submit");
                    break;
                case "document":
                    GUILayout.Label(net.Text(data?.Text("text")), rich);
                    break;
                case "shed_terminal":
                    var rooms = data?.List("rooms") ?? new string[0];
                    // Each button sends "reclaim" with the room's index in the data list. The
                    // label shows the runtime room name, or the raw id when there is no runtime
                    // room.
                    for (int i = 0; i < rooms.Length; i++)
                        if (GUILayout.Button(string.Format(Loc.L("Reprendre : {0}"), net.Runtime?.Floor.Room(rooms[i])?.Name ?? rooms[i]))) Send(open, "reclaim", i);
                    break;
            }
            GUILayout.EndScrollView();
            // The close button records ClosedFrame like Esc does.
            if (GUILayout.Button(Loc.L("Fermer (Échap)"))) { Close(); ClosedFrame = Time.frameCount; }
            GUILayout.EndArea();
        }

        /// <summary>Is the device part of an airlock that purges by itself?</summary>
        static bool AutoPurge(ChapterNet net, string device) =>
            net.Data.Devices.Any(d => d.Type == "airlock_vent" && AirlockVent.Auto(d)
                && (d.Id == device || d.Text("outer") == device || d.Text("inner") == device));

        /// <summary>A lever that takes a vote (held by several).</summary>
        static bool Voting(DeviceView near)
        {
            // Looks up the device data by id. A null data set or a missing device both return
            // false.
            var data = ChapterNet.Instance?.Data?.Devices.FirstOrDefault(d => d.Id == near.Device);
            return data?.Params.ContainsKey("vote") == true;
        }

        /// <summary>The room on either side of the door that is marked as warned, if any.</summary>
        static string WarnedRoom(DeviceView door)
        {
            var net = ChapterNet.Instance;
            // Between gives the rooms on either side of the door. A room counts as warned when its
            // "salle_" key reads exactly 1, and the first such room is returned, or null.
            var data = net?.Data?.Devices.FirstOrDefault(d => d.Id == door.Device);
            var between = data?.Between();
            return between?.FirstOrDefault(room => net.Get("salle_" + room) == 1);
        }

        /// <summary>The dose bar, and a green wash at the margins once the dose is high.</summary>
        static void DoseGauge()
        {
            var player = Player;
            // Nothing is drawn until the dose is positive.
            if (player == null || !player.TryGetComponent<PlayerSurvival>(out var s) || s.Dose.Value <= 0) return;
            const float w = 320, h = 18;
            float x = Screen.width / 2f - w / 2f;
            // Above 60 the margins flash green, stronger and faster as the dose climbs.
            float level = Mathf.Clamp01(s.Dose.Value / 100f);
            if (level >= 0.6f)
            {
                // Example: dose 80 gives level 0.8 and t 0.5. The pulse then runs at 2.75 rad/s,
                // and the band is 0.17 of the shorter screen side, about 184 px on a 1920×1080
                // screen.
                var t = (level - 0.6f) / 0.4f; // 0 at 60, 1 at 100
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.Lerp(1.5f, 4f, t));
                float sx = Screen.width, sh = Screen.height;
                float band = Mathf.Lerp(0.08f, 0.26f, t) * Mathf.Min(sx, sh);
                // Edge alpha grows from 0.12 to 0.4 with t and is modulated by the pulse to
                // between 70% and 100%.
                GUI.color = new Color(0.55f, 0.6f, 0.15f, Mathf.Lerp(0.12f, 0.4f, t) * (0.7f + 0.3f * pulse));
                GUI.DrawTexture(new Rect(0, 0, sx, band), Texture2D.whiteTexture); // top
                GUI.DrawTexture(new Rect(0, sh - band, sx, band), Texture2D.whiteTexture); // bottom
                // The side strips start below the top band and stop above the bottom band, so the
                // corners are not painted twice.
                GUI.DrawTexture(new Rect(0, band, band, sh - 2 * band), Texture2D.whiteTexture); // left
                GUI.DrawTexture(new Rect(sx - band, band, band, sh - 2 * band), Texture2D.whiteTexture); // right
                GUI.color = new Color(0.8f, 0.85f, 0.35f, Mathf.Lerp(0.05f, 0.22f, t) * pulse);
                GUI.DrawTexture(new Rect(0, 0, sx, sh), Texture2D.whiteTexture); // a fuzzy yellow wash over the view
                GUI.color = Color.white;
            }
            // The bar sits at y 64, below the oxygen gauge.
            var r = new Rect(x, 64, w, h);
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            // The fill turns red-orange at the same 0.6 threshold where the edge wash starts.
            GUI.color = level < 0.6f ? new Color(0.95f, 0.85f, 0.3f) : new Color(1f, 0.35f, 0.2f);
            GUI.DrawTexture(new Rect(r.x + 3, r.y + 3, (r.width - 6) * level, r.height - 6), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x, r.y + h, r.width, 20), string.Format(Loc.L("DOSE {0} / 100 · douche du refuge : remise à zéro"), s.Dose.Value));
        }

        /// <summary>The cold bar, with a pale wash at the margins and a hint of its effect.</summary>
        static void ColdGauge()
        {
            var player = Player;
            // Hidden while cold is zero or below.
            if (player == null || !player.TryGetComponent<PlayerSurvival>(out var cold) || cold.Cold.Value <= 0) return;
            const float w = 320, h = 18;
            float level = Mathf.Clamp01(cold.Cold.Value / 100f);
            if (level > 0.3f)
            {   // the same edge wash style as the dose: stronger at the margins, fuzzy inward
                // The edge wash starts above 0.3. Example: cold 65 gives level 0.65 and (0.65 −
                // 0.3) / 0.7 = 0.5, so alpha is 0.175 and the band is lerp(0.06, 0.2, 0.65) =
                // 0.151 of the shorter side.
                float a = Mathf.Lerp(0f, 0.35f, (level - 0.3f) / 0.7f);
                GUI.color = new Color(0.82f, 0.92f, 1f, a);
                float sx = Screen.width, sh = Screen.height;
                float band = Mathf.Lerp(0.06f, 0.2f, level) * Mathf.Min(sx, sh);
                GUI.DrawTexture(new Rect(0, 0, sx, band), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0, sh - band, sx, band), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0, band, band, sh - 2 * band), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(sx - band, band, band, sh - 2 * band), Texture2D.whiteTexture);
                GUI.color = new Color(0.82f, 0.92f, 1f, a * 0.35f); // a fuzzy wash over the view
                GUI.DrawTexture(new Rect(0, 0, sx, sh), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            var r = new Rect(Screen.width / 2f - w / 2f, 64, w, h);
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            // Three tiers: light blue below 0.5, deeper blue up to full, and near-white at 100 or
            // more. The hint text below follows the same thresholds.
            GUI.color = level < 0.5f ? new Color(0.7f, 0.85f, 1f)
                      : level < 1f ? new Color(0.45f, 0.65f, 1f)
                      : new Color(0.85f, 0.95f, 1f);
            GUI.DrawTexture(new Rect(r.x + 3, r.y + 3, (r.width - 6) * level, r.height - 6), Texture2D.whiteTexture);
            GUI.color = Color.white;
            string hint = level >= 1f ? Loc.L("transi : pas de course, air 25 s") : level >= 0.5f ? Loc.L("engourdi : marche ralentie") : Loc.L("radiateur, refuge, équipier proche : on se réchauffe");
            GUI.Label(new Rect(r.x, r.y + h, r.width, 20), string.Format(Loc.L("FROID {0} / 100 · {1}"), cold.Cold.Value, hint));
        }

        /// <summary>The nearest danger, wherever we stand: its direction and distance.</summary>
        static void DangerCue()
        {
            // Controlled by a setting. With no main camera there is no position or heading to
            // report from.
            if (!GameSettings.DangerDirections) return;
            var cam = Camera.main;
            if (cam == null) return;
            var me = cam.transform.position;
            Vector3 where = default;
            string what = null;
            HazardView best = null;
            // Only live hazards within 12 flat metres qualify, at any height, and the closest one
            // wins.
            float bestDist = 12f;
            foreach (var h in HazardView.All)
            {
                if (h == null || !h.Live) continue;
                float d = Vector3.Distance(new Vector3(me.x, 0, me.z), new Vector3(h.transform.position.x, 0, h.transform.position.z));
                if (d < bestDist) { bestDist = d; best = h; }
            }
            // The nearest sounding siren, on about the same floor.
            const float soundRange = 15f; // a little farther than the hazards' 12 m
            PropView siren = null;
            float sirenDist = soundRange;
            foreach (var p in PropView.Sounding)
            {
                if (p == null) continue;
                float d = Vector3.Distance(new Vector3(me.x, 0, me.z), new Vector3(p.transform.position.x, 0, p.transform.position.z));
                // Sirens reach 15 m but must be within 6 m vertically, so alarms on other floors
                // are ignored.
                if (d < sirenDist && Mathf.Abs(p.transform.position.y - me.y) < 6f) { sirenDist = d; siren = p; }
            }
            // A siren wins only if it is strictly closer than the best hazard. Example: a hazard
            // at 10 m and a siren at 13 m shows the hazard, while a siren at 8 m shows the siren.
            // With neither, nothing is drawn.
            if (siren != null && (best == null || sirenDist < bestDist))
            { what = Loc.L("Sirène d'alarme"); where = siren.transform.position; bestDist = sirenDist; }
            else if (best != null) { what = best.Label; where = best.transform.position; }
            else return;
            // Under 1.5 m a fixed word replaces the direction. Otherwise DangerDirection turns
            // camera yaw and the target position into words.
            string dir = bestDist < 1.5f ? "ici" : DangerDirection.Describe(me.x, me.z, cam.transform.eulerAngles.y, where.x, where.z);
            var rect = new Rect(Screen.width / 2f - 200, Screen.height - 120, 400, 26);
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.75f, 0.3f);
            GUI.Label(new Rect(rect.x + 10, rect.y + 3, rect.width - 20, 20), string.Format(Loc.L("⚠ {0} — {1}, {2:0} m"), what, dir, bestDist));
            GUI.color = Color.white;
        }

        /// <summary>The oxygen of the dive and of a downed player, with the reminder of the dive and revive controls.</summary>
        static void OxygenGauge()
        {
            var player = Player;
            if (player == null || !player.TryGetComponent<PlayerSurvival>(out var air)) return;
            // Air is read against 80 and this ratio is not clamped. Example: air 30 gives 0.375,
            // which draws an orange bar.
            float level = air.Air.Value / 80f;
            // The gauge stays hidden only when air is essentially full and the player is not
            // swimming.
            if (level >= 0.999f && !player.Swimming) return; // shown when not full, or while swimming
            const float w = 320, h = 22;
            var r = new Rect(Screen.width / 2f - w / 2f, 18, w, h);
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = level > 0.5f ? new Color(0.85f, 0.93f, 1f)
                      : level > 0.25f ? new Color(1f, 0.7f, 0.2f) : new Color(1f, 0.3f, 0.25f);
            GUI.DrawTexture(new Rect(r.x + 3, r.y + 3, (r.width - 6) * level, r.height - 6), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // A downed player's label depends on whether a teammate is dragging them; DraggedBy
            // ulong.MaxValue means nobody is. Otherwise swimming shows the dive keys.
            GUI.Label(new Rect(r.x, r.y + h, r.width, 20),
                air.Downed.Value ? (air.DraggedBy.Value != ulong.MaxValue ? Loc.L("À TERRE — un équipier vous tire ; il peut vous réanimer (E maintenu)") : Loc.L("À TERRE — un équipier doit vous réanimer (E maintenu)"))
                : player.Swimming ? "OXYGÈNE · Espace : remonter · Ctrl : plonger" : "OXYGÈNE");
        }

        /// <summary>
        /// Always resets the latch, but sends "release" only when a hold is recorded. If the device
        /// view has gone, no release is sent and the hold is dropped anyway.
        /// </summary>
        void Release()
        {
            holdLatch.Reset();
            if (holding == null) return;
            var view = DeviceView.All.FirstOrDefault(v => v.Device == holding);
            if (view != null) Send(view, "release");
            holding = null;
            holdClock = 0f;
        }

        static NetworkItem Held(NetworkPlayer player)
        {
            // An out-of-range slot, an empty slot (ulong.MaxValue) or an id that is no longer
            // spawned all return null.
            int slot = player.SelectedSlot.Value;
            if (slot < 0 || slot >= player.Inventory.Count) return null;
            ulong id = player.Inventory[slot];
            return id != ulong.MaxValue && Unity.Netcode.NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)
                && obj.TryGetComponent<NetworkItem>(out var item) ? item : null;
        }

        /// <summary>Is the item still carried? (it may have been dropped or taken)</summary>
        static bool Carried(NetworkPlayer player, NetworkItem item)
        {
            // A despawned or destroyed item counts as not carried. Otherwise any inventory slot
            // holding its network id will do, not only the selected one.
            if (item == null || !item.IsSpawned) return false;
            for (int i = 0; i < player.Inventory.Count; i++) if (player.Inventory[i] == item.NetworkObjectId) return true;
            return false;
        }

        /// <summary>Opens a carried paper on screen.</summary>
        void Read(NetworkItem paper)
        {
            // Papers without a text key cannot be opened.
            if (paper == null || paper.TextKey == null) return;
            // Only the backpack flag is cleared here. BlocksInput and the cursor are set right
            // after, so the backpack's own close steps are not needed.
            if (backpack) backpack = false; // the message replaces the backpack on screen
            reading = paper;
            readScroll = Vector2.zero;
            ReadingNow = paper.Id;
            BlocksInput = true;
            SetCursor(true); // the message screen: a free cursor to reach the close button
            // Tells the session which text was read and under which label.
            ChapterNet.Instance?.ReadPaper(paper.TextKey, paper.Label);
            Debug.Log("CHAPTER_PAPER " + paper.Id); // smoke-test marker
        }

        /// <summary>
        /// Public entry to Read, used by a test harness.
        /// </summary>
        public void TestRead(NetworkItem paper) => Read(paper);

        /// <summary>
        /// Clears the reading state and locks the cursor. It does not record ClosedFrame, so
        /// callers that close from input set it themselves.
        /// </summary>
        void StopReading()
        {
            reading = null;
            ReadingNow = null;
            BlocksInput = false;
            SetCursor(false);
        }

        /// <summary>Frees or locks the mouse cursor.</summary>
        static void SetCursor(bool free)
        {
            // A free cursor is also shown; a locked one is hidden.
            Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = free;
        }

        /// <summary>Filled bag slots, in order (the gamepad cursor walks over them).</summary>
        static List<int> Filled(NetworkPlayer player)
        {
            var items = new List<int>();
            for (int slot = 0; slot < player.Inventory.Count; slot++) if (player.Inventory[slot] != ulong.MaxValue) items.Add(slot);
            return items;
        }

        /// <summary>Gamepad in the backpack: stick or d-pad to choose, A in hand, Y to drop, X to read.</summary>
        void BackpackPad(NetworkPlayer player)
        {
            var pad = Gamepad.current;
            if (pad == null) return;
            var items = Filled(player);
            // An empty bag resets the cursor and ignores every button.
            if (items.Count == 0) { padItem = 0; return; }
            float stick = pad.leftStick.ReadValue().y;
            // The stick moves only on crossing ±0.6 since the last frame. Example: going from −0.2
            // to −0.8 steps down one item, and staying at −0.8 does not step again. The d-pad
            // steps on each press.
            int step = (stick < -0.6f && padStick >= -0.6f) || pad.dpad.down.wasPressedThisFrame ? 1
                : (stick > 0.6f && padStick <= 0.6f) || pad.dpad.up.wasPressedThisFrame ? -1 : 0;
            padStick = stick;
            // The cursor is clamped to the filled items, which also brings it back in range if the
            // bag has shrunk since the last frame.
            padItem = Mathf.Clamp(padItem + step, 0, items.Count - 1);
            int slot = items[padItem];
            if (pad.buttonSouth.wasPressedThisFrame) player.SelectRpc(slot);
            // Y selects the slot first because DropRpc acts on the selected item.
            if (pad.buttonNorth.wasPressedThisFrame) { player.SelectRpc(slot); player.DropRpc(false); }
            // X reads only when the slot's item is spawned and has a text key. The slot is
            // selected first, so the paper is also in hand while it is read.
            if (pad.buttonWest.wasPressedThisFrame
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(player.Inventory[slot], out var obj)
                && obj.TryGetComponent<NetworkItem>(out var item) && item.TextKey != null)
            {
                player.SelectRpc(slot);
                Read(item);
            }
        }

        /// <summary>The backpack window: the specialty, then each carried item with its actions.</summary>
        void Backpack()
        {
            var player = Player;
            if (player == null) return;
            var r = new Rect(Screen.width / 2f - 280, Screen.height / 2f - 230, 560, 460);
            // The title shows gamepad hints when a gamepad is connected, and the keyboard close
            // hint otherwise.
            GUI.Box(r, Gamepad.current != null
                ? string.Format(Loc.L("SAC À DOS · {0} places   (stick : choisir · A en main · X lire · Y poser · B fermer)"), CoopRules.Capacity)
                : string.Format(Loc.L("SAC À DOS · {0} places   (B ou Échap : fermer)"), CoopRules.Capacity));
            GUILayout.BeginArea(new Rect(r.x + 14, r.y + 30, r.width - 28, r.height - 44));
            backpackScroll = GUILayout.BeginScrollView(backpackScroll);
            // Specialty tools are listed above the items.
            Specialty(player);
            int count = 0;
            for (int slot = 0; slot < player.Inventory.Count; slot++)
            {
                ulong id = player.Inventory[slot];
                // Empty slots and ids with no spawned NetworkItem are skipped and not counted, so
                // the empty message appears when no item resolves.
                if (id == ulong.MaxValue || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)
                    || !obj.TryGetComponent<NetworkItem>(out var item)) continue;
                count++;
                GUILayout.BeginHorizontal("box");
                // Marks the row under the gamepad cursor by matching this slot's position in the
                // filled list against padItem.
                bool padHere = Gamepad.current != null && Filled(player).IndexOf(slot) == padItem;
                string badge = item.Kind == ItemKind.Badge1 ? ChapterNet.Instance?.MorvanBadge() : null;
                // Two markers: one for the gamepad cursor and one for the selected slot. The badge
                // line is added only for Badge1 items.
                string text = (padHere ? "► " : "") + (player.SelectedSlot.Value == slot ? "▶ " : "   ")
                    + "<b>" + item.Label + "</b>\n" + item.Description + (badge != null ? "\n" + badge : "");
                rich ??= new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
                GUILayout.Label(text, rich, GUILayout.Width(360));
                // Each action selects the slot first, because reading, holding and dropping all
                // work on the selected item.
                if (item.TextKey != null && GUILayout.Button(Loc.L("Lire"), GUILayout.Width(52))) { player.SelectRpc(slot); Read(item); }
                if (GUILayout.Button(Loc.L("En main"), GUILayout.Width(70))) player.SelectRpc(slot);
                if (GUILayout.Button(Loc.L("Poser"), GUILayout.Width(60))) { player.SelectRpc(slot); player.DropRpc(false); }
                GUILayout.EndHorizontal();
            }
            if (count == 0) GUILayout.Label(Loc.L("Vide. Fouillez les meubles (E) et ramassez ce qui traîne : tout peut servir… ou pas."));
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Error from the last word submission, shown under the field. It is cleared by editing, by
        /// a successful submit and by Open.
        /// </summary>
        string wordError;

        /// <summary>The specialty tools unlocked so far: choose which to carry, and their variants.</summary>
        readonly List<SpecialtyTool> pick = new();
        /// <summary>
        /// False until pick is copied from the kit. Update resets it whenever the backpack is
        /// toggled.
        /// </summary>
        bool pickLoaded;

        void Specialty(NetworkPlayer player)
        {
            var net = ChapterNet.Instance;
            // Unlocked tools come as a comma-separated id list. Ids that SpecialtyTools.Of does
            // not recognise are dropped.
            var unlocked = net.ToolsUnlocked.Value.ToString().Split(',')
                .Select(SpecialtyTools.Of).Where(t => t != null).ToList();
            if (unlocked.Count == 0) return; // nothing unlocked yet: nothing to say
            if (!player.TryGetComponent<PlayerKit>(out var kit)) return;
            var kitTools = kit.Kit;
            if (!pickLoaded)
            {   // start from what the kit carries
                pick.Clear(); pick.AddRange(kitTools.Tools);
                pickLoaded = true;
            }
            // Slot count depends on the player count, which is at least 1. The label shows two
            // tools when it is greater than 1.
            int slots = SpecialtyTools.Slots(Mathf.Max(1, net.Get("players")));
            rich ??= new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
            GUILayout.Label(string.Format(Loc.L("<b>SPÉCIALITÉ</b> — {0}, choisis à l'arrivée ou dans un refuge ; "), slots > 1 ? Loc.L("deux outils (seul)") : Loc.L("un outil")) +
                string.Format(Loc.L("{0} : utiliser (Maj : le second). Aucun n'est nécessaire."), Controls.Display(Act.Tool)), rich);
            foreach (var info in unlocked)
            {
                bool chosen = pick.Contains(info.Tool);
                int charges = kitTools.ChargesOf(info.Tool);
                // Carried tools are tagged, with their charge count unless charges are negative.
                string status = kitTools.Has(info.Tool) ? (charges < 0 ? Loc.L("  [porté]") : string.Format(Loc.L("  [porté · {0}]"), charges)) : "";
                bool now = GUILayout.Toggle(chosen, info.Name + status + " — " + info.Effect);
                if (now != chosen)
                {
                    // Ticking past the limit drops the oldest choice. Example with one slot: pick
                    // [A], tick B, which gives [A, B], then A is removed, leaving [B].
                    if (now) { pick.Add(info.Tool); while (pick.Count > slots) pick.RemoveAt(0); }
                    else pick.Remove(info.Tool);
                }
            }
            // Choices reach the kit only through this button. Toggling alone changes nothing for
            // the player.
            if (GUILayout.Button(Loc.L("Équiper"), GUILayout.Width(120))) kit.Choose(pick.ToArray());
            // Unlocked variants, each on its own line beside its base tool.
            var unlockedVariants = net.VariantsUnlocked.Value.ToString().Split(',');
            // Variants are offered only for tools the kit actually carries, and only when their id
            // is in the unlocked list. A missing catalog yields none.
            net.EnsureVariants();
            foreach (var tool in kitTools.Tools)
                foreach (var v in Loadout.Catalog?.Variants.Where(x => x.Tool == tool && unlockedVariants.Contains(x.Id)) ?? Enumerable.Empty<SpecialtyToolVariant>())
                {
                    // Ticking a variant sends its id. Unticking the active one sends an empty id.
                    bool on = kitTools.Variant(tool)?.Id == v.Id;
                    if (GUILayout.Toggle(on, string.Format(Loc.L("Variante : {0} — {1}"), net.Text(v.Name), net.Text(v.Description))) != on)
                        kit.ChooseVariant(tool, on ? "" : v.Id);
                }
            // The kit's message is shown until its expiry time.
            if (kit.Toast != null && Time.time < kit.ToastUntil) GUILayout.Label(kit.Toast);
            GUILayout.Space(10);
        }

        /// <summary>The page of a paper message, open until closed or no longer carried.</summary>
        void Paper(ChapterNet net)
        {
            // The window is at most 620×520 and keeps a 30 px side margin and a 40 px top and
            // bottom margin on small screens.
            float w = Mathf.Min(620, Screen.width - 60), h = Mathf.Min(520, Screen.height - 80);
            var r = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
            GUI.Box(r, reading.Label);
            var area = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 16 };
            string text = net.Text(reading.TextKey);
            const float bottom = 46; // foot bar: the close button only
            const float top = 34; // space under the title bar
            var viewRect = new Rect(r.x + 20, r.y + top, w - 40, h - top - bottom);
            // Height is measured 24 px narrower than the view to leave room for the scrollbar,
            // plus 10 px. The scroll content is never shorter than the view.
            float contentH = area.CalcHeight(new GUIContent(text), viewRect.width - 24) + 10;
            readScroll = GUI.BeginScrollView(viewRect, readScroll, new Rect(0, 0, viewRect.width - 20, Mathf.Max(contentH, viewRect.height)));
            GUI.Label(new Rect(0, 0, viewRect.width - 24, contentH), text, area);
            GUI.EndScrollView();
            // This button closes without recording ClosedFrame, unlike the key paths in Update.
            if (GUI.Button(new Rect(r.x + w / 2 - 120, r.yMax - 40, 240, 28), string.Format(Loc.L("Ranger ({0} / Échap) · noté au carnet (J)"), Controls.Display(Act.Interact))))
                StopReading();
        }

        bool backpack;
        /// <summary>
        /// Fire currently taking the E key, or null.
        /// </summary>
        HazardView fire;
        /// <summary>
        /// Seconds E has been held on that fire, reset whenever the hold breaks.
        /// </summary>
        float fireHold;
        /// <summary>
        /// Static rich-text label style, created lazily inside OnGUI and shared by the panel, the
        /// backpack and the specialty list.
        /// </summary>
        static GUIStyle rich;
        /// <summary>
        /// Gamepad cursor as an index into Filled, not a slot number.
        /// </summary>
        int padItem;
        /// <summary>
        /// Stick y from the previous frame, so BackpackPad steps only on crossing a threshold.
        /// </summary>
        float padStick;

        Vector2 backpackScroll;

        /// <summary>The nearest live fire within reach, on the same floor.</summary>
        static HazardView NearFire(NetworkPlayer player) => HazardView.All
            .Where(h => h != null && h.Kind == "fire" && h.Live && Mathf.Abs(h.transform.position.y - player.transform.position.y) < 2.5f 
                && Vector3.Distance(Flat(h.transform.position), Flat(player.transform.position)) < 2.8f)
            .OrderBy(h => Vector3.Distance(h.transform.position, player.transform.position)).FirstOrDefault();

        /// <summary>
        /// The kit's own extinguisher counts only when it is ready and has no variant fitted.
        /// </summary>
        static bool Portable(NetworkPlayer player) =>
            player.TryGetComponent<PlayerKit>(out var kit) && kit.Kit.Ready(SpecialtyTool.Extinguisher) && kit.Kit.Variant(SpecialtyTool.Extinguisher) == null;

        /// <summary>
        /// An extinguisher item carried as a plain item also allows putting fires out.
        /// </summary>
        static bool CanExtinguish(NetworkPlayer player) => Portable(player) || player.Carries("extincteur");

        /// <summary>How long E must be held before the fire goes out.</summary>
        static float ExtinguishSeconds(NetworkPlayer player) => (float)SpecialtyTools.ExtinguishSeconds(Portable(player));

        /// <summary>
        /// Same path as Send but takes a device id directly, which is needed for fires because they
        /// have no DeviceView.
        /// </summary>
        static void SendDevice(string device, string action, int value = 0)
        {
            var net = ChapterNet.Instance;
            // An unknown device or action makes the call do nothing, silently.
            int deviceIndex = net.DeviceIndex(device);
            if (deviceIndex < 0) return;
            int actionIndex = ChapterNet.ActionIndex(net.Data.Devices[deviceIndex], action);
            if (actionIndex >= 0) Player?.Use(deviceIndex, actionIndex, value);
        }

        /// <summary>
        /// Converts the device id and action name into the indices Player.Use expects. Value
        /// carries the dial index, room index, code or force amount.
        /// </summary>
        static void Send(DeviceView view, string action, int value = 0)
        {
            var net = ChapterNet.Instance;
            // A device missing from the data, or an action the device does not define, means
            // nothing is sent.
            int deviceIndex = net.DeviceIndex(view.Device);
            if (deviceIndex < 0) return;
            int actionIndex = ChapterNet.ActionIndex(net.Data.Devices[deviceIndex], action);
            if (actionIndex >= 0) Player?.Use(deviceIndex, actionIndex, value);
        }

        void Open(DeviceView view)
        {
            // Every open starts with a fresh entry, cursor and error, whatever the previous panel
            // held.
            open = view; entry = ""; entryPosition = 0; wordError = null; padEdited = false;
            BlocksInput = true; // a puzzle open = a closed-out world
            // Documents block input but do not count as a device being open.
            DeviceOpen = view != null && view.Type != "document";
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>Gamepad for the keypad and word-keypad screens. The compact d-pad is enough:
        /// up/down changes a digit or a letter, left/right moves the position, A validates and B erases one character.</summary>
        void KeypadPad()
        {
            var pad = Gamepad.current;
            if (pad == null) return;
            int maxLength = open.Type == "word_keypad" ? 6 : 6;
            // Re-clamped each frame, because typing in the text field can change entry behind the
            // cursor.
            entryPosition = Mathf.Clamp(entryPosition, 0, Mathf.Min(entry.Length, maxLength - 1));
            // X closes the panel, while B stays an erase key.
            if (pad.buttonWest.wasPressedThisFrame) { Close(); ClosedFrame = Time.frameCount; return; }
            if (pad.buttonEast.wasPressedThisFrame)
            {   // B is erase before it is close: Esc from the keyboard handles departure
                if (entry.Length > 0)
                {
                    // Removes the character under the cursor, or the last one when the cursor is
                    // past the end. Example: "123" with the cursor at 3 removes index 2, leaving
                    // "12" with the cursor at 2.
                    int remove = Mathf.Min(entryPosition, entry.Length - 1);
                    entry = entry.Remove(remove, 1);
                    entryPosition = Mathf.Min(remove, entry.Length);
                }
                wordError = null;
                padEdited = true;
                return;
            }
            if (pad.dpad.left.wasPressedThisFrame) { entryPosition = Mathf.Max(0, entryPosition - 1); padEdited = true; }
            // Right can move one past the last character, so a new character can be appended, but
            // never to the seventh position.
            if (pad.dpad.right.wasPressedThisFrame) { entryPosition = Mathf.Min(entryPosition + 1, Mathf.Min(entry.Length, maxLength - 1)); padEdited = true; }

            int delta = (pad.dpad.up.wasPressedThisFrame ? 1 : 0) - (pad.dpad.down.wasPressedThisFrame ? 1 : 0);
            if (delta != 0)
            {
                string alphabet = open.Type == "word_keypad" ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : "0123456789";
                int current = entryPosition < entry.Length ? alphabet.IndexOf(entry[entryPosition]) : -1;
                // Cycles through the alphabet with wrap-around. On an empty position, up starts at
                // the first character and down at the last. Example with digits: "12" with the
                // cursor at 2 and up gives "120", and down on '0' gives '9'.
                int next = current < 0 ? (delta > 0 ? 0 : alphabet.Length - 1) : (current + delta + alphabet.Length) % alphabet.Length;
                string character = alphabet[next].ToString();
                // Replaces the character under the cursor, or appends one at the end.
                entry = entryPosition < entry.Length ? entry.Remove(entryPosition, 1).Insert(entryPosition, character) : entry + character;
                wordError = null;
                padEdited = true;
            }
            if (pad.buttonSouth.wasPressedThisFrame) SubmitEntry();
        }

        /// <summary>
        /// An empty entry submits nothing and keeps the field as it is.
        /// </summary>
        void SubmitEntry()
        {
            if (string.IsNullOrEmpty(entry)) return;
            if (open.Type == "word_keypad")
            {
                // The word is encoded to an int before sending. An ArgumentException from the
                // encoder sets the error text instead.
                try { Send(open, "submit", WordCode.Encode(entry)); wordError = null; }
                catch (ArgumentException) { wordError = Loc.L("De 1 à 6 lettres, sans chiffre ni espace."); }
            }
            else if (int.TryParse(entry, out int code)) Send(open, "submit", code);
            entry = ""; entryPosition = 0;
        }

        /// <summary>The gamepad reminder of the open keypad (nothing without a gamepad).</summary>
        void KeypadPadHelp()
        {
            if (Gamepad.current == null) return;
            int maxLength = open.Type == "word_keypad" ? 6 : 6;
            // Uses the same clamp as KeypadPad, so the drawn cursor matches the edit position.
            int index = Mathf.Clamp(entryPosition, 0, Mathf.Min(entry.Length, maxLength - 1));
            // The character under the cursor is bracketed, or an underscore in brackets when the
            // cursor sits past the end.
            string wordCursor = index < entry.Length ? "[" + entry[index] + "]" : "[_]";
            GUILayout.Label(entry.Substring(0, index) + wordCursor + (index < entry.Length ? entry.Substring(index + 1) : ""));
            GUILayout.Label(Loc.L("Croix ↑/↓ : caractère · ←/→ : position · A : valider · B : effacer · X : fermer"));
        }

        void Close()
        {
            // Only a device panel is closed here; the backpack and any paper are left as they are.
            // Closing locks and hides the cursor.
            if (open == null) return;
            open = null; BlocksInput = false; DeviceOpen = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// Leaves nothing open or held when the component is disabled: the panel is closed, any
        /// device hold is released and any paper is put away.
        /// </summary>
        void OnDisable()
        {
            Close();
            Release();
            if (reading != null) StopReading();
        }
    }
}
