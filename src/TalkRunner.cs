using BepInEx.Logging;
using BepInEx.Core.Logging.Interpolation;
using FM.UI;
using static SI.Bindable.Bindings;
using SI.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EasyTrainingTalks;

/// One player at a time, so we're always talking to one person.
internal static class TalkRunner
{
    /// <summary>
    /// Reaction and MoodWords are only filled when Done is true.
    /// </summary>
    public sealed class Outcome
    {
        public Outcome(SquadPlayer player, TalkKind kind, bool done, string? reply,
            TalkProblem problem, TalkReaction reaction, string? moodWords)
        {
            Player = player;
            Kind = kind;
            Done = done;
            Reply = reply;
            Problem = problem;
            Reaction = reaction;
            MoodWords = moodWords;
        }

        public SquadPlayer Player { get; }
        public TalkKind Kind { get; }
        public bool Done { get; }
        public string? Reply { get; }
        public TalkProblem Problem { get; }
        public TalkReaction Reaction { get; }
        public string? MoodWords { get; }
    }

    private const int MaxSteps = 6;

    /// Time calls poll for what the game did.
    private const float Poll = 0.03f;
    /// A chosen line goes down with an animation, so the follow-up cannot be
    /// read right away. How long it takes the line to drop once picked.
    private const float AnswerSettle = 0.3f;
    /// How long to wait for an answer to go down before taking it as given.
    private const float AnswerGiveUp = 1.8f;

    /// The way to what the staff member says, from the conversation.
    private const string NpcWithActionsPath = ".Actions.PrimaryNpcWithActions";

    private sealed class Job
    {
        public SquadPlayer Player = null!;
        public TalkKind Kind;
        public TypedValue PlayerRef = null!;
        public TypedValue Conversation = null!;

        public SpeakToReference SpeakTo = null!;
        public Record NpcWithActions = null!;
        public bool Ended;
        public string Path = null!;
        /// <summary>What the person is left feeling, once the talk is over.</summary>
        public int? Mood;
        public string? MoodWords;

        /// What the talk looked like before the last answer, and when last read.
        public TalkState Before;
        public TalkState Last;
        public float StartedAt;
        public float AnsweredAt;
        public int Steps;

        /// Runtime holds taken, let go once the conversation is over.
        public readonly List<ulong> Nodes = new();
        /// <summary>
        /// Titles of the answers given, for the log; "?" where a title was missing.
        /// </summary>
        public readonly List<string> Answered = new();
        /// <summary>
        /// Follow-up values chosen, in order; Talks.Reaction reads them when the talk is done.
        /// </summary>
        public readonly List<long> Replies = new();
        public readonly List<ValueChangedCallback> Kept = new();
    }

    private static readonly Queue<Job> queue = new();
    private static readonly List<Outcome> outcomes = new();
    private static TypedValue human = null!;
    private static Action<Outcome, int, int>? onProgress;
    private static Action<List<Outcome>>? onDone;
    /// <summary>
    /// Only grows, so roots from earlier talks are never reused.
    /// </summary>
    private static int conversations;
    private static int total;

    public static bool Busy { get; private set; }

    /// Stops it from reaching the next player. The conversation with the one
    /// it is on is over in a moment, and it goes on to be counted.
    public static void Stop() => queue.Clear();

    /// The player it talks to next.
    public static SquadPlayer? Upcoming => queue.Count > 0 ? queue.Peek().Player : null;

    /// The staff to talk to. The paths to them come off what was already read,
    /// handed table by table, so nothing is searched for again here. The talks
    /// themselves get started one at a time, each after the last is done.
    public static void Start(SquadReader.Reading reading,
        IEnumerable<(SquadPlayer Player, TalkKind Kind)> plan,
        Action<Outcome, int, int>? progress, Action<List<Outcome>>? done)
    {
        // A second Start while running is ignored, and neither callback fires for it.
        if (Busy)
        {
            return;
        }
        queue.Clear();
        outcomes.Clear();
        human = reading.Human;

        // Only kinds that are talks are queued; the rest never reach progress or the outcomes.
        foreach (var (player, kind) in plan.Where(p => TalkRules.IsTalk(p.Kind)))
        {
            // Either value may be null; Next reports such a player as NotOffered, not as an error.
            var conversation = (TalkRules.IsPraise(kind)
                ? reading.PraiseConversations
                : reading.CriticismConversations).GetValueOrDefault(player.Uid);
            queue.Enqueue(new Job
            {
                Player = player,
                Kind = kind,
                PlayerRef = reading.PlayerRefs.GetValueOrDefault(player.Uid),
                Conversation = conversation,
            });
        }
        // Progress is counted against the talks queued here, not against the whole plan.
        total = queue.Count;
        onProgress = progress;
        onDone = done;
        Busy = true;
        Next();
    }

