using System.IO;
using System.Text.RegularExpressions;

namespace ChapterCore.Tests;

/// <summary>N−3's rules by their keys, from the game's start (seed 3: the paillasses 79 and 12 give the code 7912, the purge
/// lasts 25 s). The player arrives on the landing at (12.7, 5.9) facing +z: the shelter's keypad is west (A 1.53 s), the store
/// with the emergency recall north (W 2 s), the store's door to the shaft on its west wall.</summary>
public class RuleEffectsTests : GameRun
{
    const string Host = "--mode host --floor N-3 --seed 3 --no-intro";
    // The keypad's panel button, by its label with or without the Enter reminder (the one that is not drawn prints a line).
    const string Code = "wait 1\nhold A 1.53\npress E\ntype 7912\nclick Valider\nscreen\npress Escape\n";

    static int Second(string output, string effect) => int.Parse(Regex.Match(output, Regex.Escape("CHAPTER_EFFECT " + effect) + @" @(\d+)s").Groups[1].Value);

    /// The code opens the shaft door and unlocks the store's (held shut by ice); the recall in the store springs its trap:
    /// the store's door shuts and locks, the siren sounds while the purge counts down its drawn delay, a second press is
    /// refused, and the purge fails the floor.
    /// Sprung then won in time, the purge stops and the debrief counts the trap and ÉCHO's hint.
    [Fact]
    public void TheRecallSpringsItsTrapShutsTheStoreSoundsTheSirenAndItsCountdownFailsTheFloor()
    {
        string output = Play(Host, Code + "hold D 1.53\nhold W 2\npress E\npress E\nwait 0.5\nscreen\n"
            + "hold S 0.42\nhold A 0.38\npress E\nwait 30\nscreen\n");
        var screens = output.Split("--- screen ---");
        Assert.Contains("clavier.submit(7912) -> Done", output);
        Assert.DoesNotContain("Sirène", screens[1]);
        Assert.Contains("CHAPTER_EFFECT trap(\"reserve\", \"rappel\")", output);
        Assert.Contains("CHAPTER_EFFECT whisper(\"n3.murmure\")", output);
        Assert.Contains("CHAPTER_SAY echo : Le rappel ne répond plus.", output);
        Assert.Contains("label: ⚠ Sirène d'alarme — ", screens[2]);
        Assert.Contains("porte_reserve.open(0) -> Refused", output);
        Assert.Contains("CHAPTER_EFFECT despawn(\"fiole\")", output);
        Assert.InRange(Second(output, "fail(\"timeout\")") - Second(output, "trap(\"reserve\", \"rappel\")"), 24, 26);
        Assert.Contains("box: SECTION ÉCHOUÉE — Le temps est écoulé.", screens[3]);

        string won = Play(Host, "wait 1\nhold W 2\npress E\npress F8\nwait 30\nscreen\n");
        Assert.Contains("CHAPTER_AUTOPLAY fin N-3 (étage gagné)", won);
        Assert.DoesNotContain("fail(", won);
        Assert.Contains("Indices d'ÉCHO : 1", won);
        Assert.Contains("Pièges d'ÉGIDE : 1 subi(s), 0 évité(s)", won);
        Assert.Contains("Marchand déclenche un piège d'ÉGIDE : Réserve.", won);
    }

    /// The autopilot leaves the recall alone: the trap counts as avoided. The accepted code raises the lab's own event, whose
    /// rule marks the shaft and puts the sample down in it. The visit count is carried by the campaign: resumed, the floor
    /// knows it was already crossed.
    [Fact]
    public void AutoplayAvoidsTheTrapSpawnsTheSampleAndTheNextVisitRemembersTheFirst()
    {
        string output = Play(Host, "wait 1\npress F8\nwait 3\nscreen\nstate\n");
        Assert.Contains("CHAPTER_EFFECT objective(\"n3.objectif\")", output);
        Assert.Contains("CHAPTER_EFFECT checkpoint(\"puits\")", output);
        Assert.Contains("Pièges d'ÉGIDE : 0 subi(s), 1 évité(s)", output);
        Assert.Contains("Piège d'ÉGIDE évité : Réserve.", output);
        Assert.Contains("item Fiole d'échantillon at 5 11 · velocity 0", output);
        Assert.DoesNotContain("déjà passés", output);
        Assert.Contains("\"n3_passages\": 1", File.ReadAllText(Path.Combine(data, "campagne_1.json")));

        string again = Play(Host + " --continue", "wait 1\nscreen\n");
        Assert.Contains("label: ÉCHO — Le palier. Le puits se déverrouille au clavier de l'abri. On connaît le chemin : on est déjà passés par ici.", again);
    }

    /// New game plus plays the floor's alternate form (another code) and reads the instructions' new-game-plus variant;
    /// asking for a hint where there is none says the floor's own line in place of the common one.
    [Fact]
    public void NewGamePlusReadsTheAlternateFormInTheInstructionsVariantAndTheFloorsOwnNoHintLine()
    {
        string output = Play(Host + " --chapter-test ngplus", "wait 1\nhold D 0.62\npress E\nscreen\npress Escape\npress H\nwait 0.5\n");
        Assert.Contains("CHAPTER_FORM N-3 code_labo forme 8137", output);
        Assert.Contains("label: Consigne du laboratoire, corrigée à la main — code du puits : 8137. Ne touchez pas au rappel d'urgence de la réserve.", output);
        Assert.Contains("CHAPTER_SAY echo : Pas d'indice ici : tout est sur la consigne du palier.", output);
    }
}
