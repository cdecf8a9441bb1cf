/*
 * Gathers a snapshot of the human's training teams and their players from the game's bindable data
 * in three waves: team-level paths first, then each player's paths spread over frames, then each
 * player's progress report once his role has arrived. Every value arrives through watch callbacks
 * on paths rooted at copies held under names unique to the read, and a Bound instance records each
 * watch and hold so they are released together when the read ends. A Timing object runs alongside
 * to log how long each step took and how much of it was spent in this code. The finished Reading
 * carries teams, players, player references, their offered conversations and per-team squad
 * counts, and goes to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using static SI.Bindable.Bindings;
using SI.Core;
using UnityEngine;

namespace EasyTrainingTalks;

// Reads the current squad by binding the values it needs on held copies, then lets go of
// every watch and hold once the reading is built.
internal static class SquadReader
{
    /// <summary>
    /// The team list is read from here; when it is missing or empty, the human's own team is used
    /// alone.
    /// </summary>
    private const string TeamsPath = "Human.Club.TrainingTeams";
    /// <summary>
    /// Seconds with no new answers that, together with QuietFrames, let the read stop waiting; if
    /// answers stop at 1.0 s, it can end at 1.25 s once 8 quiet frames have passed.
    /// </summary>
    private const float Quiet = 0.25f;
    /// <summary>
    /// Seconds after the last player was asked beyond which the reading is built whatever is still
    /// missing.
    /// </summary>
    private const float Cap = 4f;
    private const int QuietFrames = 8;
    /// <summary>
    /// True whenever the product name lacks " 26"; it selects which paths are read: the game node,
    /// whole-squad members and praise/criticism item lists when true, the coach and the
    /// progress-report action node otherwise.
    /// </summary>
    private static readonly bool Fm27 = !Application.productName.Contains(" 26");
    /// <summary>
    /// Counts reads; each read's number prefixes its held paths so overlapping reads don't share
    /// names.
    /// </summary>
    private static int readings;

    /// <summary>
    /// Everything keyed by long is keyed by player unique id; Squads holds, per team, the member
    /// total and the loan and out counts among members not training.
    /// </summary>
    public sealed class Reading
    {
        public TypedValue Human;
        public readonly List<SquadTeam> Teams = new();
        public readonly List<SquadPlayer> Players = new();
        public readonly Dictionary<long, TypedValue> PlayerRefs = new();
        public readonly Dictionary<long, TypedValue> PraiseConversations = new();
        public readonly Dictionary<long, TypedValue> CriticismConversations = new();
        public readonly Dictionary<SquadTeam, (int players, int loans, int out_)> Squads = new();
    }

    // Reads the whole squad and hands the gathered reading to done, once, on a tick; null if
    // there is nothing to read yet or the game didn't answer within the timeouts.
    public static void Read(Action<Reading> done)
    {
        int n = ++readings;
        Timing timing = new();
        timing.WatchFrames();
        Bound bound = new();
        TypedValue? teamList = null, ownTeam = null, ownId = null, human = null, game = null;

        // ownTeam is watched only as a fallback when the team list turns out empty.
        bound.Watch(TeamsPath, v => teamList = v, 3f);
        if (Fm27) bound.Watch("Game", v => game = v, 3f);
        bound.Watch("Human.Team", v => ownTeam = v, 3f);
        bound.Watch("Human.Team.UniqueId", v => ownId = v, 3f);
        bound.Watch("Human", v => human = v, 3f);

        // Waits up to 2.5 s; ownTeam is not required here because it only serves as the fallback.
        GameData.When(() => teamList != null && ownId != null && human != null && (!Fm27 || game != null), 2.5f, () =>
        {
            var list = GameData.AsList(teamList);
            // Each list entry is copied so it can be held under a path of this read; a list of 3
            // gives three rows, and an empty list gives the own team alone, or no rows if that
            // didn't arrive either.
            List<TeamRow> teams = list != null && list.Count > 0
                ? Enumerable.Range(0, list.Count).Select(i => new TeamRow { Team = TypedValue.CreateCopyFrom(list[i]) }).ToList()
                : ownTeam is null ? new List<TeamRow>() : new List<TeamRow> { new TeamRow { Team = ownTeam } };
            if (teams.Count == 0 || human == null)
            {
                // Ended stops the frame counter and LetGo removes the watches already placed, so
                // nothing stays bound after a failed read.
                timing.Ended = true; bound.LetGo(); done(null);
                return;
            }

            for (int t = 0; t < teams.Count; t++)
            {
                TeamRow team = teams[t];
                string at = $"EasyTalk.R{n}.T{t}";
                // The team copy is held under at so the watched paths below, all starting with at,
                // resolve against it; the 20 s hold outlasts the 4 s watches.
                bound.Hold(at, team.Team, 20f);
                bound.Watch(at + ".PlayersAvailableForTraining", v => team.Players = v, 4f);
                bound.Watch(at + ".AssistantManagerOrBestCoach", v => team.Coach = v, 4f);
                bound.Watch(at + ".TeamType", v => team.Type = v, 4f);
                bound.Watch(at + ".TeamTypeStringTypeOnly", v => team.Name = v, 4f);
                bound.Watch(at + ".TeamTypeStringTypeOnlyAbbreviated", v => team.ShortName = v, 4f);
                bound.Watch(at + ".IsFirstTeam", v => team.First = v, 4f);
                bound.Watch(at + ".UniqueId", v => team.Id = v, 4f);
                if (Fm27) bound.Watch(at + ".Players", v => team.All = v, 4f);
            }

            // Waits up to 2 s for every team's players, type, name and id; the coach is required
            // only when it is the judge, and the short name and first-team flag are not waited
            // for.
            GameData.When(() => teams.All(t => t.Players != null && t.Type != null && t.Name != null && (Fm27 || t.Coach != null) && t.Id != null), 2f,
                () => ReadPlayers(n, teams, GameData.Number(ownId), human!, game, timing, bound, done));
        });
    }

    /// <summary>
    /// One team's held node and the values watched on it, filled in by callbacks; Members is filled
    /// only when Fm27 is true.
    /// </summary>
    private sealed class TeamRow
    {
        public TypedValue Team;
        public TypedValue Players, Coach;
        public TypedValue Type, Name, ShortName, First, Id;
        public TypedValue All;
        public readonly List<Member> Members = new();
    }

    // One member of a team's whole squad: his id, whether he is injured, and his loan club.
    private sealed class Member
    {
        public TypedValue Uid, Injured, LoanClub;
    }

    /// <summary>
    /// One player available for training, with his watched values; Arrived counts how many of the
    /// ten watched values have come in, so ticks can tell when answers stop changing.
    /// </summary>
    private sealed class Row
    {
        public TeamRow Team;
        public TypedValue Player, Uid, Name, Position, Rating, Role, Actions;
        public TypedValue PraiseItems, CriticismItems;
        public TypedValue Rises, Falls;
        public bool ReportAsked;
        public bool ActionsRead => Fm27 ? PraiseItems != null && CriticismItems != null : Actions != null;
        public int Arrived => new[] { Uid, Name, Position, Rating, Role, Actions, PraiseItems, CriticismItems, Rises, Falls }.Count(v => v != null);
    }

    /// <summary>
    /// Spreads asking over roughly 0.15 s of frames: 40 players at 0.016 s a frame gives ceil(40 ×
    /// 0.016 / 0.15) = 5 a frame, so 8 frames; the result is kept between 1 and 8.
    /// </summary>
    private static int PerFrame(int count) => Math.Clamp((int)Math.Ceiling(count * Time.smoothDeltaTime / 0.15f), 1, 8);

    // The players are asked a few a frame, each one's progress report once his role has
    // arrived, and the reading is built when every answer is in, when the answers have been
    // quiet for a while, or when the cap runs out.
    private static void ReadPlayers(int n, List<TeamRow> teams, long? ownId, TypedValue human, TypedValue? game, Timing timing, Bound bound, Action<Reading> done)
    {
        timing.Mark("teams");
        // Measures only the synchronous setup below as time spent in this code.
        Timing.Spent spent = timing.Spend();
        List<Row> rows = new();
        foreach (TeamRow team in teams)
        {
            var players = GameData.AsList(team.Players);
            for (int i = 0; players != null && i < players.Count; i++)
                rows.Add(new Row { Team = team, Player = TypedValue.CreateCopyFrom(players[i]) });
        }

        List<Member> members = new();
        // Whole-squad members are gathered only when Fm27 is true; otherwise members stays empty
        // and plays no part in the arrival and completion checks.
        for (int t = 0; Fm27 && t < teams.Count; t++)
        {
            var all = GameData.AsList(teams[t].All);
            for (int i = 0; all != null && i < all.Count; i++)
            {
                Member member = new();
                string at = $"EasyTalk.R{n}.M{t}.{i}";
                bound.Hold(at, TypedValue.CreateCopyFrom(all[i]), 10f);
                bound.Watch(at + ".UniqueId", v => member.Uid = v, 6f);
                bound.Watch(at + ".IsInjured", v => member.Injured = v, 6f);
                bound.Watch(at + ".LoanClub", v => member.LoanClub = v, 6f);
                teams[t].Members.Add(member);
                members.Add(member);
            }
        }
        spent.Dispose();
        timing.Mark("squads asked");

        // Sized once from the row count and reused for both player asks and report asks.
        int perFrame = PerFrame(rows.Count);
        int asked = 0, lastArrived = -1, quietFrames = 0;
        // allAskedAt is set again when the last player is asked, which starts the Cap countdown.
        float lastChange = Time.unscaledTime, allAskedAt = lastChange;

        void AskPlayer(int i)
        {
            Row row = rows[i];
            string at = $"EasyTalk.R{n}.S{i}";
            bound.Hold(at + ".P", row.Player, 15f);
            // The judge is the human when Fm27 is true and the team's coach otherwise; a missing
            // coach is simply not held.
            TypedValue? judge = Fm27 ? human : row.Team.Coach;
            if (judge != null) bound.Hold(at + ".judge", judge, 15f);
            bound.Hold(at + ".Human", human, 15f);
            bound.Hold(at + ".team", row.Team.Team, 15f);
            bound.Watch(at + ".P.UniqueId", v => row.Uid = v, 8f);
            bound.Watch(at + ".P.Name", v => row.Name = v, 8f);
            bound.Watch(at + ".P.PositionCombinedString", v => row.Position = v, 8f);
            bound.Watch(at + ".P.PlayerTraining.TrainingRating", v => row.Rating = v, 8f);
            bound.Watch(at + ".P.PlayerTraining.TrainingPosition.NewRole", v => row.Role = v, 8f);
            if (!Fm27)
            {
                bound.Watch(at + ".P.ProgressReportSpeakTo.Actions.PrimaryNpcWithActions", v => row.Actions = v, 8f);
                // Without Fm27 the action node is all that is read, so the praise and criticism
                // holds below are skipped.
                return;
            }
            // The player is held a second time, and each talk kind gets a fixed id plus the game
            // node, with its item list watched beneath its G path.
            bound.Hold(at + ".Records", row.Player, 15f);
            bound.Hold(at + ".Praise.ID", TypedValue.Create(1800548932), 15f);
            bound.Hold(at + ".Praise.G", game!, 15f);
            bound.Hold(at + ".Criticism.ID", TypedValue.Create(544892514), 15f);
            bound.Hold(at + ".Criticism.G", game!, 15f);
            bound.Watch(at + ".Praise.G.Action.Items", v => row.PraiseItems = v, 8f);
            bound.Watch(at + ".Criticism.G.Action.Items", v => row.CriticismItems = v, 8f);
        }

        void AskReport(int i)
        {
            Row row = rows[i];
            string at = $"EasyTalk.R{n}.S{i}";
            // Called only once Role has arrived; the role is held before the report paths are
            // watched.
            bound.Hold(at + ".RoleMask", row.Role, 12f);
            // Set before watching so the scan in Tick never asks the same player's report twice.
            row.ReportAsked = true;
            bound.Watch(at + ".P.PlayerTraining.ProgressReport.IncreasedAttributes", v => row.Rises = v, 6f);
            bound.Watch(at + ".P.PlayerTraining.ProgressReport.DecreasedAttributes", v => row.Falls = v, 6f);
        }

        void Tick()
        {
            bool changed = false;
            using (timing.Spend())
            {
                int end = Math.Min(rows.Count, asked + perFrame);
                while (asked < end)
                {
                    AskPlayer(asked);
                    asked++;
                    changed = true;
                }
                // changed is only true when this tick asked players, so allAskedAt is recorded
                // once, on the final batch.
                if (changed && asked == rows.Count)
                {
                    allAskedAt = Time.unscaledTime;
                    timing.Mark("players asked");
                }
                // Scans only rows already asked and starts at most perFrame reports a tick, so
                // report requests are throttled like player requests.
                for (int k = 0, reports = 0; k < asked && reports < perFrame; k++)
                {
                    if (rows[k].Role != null && !rows[k].ReportAsked)
                    {
                        AskReport(k);
                        reports++;
                        changed = true;
                    }
                }
            }

            float now = Time.unscaledTime;
            // Sums every watched value received so far; any rise counts as progress.
            int arrived = rows.Sum(r => r.Arrived) + members.Count(m => m.Uid != null);
            // Progress resets both the quiet timer and the quiet frame count.
            if (changed || arrived != lastArrived)
            {
                lastArrived = arrived;
                lastChange = now;
                quietFrames = 0;
            }
            else quietFrames++;

            // Name and Position are not required for completeness; a missing name only yields an
            // empty readable name.
            bool complete = asked == rows.Count && members.All(m => m.Uid != null)
                && rows.All(r => r.Uid != null && r.Rating != null && r.Role != null && r.ActionsRead && r.Rises != null && r.Falls != null);
            // Quiet needs both 8 frames and 0.25 s without change, and only after every player has
            // been asked.
            bool quiet = asked == rows.Count && quietFrames >= QuietFrames && now - lastChange >= Quiet;
            if (!complete && !quiet && !(asked == rows.Count && now - allAskedAt >= Cap))
            {
                // Not done yet, so the check runs again next frame.
                GameData.After(0f, Tick);
                return;
            }

            timing.Mark(complete ? "answers" : "answers, waited out");
            Reading? reading = null;
            // A failure while building is logged and the caller then receives null.
            try
            {
                reading = Build(teams, rows, ownId, human);
            }
            catch (Exception e)
            {
                EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] squad read: {e.GetType().Name}: {e.Message}");
            }
            // Frame counting stops and bindings are released before the callback runs, so done
            // sees finished timing.
            timing.Ended = true;
            bound.LetGo();
            EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] squad read: {rows.Count} players, {members.Count} squad members, {perFrame} a frame; {timing}");
            done(reading);
        }

        Tick();
    }

    // Runs step over 0..count, perFrame a frame (sized by PerFrame when not given), then then.
    internal static void InBatches(int count, Action<int> step, Action then, int perFrame = 0)
    {
        // With count 130 and perFrame 60, steps run 60, 60 and 10 over three frames before then;
        // with count 0, then runs at once.
        int next = 0;
        if (perFrame <= 0) perFrame = PerFrame(count);

        void Batch()
        {
            int end = Math.Min(count, next + perFrame);
            while (next < end) step(next++);
            if (next < count) GameData.After(0f, Batch);
            else then();
        }

        Batch();
    }

    // The watches are removed first, and the held nodes released half a second later.
    private sealed class Bound
    {
        /// <summary>
        /// Every watch and held node created for one read, kept so LetGo can undo them all.
        /// </summary>
        private readonly List<ValueChangedCallback> watches = new();
        private readonly List<ulong> nodes = new();

        public void Watch(string path, Action<TypedValue> onValue, float seconds) =>
            watches.Add(GameData.Watch(path, onValue, seconds));

        public void Hold(string path, TypedValue value, float seconds) => nodes.Add(GameData.Hold(path, value, seconds));

        public void LetGo()
        {
            // Unwatches and releases go 60 a frame so a large read does not release everything in
            // one frame.
            InBatches(watches.Count, i => GameData.Unwatch(watches[i]), () =>
                GameData.After(0.5f, () => InBatches(nodes.Count, i => GameData.ReleaseEarly(nodes[i]), () => { }, 60)), 60);
        }
    }

    // Turns the rows into the reading.
    private static Reading? Build(List<TeamRow> teamRows, List<Row> rows, long? ownId, TypedValue? human)
    {
        Reading reading = new() { Human = human };
        // A team is marked as the human's own by id when ownId is known, otherwise by its
        // first-team flag.
        reading.Teams.AddRange(SquadTeam.Club(teamRows.Select(row => (GameData.Number(row.Type), ReadableName(row.Name?.AsString()),
            ReadableName(row.ShortName?.AsString()), ownId != null ? GameData.Number(row.Id) == ownId : GameData.IsTrue(row.First))).ToList()));

        var byRow = new Dictionary<TeamRow, SquadTeam>();
        // Pairs each team row with the team at the same index of reading.Teams.
        for (int i = 0; i < teamRows.Count; i++) byRow[teamRows[i]] = reading.Teams[i];

        var uids = new HashSet<long>();  // one row a player
        foreach (Row row in rows)
        {
            // Rows without an id are skipped, and for a repeated id only the first row is kept.
            if (GameData.Number(row.Uid) is not { } uid || !uids.Add(uid)) continue;
            // The action record is used only when Fm27 is false.
            Record actions = GameData.AsRecord(GameData.Field(GameData.AsRecord(row.Actions), "Actions"));
            TypedValue praise = Fm27 ? OfferedConversation(row.PraiseItems) : Talks.ConversationOf(Talks.FindAction(actions, Talks.PraiseAction));
            TypedValue criticism = Fm27 ? OfferedConversation(row.CriticismItems) : Talks.ConversationOf(Talks.FindAction(actions, Talks.CriticiseAction));
            List<string> up = AttributeNames(row.Rises), down = AttributeNames(row.Falls);

            // The fourth argument is true only when both conversations were found, and the last
            // only when both attribute lists arrived.
            reading.Players.Add(new SquadPlayer(uid,
                ReadableName(row.Name?.AsString()), GameData.Decimal(row.Rating), praise != null && criticism != null, up, down,
                ReadableName(row.Position?.AsString()), byRow[row.Team], row.Rises != null && row.Falls != null));
            reading.PlayerRefs[uid] = row.Player;
            if (praise != null) reading.PraiseConversations[uid] = praise;
            if (criticism != null) reading.CriticismConversations[uid] = criticism;
        }

        // Counts per team; with 30 members of whom 25 are training, and 2 of the other 5 having a
        // loan club and 1 injured without one, the entry is (30, 2, 1).
        foreach (TeamRow team in teamRows.Where(team => team.Members.Count > 0))
        {
            var training = rows.Where(row => row.Team == team).Select(row => GameData.Number(row.Uid)).OfType<long>().ToHashSet();
            List<Member> squad = team.Members.Where(m => GameData.Number(m.Uid) is not { } uid || !training.Contains(uid)).ToList();
            int loans = squad.Count(m => m.LoanClub != null), out_ = squad.Count(m => m.LoanClub == null && GameData.IsTrue(m.Injured));
            reading.Squads[byRow[team]] = (team.Members.Count, loans, out_);
        }

        int unread = reading.Players.Count(p => p.CanTalk && !p.ReportRead);
        string? note = unread == 0 ? null
            : $"{unread} of {reading.Players.Count(p => p.CanTalk)} players who can talk have no progress report: no talk for them while the development talks are on";
        // The note is static across reads and logged only when it differs from the previous read's
        // note.
        if (note != null && note != lastMissingNote) EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] {note}");
        lastMissingNote = note;

        if (Fm27)
        {
            // For each talk kind, counts players with no item list, an empty one, one holding a
            // disabled item, and an offered conversation.
            string Offers(Func<Row, TypedValue?> items) => $"{rows.Count(r => items(r) == null)} none, " +
                $"{rows.Count(r => items(r) is { } i && !GameData.Records(i).Any())} empty, " +
                $"{rows.Count(r => GameData.Records(items(r)).Any(item => GameData.IsTrue(GameData.Field(item, "Disabled"))))} with a disabled item, " +
                $"{rows.Count(r => OfferedConversation(items(r)) != null)} offered";

            string offersNote = $"talks the game offers to {rows.Count} players: praise {Offers(r => r.PraiseItems)}; " +
                $"criticism {Offers(r => r.CriticismItems)}";
            // Logged only when the counts differ from the previous read.
            if (offersNote != lastOffers) EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] {offersNote}");
            lastOffers = offersNote;
        }

        return reading;
    }

    /// <summary>
    /// Takes the first item not marked Disabled; with no such item it gives null.
    /// </summary>
    private static TypedValue? OfferedConversation(TypedValue? items) =>
        Talks.ConversationOf(GameData.Records(items).FirstOrDefault(item => !GameData.IsTrue(GameData.Field(item, "Disabled"))));

    /// <summary>
    /// Each report item's Name field, cleaned through ReadableName.
    /// </summary>
    private static List<string> AttributeNames(TypedValue? list) => GameData.Records(list).Select(item => ReadableName(GameData.Field(item, "Name")?.AsString())).ToList();
    private static string? lastMissingNote, lastOffers;

    // The text between an STX marker and the following SOH marker, or the whole string
    // without SOH markers when there is no STX.
    public static string ReadableName(string? raw)
    {
        // Null or empty input gives an empty string, never null.
        if (string.IsNullOrEmpty(raw)) return "";
        int open = raw.IndexOf('\x02');
        // For "\x01Name\x01" this gives "Name"; for "ab\x02Name\x01cd" the branch below gives
        // "Name".
        if (open < 0) return raw.Trim('\x01').Trim();
        int close = raw.IndexOf('\x01', open + 1);
        return (close >= 0 ? raw[(open + 1)..close] : raw[(open + 1)..]).Trim();
    }

    // How long a read took, split by its marks, with the time spent in our own calls and the
    // frames it spanned.
    private sealed class Timing
    {
        private readonly long started = Stopwatch.GetTimestamp();
        private readonly List<(string Step, double At)> marks = new();
        /// <summary>
        /// Ticks accumulated by Spent scopes, reported as time in our calls.
        /// </summary>
        private long ours;
        private int frames;
        private float slowest;
        public bool Ended;

        private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Stores milliseconds since the read started; ToString turns them into per-step durations.
        /// </summary>
        public void Mark(string step) => marks.Add((step, Ms(Stopwatch.GetTimestamp() - started)));

        public Spent Spend() => new(this);

        /// <summary>
        /// Counts each frame and keeps the slowest frame time until Ended is set.
        /// </summary>
        public void WatchFrames()
        {
            void Frame()
            {
                if (Ended) return;
                frames++;
                slowest = Math.Max(slowest, Time.unscaledDeltaTime);
                GameData.After(0f, Frame);
            }
            GameData.After(0f, Frame);
        }

        public override string ToString()
        {
            double previous = 0;
            List<string> steps = new();
            // Marks at 12, 40 and 300 ms print as 12, 28 and 260, and the total printed is the
            // last mark, 300 ms.
            foreach ((string step, double at) in marks) { steps.Add($"{step} {at - previous:0}"); previous = at; }
            return $"{previous:0} ms ({string.Join(", ", steps)}); {Ms(ours):0} ms in our calls; {frames} frames, slowest {slowest * 1000:0} ms";
        }

        /// <summary>
        /// Disposing adds the ticks since creation to the timing's ours, so a using block times
        /// exactly its body.
        /// </summary>
        public readonly struct Spent(Timing timing) : IDisposable
        {
            private readonly long since = Stopwatch.GetTimestamp();
            public void Dispose() => timing.ours += Stopwatch.GetTimestamp() - since;
        }
    }
}