    private static void Next()
    {
        // Reached after Stop as well, once the current talk has finished.
        if (queue.Count == 0)
        {
            Busy = false;
            // A copy, so the next Start clearing outcomes leaves the handed-over list as it is.
            onDone?.Invoke(outcomes.ToList());
            return;
        }

        var job = queue.Dequeue();
        job.StartedAt = Time.unscaledTime;
        if (job.PlayerRef == null || job.Conversation == null)
        {
            // No conversation on offer for this player.
            Finish(job, false, TalkProblem.NotOffered);
            return;
        }

        // The counter is never reset, so each talk gets a fresh root even across runs, e.g.
        // "EasyTalk.C3". Its path becomes "EasyTalk.C3.P.ConversationEditSession.SpeakTo".
        var root = $"EasyTalk.C{++conversations}";
        try
        {
            // Under a root of its own each time, rather than whatever window is open.
            job.Nodes.Add(GameData.Hold(root + ".P", job.PlayerRef, 0f));
            job.Nodes.Add(GameData.Hold(root + ".Human", human, 0f));
            job.Nodes.Add(GameData.Hold(root + ".potentialconversation", job.Conversation, 0f));
            job.Path = root + ".P.ConversationEditSession.SpeakTo";
            // These watches do nothing with the value; they keep both paths watched until Finish
            // drops them.
            job.Kept.Add(GameData.Watch(job.Path, _ => { }, 30f));
            job.Kept.Add(GameData.Watch(job.Path + NpcWithActionsPath, _ => { }, 30f));

            Read(job, (speakTo, npcWithActions) =>
            {
                if (speakTo == null || npcWithActions == null)
                {
                    Finish(job, false, TalkProblem.DidNotOpen);
                    return;
                }
                var answer = Talks.AnswerWithValue(npcWithActions, TalkRules.Answer(job.Kind));
                if (answer is null)
                {
                    Log(job, "options", npcWithActions);
                    EndWithout(job, speakTo, npcWithActions, TalkProblem.AnswerNotOffered);
                    return;
                }
                Answer(job, speakTo, npcWithActions, answer);
            });
        }
        catch (Exception e)
        {
            Fail(job, e);
        }
    }

    /// Reads what the staff member has said and what the possible answers
    /// are now, once both have landed, and then calls back with both.
    private static void Read(Job job, Action<SpeakToReference?, Record?> then)
    {
        try
        {
            TypedValue? speakTo = null;
            TypedValue? npcWithActions = null;
            var reads = new[]
            {
                GameData.Watch(job.Path, v => speakTo = v, 2f),
                GameData.Watch(job.Path + NpcWithActionsPath, v => npcWithActions = v, 2f),
            };
            // The callback can get nulls for either value; callers take that as the talk not
            // opening or having gone.
            GameData.When(() => speakTo != null && npcWithActions != null,
                1.5f, () =>
                {
                    foreach (var reader in reads)
                    {
                        GameData.Unwatch(reader);
                    }
                    // Nothing is read once the job has finished, so a late landing cannot start a
                    // second answer.
                    if (job.Ended)
                    {
                        return; // the conversation was given up on meanwhile
                    }
                    try
                    {
                        var speakToReference = speakTo?.Get()?.TryCast<SpeakToReference>();
                        var byNpc = GameData.AsRecord(npcWithActions);
                        // Kept on the job only when both were read, so Fail leaves only a
                        // conversation that really opened.
                        if (speakToReference != null && byNpc != null)
                        {
                            job.SpeakTo = speakToReference;
                            job.NpcWithActions = byNpc;
                        }
                        then(speakToReference, byNpc);
                    }
                    catch (Exception e)
                    {
                        Fail(job, e);
                    }
                });
        }
        catch (Exception e)
        {
            Fail(job, e);
        }
    }

