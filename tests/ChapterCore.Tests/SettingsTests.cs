using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ChapterCore.Tests;

/// <summary>Settings, key bindings, accessibility and the game's command-line drivers, each run as a user runs them:
/// settings are set in the menu's options (`set <label> = <value>`), and `state` prints what the game set on the engine.</summary>
public class SettingsTests : GameRun
{
    // As the launcher starts the game (no arguments): the menu, a local game, its launch, the intro skipped.
    const string InPlay = "wait 1\nclick Nouvelle partie\nclick Réseau local\nwait 1\nclick Lancer\nwait 1\nhold Space 1.5\nwait 6\n";
    const string Host = "--mode host --floor N-7 --seed 3 --no-intro";

    static string[] Lines(string output, string start) => output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(start)).ToArray();

    static double Number(string line, string pattern) =>
        double.Parse(Regex.Match(line, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void SettingsApplyWhenSetAndAtTheNextStart()
    {
        // The subtitle size first, while ÉCHO's arrival line is on screen.
        string set = Play("", InPlay + "state\npress Escape\nclick Options\nclick Jeu\nset Taille des sous-titres = 1.5\nstate\nclick Affichage\n"
            + "set Mode = Fenêtré\nset Résolution = 1280\nset Qualité = Low\nset Synchronisation = off\nset Luminosité = 0.5\nset Grain = off\nset Flou = on\nset Champ de vision = 90\n"
            + "click Audio\nset Volume général = 0.4\nset Voix des IA = 0.5\nset Effets = 0.2\nset Ambiance = 0.25\nset Musique = 0.4\n"
            + "click Jeu\nset Sensibilité = 0.24\nset Inverser = on\nset Vue à la première = off\nclick Retour\nclick Reprendre\nwait 1\nstate\nmouse 100 50\nstate\n");
        Assert.DoesNotContain("Nothing to set", set);
        Assert.Equal("listener 0.8 · screen 1920x1080 FullScreenWindow · vsync 1 · quality 2", Lines(set, "listener")[0]);
        Assert.Equal("listener 0.4 · screen 1280x720 Windowed · vsync 0 · quality 0", Lines(set, "listener")[^1]);
        Assert.StartsWith("camera fov 70 ", Lines(set, "camera")[0]);
        Assert.Contains("text 18 px: label: ÉCHO — Le sas est étanche.", set);

        string next = Play("", "wait 1\nstate\n" + InPlay + "state\nmouse 100 50\nstate\n");
        foreach (var output in new[] { set, next })
        {
            Assert.Contains("listener 0.4 · screen 1280x720 Windowed · vsync 0 · quality 0", output);
            // The channels on their sources: the voice (0.35) at 50 %, the detector's clicks (0.5) at 20 %, the chapter's music and ambience.
            Assert.Contains("audio Chapter(Clone): 0.175", output);
            Assert.Contains("audio Chapter(Clone): 0.1\n", output);
            Assert.Contains("audio Son — Ambiance: 0.2\n", output);
            Assert.Contains("audio Son — Motif: 0.4\n", output);
            // The unease cue's source stays at full volume: the ambience channel scales each of its one-shots.
            Assert.Contains("audio Son — Inquiétude: 1\n", output);
            // Brightness on the scene's grade (0.3 + 0.5), carried into the screen effects' own; grain off, motion blur on.
            Assert.Contains("volume Global Volume ColorAdjustments: postExposure 0.8,", output);
            Assert.Contains("volume Post-traitement vivant FilmGrain: intensity 0,", output);
            Assert.Contains("volume Post-traitement vivant MotionBlur: intensity 0.3", output);
            // Subtitles at 150 %.
            Assert.Contains("text 27 px: label: ÉCHO — Le sas est étanche.", output);
            // Sensitivity 0.24 and the inverted vertical axis: 100 × 50 of mouse turns the view by 24° and raises it by 12°.
            var camera = Lines(output, "camera");
            Assert.StartsWith("camera fov 90 · angles 34 24 ", camera[^1]);
        }
        // First person by default is read at the next start: the camera then stands behind the diver.
        Assert.Contains("1.63 m from the player", Lines(set, "camera")[^1]);
        Assert.True(Number(Lines(next, "camera")[^1], @"([\d.]+) m from") > 3);
    }

    [Fact]
    public void LanguageTranslatesTheMenuAndTheChapterTexts()
    {
        string menu = Play("", "wait 1\nclick Options\nclick Jeu\nset Langue = English\nclick Retour\nscreen\n");
        Assert.Contains("[New game]", menu);
        Assert.Contains("[Join a game]", menu);

        string play = Play(Host, "wait 1\nscreen\n");
        Assert.Contains("label: ÉCHO — The airlock is sealed. The shaft door is at the back of the control room.", play);
        Assert.Contains("label: Lead: The door code is written down somewhere in the airlock.", play);
    }

    [Fact]
    public void AReboundActionAnswersToItsNewKeyAndResetRestoresTheDefaults()
    {
        string bound = Play("", "wait 1\nclick Options\nclick Commandes\nclick J\npress K\nscreen\n");
        Assert.Contains("Carnet\n[K]", bound);

        string play = Play(Host, "wait 1\npress J\nscreen\npress K\nscreen\n");
        var screens = play.Split("--- screen ---");
        Assert.DoesNotContain("box: CARNET", screens[1]);
        Assert.Contains("label: H : MANUEL (indice) · K : carnet · TAB : plan", screens[1]);
        Assert.Contains("box: CARNET", screens[2]);

        string reset = Play("", "wait 1\nclick Options\nclick Commandes\nclick Touches par défaut\nscreen\n");
        Assert.Contains("Carnet\n[J]", reset);
        Assert.Contains("box: CARNET", Play(Host, "wait 1\npress J\nscreen\n"));
    }

    /// The screen effects' vignette beats with a pulse while the diver wakes after the intro (0.26 + down × (0.22 + 0.08 × pulse),
    /// smoothness 0.45 + 0.35 × down); reduced flashes hold the pulse at 0.5.
    [Fact]
    public void ReduceFlashesHoldsTheScreenPulseSteady()
    {
        const string samples = "state\nwait 0.15\nstate\nwait 0.15\nstate\nwait 0.15\nstate\nwait 0.15\nstate\nwait 0.15\nstate\n";
        string output = Play("", InPlay.Replace("wait 6\n", "wait 4.5\n") + samples
            + "press Escape\nclick Options\nclick Jeu\nset Réduire = on\nclick Retour\nclick Reprendre\n" + samples);
        var pulses = Lines(output, "volume Post-traitement vivant Vignette").Select(l =>
        {
            double down = (Number(l, @"smoothness ([\d.]+)") - 0.45) / 0.35;
            return ((Number(l, @"intensity ([\d.]+)") - 0.26) / down - 0.22) / 0.08;
        }).ToArray();
        Assert.Equal(12, pulses.Length);
        Assert.True(pulses.Take(6).Max() - pulses.Take(6).Min() > 0.4, "the pulse beats: " + string.Join(" ", pulses.Take(6)));
        Assert.All(pulses.Skip(6), p => Assert.InRange(p, 0.45, 0.55));
    }

    /// Downed in the flooded hold (the fill valve opened, a dive until out of air), R is pressed once. By default held
    /// actions last while held: the diver stays down. With hold-to-toggle one press keeps the emergency revival going.
    /// The live cable's danger cue shows by default, and not once danger directions are off.
    [Fact]
    public void HoldToToggleKeepsAHeldActionGoingAndDangerDirectionsShowTheCue()
    {
        const string downed = "wait 1\nhold D 0.7\nhold W 4.2\npress E\nhold A 0.25\nhold W 3.4\nwait 5\nhold LeftCtrl 9\nwait 0.5\nscreen\npress R\nwait 2\n";
        string held = Play(Host, downed);
        Assert.Contains("label: À TERRE", held);
        Assert.Contains("label: ⚠ Tension — ", held);
        Assert.DoesNotContain("CHAPTER_EFFECT emergency", held);

        Assert.DoesNotContain("Nothing to set", Play("", "wait 1\nclick Options\nclick Jeu\nset Actions maintenues = on\nset Indiquer la direction = off\nclick Retour\n"));
        string toggled = Play(Host, downed);
        Assert.Contains("label: À TERRE", toggled);
        Assert.Contains("CHAPTER_EFFECT emergency(\"Marchand\")", toggled);
        Assert.DoesNotContain("⚠", toggled);
    }

    static (int Width, int Height) PngSize(string file)
    {
        var bytes = File.ReadAllBytes(file);
        return ((bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19], (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23]);
    }

    [Fact]
    public void MenuShotsCaptureEachScreenAndMenuFlowGoesOnToTheLobbyLaunchAndIntro()
    {
        string shots = Path.Combine(data, "captures");
        Assert.Contains("MENU_SHOTS_OK", Play("--menu-shots \"" + shots + "\"", "wait 60\nscreen\n"));
        var files = Directory.GetFiles(shots).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        Assert.Equal(new[] { "1-titre.png", "1b-manette.png", "2-nouvelle.png", "3-rejoindre.png", "3b-extras.png", "3c-continuer.png",
            "4-affichage.png", "5-audio.png", "6-commandes.png", "7-jeu.png", "8-credits.png", "9-parties.png" }, files);
        Assert.All(files, f => Assert.Equal((1920, 1080), PngSize(Path.Combine(shots, f))));

        string flow = Path.Combine(data, "parcours");
        string output = Play("--menu-shots \"" + flow + "\" --menu-flow", "wait 120\n");
        Assert.Contains("MENU_FLOW_OK étage N-7", output);
        foreach (var name in new[] { "9-salon", "10a-intro-lieu", "10e-intro-48h", "10-jeu" })
            Assert.True(File.Exists(Path.Combine(flow, name + ".png")), name);
    }

    [Fact]
    public void AdvisorTestRunsTheAdvisorSmokeMuted()
    {
        // One process holds one player: the host's pass waits for a second one and says so.
        string output = Play("--advisor-test host " + Host, "wait 1\nstate\nwait 60\n");
        Assert.Contains("ADVISOR_READY host", output);
        Assert.Contains("listener 0 ", output);
        Assert.Contains("ADVISOR_FAIL host two players", output);
    }

    [Fact]
    public void ChapterOptionsChangeTheChapter()
    {
        Play("--slot 2 --difficulty abyssal " + Host, "wait 1\npress F8\nwait 12\n");
        Assert.False(File.Exists(Path.Combine(data, "campagne_1.json")));
        string saved = File.ReadAllText(Path.Combine(data, "campagne_2.json"));
        Assert.Contains("\"seed\": 3,", saved);
        Assert.Contains("\"difficulty\": 2,", saved);

        string resumed = Play("--continue --slot 2 --mode host --floor N-6 --no-intro", "wait 1\n");
        Assert.Contains("CHAPTER_SAVE reprise " + Path.Combine(data, "campagne_2.json"), resumed);
        Assert.Contains("CHAPTER_LOGIC N-6", resumed);

        string free = Play("--free " + Host, "wait 1\npress F8\nwait 12\n");
        Assert.Contains("CHAPTER_FREE_SCORE N-7 ", free);
        Assert.True(File.Exists(Path.Combine(data, "classement.json")));
        Assert.False(File.Exists(Path.Combine(data, "campagne_1.json")));

        string workshop = Play("--mode host --floor N-6 --seed 3 --no-intro --refuge abri --trust egide=7,echo=2 --condemn reserve", "wait 1\n");
        Assert.Contains("CHAPTER_WORKSHOP refuge abri : Stopped", workshop);
        // The shipped N-6 has no condemnation cycle: the door list is read, and refused.
        Assert.Contains("CHAPTER_WORKSHOP condamnée reserve : non", workshop);

        // --echec debut: N−5's clock runs out, and the failed floor goes back to the start of the game (by default it restarts).
        string failed = Play("--mode host --floor N-5 --seed 3 --no-intro --echec debut", "wait 165\nscreen\npress Digit1\nwait 1\n");
        Assert.Contains("[1] Retour au début du jeu (N−7)", failed);
        Assert.Contains("CHAPTER_JUMP N-5 → N-7", failed);
        Assert.Contains("CHAPTER_LOGIC N-7", failed);

        // Without --mode, --no-intro leaves the intro out of the launch from the lobby.
        string launched = Play("--no-intro", "wait 1\nclick Nouvelle partie\nclick Réseau local\nwait 1\nclick Lancer\nwait 2\n");
        Assert.Contains("CHAPTER_LOGIC N-7", launched);
        Assert.DoesNotContain("CHAPTER_INTRO", launched);
    }
}
