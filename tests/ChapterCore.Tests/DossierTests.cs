using System.IO;

namespace ChapterCore.Tests;

/// <summary>The campaign's dossier: archives watched floor by floor and placed on their cases of the timeline prove the
/// ending; the twist clip names a crew member; a floor's archives all found win its challenge. Played from the start by keys.</summary>
public class DossierTests : GameRun
{
    const string Host = "--mode host --seed 3 --no-intro";

    // On N−1, from the landing: the shelter's keypad opens the stairs, whose two archives play at their foot.
    const string Stairs = "wait 1\nhold A 1.53\nhold S 0.3\npress E\ntype 2417\nclick Valider\nwait 0.5\nclick Fermer (Échap)\n"
        + "hold D 0.27\nhold W 1.67\nwait 36\n";

    // On N−5, from the landing: its lighting reset pressed twice, 2 s apart, brings back the landing's third archive.
    const string Reset = "wait 1\nhold D 0.6\nhold S 0.37\npress E\nwait 2\npress E\n";

    // The challenges the floor's end awarded.
    static string Challenges(string output) => output.Split("CHAPTER_CHALLENGES")[1].Split('\n')[0];

    [Fact]
    public void TwelvePiecesWellPlacedProveTheEndingThatTheConsoleVoteChoosesAndTheTwistClipNamesTheCrew()
    {
        // The archives play in the arrival rooms as the autopilot solves each floor (N−5's landing reset is optional).
        Play(Host + " --floor N-6", "wait 1\npress F8\nwait 30\n");
        Play(Host + " --continue --floor N-5", Reset + "press F8\nwait 32\n");
        Play(Host + " --continue --floor N-4", "wait 1\npress F8\nwait 22\n");
        Play(Host + " --continue --floor N-3", "wait 1\npress F8\nwait 22\n");
        string n2 = Play(Host + " --continue --floor N-2", "wait 1\npress F8\nwait 15\nscreen\nwait 8\npress J\nclick Chronologie\nwait 0.5\n"
            + "click n4_chaudiere\nclick Placer ici #2\nclick n3_echantillons\nclick Placer ici #3\nclick n5_rapport\nclick Placer ici #5\n"
            + "click n6_badges\nclick Placer ici #6\nclick n5_delestage\nclick Placer ici #7\nclick n5_cellule\nclick Placer ici #8\n"
            + "click V-N2-10\nclick Placer ici #10\nclick n2_fuite\nclick Placer ici #12\nclick n4_feu\nclick Placer ici #13\n"
            + "click n3_purge\nclick Placer ici #14\nclick n6_quart\nclick Placer ici #17\n");
        Assert.Contains("label: ÉGIDE — Identification vocale : T-1. Fermeture de l'escalier acceptée.", n2);
        Play(Host + " --continue --floor N-1", Stairs + "press J\nclick Chronologie\nwait 0.5\nclick n1_coupure\nclick Placer ici #11\n");
        File.Copy(Path.Combine(data, "campagne_1.json"), Path.Combine(data, "campagne_2.json"));

        // Nobody voted at the console: Les Nôtres, whose hall terminal publishes the dossier.
        Play(Host + " --continue --floor N-1", "wait 1\npress F8\nwait 6\n");
        string ours = Play(Host + " --continue --floor Surface", "wait 1\npress F8\nwait 80\nscreen\n");
        Assert.Contains("CHAPTER_NARRATE Le dossier part en ligne. Tout le monde pourra le lire.", ours);
        Assert.Contains("label: FIN — Les Nôtres", ours);
        Assert.Contains("Dossier : 13 pièce(s) sur 18", ours);
        Assert.Contains("CHAPTER_TWIST Une chose vous revient : la voix de l'archive, à N−2, c'était la vôtre.", ours);

        // The same dossier on the second slot, maintenance voted to ÉCHO: La Vérité.
        Play(Host + " --continue --slot 2 --floor N-1", "wait 1\nhold A 1.64\nhold W 0.47\nhold E 3.5\nwait 0.5\npress F8\nwait 6\n");
        Assert.Contains("label: FIN — La Vérité", Play(Host + " --continue --slot 2 --floor Surface", "wait 1\npress F8\nwait 80\nscreen\n"));
        string profile = File.ReadAllText(Path.Combine(data, "profil.json"));
        Assert.Contains("\"les_notres\"", profile);
        Assert.Contains("\"la_verite\"", profile);
    }

    [Fact]
    public void AFloorWinsAllVideosOnceEachOfItsArchivesIsFound()
    {
        // N−5's third archive comes back with the landing's lights, reset by hand; the autopilot alone misses it.
        Assert.DoesNotContain("all_videos", Challenges(Play(Host + " --floor N-5", "wait 1\npress F8\nwait 3\n")));
        Assert.Contains("all_videos", Challenges(Play(Host + " --floor N-5", Reset + "press F8\nwait 3\n")));
    }
}