    /// Sends the answer, then reads the follow-up once it has gone down.
    private static void Answer(Job job, SpeakToReference speakTo,
        Record npcWithActions, Record answer)
    {
        // Before and Last both start as the state before the answer, so any change afterwards is
        // measured against it.
        job.Before = job.Last = State(npcWithActions);
        job.AnsweredAt = Time.unscaledTime;
        job.Answered.Add(GameData.Field(answer, "ActionTitle")?.AsString() ?? "?");

        Talks.Send(speakTo, Npc(npcWithActions), answer);
        GameData.After(Poll, () => FollowUp(job));
    }

    private static void FollowUp(Job job)
    {
        Read(job, (speakTo, npcWithActions) =>
        {
            if (speakTo == null || npcWithActions == null)
            {
                Finish(job, false, TalkProblem.Vanished); // the conversation went away
                return;
            }

            var now = State(npcWithActions);
            // Elapsed time since the answer is weighed against AnswerSettle (0.3 s) and
            // AnswerGiveUp (1.8 s); until taken, this polls every 0.03 s.
            var taken = TalkRules.AnswerTaken(job.Before, job.Last, now,
                Time.unscaledTime - job.AnsweredAt, AnswerSettle, AnswerGiveUp);
            job.Last = now;
            if (!taken)
            {
                // The choice may not have gone down yet; read again shortly.
                GameData.After(Poll, () => FollowUp(job));
                return;
            }

            // The step only counts when the talk changed; short-circuiting keeps Steps still
            // otherwise. With MaxSteps 6, a seventh change leaves with DidNotEnd instead of
            // answering again.
            if (now != job.Before && ++job.Steps <= MaxSteps)
            {
                var options = Talks.Answers(npcWithActions).ToList();
                if (options.Count == 0)
                {
                    // The end: note the mood the person is left in, and leave.
                    var bodyLanguage = GameData.AsRecord(GameData.Field(npcWithActions, "NpcBodyLanguage"));
                    job.Mood = (int?)GameData.Number(GameData.Field(bodyLanguage, "InteractionBodyLanguageLevel"));
                    job.MoodWords = GameData.Field(bodyLanguage, "InteractionBodyLanguageString")?.AsString();
                    Leave(speakTo, npcWithActions);
                    Finish(job, true, TalkProblem.None, LastReply(npcWithActions));
                    return;
                }

                var reply = Talks.ChooseReply(
                    options.Select(a => GameData.Number(GameData.Field(a, "ActionResponseValue")))
                        .OfType<long>().ToList());
                if (reply is not { } chosen)
                {
                    Log(job, "no reply to choose", npcWithActions);
                    EndWithout(job, speakTo, npcWithActions, TalkProblem.UnknownAnswer);
                    return;
                }
                // An unknown follow-up is still answered; it is only logged.
                if (Array.IndexOf(Talks.MildReplies, chosen) < 0)
                {
                    Log(job, $"unknown follow-up, chose {chosen}", npcWithActions);
                }
                job.Replies.Add(chosen);
                Answer(job, speakTo, npcWithActions, Talks.AnswerWithValue(npcWithActions, chosen)!);
                return;
            }

            // Nothing to say, or a dead end: leave rather than sit there.
            EndWithout(job, speakTo, npcWithActions, TalkProblem.DidNotEnd);
        });
    }

    /// Leaves the conversation, so the person goes back to their work.
    private static void EndWithout(Job job, SpeakToReference speakTo, Record npcWithActions,
        TalkProblem problem)
    {
        Leave(speakTo, npcWithActions);
        Finish(job, false, problem, LastReply(npcWithActions));
    }

    private static void Leave(SpeakToReference speakTo, Record npcWithActions)
    {
        // With no exit on offer nothing is sent, and the talk may stay open.
        if (Talks.Exit(npcWithActions) is { } exit)
        {
            Talks.Send(speakTo, Npc(npcWithActions), exit);
        }
    }

