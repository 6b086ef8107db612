namespace ChapterCore.Tests;

/// <summary>The chase fronts that rise up the passage while the crew climbs out: water (N−6), smoke (N−5), contamination (N−3),
/// gas (N−2) and the dark (N−1), played by their keys from the game's start. Each floor is won by F8; the lone player then
/// walks to the foot of the way out (which starts the ascent) and stays there as the front rises past him.</summary>
public class ChaseFrontsTests : GameRun
{
    static string Host(string floor) => "--mode host --floor " + floor + " --seed 3 --no-intro";

    [Fact]
    public void WaterSmokeAndGasRisingUpTheShaftTakeTheAirOfADiverLeftAtItsFoot()
    {
        // N−6: water from 5 s at 0.5 m/s, over the head at 8.4 s; its 40 s of air run out 8 s later and the diver goes down.
        string water = Play(Host("N-6"), "wait 1\npress F8\nwait 15\nhold S 1.2\nhold D 1.55\nhold S 0.4\nwait 9\nscreen\nwait 8\nscreen\n");
        Assert.Contains("label: OXYGÈNE\n", water);
        Assert.Contains("label: À TERRE", water);
        // N−5 (smoke) and N−2 (gas): from 8 s at 0.4 m/s, over the head at 12.3 s.
        Assert.Contains("label: OXYGÈNE\n", Play(Host("N-5"), "wait 1\npress F8\nwait 3\nhold A 1.26\nhold W 1.2\nwait 13\nscreen\n"));
        Assert.Contains("label: OXYGÈNE\n", Play(Host("N-2"), "wait 1\npress F8\nwait 10\nhold S 1.1\nhold D 1.6\nhold S 0.4\nwait 14\nscreen\n"));
    }

    [Fact]
    public void TheLaboratorysSpillCloudRisingUpTheShaftDosesADiverLeftAtItsFoot()
    {
        // N−3: the cloud from 5 s at 0.5 m/s covers the feet at once.
        string output = Play(Host("N-3"), "wait 1\npress F8\nwait 5\nhold A 1.26\nhold W 1.2\nwait 8\nscreen\n");
        Assert.Matches(@"label: DOSE [1-9]\d* / 100", output);
    }

    [Fact]
    public void TheDarkRisingUpTheStairsPutsOutTheBeaconLeftAtTheirFoot()
    {
        // N−1: the beacons chosen in the backpack, one set down at the stairs' foot (its light 1.2 m up); the dark from 5 s at
        // 0.5 m/s passes it at 7.6 s.
        string output = Play(Host("N-1"), "wait 1\npress B\nclick Balises — Pose une balise blanche, visible à travers les murs et au plan (quatre par refuge).\n"
            + "click Équiper\npress B\npress F8\nwait 6\nhold A 1.26\nhold W 1.2\npress C\nwait 0.5\nstate\nwait 9\nstate\n");
        int on = output.IndexOf("light Balise: on");
        Assert.True(on >= 0, "the beacon is set down, lit");
        Assert.Contains("light Balise: off", output.Substring(on));
    }
}
