using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FMActionLink.Updater;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

internal static class TrainingScreenButton
{
  private const string TrainingBlock = "IndividualTrainingBlock";
  private const string ViewDropdown = "ViewDropdown";
  private const string ViewTabs = "DetailedViewTabs";
  private const string Bar = "Header";
  private const string AttachmentsTitle = "AttachmentsTitleContainer";
  private const string AttachmentsText = "AttachmentsText";
  private const string Attachments = "Attachments";

  /// <summary>
  /// Class names of the attachment tiles that mark a message as a training one.
  /// </summary>
  private static readonly string[] TrainingTiles = ["anchor-trainingrecap", "anchor-individualtraining"];
  private const string ReviewTile = "Training Review";
  private const string GroupName = "easytalk-buttons";

  private static readonly Color IconColor = new(0.890F, 0.910F, 0.940F);
  private static readonly Color CountBackground = new(0.055F, 0.106F, 0.188F);
  private static readonly Color CheckBackground = new(0.122F, 0.290F, 0.165F);
  private static readonly Color CheckColor = new(0.560F, 0.850F, 0.600F);
  private static readonly Color RestartColor = new(0.949F, 0.761F, 0.188F);

  /// <summary>
  /// One place the button can be put: the training screen, or an inbox message (or the training review). The same
  /// button is built for each; everything else is shared.
  /// </summary>
  private sealed class Place(string where)
  {
    public readonly string Where = where;
    public VisualElement Group;
    public VisualElement Anchor;
    public VisualElement Badge;
    public VisualElement BadgeCheck;
    public Label BadgeCount;
    public Label Restart;

    public bool Shown => Group?.panel != null && Anchor.IsShown();

    public void Remove()
    {
      Group?.RemoveFromHierarchy();
      // Clearing the references makes ShowCount and ShowRestart skip this place until it is built
      // again.
      Group = Anchor = Badge = null;
      BadgeCheck = null;
      BadgeCount = Restart = null;
    }
  }

  private static readonly Place training = new("training screen");
  private static readonly Place inbox = new("inbox message");
  private static readonly Place[] places = [training, inbox];

  /// <summary>
  /// The inbox titles seen on screen, newest last, so the one shown is found again without searching the screen.
  /// At most eight are kept.
  /// </summary>
  private static readonly List<VisualElement> titles = [];

  private static VisualElement reviewRow;
  private static VisualElement over;
  private static readonly HashSet<long> leftOut = [];
  private static readonly Dictionary<long, TalkKind> chosenKind = [];
  /// <summary>
  /// Per player, the kind shown before the clicks and the unscaled time the hold ends.
  /// </summary>
  private static readonly Dictionary<long, (TalkKind Kind, float Until)> held = [];
  private static bool headingLooked;
  private static float nextScan;
  private static float nextCount;
  private static float nextInboxCheck;
  private static float nextReviewWalk;
  private const float InboxCheckEvery = 0.1F;
  private const float ReviewWalkEvery = 3;
  private static string shownRestart;

  /// <summary>For how long a talk changed by a click is held in the preview.</summary>
  private const float HoldSeconds = 5;

  /// <summary>
  /// Per element name, the earliest time of the next deep search.
  /// </summary>
  private static readonly Dictionary<string, float> nextDeepSearch = [];
  private static string lastReport;

  /// <summary>
  /// The screen's change counter when the squad was last counted, so the next count is brought forward only when
  /// the screen has changed since.
  /// </summary>
  private static int countedChanges = -1;

  /// <summary>The day and team the last reading is for, and when it was read.</summary>
  private static string keptDay;
  private static float keptAt;
  private const float FreshFor = 5;

  /// <summary>
  /// The last squad figures read, so the button can show how many would be talked to without reading again every
  /// time the screen changes.
  /// </summary>
  private static SquadReader.Reading lastReading;

  /// <summary>The run last done, for reviewing what was said after the window was closed.</summary>
  private static EasyTalkWindow.Run lastRun;
  private const float CountEvery = 30;
  private const float CountAfterMount = 1.5F;

  /// <summary>
  /// What the last preview was drawn from and which page of the window it drew into, so a reading arriving late
  /// updates only that same page.
  /// </summary>
  private static SquadReader.Reading previewReading;
  /// <summary>
  /// Remembered with previewReading so a late reading redraws only this page.
  /// </summary>
  private static int previewPage;

  /// <summary>How tall the buttons are in the inbox and in the training review.</summary>
  private const float InboxButtonHeight = 26;

  /// <summary>The prefix of the game's icon font classes, which are not copied onto the buttons.</summary>
  private const string GameIconClass = "ui-concepts-";

  /// <summary>
  /// Any talk kind missing here would sort before all others.
  /// </summary>
  private static readonly TalkKind[] QueueOrder =
  [
    TalkKind.PraiseDevelopment,
    TalkKind.PraiseRating,
    TalkKind.CriticiseRating,
    TalkKind.CriticiseDevelopment
  ];

  /// <summary>
  /// Takes down the button wherever it is.
  /// </summary>
  internal static void RemoveAll()
  {
    foreach (var place in places)
      place.Remove();
  }

