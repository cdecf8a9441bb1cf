using System.Text.RegularExpressions;
using BepInEx;
using SI.Bindable;
using SI.Core;
using SI.Translation;
using StandInGame;
using UnityEngine.UIElements;
using Xunit;
using static EasyTrainingTalks.Tests.Steps;

namespace EasyTrainingTalks.Tests;

/// <summary>
/// The settings window, the player profile, the photos and preview cards, the texts and the screen watch (jobs 5 to
/// 9), through the stand-in game; a test that changes the settings file puts back what it found there.
/// </summary>
public class WindowTests
{
    /// <summary>The value a settings file gives a key.</summary>
    static string Setting(string file, string key) =>
        Regex.Match(File.ReadAllText(file), $@"^{key} = (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();

    [Fact]
    public void TheSettingsSaveEachControlAndGoOnToThePreviewAndCancelLeavesThem()
    {
        var game = Preview(3);
        var kept = File.ReadAllText(Cfg);
        try
        {
            game.Do("click Settings");
            game.Do("click +");
            game.Do("click Cancel");
            Assert.Contains("Label \"from 7.50\"", Dump(game));
            Assert.Equal(kept, File.ReadAllText(Cfg));

            // The under-20s get a praise cutoff of their own, the main ones one more rise to praise and no rating
            // talks, and the under-20s are talked to as well.
            game.Do("click Settings");
            game.Do("click 2:Under 20s");
            game.Do("click +");
            game.Do("click 2:First Team");
            game.Do("click 3:+");
            game.Do("click >RATING");
            game.Do("click Under 20s");
            game.Do("click Save");
            Assert.Equal(["7.5", "False", "4", "18=7.6;6.5;3;3", "0,18"], new[] { "PraiseFromRating", "PraiseByRating",
                "RisingAttributesToPraise", "ByTeam", "TalkTo" }.Select(key => Setting(Cfg, key)));
            var lines = Dump(game);
            Assert.Contains("Label \"11 players · 4 talks in this batch\"", lines);
            Assert.Equal(["Label \"Noah Fischer\"", "Label \"ST\"", "Label \"U20\"", "Label \"Praise rating\""],
                lines.SkipWhile(l => l != "Label \"Noah Fischer\"").Take(4));

            // From the button the settings open alone, and Cancel closes them.
            game.Do("key escape");
            game.Do("click Easy Talk settings");
            Assert.Contains("Label \"EASY TALK SETTINGS\"", Dump(game));
            game.Do("click Cancel");
            Assert.False(EasyTalkWindow.IsOpen);
        }
        finally
        {
            File.WriteAllText(Cfg, kept);
        }
    }

    [Fact]
    public void BrokenSettingsFallBackAsTheCodeSays()
    {
        Session.Start();
        var kept = File.ReadAllText(Cfg);
        try
        {
            // A pair of cutoffs that does not fit gives both defaults and one warning, counts are held to 0 to 30,
            // and team types that are not numbers are dropped; the file keeps what it says.
            var broken = kept;
            foreach (var (key, value) in new[] { ("PraiseFromRating", "5"), ("CriticiseUpToRating", "6"),
                ("RisingAttributesToPraise", "50"), ("FallingAttributesToCriticise", "-2"), ("TalkTo", "18, x, 0, 18") })
                broken = Regex.Replace(broken, $"^{key} = .*$", $"{key} = {value}", RegexOptions.Multiline);
            File.WriteAllText(Cfg, broken);
            Assert.Equal(new TalkSettings(7.5, 6.5, 30, 0), Settings.Current);
            Assert.Equal(new TalkSettings(7.5, 6.5, 30, 0), Settings.Current);
            Assert.Single(Regex.Matches(Log(), "cutoffs 5 / 6 in the config file"));
            Assert.Equal([0L, 18L], Settings.Teams.Order());
            Assert.Equal("5", Setting(Cfg, "PraiseFromRating"));

            // No team is saved as none (-1), as an empty value would mean the manager's own team.
            Settings.SaveTeams([]);
            Assert.Equal("-1", Setting(Cfg, "TalkTo"));
            Settings.SaveTeams([29, -1, 0]);
            Assert.Equal("0,29", Setting(Cfg, "TalkTo"));
        }
        finally
        {
            File.WriteAllText(Cfg, kept);
        }
    }

    [Fact]
    public void APlayersNameOpensTheGamesProfileForHim()
    {
        var game = Preview(3);
        Assert.Contains("[game] panel PlayerReport opens for Lukas Brandt", game.Do("click Lukas Brandt"));
        var top = ManualSingleton<PanelManager>.Instance.Stack[^1];
        Assert.Equal(("PlayerReport", "player", 2003), (top.ID.name, top.ParameterName, Records.Uid(top.Parameter)));
        Assert.False(EasyTalkWindow.IsOpen);

        // No person, no profile.
        Assert.False(PlayerProfile.Open(null));
        Assert.False(PlayerProfile.Open(TypedValue.Create<Il2CppSystem.Object>(null)));
    }

    [Fact]
    public void PhotosAndPreviewCardsShowTheirOwnPlayer()
    {
        // Each photo beside a name in the preview is that player's, and it is let go of with the window.
        var game = Preview(3);
        var lines = Dump(game);
        const string Photo = "Image (image: UI: portrait of ";
        var photos = lines.Select((l, i) => (l, i)).Where(x => x.l.StartsWith(Photo)).ToList();
        Assert.True(photos.Count >= 8, $"{photos.Count} photos");
        Assert.All(photos, x => Assert.Equal($"Label \"{x.l[Photo.Length..^1]}\"", lines[x.i + 1]));
        var data = GameSubsystems.Get<BindingSubsystem>();
        Assert.NotNull(data.Resolve(new Bindings.Key(0), "EasyTalk.Pic.2008.26"));
        game.Do("key escape");
        Assert.Null(data.Resolve(new Bindings.Key(0), "EasyTalk.Pic.2008.26"));

        // In the CYTATEC window each player's card opens over its hover spot, bound to him. (The list waits up to 5 s
        // of game time for the potentials read on a thread of its own, which the game's quick clock can outrun.)
        game.Do("screen news");
        game.Do("wait 2");
        game.Do("click #easytalk-cytatec");
        game.Do("wait 8");
        foreach (var (spot, name) in new[] { (1, "Mateo Alvarez"), (8, "Luca Ferraro") })
        {
            game.Do($"hover {spot}:.object-preview-hover-hotspot");
            lines = Dump(game);
            var tip = lines.IndexOf("Tooltip");
            Assert.Equal([$"Face (image: UI: portrait of {name})", $"SIText \"{name}\""], lines.Skip(tip + 2).Take(2));
            Assert.Equal(tip, lines.LastIndexOf("Tooltip"));
        }
    }

    [Fact]
    public void TextsComeInTheGamesLanguageFromTheBuiltInFileOrTheLangFolder()
    {
        var game = Session.Start();
        game.Do("key escape");
        game.Do("screen training");
        game.Do("wait 3");
        var own = Path.Combine(Path.GetDirectoryName(typeof(Texts).Assembly.Location)!, "lang", "fr.txt");
        try
        {
            TranslationManager.CurrentLanguage = "french";
            game.Do("click Easy Talk settings");
            var lines = Dump(game);
            Assert.Contains("Label \"With these cutoffs: 5 discussions\"", lines);
            Assert.Contains("Label \"7,50\"", lines);

            // A file of the same name in the plug-in's lang folder goes first; a line that cannot be filled in
            // stays English. The texts are read again when the language changes, and "French" is a change.
            game.Do("key escape");
            Directory.CreateDirectory(Path.GetDirectoryName(own)!);
            File.WriteAllText(own, "GameLanguages = french\nTalkMany = {0} causeries\nSave = Enregistrer {1}\n");
            TranslationManager.CurrentLanguage = "French";
            game.Do("click Easy Talk settings");
            lines = Dump(game);
            Assert.Contains("Label \"With these cutoffs: 5 causeries\"", lines);
            Assert.Contains("Label \"7.50\"", lines);
            Assert.Contains("Label \"Save\"", lines);
            Assert.Contains("fr: Save cannot be filled in: Enregistrer {1}", Log());
        }
        finally
        {
            File.Delete(own);
            TranslationManager.CurrentLanguage = game.World.Language;
            game.Do("key escape");
        }
    }

    [Fact]
    public void OnTheNewerGameTheScreensAreReadOnlyAfterAPanelChangeAClickOrAKey()
    {
        var game = Session.Start();
        game.Do("key escape");
        game.Do("screen training");
        game.Do("wait 6");
        VisualElement Group() => game.Screens.Document.rootVisualElement.Q("easytalk-buttons");

        // The game draws its header again without a panel event: the button comes back after a click, not before.
        Group().RemoveFromHierarchy();
        game.Do("wait 2");
        game.Do("hover Continue");
        game.Do("wait 1");
        Assert.Null(Group());
        game.Do("click Continue");
        game.Do("wait 1");
        Assert.NotNull(Group());

        // Or after a key.
        game.Do("wait 5");
        Group().RemoveFromHierarchy();
        game.Do("wait 2");
        Assert.Null(Group());
        game.Do("key escape");
        game.Do("wait 1");
        Assert.NotNull(Group());
    }

    [Fact]
    public void OnTheOlderGameTheScreensAreReadOnAPoll()
    {
        var (_, folder) = OlderGame.Run("screen training\nwait 65");

        // Nothing follows the panels, so the squad is counted again every 30 seconds (the newer game keeps the day's
        // reading).
        var log = File.ReadAllText(Path.Combine(folder, "BepInEx", "LogOutput.log"));
        Assert.DoesNotContain("screens:", log);
        Assert.True(Regex.Matches(log, "squad read:").Count >= 3, log);
    }
}
