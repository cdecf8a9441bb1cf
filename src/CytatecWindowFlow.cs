using System;
using System.Collections.Generic;
using System.Linq;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace EasyTrainingTalks;

/// <summary>
/// Turns one CYTATEC page into one talk: the page gives the list of players, every
/// row's Scout offer, read through <see cref="CytatecScout"/>, gives the cost, and a
/// player we already sent an offer to this session is marked as being scouted.
/// </summary>
internal static class CytatecWindowFlow
{
    /// <summary>
    /// Uids of the ticked rows. It is cleared for each new reading, and trimmed when prices arrive
    /// or the skip choice flips, so it only ever holds rows that may still be ticked.
    /// </summary>
    private static readonly HashSet<long> ticked = [];

    /// <summary>The open talk's binding, to drop an answer that came back too late.</summary>
    private static CytatecReader.Reading? reading;

    /// <summary>The page the talk is shown over.</summary>
    private static VisualElement? over;

    /// <summary>The shortlists the reader listed, for telling the player what they are called.</summary>
    private static List<string>? shortlists;

    /// <summary>Whether the talk shows the list of players.</summary>
    private static bool listShown;

    /// <summary>Whether the game has answered for every row, and the price sentence it used.</summary>
    private static bool pricesRead;
    /// <summary>
    /// The first non-empty cost sentence any row's answer gave. Money uses it to write amounts, and
    /// it stays null until such an answer comes.
    /// </summary>
    private static string? priceSentence;

    /// <summary>The durations the player can pick, and when they end.</summary>
    private static List<(long Code, string? End)>? durations;

    /// <summary>How many rows get looked up for the shortlist menu.</summary>
    private const int ShortlistLookups = 6;

    /// <summary>Opens the CYTATEC talk for the page the caller block is open on.</summary>
    public static void Open(VisualElement block) =>
        Open(block, block, done => CytatecReader.Read(block, done));

    /// <summary>
    /// Opens the talk over the first kept page that is on a panel, with the players
    /// of the test list.
    /// </summary>
    public static void OpenTest()
    {
        var page = GameUi.KeptRoots().FirstOrDefault(r => r.panel != null);
        if (page == null || EasyTalkWindow.IsOpen)
        {
            // Nothing opens when no kept page is on a panel, or when a talk is already open.
            return;
        }
        Open(page, null, done => CytatecTestList.Build(read =>
        {
            // Hold the first of the players read.
            if (read != null && read.Players.Count > 0 && read.PlayerRefs.TryGetValue(read.Players[0].Uid, out var holding))
            {
                GameData.Hold("EasyTalk.Cytatec.P", holding, 0f);
            }
            done(read);
        }));
    }

