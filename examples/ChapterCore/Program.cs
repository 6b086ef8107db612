// The game's start: does the engine's part and no more. It builds what the scene ChapterCore and the prefabs hold
// (the NetworkManager, the session object, the camera, the chapter, player and item prefabs with the content as the
// inspector's TextAssets), registers the floor scenes, and runs the stand-in's loop. The arguments are the game's own
// (CommandLine reads Environment.GetCommandLineArgs). Typed lines on standard input are the player's hands and eyes:
//   press <Key> · hold <Key>[+<Key>…] <seconds> · click <text>[ #n] · type <text> · set <label> = <value> · mouse <dx> <dy> · screen · state
//   · wait <seconds> · quit (end of input: quit)
// Commands run in order; each lets the loop run a few frames (simulated time), `wait` runs frames for that long.
// SUBMERSION_DATA names the folder for saves and settings (Application.persistentDataPath); default: the user's
// local application data folder, under Submersion.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Submersion;
using Submersion.Model;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

var assets = Path.Combine(AppContext.BaseDirectory, "Assets");
var content = ContentLoader.FindContentDirectory(AppContext.BaseDirectory);
Application.dataPath = assets;
Application.streamingAssetsPath = Path.Combine(assets, "StreamingAssets");
EngineLoop.ResourcesFolder = Path.Combine(assets, "Resources");
Application.persistentDataPath = Environment.GetEnvironmentVariable("SUBMERSION_DATA") is { Length: > 0 } data ? data
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Submersion");
Directory.CreateDirectory(Application.persistentDataPath);
EngineLoop.MaxSpeed = 20;   // Task.Delay waits are real time: at most 20 simulated seconds per real second
EngineLoop.Initialize(typeof(GameBootstrap).Assembly, typeof(Application).Assembly);

// ---- prefabs ----
TextAsset Asset(string file) => File.Exists(Path.Combine(content, file))
    ? new TextAsset(File.ReadAllText(Path.Combine(content, file))) { name = Path.GetFileNameWithoutExtension(file) } : null;
TextAsset[] Assets(string folder, string pattern) => Directory.Exists(Path.Combine(content, folder))
    ? Directory.GetFiles(Path.Combine(content, folder), pattern).OrderBy(f => f, StringComparer.Ordinal).Select(f => Asset(Path.GetRelativePath(content, f))).ToArray()
    : Array.Empty<TextAsset>();

GameObject ItemPrefab(ItemKind kind, string label)
{
    var item = EngineLoop.NewPrefab(label);
    item.AddComponent<NetworkObject>();
    item.AddComponent<Rigidbody>();
    item.AddComponent<BoxCollider>();   // unit box: the item's scale gives its size
    var networkItem = item.AddComponent<NetworkItem>();
    networkItem.Kind = kind; networkItem.Label = label;
    return item;
}

var player = EngineLoop.NewPrefab("Player");
player.layer = 9;
player.AddComponent<NetworkObject>();
player.AddComponent<CharacterController>();
player.AddComponent<NetworkPlayer>();
player.AddComponent<PlayerSurvival>();
player.AddComponent<PlayerKit>();
player.AddComponent<OwnerNetworkTransform>();
var crew = player.AddComponent<CrewAppearance>();
Transform Part(string name, Transform parent) { var part = new GameObject(name); part.transform.SetParent(parent, false); return part.transform; }
crew.VisualRoot = Part("Corps", player.transform);
crew.Suit = new Renderer[] { crew.VisualRoot.gameObject.AddComponent<MeshRenderer>() };
crew.Suit[0].sharedMaterial = new Material((Shader)null) { name = "Combinaison" };   // placeholder art
crew.LeftLeg = Part("Jambe G", crew.VisualRoot); crew.RightLeg = Part("Jambe D", crew.VisualRoot);
crew.LeftArm = Part("Bras G", crew.VisualRoot); crew.RightArm = Part("Bras D", crew.VisualRoot);

var itemPrefabs = new GameObject[(int)ItemKind.Prop + 1];
itemPrefabs[(int)ItemKind.Badge1] = ItemPrefab(ItemKind.Badge1, "Badge 1");
itemPrefabs[(int)ItemKind.Badge2] = ItemPrefab(ItemKind.Badge2, "Badge 2");
itemPrefabs[(int)ItemKind.Badge3] = ItemPrefab(ItemKind.Badge3, "Badge 3");
itemPrefabs[(int)ItemKind.Cell] = ItemPrefab(ItemKind.Cell, "Cellule");
itemPrefabs[(int)ItemKind.Wheel] = ItemPrefab(ItemKind.Wheel, "Volant");