  public static void Tick()
  {
    try
    {
      var looking = ScreenWatch.Looking;
      if (looking && Time.unscaledTime >= nextInboxCheck)
      {
        nextInboxCheck = Time.unscaledTime + InboxCheckEvery;
        CheckInbox();
      }
      // Scanning runs every half second, while the inbox check above runs every 0.1 seconds.
      if (Time.unscaledTime < nextScan) return;
      nextScan = Time.unscaledTime + 0.5F;

      // The note is updated only when the pending update changes, and then in every place at once.
      if (PluginAutoUpdater.InstalledPendingRestart != shownRestart)
      {
        shownRestart = PluginAutoUpdater.InstalledPendingRestart;
        foreach (var place in places) ShowRestart(place);
      }
      if (!looking) return;

      var scanned = Stopwatch.GetTimestamp();
      ScanTraining();
      ScanInbox();
      if (Probe.Enabled) Took("scan", scanned, overMs: 2);

      // Counting costs a read of the squad, so it waits until the screen has stopped changing for a moment and is
      // not done more than once in a while. After the screen has changed it is brought sooner than that.
      if (ScreenWatch.Hooked && ScreenWatch.PanelChanges != countedChanges)
        nextCount = Math.Min(nextCount, Time.unscaledTime + CountAfterMount);

      // A count needs a mounted group, its due time reached, and 1.5 seconds with no screen
      // activity.
      if (places.Any(place => place.Group?.panel != null)
        && Time.unscaledTime >= nextCount
        && Time.unscaledTime - ScreenWatch.LastActivity >= CountAfterMount)
        RefreshCount();
    }
    catch (Exception e)
    {
      // nextScan has already moved on, so a failing scan is tried again half a second later. The
      // same failure is logged only once in a row.
      Report("scan failed: " + e.GetType().Name + ": " + e.Message);
    }
  }

  private static void ScanTraining()
  {
    // A mount that is still shown is left alone. Otherwise any stale group is taken down before
    // searching again.
    if (training.Shown) return;
    training.Remove();

    var block = FindShown(TrainingBlock);
    if (block == null) return;

    // The bar with the view dropdown: the button goes into it. Found by name and checked to be a dropdown.
    var anchor = block.Q(ViewDropdown);
    // A match that is not a dropdown or is hidden falls back to a search for a shown dropdown of
    // that name.
    if ((anchor?.TryCast<SIDropdown>() == null || !anchor.IsShown()))
      anchor = block.Descendants().FirstOrDefault(e => e.name == ViewDropdown && e.TryCast<SIDropdown>() != null && e.IsShown());
    if (anchor == null)
    {
      // Where there is no dropdown, the detailed view's tab strip stands in for it.
      anchor = block.Q(ViewTabs);
      if (anchor == null || !anchor.IsShown())
        anchor = block.Descendants().FirstOrDefault(e => e.name == ViewTabs && e.IsShown());
    }
    if (anchor == null)
    {
      // Report logs the same text only once, so a screen that keeps lacking the dropdown is logged
      // once per distinct list of up to eight dropdowns.
      Report("training screen without its view dropdown: " + string.Join(" | ", block.Descendants()
        .Where(e => e.TryCast<SIDropdown>() != null && e.IsShown())
        .Take(8)
        .Select(Where)));
      return;
    }

    var scanned = Stopwatch.GetTimestamp();
    MountTraining(anchor);
    if (Probe.Enabled) Took("mount on the training screen", scanned);
  }

  /// <summary>
  /// Takes the button down when a training message is no longer open, and puts it up when one is.
  /// </summary>
  private static void CheckInbox()
  {
    // A button in the review row stays while it is shown. A button in a message stays only while
    // that message is still a training message.
    if (inbox.Shown && (inbox.Anchor == reviewRow || IsTrainingMessage(inbox.Anchor))) return;
    inbox.Remove();

    var title = ShownTitle();
    if (title == null || !IsTrainingMessage(title)) return;

    var scanned = Stopwatch.GetTimestamp();
    MountInbox(title);
    if (Probe.Enabled) Took("mount in the inbox", scanned);
  }

  /// <summary>
  /// The newest of the seen titles that is shown; titles no longer in a panel are dropped.
  /// </summary>
  private static VisualElement ShownTitle()
  {
    // The loop goes backwards so RemoveAt does not skip the next title.
    for (var i = titles.Count - 1; i >= 0; i--)
      if (titles[i].panel == null) titles.RemoveAt(i);
      else if (titles[i].IsShown()) return titles[i];
    return null;
  }

  /// <summary>
  /// Looks for an open inbox message's title and remembers it; without one, looks for the training review.
  /// </summary>
  private static void ScanInbox()
  {
    // A shown title already remembered is handled by CheckInbox, so the screen is not searched.
    if (ShownTitle() != null) return;
    var title = FindShown(AttachmentsTitle);
    if (title == null) { ScanReview(); return; }
    // The oldest title is dropped once eight are kept.
    if (titles.Count == 8) titles.RemoveAt(0);
    titles.Add(title);
    CheckInbox();
  }

  /// <summary>
  /// The training review, whose tile holds a row with a title in it: the button goes into that row.
  /// </summary>
  private static void ScanReview()
  {
    // Either inbox mount is still up, so there is nothing to do.
    if (inbox.Shown) return;
    var tile = FindShown(ReviewTile);
    if (tile == null) return;

    VisualElement expect;
    try { expect = tile.Q<BindingExpect>(); }
    catch { expect = null; }

    var parts = ReviewParts(expect);
    if (parts == null && Time.unscaledTime >= nextReviewWalk)
    {
      // When the query finds nothing, the tile is walked instead, but not more often than every few seconds.
      nextReviewWalk = Time.unscaledTime + ReviewWalkEvery;
      parts = ReviewParts(tile.Descendants().FirstOrDefault(e => e.TryCast<BindingExpect>() != null));
    }
    if (parts == null) return;

    // Anything left of an earlier mount is taken down first, so there is never more than one inbox
    // group.
    inbox.Remove();
    // The first child is the title and the second receives the button. ReviewParts has made sure
    // there are at least three.
    MountReview(parts[0], parts[1]);
  }

