using System.IO;

namespace ChapterCore.Tests;

/// <summary>N−7's purge pipe, N−4's frost patches and heater, N−3's iced door, played by their keys from the game's start. On
/// N−7 the player arrives at (2, −17.7) facing +z and walks 4.5 m/s; the control room is x 6.4–12.4, z 0–6, its purge valve
/// at (7, 5.6).</summary>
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

    [Fact]
    public void TheHeaterSetOnItsStandWarmsTheCageAndLosesNoHeaterOnN4()
    {
        // N−4: the heater on the landing (west of the arrival), the shelter's button opens the cage, the heater onto its stand;
        // the cold is gone and the autopilot ends the floor without "N−4 without the heater". Alone, the autopilot earns it.
        string profile = Path.Combine(data, "profil.json");
        string output = Play("--mode host --floor N-4 --seed 3 --no-intro", "wait 1\nhold A 0.28\nhold W 0.35\npress E\n"
            + "hold D 0.44\nhold S 1.9\npress E\nwait 0.5\nhold W 0.3\nhold D 1\nhold W 0.2\nscreen\npress E\nwait 1\nscreen\npress F8\nwait 8\n");
        var screens = output.Split("--- screen ---");
        Assert.Contains("label: FROID ", screens[1]);
        Assert.Contains("CHAPTER_USE 0 support.insert(0) -> Done", output);
        Assert.DoesNotContain("label: FROID", screens[2]);
        Assert.Contains("CHAPTER_AUTOPLAY fin N-4 (étage gagné)", output);
        Assert.DoesNotContain("n4_no_heater", File.ReadAllText(profile));

        Play("--mode host --floor N-4 --seed 3 --no-intro", "wait 1\npress F8\nwait 8\n");
        Assert.Contains("n4_no_heater", File.ReadAllText(profile));
    }

    [Fact]
    public void TheHeaterToolThawsTheIcedStoreDoorOnN3()
    {
        // N−3 (after N−4: the heater tool is open): equip it (B), type the code at the shelter's keypad (7912), through the
        // shaft to the store's door: the ice keeps it shut; the heater laid against it (C) thaws it in 20 s, and it opens.
        string output = Play("--mode host --floor N-3 --seed 3 --no-intro", "wait 1\npress B\n"
            + "click Chaufferette — Posée, chauffe 2 m autour d'elle pendant 40 s ; contre une porte givrée, la dégèle en 20 s.\n"
            + "click Équiper\nwait 0.5\npress B\nhold A 1.53\npress E\ntype 7912\nclick Valider\nwait 0.5\npress Escape\n"
            + "hold D 0.26\nhold W 1.57\nhold D 0.6\npress E\nwait 0.5\npress C\nwait 21\npress E\nwait 0.5\n");
        Assert.Contains("CHAPTER_SAY echo : Code accepté : la porte du puits s'ouvre. Celle de la réserve est prise dans la glace.", output);
        Assert.Contains("CHAPTER_USE 0 porte_reserve.open(0) -> Refused", output);
        Assert.Contains("CHAPTER_THAW glace (degel)", output);
        Assert.True(output.IndexOf("CHAPTER_USE 0 porte_reserve.open(0) -> Done") > output.IndexOf("CHAPTER_THAW glace"), "the door opens once thawed");
    }
}
