namespace ChapterCore.Tests;

/// <summary>N−7's purge pipe and N−4's frost patches, played by their keys from the game's start. On N−7 the player arrives
/// at (2, −17.7) facing +z and walks 4.5 m/s; the control room is x 6.4–12.4, z 0–6, its purge valve at (7, 5.6).</summary>
public class WaterAndFrostTests : GameRun
{
    [Fact]
    public void ThePurgePipeCarriesTheHoldsWaterIntoTheControlRoomOnceItsValveIsFullyOpen()
    {
        // The hold has spilled into the airlock and the shaft; the pump stays off. Into the control room by its south side (no
        // door opened), three turns of the purge valve (75 %), then the fourth: the pipe to the hold opens.
        var water = Water(Play("--mode host --floor N-7 --seed 3 --no-intro", "wait 10\nhold D 1.7\nhold W 4.35\nhold A 0.58\n"
            + "hold W 0.6\nstate\npress E\npress E\npress E\nwait 5\nstate\npress E\nwait 10\nstate\n"), "cale");
        Assert.Equal(water[0], water[1]);
        Assert.True(water[2] < water[1] - 0.1, "the hold runs into the control room through the purge pipe");
    }

    [Fact]
    public void TheBoilerRoomsWallPatchesFrostInTurnAsTheFloorClockRuns()
    {
        // N−4: the paid manual pages move the floor clock on to 27 %; the second patch (from 13 %) frosts, the third (38 %) not yet.
        string output = Play("--mode host --floor N-4 --seed 3 --no-intro",
            "wait 1\nstate\npress H\nwait 20.5\npress H\nwait 20.5\npress H\nwait 1\nstate\n");
        Assert.Contains("frost Givre palier: on\nfrost Givre abri: off\nfrost Givre reserve: off\nfrost Givre cage: off\n", output);
        Assert.Contains("frost Givre palier: on\nfrost Givre abri: on\nfrost Givre reserve: off\nfrost Givre cage: off\n", output);
    }
}
