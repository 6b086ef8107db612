/*
 * Checks that the loader, validator, floor runtime, solver replay and save slots behave on the
 * shipped campaign content, not on hand-written snippets. Every test loads its own fresh campaign
 * through Load, so a test that edits the loaded objects cannot affect the others. Tests that need
 * files on disk work in a unique temporary folder and delete it in a finally block, even when an
 * assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;

namespace SubmersionModel.Tests;

/// <summary>The model's jobs on the shipped content.</summary>
public class ContentTests
{
    /// <summary>
    /// Found once per test run by walking up from the test binary folder until a parent holds
    /// 002_Submersion, then asking the loader for the content folder inside it.
    /// </summary>
    static readonly string Dir = ContentLoader.FindContentDirectory(Game(AppContext.BaseDirectory));

    // The content lies in the game's Unity folder, 002_Submersion, beside the tests' checkout root.
    static string Game(string dir) => Directory.Exists(Path.Combine(dir, "002_Submersion"))
        ? Path.Combine(dir, "002_Submersion") : Game(Path.GetDirectoryName(dir.TrimEnd('/', '\\')));

    static Campaign Load() => ContentLoader.FromDirectory(Dir);

    /// <summary>
    /// Seed 3 is the default, so single-seed tests see the same draws on every run.
    /// </summary>
    static FloorRuntime Run(Campaign c, string floor, int seed = 3)
        => new FloorRuntime(c.Floor(floor), c.Puzzles[floor], seed, 1, c.Data.Rules.OpeningFloor);

    [Fact]
    public void LoadsShippedCampaignWithEveryTextItsFloorsUse()
    {
        var c = Load();
        // Floors must come out in exactly this order. There are eight puzzle sets but only seven
        // solutions.
        Assert.Equal(new[] { "N-7", "N-6", "N-5", "N-4", "N-3", "N-2", "N-1", "Surface" }, c.Floors.Select(f => f.Id));
        Assert.Equal(8, c.Puzzles.Count);
        Assert.Equal(7, c.Solutions.Count);
        Assert.Contains("lampe", c.Items.Keys);
        var texts = ContentLoader.LoadTexts(Dir, "en");
        // Gathers every text key the puzzles use: the third element of each "say" action, each
        // device's "text" parameter, and every hint level. Each key must exist in the English
        // table.
        var keys = c.Puzzles.Values.SelectMany(p =>
            p.Rules.SelectMany(r => r.Do).Where(a => (string)a[0] == "say").Select(a => (string)a[2])
             .Concat(p.Devices.Select(d => d.Text("text")).Where(t => t != null))
             .Concat(p.Hints.SelectMany(h => h.Levels)));
        Assert.All(keys, k => Assert.Contains(k, texts.Keys));
    }

    [Fact]
    public void FloorFileWithUnknownKeyIsRefusedNamingIt()
    {
        // The "N" format gives a GUID without hyphens, so parallel runs never share a folder.
        string copy = Path.Combine(Path.GetTempPath(), "submersion-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Only the floors subfolder is created before copying, and relative paths are kept so
            // the copy mirrors the real layout.
            Directory.CreateDirectory(Path.Combine(copy, "floors"));
            foreach (var f in Directory.GetFiles(Dir, "*.json", SearchOption.AllDirectories))
                File.Copy(f, Path.Combine(copy, Path.GetRelativePath(Dir, f)));
            var floor = JObject.Parse(File.ReadAllText(Path.Combine(copy, "floors", "N-6.json")));
            // Adds a key the floor schema does not know. Loading must then fail with a message
            // naming both "étage" and that key.
            floor["sortie"] = "tour";
            File.WriteAllText(Path.Combine(copy, "floors", "N-6.json"), floor.ToString());
            var e = Assert.Throws<ContentException>(() => ContentLoader.FromDirectory(copy));
            Assert.Contains("étage", e.Message);
            Assert.Contains("sortie", e.Message);
        }
        finally { Directory.Delete(copy, true); }
    }

    [Fact]
    public void ValidatorPassesShippedContentAndReportsABrokenCopy()
    {
        Assert.Empty(ContentValidator.Validate(Load()).Errors);

        var broken = Load();
        // Breaks the copy in two ways: a link to a room that does not exist, and a keypad with its
        // required code removed.
        broken.Floor("N-7").Links.Add(new LinkData { A = "poste", B = "soute", X = 12.6, Z = 3 });
        broken.Puzzles["N-7"].Devices.First(d => d.Id == "clavier").Params.Remove("code");
        var errors = ContentValidator.Validate(broken).Errors;
        Assert.Contains(errors, e => e.Contains("[N-7]") && e.Contains("inconnue soute"));
        Assert.Contains(errors, e => e.Contains("clavier") && e.Contains("« code » obligatoire"));
    }

    [Fact]
    public void N7RunsDoorOnRightCodeAndPumpMovesWater()
    {
        var rt = Run(Load(), "N-7");
        rt.Start();
        Assert.Contains(rt.DrainEffects(), e => e.Name == "spawn" && e.Str(0) == "lampe");
        // Reads the drawn code from the engine, so the test holds whatever the seed draws.
        int code = rt.Engine.Get("code_sas");

        // Code plus one is always wrong. It is refused with the echo text, and the door stays
        // shut.
        Assert.Equal(UseResult.Refused, rt.Use("clavier", "submit", code + 1));
        Assert.Contains(rt.DrainEffects(), e => e.ToString() == "say(\"echo\", \"n7.code_faux\")");
        Assert.Equal(0, rt.Engine.Get("porte_puits.open"));
        Assert.Equal(UseResult.Done, rt.Use("clavier", "submit", code));
        Assert.Contains(rt.DrainEffects(), e => e.Str(1) == "n7.porte");
        Assert.Equal(1, rt.Engine.Get("porte_puits.open"));

        int before = rt.WaterOf("cale");
        // Five steps with the door open must let water from the cale reach the sas.
        for (int i = 0; i < 5; i++) rt.Step();
        Assert.True(rt.WaterOf("sas") > 0, "l'eau de la cale passe dans le sas");
        Assert.Equal(UseResult.Done, rt.Use("pompe", "set", 1));
        // Each loop iteration drains the queue, so only effects produced since the last step are
        // searched. The loop stops at end_chapter or after 200 steps.
        for (int i = 0; i < 200 && !rt.DrainEffects().Any(e => e.Name == "end_chapter"); i++) rt.Step();
        Assert.True(rt.WaterOf("cale") <= 20 && rt.WaterOf("cale") < before);
    }

    [Theory]
    [InlineData("N-7")]
    [InlineData("N-6")]
    public void ShippedSolutionReplaysToWon(string floor)
    {
        var c = Load();
        // Each shipped solution must win for seeds 1 to 4. The solver's diagnostic is the failure
        // message.
        foreach (int seed in new[] { 1, 2, 3, 4 })
        {
            var rt = Run(c, floor, seed);
            rt.Start();
            var result = FloorSolver.Replay(rt, c.Solutions[floor]);
            Assert.True(result.Status == ReplayStatus.Won, result.Diagnostic);
        }
    }

    [Fact]
    public void SaveSlotsSaveListLoadAndFallBackToBackup()
    {
        string dir = Path.Combine(Path.GetTempPath(), "submersion-" + Guid.NewGuid().ToString("N"));
        try
        {
            var slots = new SaveSlots(dir);
            var state = CampaignState.New(Load(), 42);
            // Slot 2 is saved at the first floor and then again after Advance. This leaves the
            // second save as the current file and the first behind it as the backup.
            slots.Save(2, state);
            state.Advance(Load());
            slots.Save(2, state);
            // Slots are numbered from 1, so slot 2 is index 1. Only that slot exists.
            Assert.Equal(new[] { false, true, false }, slots.List().Select(s => s.Exists));
            Assert.Equal("N-6", slots.List()[1].Floor);
            Assert.Equal(42, slots.Load(2).Seed);

            // Corrupting the current file makes Load fall back to the backup, which still holds
            // the N-7 state saved before Advance.
            File.WriteAllText(slots.PathOf(2), "{ corrompu");
            Assert.Equal("N-7", slots.Load(2).Floor);
            Assert.Null(slots.Load(1));
        }
        finally { Directory.Delete(dir, true); }
    }
}
