using BepInEx;
using StandInGame;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static EasyTrainingTalks.Tests.Steps;

namespace EasyTrainingTalks.Tests;

/// <summary>
/// The training talks (jobs 2 to 4) through the stand-in game: the button group with its badge, the preview of the
/// squad's talks, and the run that holds them through the game's conversations. A test that talks to players or
/// chooses teams puts back the world file's talks and the settings file it found.
/// </summary>
public class TalkTests
{
    /// <summary>Puts back the world file's talks and the settings, and lets the plug-in read the squad again, as its
    /// next click does once the day's reading is a few seconds old.</summary>
    static void Restore(Session game, string cfg)
    {
        var file = World.Load(Path.Combine(AppContext.BaseDirectory, "world.json"));
        foreach (var (player, saved) in game.World.Players.Zip(file.Players))
            (player.Talked, player.Praise, player.Criticism) = (saved.Talked, saved.Praise, saved.Criticism);
        File.WriteAllText(Cfg, cfg);
        game.Do("key escape");
        game.Do("screen training");
        game.Do("wait 6");
        game.Do("click Easy Talk");
        game.Do("wait 2");
        game.Do("key escape");
    }

    /// <summary>The labels under an element, in the order they are shown.</summary>
    static IEnumerable<Label> Labels(VisualElement element) => (element is Label label ? [label] : Enumerable.Empty<Label>())
        .Concat(Enumerable.Range(0, element.hierarchy.childCount).SelectMany(i => Labels(element.hierarchy.ElementAt(i))));

    /// <summary>A player's row in the window's table: the nearest element around his name that holds his other
    /// texts too (position, talk, reaction where there is one, development and rating).</summary>
    static VisualElement RowOf(Session game, string name)
    {
        VisualElement row = Labels(game.Screens.Document.rootVisualElement.Q("easytalk-window")).First(l => l.text == name);
        while (Labels(row).Count() < 5)
            row = row.parent;
        return row;
    }

    /// <summary>The texts of a player's row after his name, as the dump shows them.</summary>
    static List<string> Row(Session game, string name) => Labels(RowOf(game, name))
        .Select(l => string.IsNullOrEmpty(l.text) ? "Label" : $"Label \"{l.text}\"").SkipWhile(l => l != $"Label \"{name}\"").Skip(1).ToList();

    [Fact]
    public void TheReviewMountsTheGroupWhoseBadgeCountsTheTalksOfTheSavedTeams()
    {
        var game = Session.Start();
        var cfg = File.ReadAllText(Cfg);
        try
        {
            game.Do("key escape");
            game.Do("screen review");
            game.Do("wait 3");
            var lines = Dump(game);
            var group = lines.IndexOf("VisualElement #easytalk-buttons");
            Assert.Equal("SIText \"7 of 8 trained\"", lines[group - 1]);
            Assert.Equal("Label .buttons-button-text \"5\"", lines[group + 3]);

            // The under-20s chosen in the preview are saved, and their two talks join the badge's count; the one
            // whose report the game has none of gets no talk.
            game.Do("click Easy Talk");
            game.Do("wait 1");
            game.Do("click Under 20s");
            lines = Dump(game);
            Assert.Contains("Label \"11 players · 7 talks in this batch\"", lines);
            Assert.Contains("Label \"Training report not read: 1\"", lines);
            Assert.Contains("TalkTo = 0,18", File.ReadAllText(Cfg));
            game.Do("key escape");
            Assert.Contains("Label .buttons-button-text \"7\"", Dump(game));

            // With no team chosen there is nobody to talk to, and the badge is hidden.
            game.Do("click Easy Talk");
            game.Do("wait 1");
            game.Do("click First Team");
            game.Do("click Under 20s");
            Assert.Contains("Label \"Nobody to talk to with the current cutoffs and teams.\"", Dump(game));
            Assert.Contains("TalkTo = -1", File.ReadAllText(Cfg));
            game.Do("key escape");
            Assert.DoesNotContain("Label .buttons-button-text \"7\"", Dump(game));
        }
        finally
        {
            Restore(game, cfg);
        }
    }

    [Fact]
    public void AClickReadsTheSquadAndPreviewsEachTalkWithTheSquadsCards()
    {
        var game = Preview(1);
        var lines = Dump(game);
        Assert.Contains("Label \"8 players · 5 talks in this batch\"", lines);
        // The talks go praise first, then criticism, the higher rating first within each.
        var talks = new[] { "Lukas Brandt", "Marco Bellini", "Tomas Reyes", "Daniel Okafor", "Samuel Idowu" };
        var at = talks.Select(name => lines.IndexOf($"Label \"{name}\"")).ToList();
        Assert.Equal(at.Order(), at);
        Assert.Equal(["Label \"D (R)\"", "Label \"Praise development\"", "Label \"+4\"", "Label \"7.05\""], Row(game, "Lukas Brandt"));
        Assert.Equal(["Label \"DM\"", "Label \"Criticise development\"", "Label \"-3\"", "Label \"6.92\""], Row(game, "Samuel Idowu"));
        // The squad card counts the loaned and injured, who do not train; the cutoffs are the saved ones; the one
        // already talked to and the two with nothing to be told have cards of their own.
        foreach (var shown in new[] { "8 of 10", "On loan: 1 · Injured: 1", "from 7.50", "up to 6.50", "3+ rising", "ALREADY TALKED",
            "Kenji Mori", "NO TALK", "Jonah Whitfield", "Ivan Petrov", "Confirm 5 talks" })
            Assert.Contains($"Label \"{shown}\"", lines);
    }

