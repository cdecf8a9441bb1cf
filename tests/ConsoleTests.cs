using BepInEx;
using SI.Core;
using StandInGame;
using Xunit;

namespace EasyTrainingTalks.Tests;

/// <summary>
/// The developer console (job 11), through the stand-in game: it is on while BepInEx/easytalk_console.on exists,
/// reads the commands written into easytalk_console.txt and answers in easytalk_console_out.txt.
/// </summary>
public class ConsoleTests
{
    static string InFile => Path.Combine(Paths.BepInExRootPath, "easytalk_console.txt");

    static string OutFile => Path.Combine(Paths.BepInExRootPath, "easytalk_console_out.txt");

    /// <summary>Starts the game with the console on. The game starts once per test run; when an earlier test started
    /// it without the switch file, the hooks are set here as Load sets them.</summary>
    static Session Start()
    {
        Directory.CreateDirectory(Paths.BepInExRootPath);
        File.WriteAllText(Probe.SwitchFile, "");
        var game = Session.Start();
        if (!HarmonyLib.Harmony.HasAnyPatches(EasyTrainingTalksPlugin.Guid))
            EasyTrainingTalksPlugin.StartDevelopmentTools();
        game.Do("key escape");
        // The switch file is looked for every 5 s.
        game.Do("wait 5.5");
        File.Delete(OutFile);
        return game;
    }

    /// <summary>Writes the commands for the console, runs the game on and gives what the console answered.</summary>
    static string Ask(Session game, float seconds, params string[] commands)
    {
        File.WriteAllLines(InFile, commands);
        game.Do($"wait {seconds}");
        Assert.False(File.Exists(InFile), "the console left its command file");
        var answers = File.ReadAllText(OutFile);
        File.Delete(OutFile);
        return answers;
    }

    static void Stop(Session game)
    {
        File.Delete(Probe.SwitchFile);
        game.Do("wait 5.5");
    }

    [Fact]
    public void TheConsoleAnswersEachCommandOfItsFileFromTheGamesData()
    {
        var game = Start();
        try
        {
            var answers = Ask(game, 5, "# a comment", "selfcheck", "num EasyTalk.Console 7", "get EasyTalk.Console",
                "num EasyTalk.Console seven", "select 2001", "nosuch");

            Assert.Contains("> selfcheck", answers);
            Assert.DoesNotContain("a comment", answers);
            Assert.Contains("  self-check ok", answers);
            Assert.Contains("  EasyTalk.Console = 7", answers);
            Assert.Contains("  7 [Int32]", answers);
            // A command that fails is answered with its error, and the lines after it still run.
            Assert.Contains("error: FormatException", answers);
            Assert.Contains("  selected 2001, ref PersonReference[1:2001], role 1:", answers);
            Assert.Contains("unknown command", answers);

            // The selection stays held for the next commands: the player's control-panel talks, section by section.
            answers = Ask(game, 5, "sections 0 1");
            Assert.Contains("    [0] action 544892514 [UInt32]", answers);
            Assert.Contains("      ref 0: PersonReference[1:2001]", answers);
            Assert.Contains("  sections done", answers);
        }
        finally
        {
            Stop(game);
        }
    }

    [Fact]
    public void TheHooksSeeATalkReplyCarryOutItsNewsActionAndHideOnKeepsItsCardClosed()
    {
        var game = Start();
        // A player of the manager's team not talked to yet, whose praise answer offers to set him a target (a reply
        // that opens a card); the test leaves him as it found him, as the game is shared.
        var players = game.World.PlayersOf(game.World.MainTeam).ToList();
        var player = players.First(p => p.Praise?.Offers.Contains(1686) == true);
        var talked = player.Talked;
        player.Talked = false;
        var at = $"Human.Team.Players {players.IndexOf(player)}";
        var target = (player.Praise.Header == null ? "Actions.AllActions." : "Actions.AllActions.0.SubmenuActionsList.") + player.Praise.Offers.IndexOf(1686);
        const string speakTo = "EasyTalk.T.P.ConversationEditSession.SpeakTo";
        try
        {
            Ask(game, 2, $"hold EasyTalk.T.P {at}", $"hold EasyTalk.T.Records {at}", "hold EasyTalk.T.Human Human",
                "hold EasyTalk.T.G Game", "num EasyTalk.T.ID 1800548932");
            Ask(game, 2, "hold EasyTalk.T.potentialconversation EasyTalk.T.G.Action.Items 0.ActionData.PotentialConversation");
            Assert.Contains("  sending action 1800548932", Ask(game, 2, $"act {speakTo} Actions.AllActions.0"));

            var answers = Ask(game, 2, "hide on", $"act {speakTo} {target}");

            // The game carries the reply's news action out through the hooked methods, the card last, kept closed.
            Assert.Contains("  cards kept closed", answers);
            Assert.Contains("window HandleAction: list of 1", answers);
            Assert.Contains($"  [0] PersonReference[1:{player.Uid}]", answers);
            Assert.Matches(@"window OpenDynamicCard identifier \d+ action \d+ card \d+ \(kept closed\)", answers);
            Assert.DoesNotContain(ManualSingleton<PanelManager>.Instance.Stack, p => p.ID.name.StartsWith("DynamicCard"));
            // The reply's references are kept for win.
            Assert.Contains($"  EasyTalk.W = PersonReference[1:{player.Uid}]", Ask(game, 1, "win EasyTalk.W 0"));
        }
        finally
        {
            Ask(game, 2, "hide off", $"act {speakTo} Actions.ExitActions.0");
            player.Talked = talked;
            Stop(game);
        }
    }
}