    /// <summary>
    /// Opens the talk over a page. <paramref name="readList"/> reads the list of
    /// players and hands it on, or <c>null</c> when it could not be read.
    /// </summary>
    private static void Open(VisualElement where, VisualElement? block, Action<Action<CytatecReader.Reading?>> readList)
    {
        var texts = Texts.Current;
        over = where;
        TrainingScreenButton.PrepareWindow();

        // The window takes the look of its text from the game's own text.
        var model = TextModel();
        if (model != null)
        {
            EasyTalkWindow.UseTextModel(model, false);
        }

        PlayerPreview.Learn(block);

        var waiting = EasyTalkWindow.ShowCytatecLoading(over, texts, false);
        readList(read =>
        {
            // The loading view was closed or replaced while the list was read, so this answer is
            // dropped.
            if (!EasyTalkWindow.IsShowing(waiting))
            {
                return;
            }
            if (read == null)
            {
                // The list could not be read: the loading view is shown again with true, and the
                // state of any earlier talk is left alone.
                EasyTalkWindow.ShowCytatecLoading(over, texts, true);
                return;
            }
            reading = read;
            // Players sent an offer earlier this session are marked before the first pick, so
            // FirstTicked sees them as being scouted.
            for (var i = 0; i < read.Players.Count; i++)
            {
                if (CytatecScout.SentThisSession.Contains(read.Players[i].Uid))
                {
                    read.Players[i] = read.Players[i].WithScouting();
                }
            }
            // The first pick, from what the list alone says.
            ticked.Clear();
            ticked.UnionWith(CytatecRules.FirstTicked(read.Players, read.CpKnown, false));

            EasyTalkWindow.UsePlayers(uid => read.PlayerRefs.GetValueOrDefault(uid), null);
            var clubs = read.Players.Select(p => p.Club).ToList();
            ClubCells.Learn(block, clubs);
            // A second try at the club cells two seconds on. The talk is redrawn only when that
            // try learned at least one cell and the list is still shown.
            GameData.After(2f, () =>
            {
                // The talk may have moved on, such as to a round's progress.
                if (reading == read && listShown && EasyTalkWindow.IsOpen && ClubCells.Learn(block, clubs) > 0)
                {
                    Show(texts);
                }
            });
            EasyTrainingTalksPlugin.Logger.LogInfo(
                $"[EasyTalk] CYTATEC: {read.Players.Count} players, CP {(read.CpKnown ? "known" : "unknown")}, " +
                $"{read.Players.Count(CytatecRules.FullyScouted)} fully scouted (knowledge read for {read.Players.Count(p => p.Knowledge.HasValue)}), " +
                $"top five {string.Join(", ", CytatecRules.TopFive(read.Players, read.CpKnown).Select(p => p.Name))}");
            // Leftovers of the previous reading are cleared before the first draw, so it never
            // shows old shortlists, durations or prices.
            shortlists = null;
            durations = null;
            pricesRead = false;
            priceSentence = null;
            Show(texts);
            // Prices are asked for after the first draw, so the list shows at once and fills in as
            // answers come.
            ReadPrices(texts, read);
        });
    }

    /// <summary>
    /// Every row's price, read through <see cref="CytatecScout"/>. Once every row has an
    /// answer, ticks that are no longer allowed are dropped and the shortlists and
    /// their durations are looked up.
    /// </summary>
    private static void ReadPrices(Texts texts, CytatecReader.Reading read)
    {
        // Maps uid to row position. ToDictionary throws if the page lists the same uid twice.
        var index = read.Players.Select((p, i) => (p.Uid, i)).ToDictionary(x => x.Uid, x => x.i);
        CytatecScout.Prices(
            read.Players.Select(p => (p.Uid, read.PlayerRefs.GetValueOrDefault(p.Uid))).ToList(),
            (uid, offer) =>
            {
                // Answers for uids not on this page are ignored.
                if (!index.TryGetValue(uid, out var i))
                {
                    return;
                }
                // A row with neither an offer nor AlreadyScouting keeps a null price and is
                // counted as unknown.
                if (offer.Item != null)
                {
                    read.Players[i] = read.Players[i].WithPrice(offer.Cost, offer.Costly);
                }
                else if (offer.Blocked == ScoutOutcome.AlreadyScouting)
                {
                    // Already being scouted, so it costs nothing.
                    read.Players[i] = read.Players[i].WithPrice(0, costly: false, inProgress: true);
                }
                // An empty sentence leaves it null, so a later row can still set it.
                priceSentence ??= string.IsNullOrEmpty(offer.CostSentence) ? null : offer.CostSentence;
            },
            () =>
            {
                pricesRead = true;
                var costly = read.Players.Count(p => p.Costly);
                var scouting = read.Players.Count(p => p.InProgress);
                var unknown = read.Players.Count(p => p.Price == null);
                EasyTrainingTalksPlugin.Logger.LogInfo(
                    $"[EasyTalk] CYTATEC: prices read, {costly} cost {read.Players.Sum(p => p.Costly ? p.Price ?? 0 : 0)}, {scouting} being scouted, {unknown} unknown");
                // The log above is written even for a reading that is no longer open, but only the
                // open one changes the talk.
                if (reading != read)
                {
                    return;
                }
                // Drop the ticks on players that can no longer be ticked.
                ticked.RemoveWhere(uid =>
                {
                    // A uid not found in the list is kept.
                    var player = read.Players.FirstOrDefault(p => p.Uid == uid);
                    return player != null && !CytatecRules.CanTick(player, Settings.CytatecSkipCostly);
                });
                if (listShown && EasyTalkWindow.IsOpen)
                {
                    Show(texts);
                }
                // Only rows the game gave a reference for are looked up, at most ShortlistLookups
                // of them.
                CytatecScout.ShortlistMenu(
                    read.Players.Where(p => read.PlayerRefs.GetValueOrDefault(p.Uid) != null)
                        .Select(p => (p.Name, read.PlayerRefs.GetValueOrDefault(p.Uid))).Take(ShortlistLookups).ToList(),
                    (lists, times) =>
                    {
                        EasyTrainingTalksPlugin.Logger.LogInfo(
                            $"[EasyTalk] CYTATEC: shortlists {(lists.Count == 0 ? "none" : string.Join(", ", lists.Select(l => l == "" ? "(default)" : l)))}; " +
                            $"times {string.Join(", ", times.Select(x => $"{x.Item2} ({x.Item1})"))}");
                        if (reading != read)
                        {
                            return;
                        }
                        shortlists = lists;
                        durations = times;
                        if (listShown && EasyTalkWindow.IsOpen)
                        {
                            Show(texts);
                        }
                    });
            });
    }

