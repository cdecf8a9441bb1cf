using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks
{
    internal static partial class EasyTalkWindow
    {
        public static void ShowSummary(Texts t, Run run, Action back = null)
        {
            var done = run.Outcomes.Where(o => o.Done).ToList();
            var notDone = run.Outcomes.Where(o => !o.Done).ToList();
            // Outcomes are taken to follow the queue order, one per started entry, so the queue
            // entries past their count were never started. With 12 queued and 9 outcomes, the last
            // 3 are listed as not started.
            var stopped = run.Queue.Skip(run.Outcomes.Count).ToList();
            tagTeams = false;
            linkNames = true;

            if (! Page(null, t, ListWidth, t.Count(done.Count, t.DoneOne, t.DoneFew, t.DoneMany),
                stopped.Count == 0 ? "" : t.Count(stopped.Count, t.StoppedOne, t.StoppedFew, t.StoppedMany),
                back ?? Close, ListHeight)) return;

            // ---- The results above the lists: a count of talks per kind, the ones that did not go
            // through and the ones never started. ----

            var results = Card(t.Result);
            results.style.marginTop = TinyText;
            results.style.paddingBottom = TinyText;
            results.style.flexShrink = 0;

            var figures = TalkOrder.Select(kind => Figure(
                done.Count(o => o.Kind == kind), t.Section(kind), TalkRules.IsPraise(kind) ? Mark.Up : Mark.Down)).ToList();
            figures.Add(Figure(notDone.Count, t.NotDone, Mark.Cross));
            if (stopped.Count > 0) figures.Add(Figure(stopped.Count, t.NotStarted, Mark.None));
            results.Add(Figures(32, figures.ToArray()));

            card.Add(results);

            // ---- The two lists beside each other: the conversations that ran, and the ones that did not --

            var tally = new List<(SquadPlayer Player, TalkKind Talk)>(done.Select(o => (o.Player, o.Kind)))
                .OrderBy(p => Array.IndexOf(TalkOrder, p.Talk))
                .ThenByDescending(p => p.Player.Rating ?? 0)
                .ToList();
            var by = new Dictionary<long, TalkRunner.Outcome>();
            // Indexing rather than Add means a player with several done outcomes keeps the last
            // one instead of throwing.
            foreach (var outcome in done) by[outcome.Player.Uid] = outcome;

            // The list follows TalkOrder and, within each kind, the highest rating first, with
            // unrated players counted as 0. Team names are flagged when the queue spans more than
            // one club.
            var doneList = TalkTable(t, tally, run.Queue.Select(q => q.Item1.Team).Distinct().Count() > 1, Array.Empty<long>(), null, t.NoneFeminine, by, null, null);

            // The side column: the talks that did not go through, the cutoffs the run used, and the talks
            // never started.
            var side = Column();
            side.style.width = SideWidth;
            side.style.flexShrink = 0;

            var undone = Card(t.NotDone);
            undone.style.paddingBottom = TinyText;

            var rows = Column();
            rows.style.marginTop = 8;
            Stack(rows, 6, notDone.Take(SideListMax).Select(o =>
            {
                var row = Column();
                row.style.backgroundColor = new Color(Red.r, Red.g, Red.b, 0.1f);
                Pad(row, 6, 8, 6, 8);
                Round(row, 4);
                Stack(row, 1,
                    Ellipsis(Text(o.Player.Name, BodyText, Main, true)),
                    Text(t.Section(o.Kind), SmallText, Dim),
                    Text(t.Problem(o.Problem), SmallText, Red));
                return row;
            }).ToArray());
            undone.Add(rows);

            // Only five failed talks are shown. With 8 failed, the rest appear as "3 more".
            if (notDone.Count > SideListMax) undone.Add(More(t, notDone.Count - SideListMax));
            else if (notDone.Count == 0) undone.Add(Empty(t.NoneFeminine, Fainter));

            // The cutoffs the run used, club by club.
            var used = Card(t.UsedCutoffs);
            used.style.paddingBottom = TinyText;
            var cutoffs = Column();
            cutoffs.style.marginTop = 8;
            Stack(cutoffs, 7, run.Teams.Select(team => TeamCutoffRow(t, team, run.Cutoffs.For(team))).ToArray());
            used.Add(cutoffs);

            var sideCards = new List<VisualElement> { used, undone };

            if (stopped.Count > 0)
            {
                var pending = Card(t.NotStarted);

                // As with failed talks, only the first five are listed and the remainder goes into
                // a "more" line.
                foreach (var (player, kind) in stopped.Take(SideListMax))
                {
                    var item = Row();
                    item.style.height = 28;
                    item.style.alignItems = Align.Center;
                    Line(item, 6, NameLine(player, Labels, Muted, false, SidePhoto),
                        NoWrap(Text(t.Section(kind), TinyText, TalkRules.IsPraise(kind) ? Green : Red)));
                    pending.Add(item);
                }

                if (stopped.Count > SideListMax) pending.Add(More(t, stopped.Count - SideListMax));

                sideCards.Add(pending);
            }

            Stack(side, TinyText, sideCards);

            Columns(doneList, side);

            Footer(null, back != null
                ? Secondary(t.Back, back)
                : Primary(t.Close, Close));
        }

        // The cutoffs settings panel: the rated players on a ruler of their ratings, the two cutoffs over
        // them, and the controls that move the cutoffs and set the development talks. Every change redraws
        // the panel; 'save' is handed the draft and the chosen clubs.
        public static void ShowSettings(VisualElement over, Texts t, TeamCutoffs draft, SquadTeam selected, IReadOnlyList<(SquadTeam Team, int Squad)> teams, IReadOnlyCollection<long> draftTeams, List<SquadPlayer> players, Action<TeamCutoffs, IReadOnlyCollection<long>> save, Action cancel)
        {
            // Maps a rating to a percentage along the ruler. A rating halfway between RulerFrom
            // and RulerTo lands at 50, and ratings outside that range are clamped to 0 or 100.
            double At(double rating) => Math.Clamp((rating - RulerFrom) / (RulerTo - RulerFrom) * 100, 0, 100);

            if (! Page(over, t, 760, t.SettingsTitle, "", cancel, 0, null, null, false, false, (t.HelpTitle, t.HelpDevelopment))) return;

            var current = draft.For(selected);
            var praiseFrom = current.PraiseFrom;
            var criticiseUpTo = current.CriticiseUpTo;

            // Only with several clubs and one selected is the ruler limited to that club's
            // players. Otherwise every player given is shown.
            var scoped = teams.Count > 1 && selected != null;
            var roster = scoped ? players.Where(p => p.Team.Type == selected.Type).ToList() : players;
            // The pattern drops both unrated players (null) and ratings of zero or less, so only
            // these get discs and band counts.
            var rated = roster.Where(p => p.Rating is > 0).OrderBy(p => p.Rating!.Value).ToList();

            if (teams.Count > 1)
            {
                // The clubs to pick from, as chips.
                var clubTeams = teams.Select(team => team.Team).ToList();

                var which = Card(t.TeamsCard);
                which.style.marginTop = TinyText;
                which.style.paddingBottom = TinyText;

                var chips = TeamChips(t, teams, draftTeams, id =>
                {
                    // The chosen clubs change only when the collection passed in is also an
                    // ICollection<long>. Otherwise the click just redraws. A null id resets the
                    // choice to every club. Any other id is toggled: removed if present, added if
                    // not.
                    if (draftTeams is ICollection<long> chosen)
                    {
                        if (id == null) { chosen.Clear(); foreach (var team in clubTeams) chosen.Add(team.Type); }
                        else if (! chosen.Remove(id.Value)) chosen.Add(id.Value);
                    }

                    // Every change redraws by calling this method again with the draft as it now
                    // is, which is where the edits accumulate.
                    ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel);
                }, null);
                chips.style.marginTop = 6;
                which.Add(chips);

                var hint = Text(t.TeamsHint, TinyText, Muted);
                hint.style.marginTop = 6;
                which.Add(hint);

                card.Add(which);
            }

            // ---- The ruler: every rated player's dot, the two cutoffs ----

            var ratings = Card(null);
            Pad(ratings, TinyText, GroupText, 12, GroupText);
            ratings.style.marginTop = TinyText;

            var title = Row();
            title.style.alignItems = Align.Center;
            var heading = CardTitle(t.SplitCard);
            Grow(heading);
            // This counts the talks the cutoffs shown give the players in scope.
            var inScope = roster.Count(p => TalkRules.IsTalk(TalkRules.Decide(p, current)));
            Line(title, 8, heading,
                NoWrap(Text(string.Format(t.WithTheseCutoffs, t.Talks(inScope)), SmallText, Labels)));
            ratings.Add(title);

            // One tab per club to show its cutoffs, and for a club with cutoffs of its own a way back to
            // the main club's.
            if (scoped)
            {
                var tabs = Row();
                tabs.style.alignItems = Align.Center;
                tabs.style.marginTop = 8;
                var heads = new List<VisualElement> { NoWrap(Text(t.CutoffsOf, SmallText, Labels)) };
                foreach (var (team, _) in teams)
                {
                    heads.Add(TeamTab(team, team == selected, draft.HasOwn(team),
                        () => ShowSettings(over, t, draft, team, teams, draftTeams, players, save, cancel)));
                }

                var spacer = new VisualElement();
                Grow(spacer);
                heads.Add(spacer);

                // The null-forgiving operator holds here because scoped already requires a
                // selected club.
                if (draft.HasOwn(selected!))
                    heads.Add(Secondary(t.UseMainCutoffs, () =>
                    {
                        // Clearing a club's own cutoffs makes it follow the main club's cutoffs
                        // again.
                        draft = draft.With(selected, null);
                        ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel);
                    }, true, null));
                else if (! selected!.IsMain)
                    heads.Add(NoWrap(Text(t.SameAsMain, SmallText, Muted)));

                Line(tabs, 6, heads.ToArray());
                ratings.Add(tabs);
            }

            var bar = new VisualElement();
            bar.style.height = 40;
            bar.style.marginTop = TinyText;

            // The two cutoffs as faint lines down the ruler.
            var praise = current.RatingTalks ? Green : Neutral;
            var criticism = current.RatingTalks ? Red : Neutral;
            bar.Add(CutLine(At(criticiseUpTo), Alpha(criticism, 0.45f)));
            bar.Add(CutLine(At(praiseFrom), Alpha(praise, 0.45f)));

            // Every player's rating on the ruler. Ratings close enough to land on one disc stack above it
            // instead of hiding under it.
            var stacks = new Dictionary<long, int>();
            foreach (var player in rated)
            {
                var at = At(player.Rating!.Value);
                // Discs within about 1.4 percent of the ruler share a key and stack 7 px apart
                // instead of overlapping. For example, 50.0 / 1.4 = 35.7 and 50.6 / 1.4 = 36.1
                // both round to 36, so the second disc sits at bottom 7. Because the discs are
                // drawn in ascending rating order, the lower rating sits at the bottom of each
                // stack.
                var key = (long) Math.Round(at / 1.4);
                var depth = stacks.GetValueOrDefault(key);
                stacks[key] = depth + 1;

                var disc = Dot(6, RatingTone(player.Rating!.Value, current));
                disc.style.position = Position.Absolute;
                disc.style.left = Pct(at);
                // The offset is half the 6 px disc width, so each disc is centred on its rating.
                disc.style.marginLeft = -3;
                disc.style.bottom = depth * 7f;
                bar.Add(disc);
            }

            ratings.Add(bar);

            // ---- Under the discs: the strip of the three bands, and the ratings at its ends and cutoffs ----

            var strip = Row();
            strip.style.height = 6;
            strip.style.marginTop = 4;
            strip.style.overflow = Overflow.Hidden;
            Round(strip, 3);

            var low = new VisualElement();
            low.style.width = Pct(At(criticiseUpTo));
            low.style.backgroundColor = current.RatingTalks ? Red : White(0.22f);

            var middle = new VisualElement();
            // This width is the gap between the two cutoffs, and the high band grows into whatever
            // is left. For example, cutoffs at 30 and 70 percent give bands of 30, 40 and 30.
            middle.style.width = Pct(At(praiseFrom) - At(criticiseUpTo));
            middle.style.backgroundColor = White(0.22f);

            var high = new VisualElement();
            high.style.flexGrow = 1;
            high.style.backgroundColor = current.RatingTalks ? Green : White(0.22f);

            strip.Add(low);
            strip.Add(middle);
            strip.Add(high);
            ratings.Add(strip);

            var scale = new VisualElement();
            scale.style.height = 16;
            scale.style.marginTop = 3;

            var lowest = Text(t.Rating(RulerFrom), TinyText, Fainter);
            lowest.style.position = Position.Absolute;
            lowest.style.left = 0;

            var highest = Text(t.Rating(RulerTo), TinyText, Fainter);
            highest.style.position = Position.Absolute;
            highest.style.right = 0;

            var criticiseLabel = Text(t.Rating(criticiseUpTo), SmallText, criticism, true);
            criticiseLabel.style.position = Position.Absolute;
            // Anchoring by the right edge puts the criticism label left of its line, while the
            // praise label starts right of its own line.
            criticiseLabel.style.right = Pct(100 - At(criticiseUpTo));
            criticiseLabel.style.paddingRight = 3;

            var praiseLabel = Text(t.Rating(praiseFrom), SmallText, praise, true);
            praiseLabel.style.position = Position.Absolute;
            praiseLabel.style.left = Pct(At(praiseFrom));
            praiseLabel.style.paddingLeft = 3;

            foreach (var label in new[] { lowest, highest, criticiseLabel, praiseLabel }) scale.Add(label);
            ratings.Add(scale);

            // A line of how many rated players each band holds: criticism, nothing, praise, lowest first.
            var bands = Row();
            bands.style.marginTop = 6;
            // Both cutoffs belong to their own band, at or below criticism and at or above praise.
            // The three counts add up to the rated players while criticism stays below praise.
            Line(bands, RowHeight, Band(rated.Count(p => p.Rating!.Value <= criticiseUpTo), t.InCriticismBand, criticism),
                Band(rated.Count(p => p.Rating!.Value > criticiseUpTo && p.Rating!.Value < praiseFrom), t.InBetween, Neutral),
                Band(rated.Count(p => p.Rating!.Value >= praiseFrom), t.InPraiseBand, praise));
            ratings.Add(bands);
            card.Add(ratings);

            // ---- Left: the rating talks and their cutoffs ----

            var rating = Card(null);
            var ratingRow = Row();
            ratingRow.style.alignItems = Align.Center;
            var byRating = current.RatingTalks;
            Line(ratingRow, 8,
                CardTitle(t.RatingCard),
                Switch(byRating, () =>
                {
                    // The switch flips the value currently shown, then redraws.
                    draft = draft.With(selected, current with { RatingTalks = ! byRating });
                    ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel);
                }));
            rating.Add(ratingRow);

            // The cutoffs step by a tenth, the praise cutoff kept above the criticism one.
            var praiseDown = Math.Round(praiseFrom - 0.1, 2);
            var praiseUp = Math.Round(praiseFrom + 0.1, 2);
            var criticiseDown = Math.Round(criticiseUpTo - 0.1, 2);
            var criticiseUp = Math.Round(criticiseUpTo + 0.1, 2);

            // A step that would break the bounds, or any step while rating talks are off, gets a
            // null action.
            var praiseStep = SettingRow(true, t.PraiseFromLabel, t.RatingUnit,
                t.Rating(praiseFrom),
                byRating && praiseDown > criticiseUpTo + 0.001 ? (() => { draft = draft.With(selected, current with { PraiseFrom = praiseDown }); ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel); }) : null,
                byRating && praiseUp <= 10.001 ? (() => { draft = draft.With(selected, current with { PraiseFrom = praiseUp }); ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel); }) : null);

            var criticiseStep = SettingRow(false, t.CriticiseUpToLabel, t.RatingUnit,
                t.Rating(criticiseUpTo),
                byRating && criticiseDown >= 0.999 ? (() => { draft = draft.With(selected, current with { CriticiseUpTo = criticiseDown }); ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel); }) : null,
                byRating && criticiseUp < praiseFrom - 0.001 ? (() => { draft = draft.With(selected, current with { CriticiseUpTo = criticiseUp }); ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel); }) : null);

            // The rating toggle wakes or shuts the two conversations, so the bounds sit dimmed while it is
            // off.
            foreach (var bound in new[] { praiseStep, criticiseStep })
            {
                // While the toggle is off, the rows are only dimmed. Their steps are already null.
                if (! byRating) bound.style.opacity = 0.45f;
                rating.Add(bound);
            }

            // ---- Right: the development talks ----

            var development = Card(null);
            var developmentRow = Row();
            developmentRow.style.alignItems = Align.Center;

            var developing = current.Development;
            Line(developmentRow, 8,
                CardTitle(t.DevelopmentCard),
                Switch(developing, () =>
                {
                    draft = draft.With(selected, current with { Development = ! developing });
                    ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel);
                }));
            development.Add(developmentRow);

            var risesForPraise = current.RisesForPraise;
            var fallsForCriticism = current.FallsForCriticism;

            var zeroNote = Text(t.ZeroTurnsOff, TinyText, Muted);
            zeroNote.style.paddingLeft = 32;

            // Each count steps by one between 0 and 30. The steps read the current value and put
            // the new one into the draft.
            var developmentBounds = new VisualElement[]
            {
                SettingRow(true, t.RisesLabel, t.RisesUnit, risesForPraise.ToString(),
                    developing && current.RisesForPraise > 0
                        ? (() => { draft = draft.With(selected, current with { RisesForPraise = current.RisesForPraise - 1 }); ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel); })
                        : null,
                    developing && current.RisesForPraise < 30
                        ? (() => { draft = draft.With(selected, current with { RisesForPraise = current.RisesForPraise + 1 }); ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel); })
                        : null),
                SettingRow(false, t.FallsLabel, t.FallsUnit, fallsForCriticism.ToString(),
                    developing && current.FallsForCriticism > 0
                        ? (() => { draft = draft.With(selected, current with { FallsForCriticism = current.FallsForCriticism - 1 }); ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel); })
                        : null,
                    developing && current.FallsForCriticism < 30
                        ? (() => { draft = draft.With(selected, current with { FallsForCriticism = current.FallsForCriticism + 1 }); ShowSettings(over, t, draft, selected, teams, draftTeams, players, save, cancel); })
                        : null),
                zeroNote,
            };

            foreach (var bound in developmentBounds)
            {
                if (! developing) bound.style.opacity = 0.45f;
                development.Add(bound);
            }

            var decisions = Row();
            decisions.style.marginTop = TinyText;
            decisions.style.alignItems = Align.Stretch;
            Line(decisions, TinyText, Grow(rating), Grow(development));
            card.Add(decisions);

            var settingsNote = Text(t.SettingsNote, SmallText, Dim);
            settingsNote.style.marginTop = TinyText;
            card.Add(settingsNote);

            Footer(null,
                Secondary(t.Cancel, cancel),
                Primary(t.Save, () =>
                {
                    // Each step redraws with a draft that holds its change, so save receives every
                    // change made since the panel opened.
                    save(draft, draftTeams);
                }));
        }

        // ---- Building blocks ----

        // A team tab of switched cutoffs: the team's name, with a dot once the team has cutoffs of its
        // own, and filled with the accent when it is the one the screen is on.
        private static VisualElement TeamTab(SquadTeam team, bool on, bool hasOwn, Action select)
        {
            var tab = Clickable(select);
            tab.style.height = 22;
            Pad(tab, 0, 9, 0, 9);
            Round(tab, 11);

            var backed = Fm27 ? Strong : WindowBack;
            var parts = new List<VisualElement> { NoWrap(Text(team.Name, SmallText, on ? backed : Main, on)) };
            if (hasOwn) parts.Add(Dot(5, on ? backed : Accent));

            Line(tab, 5, parts.ToArray());
            Hover(tab, state =>
            {
                tab.style.backgroundColor = on ? Accent
                    : Fm27 ? state == 0 ? Raised : RaisedHover
                    : White(state == 0 ? 0.06f : 0.12f);
                Border(tab, on ? Accent : Fm27 ? RaisedEdge : White(0.1f), 1);
            });

            return tab;
        }

        // ---- The settings ruler: the strip and its cutoffs ----

        // A cutoff's full-height line across the ruler.
        private static VisualElement CutLine(double x, Color color)
        {
            return new VisualElement { style =
            {
                position = Position.Absolute, left = Pct(x),
                top = 0, bottom = 0,
                width = 1, backgroundColor = color,
            }};
        }

        // One band under the ruler: a dot and its count, the band's name under it.
        private static VisualElement Band(int count, string label, Color color)
        {
            var countRow = Row();
            countRow.style.alignItems = Align.Center;
            Line(countRow, 5, Dot(7, color), Text(count.ToString(), FigureText, Main, true));

            var band = Column();
            Stack(band, 1, countRow, Text(label, SmallText, Labels));
            return band;
        }
    }
}
