/*
 * Runs a chapter's floors as a server-driven state machine whose state (Floor, Phase, timings,
 * grille, crates, chase front) is replicated to every peer through network variables. The server
 * loads the floor scene additively, records which clients finished scene synchronization, and in
 * Update moves Phase from Loading to Ready, then to Preloading once the floor is done and able
 * players stand at the ladder foot, then to Ascending when the next scene is loaded, and to
 * Unloading once the climb is over. Scene requests are queued as flags, issued from the next
 * Update, and answered through SceneEvent. During the ascent each peer moves its own avatar up the
 * shaft in DriveLocalPlayer, with cage and conduit passages adding extra rules. LateUpdate turns
 * the floor's chase data into a rising front height that every peer renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Submersion.Model;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Submersion
{
    /// <summary>
    /// Drives the chapter as one networked state machine. The current floor's scene is loaded additively on
    /// the server. Once the floor is done and the team has gathered at its ladder, the next floor is
    /// preloaded and the players climb the shaft (ladder, cage or conduit) while a chase front may rise from
    /// below. The finished floor is unloaded once every player is synchronized.
    /// </summary>
    public sealed class ChapterFlow : NetworkBehaviour
    {
        /// <summary>
        /// Failed is entered when a scene load or unload does not start or a client times out;
        /// HostJumpTo may start again from it.
        /// </summary>
        public enum Stage  { Loading, Ready, Preloading, Ascending, Unloading, Failed }
        public const string CoreScene = "ChapterCore";

        /// <summary>Floors in climbing order; each has a scene named <c>Chapter</c> + its id without dashes.</summary>
        public static readonly string[] FloorContent = { "N-7", "N-6", "N-5", "N-4", "N-3", "N-2", "N-1", "Surface" };

        /// <summary>
        /// Built in the same order as FloorContent so an index works in both arrays, e.g. "N-7"
        /// becomes "ChapterN7" and "Surface" becomes "ChapterSurface".
        /// </summary>
        public static readonly string[] FloorScenes = FloorContent.Select(id => "Chapter" + id.Replace("-", "")).ToArray();

        /// <summary>Whether the floor's scene is included in the current build.</summary>
        public static bool Playable(int index)
        {
            // Bounds are checked first so the array is never indexed out of range;
            // CanStreamedLevelBeLoaded then tells whether that scene exists in the build.
            return index >= 0 && index < FloorScenes.Length && Application.CanStreamedLevelBeLoaded(FloorScenes[index]);
        }

        public static int LastPlayable
        {
            // Counts playable floors one after another from index 0 and stops at the first gap, so
            // with floor 3 missing the result is 2 even if later floors exist; it is 0 even when
            // floor 0 itself is not playable.
            get { int last = 0; while (Playable(last + 1)) last++; return last; }
        }

        public static bool MenuRequested;
        /// <summary>
        /// While true and before Launch, a floor that finishes loading waits in the lobby instead
        /// of starting its logic; Launch clears it.
        /// </summary>
        public static bool HoldForLobby;

        /// <summary>
        /// Server: leaves the lobby. If the first floor is already loaded, plays the intro or starts the floor.
        /// </summary>
        public void Launch()
        {
            // Server only, and only once: the launched flag makes later calls do nothing.
            if (!IsServer || launched) return;
            launched = true; HoldForLobby = false;
            // If the first floor has not loaded yet there is nothing to start here; the scene
            // event sees InLobby as false (launched is set) and calls LoadLogic itself.
            if (!waitingLaunch) return;
            waitingLaunch = false;
            if (IntroWanted)
            {
                // The intro window is written in server time so every peer can play it in step;
                // Update polls IntroEnd and only then starts the floor logic and workshop
                // teleport.
                double now = NetworkManager.ServerTime.Time;
                IntroStart.Value = now;
                IntroEnd.Value = now + 49.6f;
                introPending = true;
            }
            else { LoadLogic(); WorkshopTeleport(); }
        }

        /// <summary>The intro runs on a fresh chapter's first floor only (not on resumed, free or weekly runs).</summary>
        bool IntroWanted
        {
            get
            {
                return Floor.Value == 0 && !ChapterNet.ResumeRequested && !ChapterNet.FreeChapter
                    && ChapterNet.Weekly == null && !CommandLine.Has("--no-intro");
            }
        }

        /// <summary>Server: end the intro shortly.</summary>
        public void SkipIntro()
        {
            if (IsServer && introPending)
            {
                // Math.Min makes a skip only ever shorten the intro: with 30 s left the end moves
                // to now plus 4.2 s, with 2 s left it stays unchanged.
                IntroEnd.Value = Math.Min(IntroEnd.Value, NetworkManager.ServerTime.Time + 4.2);
            }
        }

        /// <summary>
        /// Set when the floor finished loading while InLobby was true; Launch consumes it to start
        /// the floor.
        /// </summary>
        private bool waitingLaunch;
        private bool launched;
        /// <summary>
        /// Server-side flag polled in Update until server time reaches IntroEnd.
        /// </summary>
        private bool introPending;

        /// <summary>True while the chapter waits in the lobby for its launch.</summary>
        public bool InLobby { get { return HoldForLobby && !launched; } }

        /// <summary>Bit mask of the cage ledges at whose foot a crate has been pushed during this ascent.</summary>
        public readonly NetworkVariable<int> CageBoxes = new NetworkVariable<int>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Ledge whose crate the local player is pushing, and how long Interact has been held on
        /// it; switching ledge restarts the count.
        /// </summary>
        int boxLedge = -1;
        float boxHold;
        /// <summary>
        /// Cached list of players, refreshed at most every half second by CageStep instead of
        /// searching the scene each frame.
        /// </summary>
        NetworkPlayer[] mates = new NetworkPlayer[0];
        float matesAt;
        /// <summary>
        /// The built cage geometry plus the floor and crate mask it was built for, so CageVisuals
        /// rebuilds only when one of them changes.
        /// </summary>
        Transform cageVisual;
        int cageVisualFloor = -1;
        int cageVisualBoxes = -1;

        /// <summary>The help the local player offers in the cage (boost at a ledge's foot, hand from above).</summary>
        public static CrewGesture CageAid { get; private set; }
        /// <summary>The cage prompt for the local player, or null.</summary>
        public static string CageHint { get; private set; }

        static bool Boxed(int boxes, int ledge)
        {
            // Shift binds tighter than &, so this tests bit ledge of the mask: boxes 5 (binary
            // 101) gives true for ledges 0 and 2 and false for ledge 1.
            return (boxes & 1 << ledge) != 0;
        }

        /// <summary>
        /// Takes the height the normal climb proposes (next) and returns the height allowed in the
        /// cage; heights are compared relative to baseY, the ladder foot, because
        /// CageLedges.Bottoms gives offsets from the shaft base. It also sets CageHint and CageAid
        /// for the local player and, after 4 s of pushing, asks the server to place a crate.
        /// </summary>
        float CageStep(NetworkPlayer player, int floor, float baseY, float cur, float next, bool up, float speed)
        {
            CageHint = null;
            double[] ledges = CageLedges.Bottoms(FloorHeight);
            double from = cur - baseY, to = next - baseY;
            // Helping means the local player holds Interact on the "cage" key (or the test-climb
            // flag is set) while able to act; it both offers a gesture and pushes crates.
            bool helping = player.CanAct && (player.TestClimb || Controls.Holding("cage", Act.Interact, this));
            int boxes = CageBoxes.Value;
            // The offered gesture follows where the helper stands relative to a ledge.
            for (int i = 0; i < ledges.Length && helping; i++)
            {
                // The first ledge that matches decides the gesture, so a player at one ledge's
                // foot offers a boost even if also above a lower ledge.
                if (CageLedges.AtFoot(from, ledges, i)) { CageAid = CrewGesture.Boost; break; }
                if (CageLedges.Above(from, ledges, i)) { CageAid = CrewGesture.Hand; break; }
            }
            // Picks the lowest ledge without a crate whose foot the player stands at; ledges that
            // already have a crate are never pushed again.
            int pushAt = -1;
            for (int i = 0; i < ledges.Length; i++)
                if (!Boxed(boxes, i) && CageLedges.AtFoot(from, ledges, i)) { pushAt = i; break; }
            if (pushAt >= 0 && helping)
            {
                if (boxLedge != pushAt) { boxLedge = pushAt; boxHold = 0; }
                boxHold += Time.deltaTime;
                // Progress is the hold time over 4 s, clamped: 2 s held shows 50 %.
                CageHint = string.Format(Loc.L("CAISSE : poussez-la au pied du ressaut ({0} %)"), Mathf.RoundToInt(Mathf.Clamp01(boxHold / 4f) * 100));
                // The count restarts after sending; the server checks the request and the crate
                // appears once CageBoxes changes.
                if (boxHold >= 4f) { boxHold = 0; PushCageBoxRpc(pushAt); }
            }
            else boxHold = 0;

            // A ledge blocks when it has no crate and the move would cross it: its bottom is below
            // the target height and the climber is under bottom + 2.2. With a ledge at 3.0, moving
            // from 2.9 to 3.05 is blocked, while from 5.3 the ledge is already passed.
            int blocked = -1;
            for (int i = 0; i < ledges.Length; i++)
                if (!Boxed(boxes, i) && to > ledges[i] && from < ledges[i] + 2.2) { blocked = i; break; }
            // Climbing down or crossing no blocking ledge keeps the proposed height untouched.
            if (blocked < 0 || !up) return next;

            if (Time.unscaledTime >= matesAt)
            {
                // unscaledTime keeps the refresh going even when time scale changes.
                matesAt = Time.unscaledTime + .5f;
                mates = FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None);
            }
            Vector3 ladder = LadderAt(floor);
            bool boosted = false, pulled = false;
            foreach (var mate in mates)
            {
                if (mate == null || mate == player || !mate.IsSpawned || !mate.CanAct) continue;
                Vector3 at = mate.transform.position;
                // Only mates within 1.6 m of the shaft axis can help.
                if (new Vector2(at.x - ladder.x, at.z - ladder.z).magnitude > 1.6f) continue;
                double height = at.y - baseY;
                var gesture = (CrewGesture)mate.Gesture.Value;
                // A boost counts only from a mate standing at the blocked ledge's foot, a hand
                // only from a mate above it.
                boosted |= gesture == CrewGesture.Boost && CageLedges.AtFoot(height, ledges, blocked);
                pulled |= gesture == CrewGesture.Hand && CageLedges.Above(height, ledges, blocked);
            }
            // A rate of zero or less means nothing lets the climber up the ledge this frame.
            double rate = CageLedges.Speed(false, boosted, pulled, helping, Passages.Speed("cage"));
            if (rate <= 0)
            {
                // The crate prompt, if already set above, is kept instead of the general ledge
                // help text.
                if (CageHint == null) CageHint = Loc.L("RESSAUT : courte échelle (un équipier au pied, E), main tendue (un équipier au-dessus, E) ou caisse (E 4 s au pied).");
                // Holds the climber at the ledge bottom without ever pulling them down: cur 2.8,
                // next 3.1, ledge 3.0 gives 3.0; if cur is already 3.05 the Max keeps 3.05.
                return Mathf.Max(cur, Mathf.Min(next, baseY + (float)ledges[blocked]));
            }
            // speed already carries the chase and dragging factors; dividing by the passage's base
            // speed keeps those slow-downs on the aided rate, e.g. 0.6 while dragging.
            float scale = speed / (float)Passages.Speed("cage");
            CageHint = boosted ? Loc.L("RESSAUT : courte échelle…") : Loc.L("RESSAUT : main tendue…");
            // Integrates from cur, so the aided rate replaces the normal climb step rather than
            // adding to it.
            return cur + (float)rate * scale * Time.deltaTime;
        }

        /// <summary>Standing at the cage's foot, the local player may hold E to offer a boost.</summary>
        void CageGround()
        {
            // Runs every frame on each peer while the local player is not climbing, so a player on
            // the ground can offer a boost to one already in the cage.
            CageHint = null;
            // Null when there is no network manager or the local client has no player object yet.
            NetworkPlayer local = NetworkManager != null ? NetworkManager.LocalClient?.PlayerObject?.GetComponent<NetworkPlayer>() : null;
            if (!(IsSpawned && Phase.Value == Stage.Ascending && Passage(Floor.Value) == "cage") || local == null || !local.CanAct)
            {
                // Outside a cage ascent, or with no able local player, no gesture is offered and
                // the "cage-sol" hold is polled with a null owner.
                CageAid = CrewGesture.None;
                Controls.Holding("cage-sol", Act.Interact, null);
                return;
            }
            Vector3 at = local.transform.position, ladder = LadderAt(Floor.Value);
            // At the foot means within 1.6 m of the shaft axis and less than 1 m above the ladder
            // base height.
            bool atFoot = new Vector2(at.x - ladder.x, at.z - ladder.z).magnitude < 1.6f && at.y - ladder.y < 1f;
            CageAid = Controls.Holding("cage-sol", Act.Interact, atFoot ? this : null) ? CrewGesture.Boost : CrewGesture.None;
        }

        [Rpc(SendTo.Server)]
        void PushCageBoxRpc(int ledge)
        {
            // Server checks: only during an ascent, only ledges 0 to 7 so the bit fits the mask,
            // and a ledge already holding a crate is ignored, so repeated requests do nothing.
            if (Phase.Value != Stage.Ascending || ledge < 0 || ledge > 7 || Boxed(CageBoxes.Value, ledge)) return;
            // Setting the bit replicates to every peer; their CageVisuals see the new mask and
            // rebuild, and CageStep stops treating that ledge as blocking.
            CageBoxes.Value |= 1 << ledge;
            Debug.Log("CHAPTER_CAGE caisse poussée au ressaut " + ledge);
        }

        /// <summary>Builds the cage's ledges and crates around the shaft while a cage ascent runs.</summary>
        void CageVisuals()
        {
            // Runs on every peer each frame; outside a cage ascent it only removes any geometry
            // left from a previous one.
            if (!IsSpawned || Phase.Value != Stage.Ascending || Passage(Floor.Value) != "cage")
            {
                if (cageVisual != null) { Destroy(cageVisual.gameObject); cageVisual = null; cageVisualFloor = -1; }
                return;
            }
            // Nothing to do while the built geometry still matches the floor and crate mask.
            if (cageVisual != null && cageVisualFloor == Floor.Value && cageVisualBoxes == CageBoxes.Value) return;
            if (cageVisual != null) Destroy(cageVisual.gameObject);
            cageVisualFloor = Floor.Value;
            cageVisualBoxes = CageBoxes.Value;
            cageVisual = new GameObject("Cage d'ascenseur (ressauts)").transform;
            Vector3 ladder = LadderAt(Floor.Value);
            double[] ledges = CageLedges.Bottoms(FloorHeight);
            // Fresh materials are created on each rebuild using the URP Lit shader.
            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            var wall = new Material(lit) { color = new Color(.32f, .34f, .36f) };
            var crate = new Material(lit) { color = new Color(.45f, .33f, .2f) };
            // ClimbSpeed is used here as the height of each ledge's wall face.
            float step = ClimbSpeed;
            for (int i = 0; i < ledges.Length; i++)
            {
                // Each ledge gets a wall face of height step, a lip on top of it, and a crate that
                // stands against the wall when pushed or 1.3 m to the side when not.
                float bottom = ladder.y + (float)ledges[i];
                Block("Ressaut " + (i + 1), new Vector3(ladder.x, bottom + step / 2, ladder.z + .45f), new Vector3(1.6f, step, .12f), wall);
                Block("Rebord " + (i + 1), new Vector3(ladder.x, bottom + step, ladder.z + .3f), new Vector3(1.6f, .12f, .5f), wall);
                // The crate stands on the shaft floor for the first ledge and on top of the
                // previous ledge otherwise: ledges at 3 and 6 with step 2.2 put the second crate
                // on 5.2, its centre at 5.6.
                float ground = i == 0 ? ladder.y : ladder.y + (float)ledges[i - 1] + step;
                Vector3 spot = Boxed(CageBoxes.Value, i) ? new Vector3(ladder.x, ground + .4f, ladder.z + .1f) : new Vector3(ladder.x + 1.3f, ground + .4f, ladder.z);
                Block("Caisse " + (i + 1), spot, new Vector3(.8f, .8f, .8f), crate);
            }

            // Local helper that parents each block under cageVisual; colliders are removed so the
            // blocks are only visual.
            void Block(string name, Vector3 position, Vector3 size, Material material)
            {
                GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                box.name = name;
                Destroy(box.GetComponent<Collider>());
                box.transform.SetParent(cageVisual, false);
                box.transform.position = position;
                box.transform.localScale = size;
                box.GetComponent<Renderer>().sharedMaterial = material;
            }
        }

        /// <summary>
        /// Set in Awake; the static helpers reach floor plans through it, and without it Plan
        /// returns null so positions fall back to the room-less defaults.
        /// </summary>
        public static ChapterFlow Instance { get; private set; }
        /// <summary>
        /// Server times bounding the intro, or -1 when none is scheduled.
        /// </summary>
        public readonly NetworkVariable<double> IntroStart = new NetworkVariable<double>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        public readonly NetworkVariable<double> IntroEnd = new NetworkVariable<double>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Index into FloorContent and FloorScenes.
        /// </summary>
        public readonly NetworkVariable<int> Floor = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<Stage> Phase = new NetworkVariable<Stage>(Stage.Loading, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server time when the ascent began; it paces automated climbers, the chase front and the
        /// end-of-climb head start.
        /// </summary>
        public readonly NetworkVariable<double> AscentStart = new NetworkVariable<double>(0.0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> GridOpen = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>Height of the chase front in the shaft, or -1 when there is none.</summary>
        public readonly NetworkVariable<float> Front = new NetworkVariable<float>(-1f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Client ids that have finished scene synchronization; Update does nothing until every
        /// player's owner is in this set.
        /// </summary>
        readonly HashSet<ulong> synchronized = new HashSet<ulong>();
        readonly FrostGrip frostGrip = new FrostGrip();
        /// <summary>
        /// Floor the team is being pulled back to, or -1 when no jump is pending.
        /// </summary>
        int jumpTarget = -1;
        /// <summary>
        /// Seed passed to the floor logic on every load; chosen once at spawn.
        /// </summary>
        int seed;
        /// <summary>Floor to start on (single-floor testing).</summary>
        public static int StartFloor;

        /// <summary>True while the local player's avatar is driven by the chapter (loading, intro, climb)
        /// rather than by its own movement.</summary>
        public bool DriveLocalPlayer(NetworkPlayer player)
        {
            // Returning true means the chapter moved the avatar this frame and the player's own
            // movement should not run.
            if (!IsSpawned) return false;
            // During scene changes the avatar is held in place by the chapter.
            if (Phase.Value == Stage.Loading || Phase.Value == Stage.Preloading || Phase.Value == Stage.Unloading) return true;
            // The intro owns the avatar while it plays.
            if (ChapterIntro.Playing) return true;

            // top is the height of the next floor: floor 2 gives 24 m.
            int floor = Floor.Value; float top = (floor + 1) * FloorHeight;
            Vector3 ladder = LadderAt(floor), foot = LadderBaseAt(floor);
            // Once not ascending, or already at the next floor, the chapter lets go and the
            // climbing flag is cleared.
            if (Phase.Value != Stage.Ascending || player.transform.position.y >= top - 0.01f)
            {
                climbing = false; return false;
            }
            // Automated players are carried from the foot to the arrival over the ascent time.
            if (player.AutomatedInput)
            {
                // Progress runs from 0 to 1 over AscentSeconds; 6 s in gives 0.5, halfway from the
                // foot to the arrival slot. The start offset spreads slots 0 to 3 at -0.9, -0.3,
                // 0.3 and 0.9 m along x.
                float progress = Mathf.Clamp01((float)(NetworkManager.ServerTime.Time - AscentStart.Value) / AscentSeconds);
                Vector3 start = foot + new Vector3(player.OwnerClientId % 4 * .6f - .9f, 0, 0);
                player.ChapterMoveLocal(Vector3.Lerp(start, Arrival(floor + 1, (int)(player.OwnerClientId % 4)), progress));
                return true;
            }
            bool climb = (player.TestClimb || Controls.Held(Act.Forward)) && player.CanAct, down = Controls.Held(Act.Back) && player.CanAct;
            Vector3 at = player.transform.position;
            // A climb starts only with Forward held within 1.1 m of the ladder axis; once
            // climbing, the player keeps being driven without needing to stay seized.
            bool seized = new Vector2(at.x - ladder.x, at.z - ladder.z).magnitude < 1.1f;
            if (!climbing && !(seized && climb)) return false;

            climbing = true;
            // The chase (if this floor has one) rises from below; its effects apply while underneath it.
            bool below = Front.Value >= 0 && at.y < Front.Value;
            // Climb speed is the passage's speed times the chase factor while below the front,
            // times 0.6 while dragging.
            float step = (float)Passages.Speed(Passage(floor)) * (float)ChaseEffects.ClimbFactor(Chase(floor)?.Kind, below) * (player.Dragging ? .6f : 1f);
            // Max with the foot height stops a climber going below the shaft floor.
            float updated = Mathf.Max(foot.y, at.y + ((climb ? step : 0) - (down ? step : 0)) * Time.deltaTime);
            // Ice patches make a climber slip down.
            bool icy = ChaseEffects.Slippery(Chase(floor)?.Kind, below);
            // FrostGrip reports when a slip happens; the drop of SlipDrop is still bounded by the
            // foot.
            if (frostGrip.Update(Time.deltaTime, icy, climb || down))
            {
                updated = Mathf.Max(foot.y, updated - SlipDrop);
                Debug.Log($"CHAPTER_FROST glissade : {at.y:0.0} m → {updated:0.0} m");
            }
            // Cleared every frame so only CageStep can offer a gesture during the climb.
            CageAid = CrewGesture.None;
            if (Passage(floor) == "cage")
            {
                updated = CageStep(player, floor, ladder.y, at.y, updated, climb, step);
            }
            else Controls.Holding("cage", Act.Interact, null);
            // In a conduit with the grille closed, climbers are capped GridGap below the top: on
            // floor 0 that is 6.8 m.
            if (Passage(floor) == "conduit" && !GridOpen.Value && updated > top - GridGap)
            {
                // Under the closed grille: stop there and hold to push it open.
                updated = top - GridGap;
                bool pushing = (player.TestClimb || Controls.Holding("grille", Act.Interact, this)) && player.CanAct;
                // Letting go resets the hold; after GridSeconds held the server is asked to open
                // it, and GridOpen replicates so every climber can pass.
                gridHold = pushing ? gridHold + Time.deltaTime : 0;
                if (gridHold >= GridSeconds) { gridHold = 0; OpenGridRpc(); }
                AtGrid = true;
            }
            else { AtGrid = false; Controls.Holding("grille", Act.Interact, null); }
            // Within 0.3 m of the top the climber is placed on their arrival slot on the next
            // floor.
            if (updated >= top - 0.3f)
            {
                climbing = false; AtGrid = false;
                player.ChapterMoveLocal(Arrival(floor + 1, (int)(player.OwnerClientId % 4)));
                return true;
            }
            if (updated <= foot.y + .01f && down) { climbing = false; return false; }   // back at the bottom
            // The horizontal position is locked to the ladder axis while climbing.
            player.ChapterMoveLocal(new Vector3(ladder.x, updated, ladder.z));
            return true;
        }

        /// <summary>
        /// Local-only climbing flag; Update skips CageGround while it is set.
        /// </summary>
        bool climbing;
        float gridHold;
        /// <summary>True while held under the conduit's closed grille.</summary>
        public static bool AtGrid { get; private set; }
        /// <summary>How long E has been held on the grille, as a fraction of the time needed.</summary>
        public float GridProgress { get { return gridHold / GridSeconds; } }
        [Rpc(SendTo.Server)]
        void OpenGridRpc()
        {
            // Ignored outside an ascent or when already open, so repeated requests do nothing.
            if (Phase.Value != Stage.Ascending || GridOpen.Value) return;
            GridOpen.Value = true; Debug.Log("CHAPTER_GRID ouverte");
        }
        public const float AscentSeconds = 12f; public const float FloorHeight = 8f;
        /// <summary>
        /// SlipDrop also serves as the gathering radius around the ladder foot in Update.
        /// </summary>
        public const float GridSeconds = 3f, GridGap = 1.2f, SlipDrop = 2.5f, ClimbSpeed = 2.2f;
        public const float FrontDelay = 10f, FrontSeconds = 15f;
        public static Vector3 Ladder { get { return LadderAt(0); } }
        public static Vector3 LadderBase { get { return LadderBaseAt(0); } }

        /// <summary>A floor's ladder: fixed on the first floor, otherwise the centre of the room of the
        /// floor's first exit.</summary>
        public static Vector3 LadderAt(int floor)
        {
            // Above floor 0 the ladder sits at the centre of the room of the plan's first exit at
            // height floor × 8; a missing plan or room gives (0, y, 0).
            if (floor > 0) { var plan = Plan(floor); var hole = plan?.Exits.FirstOrDefault(); return Centre(plan, hole?.Room, floor * FloorHeight); }
            return new Vector3(5, 0, 9.35f);
        }

        internal static FloorData Plan(int floor)
        {
            ChapterNet net;
            // Needs Instance with a ChapterNet component and an index within FloorContent;
            // otherwise null.
            return floor >= 0 && floor < FloorContent.Length && Instance != null && Instance.TryGetComponent(out net)
                ? net.FloorPlan(FloorContent[floor]) : null;
        }

        /// <summary>Where the team gathers before climbing: 1.5 m in front of the ladder, fixed on the first floor.</summary>
        public static Vector3 LadderBaseAt(int floor)
        {
            // Above floor 0 the foot is 1.5 m toward -z from the ladder and 0.1 m up.
            return floor > 0 ? LadderAt(floor) + new Vector3(0, .1f, -1.5f) : new Vector3(5, .1f, 7.5f);
        }

        /// <summary>Per-player spawn on the current floor, or on the next one during the ascent.</summary>
        public static Vector3 SpawnPosition(int slot)
        {
            // During the ascent and unloading, spawns go to the next floor, where the team is
            // heading.
            if (Instance != null) return Arrival(Instance.Floor.Value + (Instance.Phase.Value == Stage.Ascending || Instance.Phase.Value == Stage.Unloading ? 1 : 0), slot);
            return Arrival(0, slot);
        }

        /// <summary>Per-player arrival point on a floor (up to four slots in a 2×2 grid).</summary>
        public static Vector3 Arrival(int floor, int slot)
        {
            // Slots form a 2×2 grid: slot % 2 picks the column and slot / 2 (integer) the row, so
            // slot 3 is 1.5 m over in both x and z. Floors 0 and 1 use fixed corners.
            if (floor == 0) return new Vector3(2 + slot % 2 * 1.5f, .1f, -17.7f + slot / 2 * 1.5f);
            if (floor == 1) return new Vector3(7 + slot % 2 * 1.5f, 8 + .1f, 13 + slot / 2 * 1.5f);
            var plan = Plan(floor);
            // Later floors centre the grid on the plan's arrival room by shifting it 0.75 m back
            // on both axes.
            return Centre(plan, plan?.Arrival, floor * FloorHeight + .1f) + new Vector3(slot % 2 * 1.5f - .75f, 0, slot / 2 * 1.5f - .75f);
        }
        static Vector3 Centre(FloorData plan, string room, float y)
        {
            var rect = plan?.Room(room ?? "")?.Rect;
            // The room rectangle's x centre is the mean of elements 0 and 2, its z centre the mean
            // of 1 and 3; a missing room gives the origin at height y.
            return rect != null ? new Vector3((float)(rect[0] + rect[2]) / 2, y, (float)(rect[1] + rect[3]) / 2) : new Vector3(0, y, 0);
        }

        public static ChaseData Chase(int floor)
        {
            return Plan(floor)?.Chase;
        }

        public static string Passage(int floor)
        {
            var plan = Plan(floor);
            // The passage kind of the plan's first exit; null when there is no plan or no exit.
            return plan == null ? null : plan.Exits.FirstOrDefault()?.Passage;
        }

        /// <summary>Host skips the current floor's challenge (testing).</summary>
        public bool Skipped { get; private set; }
        /// <summary>
        /// Server only; the flag is cleared whenever the team moves to another floor.
        /// </summary>
        public void SkipFloor() { if (IsServer) { Skipped = true; Debug.Log($"CHAPTER_SKIP étage {Floor.Value + 1}"); } }

        bool FloorDone
        {
            // Done when skipped or when ChapterNet reports the floor completed; false without
            // ChapterNet.
            get { if (Skipped) return true; var net = GetComponent<ChapterNet>(); return net != null && net.Completed.Value; }
        }

        /// <summary>
        /// Adds the audio and intro components when the object lacks them, and publishes this as
        /// Instance.
        /// </summary>
        void Awake() { Instance = this; if (GetComponent<ChapterAudio>() == null) gameObject.AddComponent<ChapterAudio>(); if (GetComponent<ChapterIntro>() == null) gameObject.AddComponent<ChapterIntro>(); }

        public override void OnNetworkSpawn()
        {
            // Only the server listens to scene events and disconnects and chooses the starting
            // floor.
            if (!IsServer) return;
            NetworkManager.SceneManager.OnSceneEvent += SceneEvent;
            NetworkManager.OnClientDisconnectCallback += Disconnected;
            NetworkManager.SceneManager.SetClientSynchronizationMode(LoadSceneMode.Additive);
            synchronized.Add(0);   // the host's client isn't included in server scene events
            // Uses --seed when it parses; otherwise the hash cast to uint modulo 9999 gives 0 to
            // 9998, so the seed lands in 1 to 9999.
            int seedArg; seed = int.TryParse(CommandLine.Value("--seed"), out seedArg) ? seedArg : 1 + (int)((uint)Guid.NewGuid().GetHashCode() % 9999);
            // --floor must match a FloorContent id exactly; index 0 or no match (-1) falls through
            // to the clamped StartFloor.
            int skipTo = Array.IndexOf(FloorContent, CommandLine.Value("--floor"));
            if (skipTo > 0 && Playable(skipTo)) StartFloor = skipTo;
            Floor.Value = skipTo > 0 && Playable(skipTo) ? skipTo : Mathf.Clamp(StartFloor, 0, LastPlayable);
            // The scene load is issued from the next Update, not here.
            loadPending = true;
        }

        /// <summary>
        /// A client that leaves must synchronize again if it rejoins.
        /// </summary>
        void Disconnected(ulong id) { synchronized.Remove(id); }

        public override void OnNetworkDespawn()
        {
            // Removes the handlers added in OnNetworkSpawn.
            if (IsServer && NetworkManager.SceneManager != null)
            {
                NetworkManager.SceneManager.OnSceneEvent -= SceneEvent;
                NetworkManager.OnClientDisconnectCallback -= Disconnected;
            }
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void SceneEvent(SceneEvent evt)
        {
            // Late joiners are counted once their initial synchronization completes.
            if (evt.SceneEventType == SceneEventType.SynchronizeComplete) synchronized.Add(evt.ClientId);
            if (evt.SceneEventType == SceneEventType.LoadEventCompleted)
            {
                // Any client timing out on a load fails the chapter.
                if (evt.ClientsThatTimedOut.Count > 0) { Phase.Value = Stage.Failed; return; }
                foreach (var id in evt.ClientsThatCompleted) synchronized.Add(id);
                // The current floor's scene has finished loading: move to Ready and put each
                // player on their slot.
                if (Phase.Value == Stage.Loading && evt.SceneName == FloorScenes[Floor.Value])
                {
                    Phase.Value = Stage.Ready;
                    foreach (var player in Players()) player.ChapterTeleport(Arrival(Floor.Value, (int)(player.OwnerClientId % 4)));
                    if (InLobby) waitingLaunch = true;   // the floor starts once the chapter is launched
                    else LoadLogic();
                    WorkshopTeleport();
                }
                else if (Phase.Value == Stage.Preloading && evt.SceneName == FloorScenes[Floor.Value + 1])
                {
                    // The ascent starts once the next floor is loaded everywhere; the grille and
                    // crate mask are reset before the phase changes.
                    AscentStart.Value = NetworkManager.ServerTime.Time;
                    GridOpen.Value = false; CageBoxes.Value = 0;
                    Phase.Value = Stage.Ascending;
                }
            }
            else if (evt.SceneEventType == SceneEventType.UnloadEventCompleted && Phase.Value == Stage.Unloading)
            {
                if (evt.ClientsThatTimedOut.Count > 0) { Phase.Value = Stage.Failed; return; }
                // A pending jump loads the target floor from scratch, going back through Loading.
                if (jumpTarget >= 0) { Floor.Value = jumpTarget; jumpTarget = -1; Skipped = false; Phase.Value = Stage.Loading; loadPending = true; return; }
                // Otherwise the next floor's scene was already loaded during Preloading, so it
                // becomes current and its logic starts at once.
                Floor.Value++; Phase.Value = Stage.Ready; Skipped = false; LoadLogic();
            }
        }
        /// <summary>
        /// Scene requests queued for Update, which issues one per frame.
        /// </summary>
        bool loadPending, unloadPending;

        /// <summary>On the server: pull the whole team back to an earlier floor.</summary>
        public void HostJumpTo(int floor)
        {
            // Only earlier, playable floors, and only from Ready or Failed.
            if (!IsServer || floor < 0 || floor >= Floor.Value || !Playable(floor)) return;
            if (Phase.Value != Stage.Ready && Phase.Value != Stage.Failed) return;
            // The current floor is unloaded first; SceneEvent then loads jumpTarget.
            jumpTarget = floor; Phase.Value = Stage.Unloading; unloadPending = true;
            Debug.Log($"CHAPTER_JUMP {FloorContent[Floor.Value]} → {FloorContent[floor]}");
        }
        void LoadLogic()
        {
            var net = GetComponent<ChapterNet>();
            // The player count passed in is at least 1.
            if (net != null && Floor.Value < FloorContent.Length) net.HostLoad(FloorContent[Floor.Value], seed, Mathf.Max(1, Players().Length));
        }

        /// <summary>Moves each player to the workshop spot of its slot, when the floor has one.</summary>
        void WorkshopTeleport()
        {
            ChapterNet net; if (!TryGetComponent(out net)) return;
            // Players are moved only for slots where WorkshopSpot returns a spot.
            foreach (var player in Players()) { Vector3 spot; if (net.WorkshopSpot((int)(player.OwnerClientId % 4), out spot)) player.ChapterTeleport(spot); }
        }

        NetworkPlayer[] Players()
        {
            // Clients that do not have a player object yet are left out.
            return NetworkManager.ConnectedClients.Values.Where(c => c.PlayerObject != null).Select(c => c.PlayerObject.GetComponent<NetworkPlayer>()).ToArray();
        }

        void Update()
        {
            // Cage geometry and the ground boost run on every peer; everything after the spawn
            // check is server-only.
            CageVisuals();
            if (!climbing) CageGround();
            if (!IsSpawned || !IsServer) return;
            if (introPending && NetworkManager.ServerTime.Time >= IntroEnd.Value)
            {
                introPending = false; IntroStart.Value = -1; IntroEnd.Value = -1;
                // When the intro ends, the floor logic starts and players go to their workshop
                // spots.
                LoadLogic(); WorkshopTeleport();
            }
            // While preloading, the next floor's scene is loaded, otherwise the current one;
            // returning afterwards leaves the other checks for a later frame, and a request that
            // does not start fails the chapter.
            if (loadPending) { loadPending = false; int next = Phase.Value == Stage.Preloading ? Floor.Value + 1 : Floor.Value; if (NetworkManager.SceneManager.LoadScene(FloorScenes[next], LoadSceneMode.Additive) != SceneEventProgressStatus.Started) Phase.Value = Stage.Failed; return; }
            // Unloads the current floor's scene; the floor index only changes when the unload
            // completes.
            if (unloadPending) { unloadPending = false; if (NetworkManager.SceneManager.UnloadScene(SceneManager.GetSceneByName(FloorScenes[Floor.Value])) != SceneEventProgressStatus.Started) Phase.Value = Stage.Failed; return; }

            var players = Players();
            // Progress waits while any connected client lacks a player object or has not finished
            // synchronizing.
            if (players.Length == 0 || players.Length != NetworkManager.ConnectedClients.Count || players.Any(p => !synchronized.Contains(p.OwnerClientId))) return;

            bool hasNext = Playable(Floor.Value + 1);
            // Host-only, testing: skip this floor's challenge.
            if (IsServer && hasNext && (Keyboard.current?.f9Key.wasPressedThisFrame ?? false)) SkipFloor();

            Vector3 foot = LadderBaseAt(Floor.Value);
            // Floor done and every able player gathered at the foot of the ladder → preload the next floor.
            if (Phase.Value == Stage.Ready && hasNext && FloorDone)
            {
                bool alive = players.Any(p => p.CanAct);
                // Every able player must be within 2.5 m of the foot; if nobody can act the team
                // never counts as gathered.
                bool gathered = alive && players.Where(p => p.CanAct).All(p => Vector3.Distance(p.transform.position, foot) < SlipDrop);
                if (gathered) { Phase.Value = Stage.Preloading; loadPending = true; }
            }

            // Ascent time over and every able player on top: bring the others along and unload the finished floor.
            float top = (Floor.Value + 1) * FloorHeight;
            if (Phase.Value == Stage.Ascending)
            {
                // The ascent lasts at least AscentSeconds plus 1 s, so automated players, who
                // arrive at 12 s, are on top first.
                bool headStart = NetworkManager.ServerTime.Time >= AscentStart.Value + AscentSeconds + 1d;
                // With no able player, All is true on the empty set, so only the head start is
                // waited for.
                bool arrived = players.Where(p => p.CanAct).All(p => p.transform.position.y > top - .2f);
                if (headStart && arrived)
                {
                    // Players who cannot act are brought to their arrival slots before unloading.
                    foreach (var player in players.Where(p => !p.CanAct)) player.ChapterTeleport(Arrival(Floor.Value + 1, (int)(player.OwnerClientId % 4)));
                    Phase.Value = Stage.Unloading; unloadPending = true;
                }
            }
        }

        void LateUpdate()
        {
            if (!IsSpawned) return;
            if (IsServer)
            {
                var chase = Chase(Floor.Value);
                // Front height is the floor base plus elapsed time after the chase delay times its
                // speed, capped at one floor: floor 2, speed 0.5, 6 s gives 16 + 3 = 19 m. Outside
                // an ascent it is -1.
                float elapsed = chase != null ? (float)(NetworkManager.ServerTime.Time - AscentStart.Value - chase.Delay) : -1;
                Front.Value = chase != null && Phase.Value == Stage.Ascending && elapsed > 0 ? Floor.Value * FloorHeight + Mathf.Min(FloorHeight, elapsed * (float)chase.Speed) : -1;
            }
            // The front view is created lazily on every peer and receives the two materials.
            if (frontView == null) { frontView = new GameObject("Front de poursuite").AddComponent<FrontView>(); frontView.Mote = FrontMote; frontView.Spark = FrontSpark; }
            DarkenUnderFront();
            Vector3 ladder = LadderAt(Floor.Value);
            // A chase without a kind is shown as water; null hides the view when there is no
            // front.
            frontView.Show(Front.Value >= 0 ? Chase(Floor.Value)?.Kind ?? "water" : null, ladder, Floor.Value * FloorHeight, Front.Value);
        }

        /// <summary>While a dark chase rises, switch off this floor's lights below the front near the shaft;
        /// restore them once it is gone.</summary>
        List<Light> darkened;
        void DarkenUnderFront()
        {
            // With no dark front, every light switched off earlier is switched back on and the
            // list is dropped.
            if (Front.Value < 0 || Chase(Floor.Value)?.Kind != "dark")
            {
                if (darkened != null) { foreach (var item in darkened) if (item != null) item.enabled = true; darkened = null; }
                return;
            }
            if (darkened == null) darkened = new List<Light>();
            Vector3 ladder = LadderAt(Floor.Value);
            // Lights already switched off fail the enabled check, so none is added twice;
            // directional lights, lights named "Lampe frontale" and lights under a player are left
            // on.
            foreach (var light in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (light.enabled && light.type != LightType.Directional && light.name != "Lampe frontale" && light.GetComponentInParent<NetworkPlayer>() == null)
                {
                    Vector3 at = light.transform.position;
                    // Only lights below the front and within 8 m of the shaft axis are switched
                    // off.
                    if (at.y < Front.Value && new Vector2(at.x - ladder.x, at.z - ladder.z).magnitude < 8f) { light.enabled = false; darkened.Add(light); }
                }
        }

        /// <summary>True while the player's head is below the water line on this floor's ladder.</summary>
        public bool UnderFront(Vector3 feet)
        {
            if (Front.Value < 0 || Chase(Floor.Value)?.Suffocates != true) return false;
            Vector3 ladder = LadderAt(Floor.Value);
            // Within 3 m of the shaft axis, with feet plus head height below the front.
            return new Vector2(feet.x - ladder.x, feet.z - ladder.z).magnitude < 3 && feet.y + NetworkPlayer.HeadHeight < Front.Value;
        }

        /// <summary>True while the player's whole body is inside the spill cloud on the ladder.</summary>
        public bool UnderContamination(Vector3 feet)
        {
            if (Front.Value < 0 || Chase(Floor.Value)?.Kind != "contamination") return false;
            Vector3 ladder = LadderAt(Floor.Value);
            // Within 3 m of the shaft axis with the feet below the front.
            return new Vector2(feet.x - ladder.x, feet.z - ladder.z).magnitude < 3 && feet.y < Front.Value;
        }

        /// <summary>The floor name and, when relevant, what the team has to do next.</summary>
        void OnGUI()
        {
            HudSkin.Use();
            if (!IsSpawned || GameMenu.Visible || ChapterIntro.Playing) return;
            string hint = null;
            // Climb and gathering hints appear only when a next floor exists.
            if (Playable(Floor.Value + 1))
            {
                if (Phase.Value == Stage.Ascending)
                {
                    if (Floor.Value == 0) hint = Loc.L("MONTÉE : grimpez à l'échelle (W), l'eau monte dans le puits !");
                    else if (AtGrid) hint = string.Format(Loc.L("GRILLE DU CONDUIT : maintenez E pour la pousser ({0} %)"), Mathf.RoundToInt(GridProgress * 100));
                    else if (CageHint != null) hint = CageHint;
                    else if (Passage(Floor.Value) == "cage") hint = Loc.L("MONTÉE : cage d'ascenseur (W) ; deux ressauts : courte échelle, main tendue ou caisse (E).");
                    else if (Passage(Floor.Value) == "conduit") hint = Loc.L("MONTÉE : rampez dans le conduit (W) ; une grille ferme le haut.");
                    else hint = Loc.L("MONTÉE : grimpez à l'échelle (W).");
                }
                else if (FloorDone)
                {
                    hint = Floor.Value == 0
                        ? Loc.L("Étage gagné : rassemblez l'équipe au pied de l'échelle, dans le sas.")
                        : Loc.L("Étage gagné : rassemblez l'équipe au pied de l'échelle, dans la salle de sortie.");
                }
            }
            // The id's hyphen is shown as a minus sign.
            string title = FloorContent[Floor.Value].Replace("-", "−");
            // The box widens and grows a second line when there is a hint.
            GUI.Box(new Rect(16, 16, hint == null ? 220 : 520, hint == null ? 34 : 60), hint == null ? title : title + "\n" + hint);
        }

        FrontView frontView;
        /// <summary>
        /// Handed to the FrontView when LateUpdate creates it.
        /// </summary>
        public Material FrontMote, FrontSpark;
    }
}
