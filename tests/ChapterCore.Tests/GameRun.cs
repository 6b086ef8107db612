using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ChapterCore.Tests;

/// <summary>Runs the game's start as a user runs it: `dotnet ChapterCore.dll` with the game's arguments and the typed
/// commands on standard input, saves and settings in a folder of the test's own (kept across the test's runs).</summary>
public abstract class GameRun : IDisposable
{
    protected readonly string data = Path.Combine(Path.GetTempPath(), "submersion-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(data)) Directory.Delete(data, true); }

    // examples/ChapterCore/bin/<configuration>/net10.0, the configuration being the tests' own.
    static string Start()
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        var root = bin;
        while (!Directory.Exists(Path.Combine(root.FullName, "examples"))) root = root.Parent;
        return Path.Combine(root.FullName, "examples", "ChapterCore", "bin", bin.Parent.Name, bin.Name, "ChapterCore.dll");
    }

    /// <summary>The depths of a room's water that `state` printed, in order.</summary>
    protected static float[] Water(string output, string room) => Regex.Matches(output, "water " + room + @": (\S+) m")
        .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

    protected string Play(string arguments, string typed)
    {
        var info = new ProcessStartInfo("dotnet", "\"" + Start() + "\" " + arguments)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        info.Environment["SUBMERSION_DATA"] = data;
        using var game = Process.Start(info);
        var error = game.StandardError.ReadToEndAsync();
        game.StandardInput.Write(typed);
        game.StandardInput.Close();
        string output = game.StandardOutput.ReadToEnd();
        Assert.True(game.WaitForExit(60_000), "the game did not quit");
        Assert.Equal("", error.Result);
        Assert.DoesNotContain("Exception:", output);
        return output;
    }
}
