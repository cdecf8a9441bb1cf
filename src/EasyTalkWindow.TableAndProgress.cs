using System;
using System.Collections.Generic;
using System.Linq;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

static partial class EasyTalkWindow
{
    /// <summary>
    /// A team's line on the settings page: its name, the praise and criticism
    /// rating cutoffs, and the development line under them.
    /// </summary>
    static VisualElement TeamCutoffRow(Texts t, SquadTeam team, TalkSettings s)
    {
        VisualElement row = Column();
        VisualElement lane = Row(); lane.style.alignItems = Align.Center;
        Label name = Ellipsis(Text(team.Name, SmallText, Labels, bold: true));
        Grow(name);
        VisualElement praise = Tag(t.Rating(s.PraiseFrom), true);
        VisualElement criticise = Tag(t.Rating(s.CriticiseUpTo), false);
        // Dimmed while it has no effect on the list, and at full strength once
        // turned on.
        praise.style.opacity = criticise.style.opacity = s.RatingTalks ? 1f : 0.35f;
        Line(lane, 4, name, praise, criticise);
        VisualElement line = Text(DevelopmentText(t, s), TinyText, Muted);
        line.style.marginTop = 1f;
        row.Add(lane);
        row.Add(line);
        return row;
    }

    /// <summary>
    /// The count a number line's development checkbox accounts for, or null when
    /// its development component is switched off, or has a line of zero.
    /// </summary>
    static string? Counted(TalkSettings s, int count, string format) =>
        s.Development && count > 0 ? string.Format(format, count) : null;

    /// <summary>The summary line under the cutoffs: which number lines produce
    /// talks that develop, or that none is kept, and whether rating talks are off.</summary>
    static string DevelopmentText(Texts t, TalkSettings s)
    {
        string? rising = Counted(s, s.RisesForPraise, t.CutRising);
        string? falling = Counted(s, s.FallsForCriticism, t.CutFalling);
        // The note that rating talks are off is added on both paths.
        if (rising == null && falling == null) return $"{t.DevelopmentOff}{(s.RatingTalks ? "" : $" · {t.RatingOff}")}";
        return $"{string.Format(t.DevelopmentLine, rising ?? t.Off, falling ?? t.Off)}{(s.RatingTalks ? "" : $" · {t.RatingOff}")}";
    }

