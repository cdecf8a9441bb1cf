using BepInEx;
using StandInGame;
using Xunit;
using static EasyTrainingTalks.Tests.Steps;

namespace EasyTrainingTalks.Tests;

/// <summary>
/// The start, through the stand-in game: <see cref="Session.Start"/> gives the one game of the test run (the engine
/// and the plug-in keep statics), so a test begins by closing what an earlier one left open (key escape) and showing
/// its own screen.
/// </summary>
public class StartTests
{
    [Fact]
    public void TheLoadedPluginMountsItsButtonAfterTheViewDropdownWithTheDaysCount()
    {
        var game = Session.Start();
        game.Do("key escape");
        game.Do("screen training");
        game.Do("wait 3");

        Assert.Contains($"[EasyTalk] {EasyTrainingTalksPlugin.Version} loaded", Log());
        Assert.True(File.Exists(Cfg));

        // The group follows the dropdown's branch in the header. With the default cutoffs the world's first team
        // has five talks: two praised ratings, one criticised, one rise and one fall of three or more attributes.
        var lines = game.Do("dump").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var dropdown = Array.FindIndex(lines, l => l.Trim() == "SIDropdown #ViewDropdown");
        Assert.True(dropdown >= 0, "no view dropdown shown");
        var next = Array.FindIndex(lines, dropdown + 1, l => Indent(l) <= Indent(lines[dropdown]));
        Assert.Equal("VisualElement #easytalk-buttons", lines[next].Trim());
        Assert.Contains("Label .buttons-button-text \"5\"", Below(lines, next));

        // A mount in an inbox message shows the count the day's reading already gave.
        game.Do("screen inbox");
        game.Do("wait 3");
        lines = game.Do("dump").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var group = Array.FindIndex(lines, l => l.Trim() == "VisualElement #easytalk-buttons");
        Assert.True(group >= 0, "no button in the inbox message");
        Assert.Contains("Label .buttons-button-text \"5\"", Below(lines, group));
    }

    [Fact]
    public void ANewerBuildInTheCatalogIsInstalledAndTheRestartNoteShowsOnTheButtonAndInTheWindow()
    {
        // The updater runs once, at load, so this game runs in a process of its own with the catalog set.
        var catalog = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "catalog", Path.GetRandomFileName()));
        var build = Directory.CreateDirectory(Path.Combine(catalog.FullName, "EasyTalks.FM27", "9.0.0"));
        File.Copy(typeof(EasyTrainingTalksPlugin).Assembly.Location, Path.Combine(build.FullName, "EasyTrainingTalks.dll"));
        Environment.SetEnvironmentVariable("EASYTALK_CATALOG", catalog.FullName);
        try
        {
            var (output, _) = OlderGame.Run("screen training\nwait 3\ndump\nclick Easy Talk\nwait 3\ndump", "world.json");
            Assert.Contains("Label .buttons-button-text \"Restart the game\" (tooltip: Version 9.0.0 installed: restart the game to use it.)", output);
            Assert.Contains("Label \"Version 9.0.0 installed: restart the game to use it.\"", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("EASYTALK_CATALOG", null);
        }
    }

    /// <summary>The lines of an element's subtree in a dump, trimmed.</summary>
    static List<string> Below(string[] lines, int at) =>
        lines.Skip(at + 1).TakeWhile(l => Indent(l) > Indent(lines[at])).Select(l => l.Trim()).ToList();
}
