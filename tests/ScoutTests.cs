using BepInEx;
using SI.Core;
using StandInGame;
using UnityEngine.UIElements;
using Xunit;
using static EasyTrainingTalks.Tests.Steps;
using Record = SI.Core.Record;

namespace EasyTrainingTalks.Tests;

/// <summary>
/// The CYTATEC button beside the news headline and its scouting window (job 10), through the stand-in game. Each
/// test begins from the world file's scouting (budget, ranking, shortlists) and the window's default switches, as
/// the scouts an earlier test sent stay in the one game of the run.
/// </summary>
public class ScoutTests
{
    static Session Fresh()
    {
        var game = Session.Start();
        game.Do("key escape");
        game.World.Scouting = World.Load(Path.Combine(AppContext.BaseDirectory, "world.json")).Scouting;
        CytatecScout.SentThisSession.Clear();
        Settings.CytatecShortlistOn = Settings.CytatecSkipCostly = false;
        Settings.CytatecShortlist = "";
        Settings.CytatecShortlistDuration = 0;
        return game;
    }

    /// <summary>Shows the news, clicks the CYTATEC button and waits for the list and its prices: the CP reader runs
    /// on a thread of its own, which the list waits for up to 5 s of the game's clock.</summary>
    static Session Open()
    {
        var game = Fresh();
        game.Do("screen news");
        game.Do("wait 2");
        game.Do("click #easytalk-cytatec");
        game.Do("wait 7");
        return game;
    }

    static string[] Dump(Session game) => game.Do("dump").Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The trimmed lines of the list's row for a player (the last block naming him: the cards come first).</summary>
    static List<string> Row(string[] lines, string name)
    {
        var at = Array.FindLastIndex(lines, l => l.Trim() == $"Label \"{name}\"");
        var start = Array.FindLastIndex(lines, at, l => Indent(l) == 2);
        return lines.Skip(start).TakeWhile((l, i) => i == 0 || Indent(l) > 2).Select(l => l.Trim()).ToList();
    }

    /// <summary>The Scout button's words.</summary>
    static string ScoutButton(string[] lines) => lines.Select(l => l.Trim()).Last(l => l.StartsWith("Label \"Scout "));

    static string Config => File.ReadAllText(Cfg);

