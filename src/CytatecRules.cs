namespace EasyTrainingTalks;

/// <summary>
/// Rules for picking players from the CYTATEC list: the top five by CP, the hidden
/// gems, who can be ticked for scouting and what the ticked players cost.
/// </summary>
internal static class CytatecRules
{
    public const int TopCount = 5;

    public const int GemTopByCp = 10;

    /// <summary>
    /// Only ranks strictly above this count, so rank 15 itself is never a gem.
    /// </summary>
    public const int GemOutsideCytatecTop = 15;

    /// <summary>
    /// One's own club is dropped before any ranking, so it never takes a top-five or gem place.
    /// </summary>
    private static IEnumerable<CytatecPlayer> Eligible(IReadOnlyList<CytatecPlayer> players)
        => players.Where(p => !p.OwnClub);

    private static IEnumerable<CytatecPlayer> ByCp(IReadOnlyList<CytatecPlayer> players)
        => Eligible(players)
            .OrderByDescending(p => p.Cp ?? int.MinValue)
            .ThenBy(p => p.Rank);

    /// <summary>
    /// The five highest by CP, ties broken by the CYTATEC rank; without CP, the
    /// first five by CYTATEC rank. One's own club is never included.
    /// </summary>
    public static List<CytatecPlayer> TopFive(IReadOnlyList<CytatecPlayer> players, bool cpKnown)
    {
        var ranked = cpKnown ? ByCp(players) : Eligible(players).OrderBy(p => p.Rank);
        return ranked.Take(TopCount).ToList();
    }

    /// <summary>
    /// A player ranked below the CYTATEC top fifteen who is among the ten highest
    /// by CP.
    /// </summary>
    public static bool IsGem(CytatecPlayer player, IReadOnlyList<CytatecPlayer> players, bool cpKnown)
        => cpKnown
           && player.Rank > GemOutsideCytatecTop
           && ByCp(players).Take(GemTopByCp).Contains(player);

    /// <summary>
    /// True when the knowledge of the player is known and at least 100.
    /// </summary>
    public static bool FullyScouted(CytatecPlayer player)
        => player.Knowledge >= 100;

    /// <summary>
    /// A player can be ticked unless he is of one's own club, already being
    /// scouted or in progress, or costly while costly players are skipped.
    /// </summary>
    public static bool CanTick(CytatecPlayer player, bool skipCostly = false)
        => !player.OwnClub && !player.Scouting && !player.InProgress && (!skipCostly || !player.Costly);

    /// <summary>
    /// Picks only from the top five and does not fill gaps. A top-five player who cannot be ticked
    /// leaves fewer than five, as with rank 8 being scouted giving "1,2,4,30".
    /// </summary>
    public static HashSet<long> FirstTicked(
        IReadOnlyList<CytatecPlayer> players, bool cpKnown, bool skipCostly = false)
        => TopFive(players, cpKnown).Where(p => CanTick(p, skipCostly)).Select(p => p.Uid).ToHashSet();

    /// <summary>
    /// True when nothing that can be ticked is left to tick.
    /// </summary>
    public static bool AllTicked(
        IReadOnlyCollection<long> ticked, IReadOnlyList<CytatecPlayer> players, bool skipCostly = false)
        => players.Where(p => CanTick(p, skipCostly)).All(p => ticked.Contains(p.Uid));

    /// <summary>
    /// Every player that can be ticked, or none once all of them are ticked.
    /// </summary>
    public static HashSet<long> AllOrNone(
        IReadOnlyCollection<long> ticked, IReadOnlyList<CytatecPlayer> players, bool skipCostly = false)
        => AllTicked(ticked, players, skipCostly)
            ? new HashSet<long>()
            : players.Where(p => CanTick(p, skipCostly)).Select(p => p.Uid).ToHashSet();

    /// <summary>
    /// What the ticked costly players cost; a price that is not known counts as zero.
    /// </summary>
    public static long TotalPrice(IReadOnlyCollection<long> ticked, IReadOnlyList<CytatecPlayer> players)
        => players.Where(p => ticked.Contains(p.Uid) && p.Costly).Sum(p => p.Price ?? 0);

    /// <summary>
    /// The players aged 15 to 19 with the highest CP, as many as listed, ordered
    /// by CA and renumbered from one.
    /// </summary>
    public static List<CytatecPlayer> TestList(
        IReadOnlyList<CytatecPlayer> read, IReadOnlyDictionary<long, int> ca, int listed)
        => read
            .Where(p => p.Age is >= 15 and <= 19)
            .OrderByDescending(p => p.Cp ?? 0)
            .Take(listed)
            .OrderByDescending(p => ca.GetValueOrDefault(p.Uid))
            .Select((p, i) => p.WithRank(i + 1))
            .ToList();

