using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

/// <summary>
/// The squad ranking under a recognition card ("Best European Players Under 21" and the rest),
/// read live: for each entry the game's own ranking and player are held, then the player's
/// details are read.
/// </summary>
static class CytatecReader
{
    const float Quiet = 0.3f;
    static int readings;

    /// <summary>
    /// The list from a <c>.newsBlock</c>: <c>newsHeadlineText</c> labels it ("Best European
    /// Players Under 21"), the players hang under one of its BindingRoots. The headline says
    /// which list we read.
    /// </summary>
    public static void Read(VisualElement block, Action<Reading> done)
    {
        // Each call takes a fresh id so its hold names never collide with those of another read
        // still in flight.
        var id = ++readings;
        var headlineLabel = GameUi.Descendants(block).FirstOrDefault(e => e.name == "newsHeadlineText");
        var headline = headlineLabel == null ? null : GameUi.TextOf(headlineLabel);
        var roots = new List<ulong>();
        // Walks up the ancestors, keeping at most 12 BindingRoots with a nonzero key, nearest
        // first.
        for (var a = block.hierarchy.parent; a != null && roots.Count < 12; a = a.hierarchy.parent)
        {
            var root = a.TryCast<BindingRoot>();
            if (root != null && root.Key.m_key != 0)
                roots.Add(root.Key.m_key);
        }
        var lists = new TypedValue[roots.Count];
        for (var k = 0; k < roots.Count; k++)
        {
            // The loop variable is shared by every iteration, so each callback needs its own copy
            // of the index.
            var i = k;
            GameData.WatchUnder(roots[k], "TopPlayers.Players", v => lists[i] = v, 3f);
        }
        // Waits up to 2.5 s for any root to yield a list. When several do, the nearest root's list
        // wins.
        GameData.When(() => lists.Any(v => GameData.AsList(v) != null), 2.5f, () =>
        {
            var players = lists.Select(GameData.AsList).FirstOrDefault(found => found != null);
            // No list, or an empty one, ends the read with null.
            if (players == null || players.Count == 0) { done(null); return; }
            var items = Enumerable.Range(0, players.Count).Select(i => TypedValue.CreateCopyFrom(players[i])).ToList();
            var ranks = new TypedValue[items.Count];
            var people = new TypedValue[items.Count];
            SquadReader.InBatches(items.Count, i =>
            {
                var hold = $"EasyTalk.X{id}.I{i}";
                GameData.Hold(hold, items[i], 15);
                GameData.Watch(hold + ".Ranking", v => ranks[i] = v, 6f);
                GameData.Watch(hold + ".Player", v => people[i] = v, 6f);
            }, () => GameData.Settle(() => Enumerable.Range(0, items.Count).Count(i => ranks[i] != null && people[i] != null), items.Count, Quiet, 4f, () =>
            {
                // Entries whose player never arrived are dropped. A missing or non-numeric ranking
                // falls back to the 1-based position in the list.
                ReadPeople(Enumerable.Range(0, items.Count).Where(i => people[i] != null)
                    .Select(i => (people[i], (int)(GameData.Number(ranks[i]) ?? i + 1))).ToList(), headline, done);
            }), 0);
        });
    }

    /// <summary>
    /// Rows → players: age from <c>.age</c>, club from <c>.Club.Name</c>, value from
    /// <c>TransferValueRange.TransferValueRangeString</c>, wage from ContextContractWeeklyWage's
    /// DisplayValue and the scouting depth from TransferValueRange.
    /// </summary>
    /// <param name="knownCp">Training-point limits already read; when given, none are read again.</param>
    public static void ReadPeople(IReadOnlyList<(TypedValue Player, int Rank)> people, string headline,
        Action<Reading> done, IReadOnlyDictionary<long, int> knownCp = null)
    {
        // This is a separate id from the caller's Read, so these holds stay apart even when the
        // rows come from there.
        var id = ++readings;
        TypedValue ownClub = null;
        GameData.Watch("Human.Club.UniqueId", v => ownClub = v, 8f);
        var rows = people.Select(p => new Row { Player = p.Player, Rank = p.Rank }).ToList();
        SquadReader.InBatches(rows.Count, i =>
        {
            var row = rows[i];
            var hold = $"EasyTalk.X{id}.P{i}";
            GameData.Hold(hold, row.Player, 15);
            GameData.Watch(hold + ".UniqueId", v => row.Uid = v, 6f);
            GameData.Watch(hold + ".Name", v => row.Name = v, 6f);
            GameData.Watch(hold + ".age", v => row.Age = v, 6f);
            GameData.Watch(hold + ".Club.Name", v => row.Club = v, 6f);
            GameData.Watch(hold + ".Club.UniqueId", v => row.ClubId = v, 6f);
            GameData.Watch(hold + ".TransferValueRange.TransferValueRangeString", v => row.Value = v, 6f);
            GameData.Watch(hold + ".TransferValueRange.TransferValueRangeMaxValue", v => row.ValueMax = v, 6f);
            GameData.Watch(hold + ".ContextContractWeeklyWage.DisplayValue", v => row.Wage = v, 6f);
            // TransferValueRange also carries the player's own scouting depth
            // (TransferValueRange.ScoutingKnowledgeLevel.{ActualValue/MaxValue}).
            GameData.Watch(hold + ".TransferValueRange.ScoutingKnowledgeLevel.ActualValue", v => row.Knowledge = v, 6f);
            GameData.Watch(hold + ".TransferValueRange.ScoutingKnowledgeLevel.MaxValue", v => row.KnowledgeMax = v, 6f);
        }, () => GameData.Settle(() => rows.Count(r => r.Uid != null && r.Name != null), rows.Count, Quiet, 4f, () =>
        {
            // Value, wage and scouting depth are waited for too, or they land blank.
            GameData.Settle(() => rows.Count(r => r.Value != null && r.Wage != null && r.Knowledge != null), rows.Count, Quiet, 1.5f, () =>
            {
                // With limits supplied, no off-thread read is made. Build gets its own copy of the
                // dictionary.
                if (knownCp != null)
                {
                    done(Build(rows, GameData.Number(ownClub), knownCp.ToDictionary(p => p.Key, p => p.Value), headline));
                    return;
                }
                // Rows without a numeric uid are left out of the limit lookup.
                var uids = rows.Select(r => GameData.Number(r.Uid)).OfType<long>().ToList();
                var cps = System.Threading.Tasks.Task.Run(() => CpReader.ReadFromGame(uids));
                // The limits are read off-thread; the result is used if it arrives in time.
                GameData.When(() => cps.IsCompleted, 5f, () =>
                    done(Build(rows, GameData.Number(ownClub), cps.IsCompletedSuccessfully ? cps.Result : null, headline)));
            });
        }), 0);
    }

