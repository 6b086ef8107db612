using System.Text.RegularExpressions;

namespace ChapterCore.Tests;

/// <summary>The device kinds and options of floors N−7, N−6 and N−5, each group played by its keys from the game's start.
/// N−6: the player arrives at (7, 13) in the quay, facing +z; the storeroom is east of it, the tower south of the
/// storeroom, the shelter west of the tower. N−5: the player arrives at (12.65, 5.85) on the landing; the shelter is west
/// of it, the storeroom north of it, the conduit's foot north of the shelter. Moving is 4.5 m/s.</summary>
public class DeviceKindsTests : GameRun
{
    const string HostN5 = "--mode host --floor N-5 --seed 3 --no-intro";
    // Seed 4: no incident grips the tower's valve, and the terminal's word is SONDE.
    const string HostN6 = "--mode host --floor N-6 --seed 4 --no-intro";

    [Fact]
    public void N7DialsSetToTheirStopAreReadByARule()
    {
        // The flow dials in the control room: submitted with only the first at its stop, then with all three.
        string output = Play("--mode host --floor N-7 --seed 3 --no-intro", "wait 1\nhold D 1.7\nhold W 4.35\npress E\n"
            + "click Molette 1 : 0\nclick Molette 1 : 1\nclick Molette 1 : 2\nclick Valider\n"
            + "click Molette 2 : 0\nclick Molette 2 : 1\nclick Molette 2 : 2\nclick Molette 3 : 0\nclick Molette 3 : 1\nclick Molette 3 : 2\n"
            + "click Valider\nwait 1\nscreen\n");
        Assert.Equal(2, Regex.Matches(output, @"molettes\.submit\(0\) -> Done").Count);
        Assert.Single(Regex.Matches(output, "CHAPTER_SAY echo : Débit réglé au maximum"));
        Assert.True(output.IndexOf("CHAPTER_SAY echo : Débit réglé au maximum") > output.LastIndexOf("molettes.turn(2) -> Done"));
        Assert.Contains("label: ÉCHO — Débit réglé au maximum : les trois molettes sont en butée.", output);
    }

    [Fact]
    public void TheLockerBadgeOpensTheServiceDoorAndTheStoreroomWheelTurnsTheValveInTwoSteps()
    {
        // The service door without a badge; the quay's locker gives badge 1, taken, its inscription in the backpack (B); the
        // door again; the wheel in the storeroom; the word at the shelter's terminal; the wheel onto the valve's stem; two
        // turns of the valve.
        string output = Play(HostN6, "wait 1\nhold D 0.49\npress E\nhold S 0.45\npress E\nhold S 0.2\npress E\npress B\nscreen\npress B\n"
            + "hold W 0.65\npress E\n"
            + "hold D 1.4\nhold W 0.1\npress E\nhold A 2.2\nhold S 1.52\npress E\ntype SONDE\nclick Valider\npress Escape\n"
            + "hold D 2.2\npress E\nhold S 0.4\npress E\nwait 0.5\npress E\nwait 1\n");
        Assert.Contains("CHAPTER_USE 0 porte_service.open(0) -> Refused", output);
        Assert.Contains("CHAPTER_SAY echo : Lecteur de badge : accès refusé.", output);
        Assert.Contains("CHAPTER_USE 0 casier.search(0) -> Done", output);
        Assert.Contains("CHAPTER_EFFECT spawn(\"badge1\", \"quai\"", output);
        Assert.Contains("\n« Cne Y. MORVAN — Sûreté » ; le numéro, usé, ne se lit plus.\nbutton: En main", output);
        Assert.Contains("CHAPTER_USE 0 porte_service.open(1) -> Done", output);
        Assert.Contains("CHAPTER_USE 0 axe_vanne.insert(0) -> Done", output);
        Assert.Contains("CHAPTER_SAY echo : Le volant est monté sur l'axe de la vanne de remontée.", output);
        Assert.Equal(2, Regex.Matches(output, @"vanne_tour\.turn\(0\) -> Done").Count);
        Assert.Contains("CHAPTER_SAY echo : La vanne est ouverte : la remontée est possible.", output);
    }

    [Fact]
    public void TheAirlockCyclesOneDoorAtATimeEqualizesAndVentsItsContaminatedAir()
    {
        // From the contaminated storeroom: open the inner door, step into the airlock and let the door close by itself;
        // the outer door twice (interlocked, then equalizing), and again once the vent has purged the airlock.
        string output = Play(HostN6, "wait 1\nhold D 1.42\nhold W 0.2\npress E\nhold S 0.8\nwait 4\npress E\npress E\nwait 5\npress E\n");
        int soiled = output.IndexOf("CHAPTER_SAY echo : Sas contaminé");
        int interlocked = output.IndexOf("CHAPTER_SAY echo : Sas : l'autre porte n'est pas encore fermée.");
        int vented = output.IndexOf("CHAPTER_SAY echo : Sas ventilé : l'air est propre.");
        int opened = output.IndexOf("CHAPTER_USE 0 porte_reserve.open(0) -> Done");
        Assert.Contains("CHAPTER_USE 0 sas_reserve.open(0) -> Done", output);
        Assert.True(soiled > 0 && interlocked > soiled && vented > interlocked && opened > vented, "soiled, interlocked, vented, opened");
        Assert.Contains("CHAPTER_USE 0 porte_reserve.equalize(0) -> Done", output);
        Assert.Contains("CHAPTER_SAY echo : Sas : égalisation de la pression, patientez.", output);
        Assert.Equal(2, Regex.Matches(output, @"porte_reserve\.open\(0\) -> Refused").Count);
    }