    static VisualElement TalkTable(Texts t, List<(SquadPlayer player, TalkKind kind)> rows, bool showTeams, IReadOnlyCollection<long> leftOut, Action<long> toggleLeftOut, string empty, IReadOnlyDictionary<long, TalkRunner.Outcome>? outcomes = null, Action<long>? switchKind = null, IReadOnlyDictionary<long, (TalkKind kind, float fadesAt)>? held = null)
    {
        VisualElement card = Card();
        Pad(card, 6, 12, 6, 12);
        // An empty list shows its message and never registers for layout.
        if (rows.Count == 0) { card.Add(Empty(empty, Dim)); return card; }

        VisualElement room = Row();
        room.style.flexGrow = 1; room.style.flexShrink = 1;
        // A zero basis and zero minimum height make the room take the height left over rather than
        // grow to fit its rows; the rows that do not fit are clipped.
        room.style.flexBasis = 0; room.style.minHeight = 0;
        room.style.overflow = Overflow.Hidden;

        // Start at -1 so the first real size always differs from them by more than a pixel.
        float laidOutHeight = -1f, laidOutWidth = -1f;

        // A table reaches for the size its window was given, so the work is
        // redone whenever the room is laid out rather than once up front, and
        // skipped while the height and width stay within a pixel of what it last did.
        void divide(GeometryChangedEvent _)
        {
            float height = room.layout.height - TableHeader;   // less the header row
            float width = room.layout.width;
            // Written as a negation so a NaN height, as before the first layout, is skipped along
            // with zero and negative ones.
            if (!(height > 0) || (Math.Abs(height - laidOutHeight) < 1f && Math.Abs(width - laidOutWidth) < 1f)) return;
            // Recorded before the rebuild, so a geometry change the rebuild itself causes returns
            // early instead of laying the table out again.
            laidOutHeight = height; laidOutWidth = width;
            try
            {
                var (maxAreas, lineHeight) = ListLayout.Table(rows.Count, height, TableHeights, MaxColumns);
                // At least one line per area, even when the height is less than one line; rows
                // that fit nowhere come back in left.
                List<int> areas = ListLayout.Spread(rows.Count, Math.Max(1, (int)(height / lineHeight)), maxAreas, out int left);
                // Tables with reactions need 84 more for the reaction column.
                float needed = WideColumn + (outcomes != null ? 84f : 0);
                // The width each area gets once the gaps between areas are taken off, e.g. 900
                // wide with 3 areas and a gap of 10 gives (900 - 20) / 3 ≈ 293.
                bool wide = (width - (areas.Count - 1) * ColumnGap) / areas.Count >= needed;
                tagTeams = showTeams && !wide && lineHeight < 30;
                var columns = new List<VisualElement>();
                // Rows are handed out in order, so each area starts where the one before it
                // stopped.
                int next = 0;
                for (int a = 0; a < areas.Count; a++)
                {
                    VisualElement column = Column();
                    Grow(column);
                    // In FM 27 a rule at each join marks where one area ends and
                    // the next begins.
                    if (Fm27 && a > 0) { column.style.borderLeftWidth = 1; column.style.borderLeftColor = Edge; column.style.paddingLeft = 8; }
                    column.Add(TableHeaderRow(t, showTeams, wide, outcomes != null));
                    for (int i = 0; i < areas[a]; i++, next++)
                    {
                        var (player, kind) = rows[next];
                        var outcome = outcomes?.GetValueOrDefault(player.Uid);
                        // Null means the table has no reaction column at all; once outcomes exist,
                        // a player still without one gets None so the row keeps the cell and stays
                        // aligned with the header.
                        TalkReaction? reaction = outcomes == null ? null : outcome?.Reaction ?? TalkReaction.None;
                        // Stripes restart with each area.
                        VisualElement player_row = TableRow(t, player, kind, lineHeight, wide, showTeams, leftOut.Contains(player.Uid), toggleLeftOut, reaction, outcome?.MoodWords, switchKind, i % 2 == 1);
                        // A held outcome keeps blinking until its hold ends.
                        if (held != null && held.TryGetValue(player.Uid, out var hold)) blinking.Add((player_row, hold.fadesAt));
                        column.Add(player_row);
                    }
                    // The last area ends with a count of the rows that did not fit.
                    if (a == areas.Count - 1 && left > 0) column.Add(More(t, left));
                    columns.Add(column);
                }
                // The old columns are cleared only once every new one is built, so a layout that
                // throws leaves the previous table showing.
                room.Clear();
                Line(room, Fm27 ? 8 : ColumnGap, columns);
            }
            catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {e}"); }
        }
        // UI Toolkit here takes an Il2Cpp delegate, so the managed local function is converted
        // before it is registered.
        room.RegisterCallback(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<EventCallback<GeometryChangedEvent>>(divide));
        card.Add(room);
        return card;
    }

    /// <summary>The headers above a table's column; <paramref name="wide"/> gives
    /// the team its own column and the talk and reaction their wider cells.</summary>
    static VisualElement TableHeaderRow(Texts t, bool showTeams, bool wide, bool reactions)
    {
        Label head(string text) => NoWrap(Text(Fm27 ? text?.ToUpperInvariant() : text, TinyText, Muted, bold: !Fm27));
        VisualElement head_row = Row(); head_row.style.height = TableHeader; head_row.style.flexShrink = 0; head_row.style.alignItems = Align.Center;
        head_row.style.borderBottomWidth = 1; head_row.style.borderBottomColor = Fm27 ? Edge : White(.09f);
        Pad(head_row, 0, 6, 0, 2);
        // The name header takes the room the name itself is given.
        Label player_header = head(t.TableName);
        Grow(player_header);
        var header_cells = new List<VisualElement> { player_header };
        if (showTeams && wide) header_cells.Add(Cell(head(t.TableTeam), TeamWidth));
        header_cells.Add(Cell(head(t.TableTalk), wide ? WideTalkWidth : TalkWidth));
        // Without room for the reaction's word, its header leaves a blank as
        // wide as the mark below it.
        if (reactions) header_cells.Add(wide ? Cell(head(t.TableReaction), ReactionWidth) : Cell(new VisualElement(), ReactionMarkWidth));
        header_cells.Add(Cell(head(t.TableDevelopment), DevelopmentWidth, right: true));
        // 36 matches the width of the out mark that can take the rating's place.
        header_cells.Add(Cell(head(t.TableRating), 36, center: true));
        Line(head_row, 8, header_cells);
        return head_row;
    }