    /// <summary>
    /// Counts the outcomes of a scouting run: sent, already scouting, skipped and
    /// the rest as failed.
    /// </summary>
    public static (int Sent, int Already, int Skipped, int Failed) Summarize(IEnumerable<ScoutOutcome> outcomes)
    {
        // Materialised so the outcomes are enumerated only once.
        var done = outcomes.ToList();
        var sent = done.Count(o => o == ScoutOutcome.Sent);
        var already = done.Count(o => o == ScoutOutcome.AlreadyScouting);
        var skipped = done.Count(o => o == ScoutOutcome.Skipped);
        // Refused, Error and any other outcome all land in Failed.
        return (sent, already, skipped, done.Count - sent - already - skipped);
    }

    /// <summary>
    /// A shortened amount, preceded by the first currency symbol found in the sentence.
    /// </summary>
    public static string Money(long amount, string? sentence)
    {
        var symbol = (sentence ?? "").FirstOrDefault(c =>
            char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.CurrencySymbol);
        // One decimal at most, for example 2115 gives 2.1K and 10,550,000 gives 10.6M. Negative
        // amounts are printed in full.
        var number = amount >= 1_000_000 ? $"{amount / 1_000_000.0:0.#}M"
            : amount >= 1_000 ? $"{amount / 1_000.0:0.#}K"
            : amount.ToString();
        // The number is formatted in the current culture, so a decimal comma is turned into a
        // point. A default char means no currency symbol was found.
        return (symbol == default ? "" : symbol.ToString()) + number.Replace(',', '.');
    }