    [Fact]
    public void TheCellInItsHousingPowersTheVoltmeterAndLetsTheIsolatorBeVoted()
    {
        // Take the cell on the landing; vote on the isolator (held 4 s); put the cell in its housing; read the voltmeter;
        // vote again.
        string output = Play(HostN5, "wait 1\npress E\nhold A 1.5\nhold S 0.3\nhold E 4\nhold W 0.25\npress E\n"
            + "hold D 0.47\nhold S 0.33\npress E\nscreen\npress Escape\nhold A 0.47\nhold W 0.09\nhold E 4\nwait 1\n");
        Assert.Contains("CHAPTER_VOTE sectionneur : 0/0 oui → non", output);
        Assert.Contains("CHAPTER_USE 0 logement.insert(0) -> Done", output);
        Assert.Contains("CHAPTER_SAY echo : Cellule en place", output);
        Assert.Contains("box: Voltmètre de la ligne — 48", output);
        Assert.Contains("CHAPTER_VOTE sectionneur : 1/1 oui → OUI", output);
        Assert.Contains("CHAPTER_SAY echo : Courant rétabli : la porte du conduit s'ouvre.", output);
    }

    [Fact]
    public void TheTwoHandedResetStartsTheLightingTimerWhichRunsOut()
    {
        // The landing's reset button pressed twice, 2 s apart (alone: 3 s to press both), then 20 s of light.
        string output = Play(HostN5, "wait 1\nhold D 0.6\nhold S 0.37\npress E\nwait 2\npress E\nwait 1\nscreen\nwait 20\nscreen\n");
        var screens = output.Split("--- screen ---");
        Assert.Equal(2, Regex.Matches(output, @"rearmement\.press\(0\) -> Done").Count);
        Assert.True(output.IndexOf("CHAPTER_SAY echo : Éclairage de secours réarmé") > output.IndexOf("rearmement.press(0) -> Done"),
            "the first press alone resets nothing");
        Assert.DoesNotContain("Minuterie à zéro", screens[1].Split("\n---\n")[0]);
        Assert.Contains("label: ÉCHO — Minuterie à zéro : l'éclairage de secours s'éteint.", screens[2]);
    }

    [Fact]
    public void OnlyTheLevelThreeBadgeOpensTheStoreroomWhoseGrilleGuardsTheLockedDials()
    {
        // Badge 2, the storeroom door; badge 3, the door again; the dials (locked), the grille forced, the dials to 32 A.
        string output = Play(HostN5, "wait 1\nhold A 0.37\npress E\nhold D 0.53\nhold W 0.65\npress E\nhold S 0.65\nhold D 0.44\npress E\n"
            + "hold A 0.44\nhold W 0.65\npress E\nhold W 0.95\nhold D 0.4\npress E\nclick Molette 1 : 10 A\nscreen\npress Escape\n"
            + "hold W 0.4\npress E\nhold S 0.4\npress E\nclick Molette 1 : 10 A\nclick Molette 1 : 16 A\nscreen\nclick Valider\nwait 1\n");
        var screens = output.Split("--- screen ---");
        Assert.Contains("CHAPTER_USE 0 porte_depot.open(2) -> Refused", output);
        Assert.Contains("CHAPTER_SAY echo : Dépôt : badge de niveau 3 exigé.", output);
        Assert.Contains("CHAPTER_USE 0 porte_depot.open(3) -> Done", output);
        Assert.Contains("CHAPTER_USE 0 calibres.turn(0) -> Refused", output);
        Assert.Contains("button: Molette 1 : 10 A", screens[1]);
        Assert.Contains("CHAPTER_USE 0 grille.force(4) -> Done", output);
        Assert.Contains("CHAPTER_SAY echo : La grille cède", output);
        Assert.Contains("button: Molette 1 : 32 A", screens[2]);
        Assert.Contains("CHAPTER_SAY echo : Calibre 32 A : la ligne du conduit tiendra la charge.", output);
    }

    [Fact]
    public void TheCrewGatheredAtTheConduitFootHoldsAndTheStoreroomDoorOpensFromItsFreeSideOrByTheJack()
    {
        // Walk to the conduit's foot and stay; the storeroom door (E: it opens from its free side), closed again;
        // the jack held until the door opens.
        string output = Play(HostN5, "wait 1\nhold A 0.6\nhold W 1.6\nwait 4\npress E\npress E\nhold W 0.55\nhold A 0.3\nhold E 6\nwait 1\n");
        Assert.Contains("CHAPTER_SAY echo : Toute l'équipe est au pied du conduit : on peut monter.", output);
        Assert.Contains("CHAPTER_USE 0 porte_reserve.open(0) -> Refused", output);
        Assert.Contains("CHAPTER_USE 0 porte_reserve.exit(0) -> Done", output);
        Assert.Contains("CHAPTER_USE 0 porte_reserve.close(0) -> Done", output);
        Assert.Contains("CHAPTER_SAY echo : Vérin à fond : la porte de la réserve est ouverte.", output);
    }
}