  /// <summary>
  /// The children of the binding's last child, when there are at least three and the first is a text; otherwise null.
  /// </summary>
  private static List<VisualElement> ReviewParts(VisualElement expect)
  {
    var body = expect == null ? null : GameUi.Children(expect).LastOrDefault();
    var row = body == null ? null : GameUi.Children(body).ToList();
    if (row == null || row.Count < 3 || row[0].TryCast<SIText>() == null) return null;
    return row;
  }

  private static void MountReview(VisualElement title, VisualElement row)
  {
    var original = GameUi.Find(null, "buttons-button-base-default");
    BuildGroup(inbox, original, TextModelOf(original), InboxButtonHeight);
    var group = inbox.Group;

    // Negative margins keep the taller button from growing the row; it is then moved to sit level with the title.
    var down = (InboxButtonHeight - row.layout.height) / 2;
    group.style.marginLeft = 20;
    group.style.marginTop = -down;
    group.style.marginBottom = -down;
    // Moves the group's centre to the midpoint between the title's top and the row's bottom. With
    // the title at y 0 and a row at y 20 that is 20 high, top is (0 + 40) / 2 - 20 - 10 = -10.
    group.style.top = (title.layout.y + row.layout.yMax) / 2 - row.layout.y - row.layout.height / 2;
    row.hierarchy.Add(group);
    reviewRow = inbox.Anchor = row;
    nextCount = Math.Max(nextCount, Time.unscaledTime + CountAfterMount);

    Report("button placed in the training review after "
      + GameUi.Describe(GameUi.Children(row).Reverse().Skip(1).FirstOrDefault() ?? row)
      + ", styled like " + (original == null ? "nothing (own style)" : GameUi.Describe(original)));
  }

  /// <summary>
  /// Whether this title belongs to one of the training messages: its message's attachments hold one of the
  /// training tiles.
  /// </summary>
  private static bool IsTrainingMessage(VisualElement title)
  {
    // The title's parent is the message page that holds the attachments.
    var page = title.hierarchy.parent;
    var attachments = page == null ? null : page.Q(Attachments);
    if (attachments == null) return false;

    foreach (var tile in TrainingTiles)
      if (attachments.Q(className: tile) != null) return true;
    return false;
  }

  /// <summary>
  /// This name's element, but only when it is shown. When the one found first is hidden, the screen is searched
  /// further for a shown one, at most every two seconds for each name.
  /// </summary>
  internal static VisualElement FindShown(string name)
  {
    var found = GameUi.Find(name, null);
    if (found == null || found.IsShown()) return found;
    // A name not yet searched gets 0, so the first deep search always happens.
    if (Time.unscaledTime < nextDeepSearch.GetValueOrDefault(name)) return null;
    // The wait is set before searching, so a search that finds nothing is not repeated for two
    // seconds.
    nextDeepSearch[name] = Time.unscaledTime + 2;

    // First under the siblings of the hidden one and of each of its ancestors, then under every root.
    for (var node = found; node.hierarchy.parent != null; node = node.hierarchy.parent)
    {
      var parent = node.hierarchy.parent;
      for (var i = 0; i < parent.hierarchy.childCount; i++)
      {
        var cousin = parent.hierarchy.ElementAt(i).Q(name);
        if (cousin != null && cousin.IsShown()) return cousin;
      }
    }

    foreach (var root in GameUi.KeptRoots())
    {
      var candidate = root.Q(name);
      if (candidate != null && candidate.IsShown()) return candidate;
    }
    return null;
  }

  private static string Where(VisualElement dropdown)
  {
    var bound = dropdown.worldBound;
    return $"{GameUi.Describe(dropdown)} @{bound.x:0},{bound.y:0}";
  }

  /// <summary>
  /// Where to put the button for an anchor: the header row of the panel it is in when there is one, otherwise the
  /// nearest row around it, otherwise right after the anchor in its own parent.
  /// </summary>
  /// <remarks>
  /// The button is inserted right after the anchor's branch of that row, so whatever followed it stays in place.
  /// </remarks>
  private static (VisualElement Parent, VisualElement After) PlaceFor(VisualElement anchor)
  {
    VisualElement child = anchor;
    var parent = anchor.hierarchy.parent;
    var laidOut = default((VisualElement Parent, VisualElement After));
    // At most six levels are climbed. A parent named like the header wins outright. Otherwise the
    // lowest row with two or more children is used.
    for (var up = 0; up < 6 && parent != null; parent = parent.hierarchy.parent, up++)
    {
      if (parent.name == Bar) return (parent, child);
      var direction = parent.resolvedStyle.flexDirection;
      if (laidOut.Parent == null
        && (direction == FlexDirection.Row || direction == FlexDirection.RowReverse)
        && parent.hierarchy.childCount >= 2)
        laidOut = (parent, child);
      child = parent;
    }
    // With no row found, the button goes straight after the anchor. The parent is null when the
    // anchor has none.
    return laidOut.Parent == null ? (anchor.hierarchy.parent, anchor) : laidOut;
  }