    /// <summary>One person inside a table's column: their name line, with a
    /// photograph where the line is tall enough, and a row of fixed-width cells.</summary>
    static VisualElement TableRow(Texts t, SquadPlayer player, TalkKind kind, float line, bool wide, bool showTeams, bool isOut, Action<long> toggleLeftOut, TalkReaction? reaction = null, string? mood = null, Action<long>? switchKind = null, bool stripe = false)
    {
        VisualElement row = PlayerRow(line, Fm27 && stripe ? White(.025f) : Color.clear);
        if (!Fm27) { row.style.borderBottomWidth = 1; row.style.borderBottomColor = White(.03f); }
        Round(row, 0);
        SquadTeam? group = player.Team;
        // A player with no team is treated as being in the main team.
        bool isMainTeam = group == null || group.IsMain;
        // The main team is shown by its full name; other teams use their short name when they have
        // one.
        string teamName = group == null ? "" : isMainTeam || string.IsNullOrEmpty(group.ShortName) ? group.Name : group.ShortName;
        // A line has to be tall enough to shrink a photograph without turning it
        // to mush, or it is left out rather than shown that way.
        bool photo = line >= (wide ? CytatecCardPhoto : 30);
        // Without the team's own column, the team goes under the name beside
        // the position.
        string? under = !wide && showTeams ? string.Join(" · ", new[] { teamName, player.Position }.Where(x => !string.IsNullOrEmpty(x))) : player.Position;
        // The photo is four pixels smaller than the line, but never under 14: a 34 line gives 30,
        // an 16 line gives 14.
        var cells = new List<VisualElement> { NameLine(player, Main, Muted, photo, Math.Max(14, (int)line - 4), photo, under, bold: true) };
        if (showTeams && wide) cells.Add(Cell(Ellipsis(Text(teamName, TinyText, isMainTeam ? Muted : Fm27 ? Main : Yellow, bold: true)), TeamWidth));
        bool praise = TalkRules.IsPraise(kind);
        VisualElement kind_tag = Tag(wide ? t.Section(kind) : t.ShortKind(kind), praise, 1f);
        if (switchKind != null) Switchable(kind_tag, () => switchKind(player.Uid));
        cells.Add(Cell(kind_tag, wide ? WideTalkWidth : TalkWidth));
        if (reaction is TalkReaction r)
            cells.Add(Cell(ReactionMark(t, r, wide), wide ? ReactionWidth : ReactionMarkWidth, center: !wide));
        // Only development talks show a change; the others leave the cell empty so its width still
        // holds.
        string change = kind == TalkKind.PraiseDevelopment ? $"+{player.Rises}" : kind == TalkKind.CriticiseDevelopment ? $"-{player.Falls}" : "";
        cells.Add(Cell(NoWrap(Text(change, SmallText, praise ? Green : Red, bold: true)), DevelopmentWidth, right: true));
        // A player staying out shows the out mark in place of the rating.
        cells.Add(isOut ? OutTag(t) : RatingPill(t, player.Rating));
        Line(row, 8, cells);
        // A player staying out is dimmed but still takes clicks, so the same click brings them
        // back.
        if (isOut)
        {
            row.style.opacity = .45f;
        }
        // Tables without outcomes pass no reaction, and None is used in its place.
        Detailed(row, t, player, kind, reaction ?? TalkReaction.None, mood);
        if (toggleLeftOut != null) OnClick(row, () => toggleLeftOut(player.Uid));
        return row;
    }

    /// <summary>What a person's reaction shows in a column: its word where the
    /// column is wide, and otherwise a mark in its colour - a tick, a short bar
    /// or a not-equal sign.</summary>
    static VisualElement ReactionMark(Texts t, TalkReaction reaction, bool wide)
    {
        // An empty element, so the reaction cell keeps its width.
        if (reaction == TalkReaction.None) return new();
        if (wide) return Ellipsis(Text(t.Reaction(reaction), SmallText, ReactionColor(reaction), bold: true));
        if (reaction == TalkReaction.Accepted) return ButtonIcons.Check(12, Green);
        if (reaction == TalkReaction.Indifferent) return new() { style = { width = 8, height = 2, backgroundColor = ReactionColor(reaction) } };
        // Any reaction other than None, Accepted and Indifferent ends here, red like its colour.
        return ButtonIcons.NotEqual(Red);
    }

    static Color ReactionColor(TalkReaction reaction) =>
        reaction == TalkReaction.Indifferent ? Muted : reaction == TalkReaction.Accepted ? Green : Red;

