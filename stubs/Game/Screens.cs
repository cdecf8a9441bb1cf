// The stand-in game's screens: the game's document, always shown, with a place for the screen and the floating
// layer over it; the templates the game's markup uses (PersonPicture, PlayerReportPreviewTooltip); and each screen
// the `screen` command shows, built from the world as the game lays it out (the training screen, an inbox training
// message, the Training Review, the news with the top-players block). A change of screen closes the open panels
// and opens the new screen's panel, so the panel manager tells its listeners.
using SI.Bindable;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace StandInGame;

public sealed partial class Screens
{
    /// <summary>The screens, each with the name of its panel.</summary>
    public static readonly Dictionary<string, string> Panels = new()
    {
        ["training"] = "IndividualTraining", ["inbox"] = "Inbox", ["review"] = "TrainingReview", ["news"] = "News", ["none"] = null,
    };

    /// <summary>The address the player profile panel is loaded from.</summary>
    const string PlayerReportAddress = "77188c7bbd58fe54f9aa75e6d2c9a146";

    readonly World world;
    readonly Records records;
    readonly BindingSubsystem data;
    readonly VisualElement place = new() { name = "Screen" };
    readonly Dictionary<string, PanelID> panels = new();
    readonly List<Bindings.Key> held = new();
    readonly Dictionary<int, Texture2D> portraits = new();

    public Screens(World world, Records records, BindingSubsystem data)
    {
        this.world = world;
        this.records = records;
        this.data = data;
        Document = new GameObject("GameScreen").AddComponent<UIDocument>();
        place.style.flexGrow = 1;
        Floating.pickingMode = PickingMode.Ignore;
        Floating.style.position = Position.Absolute;
        Floating.style.left = Floating.style.top = Floating.style.right = Floating.style.bottom = 0;
        Document.rootVisualElement.Add(place);
        Document.rootVisualElement.Add(Floating);
        Tooltip.s_floatingElement = Floating;

        PersonPicture = new VisualTreeAsset("PersonPicture", into => into.Add(new Face(this) { BindingPath = "person" }));
        PreviewTemplate = new VisualTreeAsset("PlayerReportPreviewTooltip", Preview);
        PreviewTemplate.m_Usings.Add(new VisualTreeAsset.UsingEntry("PersonPicture", PersonPicture));
        ManualSingleton<PanelManager>.Instance.Addresses[PlayerReportAddress] = Panel("PlayerReport");
    }

    public UIDocument Document { get; }

    /// <summary>The game's layer for floating content, over the screen.</summary>
    public FloatingElement Floating { get; } = new();

    /// <summary>The game's picture markup; the preview card's markup uses it too.</summary>
    public VisualTreeAsset PersonPicture { get; }

    /// <summary>Shows a screen, or none; the screen is built anew each time.</summary>
    public void Show(string name)
    {
        var manager = ManualSingleton<PanelManager>.Instance;
        while (manager.Stack.Count > 0)
            manager.Close();
        foreach (var node in held)
        {
            var key = node;
            data.Remove(ref key);
        }
        held.Clear();
        place.Clear();
        if (Panels[name] is not { } panel)
            return;
        var (title, screen) = name switch
        {
            "training" => ("Individual Training", Training()),
            "inbox" => ("Inbox", Inbox()),
            "review" => ("Training Review", Review()),
            _ => ("News", News()),
        };
        place.Add(TopBar(title));
        place.Add(screen);
        manager.Open(Panel(panel), null, null, null, null, RebindMethod.Default);
    }

    PanelID Panel(string name) => panels.TryGetValue(name, out var id) ? id : panels[name] = new PanelID { name = name };

    /// <summary>The bar over every screen: the page title and the game's Continue button.</summary>
    VisualElement TopBar(string title)
    {
        var bar = Row("TopBar");
        bar.style.justifyContent = Justify.SpaceBetween;
        bar.Add(Text($"{world.Club.Name}: {title}", "portal-text", 20));
        bar.Add(GameButton("Continue"));
        return bar;
    }

    /// <summary>The training screen: its block with the header (title, view dropdown, a game button) and a row for
    /// each player of the manager's team who trains, bound to the player.</summary>
    VisualElement Training()
    {
        var block = Column("IndividualTrainingBlock");
        var header = Row("Header");
        header.Add(Text("Individual Training", "title"));
        var dropdown = new SIDropdown { name = "ViewDropdown" };
        dropdown.Add(Text("View: Overview"));
        header.Add(dropdown);
        header.Add(GameButton("Training Schedule"));
        block.Add(header);
        var list = Column("PlayerList");
        foreach (var player in world.PlayersOf(world.MainTeam).Where(p => p.Trains))
            list.Add(PlayerRow(player));
        block.Add(list);
        return block;
    }

    /// <summary>A player's row, bound as the game binds it: to a node holding the player, with the player also held
    /// under the name its markup takes him by.</summary>
    VisualElement PlayerRow(World.Player player)
    {
        var row = new BindingRoot();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        var picture = PersonPicture.Instantiate();
        picture.name = "PersonPicture";
        picture.style.width = picture.style.height = 32;
        row.Add(picture);
        foreach (var (path, width) in new[] { ("person.Name", 240f), ("person.PositionCombinedString", 90f), ("person.PlayerTraining.TrainingRating", 60f) })
            row.Add(new SIText { BindingPath = path, style = { width = width, marginLeft = 8 } });
        var node = Hold($"Screen.P{player.Uid}", Records.Person(player.Uid));
        Hold($"Screen.P{player.Uid}.person", Records.Person(player.Uid));
        row.Bind(ref node);
        return row;
    }