var chapter = EngineLoop.NewPrefab("Chapter");
chapter.AddComponent<NetworkObject>();
var net = chapter.AddComponent<ChapterNet>();
chapter.AddComponent<ChapterFlow>();
chapter.AddComponent<ChapterVideo>();
net.CampaignJson = Asset("campaign.json");
net.TextJson = Asset("text.fr.json");
net.ItemsJson = Asset("items.json");
net.TimelineJson = Asset("timeline.json");
net.InvestigationJson = Asset("investigation.json");
net.ToolVariantsJson = Asset("tool_variants.json");
net.CosmeticsJson = Asset("cosmetics.json");
net.AdvisorJson = Asset("ai.json");
net.ReactionsJson = Asset("reactions.json");
var floors = Assets("floors", "*.json");
net.FloorJson = floors.Where(a => !a.name.Contains('.')).ToArray();
net.PuzzlesJson = floors.Where(a => a.name.EndsWith(".puzzles")).ToArray();
net.SolutionsJson = floors.Where(a => a.name.EndsWith(".solution")).ToArray();
var texts = Assets("texts", "*.json");
net.FloorTexts = texts.Where(a => a.name.EndsWith(".fr")).ToArray();
net.TranslatedTexts = texts.Where(a => !a.name.EndsWith(".fr"))
    .Concat(Directory.GetFiles(content, "text.*.json").Select(f => Asset(Path.GetFileName(f))).Where(a => a.name != "text.fr")).ToArray();
net.FloorItems = Assets("items", "*.json");
net.PropPrefab = ItemPrefab(ItemKind.Prop, "Objet");

// ---- scenes: ChapterCore, and the floors that the content holds ----
EngineLoop.RegisterScene(ChapterFlow.CoreScene, () =>
{
    var networkObject = new GameObject("NetworkManager");
    networkObject.AddComponent<UnityTransport>();
    var network = networkObject.AddComponent<NetworkManager>();
    network.NetworkConfig.PlayerPrefab = player;

    var grade = new GameObject("Global Volume").AddComponent<Volume>();   // the scene's base grade
    grade.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
    grade.sharedProfile.Add<ColorAdjustments>().postExposure.Override(0.3f);

    var camera = new GameObject("Main Camera") { tag = "MainCamera" };
    camera.AddComponent<Camera>();
    camera.AddComponent<AudioListener>();
    camera.AddComponent<ThirdPersonCamera>();

    var sessionObject = new GameObject("Session");
    sessionObject.SetActive(false);   // the fields are set before Awake, as the inspector does
    sessionObject.AddComponent<SessionController>().Network = network;
    var bootstrap = sessionObject.AddComponent<GameBootstrap>();
    bootstrap.Network = network; bootstrap.ChapterPrefab = chapter; bootstrap.ItemPrefabs = itemPrefabs;
    sessionObject.SetActive(true);
});
// A floor scene holds the floor's authored views, placed from its content: a DeviceView per device (a HazardView for fires
// and for hazard zones but the cold and warm ones, which have no view) at its `at`, else a door at its link, else its room's
// centre; a PropView per prop; a WaterView per water room; on a floor chased by frost, a FrostView with a wall patch per room
// that frosts in turn as the floor clock runs. No art.
void FloorViews(string id, TextAsset floorAsset)
{
    var floor = ContentLoader.ParseFloor(floorAsset.text);
    var puzzlesAsset = net.PuzzlesJson.FirstOrDefault(a => a.name == id + ".puzzles");
    var puzzles = puzzlesAsset != null ? ContentLoader.ParsePuzzles(puzzlesAsset.text) : new Submersion.Model.Puzzles.PuzzleData();
    float height = Array.IndexOf(ChapterFlow.FloorContent, id) * ChapterFlow.FloorHeight;
    Vector3 Centre(string room) => floor.Room(room ?? "")?.Rect is { } r ? new Vector3((float)(r[0] + r[2]) / 2, height, (float)(r[1] + r[3]) / 2) : new Vector3(0, height, 0);
    foreach (var device in puzzles.Devices)
    {
        if (device.Type == "hazard_zone" && device.Text("kind") is "cold" or "warm") continue;
        var view = new GameObject(device.Id);
        var link = device.Between() is [var a, var b] ? floor.Links.FirstOrDefault(l => l.Joins(a, b) && l.X != null && l.Z != null) : null;
        view.transform.position = device.At is [var x, var z, ..] ? new Vector3((float)x, height, (float)z)
            : link != null ? new Vector3((float)link.X, height, (float)link.Z) : Centre(device.Room);
        if (device.Type is "hazard_zone" or "fire")
        {
            var hazard = view.AddComponent<HazardView>();
            hazard.Device = device.Id; hazard.Kind = device.Type == "fire" ? "fire" : device.Text("kind");
            continue;
        }
        var shown = view.AddComponent<DeviceView>();
        shown.Device = device.Id; shown.Type = device.Type; shown.Title = device.Title;
    }
    foreach (var prop in puzzles.Props)
    {
        var scripted = new GameObject(prop.Id);
        scripted.SetActive(false);   // the fields are set before Awake, as the inspector does
        scripted.transform.position = prop.At is [var x, var z, ..] ? new Vector3((float)x, height, (float)z) : Centre(prop.Room);
        var shown = scripted.AddComponent<PropView>();
        shown.Kind = prop.Kind; shown.WhileJson = prop.While?.ToString(Newtonsoft.Json.Formatting.None); shown.ValueJson = prop.Value?.ToString(Newtonsoft.Json.Formatting.None);
        scripted.SetActive(true);
    }
    foreach (var room in floor.Rooms.Where(r => r.HasTag("water") && r.Rect != null))
    {
        var pool = new GameObject("Eau " + room.Id);
        pool.transform.position = Centre(room.Id);
        pool.transform.localScale = new Vector3((float)(room.Rect[2] - room.Rect[0]), 0.01f, (float)(room.Rect[3] - room.Rect[1]));
        pool.AddComponent<MeshRenderer>();
        var water = pool.AddComponent<WaterView>();
        water.Room = room.Id; water.Floor = height;
    }
    if (floor.Chase?.Kind == "frost")
    {
        var frost = new GameObject("Givre").AddComponent<FrostView>();
        frost.Floor = id;
        frost.Patches = floor.Rooms.Select(r => { var patch = new GameObject("Givre " + r.Id).AddComponent<MeshRenderer>(); patch.transform.position = Centre(r.Id); patch.sharedMaterial = new Material((Shader)null); return (Renderer)patch; }).ToArray();
        frost.Thresholds = floor.Rooms.Select((r, i) => (float)i / floor.Rooms.Count).ToArray();
    }
}
foreach (var (id, scene) in ChapterFlow.FloorContent.Zip(ChapterFlow.FloorScenes))
    if (net.FloorJson.FirstOrDefault(a => a.name == id) is { } floorAsset) EngineLoop.RegisterScene(scene, () => FloorViews(id, floorAsset));