  /// <summary>
  /// Puts the button into the place after the anchor, for use on the training screen.
  /// </summary>
  private static void MountTraining(VisualElement anchor)
  {
    var (parent, branch) = PlaceFor(anchor);
    if (parent == null) return;

    // A button of the game's already in that place is the model, so this one looks like the game's own.
    var model = parent.Descendants().FirstOrDefault(e =>
      e.Classes().Any(c => c.StartsWith("buttons-button-base", StringComparison.Ordinal))
      && e.name != GroupName && e.IsShown());
    var textModel = TextModelOf(model ?? anchor);
    // The button is never shorter than 28, even beside a smaller anchor.
    BuildGroup(training, model, textModel, Math.Max(28, anchor.layout.height));
    training.Group.style.marginLeft = 8;
    // Inserted one past the anchor's branch, so the branch keeps its index and what followed moves
    // one along.
    parent.hierarchy.Insert(parent.hierarchy.IndexOf(branch) + 1, training.Group);
    training.Anchor = anchor;
    nextCount = Math.Max(nextCount, Time.unscaledTime + CountAfterMount);

    Report($"button placed in {GameUi.Describe(parent)} after {GameUi.Describe(branch)}, styled like "
      + (model == null ? "nothing (own style)" : GameUi.Describe(model)));
  }

  /// <summary>
  /// Puts the button into the inbox message's title row, right after the title's text.
  /// </summary>
  private static void MountInbox(VisualElement title)
  {
    var text = title.Q(AttachmentsText) ?? GameUi.Children(title).FirstOrDefault();

    // The inbox has no button of its own to clone, so the game's default button is the model.
    var model = GameUi.Find(null, "buttons-button-base-default");
    BuildGroup(inbox, model, TextModelOf(model), InboxButtonHeight);
    inbox.Group.style.marginLeft = 12;

    // Centred so the button sits level with the title's text.
    title.style.alignItems = Align.Center;
    // With no text found, the button goes first in the title row.
    title.hierarchy.Insert(text == null ? 0 : title.hierarchy.IndexOf(text) + 1, inbox.Group);
    inbox.Anchor = title;
    nextCount = Math.Max(nextCount, Time.unscaledTime + CountAfterMount);

    Report("button placed in the inbox message after " + (text == null ? "nothing" : GameUi.Describe(text))
      + ", styled like " + (model == null ? "nothing (own style)" : GameUi.Describe(model)));
  }

  /// <summary>
  /// The text the button's own texts are styled from: the first game text with something in it inside the model,
  /// otherwise the first element there with any text.
  /// </summary>
  internal static VisualElement TextModelOf(VisualElement model)
  {
    if (model == null) return null;
    return model.Descendants().FirstOrDefault(e => e.TryCast<SIText>() != null && !string.IsNullOrEmpty(e.TextOf()))
      ?? model.Descendants().FirstOrDefault(e => !string.IsNullOrEmpty(e.TextOf()));
  }

  /// <summary>
  /// Builds the talk button with its count badge, the settings button and the restart note, as one group for the
  /// given place.
  /// </summary>
  /// <remarks>
  /// The buttons are styled from the model's classes when there is one, and the texts from the text model's.
  /// </remarks>
  private static void BuildGroup(Place place, VisualElement model, VisualElement textModel, float height)
  {
    var t = Texts.Current;
    if (textModel != null) EasyTalkWindow.UseTextModel(textModel, true);

    var group = new VisualElement { name = GroupName };
    group.style.flexDirection = FlexDirection.Row;
    group.style.alignItems = Align.Center;
    group.style.flexShrink = 0;

    // The talk button drops its right-hand corners and the settings button its left ones, so the two read as one
    // pill with a line between them.
    var talk = ToolbarButton(model, height, () => OnTalk(group));
    talk.tooltip = t.ButtonTooltip;
    talk.style.borderTopRightRadius = 0;
    talk.style.borderBottomRightRadius = 0;
    talk.style.paddingRight = 8;

    // The icon, with a margin between it and the text.
    var mark = ButtonIcons.Talk(16, EasyTalkWindow.PinkButtons ? Color.white : IconColor);
    mark.style.marginRight = 8;
    talk.Add(mark);

    var label = new Label(t.Button) { pickingMode = PickingMode.Ignore };
    if (textModel != null)
    {
      label.ClearClassList();
      foreach (var c in textModel.Classes()) label.AddToClassList(c);
    }
    label.style.whiteSpace = WhiteSpace.NoWrap;
    if (EasyTalkWindow.PinkButtons) label.style.color = Color.white;
    talk.Add(label);
    talk.Add(Badge(place, textModel));

    var settings = ToolbarButton(model, height, () => OnSettings(group));
    settings.tooltip = t.SettingsTooltip;

    // Its own margin is dropped, so the gap between the two is the line and nothing wider.
    settings.style.marginLeft = 0;
    settings.style.paddingLeft = 9;
    settings.style.paddingRight = 9;
    settings.style.borderTopLeftRadius = 0;
    settings.style.borderBottomLeftRadius = 0;
    settings.style.borderLeftWidth = 1;
    settings.style.borderLeftColor = new Color(1, 1, 1, 0.12F);

    // Three dots as the settings button's icon.
    for (var i = 0; i < 3; i++)
    {
      var dot = new VisualElement { pickingMode = PickingMode.Ignore };
      dot.style.width = 4;
      dot.style.height = 4;
      dot.style.marginLeft = i == 0 ? 0 : 3;
      dot.style.backgroundColor = EasyTalkWindow.PinkButtons ? Color.white : new Color(0.85F, 0.87F, 0.90F);
      dot.style.borderTopLeftRadius = dot.style.borderTopRightRadius = 2;
      dot.style.borderBottomLeftRadius = dot.style.borderBottomRightRadius = 2;
      settings.Add(dot);
    }

    group.Add(talk);
    group.Add(settings);
    group.Add(RestartNotice(place, textModel));

    place.Group = group;
    // A count already read is shown at once.
    if (lastReading != null) ShowCount(lastReading);
  }