    /// <summary>The inbox with the week's training message open: its subject and body, and the attachments with
    /// the training tiles.</summary>
    VisualElement Inbox()
    {
        var screen = Row("InboxScreen");
        var list = Column("MessageList");
        list.style.width = 420;
        var subject = "Individual training report";
        list.Add(Text(subject));
        list.Add(Text("Board meeting"));
        var page = Column("MessagePage");
        page.style.flexGrow = 1;
        page.Add(Text(subject, "title", 18));
        var team = world.MainTeam;
        var trained = world.PlayersOf(team).Where(p => p.Trains && p.Rating > 0).ToList();
        page.Add(Text(trained.Count == 0 ? "No one has trained this week."
            : $"{team.Coach?.Name ?? "Your assistant"} reports on the {team.Name}'s week: {trained.Count} players trained, " +
              $"average rating {trained.Average(p => p.Rating):0.00}, best {trained.MaxBy(p => p.Rating).Name}."));
        var title = Row("AttachmentsTitleContainer");
        title.Add(Text("Attachments", name: "AttachmentsText"));
        page.Add(title);
        var attachments = Row("Attachments");
        attachments.Add(Tile("Training Recap", "anchor-trainingrecap"));
        attachments.Add(Tile("Individual Training", "anchor-individualtraining"));
        page.Add(attachments);
        screen.Add(list);
        screen.Add(page);
        return screen;
    }

    /// <summary>The Training Review: its tile holds the markup that expects the week, whose body is the title, the
    /// row the plug-in's button goes into, and the ratings.</summary>
    VisualElement Review()
    {
        var tile = Column("Training Review");
        var expect = new BindingExpect();
        var body = Column(null);
        body.Add(Text("Training Review", "title", 18));
        var row = Row(null);
        var players = world.PlayersOf(world.MainTeam).Where(p => p.Trains).ToList();
        row.Add(Text($"Week to {world.GameDay}"));
        row.Add(Text($"{players.Count(p => p.Rating > 0)} of {players.Count} trained", size: 12));
        body.Add(row);
        var ratings = Column(null);
        foreach (var player in players.OrderByDescending(p => p.Rating))
            ratings.Add(Text($"{player.Name}  {player.Rating:0.00}"));
        body.Add(ratings);
        expect.Add(body);
        tile.Add(expect);
        return tile;
    }

    /// <summary>The news: a news item bound to the news record, with the top-players block and its headline.</summary>
    VisualElement News()
    {
        var item = new BindingRoot { name = "NewsItem" };
        var block = new BindingExpect { name = "BindingExpect_TopPlayersInTheWorldBlock" };
        block.AddToClassList("newsBlock");
        var top = Row(null);
        top.Add(Text("Top Players in the World", "title", 18, "newsHeadlineText"));
        block.Add(top);
        block.Add(Text("CYTATEC has published its ranking of the best players in the world."));
        FillNews(block);
        item.Add(block);
        var node = Hold("Screen.News", Records.Value(records.News));
        item.Bind(ref node);
        return item;
    }

    /// <summary>The preview card's markup: the hotspot it shows on, and the tooltip with the person's picture, name
    /// and position.</summary>
    void Preview(VisualElement into)
    {
        var hotspot = new VisualElement { style = { width = 16, height = 16 } };
        hotspot.AddToClassList("object-preview-hover-hotspot");
        var tip = new Tooltip();
        tip.Add(PersonPicture.Instantiate());
        tip.Add(new SIText { BindingPath = "person.Name" });
        tip.Add(new SIText { BindingPath = "person.PositionCombinedString" });
        into.Add(hotspot);
        into.Add(tip);
    }

    /// <summary>Fills the news block further: the ranking's players.</summary>
    partial void FillNews(VisualElement block);

    Bindings.Key Hold(string path, TypedValue value)
    {
        var key = data.Set(path, value);
        held.Add(key);
        return key;
    }

    static VisualElement Row(string name)
    {
        var row = Column(name);
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        return row;
    }

    static VisualElement Column(string name) => new() { name = name, style = { paddingTop = 4, paddingBottom = 4 } };

    static SIText Text(string text, string className = null, float size = 14, string name = null)
    {
        var shown = new SIText { text = text, name = name, style = { fontSize = size, marginLeft = 8, marginRight = 8 } };
        if (className != null)
            shown.AddToClassList(className);
        return shown;
    }

    /// <summary>A button in the game's default style.</summary>
    static Button GameButton(string text)
    {
        var button = new Button { style = { paddingLeft = 12, paddingRight = 12, height = 28, justifyContent = Justify.Center } };
        button.AddToClassList("buttons-button-base-default");
        button.Add(Text(text, "buttons-button-text"));
        return button;
    }

    static VisualElement Tile(string text, string className)
    {
        var tile = Column(null);
        tile.AddToClassList(className);
        tile.style.width = 160;
        tile.Add(Text(text));
        return tile;
    }

    /// <summary>The person's picture in the game's picture markup: it shows the portrait of the person bound to it.
    /// A portrait the game's UI made has a name starting with "UI: ".</summary>
    sealed class Face(Screens screens) : Image, IBoundElement
    {
        public string BindingPath { get; set; }

        public void Show(TypedValue value)
        {
            if (Records.Uid(value) is not { } uid || !screens.records.People.TryGetValue(uid, out var person))
            {
                image = null;
                return;
            }
            if (!screens.portraits.TryGetValue(uid, out var portrait))
                screens.portraits[uid] = portrait = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "UI: portrait of " + person["Name"]?.AsString() };
            image = portrait;
        }
    }
}