    /// <summary>
    /// Checks the rules above on sample lists and returns what failed,
    /// together with the failures of the CP reader's own checks.
    /// </summary>
    public static List<string> SelfCheck()
    {
        var failures = new List<string>();

        // One's own club included, to prove it is skipped.
        var list = new List<CytatecPlayer> {
            Player(1, 195), Player(2, 181), Player(3, 176), Player(4, 180), Player(5, 171),
            Player(8, 186), Player(9, 174), Player(22, 173), Player(30, 183),
            Player(34, 184, own: true), Player(35, 177), Player(40, 175),
        };
        void Check(string label, object got, object expected)
        {
            // Equals compares boxed values with their types, so expected values must have the same
            // type as the result, such as 4300L for a long.
            if (!Equals(got, expected)) failures.Add($"cytatec {label}: {got}, expected {expected}");
        }
        // Checked one at a time; an exception is reported by its type only.
        void Run(string label, Action check)
        {
            // A throwing check is recorded and the remaining checks still run.
            try { check(); } catch (Exception e) { Fail(label, e); }
        }
        void Fail(string label, Exception e)
        {
            failures.Add($"cytatec {label}: {e.GetType().Name}");
        }

        // Top ten by CP without one's own club: 1, 8, 30, 2, 4, 35, 3, 40, 9, 22.
        Run("top five by CP", () =>
            Check("top five by CP", Picked(TopFive(list, cpKnown: true)), "1,8,30,2,4"));

        // In the top ten by CP and ranked below fifteen.
        Run("gems", () =>
            Check("gems", Picked(list.Where(p => IsGem(p, list, cpKnown: true))), "22,30,35,40"));

        Run("no gems without CP", () =>
            Check("no gems without CP", list.Count(p => IsGem(p, list, cpKnown: false)), 0));

        Run("top five without CP", () =>
            Check("top five without CP", Picked(TopFive(list, cpKnown: false)), "1,2,3,4,5"));

        Run("tie", () => Check("tie: the better CYTATEC rank first",
            Picked(TopFive(new[]
            {
                Player(7, 190), Player(3, 190), Player(1, 150), Player(2, 150), Player(4, 150), Player(5, 150),
            }, cpKnown: true)),
            "3,7,1,2,4"));

        // Rank 3 becomes one's own club, so rank 8 moves up into fifth place.
        Run("own club skipped", () => Check("own club skipped without CP",
            Picked(TopFive(list.Select(p => p.Rank == 3 ? Player(p.Rank, p.Cp.GetValueOrDefault(), own: true) : p).ToList(), cpKnown: false)),
            "1,2,4,5,8"));

        // Full knowledge does not stop a tick.
        Run("first ticked", () => Check("first ticked: the club's knowledge does not stop a tick",
            string.Join(",", FirstTicked(
                list.Select(p => p.Rank == 4 ? Player(p.Rank, p.Cp.GetValueOrDefault(), p.OwnClub, 100) : p).ToList(),
                cpKnown: true).OrderBy(uid => uid)),
            "1,2,4,8,30"));

        // One tick is not all, so every tickable player is returned: twelve less one's own club.
        Run("select all", () => Check("select all: all but the user's club", AllOrNone([1L], list).Count, 11));
        // Applying it a second time to the full set clears it.
        Run("clear all", () => Check("clear all", AllOrNone(AllOrNone([], list), list).Count, 0));
        Run("all ticked", () => Check("all ticked", AllTicked(AllOrNone([], list), list), true));

        Run("summary", () => Check("summary",
            Summarize([ScoutOutcome.Sent, ScoutOutcome.Sent, ScoutOutcome.AlreadyScouting,
                       ScoutOutcome.Refused, ScoutOutcome.Error, ScoutOutcome.Skipped]),
            (2, 1, 1, 2)));

        Run("money", () => Check("money", Money(2115, "This player is outside the permitted scouting range, £2.1K will be deducted"), "£2.1K"));
        Run("money", () => Check("money: millions, no symbol", Money(10_550_000, null), "10.6M"));
        Run("money", () => Check("money: small", Money(950, "950 €"), "€950"));

        // Rank 8 is being scouted, rank 30 costs nothing, all others cost.
        Run("prices", () =>
        {
            var priced = list.Select(p => p.Rank switch
            {
                1 => p.WithPrice(2100, costly: true, inProgress: false),
                8 => p.WithPrice(0, costly: false, inProgress: true),
                30 => p.WithPrice(0, costly: false, inProgress: false),
                _ => p.WithPrice(2200, costly: true, inProgress: false),
            }).ToList();

            Check("prices: being scouted never ticked",
                string.Join(",", FirstTicked(priced, cpKnown: true).OrderBy(uid => uid)),
                "1,2,4,30");
            // Only rank 30 is left, because every other top-five player is costly and rank 8 is
            // being scouted.
            Check("prices: skip the costly",
                string.Join(",", FirstTicked(priced, cpKnown: true, skipCostly: true).OrderBy(uid => uid)),
                "30");
            // Ranks 1 and 2 are costly, 2100 + 2200 = 4300. Rank 30 is not costly and adds
            // nothing.
            Check("prices: total", TotalPrice([1, 2, 30], priced), 4300L);
            Check("prices: kept by a new rank", priced[0].WithRank(9).Price, 2100L);
        });

        Run("scouting", () => Check("scouting: never ticked",
            string.Join(",", FirstTicked(
                list.Select(p => p.Rank == 8 ? p.WithScouting() : p).ToList(),
                cpKnown: true).OrderBy(uid => uid)),
            "1,2,4,30"));

        Run("test list", () =>
        {
            var young = new List<CytatecPlayer> { Youngster(1, 18, 190), Youngster(2, 25, 199), Youngster(3, 19, 180), Youngster(4, 17, 170), Youngster(5, null, 185) };
            var cas = new Dictionary<long, int> { [1] = 100, [2] = 160, [3] = 150, [4] = 120, [5] = 130 };
            Check("test list: young, top CP, ranked by CA",
                string.Join(",", TestList(young, cas, listed: 2).Select(p => $"{p.Uid}:{p.Rank}")),
                "3:1,1:2");
        });

        // The queue's steps are deferred and run here one after the other.
        var pending = new Queue<Action>();
        var told = new List<string>();
        var ends = 0;
        void Drain()
        {
            // The guard caps the run at 100 steps, so a queue that keeps deferring cannot hang the
            // check.
            for (var guard = 0; pending.Count > 0 && guard < 100; guard++) pending.Dequeue()();
        }

        void Send(int i, Action<ScoutOutcome, string?> report)
        {
            if (i == 1) throw new InvalidOperationException("boom");
            report(ScoutOutcome.Sent, null);
            if (i == 2) report(ScoutOutcome.Error, "twice");
        }

        void Defer(Action next) => pending.Enqueue(next);

        Run("queue", () =>
            {
                // Player 1 throws inside Send, player 2 reports twice and the callback throws for
                // player 3. The checks expect one report for each player, in order, and a single
                // end.
                ScoutQueue.Run(4, Send, (i, outcome, problem) =>
                    {
                        told.Add($"{i}:{outcome}");
                        if (i == 3) throw new Exception("each fails");
                    },
                    () => ends++, Defer);
                Drain();
                Check("queue: every player once, in order", string.Join(",", told), "0:Sent,1:Error,2:Sent,3:Sent");
                Check("queue: the end once", ends, 1);
            });

        Run("queue stop", () =>
            {
                told.Clear();
                ends = 0;
                Action? stop = null;
                Action<int, Action<ScoutOutcome, string?>> send = (i, report) =>
                {
                    // Stopping during player 1 is expected to finish player 1, skip the rest and
                    // still end once.
                    if (i == 1) stop!();
                    report(ScoutOutcome.Sent, null);
                };
                stop = ScoutQueue.Run(5, send, (i, _, _) => told.Add(i.ToString()),
                    () => ends++, Defer);
                Drain();
                Check("queue: stop after the current one", string.Join(",", told), "0,1");
                Check("queue: stopped, the end once", ends, 1);
            });

        failures.AddRange(CpReader.SelfCheck());
        return failures;
    }

    /// <summary>
    /// The uid equals the rank, so sorted ticked uids can be compared with ranks.
    /// </summary>
    internal static CytatecPlayer Player(int rank, int cp, bool own = false, int? knowledge = null)
        => new(rank, rank, $"#{rank}", 19, "club", cp, own, knowledge, null, null);

    internal static string Picked(IEnumerable<CytatecPlayer> picked)
        => string.Join(",", picked.Select(p => p.Rank));

    /// <summary>
    /// Rank 0 is only a placeholder, because TestList renumbers from one.
    /// </summary>
    internal static CytatecPlayer Youngster(long uid, int? age, int cp)
        => new(uid, 0, $"#{uid}", age, "club", cp, false, null, null, null);
}
