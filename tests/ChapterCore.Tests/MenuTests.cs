/*
 * Drives the game from its title menu with scripted input and checks the printed screens, log
 * markers and saved JSON files. The flows covered are a new game through difficulty, slot, lobby
 * and intro; continuing a saved campaign with pause and a refuge-only difficulty change; joining
 * by code or by address; the extras screens; and the profile cosmetic with a free-run best score.
 * Several tests first call SaveAfterN7 so that slot 1 holds a campaign at N-6, and read it back
 * through Save. Output is split on the screen marker so each capture can be checked alone, and
 * piece 0 holds only what came before the first one.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Submersion.Model;

namespace ChapterCore.Tests;

/// <summary>The main menu's jobs (GameMenu, UI Toolkit), run from the game's start without arguments.
/// Its options (display, audio, controls, language) are run in SettingsTests.</summary>
public class MenuTests : GameRun
{
    /// <summary>
    /// Only a seed, with no mode or floor, so the game opens on its title menu rather than in a
    /// level.
    /// </summary>
    const string Menu = "--seed 3";

    /// <summary>A campaign whose floor N-7 was won: saved in slot 1 at N-6, with its chronicle, profile and stats.</summary>
    void SaveAfterN7() => Play("--mode host --floor N-7 --seed 3 --no-intro", "wait 1\npress F8\nwait 12\n");

    /// <summary>
    /// Reads the campaign file of a slot from the test's data folder; it throws if that slot was
    /// never written, so call it only for slots the test expects to exist.
    /// </summary>
    string Save(int slot) => File.ReadAllText(Path.Combine(data, "campagne_" + slot + ".json"));

    [Fact]
    public void NewGameWithDifficultyAndSlotOpensTheLobbyThenTheIntroAndN7()
    {
        // The slot is changed to 2 before local network is chosen, so the campaign must be written
        // to slot 2 and slot 1 must stay absent; holding Space for 3 seconds skips the intro.
        string output = Play(Menu, "wait 1\nscreen\nclick Nouvelle partie\nclick Facile\nclick Changer d'emplacement\nclick Emplacement 2\n"
            + "screen\nclick Réseau local\nwait 1\nscreen\nclick Lancer l'expédition\nwait 2\nscreen\nhold Space 3\nwait 3\nscreen\n");
        // In captures, buttons print as bracketed labels, text fields as angle-bracketed text, and
        // a trailing (off) or (focus) marks a disabled or focused control.
        Assert.Contains("PROJECT ECHO\nESCAPE GAME COOPÉRATIF  ·  1 À 4 JOUEURS\n[Nouvelle partie]", output);
        Assert.Contains("Horloges plus longues", output);   // Facile's summary
        Assert.Contains("Emplacement 2 · libre", output);
        // The lobby shows one of four places taken, with the host connected and the next place
        // free.
        Assert.Contains("SALON\nRéseau local · port 7777\nÉQUIPE · 1 / 4\nT-1 Marchand\nconnecté\nT-2 Benali\nplace libre", output);
        Assert.Contains("CHAPTER_INTRO début", output);
        Assert.Contains("label: Maintenir Espace : passer", output);
        Assert.Contains("CHAPTER_INTRO fin", output);
        Assert.Contains("CHAPTER_LOGIC N-7", output);
        Assert.Contains("label: OBJECTIF — N−7 · Salle des pompes", output);
        // Facile is stored as difficulty 1 in the chosen slot's file.
        Assert.Contains("\"difficulty\": 1", Save(2));
        Assert.False(File.Exists(Path.Combine(data, "campagne_1.json")));
    }

    [Fact]
    public void ContinueResumesTheSavedFloorWherePauseResumesChangesDifficultyInTheRefugeAndLeaves()
    {
        // Leaves slot 1 at N-6, which is what Continuer must offer.
        SaveAfterN7();
        // Holding S for 1.8 seconds moves from the quay into the refuge, where the second pause
        // offers the difficulty buttons.
        string output = Play(Menu, "wait 1\nscreen\nclick Continuer\nscreen\nclick Réseau local\nwait 1\nclick Lancer l'expédition\nwait 3\n"
            + "press Escape\nscreen\nclick Reprendre\nscreen\n"
            + "hold S 1.8\npress Escape\nclick Difficulté : Facile\nscreen\nclick Reprendre\n"
            + "press Escape\nclick Quitter vers le menu\nwait 2\nscreen\n"
            + "click Continuer\nclick Réseau local\nwait 1\nclick Lancer l'expédition\nwait 3\npress Escape\nclick Quitter le jeu\nscreen\n");
        // Shown floors use a minus sign (N−6) while log markers and JSON keep the hyphen (N-6).
        Assert.Contains("[Continuer · étage N−6 · ", output);
        Assert.Contains("CONTINUER\nemplacement 1 · étage N−6 · ", output);
        Assert.Contains("CHAPTER_SAVE reprise", output);
        Assert.Contains("CHAPTER_LOGIC N-6", output);
        // Resuming a save never replays the chapter intro.
        Assert.DoesNotContain("CHAPTER_INTRO", output);
        // Captures: 1 title, 2 continue screen, 3 pause on the quay, 4 after Reprendre, 5 pause in
        // the refuge, 6 title again.
        string[] screens = output.Split("--- screen ---");
        // In the quay: pause without the difficulty, which only a refuge offers; Reprendre closes it.
        Assert.Contains("PAUSE\nLa partie continue pour l'équipe.\n[Reprendre]\n[Options]\n[Quitter vers le menu]", screens[3]);
        Assert.DoesNotContain("Difficulté", screens[3]);
        Assert.DoesNotContain("PAUSE", screens[4]);
        Assert.Contains("label: OBJECTIF — N−6", screens[4]);
        // In the shelter (refuge): the change is made and saved.
        Assert.Contains("[Difficulté : Normal · au refuge seulement]\n[▶ Difficulté : Facile · en cours] (off)", screens[5]);
        Assert.Contains("\"difficulty\": 1", Save(1));
        // Back to the title (the campaign is there to continue again), then Quitter le jeu ends the game before the last `screen`.
        Assert.Contains("[Nouvelle partie]\n[Rejoindre une partie]\n[Continuer · étage N−6 · ", screens[6]);
        // Seven pieces means six captures: the last `screen` command printed nothing because the
        // game had already quit.
        Assert.Equal(7, screens.Length);
    }

    [Fact]
    public void JoinRefusesAShortCodeAndSaysWhyACodeOrAnAddressFails()
    {
        // "ab-" shows as AB, so the field upper-cases and drops the dash; the short code is
        // refused, and typing "12cd" completes it to six characters.
        string output = Play(Menu, "wait 1\nclick Rejoindre une partie\ntype ab-\nclick Rejoindre\nscreen\ntype 12cd\nclick Rejoindre\nwait 5\nscreen\n"
            + "click Réseau local ou VPN\ntype 127.0.0.1\nclick Rejoindre l'adresse\nwait 1\nscreen\nwait 20\nscreen\n");
        string[] screens = output.Split("--- screen ---");
        Assert.Contains("REJOINDRE\nLe code s'affiche dans le salon de l'hôte : colle-le ici.\n<AB> (focus)\n[Coller]\n[Rejoindre]\n[Réseau local", screens[1]);
        Assert.Contains("<AB12CD>", screens[2]);
        Assert.Contains("Le mode En ligne n'est pas encore activé dans cette version.", screens[2]);
        // One second after joining the address the lobby is still connecting; twenty seconds later
        // it has given up with the no-answer message.
        Assert.Contains("SALON\nConnexion à l'équipe…", screens[3]);
        Assert.Contains("<127.0.0.1>", screens[4]);
        Assert.Contains("Personne ne répond à cette adresse.", screens[4]);
    }

    [Fact]
    public void ExtrasShowTheChronicleSlotsWithATeamCopyCreditsAndTheWeeklyChallenge()
    {
        SaveAfterN7();
        Directory.CreateDirectory(Path.Combine(data, "equipe"));   // a team copy, as a teammate's game receives it
        // The team copy is slot 1's file as is, so it shows floor N−6 and Normal.
        File.WriteAllText(Path.Combine(data, "equipe", "copie_3.json"), Save(1));
        string output = Play(Menu, "wait 1\nclick Extras\nscreen\nclick Chronique\nscreen\nclick Retour\nclick Parties sauvegardées\nscreen\n"
            + "click Reprendre en hôte\nscreen\nclick Retour\nclick Extras\nclick Crédits\nscreen\nclick Retour\nclick Défi de la semaine\nscreen\n");
        // Captures: 1 extras, 2 chronicle, 3 saved games, 4 continue after resuming the copy, 5
        // credits, 6 weekly challenge.
        string[] screens = output.Split("--- screen ---");
        Assert.Contains("CHRONIQUE\n— N-7 —\n", screens[2]);
        Assert.Contains("[▶ Emplacement 1 · étage N−6 · Normal · ", screens[3]);
        Assert.Contains("[Emplacement 2 · vide] (off)", screens[3]);
        Assert.Contains("COPIES D'ÉQUIPE\n[Reprendre en hôte : étage N−6 · Normal · reçue le ", screens[3]);
        // Resuming the team copy as host writes it into slot 2, the slot that was empty.
        Assert.Contains("CONTINUER\nemplacement 2 · étage N−6", screens[4]);
        Assert.Contains("\"floor\": \"N-6\"", Save(2));
        Assert.Contains("CRÉDITS\nPROJECT ECHO — nom de code « Submersion »", screens[5]);
        // The week's challenge: its floor (N-7 to N-1) is in the content, so it is offered every week with its two modifiers.
        var week = WeeklyChallenge.For(DateTimeOffset.UtcNow);
        Assert.Contains("Défi de la semaine · semaine " + week.Week, screens[1]);
        Assert.Contains($"DÉFI DE LA SEMAINE\nSemaine {week.Week} de {week.Year} · étage {week.Floor.Replace('-', '−')}", screens[6]);
        // Lines starting with "·  " are the challenge's modifiers, and there must be exactly two.
        Assert.Equal(2, Regex.Matches(screens[6], "^·  ", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void ProfileCosmeticIsSavedAndWornAndAFreeRunKeepsItsBestScore()
    {
        SaveAfterN7();
        // After choosing the cosmetic, the script wins N−7 as a free chapter with F8, quits to the
        // menu and opens the free chapter list again.
        string output = Play(Menu, "wait 1\nclick Extras\nclick Profil\nscreen\nclick Combinaison noire\nscreen\nclick Retour\n"
            + "click Chapitre libre\nclick N−7\nclick Réseau local\nwait 1\nclick Lancer l'expédition\nwait 2\npress F8\nwait 12\n"
            + "press Escape\nclick Quitter vers le menu\nwait 2\nclick Extras\nclick Chapitre libre\nscreen\n");
        string[] screens = output.Split("--- screen ---");
        Assert.Contains("[Combinaison noire · étage N−7 fini]", screens[1]);   // unlocked by the won floor
        Assert.Contains("[Combinaison bordeaux (verrouillé) · étage N−6 fini] (off)", screens[1]);
        Assert.Contains("[▶ Combinaison noire · étage N−7 fini]", screens[2]);
        Assert.Contains("\"combinaison\": \"combinaison_noir\"", File.ReadAllText(Path.Combine(data, "profil.json")));
        Assert.Contains("CHAPTER_COSMETICS 0 : combinaison_noir,", output);
        // The score is taken from the log line so the list can be checked against the exact value
        // the run produced.
        var score = Regex.Match(output, @"CHAPTER_FREE_SCORE N-7 (\d+) rang 1");
        Assert.True(score.Success);
        Assert.Contains("[▶ N−7 · meilleur score : " + score.Groups[1].Value + "]", screens[3]);
        Assert.Contains("\"floor\": \"N-6\"", Save(1));   // the campaign is left as it was
    }
}
