/*
 * Builds and drives a static UI Toolkit window for training talks: a loading card, a preview page
 * with a proportional share bar, a talk table and a side column of cards, and a per-team squad
 * card. The show methods rebuild content through Page and the card, backdrop, detail and
 * pageNumber fields, which the rest of the class reads. Close tears that state down and releases
 * the photo, preview and club-cell caches. Tick must be called every frame while the window is
 * open. It runs the fade-in, closes the window on Escape and steps the blinking confirmation
 * highlights that ShowPreview's caller registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using SI.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

internal static partial class EasyTalkWindow {
	private const float TitleText = 20f;
	private const float CardTitleText = 15f;
	private const float GroupText = 14f;
	private const float FigureText = 15f;
	private const float BodyText = 12f;
	private const float SmallText = 11f;
	private const float TinyText = 10f;
	private const float RowHeight = 24f;
	private const float SideWidth = 240f;
	private const float ListWidth = 1260f;
	private const float ListHeight = 840f;
	private const float DetailWidth = 300f;
	private const float TableHeader = 22f;
	private const float ColumnGap = 16f;
	private const float WideColumn = 440f;
	private const float TeamWidth = 48f;
	private const float TalkWidth = 66f;
	private const float WideTalkWidth = 108f;
	private const float DevelopmentWidth = 30f;
	private const float ReactionWidth = 76f;
	private const float ReactionMarkWidth = 12f;
	private const int MaxColumns = 3;
	private const int SideListMax = 5;
	private static bool tagTeams;
	private static bool linkNames;
	private const int SidePhoto = 26;
	private const int NextPhoto = 28;
	private const int ProgressPhoto = 64;
	private const int DetailPhoto = 96;
	private const double RulerFrom = 5.5;
	private const double RulerTo = 9.5;
	private static VisualElement backdrop;
	private static VisualElement card;
	private static VisualElement detail;
	private static Action dismiss;
	private static FontDefinition headingFont;
	private static FontDefinition textFont;
	private static bool hasHeadingFont;
	private static bool hasTextFont;
	private static Action<long> openPlayer;
	private static int pageNumber;
	public static bool IsOpen => backdrop?.panel != null;
	public static bool IsShowing(int page) => IsOpen && page == pageNumber;
	public static int PageShown => pageNumber;
	public static void UseTextModel(VisualElement model, bool withClasses = true) {
		// The copied classes stay empty when there is no model, when classes are not wanted, or
		// when Fm27 is set. The font is still read from the model whenever one is given.
		textClasses = model == null || !withClasses || Fm27 ? new() : GameUi.Classes(model);
		// The flag is cleared before reading, so a null model or a failed style read leaves the
		// text font unused rather than keeping the previous one.
		hasTextFont = false;
		if (model == null) return;
		try {
			textFont = model.resolvedStyle.unityFontDefinition;
			hasTextFont = true;
		} catch (Exception e) {
			EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] text font: {e.Message}");
		}
	}
	public static void UseHeadingFont(VisualElement heading) {
		hasHeadingFont = false;
		if (heading == null) return;
		try {
			headingFont = heading.resolvedStyle.unityFontDefinition;
			hasHeadingFont = true;
		} catch (Exception e) {
			EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] heading font: {e.Message}");
		}
	}
	public static void UsePlayers(Func<long, TypedValue> person, Action<long> open) {
		// A null lookup becomes one that returns null, so personOf can be called without checking
		// it first.
		personOf = person ?? (_ => null);
		openPlayer = open;
	}

	/// <summary>
	/// The photo is four pixels smaller than the line it sits on, but never below 20: a line of 24
	/// gives 20, and a line of 30 gives 26.
	/// </summary>
	private static int PhotoFor(float line) => Math.Max(20, (int)line - 4);
	// Settling finishes inside FadeSeconds, then the confirmation holds and blinks.
	private const float FadeSeconds = 0.12f;
	private static Action holdsEnded;
	private const float BlinkStep = 0.35f;
	private static MemberInfo floatingMember;
	private static bool keepUnderTooltips;
	private static string lastPlacement;
	public static void Tick() {
		// The method does nothing until a page has set dismiss and the backdrop is attached to a
		// panel, so calling it every frame costs nothing while the window is closed.
		if (dismiss == null || backdrop?.panel == null) return;
		try {
			// A non-negative fadeFrom marks a fade in progress. Opacity rises linearly over
			// FadeSeconds, so 0.06 s after the start it is 0.5. Setting fadeFrom to -1 stops
			// further opacity writes.
			if (fadeFrom >= 0f) {
				var fade = Math.Min(1f, (Time.unscaledTime - fadeFrom) / FadeSeconds);
				backdrop.style.opacity = fade;
				if (fade >= 1f) fadeFrom = -1f;
			}
			// ESC closes the open window.
			if (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) dismiss();
			// Exceptions are logged here instead of escaping, so one bad frame does not break the
			// caller's per-frame loop.
			Blink();
		} catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {e}"); }
	}

	/// <summary>
	/// Each entry pairs an element with the time its highlight ends. The list is walked backwards
	/// so RemoveAt does not skip the next entry.
	/// </summary>
	private static void Blink() {
		if (blinking.Count == 0) return;
		var now = Time.unscaledTime;
		var ended = false;
		for (var i = blinking.Count - 1; i >= 0; i--) {
			var (element, endsAt) = blinking[i];
			// Elements that are no longer attached to a panel are dropped without invoking
			// holdsEnded.
			if (element.panel == null) { blinking.RemoveAt(i); continue; }
			// The highlight is on when the number of whole BlinkSteps left is even: 1.0 s left
			// gives 2 (on), 0.5 s gives 1 (off) and 0.2 s gives 0 (on). Once the end is reached
			// the background is cleared.
			var on = now < endsAt && (int)((endsAt - now) / BlinkStep) % 2 == 0;
			element.style.backgroundColor = on ? Alpha(Accent, Fm27 ? 0.35f : 0.22f) : Color.clear;
			if (now >= endsAt) { blinking.RemoveAt(i); ended = true; }
		}
		// holdsEnded fires at most once per call, even when several highlights finish in the same
		// frame.
		if (ended) holdsEnded?.Invoke();
	}

	/** The menu's own window, for a pass to look over. */
	internal static VisualElement Window => backdrop;
	private static VisualElement windowOver;
	private static VisualElement floatingHolder;
	private static nint insideNoted;
	private static Texture2D confirmGradient;
	private const float CytatecWidth = 1180f;
	private const float CytatecLine = 29f;
	private const int CytatecCardPhoto = 36;
	private const int CytatecLinePhoto = 24;
	private const int CytatecPerColumn = 17;
	private const float CytatecTickWidth = 15f;
	private const float CytatecRankWidth = 22f;
	private const float CytatecAgeWidth = 32f;
	private const float CytatecCpWidth = 32f;
	private const float CytatecCostWidth = 46f;
	private static string[] cytatecCrumbs;
	private static VisualElement openOptions;
	private static VisualElement openCover;
	private static Texture2D cardGradient;
	public static void Close() {
		backdrop?.RemoveFromHierarchy();
		// Clearing dismiss and backdrop makes IsOpen false and stops Tick from acting on a
		// detached window.
		detail = null; card = null; backdrop = null; dismiss = null;
		PlayerPhotos.Release(); PlayerPreview.Release(); ClubCells.Release();
		hookedFaces.Clear();
	}

	/** Sits while we read the squad, so reading it isn't a dead window. */
	public static int ShowLoading(VisualElement over, Texts t, bool failed = false) {
		// When Page does not build a page, nothing is added and the current page number is
		// returned unchanged.
		if (!Page(over, t, WideColumn, t.Title, "", Close, 0)) return pageNumber;
		var status = Card();
		Pad(status, 12, 12, 12, 12);
		status.style.flexDirection = FlexDirection.Row;
		status.style.alignItems = Align.Center;
		status.style.marginTop = TinyText;
		if (failed)
			Line(status, TinyText,
				ButtonIcons.SmallCross(Red),
				Text(t.NoSquad, BodyText, Main));
		else {
			var dots = Row();
			// Three dots fade from full accent to 0.3 alpha as a static reading indicator.
			Line(dots, 4, new[] { 1f, 0.6f, 0.3f }
				.Select(a => Dot(5, Alpha(Accent, a))));
			Line(status, TinyText, dots, Text(t.Reading, BodyText, Main));
		}
		card.Add(status);
		Footer(null, Primary(t.Close, Close));
		return pageNumber;
	}

	/** The list, the detail column and the cutoff card. */
	public static void ShowPreview(VisualElement over, Texts t, TeamCutoffs cutoffs,
		IReadOnlyList<(SquadTeam Team, int Number)> teams, IReadOnlyCollection<long> chosen,
		Action<long?> toggleTeam, List<(SquadPlayer Player, TalkKind Kind)> plan,
		IReadOnlyCollection<long> leftOut, Action<long> toggleLeftOut,
		Action<long> switchKind,
		IReadOnlyDictionary<long, (TalkKind Kind, float FadesAt)> held,
		Action holdsEnded,
		Action confirm, Action openSettings,
		Action openLastSummary,
		IReadOnlyList<(SquadTeam Team, int Squad, int Active, int Loaned, int Injured)> squads = null) {
		// With a squad card in the side column, each list card shows one name fewer (4 instead of
		// 5), so the column keeps its height.
		var sideRows = squads?.Count > 0 ? SideListMax - 1 : SideListMax;   // SquadCard takes one more line
		// Highlights from the previous build are discarded, because their elements are replaced by
		// this rebuild.
		blinking.Clear();
		EasyTalkWindow.holdsEnded = holdsEnded;
		// Counts only the kinds listed in TalkOrder, less the rows left out, as Confirm holds them.
		// This total drives the header, the confirm label and the time estimate.
		var talking = TalkOrder.Sum(kind => plan.Count(p => p.Kind == kind && !leftOut.Contains(p.Player.Uid)));
		var leftOutCount = plan.Count(p => leftOut.Contains(p.Player.Uid));
		tagTeams = false;
		linkNames = true;
		// Only the teams the user has chosen feed the cutoff card.
		var sources = teams.Where(team => chosen.Contains(team.Team.Type))
			.Select(team => (team.Team, cutoffs.For(team.Team))).ToList();
		// When every chosen team resolves to the same settings, one shared block is shown. When no
		// team is chosen, cutoffs.Main is shown. Otherwise uniform stays null and each team gets
		// its own row.
		var uniform = sources.Select(team => team.Item2).Distinct().Count() <= 1
			? (TalkSettings?)sources.Select(team => team.Item2).DefaultIfEmpty(cutoffs.Main).First()
			: null;
		var subtitle = string.Format(t.PlayersRead, plan.Count, t.Talks(talking))
			+ (leftOutCount > 0 ? " · " + string.Format(t.LeftOutCount, leftOutCount) : "");
		if (!Page(over, t, ListWidth, t.Title, subtitle, Close, ListHeight, help: (t.HelpTitle, t.HelpDevelopment))) return;
		// Team chips appear only when there is more than one team to pick from.
		if (teams.Count > 1) {
			var choose = TeamChips(t, teams, chosen, toggleTeam, t.TeamsLabel);
			choose.style.marginTop = 8;
			choose.style.flexShrink = 0;
			card.Add(choose);
		}
		// Unlike talking, these counts include rows that were left out, so each talk segment shows
		// its full section size and the left-out segment repeats part of it.
		var shares = TalkOrder.Select(kind => {
			var players = plan.Count(p => p.Kind == kind);
			return (ShareColor(kind), t.Section(kind), players);
		}).ToList();
		shares.Add((LeftOutColor, t.LeftOutLegend, leftOutCount));
		shares.Add((ShareColor(TalkKind.AlreadyTalked), t.Section(TalkKind.AlreadyTalked), plan.Where(p => p.Kind == TalkKind.AlreadyTalked).ToList().Count));
		shares.Add((ShareColor(TalkKind.NoReport), t.Section(TalkKind.NoReport), plan.Where(p => p.Kind == TalkKind.NoReport).ToList().Count));
		shares.Add((ShareColor(TalkKind.None), t.Section(TalkKind.None), plan.Where(p => p.Kind == TalkKind.None).ToList().Count));
		// Empty shares are removed, so the bar and the legend have no zero-width segments or "0"
		// keys.
		shares.RemoveAll(share => share.Item3 == 0);
		var bar = Row();
		bar.style.height = 6;
		bar.style.marginTop = TinyText;
		bar.style.flexShrink = 0;
		bar.style.overflow = Overflow.Hidden;
		Round(bar, 3);
		// A flexBasis of 0 with flexGrow set to each count makes widths exactly proportional:
		// counts of 30 and 10 split the bar 3:1, less the 2-pixel gaps.
		Line(bar, 2, shares.Select(share => new VisualElement {
			style = {
				flexGrow = share.Item3,
				flexBasis = 0,
				backgroundColor = share.Item1
			}
		}));
		var legend = Row();
		legend.style.flexWrap = Wrap.Wrap;
		legend.style.marginTop = 6;
		legend.style.flexShrink = 0;
		foreach (var share in shares) {
			var key = Row();
			key.style.alignItems = Align.Center;
			key.style.marginRight = ColumnGap;
			key.style.marginBottom = 2;
			var swatch = new VisualElement();
			swatch.style.width = 7;
			swatch.style.height = 7;
			swatch.style.backgroundColor = share.Item1;
			Round(swatch, 2);
			Line(key, 5, swatch, Text(share.Item2, SmallText, Dim),
				Text(share.Item3.ToString(), SmallText, Main, bold: true));
			legend.Add(key);
		}
		card.Add(bar);
		card.Add(legend);
		// Talks are grouped by section rank, and inside each section the best-rated come first. A
		// missing rating sorts as 0.
		var talks = plan.Where(p => TalkRules.IsTalk(p.Item2)).OrderBy(p => SectionRank(p.Item2))
			.ThenByDescending(p => p.Item1.Rating ?? 0).ToList();
		// Team tags in the table are requested only when more than one team is chosen.
		var table = TalkTable(t, talks, chosen.Count > 1, leftOut,
			toggleLeftOut, t.NoTalks,
			held: held, switchKind: switchKind);
		var cutoffCard = Card(t.CurrentCutoffs);
		var cutoffRows = Column();
		cutoffRows.style.marginTop = 8;
		// Rating cutoffs show a value only when rating talks are enabled. Development rows are
		// built by Counted from the rise and fall settings.
		if (uniform is {} shared)
			Stack(cutoffRows, 6, CutoffRow(t, t.CutPraiseRating, shared.RatingTalks
					? string.Format(t.CutFrom, t.Rating(shared.PraiseFrom)) : null, true),
				CutoffRow(t, t.CutCriticiseRating, shared.RatingTalks
					? string.Format(t.CutUpTo, t.Rating(shared.CriticiseUpTo)) : null, false),
				CutoffRow(t, t.CutPraiseDevelopment,
					Counted(shared, shared.RisesForPraise, t.CutRising), true),
				CutoffRow(t, t.CutCriticiseDevelopment,
					Counted(shared, shared.FallsForCriticism, t.CutFalling), false));
		else Stack(cutoffRows, 7, sources.Select(team => TeamCutoffRow(t, team.Team, team.Item2)));
		cutoffCard.Add(cutoffRows);
		var dots = Row();
		Line(dots, 3, Enumerable.Range(0, 3).Select(_ => Dot(3, Hex(0xD9DEE6))));
		var open = Secondary(t.SettingsButton, openSettings, lead: dots);
		open.style.marginTop = TinyText;
		open.style.marginBottom = 4;
		cutoffCard.Add(open);
		var alreadyTalked = plan.Where(p => p.Kind == TalkKind.AlreadyTalked).Select(p => p.Player).ToList();
		var sayings = Card();
		sayings.Add(CardHeader(t.AlreadyTalked, alreadyTalked.Count));
		// The last-summary button takes one of the name slots. With a squad card and that button,
		// only 3 names are listed.
		var sayingsRows = openLastSummary != null ? sideRows - 1 : sideRows;
		foreach (var p in alreadyTalked.Take(sayingsRows)) {
			var row = Row();
			row.style.height = 28;
			row.style.alignItems = Align.Center;
			row.Add(NameLine(p, Main, Muted, true, SidePhoto));
			sayings.Add(row);
		}
		// Players beyond the visible slots are summed in a single More line. An empty list shows
		// the Nobody placeholder instead.
		if (alreadyTalked.Count > sayingsRows)
			sayings.Add(More(t, alreadyTalked.Count - sayingsRows));
		if (alreadyTalked.Count == 0) sayings.Add(Empty(t.Nobody, Fainter));
		if (openLastSummary != null) {
			var ask = Secondary(t.LastSummary, openLastSummary, true);
			ask.style.marginTop = 6;
			ask.style.marginBottom = 4;
			sayings.Add(ask);
		}
		var noReport = plan.Where(p => p.Kind == TalkKind.NoReport).Select(p => p.Player).ToList();
		var silence = plan.Where(p => p.Kind == TalkKind.None).Select(p => p.Player).ToList();
		// Players without a report come first, then those with nothing to say. The card shows up
		// to sideRows of them, and the rest are summed by More.
		var nothing = noReport.Concat(silence).ToList();
		var undecided = Card();
		undecided.Add(CardHeader(t.NoTalk, nothing.Count));
		if (noReport.Count > 0) {
			var why = Text($"{t.NoReport}: {noReport.Count}", TinyText, Yellow);
			why.style.marginBottom = 2;
			undecided.Add(why);
		}
		var hint = Text(t.NoTalkHint, TinyText, Muted);
		hint.style.marginBottom = 2;
		undecided.Add(hint);
		// These rows can be picked, and Detailed attaches the player's detail to them as
		// TalkKind.None with no reaction.
		foreach (var p in nothing.Take(sideRows)) {
			var row = Row();
			row.style.height = 28;
			row.style.alignItems = Align.Center;
			row.pickingMode = PickingMode.Position;
			Line(row, 6, NameLine(p, Main, Muted, false, SidePhoto, false),
				RatingPill(t, p.Rating, false));
			Detailed(row, t, p, TalkKind.None, TalkReaction.None);
			undecided.Add(row);
		}
		if (nothing.Count > sideRows) undecided.Add(More(t, nothing.Count - sideRows));
		if (nothing.Count == 0) undecided.Add(Empty(t.Nobody, Fainter));
		var sideColumn = Column();
		sideColumn.style.width = SideWidth;
		sideColumn.style.flexShrink = 0;
		var side = new List<VisualElement> { cutoffCard, sayings, undecided };
		// The squad card goes first, above the cutoff card.
		if (squads is { Count: > 0 }) side.Insert(0, SquadCard(t, squads));
		Stack(sideColumn, TinyText, side);
		Columns(table, sideColumn);
		// The confirm label uses the one/few/many plural forms. The button receives talking > 0,
		// so it reflects whether any talk would actually be held.
		var confirmButton = Primary(t.Count(talking, t.ConfirmOne, t.ConfirmFew, t.ConfirmMany), confirm, talking > 0);
		var foot = Column();
		// The estimate is about 0.15 of a minute per talk, never below 1, up to 0.4 per talk plus
		// one, rounded up. For example, 20 talks give 3 to 9, 3 talks give 1 to 3, and 0 talks
		// give 1 to 1.
		var duration = string.Format(t.Duration,
			Math.Max(1, (int)Math.Round(talking * 0.15)),
			(int)Math.Ceiling(talking * 0.4 + 1));
		Stack(foot, 1, Text(duration, SmallText, Muted),
			Text(t.LeftOutHint + " · " + t.SwitchHint, TinyText, Faint));
		Footer(foot, Secondary(t.Cancel, Close), confirmButton);
	}

	/** The squad card: what they are spoken to about, and why no one of them is. */
	private static VisualElement SquadCard(Texts t,
		IReadOnlyList<(SquadTeam Team, int Squad, int Active, int Loaned, int Injured)> squads) {
		var box = Card(t.SquadCard);
		// Each team gets a name row with its squad size and active count. The name is ellipsised
		// so the figures stay visible.
		foreach (var (squad, squadSize, active, loaned, injured) in squads) {
			var row = Row();
			row.style.alignItems = Align.Center;
			row.style.marginTop = 5;
			Line(row, 6,
				Grow(Ellipsis(Text(squad.Name, SmallText, Labels))),
				NoWrap(Text(string.Format(t.SquadOf, squadSize, active), SmallText, Main, bold: true)));
			box.Add(row);
			var notes = new List<string>();
			// Loan and injury notes are added only when nonzero, and the line is omitted when both
			// are zero.
			if (loaned > 0) notes.Add(string.Format(t.SquadLoaned, loaned));
			if (injured > 0) notes.Add(string.Format(t.SquadInjured, injured));
			if (notes.Count > 0)
				box.Add(Ellipsis(Text(string.Join(" · ", notes), TinyText, Muted)));
		}
		// The explanatory hint appears once, and only when some team reports fewer squad players
		// than active ones.
		if (squads.Any(squad => squad.Squad < squad.Active)) {
			var hint = Text(t.SquadHint, TinyText, Faint);
			hint.style.marginTop = 6;
			box.Add(hint);
		}
		return box;
	}
}