    static Reading Build(List<Row> rows, long? ownClubId, Dictionary<long, int> cps, string headline)
    {
        // An empty result counts as unknown, so then no player carries a limit.
        var r = new Reading { CpKnown = cps != null && cps.Count > 0, Headline = headline };
        var seen = new HashSet<long>();
        foreach (var row in rows)
        {
            // Rows without a numeric uid are skipped. A uid seen twice keeps only its first row.
            if (GameData.Number(row.Uid) is not { } uid || !seen.Add(uid)) continue;
            var cp = r.CpKnown && cps.TryGetValue(uid, out var c) ? (int?)c : null;
            // The player's own scouting depth, read via TransferValueRange.
            var knowledge = GameData.Number(row.Knowledge) is { } have && GameData.Number(row.KnowledgeMax) is { } of && of > 0
                ? (int)(have * 100 / of) : (int?)null;
            // A card whose maximum value is 0 has no value worth printing.
            var value = GameData.Number(row.ValueMax) == 0 ? null : Text(row.Value);
            r.Players.Add(new CytatecPlayer(uid, row.Rank, SquadReader.ReadableName(row.Name?.AsString()),
                GameData.Number(row.Age) is { } a ? (int)a : null, Text(row.Club), cp, ownClubId is { } oc && GameData.Number(row.ClubId) == oc, knowledge, value, Text(row.Wage)));
            if (row.Player != null) r.PlayerRefs[uid] = row.Player;
        }
        // List.Sort is not stable, so entries with equal ranks may swap order.
        r.Players.Sort((a, b) => a.Rank.CompareTo(b.Rank));
        return r;
    }

    static string Text(TypedValue value)
    {
        var s = SquadReader.ReadableName(value?.AsString());
        // Blank or whitespace-only text becomes null.
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    sealed class Row
    {
        public TypedValue Player, Uid, Name, Age, Club, ClubId, Value, ValueMax, Wage, Knowledge, KnowledgeMax;
        public int Rank;
    }

    public sealed class Reading
    {
        public bool CpKnown;
        public string Headline;
        public readonly List<CytatecPlayer> Players = new();
        /// <summary>Live wrappers by person uid.</summary>
        public readonly Dictionary<long, TypedValue> PlayerRefs = new();
    }
}

/// <summary>
/// A player off a CytaTec ranking, as read from the game.
/// </summary>
sealed class CytatecPlayer
{
    public CytatecPlayer(long uid, int rank, string name, int? age, string club, int? cp, bool ownClub, int? knowledge, string value, string wage)
    {
        Uid = uid; Rank = rank; Name = name; Age = age; Club = club; Cp = cp; OwnClub = ownClub; Knowledge = knowledge; Value = value; Wage = wage;
    }

    public readonly long Uid;
    public readonly int Rank;
    public readonly string Name, Club, Value, Wage;
    public readonly int? Age, Cp, Knowledge;
    public readonly bool OwnClub;

    // Facts stamped after the build: scouting, sell price, the "Costly" label and whether it is in progress.
    public bool Scouting { get; private set; }
    public long? Price { get; private set; }
    public bool Costly { get; private set; }
    public bool InProgress { get; private set; }

    /// <summary>
    /// Copies the stamped facts too, so WithRank keeps scouting, price and progress.
    /// </summary>
    CytatecPlayer With(int rank) => new(Uid, rank, Name, Age, Club, Cp, OwnClub, Knowledge, Value, Wage)
    {
        Scouting = Scouting, Price = Price, Costly = Costly, InProgress = InProgress,
    };
    public CytatecPlayer WithScouting() { var p = With(Rank); p.Scouting = true; return p; }
    public CytatecPlayer WithRank(int rank) => With(rank);
    public CytatecPlayer WithPrice(long price, bool costly, bool inProgress = false)
    { var p = With(Rank); p.Price = price; p.Costly = costly; p.InProgress = inProgress; return p; }
}