    /// <summary>The shortlist the player's settings point at that still exists.</summary>
    private static string? ChosenShortlist()
    {
        // Null when the shortlist is switched off or no shortlists are known yet.
        if (!Settings.CytatecShortlistOn || shortlists == null || shortlists.Count == 0)
        {
            return null;
        }
        var saved = Settings.CytatecShortlist;
        // A saved name the game no longer lists falls back to the first list.
        return shortlists.Contains(saved) ? saved : shortlists[0];
    }

    /// <summary>
    /// The duration the player's settings point at, falling back to one that still
    /// exists: the saved code if the game still offers it, else code 0, else the first
    /// the game offered.
    /// </summary>
    private static (long Code, string? End) ChosenDuration()
    {
        var saved = Settings.CytatecShortlistDuration;
        if (durations == null || durations.Count == 0)
        {
            // Durations not read yet: the saved code is used, with no end words.
            return (saved, null);
        }
        if (!durations.Any(d => d.Code == saved))
        {
            // For example, saved 3 with offered codes {5, 0} gives 0, and with {5, 7} gives 5.
            return durations.Any(d => d.Code == 0) ? durations.First(d => d.Code == 0) : durations[0];
        }
        return durations.First(d => d.Code == saved);
    }

    /// <summary>
    /// The piece of the game's text this talk is written in: the first words inside a
    /// shown button of the game, else the first shown body text.
    /// </summary>
    private static VisualElement? TextModel()
    {
        static bool Words(VisualElement o)
        {
            var leaf = o.TryCast<TextElement>();
            // Text of only digits or signs does not count as words.
            return leaf != null && !string.IsNullOrEmpty(leaf.text) && leaf.text.Any(char.IsLetter);
        }
        VisualElement? found = null;
        foreach (var root in GameUi.KeptRoots())
        {
            foreach (var node in GameUi.Descendants(root))
            {
                var classes = GameUi.Classes(node);
                // The first shown button with words wins at once. Body text is only a fallback:
                // the first found across all roots.
                if (classes.Contains("buttons-button-base-default") && GameUi.IsShown(node))
                {
                    if (GameUi.Descendants(node).FirstOrDefault(Words) is { } model)
                    {
                        EasyTrainingTalksPlugin.Logger.LogInfo(
                            $"[EasyTalk] CYTATEC: texts in the font of {GameUi.Describe(model)}, a button's words");
                        return model;
                    }
                }
                if (found == null && (classes.Contains("body-sm") || classes.Contains("body-md")) && Words(node) && GameUi.IsShown(node))
                {
                    found = node;
                }
            }
        }
        if (found == null)
        {
            EasyTrainingTalksPlugin.Logger.LogWarning("[EasyTalk] CYTATEC: no text of the game on screen to take the font from");
        }
        else
        {
            EasyTrainingTalksPlugin.Logger.LogInfo(
                $"[EasyTalk] CYTATEC: texts in the font of {GameUi.Describe(found)}, no button's words on screen");
        }
        return found;
    }

