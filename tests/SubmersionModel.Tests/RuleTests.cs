/*
 * Pins down the rule building blocks the floors depend on: expression evaluation and checking,
 * puzzle validation, device behaviour, seeded draws, reachability, text templates, solution replay
 * and forms. Most tests build small puzzle or floor JSON inline with the content loader's parsers,
 * so each rule is exercised in isolation. Error paths are checked by the messages the validators
 * return, or by ContentException being thrown.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;

namespace SubmersionModel.Tests;

/// <summary>The rules and error paths the floor jobs rest on.</summary>
public class RuleTests
{
    static PuzzleData Puzzles(string json) => ContentLoader.ParsePuzzles(json);

    /// <summary>
    /// "at" clamps its index: 7 picks the last value, 30, and -1 picks the first, 10. Division and
    /// modulo by zero give 0. "all" is 0 because the resolver gives "x" the value 0. The 2.5
    /// literal comes out as 2.
    /// </summary>
    [Theory]
    [InlineData("[\"at\", 7, 10, 20, 30]", 30)]
    [InlineData("[\"at\", -1, 10, 20, 30]", 10)]
    [InlineData("[\"/\", 5, 0]", 0)]
    [InlineData("[\"%\", 7, 0]", 0)]
    [InlineData("[\"-\", 5]", -5)]
    [InlineData("[\"rank\", 5, 3, 5, 9]", 1)]
    [InlineData("[\"in\", 2, 1, 2]", 1)]
    [InlineData("[\"if\", 0, 1, 2]", 2)]
    [InlineData("[\"all\", 1, \"x\"]", 0)]
    [InlineData("[\"word\", \"CAB\"]", 2216)]
    [InlineData("2.5", 2)]
    public void ExprEvaluates(string expr, int expected)
    {
        // The resolver maps "x" to 0 and every other name to 1.
        Assert.Equal(expected, Expr.Eval(JToken.Parse(expr), n => n == "x" ? 0 : 1));
    }

    [Fact]
    public void ExprCheckReportsUnknownOperatorArityAndBadWord()
    {
        var errors = new List<string>();
        // The outer "all" is accepted, and each of its three arguments must add exactly one error.
        // An unknown operator is also refused at evaluation time, by throwing.
        Expr.Check(JToken.Parse("[\"all\", [\"xor\", 1, 2], [\"not\", 1, 2], [\"word\", \"SEPTLETTRES\"]]"), "e", errors);
        Assert.Equal(3, errors.Count);
        Assert.Throws<ContentException>(() => Expr.Eval(JToken.Parse("[\"xor\", 1, 2]"), _ => 0));
    }

    [Fact]
    public void ValidatorReportsDeviceParamsRulesAndUnknownNames()
    {
        // Each device, rule and hint carries one fault. A keypad with "digits" but no "code", an
        // unknown device type, an event the keypad lacks, "open" aimed at a keypad, a rule with
        // both "on" and "when", a write to read-only "tick", an unknown and an empty action, and a
        // hint with no levels requiring an unknown variable.
        var errors = PuzzleValidator.Validate(Puzzles(@"{
          ""devices"": [
            { ""id"": ""k"", ""type"": ""keypad"", ""params"": { ""digits"": 4 } },
            { ""id"": ""v"", ""type"": ""soupape"" } ],
          ""rules"": [
            { ""on"": ""k.opened"", ""do"": [[""open"", ""k""]] },
            { ""on"": ""k.ok"", ""when"": 1, ""do"": [[""set"", ""tick"", 1], [""danse""]] },
            { ""on"": ""k.ok"", ""do"": [[[""event""], ""e""]] } ],
          ""hints"": [ { ""id"": ""h"", ""requires"": ""perdu"" } ] }"));
        foreach (var expected in new[] { "paramètre inconnu « digits »", "paramètre « code » obligatoire", "type inconnu « soupape »",
                                          "événement inconnu « k.opened »", "est un keypad, attendu door", "il faut « on » ou « when »",
                                          "« tick » est en lecture seule", "action inconnue « danse »", "action vide", "aucun palier", "variable inconnue « perdu »" })
            Assert.Contains(errors, e => e.Contains(expected));
    }

    [Fact]
    public void KeypadCodesMustFitTheirEntryForEveryDraw()
    {
        // n draws 1 or 2, so "big" is 600000 or 1200000. The validator must try every draw, not
        // just one.
        string Keypads(string code, string answer) => @"{ ""vars"": [ { ""id"": ""n"", ""pick"": [1, 2] }, { ""id"": ""big"", ""derive"": [""*"", ""n"", 600000] } ],
          ""devices"": [ { ""id"": ""k"", ""type"": ""keypad"", ""params"": { ""code"": " + code + @" } },
                         { ""id"": ""w"", ""type"": ""word_keypad"", ""params"": { ""answer"": " + answer + @" } } ] }";
        // n + 999997 gives 999998 or 999999, and both draws are accepted. The word answers are
        // accepted too.
        Assert.Empty(PuzzleValidator.Validate(Puzzles(Keypads("[\"+\", \"n\", 999997]", "[\"at\", \"n\", [\"word\", \"A\"], [\"word\", \"B\"]]"))));
        var errors = PuzzleValidator.Validate(Puzzles(Keypads("\"big\"", "[\"*\", \"n\", 27]")));
        // Only the 1200000 draw is reported for k, and the reported value for w includes 27, the
        // draw with n = 1.
        Assert.Contains(errors, e => e.Contains("« k »") && e.Contains("1200000"));
        Assert.Contains(errors, e => e.Contains("« w »") && e.Contains(" 27 "));
    }

    [Fact]
    public void DoorOpensWithBadgeOrRuleAndReportsItsEvents()
    {
        // The door needs badge 2. The button only shows that other devices leave the door's events
        // alone.
        var engine = new PuzzleEngine(Puzzles(@"{
          ""devices"": [ { ""id"": ""d"", ""type"": ""door"", ""params"": { ""badge"": 2 } },
                         { ""id"": ""b"", ""type"": ""button"" } ],
          ""rules"": [ { ""on"": ""d.opened"", ""do"": [[""say"", ""echo"", ""ouverte""]] } ] }"), 0);
        engine.Start();
        Assert.Equal(1, engine.Get("d.locked"));
        Assert.Equal(UseResult.Refused, engine.Use("d", "open", 1));
        Assert.Equal(UseResult.Done, engine.Use("d", "open", 2));
        // A successful open both unlocks and opens, and the d.opened rule queues exactly one say
        // effect.
        Assert.Equal((0, 1), (engine.Get("d.locked"), engine.Get("d.open")));
        Assert.Equal("say(\"echo\", \"ouverte\")", Assert.Single(engine.DrainEffects()).ToString());
        Assert.Equal(UseResult.UnknownAction, engine.Use("d", "danse"));
        Assert.Equal(UseResult.UnknownDevice, engine.Use("x", "open"));
    }

    [Fact]
    public void EngineDrawsBySeedAndRefusesForeignSnapshots()
    {
        // Variables a and b both draw from the eight-value pool p. Variable c takes a value in 10
        // to 99, inclusive at both ends.
        var data = Puzzles(@"{ ""pools"": { ""p"": [1, 2, 3, 4, 5, 6, 7, 8] },
          ""vars"": [ { ""id"": ""a"", ""draw"": ""p"" }, { ""id"": ""b"", ""draw"": ""p"" }, { ""id"": ""c"", ""range"": [10, 99] } ] }");
        int[] Draw(int seed) { var e = new PuzzleEngine(data, seed); return new[] { e.Get("a"), e.Get("b"), e.Get("c") }; }
        // The same seed must repeat the same draws, and two draws from one pool must differ.
        Assert.Equal(Draw(7), Draw(7));
        Assert.NotEqual(Draw(7)[0], Draw(7)[1]);
        Assert.InRange(Draw(8)[2], 10, 99);
        // A snapshot of the wrong length is refused.
        Assert.Throws<ContentException>(() => new PuzzleEngine(data, 0).Restore(new int[2]));
        // Drawing from a pool that does not exist makes the constructor itself throw. This edits
        // data after the earlier engines were built.
        data.Vars.Add(new VarData { Id = "d", Draw = "vide" });
        Assert.Throws<ContentException>(() => new PuzzleEngine(data, 0));
    }

    [Fact]
    public void ExitNeedsItsRoomAndEveryFlagItRequires()
    {
        // Reaching the exit takes two steps. The cache in room a gives "cle", which opens the link
        // to b, and the key action in b gives "vanne". The link is free when crossed from b.
        var floor = ContentLoader.ParseFloor(@"{ ""id"": ""F"", ""arrival"": ""a"", ""rooms"": [ { ""id"": ""a"" }, { ""id"": ""b"" } ],
          ""links"": [ { ""a"": ""a"", ""b"": ""b"", ""requires"": [""cle""], ""freeFrom"": ""b"" } ],
          ""actions"": [ { ""room"": ""a"", ""kind"": ""cache"", ""gives"": [""cle""] }, { ""room"": ""b"", ""kind"": ""key"", ""gives"": [""vanne""] } ],
          ""exits"": [ { ""room"": ""b"", ""requires"": [""vanne""] } ] }");
        var all = Reachability.Closure(floor, "a", new string[0]);
        Assert.True(Reachability.ExitOpen(floor, all.Rooms, all.Flags));
        // With only key actions counted, the cache never yields "cle". Room b stays out of reach
        // and the exit stays closed.
        var keyOnly = Reachability.Closure(floor, "a", new string[0], new ReachOptions { Kinds = ReachOptions.KeyOnly });
        Assert.False(Reachability.ExitOpen(floor, keyOnly.Rooms, keyOnly.Flags));
        // Starting in b, the free side of the link reaches a, and b's key action gives "vanne", so
        // the exit opens.
        var fromB = Reachability.Closure(floor, "b", new string[0], new ReachOptions { Kinds = ReachOptions.KeyOnly });
        Assert.Contains("a", fromB.Rooms);
        Assert.True(Reachability.ExitOpen(floor, fromB.Rooms, fromB.Flags));
    }

    [Theory]
    [InlineData("{n|a|b|c}", 5, "c")]
    [InlineData("{n|a|b|c}", -1, "a")]
    [InlineData("{n:°}", -3, "−3 °C")]
    [InlineData("{n:°}", 0, "+0 °C")]
    [InlineData("code {n}, {inconnu}", 42, "code 42, {inconnu}")]
    public void TextTemplateFillsHoles(string template, int n, string expected)
    {
        Assert.Equal(expected, TextTemplate.Format(template, name => name == "n" ? n : throw new ContentException(name)));
    }

    [Fact]
    public void ReplayReportsStuckAndFailedSteps()
    {
        // One wrong submission only raises k.attempts to 1, so "fail" needs a second wrong code.
        // The right code, 12, ends the chapter.
        var data = Puzzles(@"{ ""devices"": [ { ""id"": ""k"", ""type"": ""keypad"", ""params"": { ""code"": 12 } } ],
          ""rules"": [ { ""on"": ""k.ok"", ""do"": [[""end_chapter""]] }, { ""on"": ""k.ko"", ""if"": ["">"", ""k.attempts"", 1], ""do"": [[""fail"", ""alarme""]] } ] }");
        var floor = ContentLoader.ParseFloor(@"{ ""id"": ""F"", ""final"": true, ""arrival"": ""a"", ""rooms"": [ { ""id"": ""a"" } ] }");
        ReplayResult Play(string steps)
        {
            var rt = new FloorRuntime(floor, data, 0, 1);
            rt.Start();
            return FloorSolver.Replay(rt, Newtonsoft.Json.JsonConvert.DeserializeObject<FloorSolution>(steps));
        }
        Assert.Equal(ReplayStatus.Won, Play(@"{ ""steps"": [ { ""use"": ""k"", ""action"": ""submit"", ""value"": 12 } ] }").Status);
        // A wrong code, an unknown action, or an "until" that cannot be met within its max all
        // leave the floor neither won nor failed, which the replay reports as Stuck.
        Assert.Equal(ReplayStatus.Stuck, Play(@"{ ""steps"": [ { ""use"": ""k"", ""action"": ""submit"", ""value"": 1 } ] }").Status);
        Assert.Equal(ReplayStatus.Stuck, Play(@"{ ""steps"": [ { ""use"": ""k"", ""action"": ""tourner"" } ] }").Status);
        Assert.Equal(ReplayStatus.Stuck, Play(@"{ ""steps"": [ { ""until"": ""k.solved"", ""max"": 1 } ] }").Status);
        // Both submissions carry no value and are treated as wrong. The second one fails the
        // floor, and the replay reports failure at step 2.
        var failed = Play(@"{ ""steps"": [ { ""use"": ""k"", ""action"": ""submit"" }, { ""use"": ""k"", ""action"": ""submit"" } ] }");
        Assert.Equal((ReplayStatus.Failed, 2), (failed.Status, failed.Steps));
    }

    [Fact]
    public void FormsFixAVariableAndPickTheSolutionSteps()
    {
        var data = Puzzles(@"{ ""vars"": [ { ""id"": ""sens"", ""pick"": [0, 1] } ], ""forms"": { ""sens"": [7, 8] } }");
        // Forms for "sens" list 7 and 8. Seed 5 applies exactly one of them, and an engine with
        // another seed must then read that same value.
        var form = Assert.Single(PuzzleForms.Apply(data, 5));
        Assert.Equal("sens", form.Puzzle);
        Assert.Equal(form.Form, new PuzzleEngine(data, 99).Get("sens").ToString());
        var steps = new FloorSolution { Steps = { new SolutionStep { Wait = 1, Form = "sens:7" }, new SolutionStep { Wait = 2, Form = "sens:8" },
                                                  new SolutionStep { Wait = 3, Form = "sens:-" }, new SolutionStep { Wait = 4 } } };
        // With a form applied, only the step tagged with that form is kept, plus the untagged
        // step. With no form applied, the "sens:-" step is kept instead.
        Assert.Equal(new double?[] { form.Form == "7" ? 1 : 2, 4 }, steps.For(data.AppliedForms).Steps.Select(s => s.Wait));
        Assert.Equal(new double?[] { 3, 4 }, steps.For(new PuzzleData().AppliedForms).Steps.Select(s => s.Wait));
    }
}
