/*
 * Plays the game as a scripted host run on floor N−6 and checks the text output for what the
 * chapter's views and keys produce. Each run is fed a script of waits, key presses, holds, clicks
 * and screen or state dumps through Play. Screen dumps are split on their marker, so an assertion
 * can aim at the state right after a given step. The notebook test also reads the campaign save
 * from the data folder. The tools test needs two runs in order: the first reaches the ending on
 * the Surface, and the second continues that campaign on N−6.
 */
using System.IO;

namespace ChapterCore.Tests;

/// <summary>The chapter's views and their keys on floor N−6, each run as a user runs it: HUD keys, the journal's video,
/// the end of the floor with the notebook, and a specialty tool.</summary>
public class ChapterViewsTests : GameRun
{
    /// <summary>
    /// Shared by every run here except the Surface one; the continued run in the last test repeats
    /// the same floor and seed and adds --continue.
    /// </summary>
    const string HostN6 = "--mode host --floor N-6 --seed 3 --no-intro";

    [Fact]
    public void HudKeysShowObjectiveMapHintCallsHeadlampAndVoiceSubtitles()
    {
        string output = Play(HostN6, "wait 1\nscreen\nwait 12\nscreen\npress T\nscreen\npress Tab\nscreen\npress Tab\npress H\nwait 0.5\n"
            + "press F\nscreen\nhold F 1.3\nscreen\nstate\npress L\nstate\n");
        // Index 0 is the output before any dump. screens[1] follows the first second, screens[2]
        // about 13 s, screens[3] follows T, screens[4] follows Tab, screens[5] follows the press
        // of F and screens[6] follows F held for 1.3 s.
        var screens = output.Split("--- screen ---");
        Assert.Contains("label: ÉCHO — Le quai. La tour des vannes est fermée depuis l'abri.", screens[1]);   // voice line, subtitled
        Assert.Contains("label: (T : afficher / masquer)", screens[1]);   // the objective's banner on arrival, for 12 s
        // Thirteen seconds in, past the banner's time, no objective text shows until T pins it in
        // the next dump.
        Assert.DoesNotContain("OBJECTIF", screens[2]);
        Assert.Contains("label: OBJECTIF — N−6 · Tour des vannes", screens[3]);   // T pins it
        Assert.DoesNotContain("(T : afficher / masquer)", screens[3]);
        Assert.Contains("box: PLAN · N−6 · Tour des vannes   (Tab pour fermer)", screens[4]);
        Assert.Contains("label: Marchand (vous)", screens[4]);
        // The hint asked for with H is looked for in the whole output, because it is a log line
        // and not part of any screen dump.
        Assert.Contains("CHAPTER_SAY manuel : Le terminal de l'abri attend un mot.", output);
        Assert.Contains("label: ◆ APPEL · Marchand", screens[5]);
        Assert.Contains("label: Compte à rebours lancé par Marchand", screens[6]);
        // The headlamp is checked by order: the off line from the first state dump must come
        // before an on line printed later, after L.
        int lamp = output.IndexOf("light Lampe frontale: off");
        Assert.True(lamp >= 0 && output.IndexOf("light Lampe frontale: on") > lamp, "L lights the headlamp");
    }

    [Fact]
    public void ReadingTheJournalUnlocksItsVideoPlayedWithSubtitlesPauseSeekAndFullScreen()
    {
        // F8 plays the floor's solution, which reads the watch log: its rule unlocks the archive n6_quart (storyboard, no webm).
        string output = Play(HostN6, "wait 1\npress F8\nwait 1.5\nscreen\nstate\npress X\nstate\npress P\nwait 1\nscreen\npress P\npress RightArrow\nscreen\n");
        Assert.Contains("CHAPTER_EFFECT video(\"unlock\", \"n6_quart\")", output);
        Assert.Contains("label: ARCHIVE — PLAN PROVISOIRE   « Relève du quart »", output);
        Assert.Contains("text 13 px: label: ARCHIVE — PLAN PROVISOIRE", output);
        Assert.Contains("text 24 px: label: ARCHIVE — PLAN PROVISOIRE", output);   // X: full screen
        Assert.Contains("CHAPTER_VIDEO commande 0 de 0 : n6_quart Paused à 2 s", output);
        Assert.Contains("❚❚ en pause", output);
        // After the second P resumes it, RightArrow moves the video on, so the same archive now
        // shows as playing at 12 s instead of paused at 2 s.
        Assert.Contains("CHAPTER_VIDEO commande 2 de 0 : n6_quart Playing à 12 s", output);
        Assert.Contains("label: Technicienne — Et la vanne de la tour ? Elle force encore.", output);
    }

