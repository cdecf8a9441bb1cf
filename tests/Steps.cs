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

    /// <summary>The dump's lines, trimmed.</summary>
    public static List<string> Dump(Session game) =>
        game.Do("dump").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();

    public static int Indent(string line) => line.Length - line.TrimStart().Length;

    /// <summary>The game on the training screen with the preview open <paramref name="seconds"/> after the click.</summary>
    public static Session Preview(float seconds)
    {
        var game = Session.Start();
        game.Do("key escape");
        game.Do("screen training");
        game.Do("wait 3");
        game.Do("click Easy Talk");
        game.Do($"wait {seconds}");
        return game;
    }
}