    [Fact]
    public void TheButtonSitsRightAfterTheHeadlinesTextAndIsPutUpAgain()
    {
        var game = Fresh();
        game.Do("screen news");
        game.Do("wait 2");
        var root = game.Screens.Document.rootVisualElement;
        var headline = root.Q<TextElement>("newsHeadlineText");
        var button = root.Q("easytalk-cytatec");
        Assert.Same(headline.parent, button.parent);
        var text = headline.MeasureTextSize(headline.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
        Assert.Equal(headline.layout.x + text + 12, button.style.left.value.value, 2);

        game.Do("screen training");
        game.Do("wait 1");
        Assert.Null(root.Q("easytalk-cytatec"));
        game.Do("screen news");
        game.Do("wait 2");
        Assert.NotNull(root.Q("easytalk-cytatec"));
    }

    [Fact]
    public void TheRankingIsReadWithTheOwnClubMarkedAndTheTopFiveByRank()
    {
        var lines = Dump(Open());
        var shown = lines.Select(l => l.Trim()).ToList();
        // No CP off Windows: the top five go by rank, passing over the club's own Marco Bellini (5th).
        var cards = Enumerable.Range(1, shown.IndexOf("Label \"THE 10 ON THE LIST\"")).Where(i => shown[i].EndsWith(" years\""))
            .Select(i => shown[i - 1]).ToList();
        Assert.Equal(["Label \"Mateo Alvarez\"", "Label \"Kwame Asante\"", "Label \"Luca Ferraro\"", "Label \"Jonas Weber\"", "Label \"Yusuf Demir\""], cards);
        Assert.Contains("Label \"PA unavailable in this game version: top 5 as on the CYTATEC list.\"", shown);
        Assert.Contains("Label \"Marco Bellini (CYTATEC #5) greyed out: already at your club.\"", shown);
        Assert.Equal(["Label \"Mateo Alvarez\"", "Image (image: UI: Club Real Cordoba)", "Label \"Real Cordoba\"", "Label \"24\""],
            Row(lines, "Mateo Alvarez").SkipWhile(l => l != "Label \"Mateo Alvarez\"").Take(4));
        Assert.Contains("Label \"£210K\"", shown);
        Assert.Contains("Label \"£85M - £110M\"", shown);
        var log = Log();
        Assert.Contains("CYTATEC: 10 players, CP unknown, 2 fully scouted (knowledge read for 10)", log);
    }

    [Fact]
    public void PricesComeFromTheScoutActionAndTheTicksAddUp()
    {
        var game = Open();
        var lines = Dump(game);
        // Costly with the confirmation's amount, free, in progress, refused (over the budget) and the club's own.
        Assert.Equal("Label \"£2.1K\"", Row(lines, "Mateo Alvarez").Last());
        Assert.Equal("Label \"free\"", Row(lines, "Kwame Asante").Last());
        Assert.Equal("Label \"scouting\"", Row(lines, "Jonas Weber").Last());
        Assert.Equal("Label \"-\"", Row(lines, "Yusuf Demir").Last());
        Assert.Equal("Label \"-\"", Row(lines, "Marco Bellini").Last());
        // The top five less the one in progress; the costly two add up.
        Assert.Equal("Label \"Scout 4 · £4.3K\"", ScoutButton(lines));

        game.Do("click Adrien Moreau");
        Assert.Equal("Label \"Scout 5 · £4.3K\"", ScoutButton(Dump(game)));
        game.Do("click Select all");
        Assert.Equal("Label \"Scout 8 · £6.1K\"", ScoutButton(Dump(game)));
        game.Do("click Clear all");
        Assert.Equal("Label \"Scout 0\"", ScoutButton(Dump(game)));

        // Skipping the costly ones drops them from the ticks and from "Select all", and is saved.
        // The switch sits just before its label.
        game.Do("click <Skip those that cost");
        game.Do("click Select all");
        Assert.Equal("Label \"Scout 5\"", ScoutButton(Dump(game)));
        Assert.Contains("SkipCostly = True", Config);
    }

    [Fact]
    public void TheShortlistAndItsDurationAreChosenFromTheGamesRowsAndSaved()
    {
        var game = Open();
        // The switch, then the star, then the label.
        game.Do("click <<Also add to shortlist");
        game.Do("click Shortlist");
        game.Do("click Targets");
        game.Do("click Indefinitely");
        var options = Dump(game).Select(l => l.Trim()).ToList();
        Assert.Equal(["Label \"Indefinitely\"", "Label \"One month\"", "Label \"Three months\"", "Label \"Six months\""],
            options.Skip(options.LastIndexOf("Label \"Indefinitely\"")).Where(l => l.StartsWith("Label")).Take(4));
        game.Do("click Three months");

        var shown = Dump(game).Select(l => l.Trim()).ToList();
        Assert.Contains("Label \"Targets\"", shown);
        Assert.Contains("Label \"Three months\"", shown);
        var saved = Config;
        Assert.Contains("AddToShortlist = True", saved);
        Assert.Contains("Shortlist = Targets", saved);
        Assert.Contains("ShortlistDuration = 3", saved);
    }

    [Fact]
    public void ScoutSendsTheTickedOnesShortlistsThemAndSumsUp()
    {
        var game = Open();
        Settings.CytatecShortlistOn = true;
        Settings.CytatecShortlist = "Targets";
        Settings.CytatecShortlistDuration = 3;
        var said = game.Do("click Scout 4 · £4.3K");
        Assert.Contains("Label \"Sending scouts… 0 of 4\"", Dump(game).Select(l => l.Trim()));
        said += game.Do("wait 3");

        var summary = Dump(game).Select(l => l.Trim()).ToList();
        Assert.Equal(["Label \"3\"", "Label \"Sent\"", "Label \"0\"", "Label \"Already being scouted\"", "Label \"1\"", "Label \"Refused by the game\""],
            summary.SkipWhile(l => l != "Label \"3\"").Take(6));
        Assert.Contains("Label \"Scouting Yusuf Demir costs £9.5K, but only £1.7K is left in the scouting budget\"", summary);
        Assert.Contains("Label \"4 added to the shortlist \"Targets\" · Three months\"", summary);
        Assert.Contains("[game] a scout watches Mateo Alvarez now, £2.1K taken; £3.9K left in the scouting budget", said);
        Assert.Contains("[game] Yusuf Demir is on the shortlist \"Targets\" now (Three months)", said);
        Assert.Equal(1700, game.World.Scouting.Budget);

        // Opened again, those sent are being scouted and not ticked: only the refused one is left of the top five.
        game.Do("click Close");
        game.Do("click #easytalk-cytatec");
        game.Do("wait 7");
        var again = Dump(game);
        Assert.Equal("Label \"scouting\"", Row(again, "Mateo Alvarez").Last());
        Assert.Equal("Label \"Scout 1\"", ScoutButton(again));
    }

    [Fact]
    public void AddAllToShortlistListsEveryoneButTheClubsOwnWithoutScouting()
    {
        var game = Open();
        Settings.CytatecShortlist = "Targets";
        game.Do("click Select all");
        var said = game.Do("click Add all to shortlist") + game.Do("wait 3");

        // Adrien Moreau is on "Targets" already: the game greys his rows, so he is the one not added.
        var summary = Dump(game).Select(l => l.Trim()).ToList();
        Assert.Contains("Label \"8 added to the shortlist \"Targets\" · Indefinitely · 1 could not be added\"", summary);
        Assert.DoesNotContain("Label \"Sent\"", summary);
        Assert.DoesNotContain("a scout watches", said);
        Assert.Equal(6000, game.World.Scouting.Budget);
        Assert.Equal(9, game.World.Scouting.Shortlists[1].Players.Count);

        // A shortlist the game no longer offers after the window read its menus adds nobody.
        game.Do("click Close");
        game.Do("click #easytalk-cytatec");
        game.Do("wait 7");
        game.World.Scouting.Shortlists.RemoveAt(1);
        game.Do("click Add all to shortlist");
        game.Do("wait 3");
        Assert.Contains("Label \"0 added to the shortlist \"Targets\" · Indefinitely · 9 could not be added\"", Dump(game).Select(l => l.Trim()));
    }

    /// <summary>The outcomes a scouting run reports for what the game's rows say, each sent nothing.</summary>
    [Fact]
    public void ARunSkipsTheCostlyTheInProgressTheSentAndTheUnoffered()
    {
        var game = Fresh();
        CytatecScout.SentThisSession.Add(4002);
        var outcomes = new List<string>();
        var ended = false;
        var players = new[] { 4001, 4004, 4002, 999 }
            .Select(uid => (new CytatecPlayer(uid, 1, "#" + uid, null, null, null, false, null, null, null), TypedValue.Create<InteropReference>(new PersonReference(uid))))
            .ToList();
        CytatecScout.Start(players, skipCostly: true, null, 0, (p, outcome, reason) => outcomes.Add($"{p.Uid} {outcome} {reason}"), _ => { }, () => ended = true);
        game.Do("wait 6");

        Assert.True(ended);
        Assert.Equal([
            "4001 Skipped This player is outside the permitted scouting range, £2.1K will be deducted from the scouting budget.",
            "4004 AlreadyScouting Jonas Weber is already being scouted",
            "4002 AlreadyScouting ",
            "999 Refused the game offered no way to scout this player"], outcomes);
        Assert.Equal(6000, game.World.Scouting.Budget);
    }

    /// <summary>Run refuses a missing or disabled row and names the first piece a row lacks.</summary>
    [Fact]
    public void RunRefusesWhatCannotBeSent()
    {
        var handler = TypedValue.Create<InteropReference>(new InteropReference());
        var row = Records.Make(("ActionData", Records.Value(new Record())), ("Event", Records.Value(1)));
        Assert.Equal((ScoutOutcome.Refused, null), CytatecScout.Run(Records.ScoutAction, handler, null));
        Assert.Equal((ScoutOutcome.Refused, "too far"),
            CytatecScout.Run(Records.ScoutAction, handler, Records.Make(("Disabled", Records.Value(true)), ("Text", Records.Value("too far")))));
        Assert.Equal((ScoutOutcome.Error, "no action reference in the item"), CytatecScout.Run(Records.ScoutAction, null, row));
        Assert.Equal((ScoutOutcome.Error, "no event in the item"),
            CytatecScout.Run(Records.ScoutAction, handler, Records.Make(("ActionData", Records.Value(new Record())))));
    }
}