    /// <summary>A fixed-width cell holding one aligned piece of a row.</summary>
    static VisualElement Cell(VisualElement content, float width, bool right = false, bool center = false)
    {
        VisualElement box = Row();
        box.style.width = width;
        // Cells never shrink, so every row lines up under the header whatever its content.
        box.style.flexShrink = 0;
        box.style.alignItems = Align.Center;
        box.style.justifyContent = right ? Justify.FlexEnd : center ? Justify.Center : Justify.FlexStart;
        box.style.overflow = Overflow.Hidden;
        box.Add(content);
        return box;
    }

    /// <summary>
    /// One person's row holding their boxes, with the same resting background
    /// and hover feedback every row that can be chosen from shows.
    /// </summary>
    static VisualElement PlayerRow(float line, Color resting = default)
    {
        VisualElement row = Row();
        row.style.height = line;
        // Rows keep the height the table counted on when it worked out how many fit.
        row.style.flexShrink = 0;
        row.style.alignItems = Align.Center;
        row.pickingMode = PickingMode.Position;
        Pad(row, 0, 6, 0, 2);
        Round(row, 4);
        // A state of 0 goes back to the row's resting colour, so striped rows get their stripe
        // back.
        Hover(row, state => row.style.backgroundColor = state == 0 ? resting : Fm27 ? Alpha(Accent, 0.12f) : White(.06f));
        return row;
    }

    /// <summary>The mark against a person who is staying out, in place of the
    /// rating - outlined rather than filled.</summary>
    static VisualElement OutTag(Texts t)
    {
        VisualElement tag = new() { style = { width = 36, height = 16, flexShrink = 0, alignItems = Align.Center, justifyContent = Justify.Center } };
        Round(tag, 3);
        Border(tag, White(.25f));
        tag.Add(NoWrap(Text(t.Out, TinyText, Labels, bold: true)));
        return tag;
    }

    /// <summary>One cutoff line on the settings page: its label and the
    /// cutoff's tag, or an off tag when it has none.</summary>
    static VisualElement CutoffRow(Texts t, string label, string? value, bool praise)
    {
        VisualElement row = Row();
        row.style.alignItems = Align.Center;
        Label name = Ellipsis(Text(label, SmallText, value == null ? Muted : Labels));
        Grow(name);
        Line(row, 6, name, value == null ? OffTag(t) : Tag(value, praise));
        return row;
    }

    /// <summary>The faint tag that marks a cutoff as switched off.</summary>
    static VisualElement OffTag(Texts t)
    {
        VisualElement tag = new() { style = { flexShrink = 0, backgroundColor = White(.08f) } };
        Pad(tag, 1, 7, 1, 7);
        Round(tag, 8);
        tag.Add(NoWrap(Text(t.Off, TinyText, Dim, bold: true)));
        return tag;
    }

    /// <summary>One dot per count, up to seven, on a line in the given tone.</summary>
    static VisualElement Sparkline(int count, Color tone)
    {
        VisualElement box = Row();
        box.style.width = 56; box.style.height = 16; box.style.flexShrink = 0;
        box.style.alignItems = Align.Center; box.style.justifyContent = Justify.SpaceBetween;
        box.style.backgroundColor = Alpha(tone, .14f);
        Pad(box, 0, 5, 0, 5);
        Round(box, 3);
        // The line the dots sit on.
        VisualElement line = new();
        // Positioned absolutely so the line is left out of the spacing between the dots.
        line.style.position = Position.Absolute; line.style.left = 7; line.style.right = 7;
        line.style.top = 7; line.style.height = 2;
        line.style.backgroundColor = tone;
        box.Add(line);
        // A count of 0 still shows one dot, and anything above 7 shows seven; the last dot is
        // always yellow.
        int dots = Math.Clamp(count, 1, 7);
        for (int i = 0; i < dots; i++) box.Add(Dot(5, i == dots - 1 ? Yellow : tone));
        return box;
    }

