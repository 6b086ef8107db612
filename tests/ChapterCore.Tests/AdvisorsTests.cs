using System.IO;

namespace ChapterCore.Tests;

/// <summary>N−1's advisors, trust and endings, and the campaign files beside them (investigation, tool variants, video
/// reactions, archive kinds), each played from the start by keys.</summary>
public class AdvisorsTests : GameRun
{
    const string N1 = "--mode host --floor N-1 --seed 3 --no-intro";
    const string Surface = "--mode host --continue --floor Surface --seed 3 --no-intro";

    // From the landing: walk to the shelter's keypad, type the code the shelter's archive tells, close the panel.
    const string Keypad = "wait 1\nhold A 1.53\nhold S 0.3\npress E\ntype 2417\nclick Valider\nwait 0.5\nclick Fermer (Échap)\n";

    string Save() => File.ReadAllText(Path.Combine(data, "campagne_1.json"));

    [Fact]
    public void ProposalsAreShownAcceptedAndRefusedAndTrustMoves()
    {
        // ÉGIDE's station: accept (hold E 3 s), the storeroom door opens after the notice. ÉCHO's station at the foot of
        // the stairs: cancel (R). Then the autopilot ends the floor.
        string output = Play(N1, Keypad + "hold D 0.7\nwait 0.5\nscreen\nhold E 3.5\nwait 11\n"
            + "hold A 0.43\nhold W 2.38\nhold D 0.36\nwait 1\nscreen\npress R\nwait 0.5\npress F8\nwait 6\n");
        Assert.Contains("box: PROPOSITION — ÉGIDE\nJe peux ouvrir la porte de la réserve.", output);
        Assert.Contains("propose(\"egide_reserve\", 4)", output);
        Assert.Contains("video(\"unlock\", \"n1_reserve\")", output);
        Assert.Contains("box: PROPOSITION — ÉCHO\nJe peux lever la grille de l'escalier moi-même.", output);
        Assert.Contains("propose(\"echo_grille\", 5)", output);
        Assert.Contains("Propositions : ÉGIDE 1 suivie(s), 0 annulée(s) ; ÉCHO 0 suivie(s), 1 annulée(s)", output);
        Assert.Contains("\"trustEgide\": 6", Save());
        Assert.Contains("\"trustEcho\": 4", Save());
    }

    [Fact]
    public void TrustGivenOnTheCommandLineReachesTheFloor()
    {
        const string trusting = "CHAPTER_SAY egide : Vous m'avez écoutée jusqu'ici.";
        Assert.Contains(trusting, Play(N1 + " --trust egide=7", "wait 1\n"));
        Assert.DoesNotContain(trusting, Play(N1, "wait 1\n"));
    }

    [Fact]
    public void DelegatingMaintenanceToEchoLeadsToAnotherEnding()
    {
        Assert.Contains("CHAPTER_EPILOGUE escalier seuls", Play(N1, "wait 1\npress F8\nwait 6\n"));
        // The access console of the shelter: hold E 3 s votes maintenance to ÉCHO; the root taken on the stairs is ÉCHO's.
        string stairs = Play(N1, "wait 1\nhold A 1.64\nhold W 0.47\nhold E 3.5\nwait 0.5\nscreen\npress F8\nwait 6\n");
        Assert.Contains("Maintenance : ÉCHO · Sûreté : personne", stairs);
        Assert.Contains("CHAPTER_EPILOGUE escalier la_sortie", stairs);
        // On the Surface, the hall's publishing terminal has nothing to publish for that ending.
        string end = Play(Surface, "wait 1\nhold A 0.3\nhold S 0.18\npress E\nwait 1\npress F8\nwait 60\nscreen\n");
        Assert.Contains("CHAPTER_NARRATE Le poste de publication reste muet", end);
        Assert.Contains("CHAPTER_EPILOGUE final la_sortie", end);
        Assert.Contains("label: FIN — La Sortie", end);
    }

    [Fact]
    public void AToolVariantIsChosenAndUsed()
    {
        // N−1 ended without a hint earns the challenge that opens the sound beacons; on the Surface, the backpack (B)
        // equips the beacons, then their variant, and C lays one.
        Play(N1, "wait 1\npress F8\nwait 6\n");
        string output = Play(Surface, "wait 1\npress B\n"
            + "click Balises — Pose une balise blanche, visible à travers les murs et au plan (quatre par refuge).\nclick Équiper\nwait 0.5\n"
            + "click Variante : Balises sonores — Chaque balise émet un bip qu'on entend à travers les murs.\nwait 0.5\npress B\npress C\nwait 0.5\n");
        Assert.Contains("CHAPTER_KIT Marchand : balises~balises_sonores:4", output);
        Assert.Contains("CHAPTER_TOOL_USE balises~balises_sonores", output);
    }

    [Fact]
    public void TheInvestigationTabFillsAndResolves()
    {
        // The code opens the stairs and finds the corrupted archive of the grille; watched at the foot of the stairs, it
        // lights the lead; placed on its case of the timeline, it solves it.
        string output = Play(N1, "wait 1\npress J\nclick Enquête\nwait 0.5\nscreen\npress J\n" + Keypad
            + "hold D 0.27\nhold W 1.67\nwait 22\npress J\nclick Archives\nwait 0.5\nscreen\nclick Enquête\nwait 0.5\nscreen\n"
            + "click Chronologie\nwait 0.5\nclick n1_coupure\nclick Placer ici #11\nwait 0.5\nclick Enquête\nwait 0.5\nscreen\n");
        Assert.Contains("□ Qui a fermé la grille de l'escalier ? — ouverte", output);
        Assert.Contains("CHAPTER_EGIDE_CUT n1_coupure (son)", output);
        Assert.Contains("n1_coupure · Pied de l'escalier · corrompue (ÉCHO peut la restaurer au refuge)", output);
        Assert.Contains("◧ Qui a fermé la grille de l'escalier ? — éclairée  (n1_coupure)", output);
        Assert.Contains("■ Qui a fermé la grille de l'escalier ? — résolue  (n1_coupure)", output);
    }

    [Fact]
    public void AVideoReactionDiffersOnTheSecondViewing()
    {
        // The shelter's archive plays on arrival; watched again from the notebook at the shelter's terminal.
        string output = Play(N1, "wait 1\nhold A 1\nwait 11\npress J\nclick Archives\nwait 0.5\nclick Revoir n1_consigne\nwait 0.5\npress J\nwait 12\n");
        Assert.Contains("CHAPTER_SAY echo : Le chef de quart donnait le code à voix haute. Retenez-le.", output);
        Assert.Contains("CHAPTER_REPLAY n1_consigne", output);
        Assert.Contains("CHAPTER_SAY echo : Encore cette consigne ? Le code n'a pas changé.", output);
    }

    [Fact]
    public void TheClueArchiveOpensItsPuzzle()
    {
        string output = Play(N1, "wait 5\nscreen\n" + Keypad.Substring("wait 1\n".Length) + "wait 0.5\n");
        Assert.Contains("label: Chef de quart — Pour l'escalier, le code est 2417.", output);
        Assert.Contains("CHAPTER_SAY echo : Code accepté : la porte de l'escalier s'ouvre.", output);
    }
}
