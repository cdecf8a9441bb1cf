using System.Diagnostics;
using BepInEx;
using StandInGame;

namespace EasyTrainingTalks.Tests;

/// <summary>
/// What the tests of the stand-in game share: the settings file, the dump's lines and their depth, and the training
/// screen with the preview open.
/// </summary>
internal static class Steps
{
    public static string Cfg => Path.Combine(Paths.BepInExRootPath, "config", EasyTrainingTalksPlugin.Guid + ".cfg");

    public static string Log() => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

    /// <summary>The dump's lines, trimmed.</summary>
    public static List<string> Dump(Session game) =>
        game.Do("dump").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();

    public static int Indent(string line) => line.Length - line.TrimStart().Length;

    /// <summary>The game on the training screen with the preview open <paramref name="seconds"/> after the click, which
    /// comes <paramref name="shown"/> seconds after the screen shows.</summary>
    public static Session Preview(float seconds, float shown = 3)
    {
        var game = Session.Start();
        game.Do("key escape");
        game.Do("screen training");
        game.Do($"wait {shown}");
        game.Do("click Easy Talk");
        game.Do($"wait {seconds}");
        return game;
    }
}

/// <summary>
/// The start on a world file of the test output in a process of its own, by default the older game's (a product name
/// with " 26"), as the plug-in picks its paths once a process: it runs in a new folder, reads the script and quits.
/// </summary>
internal static class OlderGame
{
    /// <summary>What the game printed, and the folder it ran in (its BepInEx folder holds the log and settings).</summary>
    public static (string Output, string Folder) Run(string script, string world = "world-26.json")
    {
        // Under the test output, so the runs go with it rather than piling up in the temporary folder.
        var folder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "older-game", Path.GetRandomFileName())).FullName;
        var start = new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "Game.dll"), Path.Combine(AppContext.BaseDirectory, world)])
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using var game = Process.Start(start)!;
        game.StandardInput.Write(script + "\nquit\n");
        game.StandardInput.Close();
        var output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return (output, folder);
    }
}