  /// <summary>
  /// The small note for an update installed while the game was open, beside the settings button. Hidden until
  /// one has been.
  /// </summary>
  private static Label RestartNotice(Place place, VisualElement textModel)
  {
    var notice = new Label(Texts.Current.RestartShort);
    if (textModel != null)
    {
      notice.ClearClassList();
      foreach (var c in textModel.Classes()) notice.AddToClassList(c);
    }
    notice.style.color = RestartColor;
    notice.style.unityFontStyleAndWeight = FontStyle.Bold;
    notice.style.whiteSpace = WhiteSpace.NoWrap;
    notice.style.flexShrink = 0;
    notice.style.marginLeft = 10;

    place.Restart = notice;
    ShowRestart(place);
    return notice;
  }

  /// <summary>Shows the note only while there is an installed update the game is not running.</summary>
  private static void ShowRestart(Place place)
  {
    if (place.Restart == null) return;
    var installed = PluginAutoUpdater.InstalledPendingRestart;
    place.Restart.style.display = installed == null ? DisplayStyle.None : DisplayStyle.Flex;
    if (installed != null)
      place.Restart.tooltip = string.Format(Texts.Current.UpdateInstalled, installed);
  }

  /// <summary>
  /// A button in the game's own style, at the given height.
  /// </summary>
  /// <remarks>
  /// It takes the model's classes when there is a model; otherwise it draws a plain background of its own.
  /// </remarks>
  internal static Button ToolbarButton(VisualElement model, float height, Action onClick)
  {
    var button = new Button { text = "" };
    button.ClearClassList();
    if (model != null)
    {
      // The model's icon font classes are dropped: this button's labels are drawn in the text font.
      foreach (var c in model.Classes().Where(c => !c.StartsWith(GameIconClass, StringComparison.Ordinal)))
        button.AddToClassList(c);
    }
    else
    {
      button.style.backgroundColor = new Color(1, 1, 1, 0.07F);
      button.style.paddingLeft = button.style.paddingRight = 12;
      button.style.borderTopLeftRadius = button.style.borderTopRightRadius = 4;
      button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = 4;
    }

    // As wide as its content, in a row, centred.
    button.style.width = button.style.minWidth = StyleKeyword.Auto;
    button.style.height = height;
    button.style.flexDirection = FlexDirection.Row;
    button.style.alignItems = Align.Center;
    button.style.justifyContent = Justify.Center;

    // Not squeezed by the row it is put into.
    button.style.flexShrink = 0;

    button.style.marginRight = 0;
    if (EasyTalkWindow.PinkButtons) EasyTalkWindow.PaintPink(button);

    // The handler is converted for the IL2CPP event. Exceptions are logged here and do not leave
    // the click.
    button.clicked += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(() =>
    {
      try { onClick(); }
      catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogError("[EasyTalk] " + e); }
    });
    return button;
  }

  /// <summary>
  /// Gets ready what the window is drawn with: the squad's photos, the preview when the native look is on and,
  /// once, the font of the game's headings.
  /// </summary>
  internal static void PrepareWindow()
  {
    PlayerPhotos.Learn();

    // On screen rather than at startup, so a copy is never of a game with no tables yet and has to be made again.
    if (EasyTalkWindow.NativeLook && !PlayerPreview.Ready) PlayerPreview.Learn();

    // The heading font is looked for only once per session, even when nothing was found.
    if (headingLooked) return;
    headingLooked = true;

    // The page title when there is one, otherwise the biggest shown text with some letters in it.
    var heading = GameUi.Find(null, "portal-text");
    if (heading == null)
    {
      // This walks every kept root and runs at most once, because of headingLooked.
      heading = GameUi.KeptRoots().SelectMany(root => root.Descendants())
        .Where(e => e.TryCast<TextElement>() != null
          && (e.TextOf() ?? "").Count(char.IsLetter) >= 3 && e.IsShown())
        .OrderByDescending(e => e.resolvedStyle.fontSize)
        .FirstOrDefault();
    }
    EasyTalkWindow.UseHeadingFont(heading);
    Report("titles in the font of " + (heading == null ? "nothing" : GameUi.Describe(heading)));
  }

  /// <summary>
  /// The badge with how many would be talked to, or a check in its place when there are none.
  /// </summary>
  private static VisualElement Badge(Place place, VisualElement textModel)
  {
    var badge = new VisualElement { pickingMode = PickingMode.Ignore };
    // Hidden until ShowCount has a reading with a chosen team.
    badge.style.display = DisplayStyle.None;
    badge.style.flexDirection = FlexDirection.Row;
    badge.style.alignItems = Align.Center;
    badge.style.justifyContent = Justify.Center;
    badge.style.height = 18;
    badge.style.minWidth = 22;
    badge.style.paddingLeft = badge.style.paddingRight = 6;
    badge.style.marginLeft = 8;
    badge.style.borderTopLeftRadius = badge.style.borderTopRightRadius = 9;
    badge.style.borderBottomLeftRadius = badge.style.borderBottomRightRadius = 9;

    var count = new Label("") { pickingMode = PickingMode.Ignore };
    if (textModel != null)
    {
      count.ClearClassList();
      foreach (var c in textModel.Classes()) count.AddToClassList(c);
    }
    count.style.fontSize = 11;
    count.style.unityFontStyleAndWeight = FontStyle.Bold;
    count.style.color = IconColor;
    count.style.whiteSpace = WhiteSpace.NoWrap;
    count.style.marginLeft = count.style.marginRight = 0;
    count.style.paddingLeft = count.style.paddingRight = 0;

    var check = ButtonIcons.Check(12, CheckColor);

    badge.Add(count);
    badge.Add(check);
    place.Badge = badge;
    place.BadgeCount = count;
    place.BadgeCheck = check;
    return badge;
  }

  /// <summary>
  /// Reads the squad for the count on the button, unless the day's reading is kept already, and sets when to count
  /// again.
  /// </summary>
  private static void RefreshCount()
  {
    // The next count is set before the busy check, so a skipped count waits the full 30 seconds.
    nextCount = Time.unscaledTime + CountEvery;
    if (TalkRunner.Busy || EasyTalkWindow.IsOpen) return;

    // Remembered now and not when the reading lands, so changes made while reading lead to another count.
    countedChanges = ScreenWatch.PanelChanges;
    GameDay(day =>
    {
      // Checked again here because the day arrives later, and in the meantime a reading may have
      // been kept, a run begun or the window opened.
      if (KeptReading(day) != null || TalkRunner.Busy || EasyTalkWindow.IsOpen) return;
      var started = Stopwatch.GetTimestamp();
      SquadReader.Read(reading =>
      {
        if (Probe.Enabled) Took($"reading {reading?.Players.Count ?? 0} players", started);
        ShowCount(reading);
        // Only a successful reading is kept for the day.
        if (reading != null) Keep(day);
      });
    });
  }

  /// <summary>Remembers the day the last reading is for, and when it was read.</summary>
  private static void Keep(string day)
  {
    keptDay = day;
    keptAt = Time.unscaledTime;
  }

  /// <summary>
  /// The last reading when it was read for this day and team, otherwise null.
  /// </summary>
  private static SquadReader.Reading KeptReading(string day) =>
    day != null && day == keptDay && lastReading != null ? lastReading : null;

  private static void GameDay(Action<string> then)
  {
    // Without the hook there is no day key, so nothing is ever kept and every click reads the
    // squad.
    if (!ScreenWatch.Hooked) { then(null); return; }
    string day = null, team = null;
    var dayWatch = GameData.Watch("Game.CurrentGameDay", v => day = v.AsString(), 2F);
    var teamWatch = GameData.Watch("Human.Team.UniqueId", v => team = v.AsString(), 2F);
    GameData.When(() => day != null && team != null, 0.5F, () =>
    {
      GameData.Unwatch(dayWatch);
      GameData.Unwatch(teamWatch);
      // The key joins day and team, so a change of team is treated as a new day. With no day or no
      // team the key is null, and KeptReading never matches null.
      then(string.IsNullOrEmpty(day) || team == null ? null : day + "|" + team);
    });
  }

  private static void ShowCount(SquadReader.Reading reading)
  {
    // A null reading hides the badge but keeps the last good reading.
    if (reading != null) lastReading = reading;

    // Only players of the chosen teams are counted; the badge is hidden when there is no reading or no team.
    var chosen = reading == null ? [] : TeamChoice.Effective(reading.Teams, Settings.Teams);
    var count = reading == null ? 0
      : PlanFor(reading, Settings.Cutoffs, chosen).Count(p => TalkRules.IsTalk(p.Kind));
    foreach (var place in places)
    {
      if (place.Badge == null) continue;
      // The badge is hidden when no team is chosen, even though players with no team are still
      // counted.
      if (reading == null || chosen.Count == 0) place.Badge.style.display = DisplayStyle.None;
      else
      {
        place.Badge.style.display = DisplayStyle.Flex;
        // With nothing to say, the number gives way to a check on a green background.
        place.Badge.style.backgroundColor = count == 0 ? CheckBackground : CountBackground;
        place.BadgeCount.text = count.ToString();
        place.BadgeCount.style.display = count == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        place.BadgeCheck.style.display = count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
      }
    }
  }

  private static void OnTalk(VisualElement clicked)
  {
    var t = Texts.Current;
    if (TalkRunner.Busy) return;                  // a run is already talking to the squad

    over = clicked;
    PrepareWindow();

    var started = Stopwatch.GetTimestamp();

    // Every preview opened from the button starts afresh: nobody left out and no talk changed by hand.
    void Preview(SquadReader.Reading reading, string how)
    {
      // Only opening from the button clears these; redraws within the window keep them.
      leftOut.Clear();
      chosenKind.Clear();
      held.Clear();
      UsePlayersOf(reading);
      ShowPreview(t, reading);
      EasyTrainingTalksPlugin.Logger.LogInfo(
        $"[EasyTalk] preview of {reading.Players.Count} players {how}, on screen in {Elapsed(started):0} ms");
    }

    GameDay(day =>
    {
      if (TalkRunner.Busy) return;

      // The day's reading is shown at once. When it is more than a few seconds old the squad is read again, and
      // the preview is redrawn only if the same page is still open and what it shows has changed.
      var kept = KeptReading(day);
      if (kept != null)
      {
        Preview(kept, "from the day's reading");
        // A reading younger than five seconds is used as it is, with no second read.
        if (Time.unscaledTime - keptAt < FreshFor) return;

        SquadReader.Read(fresh =>
        {
          // A run begun meanwhile has made this reading old, and the next count reads the squad again.
          if (keptDay != day) return;
          ShowCount(fresh);
          if (fresh == null) return;
          Keep(day);
          // The fresh reading is dropped unless the preview on screen was drawn from the kept
          // reading, that page is still showing, and the drawn content would differ. This stops it
          // overwriting a page the user has moved on from.
          if (previewReading != kept || !EasyTalkWindow.IsShowing(previewPage)
            || Shown(fresh) == Shown(kept)) return;
          // Unlike Preview, this redraw keeps leftOut, chosenKind and held, so changes made in the
          // first seconds survive the refresh.
          UsePlayersOf(fresh);
          ShowPreview(t, fresh);
          EasyTrainingTalksPlugin.Logger.LogInfo("[EasyTalk] preview drawn again: the squad changed since the day's reading");
        });
        return;
      }

      var waiting = EasyTalkWindow.ShowLoading(over, t);
      SquadReader.Read(reading =>
      {
        ShowCount(reading);
        if (reading != null) Keep(day);
        // When the loading page was left meanwhile, the reading only updates the badge and the
        // kept day.
        if (!EasyTalkWindow.IsShowing(waiting)) return;

        if (reading == null) EasyTalkWindow.ShowLoading(over, t, failed: true);
        else Preview(reading, "read anew");
      });
    });
  }

  /// <summary>The players whose profiles the window can open.</summary>
  private static void UsePlayersOf(SquadReader.Reading reading) =>
    EasyTalkWindow.UsePlayers(
      uid => reading.PlayerRefs.GetValueOrDefault(uid),
      uid =>
      {
        // The window is closed first, so the profile is not hidden behind it.
        EasyTalkWindow.Close();
        if (!reading.PlayerRefs.TryGetValue(uid, out var entity) || !PlayerProfile.Open(entity))
          Report($"profile of {uid} not opened");
      });

  private static double Elapsed(long started) =>
    (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;

  /// <summary>What the preview draws from a reading, to tell whether two readings would look the same.</summary>
  private static string Shown(SquadReader.Reading reading) =>
    string.Join(";", reading.Players.Select(p => $"{p.Uid}:{p.CanTalk}:{p.Rating}"
      + $":{string.Join(",", p.RisingAttributes)}/{string.Join(",", p.FallingAttributes)}:{p.Team?.Type}"));

  /// <summary>The preview's plan: who would be talked to and what would be said, without doing any of it.</summary>
  private static List<(SquadPlayer Player, TalkKind Kind)> PlanFor(SquadReader.Reading reading, TeamCutoffs cutoffs, IReadOnlyCollection<long> teams) =>
    reading.Players.Where(p => p.Team == null || teams.Contains(p.Team.Type))
      .Select(p => (p, TalkRules.Decide(p, cutoffs.For(p.Team)))).ToList();

  private static List<(SquadTeam Team, int Squad, int Active, int Loaned, int Injured)> Squads(SquadReader.Reading reading) =>
    reading.Teams.Where(reading.Squads.ContainsKey)
      .Select(team => (team, reading.Players.Count(p => p.Team == team),
        reading.Squads[team].players, reading.Squads[team].loans, reading.Squads[team].out_)).ToList();

  /// <summary>How many players of the reading are in each team.</summary>
  private static List<(SquadTeam Team, int Size)> TeamSizes(SquadReader.Reading reading) =>
    reading == null ? [] : [.. reading.Teams.Select(team => (team, reading.Players.Count(p => p.Team == team)))];

  /// <summary>
  /// Draws the preview from a reading and the saved cutoffs, with the talks changed by hand and the players left out,
  /// and wires up everything the preview can do.
  /// </summary>
  private static void ShowPreview(Texts t, SquadReader.Reading reading)
  {
    var cutoffs = Settings.Cutoffs;
    var chosen = TeamChoice.Effective(reading.Teams, Settings.Teams);
    var decided = PlanFor(reading, cutoffs, chosen);
    var plan = decided
      .Select(p => TalkRules.IsTalk(p.Kind) && chosenKind.TryGetValue(p.Player.Uid, out var k) ? (p.Player, Kind: k) : p).ToList();
    // Expired holds are removed only here, on a redraw. An entry can stay past its end until the
    // next redraw.
    foreach (var uid in held.Where(hold => hold.Value.Until <= Time.unscaledTime).Select(hold => hold.Key).ToList())
      held.Remove(uid);

    var cannotTalk = reading.Players.Where(p => !p.CanTalk).Select(p => p.Uid).ToHashSet();

    // When players the last run talked to can no longer be talked to, the window offers that run's summary.
    Action review = lastRun != null && lastRun.Outcomes.Any(o => o.Done && cannotTalk.Contains(o.Player.Uid))
      ? () => EasyTalkWindow.ShowSummary(t, lastRun, () => ShowPreview(t, reading))
      : null;

    EasyTalkWindow.ShowPreview(over, t, cutoffs, TeamSizes(reading), chosen,
      // A team switched on or off is saved, and the count and the preview follow it.
      type => { Settings.SaveTeams(TeamChoice.Toggle(reading.Teams, chosen, type)); ShowCount(reading); ShowPreview(t, reading); },
      plan, leftOut,
      uid => { if (!leftOut.Remove(uid)) leftOut.Add(uid); ShowPreview(t, reading); },
      uid =>
      {
        // A click moves this player's talk to the next kind; landing back on the planned kind forgets the change.
        var current = plan.First(p => p.Player.Uid == uid).Kind;
        var moved = TalkRules.Next(current);
        // Coming back round to the kind the rules decided drops the override rather than storing
        // it, so chosenKind only ever holds real changes.
        if (decided.First(p => p.Player.Uid == uid).Kind == moved) chosenKind.Remove(uid);
        else chosenKind[uid] = moved;

        // The kind kept in the hold is the one the player had before the first click. Further
        // clicks inside the hold only push its end back, so rapid clicking through several kinds
        // still remembers where the row started.
        held[uid] = (held.TryGetValue(uid, out var hold) ? hold.Kind : current, Time.unscaledTime + HoldSeconds);
        ShowPreview(t, reading);
      },
      held,
      () => ShowPreview(t, reading),
      () => Run(t, reading,
        [.. plan.Where(p => !leftOut.Contains(p.Player.Uid))],
        cutoffs, [.. reading.Teams.Where(team => chosen.Contains(team.Type))]),
      () => OpenSettings(t, reading, () => ShowPreview(t, reading), () => ShowPreview(t, reading)),
      review, Squads(reading));

    // Remembered so a reading that lands later redraws only this same page.
    previewReading = reading;
    previewPage = EasyTalkWindow.PageShown;
  }

  /// <summary>
  /// Opens the settings window with the teams and players of a reading, when there is one.
  /// </summary>
  private static void OpenSettings(Texts t, SquadReader.Reading reading, Action cancel, Action afterSave)
  {
    var teams = reading?.Teams ?? [];
    // The main team, else the first one, else null when the reading has no teams.
    var main = teams.FirstOrDefault(team => team.IsMain) ?? teams.FirstOrDefault();
    EasyTalkWindow.ShowSettings(over, t, Settings.Cutoffs, main, TeamSizes(reading),
      TeamChoice.Effective(teams, Settings.Teams), reading?.Players ?? [],
      (saved, chosen) =>
      {
        Settings.SaveCutoffs(saved);
        // Teams are saved only when a reading supplied some, so saving without a reading keeps the
        // earlier choice.
        if (teams.Count > 0) Settings.SaveTeams(chosen);
        // Saving resets the count interval. A reading at hand updates the badge straight away.
        nextCount = Time.unscaledTime + CountEvery;
        if (reading != null) ShowCount(reading);
        afterSave();
      }, cancel);
  }

  private static void OnSettings(VisualElement clicked)
  {
    if (TalkRunner.Busy) return;                  // no changing the cutoffs while a run is talking
    over = clicked;
    PrepareWindow();
    if (lastReading != null) UsePlayersOf(lastReading);

    // Cancelling closes the window; saving goes on to the talk window.
    OpenSettings(Texts.Current, lastReading, EasyTalkWindow.Close, () => OnTalk(clicked));
  }

  private static void Run(Texts t, SquadReader.Reading reading, List<(SquadPlayer Player, TalkKind Kind)> plan,
    TeamCutoffs cutoffs, IReadOnlyList<SquadTeam> teams)
  {
    // Praise first, then criticism, in the order of QueueOrder. Ties go to the higher rating.
    var queue = plan.Where(p => TalkRules.IsTalk(p.Kind))
      .OrderBy(p => Array.IndexOf(QueueOrder, p.Kind))
      .ThenByDescending(p => p.Player.Rating ?? 0)
      .ToList();
    var run = new EasyTalkWindow.Run(queue, cutoffs, teams);
    // A run changes the squad, so the kept reading and the counted change marker are both
    // invalidated. The next click and the next count then read the squad again.
    keptDay = null;
    countedChanges = -1;

    EasyTalkWindow.ShowProgress(t, run, Stop);

    TalkRunner.Start(reading, queue,
      (outcome, done, all) =>
      {
        run.Outcomes.Add(outcome);
        // While stopping, Stop has already drawn the progress, and later outcomes do not redraw
        // it.
        if (!run.Stopping) EasyTalkWindow.ShowProgress(t, run, Stop);
      },
      outcomes =>
      {
        // The final outcomes replace the ones added one by one during the run.
        run.Outcomes.Clear();
        run.Outcomes.AddRange(outcomes);
        lastRun = run;
        EasyTalkWindow.ShowSummary(t, run);             // no back-link to a panel that is about to be redrawn anyway
        // Once the run has ended, the badge is counted again soon instead of after the full
        // interval.
        nextCount = Time.unscaledTime + CountAfterMount;
      });

    void Stop()
    {
      // Repeated clicks on stop call TalkRunner.Stop only once.
      if (run.Stopping) return;
      run.Stopping = true;
      TalkRunner.Stop();
      EasyTalkWindow.ShowProgress(t, run, Stop);
    }
  }

  private static void Took(string what, long started, double overMs = 0)
  {
    var ms = Elapsed(started);
    // With the default of 0, any measurable time is logged.
    if (ms > overMs) EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] {what}: {ms:0.0} ms");
  }

  private static void Report(string text)
  {
    if (text == lastReport) return;

    lastReport = text;
    EasyTrainingTalksPlugin.Logger.LogInfo("[EasyTalk] " + text);
  }
}