    /// <summary>Draws or redraws the talk from the current state.</summary>
    private static void Show(Texts texts)
    {
        // Set so that late price and shortlist answers redraw the list.
        listShown = true;
        // Null while shortlists are unread, "" when the game listed none, else the saved name or
        // the first list. Unlike ChosenShortlist, this ignores whether the shortlist is on.
        string? shownName = shortlists == null
            ? null
            : shortlists.Count == 0
                ? ""
                : shortlists.Contains(Settings.CytatecShortlist)
                    ? Settings.CytatecShortlist
                    : shortlists[0];
        // Read at draw time. Every toggle redraws, so allOrNone always gets the current value.
        var skip = Settings.CytatecSkipCostly;
        EasyTalkWindow.CytatecChoices choices = new(
            shortlistOn: Settings.CytatecShortlistOn,
            shortlists: shortlists,
            shortlist: shownName,
            durations: durations,
            duration: ChosenDuration().Code,
            skipCostly: skip,
            pricesRead: pricesRead,
            money: amount => CytatecRules.Money(amount, priceSentence),
            flipShortlist: () =>
            {
                Settings.CytatecShortlistOn = !Settings.CytatecShortlistOn;
                Show(texts);
            },
            pickShortlist: name =>
            {
                // Picking a list or a duration also switches the shortlist on.
                Settings.CytatecShortlist = name;
                Settings.CytatecShortlistOn = true;
                Show(texts);
            },
            pickDuration: code =>
            {
                Settings.CytatecShortlistDuration = code;
                Settings.CytatecShortlistOn = true;
                Show(texts);
            },
            flipSkip: () =>
            {
                Settings.CytatecSkipCostly = !Settings.CytatecSkipCostly;
                // Drop the ticks the new choice no longer allows.
                ticked.RemoveWhere(uid =>
                {
                    // reading is set before the first Show, so it is never null here.
                    var p = reading!.Players.FirstOrDefault(p => p.Uid == uid);
                    return p != null && !CytatecRules.CanTick(p, Settings.CytatecSkipCostly);
                });
                Show(texts);
            });
        EasyTalkWindow.ShowCytatec(
            over,
            texts,
            reading!,
            ticked,
            toggle: uid =>
            {
                // Remove fails when the uid is absent, which makes this a toggle.
                if (!ticked.Remove(uid))
                {
                    ticked.Add(uid);
                }
                Show(texts);
            },
            allOrNone: () =>
            {
                // Ticks all, or none, of the rows that can be ticked.
                var all = CytatecRules.AllOrNone(ticked, reading!.Players, skip);
                ticked.Clear();
                ticked.UnionWith(all);
                Show(texts);
            },
            redraw: () => Show(texts),
            scout: chosen => Scout(texts, chosen),
            listAll: () => ListAll(texts),
            choices: choices);
    }

    /// <summary>
    /// Puts every row that is not of the player's own club onto the shortlist on
    /// offer, in list-only mode.
    /// </summary>
    private static void ListAll(Texts texts)
    {
        // Nothing happens while a round runs or when no shortlist is known.
        if (CytatecScout.Busy || shortlists == null || shortlists.Count == 0)
        {
            return;
        }
        listShown = false;
        var shortlist = shortlists.Contains(Settings.CytatecShortlist) ? Settings.CytatecShortlist : shortlists[0];
        // Every row not of the player's own club goes, costly or not.
        Send(texts, reading!.Players.Where(p => !p.OwnClub).Select(p => (p, reading.PlayerRefs.GetValueOrDefault(p.Uid))).ToList(), skipCostly: false, shortlist, listOnly: true);
    }

