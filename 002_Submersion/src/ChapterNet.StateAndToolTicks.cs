using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Submersion.Model;
using Submersion.Model.Puzzles;

namespace Submersion
{
    public sealed partial class ChapterNet : NetworkBehaviour
    {
        public TextAsset[] FloorJson = Array.Empty<TextAsset>(), PuzzlesJson = Array.Empty<TextAsset>(),
            SolutionsJson = Array.Empty<TextAsset>(), FloorTexts = Array.Empty<TextAsset>();
        public TextAsset[] TranslatedTexts = Array.Empty<TextAsset>();
        public TextAsset[] FloorItems = Array.Empty<TextAsset>();
        /// <summary>
        /// Returns the text of the first non-null asset with that name, or null when none matches.
        /// </summary>
        internal static string AssetText(TextAsset[] list, string name) => list.FirstOrDefault(t => t != null && t.name == name)?.text;
        public readonly NetworkVariable<bool> NgPlusOn = new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> AltForms = new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly HashSet<(ulong, string)> insideZones = new();
        public readonly NetworkList<int> Vars = new();
        public readonly NetworkVariable<int> Seed = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> TwistSlot = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> FloorIndex = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> EventSerial = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> Completed = new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> Failure = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private int[] sent = Array.Empty<int>();
        private readonly Dictionary<(ulong, string), (string Action, int Value, double Start, double Ping, bool Credited)> advisorHolds = new();
        private readonly Dictionary<(ulong, string), (double Start, double Ping, bool Credited)> voteHolds = new();
        private readonly PlayerTally tally = new();
        public readonly NetworkVariable<byte> FailureMode = new(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly Dictionary<int, byte[][]> relayParts = new();
        public readonly NetworkVariable<double> CountdownUntil = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> CountdownBy = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<FixedString128Bytes> ToolsUnlocked = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // Radiateur : Vector4(x, y, z, instant de fin).
        public readonly NetworkList<Vector4> Heaters = new(), Beacons = new();
        public readonly NetworkVariable<FixedString128Bytes> VariantsUnlocked = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public static bool FreeChapter = CommandLine.Has("--free");
        public static readonly WorkshopStart Workshop = ReadWorkshop();
        public static Difficulty NewDifficulty = ParseDifficulty();
        private static readonly string[] Good = { ".ok", ".opened", ".inserted", ".searched", ".fixed", ".armed", ".charged", ".unlocked", ".pressed", ".read", ".overridden", ".forced", ".delegated" };
        private static readonly string[] Bad = { ".refused", ".ko", ".blocked" };
        public static int NotebookClosedFrame { get; private set; } = -1;
        private static readonly string[] NotebookTabs = { "Archives", "Chronique", "Bilan", "Privé", "Chronologie", "Enquête", "Documents" };
        /// <summary>
        /// Heater index in Heaters mapped to the wearer's client id.
        /// </summary>
        private readonly Dictionary<int, ulong> wornHeaters = new();
        /// <summary>
        /// Device id, holding client and end time in server seconds.
        /// </summary>
        private readonly List<(string, ulong, double)> remoteHolds = new();
        /// <summary>
        /// Heating seconds accumulated per heater index.
        /// </summary>
        private readonly Dictionary<int, double> thaw = new();
        private void TickTools()
        {
            if (runtime == null) return;
            double now = NetworkManager.ServerTime.Time;
            // Seconds per tick, for example 0.02 at 50 ticks. A tick rate of zero or below is
            // clamped to 1 to avoid dividing by zero.
            double dt = 1.0 / Mathf.Max(1, runtime.Engine.TickRate);
            // Iterate backwards because RemoveHeater shifts every later index down by one, and a
            // forward loop would skip the heater that moves into slot i.
            for (int i = Heaters.Count - 1; i >= 0; i--)
            {
                var h = Heaters[i];
                if (h.w <= now) { RemoveHeater(i); continue; }
                if (wornHeaters.TryGetValue(i, out var wearer) && NetworkManager.ConnectedClients.TryGetValue(wearer, out var cl) &&
                    cl.PlayerObject != null)
                {
                    var to = cl.PlayerObject.transform.position;
                    // Write only on movement, since each assignment to a NetworkList entry is sent
                    // to clients.
                    if (new Vector3(h.x, h.y, h.z) != to) { h = new Vector4(to.x, to.y, to.z, h.w); Heaters[i] = h; }
                }
                foreach (var ice in Data.Props.Where(p => p.Kind == "ice" && p.At != null))
                {
                    // la glace qui dégèle : rayon de 2,5 m autour d'elle
                    if (new Vector2(h.x - (float)ice.At[0], h.z - (float)ice.At[1]).magnitude > 2.5f) continue;
                    if (!Expr.True(ice.While, Get)) continue;
                    // The counter belongs to the heater, not to the ice. Each ice in range whose
                    // While holds adds dt on the same tick, so two such ice props reach 20 s in 10
                    // s.
                    thaw[i] = (thaw.TryGetValue(i, out var t) ? t : 0) + dt;
                    if (thaw[i] >= SpecialtyTools.HeaterThawSeconds) // vingt secondes de chauffe
                    {
                        // Only a While of the form ["=", name, integer] is flipped. 0 becomes 1
                        // and any other value becomes 0, so the condition goes false and this ice
                        // stops counting. Any other shape only resets the counter.
                        if (ice.While is JArray fondu && fondu.Count == 3 && (string)fondu[0] == "=" &&
                            fondu[1].Type == JTokenType.String && fondu[2].Type == JTokenType.Integer)
                        {
                            string var = Expr.VarName((string)fondu[1]);
                            runtime.Engine.Set(var, (int)fondu[2] == 0 ? 1 : 0);
                            Debug.Log($"CHAPTER_THAW {ice.Id} ({var}) @{FloorSeconds}s");
                        }
                        // The counter resets even when no variable was set, so a non-matching ice
                        // restarts its 20 s instead of firing every tick.
                        thaw[i] = 0;
                    }
                }
            }
            for (int i = remoteHolds.Count - 1; i >= 0; i--)
            {
                var (device, who, end) = remoteHolds[i];
                var d = Data.Devices.FirstOrDefault(x => x.Id == device);
                // A hold is dropped once its device no longer exists, its end time has passed, or
                // the device's door reads open.
                if (d == null || now > end || runtime.Engine.Get(d.Text("door") + ".open") != 0) { remoteHolds.RemoveAt(i); continue; }
                runtime.Use(device, "hold", 0, who.ToString()); Publish();
            }
            // L'eau revient au refuge : un refill par joueur et par pièce taguée "refuge".
            foreach (var kit in Kits())
            {
                var o = kit.GetComponent<NetworkPlayer>();
                string inRoom = runtime.RoomAt(o.transform.position.x, o.transform.position.z);
                // HashSet.Add returns false for a player and room pair already seen, so each
                // player gets at most one refill per shelter room.
                if (inRoom != null && runtime.Floor.HasTag(inRoom, "refuge") && refilled.Add((kit.OwnerClientId, inRoom)))
                    kit.ServerRefill();
            }
        }
        /// <summary>
        /// wornHeaters and thaw are keyed by position in Heaters, so after RemoveAt every key above
        /// i must move down by one to stay on the same heater. For example, removing 1 from [0, 1,
        /// 2] turns key 2 into key 1.
        /// </summary>
        private void RemoveHeater(int i)
        {
            Heaters.RemoveAt(i); thaw.Remove(i);
            var above = wornHeaters.Where(kv => kv.Key > i).OrderBy(kv => kv.Key).ToList();
            wornHeaters.Remove(i);
            foreach (var kv in above) { wornHeaters.Remove(kv.Key); wornHeaters[kv.Key - 1] = kv.Value; }
            var thawAbove = thaw.Where(kv => kv.Key > i).OrderBy(kv => kv.Key).ToList();
            foreach (var kv in thawAbove) { thaw.Remove(kv.Key); thaw[kv.Key - 1] = kv.Value; }
        }
        private readonly HashSet<(ulong, string)> refilled = new();
        /// <summary>Le masque à cartouche : de l'air en plus en danger, si le kit le permet. True si la cartouche a servi.</summary>
        private bool MaskFor(NetworkPlayer p, PlayerSurvival survival, bool danger)
        {
            var kit = p.GetComponent<PlayerKit>();
            if (kit == null || !danger || survival.Model.Downed) return false;
            int before = survival.Model.Air;
            int after = SpecialtyTools.MaskRefill(before, SurvivalState.MaxAir, true, kit.Kit);
            // An unchanged air value means the kit had nothing to give, so nothing is synced or
            // announced.
            if (after == before) return false;
            kit.ServerSync();
            survival.Model.Air = after;
            kit.Tell("Masque à cartouche : +20 s d'air.");
            Debug.Log($"CHAPTER_TOOL_USE masque @{FloorSeconds}s {runtime?.Floor.Id}");
            return true;
        }
        /// <summary>L'extincteur nuage : prolonge le délai avant que le foyer ne reprenne.</summary>
        private void CloudHold(string fire, PlayerKit kit)
        {
            var v = kit?.Kit.Variant(SpecialtyTool.Extinguisher);
            if (v == null || !v.BlocksSpread) return;
            // Seconds converted to ticks, for example 60 s at 30 ticks gives 1800.
            int ticks = Mathf.RoundToInt((float)v.Seconds * runtime.Engine.TickRate);
            // Only a rekindle timer that is already running is extended, and Max means it is never
            // shortened.
            if (runtime.Engine.Get(fire + ".rekindle") > 0)
                runtime.Engine.Set(fire + ".rekindle", Mathf.Max(runtime.Engine.Get(fire + ".rekindle"), ticks));
            kit.Tell(Loc.L("Nuage extincteur : le foyer ne reprend pas avant 60 s."));
        }
        private readonly List<string> unlockedNow = new();
        private string notebookText = "";
        private readonly List<(string, string, string, string)> frieze = new();
        private readonly List<string> unplaced = new();
        private readonly List<string> restorable = new();
        private readonly RestoreBudget restoreBudget = new();
        private readonly List<string> replayable = new();
        private readonly List<string> whispers = new();
        private readonly List<string> whisperKeys = new();
        private readonly Dictionary<string, Texture2D> thumbnails = new();
        internal int TestMask(NetworkPlayer p) { var s = p.GetComponent<PlayerSurvival>(); s.Model.Air = 15; MaskFor(p, s, true); s.Publish(); return s.Model.Air; }
        /// <summary>
        /// The fourth component is the end time, set 40 s after now.
        /// </summary>
        internal void TestHeater(Vector3 at) => Heaters.Add(new Vector4(at.x, at.y, at.z, (float)(NetworkManager.ServerTime.Time + SpecialtyTools.HeaterSeconds)));
    }
}
