using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ChapterCore.Tests;

/// <summary>The text tables (text.fr.json, text.en.json): every key the game looks up is written in both, played from the start
/// in French, then in English (Options → Langue): the intro after "Lancer l'expédition", a hint asked twice and the paid manual
/// page, the debrief, a refuge's difficulty change, Extras → Chronique, and the Surface's ending.</summary>
public class TextTablesTests : GameRun
{
    // The menu's words in each language: new game, local network, launch, back to the menu, continue, Easy, resume, Extras, chronicle.
    static readonly string[] French = { "Nouvelle partie", "Réseau local", "Lancer l'expédition", "Quitter vers le menu", "Continuer", "Difficulté : Facile", "Reprendre", "Extras", "Chronique" };
    static readonly string[] English = { "New game", "Local network", "Start the expedition", "Quit to the menu", "Continue", "Difficulty: Easy", "Resume", "Extras", "Chronicle" };

    // A new game's intro (skipped after its crew card), two H then a third once the wait is over (the paid page), N-7 won;
    // back to the menu, N-6 continued: the difficulty changed in its refuge, the floor won; Extras → Chronique.
    string Campaign(string[] w) => Play("--seed 3", (w == English ? "wait 1\nclick Options\nclick Jeu\nset Langue = English\nclick Retour\n" : "")
        + $"wait 1\nclick {w[0]}\nclick {w[1]}\nwait 1\nclick {w[2]}\nwait 3\nscreen\nwait 6\nscreen\nhold Space 1.2\nwait 1\nscreen\nwait 9\n"
        + "press H\nwait 1\npress H\nwait 21\npress H\nwait 1\npress F8\nwait 12\n"
        + $"press Escape\nclick {w[3]}\nwait 5\nclick {w[4]}\nclick {w[1]}\nwait 1\nclick {w[2]}\nwait 3\n"
        + $"hold S 1.8\npress Escape\nclick {w[5]}\nclick {w[6]}\npress F8\nwait 30\npress Escape\nclick {w[3]}\nwait 5\nclick {w[7]}\nclick {w[8]}\nscreen\n");

    string Surface() => Play("--mode host --floor Surface --seed 3 --no-intro", "wait 1\npress F8\nwait 60\nscreen\n");

    // What the player reads: the screens' lines, the voices and the narration, the debrief's lines.
    static string[] Shown(string output) => output.Split('\n')
        .Select(l => Regex.Replace(l.Trim(), @"^(label: |box: |CHAPTER_NARRATE |CHAPTER_SAY \w+ : |CHAPTER_DEBRIEF )", ""))
        .SelectMany(l => l.Split(" | ")).Where(l => !l.StartsWith("CHAPTER_")).ToArray();

    // The texts that come from the tables: the intro's cards, the voices and the narration, the chronicle's lines without their clock.
    static string[] Texts(string output)
    {
        string intro = Regex.Match(output, "CHAPTER_INTRO début[^\n]*(.*?)CHAPTER_INTRO fin", RegexOptions.Singleline).Groups[1].Value;
        var voices = Regex.Matches(output, @"^CHAPTER_(?:SAY \w+ :|NARRATE) (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
        var chronicle = Regex.Matches(output, @"\d\d:\d\d — ([^|\n]*)").Select(m => m.Groups[1].Value.Trim());
        return Shown(intro).Where(l => !l.StartsWith("---")).Concat(voices).Concat(chronicle).Where(l => l.Any(char.IsLower)).Distinct().ToArray();
    }

    [Fact]
    public void EveryTextTheGameLooksUpIsWrittenInFrenchAndInEnglish()
    {
        string french = Campaign(French) + Surface();
        Directory.Delete(data, true);
        string english = Campaign(English) + Surface();

        foreach (string output in new[] { french, english })
        {
            // Each was played through: the intro, N-7 and N-6 won, the Surface's end.
            Assert.Contains("CHAPTER_INTRO fin", output);
            Assert.Contains("CHAPTER_AUTOPLAY fin N-6", output);
            Assert.Contains("CHAPTER_EPILOGUE fin seuls", output);
            // A key is never shown: neither a dotted key nor a chronicle kind.
            string[] raw = Shown(output).Where(l => Regex.IsMatch(l, @"(?<![\w.])[a-z][a-z0-9_]*(\.[a-z0-9_]+)+(?![\w])|\d\d:\d\d — [a-z]+_[a-z_]+")).ToArray();
            Assert.Empty(raw);
        }
        Assert.Contains("label: Station immergée", french);
        Assert.Contains("Pas d'autre indice pour l'instant", french);
        Assert.Contains("Page payante : les horloges avancent de 20 secondes.", french);
        Assert.Contains("Difficulté Facile", french);
        Assert.Contains("CHRONIQUE\n— N-7 —\n", french);
        Assert.Contains("Paid page: the clocks move forward 20 seconds.", english);
        Assert.Contains("Difficulty Easy", english);
        Assert.Contains("CHRONICLE\n— N-7 —\n", english);
        // In English no sentence of the tables is left in French (a key missing from text.en.json shows its French text).
        // Only the autopilot (F8, a test key of the game) speaks a line written in its code.
        string[] untranslated = Texts(english).Intersect(Texts(french)).Where(l => !l.StartsWith("Pilotage automatique")).ToArray();
        Assert.Empty(untranslated);
    }
}