EngineLoop.OpenScene(ChapterFlow.CoreScene);

// ---- the loop, driven by the typed commands ----
const float Settle = 0.1f;
string line;
while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    string rest = parts.Length > 1 ? parts[1] : "";
    switch (parts[0])
    {
        case "press" when rest.Equals("LeftButton", StringComparison.OrdinalIgnoreCase):   // the mouse's left button
            Mouse.current.leftButton.Set(true); Mouse.current.leftButton.Set(false);
            EngineLoop.Run(Settle);
            break;
        case "press" when Enum.TryParse(rest, true, out Key key):
            Keyboard.current.SetKey(key, true); Keyboard.current.SetKey(key, false);
            EngineLoop.Run(Settle);
            break;
        case "hold" when rest.Split(' ') is [var k, var s] && k.Split('+') is var names
                         && names.All(n => Enum.TryParse(n, true, out Key _))
                         && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds):
            var held = names.Select(n => Enum.Parse<Key>(n, true)).ToArray();   // W+E: keys held together
            foreach (var key in held) Keyboard.current.SetKey(key, true);
            EngineLoop.Run(seconds);
            foreach (var key in held) Keyboard.current.SetKey(key, false);
            EngineLoop.Run(Settle);
            break;
        case "click":
            if (!UIDriver.Click(rest))
            {
                var nth = Regex.Match(rest, @"^(.+) #(\d+)$");   // `click Placer ici #3`: the third of that text
                if (nth.Success) EngineLoop.ClickButton(nth.Groups[1].Value, int.Parse(nth.Groups[2].Value));
                else EngineLoop.ClickButton(rest);   // the next IMGUI button drawn with that text
                EngineLoop.Frame();
                if (EngineLoop.ClickPending) Console.WriteLine("No button \"" + rest + "\".");
            }
            EngineLoop.Run(Settle);
            break;
        case "type":
            if (!UIDriver.Type(rest))
            {
                EngineLoop.TypeText(rest);   // the next IMGUI text field drawn
                EngineLoop.Frame();
                if (EngineLoop.TypePending) Console.WriteLine("No text field.");
            }
            EngineLoop.Run(Settle);
            break;
        case "set" when rest.Split('=', 2) is [var label, var value]:
            if (!UIDriver.Set(label, value)) Console.WriteLine("Nothing to set for \"" + label.Trim() + "\".");
            EngineLoop.Run(Settle);
            break;
        case "mouse" when rest.Split(' ') is [var x, var y] && float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
                          && float.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var dy):
            Mouse.current.delta.Add(new Vector2(dx, dy));
            EngineLoop.Run(Settle);
            break;
        case "state":   // what the game set on the engine: water, frost patches, loose items, sound, display, camera, text sizes, lights, post-processing
            var view = Camera.main;
            var followed = SessionController.Instance != null ? SessionController.Instance.LocalPlayer : null;
            foreach (var pool in UnityEngine.Object.FindObjectsByType<WaterView>(FindObjectsSortMode.None))
                Console.WriteLine(FormattableString.Invariant($"water {pool.Room}: {pool.Level:0.00} m"));
            foreach (var patch in UnityEngine.Object.FindObjectsByType<FrostView>(FindObjectsSortMode.None).SelectMany(f => f.Patches))
                Console.WriteLine("frost " + patch.gameObject.name + (patch.enabled ? ": on" : ": off"));
            foreach (var item in UnityEngine.Object.FindObjectsByType<NetworkItem>(FindObjectsSortMode.None).Where(i => i.Holder.Value == ulong.MaxValue))
                Console.WriteLine(FormattableString.Invariant($"item {item.Label} at {item.transform.position.x:0.#} {item.transform.position.z:0.#} · velocity {item.GetComponent<Rigidbody>().linearVelocity.magnitude:0.#}"));
            Console.WriteLine(FormattableString.Invariant($"listener {AudioListener.volume:0.##} · screen {Screen.width}x{Screen.height} {Screen.fullScreenMode} · vsync {QualitySettings.vSyncCount} · quality {QualitySettings.GetQualityLevel()}"));
            if (view != null)
                Console.WriteLine(FormattableString.Invariant($"camera fov {view.fieldOfView:0.#} · angles {view.transform.eulerAngles.x:0.#} {view.transform.eulerAngles.y:0.#}")
                    + (followed != null ? FormattableString.Invariant($" · {Vector3.Distance(view.transform.position, followed.transform.position):0.##} m from the player at {followed.transform.position.x:0.#} {followed.transform.position.y:0.#} {followed.transform.position.z:0.#}") : ""));
            foreach (var (shown, size) in EngineLoop.GuiSizes)
                Console.WriteLine("text " + size + " px: " + shown);
            foreach (var source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                Console.WriteLine(FormattableString.Invariant($"audio {source.gameObject.name}: {source.volume:0.###}"));
            foreach (var (clip, count) in EngineLoop.OneShots)
                Console.WriteLine("one-shot " + clip + ": " + count);
            foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                Console.WriteLine("light " + light.gameObject.name + (light.enabled ? ": on" : ": off"));
            foreach (var volume in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
                foreach (var part in volume.sharedProfile?.components ?? new())
                    Console.WriteLine("volume " + volume.gameObject.name + " " + part.GetType().Name + (part.active ? "" : " (off)") + ": " + string.Join(", ",
                        part.GetType().GetFields().Select(f => (f.Name, f.GetValue(part))).Where(f => f.Item2 is VolumeParameter<float>)
                            .Select(f => f.Name + FormattableString.Invariant($" {((VolumeParameter<float>)f.Item2).value:0.###}"))));
            break;
        case "screen":
            Console.WriteLine("--- screen ---");
            foreach (var shown in EngineLoop.GuiLines.Concat(UIDriver.Screen())) Console.WriteLine(shown);
            Console.WriteLine("---");
            break;
        case "wait" when float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds):
            EngineLoop.Run(seconds);
            break;
        case "quit":
            Application.Quit();
            break;
        default:
            Console.WriteLine("Unknown command: " + line.Trim() + " (press <Key>, hold <Key> <seconds>, click <text>, type <text>, set <label> = <value>, mouse <dx> <dy>, screen, state, wait <seconds>, quit)");
            break;
    }
}
if (!EngineLoop.QuitRequested) Application.Quit();
return EngineLoop.QuitCode;
