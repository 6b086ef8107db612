using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Submersion.Model;

namespace ChapterCore.Tests;

/// <summary>The jobs of the game's start with the game's own command line, each run as a user runs it.</summary>
public class GameStartTests : GameRun
{
    const string Host = "--mode host --floor N-7 --seed 3 --no-intro";

    // The game's Unity folder, 002_Submersion, above the tests' folder: its content is what the start reads.
    static string Game(string dir) => Directory.Exists(Path.Combine(dir, "002_Submersion"))
        ? Path.Combine(dir, "002_Submersion") : Game(Path.GetDirectoryName(dir.TrimEnd('/', '\\')));

    [Fact]
    public void HostOpensALocalSessionAndStartsFloorN7()
    {
        string output = Play(Host, "wait 1\nscreen\npress Escape\nscreen\nwait 110\n");
        Assert.Contains("CHAPTER_LOGIC N-7", output);
        Assert.Contains("box: N−7", output);
        Assert.Contains("OBJECTIF — N−7 · Salle des pompes", output);
        Assert.Contains("label: Session locale ouverte · 4 places", output);
        // With no progress, ÉCHO gives the code hint's pages one after the other.
        Assert.Contains("CHAPTER_SAY echo : Le code de la porte est noté quelque part dans le sas.", output);
        Assert.Contains("CHAPTER_SAY echo : Lisez la note froissée du sas, puis tapez son code au clavier du poste.", output);
    }

    [Fact]
    public void AutoplayEndsN7WithDebriefSaveAndClimbToN6()
    {
        // The team arrives in N−7's arrival room, the sas, whose plan (Tab) shows the exit; F8 plays the solution; then walk
        // to the foot of the ladder, in the sas, climb it and wait for the ascent to end.
        string output = Play(Host, "wait 1\nstate\npress Tab\nscreen\npress Tab\npress F8\nwait 12\nhold W 5.6\nhold D 0.67\nwait 1\nstate\n"
            + "hold W 6\nwait 8\nscreen\n");
        var n7 = ContentLoader.FromDirectory(ContentLoader.FindContentDirectory(Game(AppContext.BaseDirectory))).Floor("N-7");
        var at = Regex.Matches(output, @"player at (\S+) \S+ (\S+)").Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value }
            .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        string RoomAt(double[] p) => n7.Rooms.FirstOrDefault(r => r.Rect[0] <= p[0] && p[0] <= r.Rect[2] && r.Rect[1] <= p[1] && p[1] <= r.Rect[3])?.Id;
        Assert.Equal(n7.Arrival, RoomAt(at[0]));
        Assert.Equal("sas", RoomAt(at[1]));
        Assert.Contains("label: Sas d'arrivée\n▲ SORTIE", output);
        Assert.Contains("CHAPTER_AUTOPLAY fin N-7 (étage gagné)", output);
        Assert.Contains("box: BILAN — N−7", output);
        Assert.Contains("\"floor\": \"N-6\"", File.ReadAllText(Path.Combine(data, "campagne_1.json")));
        Assert.Contains("CHAPTER_LOGIC N-6", output);
        Assert.Contains("box: N−6", output);
    }

    [Fact]
    public void OnePlayerClimbsTheConduitFromN5AndTheCageFromN4()
    {
        // N-5: walk to the conduit's foot, climb to the grille (W), push it open while climbing (W+E). N-4: at the cage's
        // foot, W+E pushes a crate under each ledge (4 s each) and climbs on.
        string output = Play("--mode host --floor N-5 --seed 3 --no-intro",
            "wait 1\npress F8\nwait 3\nhold A 1.26\nhold W 1.2\nwait 1\nhold W 8\nhold W+E 4.3\nwait 14\n"
            + "press F8\nwait 3\nhold D 1.59\nhold S 1.59\nwait 1\nhold W+E 14\nwait 3\nscreen\n");
        Assert.Contains("CHAPTER_GRID ouverte", output);
        Assert.Contains("CHAPTER_LOGIC N-4", output);
        Assert.Contains("CHAPTER_CAGE caisse poussée au ressaut 1", output);
        Assert.Contains("CHAPTER_LOGIC N-3", output);
        Assert.Contains("box: N−3", output);
    }

    [Fact]
    public void AutoplayOnTheLastFloorPressesThePublishingTerminalEndsTheCampaignWithItsChallengesAndRunsTheFinale()
    {
        // F8 presses the hall's terminal, then takes the team to the street: the campaign's end earns its challenges
        // (no delegation to the AIs), shown in the debrief and kept in the profile; the finale plays and nothing climbs on.
        string output = Play("--mode host --floor Surface --seed 3 --no-intro", "wait 1\npress F8\nwait 1\nscreen\nwait 22\nscreen\nwait 40\nscreen\n");
        Assert.Contains("CHAPTER_AUTOPLAY épilogue Surface", output);
        Assert.Contains("box: Le poste de publication reste muet : vous n'avez rien à envoyer.", output);
        Assert.Contains("box: BILAN — Surface · La rue", output);
        Assert.Matches(@"\nDÉFIS : [^|\n]*Aucune délégation aux IA de toute la campagne\n", output);
        Assert.Contains("\"no_delegation\"", File.ReadAllText(Path.Combine(data, "profil.json")));
        Assert.Contains("CHAPTER_END ", output);
        Assert.Contains("label: FIN — ", output);
        Assert.Contains("\"floor\": \"Surface\"", File.ReadAllText(Path.Combine(data, "campagne_1.json")));
        Assert.Single(Regex.Matches(output, "CHAPTER_LOGIC "));
    }

    [Theory]
    [InlineData("--mode client --address 127.0.0.1", "label: Personne ne répond à cette adresse.")]
    [InlineData("--mode internet-host", "label: Le mode En ligne n'est pas encore activé dans cette version.")]
    public void ASessionThatCannotStartSaysWhy(string arguments, string shown)
    {
        string output = Play(arguments, "wait 20\nscreen\n");
        Assert.Contains(shown, output);
    }
}
