using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using FM.Game;
using FM.GamePlugin;
using SI.Core;
using SI.Interop;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

/// <summary>
/// Scouts and shortlists squad members through the game's own context actions.
/// </summary>
internal static class CytatecScout
{
    /// <summary>
    /// What a player's scout action offers: the enabled row that would be sent,
    /// or why nothing can be sent.
    /// </summary>
    public sealed class Offer
    {
        /// <summary>The enabled action's record.</summary>
        public readonly SI.Core.Record Item;
        /// <summary>The action reference the items came with.</summary>
        public readonly SI.Core.TypedValue Reference;
        /// <summary>Set when nothing can be sent, with the outcome to report.</summary>
        public readonly ScoutOutcome? Blocked;
        public readonly string Reason;
        /// <summary>What the action costs, read from its action data.</summary>
        public readonly long Cost;
        public readonly bool Costly;
        /// <summary>The confirmation's last non-blank line, if it has one.</summary>
        public readonly string CostSentence;

        public Offer(Record item, TypedValue reference, ScoutOutcome? blocked, string reason, long cost, bool costly, string costSentence)
        {
            Item = item;
            Reference = reference;
            Blocked = blocked;
            Reason = reason;
            Cost = cost;
            Costly = costly;
            CostSentence = costSentence;
        }
    }

    /// <summary>A coded shortlist row found in an action's item tree.</summary>
    public sealed class ShortlistLeaf
    {
        public SI.Core.Record Item;
        public string List;
        /// <summary>The row's own text.</summary>
        public string Words;
        public long Code;
    }

