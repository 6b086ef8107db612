using System.Linq;
using System.Text.RegularExpressions;

namespace ChapterCore.Tests;

/// <summary>The dangers of N−4 (the boiler room: a fire, a floor clock, a frost front up the cage) and N−2 (the machine room:
/// CO2 and oil mist, a leak flooding the landing, incidents, condemnation and the breach siege), played by their keys from
/// the game's start. The player arrives on the landing at (6.25, 12.25) facing +z and walks 4.5 m/s; the shelter lies south
/// of the landing, the store room east of it, the shaft's room south of the store room.</summary>
public class DangersTests : GameRun
{
    static string Host(string floor, int seed) => "--mode host --floor " + floor + " --seed " + seed + " --no-intro";

    [Fact]
    public void CarbonDioxideStarvesTheAirOilMistRaisesTheDoseAndTheGasSpreadsThroughTheOpenDoor()
    {
        // N−2: open the store room's door from the landing, walk into its CO2 by the oil mist; the gas reaches the landing.
        // Down, R revives at the arrival; back in the gas, down again: the floor fails, and 1 restarts with no dose left.
        string output = Play(Host("N-2", 5), "wait 1\nhold W 0.17\nhold D 0.6\npress E\nwait 0.5\nhold D 1.5\nwait 3\nscreen\nwait 16\n"
            + "hold R 1.5\nwait 0.3\nhold W 0.17\nhold D 2.1\nwait 40\npress Digit1\nwait 1\nscreen\n");
        Assert.Contains("porte_palier.open(0) -> Done", output);
        Assert.Contains("label: OXYGÈNE\n", output);
        Assert.Matches(@"label: DOSE [1-9]\d* / 100", output);
        Assert.Contains("CHAPTER_EFFECT spread(\"co2_palier\", \"palier\")", output);
        Assert.Contains("CHAPTER_EFFECT fail(\"downed\")", output);
        string restarted = output.Substring(output.IndexOf("CHAPTER_JUMP N-2 → N-3"));
        Assert.DoesNotContain("label: DOSE", restarted);
    }

    [Fact]
    public void AFireIsPutOutWithTheLandingsExtinguisherOrTheCampaignsPortableOneAndTheDoorBehindItOpens()
    {
        // N−4: take the extinguisher, try the store room's door behind the fire, hold E at the fire, try the door again;
        // the backpack (B) holds the emptied extinguisher.
        string output = Play(Host("N-4", 3), "wait 1\nhold D 0.5\nhold W 0.45\npress E\nhold D 1.09\nhold S 0.89\npress E\n"
            + "hold W 0.4\nhold E 4\nwait 0.5\nhold S 0.4\npress E\npress E\nscreen\npress B\nscreen\n");
        Assert.Contains("porte_reserve.open(0) -> Refused", output);
        Assert.Contains("feu.extinguish(0) -> Done", output);
        Assert.Contains("label: ÉCHO — Le feu est éteint : la porte de la réserve se déverrouille.", output);
        Assert.Contains("porte_reserve.open(0) -> Done", output);
        Assert.Contains("label: ▶ Extincteur vide\nUn extincteur à CO2, vidé sur le feu. Il ne sert plus.\n", output);

        // A finished campaign gives the portable extinguisher: equipped, it puts the fire out without the landing's one.
        Assert.Contains("CHAPTER_END ", Play("--mode host --floor Surface --seed 3 --no-intro", "wait 1\npress F8\nwait 60\n"));
        output = Play("--mode host --continue --floor N-4 --seed 3 --no-intro", "wait 1\npress B\n"
            + "click Extincteur portatif — Éteint un foyer deux fois plus vite (trois charges par refuge).\nclick Équiper\nwait 0.5\npress B\n"
            + "hold D 1.59\nhold E 2\nwait 0.5\nscreen\n");
        Assert.Contains("feu.extinguish(0) -> Done", output);
        Assert.Contains("label: Outil : Extincteur portatif (2)", output);
    }

