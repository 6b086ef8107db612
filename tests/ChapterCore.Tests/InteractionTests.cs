using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ChapterCore.Tests;

/// <summary>Playing a chapter by its keys, from the game's start on N−7 (seed 3: the note's code is 4715). The player arrives
/// at (2, −17.7) facing +z and walks 4.5 m/s: the sas is x 0–6, z −18.5–12.4 (its ladder at (5, 9.35)), the control room
/// east of it (z 0–6), the shaft north of the control room, the hold north of both (z 12.8–18.8).</summary>
public class InteractionTests : GameRun
{
    const string Host = "--mode host --floor N-7 --seed 3 --no-intro";

    // What `state` printed, in order: the player's positions (x, y, z).
    static float[][] Positions(string output) => Regex.Matches(output, @"player at (\S+) (\S+) (\S+)")
        .Select(m => new[] { 1, 2, 3 }.Select(g => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture)).ToArray()).ToArray();
    [Fact]
    public void MovesWithWasdJumpsWithSpaceAndLooksWithTheMouse()
    {
        var at = Positions(Play(Host, "wait 1\nstate\nhold W 1\nstate\nhold S 0.5\nhold D 1\nhold A 0.5\nstate\n"
            + "press Space\nwait 0.2\nstate\nwait 1\nmouse 300 0\nhold W 1\nstate\n"));
        Assert.InRange(at[1][2] - at[0][2], 4, 5);
        Assert.InRange(at[2][0] - at[0][0], 2, 2.5);
        Assert.InRange(at[2][2] - at[0][2], 2, 2.5);
        Assert.True(at[3][1] > at[2][1] + 0.5, "Space jumps");
        Assert.True(at[4][0] - at[3][0] > 1 && at[4][2] - at[3][2] > 1, "the mouse turned the view and W follows it");
    }

    [Fact]
    public void EUsesEachDeviceKind()
    {
        string output = Play(Host, "wait 1\nhold W 3.9\npress E\nscreen\npress Escape\n"   // the note in the sas
            + "hold D 0.7\npress E\nwait 0.3\npress E\n"                                    // the fill valve's lever: on, off
            + "hold W 0.45\npress E\n"                                                       // the control room's door
            + "hold D 1\npress E\nclick Molette 1 : 0\nclick Valider\nscreen\npress Escape\n"
            + "hold D 0.4\npress E\ntype 1234\nclick Valider\ntype 4715\nclick Valider\nscreen\npress Escape\n"
            + "hold W 0.5\npress E\n"                                                        // the pump's lever
            + "hold A 0.98\npress E\n");                                                     // the purge valve
        Assert.Contains("label: Porte du puits — code : 4715. Ne pas oublier la pompe de cale.", output);
        Assert.Equal(2, Regex.Matches(output, @"vanne_cale\.toggle\(0\) -> Done").Count);
        Assert.Contains("porte_poste.open(0) -> Done", output);
        Assert.Contains("molettes.turn(0) -> Done", output);
        Assert.Contains("button: Molette 1 : 1", output);
        Assert.Contains("molettes.submit(0) -> Done", output);
        Assert.Contains("clavier.submit(1234) -> Refused", output);
        Assert.Contains("clavier.submit(4715) -> Done", output);
        Assert.Contains("box: Clavier de la porte — code accepté", output);
        Assert.Contains("pompe.toggle(0) -> Done", output);
        Assert.Contains("vanne_purge.turn(0) -> Done", output);
    }

    [Fact]
    public void ItemsArePushedTakenSelectedDroppedAndThrown()
    {
        // Walk into the wrench (push), take it, the lamp and the message (slots 1-3), select 3, open the backpack,
        // drop the message (G), select 2 and throw the lamp (left button).
        string output = Play(Host, "wait 1\nhold D 0.444\nhold W 5\nstate\nhold S 0.4\npress E\nhold A 0.5\npress E\n"
            + "hold S 0.3\npress E\npress Digit3\npress B\nscreen\npress Escape\npress G\npress Digit2\npress LeftButton\nstate\nscreen\n");
        Assert.Contains("item Clé à molette at 4 4.5 · velocity 4.4", output);
        Assert.Contains("box: 3  ·  Messag…", output);
        Assert.Contains("label: ▶ Message plié", output);
        Assert.Contains("button: Lire", output);
        Assert.Matches(@"item Message plié at [\d.]+ [\d.]+ · velocity 0\n", output);
        Assert.Matches(@"item Lampe de plongée at [\d.]+ [\d.]+ · velocity 6.3\n", output);
        Assert.Contains("box: 1  ·  Clé à…\nbox: 2  ·  Vide\nbox: 3  ·  Vide", output);
    }

    [Fact]
    public void ACarriedPaperIsReadAndFiledUnderDocuments()
    {
        string output = Play(Host, "wait 1\nhold W 4.15\npress E\nhold S 0.6\npress E\nscreen\npress E\npress J\nclick Documents\nwait 0.3\nscreen\n");
        Assert.Contains("CHAPTER_PAPER message", output);
        Assert.Contains("box: Message plié\nlabel: Équipe de relève", output);
        Assert.Contains("toolbar: Archives | Chronique | Bilan | Privé | Chronologie | Enquête | [Documents]", output);
        Assert.Contains("• Message plié  · lu par Marchand", output);
    }

    [Fact]
    public void WaterRisesWithTheFillValveAndFallsWithThePump()
    {
        var water = Water(Play(Host, "wait 1\nhold D 0.7\nhold W 3.9\nstate\npress E\nwait 4\nstate\npress E\nwait 3\n"
            + "hold W 1\nhold D 1.4\npress E\nwait 1\nstate\nwait 5\nstate\n"), "cale");
        Assert.True(water[1] > water[0] + 0.3, "the valve fills the hold");
        Assert.True(water[3] < water[2] - 0.1, "the pump empties it");
    }

    [Fact]
    public void HazardZonesDoseShockAndChill()
    {
        // The contaminated leak in the shaft, then north into the hold and west across it into the live cable.
        string output = Play(Host, "wait 1\nhold D 2\nhold W 6.45\nwait 1\nscreen\nhold W 1.65\nhold A 2.5\nscreen\nwait 2\nstate\n");
        Assert.Contains("label: ⚠ Gaz — ici, 1 m", output);
        Assert.Matches(@"label: DOSE [1-9]\d* / 100", output);
        Assert.Contains("CHAPTER_EFFECT flag(\"decharge\")", output);
        Assert.Contains("label: SOUS TENSION !", output);
        Assert.Matches(@"label: FROID [1-9]\d* / 100", output);
        Assert.True(Positions(output)[0][0] > 2.5, "the shock throws the diver back from the cable");
    }

    [Fact]
    public void DrownedDiverSelfRescuesThenEveryoneDownFailsTheFloorAndOneRetries()
    {
        // Open the fill valve, swim in the hold and dive (Ctrl) until out of air; R held: emergency revival at the arrival.
        // Back in, dive again and stay down 20 s: the floor fails; 1 starts it again.
        string output = Play(Host, "wait 1\nhold D 0.7\nhold W 4.2\npress E\nhold A 0.25\nhold W 3.4\nwait 5\nscreen\n"
            + "hold LeftCtrl 9\nwait 0.5\nscreen\nhold R 1.5\nwait 0.3\nstate\nhold W 7.9\nwait 1\nhold LeftCtrl 13\nwait 21\nscreen\n"
            + "press Digit1\nwait 1\nscreen\n");
        Assert.Contains("label: OXYGÈNE · Espace : remonter · Ctrl : plonger", output);
        Assert.Contains("label: À TERRE — un équipier doit vous réanimer (E maintenu)", output);
        Assert.Contains("CHAPTER_EFFECT emergency(\"Marchand\")", output);
        Assert.Contains("player at 2 0.1 -17.7", output);
        Assert.Contains("CHAPTER_EFFECT fail(\"downed\")", output);
        Assert.Contains("[1] Recommencer l'étage", output);
        Assert.Contains("CHAPTER_RESTART N-7", output);
    }

    [Fact]
    public void ClockRunOutFailsTheFloorAndTheSecondFailureOffersTheReinforcementTakenWithTwo()
    {
        // N−5's clock: 60 s (72 s alone), then 90 s at its end fail the floor; 1 restarts it. After the second failure
        // 2 restarts it with the station's reinforcement: the clock runs 25 % longer (40 % at 36 s, not 50 %).
        string output = Play("--mode host --floor N-5 --seed 3 --no-intro", "wait 1\npress T\nwait 35\nscreen\nwait 130\n"
            + "press Digit1\nwait 165\nscreen\npress Digit2\nwait 36\nscreen\n");
        Assert.Contains("label: Horloge de l'étage : 50 %", output);
        Assert.Equal(2, Regex.Matches(output, @"CHAPTER_EFFECT fail\(""critical""\)").Count);
        Assert.Contains("[1] Recommencer l'étage    [2] Reprendre avec le renfort de la station (+25 % d'horloge, une fois)", output);
        Assert.Equal(2, Regex.Matches(output, "CHAPTER_RESTART N-5").Count);
        Assert.Contains("label: Horloge de l'étage : 40 %", output);
    }

    [Fact]
    public void AFloorPlayedByHandGivesTheDebriefAnotherTitleThanTheQuietOne()
    {
        // Read the note, key its code, pull the pump: the hold drains and the floor ends.
        string output = Play(Host, "wait 1\nhold W 3.9\npress E\npress Escape\nhold D 0.7\nhold W 0.45\npress E\nhold D 1.4\npress E\n"
            + "type 4715\nclick Valider\npress Escape\nhold W 0.5\npress E\nwait 20\n");
        Assert.Contains("clavier.submit(4715) -> Done", output);
        Assert.Contains("T-1 Marchand : Équipier fiable", output);
    }
}