    [Fact]
    public void ASwitchedTalkBlinksWhileHeldARowIsLeftOutAndCancelOrEscapeCloses()
    {
        var game = Preview(1);
        // The looks of Bellini's row over a second.
        int Looks()
        {
            var looks = new HashSet<Color>();
            for (var i = 0; i < 10; i++)
            {
                game.Do("wait 0.1");
                looks.Add(RowOf(game, "Marco Bellini").resolvedStyle.backgroundColor);
            }
            return looks.Count;
        }

        // The legend comes before the table, so Bellini's tag is the second "Praise rating".
        game.Do("click 2:Praise rating");
        Assert.Equal(["Label \"M (C)\"", "Label \"Criticise training\"", "Label", "Label \"8.10\""], Row(game, "Marco Bellini"));
        Assert.True(Looks() > 1, "the switched row does not blink");
        game.Do("wait 5");
        Assert.Equal(1, Looks());
        Assert.Contains("Label \"Criticise training\"", Row(game, "Marco Bellini"));

        game.Do("click 6.92");
        var lines = Dump(game);
        Assert.Contains("Label \"8 players · 4 talks in this batch · 1 left out\"", lines);
        Assert.Contains("Label \"Confirm 4 talks\"", lines);
        Assert.Equal("Label \"out\"", Row(game, "Samuel Idowu").Last());

        game.Do("hover ?");
        Assert.Contains("Label \"HOW DEVELOPMENT IS COUNTED\"", Dump(game));
        game.Do("click Cancel");
        Assert.DoesNotContain("VisualElement #easytalk-window", Dump(game));
        game.Do("click Easy Talk");
        // Opened again, the preview starts afresh.
        Assert.Equal("Label \"Praise rating\"", Row(game, "Marco Bellini")[1]);
        game.Do("key escape");
        game.Do("wait 0.1");
        Assert.DoesNotContain("VisualElement #easytalk-window", Dump(game));
    }

    [Fact]
    public void ConfirmTalksToEachPlayerAndTheSummaryShowsHowEachTookItThenAndLater()
    {
        // The day's reading is over five seconds old, so the click shows it and reads the squad again; Confirm comes
        // before that reading lands.
        var game = Preview(0.1f, shown: 9);
        var cfg = File.ReadAllText(Cfg);
        try
        {
            game.Do("click Confirm");
            var lines = Dump(game);
            Assert.Contains("Label \"TALKING TO\"", lines);
            Assert.Contains("Label \"of 5\"", lines);
            Assert.Contains("Label \"Stop\"", lines);
            game.Do("wait 6");
            lines = Dump(game);
            Assert.Contains("Label \"5 TALKS DONE\"", lines);
            // Each took it as the world's answers say: thanked, turned the praise down, argued back under a header,
            // and said nothing, worried at the end.
            foreach (var (name, took) in new[] { ("Lukas Brandt", "Accepted"), ("Marco Bellini", "Turned down"), ("Tomas Reyes", "Accepted"),
                ("Daniel Okafor", "Displeased"), ("Samuel Idowu", "Disagreed") })
                Assert.Contains($"Label \"{took}\"", Row(game, name));
            Assert.Equal(6, game.World.Players.Count(p => p.Talked));

            // The reading that landed during the run is not kept: the badge counts anew, with nothing left to say.
            game.Do("click Close");
            game.Do("wait 3");
            Assert.DoesNotMatch("buttons-button-text \"\\d+\"", game.Do("dump"));

            // Read again, the five are no longer offered a talk, and the run's summary is offered.
            game.Do("click Easy Talk");
            game.Do("wait 3");
            lines = Dump(game);
            Assert.Contains("Label \"8 players · 0 talks in this batch\"", lines);
            Assert.Equal("Label \"6\"", lines[lines.IndexOf("Label \"ALREADY TALKED\"") + 1]);
            game.Do("click See the last summary");
            Assert.Contains("Label \"Turned down\"", Row(game, "Marco Bellini"));
            game.Do("click Back");
            Assert.Contains("Label \"See the last summary\"", Dump(game));
        }
        finally
        {
            Restore(game, cfg);
        }
    }