    [Fact]
    public void TheAerosolDetectorClicksFasterInTheOilMistThanOnTheLanding()
    {
        // N−2: take the detector west of the arrival, listen 8 s on the landing; through the store room's door into the oil
        // mist, 5 s for the landing's last slow gap to run out, then listen 8 s. `state` counts the clicks played.
        string output = Play(Host("N-2", 5), "wait 1\nhold S 0.3\nhold A 0.37\npress E\nstate\nwait 8\nstate\n"
            + "hold D 0.96\nhold W 0.47\npress E\nwait 0.5\nhold D 1.5\nhold W 0.3\nwait 5\nstate\nwait 8\nstate\n");
        var clicks = Regex.Matches(output, @"one-shot Clic du détecteur: (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        Assert.Equal(4, clicks.Length);
        int landing = clicks[1] - clicks[0], mist = clicks[3] - clicks[2];
        Assert.True(mist > 2 * landing + 10, $"{mist} clicks in the mist, {landing} on the landing");
    }

    [Fact]
    public void TheRoomNamedByCondemnIsCondemnedThenReclaimedAtTheShelterTerminalWhichLeavesAnOpenRoomAlone()
    {
        // The shelter's terminal on a store room that was never condemned: nothing changes, and ÉCHO says nothing of it.
        const string reclaim = "wait 1\nhold S 0.9\nhold A 0.3\npress E\nscreen\nclick Reprendre : Réserve\nwait 0.5\nscreen\n";
        string open = Play(Host("N-2", 3), reclaim);
        Assert.Contains("terminal.reclaim(0) -> Done", open);
        Assert.DoesNotContain("condemn(\"reserve\"", open);
        Assert.DoesNotContain("La réserve est reprise", open);

        string output = Play(Host("N-2", 3) + " --condemn reserve", reclaim);
        Assert.Contains("CHAPTER_WORKSHOP condamnée reserve : oui", output);
        Assert.Contains("CHAPTER_EFFECT condemn(\"reserve\", \"condemned\")", output);
        Assert.Contains("box: Terminal de l'abri\nbutton: Reprendre : Réserve", output);
        Assert.Contains("CHAPTER_EFFECT condemn(\"reserve\", \"reclaimed\")", output);
        Assert.Contains("CHAPTER_SAY echo : La réserve est reprise : ses portes se déverrouillent.", output);
    }

    [Fact]
    public void TheSiegeWarnsARoomThatIsSparedAtItsDoorAndIsBeatenWhenTheBreachIsArmed()
    {
        // N−2: the shelter's command lever starts the siege; 10 s later the shaft's room is warned, cancelled at its door;
        // F8 meets the three conditions and arms the breach.
        string output = Play(Host("N-2", 4), "wait 1\nhold S 1.6\nhold A 0.1\npress E\nhold D 0.78\nhold W 0.35\nwait 9\npress E\n"
            + "wait 0.5\npress F8\nwait 8\n");
        Assert.Contains("CHAPTER_EFFECT siege()", output);
        Assert.Contains("CHAPTER_EFFECT condemn(\"gaine\", \"warned\")", output);
        Assert.Contains("porte_gaine.cancel(0) -> Done", output);
        Assert.Contains("CHAPTER_EFFECT breach_cancel(\"gaine\")", output);
        Assert.Contains("CHAPTER_EFFECT end_chapter()", output);
        Assert.Contains("épargnées : 1", output);
    }

    [Fact]
    public void TheFrostFrontRisesUpTheCageAndASteadyClimberSlips()
    {
        // N−4 won by F8; at the cage's foot, W takes the ladder, then the climber stays still as the frost rises past.
        string output = Play(Host("N-4", 3), "wait 1\npress F8\nwait 3\nhold D 1.59\nhold S 1.59\nwait 1\nhold W 0.5\nwait 30\n");
        Assert.Contains("CHAPTER_AUTOPLAY fin N-4 (étage gagné)", output);
        Assert.Matches(@"CHAPTER_FROST glissade : [\d.]+ m → [\d.]+ m", output);
    }

    [Fact]
    public void TheThirdManualPageCostsFortyFiveSecondsOfTheFloorClockThatTheFireSlows()
    {
        // N−4: H three times, 20 s apart; the second page costs 20 s, the third 45 s, both out of the clock's 300 s. The clock
        // runs at half pace while the fire burns (720 s alone): 43 s give 6 %, the pages 21 % more.
        string output = Play(Host("N-4", 3), "wait 1\npress H\nwait 20.5\npress H\nwait 20.5\npress H\nwait 1\npress T\nscreen\n");
        Assert.Contains("CHAPTER_SAY manuel : Le feu de la réserve barre le passage vers la cage.", output);
        Assert.Contains("CHAPTER_SAY manuel : Page payante : les horloges avancent de 20 secondes.", output);
        Assert.Contains("label: MANUEL — Dernière page : les horloges avancent de 45 secondes.", output);
        Assert.Contains("CHAPTER_SAY manuel : Extincteur en main, tenez E devant le feu de la réserve.", output);
        Assert.Contains("label: Horloge de l'étage : 27 %", output);
    }

    [Fact]
    public void IncidentsTripTheBreakerStickADoorAndBreakTheSealedLeakWhoseWaterRisesAgain()
    {
        // N−2 seed 3: the breaker and the landing's door at the arrival; the leak floods the landing, is sealed (the water
        // drains), and gives way again when the shelter is reached.
        string output = Play(Host("N-2", 3), "wait 1\nstate\nwait 4\nstate\nhold W 0.6\nhold A 0.3\nhold E 6\nwait 4\nstate\n"
            + "hold S 1.8\nwait 6\nstate\nscreen\n");
        Assert.Contains("CHAPTER_EFFECT incident(\"disjoncteur\", \"disjoncteur\")", output);
        Assert.Contains("CHAPTER_EFFECT incident(\"porte_collee\", \"porte_palier\")", output);
        Assert.Contains("CHAPTER_EFFECT incident(\"conduite_cede\", \"fuite\")", output);
        Assert.Contains("label: ÉCHO — Une conduite cède à nouveau.", output);
        var water = Water(output, "palier");
        Assert.True(water[1] > water[0], "the leak floods the landing");
        Assert.Equal(0, water[2]);
        Assert.True(water[3] > 0, "the broken leak floods it again");
    }

    [Fact]
    public void ATrippedBreakerKeepsItsZoneUnpoweredUntilItIsHeldBackOn()
    {
        // N−2 seed 3: the breaker trips at the arrival. The conduit's sector refuses to switch on; the breaker, held 6 s
        // in the conduit's room, is re-armed; the sector then switches on and the breach console's step is ticked.
        string output = Play(Host("N-2", 3), "wait 1\nhold D 1.056\nhold S 2.056\npress E\nhold D 1.11\nhold W 0.89\nhold E 6\n"
            + "hold A 1.11\nhold S 0.89\npress E\npress T\nscreen\n");
        Assert.Contains("secteur.toggle(0) -> Refused", output);
        Assert.Contains("secteur.toggle(0) -> Done", output);
        Assert.Contains("label: ■ Alimenter le secteur du conduit", output);
    }
}