    /// <summary>
    /// Sends the Scout offer for each chosen row, onto the chosen shortlist when one
    /// is on.
    /// </summary>
    private static void Scout(Texts texts, IReadOnlyCollection<long> chosen)
    {
        // Nothing happens unless ScoutConfirmed is set, no round is running, and at least one row
        // is chosen.
        if (!CytatecGame.ScoutConfirmed || CytatecScout.Busy || chosen.Count == 0)
        {
            return;
        }
        // Cleared so that late answers do not redraw the list over the progress.
        listShown = false;
        // The queue keeps the list's order, not the order of chosen.
        var queue = reading!.Players.Where(p => chosen.Contains(p.Uid)).Select(p => (p, reading.PlayerRefs.GetValueOrDefault(p.Uid))).ToList();
        Send(texts, queue, Settings.CytatecSkipCostly, ChosenShortlist(), false);
    }

    /// <summary>
    /// Goes through the queue one row at a time, showing the progress with a Stop of
    /// its own, and ends with the summary of the outcomes that came back.
    /// </summary>
    private static void Send(Texts texts, List<(CytatecPlayer Player, TypedValue? Person)> queue, bool skipCostly, string? shortlist, bool listOnly)
    {
        // With nothing to send, the list is drawn again instead of a progress view.
        if (queue.Count == 0)
        {
            Show(texts);
            return;
        }
        var outcomes = new List<(CytatecPlayer Player, ScoutOutcome Outcome, string? Reason)>();
        var (duration, durationWords) = ChosenDuration();
        var listed = 0;
        var notListed = 0;
        var started = UnityEngine.Time.unscaledTime;
        // Declared before Start so the Stop handlers can reach it. Until Start returns it is null
        // and Stop does nothing while busy.
        Action? stop = null;
        EasyTalkWindow.ShowCytatecProgress(over, texts, queue[0].Player.Name, 0, queue.Count, () =>
        {
            // Stop ends a running round; once the round is over, it closes the window.
            if (CytatecScout.Busy)
            {
                stop?.Invoke();
            }
            else
            {
                EasyTalkWindow.Close();
            }
        }, listOnly ? shortlist : null);
        stop = CytatecScout.Start(queue, skipCostly, shortlist, duration, (player, outcome, reason) =>
        {
            outcomes.Add((player, outcome, reason));
            if (!listOnly)
            {
                EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] CYTATEC scout {player.Name} ({player.Uid}): {outcome}{(reason == null ? "" : " - " + reason)}");
            }
            // After, say, 2 of 5 outcomes, the progress shows queue[2] with 2 of 5.
            if (outcomes.Count < queue.Count)
            {
                EasyTalkWindow.ShowCytatecProgress(over, texts, queue[outcomes.Count].Player.Name, outcomes.Count, queue.Count, () =>
                {
                    if (CytatecScout.Busy)
                    {
                        stop?.Invoke();
                    }
                    else
                    {
                        EasyTalkWindow.Close();
                    }
                }, listOnly ? shortlist : null);
            }
        }, added =>
        {
            if (added)
            {
                listed++;
            }
            else
            {
                notListed++;
            }
        }, () =>
        {
            EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] CYTATEC round{(listOnly ? ", shortlist only" : "")}: {outcomes.Count} players in {UnityEngine.Time.unscaledTime - started:0.0} s");
            if (shortlist != null)
            {
                // With no end words, the duration's code is logged.
                EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] CYTATEC shortlist \"{shortlist}\" ({durationWords ?? duration.ToString()}): {listed} on it, {notListed} not");
            }
            EasyTalkWindow.ShowCytatecSummary(over, texts, outcomes, shortlist, durationWords, listed, notListed, listOnly);
        }, listOnly);
    }
}