    [Fact]
    public void EndOfFloorShowsDebriefSavesChronicleAndStatsAndTheNotebookTabsShowThem()
    {
        string output = Play(HostN6, "wait 1\npress F8\nwait 20\nscreen\npress J\nwait 0.3\nscreen\nclick Chronique\nwait 0.3\nscreen\n"
            + "click Bilan\nscreen\nclick Privé\nscreen\nclick Chronologie\nwait 0.3\nscreen\nclick Enquête\nwait 0.3\nscreen\nclick Documents\nwait 0.3\nscreen\n");
        Assert.Contains("CHAPTER_AUTOPLAY fin N-6 (étage gagné)", output);
        Assert.Contains("box: BILAN — N−6 · Tour des vannes", output);
        Assert.Contains("n6_quart · Quai · vue · trouvée par Marchand", output);
        Assert.Contains("Technicienne : Et la vanne de la tour ? Elle force encore.", output);   // seen: its transcript
        // The selected notebook tab is the one shown in brackets, Chronique after its click.
        Assert.Contains("toolbar: Archives | [Chronique] | Bilan", output);
        Assert.Contains("— N-6 —", output);
        Assert.Contains("Archive retrouvée : n6_quart.", output);
        Assert.Contains("label: BILAN — N−6 · Tour des vannes", output);
        Assert.Contains("label: Rien de privé pour l'instant.", output);
        Assert.Contains("toggle [ ]: n6_quart", output);
        Assert.Contains("label: Nuit de la relève — Le dernier quart enregistré au quai", output);
        Assert.Contains("ENQUÊTE — ce que la chronologie a établi :", output);
        Assert.Contains("Journal de quart. Mot du terminal : ", output);
        // The save is read once the run is over. Line endings are dropped so that the multi-line
        // JSON matches on any platform, with the stats and the chronicle both keyed by N-6.
        string save = File.ReadAllText(Path.Combine(data, "campagne_1.json"));
        Assert.Contains("\"floorStats\": {\n    \"N-6\"", save.Replace("\r", ""));
        Assert.Contains("\"chronicles\": {\n    \"N-6\"", save.Replace("\r", ""));
        Assert.Contains("\"n6_quart\"", save);
    }

    [Fact]
    public void AFinishedCampaignUnlocksTheToolsAndCUsesTheOneEquipped()
    {
        // Tools without a floor gate come with an ending: reach it on the Surface, then continue the campaign on N−6.
        Assert.Contains("CHAPTER_END ", Play("--mode host --floor Surface --seed 3 --no-intro", "wait 1\npress F8\nwait 60\n"));
        // This run relies on the save the Surface run wrote, so the two Play calls must stay in
        // this order. The tool's button is clicked by its whole text, description included.
        string output = Play("--mode host --continue --floor N-6 --seed 3 --no-intro", "wait 1\npress B\n"
            + "click Chaufferette — Posée, chauffe 2 m autour d'elle pendant 40 s ; contre une porte givrée, la dégèle en 20 s.\n"
            + "click Équiper\nwait 0.5\npress B\npress C\nwait 0.5\nscreen\nstate\n");
        Assert.Contains("CHAPTER_TOOL Équipé : Chaufferette", output);
        Assert.Contains("CHAPTER_TOOL_USE chaufferette", output);
        Assert.Contains("box: Chaufferette posée : 40 s de chaleur.", output);
        // The HUD line names the equipped tool and the C key that uses it.
        Assert.Contains("label: Outil : Chaufferette (1) · C", output);
        Assert.Contains("light Chaufferette: on", output);
    }
}