    [Fact]
    public void StopEndsTheRunAfterTheTalkInProgress()
    {
        var game = Preview(1);
        var cfg = File.ReadAllText(Cfg);
        try
        {
            game.Do("click Confirm");
            game.Do("click Stop");
            Assert.Contains("Label \"Stopping after this talk…\"", Dump(game));
            game.Do("wait 3");
            var lines = Dump(game);
            Assert.Contains("Label \"1 TALK DONE\"", lines);
            Assert.Contains("Label \"Stopped: 4 talks were not started.\"", lines);
            Assert.Equal(2, game.World.Players.Count(p => p.Talked));
        }
        finally
        {
            Restore(game, cfg);
        }
    }

    [Fact]
    public void OnTheOlderGameTheTalksGoThroughTheProgressReportJudgedByTheCoach()
    {
        var (output, _) = OlderGame.Run("screen training\nwait 3\nclick Easy Talk\ndump\nwait 3\ndump\nclick Confirm\nwait 6\ndump");
        // Nothing keeps the day's reading there, so the click shows the loading page first.
        Assert.Contains("Label .buttons-button-text \"Reading the squad…\"", output);
        Assert.Contains("Label .buttons-button-text \"5 players · 4 talks in this batch\"", output);
        Assert.Contains("Label .buttons-button-text \"4 talks done\"", output);
        foreach (var took in new[] { "Accepted", "Turned down", "Disagreed", "No reaction" })
            Assert.Contains($"Label .buttons-button-text \"{took}\"", output);
    }

    [Fact]
    public void ASquadThatCannotBeReadShowsSo()
    {
        var (output, _) = OlderGame.Run("screen training\nwait 3\nclick Easy Talk\nwait 4\ndump", "world-unreadable.json");
        Assert.Contains("Label \"Could not read the squad on this screen.\"", output);
    }

    [Fact]
    public void TheRunnerTellsWhyATalkWasNotDoneAndLeavesTheConversationOpenToAnotherTry()
    {
        var game = Session.Start();
        var cfg = File.ReadAllText(Cfg);
        try
        {
            game.Do("key escape");
            SquadReader.Reading reading = null;
            SquadReader.Read(r => reading = r);
            game.Do("wait 1");
            SquadPlayer Player(string name) => reading.Players.First(p => p.Name == name);
            // Since the reading, the manager has talked to Reyes himself; Okafor answers a criticism with nothing the
            // plug-in would reply; Brandt's praise stands for his criticism; Idowu's criticism was not read.
            game.World.Players.First(p => p.Name == "Tomas Reyes").Talked = true;
            game.World.Players.First(p => p.Name == "Daniel Okafor").Criticism.Offers = [1310];
            reading.PraiseConversations[Player("Lukas Brandt").Uid] = reading.CriticismConversations[Player("Lukas Brandt").Uid];
            reading.CriticismConversations.Remove(Player("Samuel Idowu").Uid);
            List<TalkRunner.Outcome> outcomes = null;
            TalkRunner.Start(reading, [(Player("Tomas Reyes"), TalkKind.PraiseRating), (Player("Daniel Okafor"), TalkKind.CriticiseRating),
                (Player("Lukas Brandt"), TalkKind.PraiseDevelopment), (Player("Samuel Idowu"), TalkKind.CriticiseDevelopment)], null, done => outcomes = done);
            game.Do("wait 6");
            Assert.Equal([TalkProblem.DidNotOpen, TalkProblem.UnknownAnswer, TalkProblem.AnswerNotOffered, TalkProblem.NotOffered],
                outcomes.Select(o => o.Problem));
            Assert.DoesNotContain(outcomes, o => o.Done);

            // Brandt, whose talk never began, is offered it again; Okafor, who answered, is not.
            SquadReader.Read(r => reading = r);
            game.Do("wait 1");
            Assert.Equal((true, false), (Player("Lukas Brandt").CanTalk, Player("Daniel Okafor").CanTalk));
        }
        finally
        {
            Restore(game, cfg);
        }
    }

    [Fact]
    public void TeamCutoffsReadBackWhatTheyWriteAndSkipWhatTheyCannotRead()
    {
        // A team given twice keeps the later entry; empty entries, and counts outside 0 to 30, are skipped.
        var parsed = TeamCutoffs.Parse("|18=7;6;3;3|| 18 =8;6.5;2;1|29=7;6;31;3|30=7;6;3;-1");
        Assert.Equal(new KeyValuePair<long, TalkSettings>(18, new TalkSettings(8, 6.5, 2, 1)), Assert.Single(parsed));

        // Written in the order of the teams, to two places, and read back the same.
        var text = new TeamCutoffs(default, new Dictionary<long, TalkSettings>
        {
            [29] = new(7.2, 6, 3, 3), [18] = new(6.8, 6.333, 0, 2, true, false),
        }).Serialize();
        Assert.Equal("18=6.8;6.33;0;2;1;0|29=7.2;6;3;3", text);
        Assert.Equal(text, new TeamCutoffs(default, TeamCutoffs.Parse(text)).Serialize());
    }
}