    private static void Fail(Job job, Exception e)
    {
        if (job.Ended)
        {
            return; // already finished
        }
        EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {job.Player.Name} ({job.Player.Uid}): {e}");
        try
        {
            // Both are set only after a successful read, so there is nothing to leave before then.
            if (job.SpeakTo is SpeakToReference speakTo && job.NpcWithActions is Record npcWithActions)
            {
                Leave(speakTo, npcWithActions); // so the next one can be started
            }
        }
        catch (Exception e2)
        {
            EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] {job.Player.Name} ({job.Player.Uid}): could not leave the conversation: {e2.Message}");
        }
        Finish(job, false, TalkProblem.Error);
    }

    private static void Finish(Job job, bool done, TalkProblem problem, string? reply = null)
    {
        if (job.Ended)
        {
            return;
        }
        // Set first, so a late read, a second Finish or a Fail for this job does nothing and never
        // starts Next twice.
        job.Ended = true;
        // The next talk is started on the game's next turn.
        GameData.After(0, Next);
        foreach (var watch in job.Kept)
        {
            GameData.Unwatch(watch);
        }
        foreach (var node in job.Nodes)
        {
            GameData.Release(node);
        }
        // Reaction and mood words count only for finished talks; others get None and null.
        var outcome = new Outcome(job.Player, job.Kind, done, reply, problem,
            done ? Talks.Reaction(job.Kind, job.Replies, job.Mood) : TalkReaction.None,
            done ? job.MoodWords : null);
        outcomes.Add(outcome);
        EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] {job.Player.Name} ({job.Player.Uid}): {job.Kind}, {(done ? "done" : $"not done: {problem}")}; " +
                  $"answered {string.Join(" / ", job.Answered)}; reply \"{reply}\"; " +
                  $"took it: {outcome.Reaction}; mood {job.Mood} {job.MoodWords}; {Time.unscaledTime - job.StartedAt:0.00} s");
        try
        {
            // The count includes players with no conversation, so it reaches total.
            onProgress?.Invoke(outcome, outcomes.Count, total);
        }
        catch
        {
            // A note that cannot be shown must not cost the next player.
        }
    }

    private static PersonReference? Npc(Record npcWithActions) =>
        GameData.Field(npcWithActions, "NPC")?.Get()?.TryCast<PersonReference>();

    /// <summary>
    /// A fingerprint of the talk: the bubbles joined by "|" and the answer values by ",", plus
    /// whether an exit exists. With bubbles "Hi" and "Well", answers 1 and 2 and an exit, it is
    /// ("Hi|Well", "1,2#True").
    /// </summary>
    private static TalkState State(Record npcWithActions) => new(
        string.Join("|", GameData.Records(GameData.Field(npcWithActions, "SpeechBubbleHistory"))
            .Select(b => GameData.Field(b, "DisplayString")?.AsString())),
        string.Join(",", Talks.Answers(npcWithActions)
            .Select(a => GameData.Number(GameData.Field(a, "ActionResponseValue"))))
            + "#" + (Talks.Exit(npcWithActions) != null));

    /// <summary>
    /// The last non-empty bubble, or null when none has text.
    /// </summary>
    private static string? LastReply(Record npcWithActions) => GameData.Records(
            GameData.Field(npcWithActions, "SpeechBubbleHistory"))
        .Select(b => GameData.Field(b, "DisplayString")?.AsString()).LastOrDefault(t => !string.IsNullOrEmpty(t));

    /// Everything in the game's tables for this talk, to see what it does.
    private static void Log(Job job, string what, Record npcWithActions)
    {
        var options = Talks.Answers(npcWithActions).Select(a =>
            $"{GameData.Number(GameData.Field(a, "ActionResponseValue"))} \"{GameData.Field(a, "ActionTitle")?.AsString()}\"");
        EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] {job.Player.Name} ({job.Player.Uid}), {job.Kind}: {what}: "
                  + $"reply \"{LastReply(npcWithActions)}\", options {string.Join(", ", options)}");
    }
}