    /// <summary>
    /// Send the chosen item's action event with the given action reference.
    /// Returns the outcome plus any visible reason.
    /// </summary>
    public static (ScoutOutcome, string?) Run(uint id, TypedValue? reference, Record? item)
    {
        try
        {
            if (item == null)
                return (ScoutOutcome.Refused, null);
            // A disabled row is refused, with its own text as the reason.
            if (GameData.IsTrue(GameData.Field(item, "Disabled")))
                return (ScoutOutcome.Refused, GameData.Field(item, "Text")?.AsString());

            var action = GameData.Field(item, "ActionData");
            var handler = reference?.Get()?.TryCast<InteropReference>();
            // Field names are tried in array order, and the first that holds a number wins.
            var evt = EventFields.Select(name => GameData.Number(GameData.Field(item, name)))
                .FirstOrDefault(n => n != null);
            // Only the first missing piece is named, checked in the order action data, reference,
            // event.
            if (action == null || handler == null || evt == null)
                return (ScoutOutcome.Error, "no " + (action == null ? "ActionData" : handler == null ? "action reference" : "event") + " in the item");

            PluginContextActionsModule.HandleActionEvent((ActionID)id, (uint)evt.Value, handler, action, false, null, null);
            return (ScoutOutcome.Sent, null);
        }
        catch (Exception e)
        {
            return (ScoutOutcome.Error, e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// The field names an action record may carry its event under.
    /// </summary>
    private static readonly string[] EventFields = { "Event", "EventID", "ActionEvent" };

    /// <summary>
    /// Players sent a scout this session, by uid: a re-run skips them
    /// rather than asking again.
    /// </summary>
    public static readonly HashSet<long> SentThisSession = new();

    /// <summary>True while a scout run is going.</summary>
    public static bool Busy { get; private set; }

    /// <summary>
    /// Scout the players one at a time through the queue, optionally adding
    /// each to a shortlist, and report every player's outcome.
    /// </summary>
    public static Action Start(IReadOnlyList<(CytatecPlayer Player, TypedValue Person)> players, bool skipCostly, string? shortlist, long duration, Action<CytatecPlayer, ScoutOutcome, string?> each, Action<bool> listed, Action done, bool listOnly = false)
    {
        Busy = true;
        // The run number goes into every scope name so that overlapping runs keep separate keys.
        var n = ++runs;
        var (game, human) = GameAndHuman();
        return ScoutQueue.Run(players.Count, (i, report) => Step(n, i, players[i], game, human, skipCostly, shortlist, duration, listOnly, listed, report), (i, outcome, reason) =>
        {
            // Only real scouts are remembered. List-only runs send no scout, so they leave the set
            // untouched.
            if (outcome == ScoutOutcome.Sent && !listOnly)
            {
                SentThisSession.Add(players[i].Player.Uid);
            }
            each(players[i].Player, outcome, reason);
        }, () => { Busy = false; done(); }, after => GameData.After(0f, after));
        // Busy is cleared before done can start any follow-up work, so a caller
        // may immediately start the next run without racing its flag.
    }

    /// <summary>
    /// Read each player's scout offer without sending it.
    /// </summary>
    public static void Prices(IReadOnlyList<(long Uid, TypedValue Person)> players, Action<long, Offer?> each, Action done)
    {
        var n = ++runs;
        var left = players.Count;
        var ended = false;
        void End()
        {
            if (ended)
                return;

            ended = true;
            done();
        }

        void OneDone()
        {
            // Each player decrements the count exactly once, whether read, skipped or failed. End
            // fires done on the last one.
            if (--left <= 0)
                End();
        }

        // With no players, no callback would ever decrement the count, so done is called here.
        if (left == 0)
        {
            End();
            return;
        }

        var (game, human) = GameAndHuman();
        GameData.When(() => game() != null && human() != null, 3f, () =>
        {
            // Ends the whole batch so done is still called when the game or manager never arrived.
            if (game() == null || human() == null)
            {
                End();
                return;
            }

            SquadReader.InBatches(players.Count, i =>
            {
                var (uid, person) = players[i];
                if (person == null)
                {
                    OneDone();
                    return;
                }

                try
                {
                    ReadAction($"EasyTalk.Price{n}.{i}", CytatecGame.ScoutAction, person, game()!, human()!, (items, reference) =>
                    {
                        try
                        {
                            each(uid, ScoutOffer(items, reference));
                        }
                        catch (Exception e)
                        {
                            EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC price: {e.Message}");
                        }
                        finally
                        {
                            OneDone();
                        }
                    });
                }
                catch (Exception e)
                {
                    EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC price: {e.Message}");
                    OneDone();
                }
            }, () => { }, 0);
        });
    }

    /// <summary>
    /// The coded shortlist rows in an action's item tree, each with the list it
    /// belongs to, read up to four levels deep.
    /// </summary>
    private static List<ShortlistLeaf> Leaves(TypedValue? items)
    {
        var found = new List<ShortlistLeaf>();
        void Walk(IEnumerable<Record> records, string? listName, int depth)
        {
            // Depths 0 through 4 are read; anything deeper is ignored.
            if (depth > 4)
                return;
            foreach (var child in records)
            {
                var row = GameData.AsRecord(GameData.Field(child, "RowData"));
                var display = row ?? child;
                var actionData = GameData.AsRecord(GameData.Field(display, "ActionData"));
                var label = GameData.Field(display, "Text")?.AsString();
                // A row carrying this code is a leaf, so its children are not walked.
                if (GameData.Number(GameData.Field(actionData, CytatecGame.ShortlistDurationField)) is { } code)
                {
                    var listField = GameData.Field(actionData, CytatecGame.ShortlistNameField);
                    // The row's own list field wins, then the name inherited from the enclosing
                    // branch. An empty string is used when neither exists.
                    found.Add(new ShortlistLeaf { Item = display, List = listField == null ? listName ?? "" : listField.AsString() ?? "", Code = code, Words = label });
                    continue;
                }
                // Top-level labels never become list names. A deeper branch's label names the
                // leaves under it.
                var list = depth == 0 ? listName : label ?? listName;
                // Both the child's own ChildList and its RowData's ChildList are walked at the
                // same depth.
                Walk(GameData.Records(GameData.Field(child, "ChildList")), list, depth + 1);
                if (row != null)
                    Walk(GameData.Records(GameData.Field(row, "ChildList")), list, depth + 1);
            }
        }

        Walk(GameData.Records(items), null, 0);
        return found;
    }

    /// <summary>A one-line description of an item list, for the log.</summary>
    private static string Shape(TypedValue? items)
    {
        if (items == null)
            return "no answer";

        var records = GameData.Records(items).ToList();
        if (records.Count == 0)
            return "no items";

        return string.Join(" | ", records.Select(r =>
        {
            var children = GameData.Records(GameData.Field(r, "ChildList"))
                .Select(c => GameData.Field(GameData.AsRecord(GameData.Field(c, "RowData")) ?? c, "Text")?.AsString() ?? "?");
            return "\"" + GameData.Field(r, "Text")?.AsString() + "\" [" + string.Join(", ", children) + "]";
        }));
    }

    /// <summary>
    /// Collect the shortlist names and time options the shortlist action offers
    /// across the players, asking one player after another.
    /// </summary>
    public static void ShortlistMenu(IReadOnlyList<(string Name, TypedValue Person)> players, Action<List<string>, List<(long Code, string Words)>> done)
    {
        var n = ++runs;
        var lists = new List<string>();
        // Sorted by code, so time options come back in code order. The first words seen for a code
        // are kept.
        var times = new SortedDictionary<long, string>();
        var told = false;
        var (game, human) = GameAndHuman();
        void AskPlayer(int i)
        {
            // Past the last player, everything gathered so far is delivered.
            if (i >= players.Count)
            {
                done(lists, times.Select(x => (x.Key, x.Value)).ToList());
                return;
            }
            var (name, person) = players[i];
            if (person == null)
            {
                AskPlayer(i + 1);
                return;
            }
            GameData.When(() => game() != null && human() != null, 2f, () =>
            {
                // Stopped or closed while waiting for the game - report what is
                // known rather than stalling forever.
                if (game() == null || human() == null)
                {
                    done(lists, times.Select(x => (x.Key, x.Value)).ToList());
                    return;
                }
                try
                {
                    ReadAction($"EasyTalk.Menu{n}.{i}", CytatecGame.ShortlistAction, person, game()!, human()!,
                        (items, _) =>
                        {
                            try
                            {
                                var leaves = Leaves(items);
                                foreach (var l in leaves)
                                {
                                    // List names keep their first-seen order and may include ""
                                    // for unnamed lists.
                                    if (!lists.Contains(l.List))
                                        lists.Add(l.List);
                                    if (!string.IsNullOrEmpty(l.Words) && !times.ContainsKey(l.Code))
                                        times[l.Code] = l.Words;
                                }
                                // Once per run, then stay quiet.
                                if (leaves.Count == 0 && !told)
                                {
                                    told = true;
                                    EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] CYTATEC: no shortlist for {name}: {Shape(items)}");
                                }
                            }
                            catch (Exception e)
                            {
                                EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC shortlists: {e.Message}");
                            }
                            // The next player is asked through GameData.After instead of being
                            // called from inside this callback.
                            GameData.After(0f, () => AskPlayer(i + 1));
                        });
                }
                catch (Exception e)
                {
                    EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC shortlists: {e.Message}");
                    // When the read cannot even be started, the next player is asked at once.
                    AskPlayer(i + 1);
                }
            });
        }

        AskPlayer(0);
    }

    /// <summary>Runs started this session, so frames and labels never collide.</summary>
    private static int runs;

    /// <summary>Watch the game and the human manager, read when they arrive.</summary>
    private static (Func<TypedValue?> Game, Func<TypedValue?> Human) GameAndHuman()
    {
        TypedValue? game = null;
        TypedValue? human = null;
        try
        {
            // If watching throws, both getters stay null and the callers' waits end without data.
            GameData.Watch("Game", v => game = v, 30f);
            GameData.Watch("Human", v => human = v, 30f);
        }
        catch (Exception e)
        {
            EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC scout: {e.Message}");
        }

        // Returns getters over the captured locals so callers see values set later by the watches.
        return (() => game, () => human);
    }

    private static void Step(int n, int i, (CytatecPlayer Player, TypedValue Person) entry, Func<TypedValue?> game, Func<TypedValue?> human, bool skipCostly, string? shortlist, long duration, bool listOnly, Action<bool> listed, Action<ScoutOutcome, string?> report)
    {
        GameData.When(() => game() != null && human() != null, 2f, () =>
        {
            var (player, person) = entry;
            // A null person or a missing game or manager is reported as Error rather than left
            // hanging.
            if (person == null || game() == null || human() == null)
            {
                report(ScoutOutcome.Error, "no data");
                return;
            }

            // With a shortlist, the player is added to it before the outcome is reported.
            void Report(ScoutOutcome outcome, string? reason)
            {
                // Without a shortlist the outcome is reported straight away. With one, every
                // outcome, including Skipped, Refused and Error, first triggers an add to the
                // list.
                if (shortlist == null)
                {
                    report(outcome, reason);
                    return;
                }

                CytatecScout.AddToShortlist($"EasyTalk.List{n}.{i}", person, game()!, human()!, shortlist!, duration, added =>
                {
                    try
                    {
                        // A throwing listed callback is swallowed so that report is still reached.
                        listed(added);
                    }
                    catch
                    {
                    }

                    report(outcome, reason);
                });
            }

            if (listOnly)
            {
                // In list-only mode Sent means the player was added and Error means not. This path
                // assumes shortlist is set.
                CytatecScout.AddToShortlist($"EasyTalk.List{n}.{i}", person, game()!, human()!, shortlist!, duration, added => { try { listed(added); } catch { } report(added ? ScoutOutcome.Sent : ScoutOutcome.Error, null); });
                return;
            }

            // Checked before reading the offer, so a re-run never asks the game again for a player
            // already sent a scout. The player is still shortlisted through Report.
            if (SentThisSession.Contains(player.Uid))
            {
                Report(ScoutOutcome.AlreadyScouting, null);
                return;
            }

            ReadAction($"EasyTalk.Scout{n}.{i}", CytatecGame.ScoutAction, person, game()!, human()!, (items, reference) =>
            {
                try
                {
                    var offer = ScoutOffer(items, reference);
                    if (offer.Blocked is { } blocked)
                    {
                        Report(blocked, offer.Reason);
                        return;
                    }

                    if (skipCostly && offer.Costly)
                    {
                        Report(ScoutOutcome.Skipped, offer.CostSentence);
                        return;
                    }

                    var (outcome, reason) = CytatecScout.Run(CytatecGame.ScoutAction, offer.Reference, offer.Item);
                    Report(outcome, reason);
                }
                catch (Exception e)
                {
                    // Uses report directly, so an exception here skips the shortlist step.
                    report(ScoutOutcome.Error, e.GetType().Name + ": " + e.Message);
                }
            });
        });
    }

    /// <summary>Hold the action's inputs under a scope of their own and hand back its items and action reference once they arrive.</summary>
    private static void ReadAction(string scope, uint id, TypedValue person, TypedValue game, TypedValue human, Action<TypedValue?, TypedValue?> done)
    {
        TypedValue? items = null;
        TypedValue? reference = null;
        var offered = false;
        var asked = Time.unscaledTime;
        // Every key sits under the caller's scope, which carries the run number and player index,
        // so reads for different players or runs never share inputs.
        GameData.Hold($"{scope}.Records", person, 10f);
        GameData.Hold($"{scope}.Human", human, 10f);
        GameData.Hold($"{scope}.ID", TypedValue.Create((int)id), 10f);
        GameData.Hold($"{scope}.G", game, 10f);
        GameData.Watch($"{scope}.G.Action.Items", v =>
        {
            items = v;
            // A null list counts as zero rows, so it is never treated as offered.
            offered = (GameData.AsList(v)?.Count ?? 0) > 0;
        }, 4f);
        GameData.Watch($"{scope}.G.Action", v => reference = v, 4f);
        // An empty item list is accepted only once 0.4 s have passed since the ask, which gives
        // the game time to fill it; a non-empty list is taken at once. Both items and reference
        // must have arrived either way.
        GameData.When(() => items != null && reference != null && (offered || Time.unscaledTime - asked >= 0.4f), 3f, () =>
        {
            try
            {
                done(items, reference);
            }
            catch (Exception e)
            {
                EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC action {id}: {e.Message}");
            }
        });
    }

    /// <summary>What a scout action's items offer: the first enabled row with its
    /// cost and confirmation, or the outcome and reason when none is enabled.</summary>
    private static Offer ScoutOffer(TypedValue? items, TypedValue? reference)
    {
        try
        {
            var list = GameData.Records(items).ToList();
            // An empty item list is reported as Refused with the "nothing offered" text.
            if (list.Count == 0)
                return new Offer(null, reference, ScoutOutcome.Refused, Texts.Current.CytatecNothingOffered, 0, false, null);

            var item = FirstEnabled(list);
            if (item == null)
            {
                var gate = list[0];
                // When no row is enabled, the first row decides: its in-progress field at 1 means
                // AlreadyScouting and anything else means Error. Its text becomes the reason.
                return new Offer(null, reference, GameData.Number(GameData.Field(GameData.AsRecord(GameData.Field(gate, "ActionData")), CytatecGame.ScoutInProgressField)) == 1 ? ScoutOutcome.AlreadyScouting : ScoutOutcome.Error, GameData.Field(gate, "Text")?.AsString(), 0, false, null);
            }

            var actionData = GameData.AsRecord(GameData.Field(item, "ActionData"));
            // A missing cost field reads as 0.
            var cost = GameData.Number(GameData.Field(actionData, CytatecGame.ScoutCostField)) ?? 0;
            var dialog = GameData.AsRecord(GameData.Field(actionData, "ConfirmationDialogData"));
            // Takes the last non-blank trimmed line of the dialog text. For example, "Send
            // scout?\n  Fee applies  \n\n" gives "Fee applies". It is null when there is no dialog
            // or every line is blank.
            var tail = (GameData.Field(dialog, "Description")?.AsString() ?? "").Split('\n').Select(s => s.Trim()).LastOrDefault(s => s.Length > 0);
            // Costly is set by any confirmation dialog, not only by a positive cost, so a free
            // action that asks for confirmation is still skipped when skipCostly is on.
            return new Offer(item, reference, null, null, cost, cost > 0 || dialog != null, tail);
        }
        catch (Exception e)
        {
            // Any failure while reading the offer becomes an Error offer, so callers never see an
            // exception.
            return new Offer(null, reference, ScoutOutcome.Error, e.GetType().Name + ": " + e.Message, 0, false, null);
        }
    }

    /// <summary>
    /// Add one player to the named shortlist, with the given time code if offered,
    /// else the list's default row.
    /// </summary>
    private static void AddToShortlist(string scope, TypedValue person, TypedValue game, TypedValue human, string name, long code, Action<bool> done)
    {
        var told = false;
        // Guarantees that done runs at most once, even if the callback and a catch both reach it.
        void Once(bool added)
        {
            if (told)
                return;

            told = true;
            done(added);
        }

        try
        {
            ReadAction(scope, CytatecGame.ShortlistAction, person, game, human, (items, reference) =>
            {
                try
                {
                    if (items == null)
                    {
                        Once(false);
                        return;
                    }

                    var leaves = Leaves(items);
                    // List names must match exactly, case included.
                    var onList = leaves.Where(leaf => leaf.List == name).ToList();
                    // A list the game does not offer for this player adds nothing.
                    if (onList.Count == 0)
                    {
                        Once(false);
                        return;
                    }

                    // Prefers the row with the requested code, then the row coded 0, then the
                    // list's first row.
                    var leaf = onList.FirstOrDefault(l => l.Code == code) ?? onList.FirstOrDefault(l => l.Code == 0) ?? onList[0];
                    var (outcome, reason) = CytatecScout.Run(CytatecGame.ShortlistAction, reference, leaf.Item);
                    if (outcome != ScoutOutcome.Sent)
                        EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC shortlist: {outcome} {reason}");

                    Once(outcome == ScoutOutcome.Sent);
                }
                catch (Exception e)
                {
                    EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC shortlist: {e.Message}");
                    Once(false);
                }
            });
        }
        catch (Exception e)
        {
            EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC shortlist: {e.Message}");
            Once(false);
        }
    }

    /// <summary>First enabled record down through any branch's child list.</summary>
    private static SI.Core.Record FirstEnabled(IEnumerable<SI.Core.Record> items)
    {
        foreach (var item in items)
        {
            // A disabled branch is skipped along with all its children.
            if (GameData.IsTrue(GameData.Field(item, "Disabled")))
                continue;
            var children = GameData.Records(GameData.Field(item, "ChildList")).ToList();
            if (children.Count == 0)
                return item;

            // An enabled branch with no enabled leaf falls through to the next sibling. Only
            // leaves are ever returned.
            var nested = FirstEnabled(children);
            if (nested != null)
                return nested;
        }

        return null;
    }
}