    /// <summary>
    /// The screen shown while a run is going: the talk in progress, a bar per
    /// talk, the counts so far, the next few talks and the time left.
    /// </summary>
    public static void ShowProgress(Texts t, Run run, Action stop)
    {
        int total = run.Queue.Count, done = run.Outcomes.Count;
        // Also keeps the lookup of the current talk below inside the queue.
        if (done >= total) return;   // every talk already has an outcome
        // Team tags are shown only when the queue holds players from more than one team.
        tagTeams = run.Queue.Select(q => q.Item1.Team).Distinct().Count() > 1;
        linkNames = false;
        if (!Page(null, t, 640, t.Title, "", stop)) return;

        (SquadPlayer current, TalkKind current_kind) = run.Queue[done];
        VisualElement now = Card(); now.style.paddingBottom = 12; now.style.marginTop = TinyText;
        VisualElement heading = Row();
        heading.style.alignItems = Align.FlexEnd;
        Label conversation = CardTitle(t.TalkingTo);
        Grow(conversation);
        VisualElement count = Row(); count.style.alignItems = Align.FlexEnd;
        // The one-based number of the talk in progress: with 3 done of 10 it shows 4.
        Line(count, 5, Text((done + 1).ToString(), 22, Fm27 ? Strong : Yellow, bold: true, heading: true),
                       Text(string.Format(t.OfTotal, total), 13, Muted, heading: true));
        Line(heading, 8, conversation, count);
        now.Add(heading);
        VisualElement person = Column(); Grow(person);
        Label name = Ellipsis(Text(current.Name, 24, Strong, bold: true, heading: true));
        VisualElement facts = Row();
        facts.style.alignItems = Align.Center;
        facts.style.marginTop = 4;
        var facts_cells = new List<VisualElement> { RatingPill(t, current.Rating) };
        VisualElement? group = TeamTag(current);
        if (group != null) facts_cells.Add(group);
        if (!string.IsNullOrEmpty(current.Position)) facts_cells.Add(PositionChip(current.Position));
        facts_cells.Add(Tag(t.Section(current_kind), TalkRules.IsPraise(current_kind), 2f));
        Line(facts, 6, facts_cells);
        person.Add(name); person.Add(facts);
        VisualElement person_row = Row();
        person_row.style.alignItems = Align.Center;
        person_row.style.marginTop = 4;
        Line(person_row, 12, PlayerPhotos.For(current, personOf(current.Uid), ProgressPhoto), person);
        now.Add(person_row);
        VisualElement bars = Row();
        bars.style.marginTop = 12;
        var bar_cells = new List<VisualElement>();
        for (int i = 0; i < total; i++)
        {
            // Done talks are green for praise and red for criticism, failed ones
            // a darker red, the current one accented and the rest faint.
            VisualElement bar = new();
            bar.style.flexGrow = 1; bar.style.flexBasis = 0;
            bar.style.height = 6;
            Round(bar, 2);
            // Outcomes are in queue order, so outcome i belongs to queue entry i.
            bar.style.backgroundColor = i < done ? run.Outcomes[i].Done
                ? (TalkRules.IsPraise(run.Queue[i].Item2) ? Green : Red) : Failed
                : i == done ? Accent : White(.08f);
            bar_cells.Add(bar);
        }
        Line(bars, 2, bar_cells);
        now.Add(bars);
        VisualElement[] figures =
        {
            Figure(run.Outcomes.Count(o => o.Done && TalkRules.IsPraise(o.Kind)), t.PraiseDone, Mark.Up),
            Figure(run.Outcomes.Count(o => o.Done && !TalkRules.IsPraise(o.Kind)), t.CriticismDone, Mark.Down),
            Figure(run.Stopping ? 0 : total - done - 1, t.InQueue, Mark.None),
        };
        now.Add(Figures(RowHeight, figures));
        card.Add(now);

        VisualElement next = Card(t.UpNext);
        next.style.marginTop = TinyText;
        var queued = run.Stopping ? new List<(SquadPlayer, TalkKind)>()
                                  : run.Queue.Skip(done + 1).Take(4).ToList();
        foreach (var (player, kind) in queued)
        {
            VisualElement line = Row(); line.style.height = 32; line.style.alignItems = Align.Center;
            Line(line, 8, RatingPill(t, player.Rating, true), NameLine(player, Labels, Faint, true, NextPhoto, false, null, false),
                 NoWrap(Text(t.Section(kind), SmallText, TalkRules.IsPraise(kind) ? Green : Red)));
            next.Add(line);
        }
        if (queued.Count == 0) next.Add(Empty(t.LastTalk, Fainter));
        card.Add(next);
        // Counts the talk in progress; while stopping it is the only one left.
        int items_left = run.Stopping ? 1 : total - done;
        // The time left is estimated from the average of the talks already run.
        float per = done > 0 ? (Time.unscaledTime - run.StartedAt) / done : 0.5f;
        // Never shows less than one second.
        Footer(Text(string.Format(t.TimeLeft, Math.Max(1, (int)Math.Ceiling(items_left * per))), SmallText, Muted),
               run.Stopping ? Secondary(t.Stopping, null, enabled: false) : Secondary(t.Stop, stop));
    }
}
