// The stand-in game's scouting: CYTATEC's top-players ranking that the news item is bound to, the scouting budget and
// the shortlists; the scout and shortlist context actions the game works out for a person (X.G.Action is handed out
// as a reference to the action, and its Items follow from the world's state: the scout's cost and its confirmation,
// in progress, refused and why; the shortlists with their durations), and the game's handling of the events those
// actions send through the interop subsystem. The news block lists the ranking, each club with its badge.
using System.Globalization;
using SI.Core;
using SI.Interop;
using UnityEngine;
using UnityEngine.UIElements;

namespace StandInGame;

public partial class World
{
    /// <summary>The scouting department: its budget, the shortlists, and CYTATEC's ranking.</summary>
    public ScoutingDesk Scouting { get; set; } = new();

    public class ScoutingDesk
    {
        /// <summary>What is left of the scouting budget.</summary>
        public long Budget { get; set; }

        /// <summary>The sign the game writes its amounts with.</summary>
        public string Currency { get; set; } = "£";

        /// <summary>The shortlists; the one named "" is the game's default shortlist.</summary>
        public List<Shortlist> Shortlists { get; set; } = [];

        /// <summary>How long a player can be kept on a shortlist, as the game codes it.</summary>
        public List<Duration> Durations { get; set; } = [];

        /// <summary>CYTATEC's top players in the world, best first.</summary>
        public List<Ranked> Ranking { get; set; } = [];
    }

    /// <summary>A player on the ranking. One of the club's own players needs only his uid and the figures.</summary>
    public class Ranked
    {
        public int Uid { get; set; }

        public string Name { get; set; } = "";

        public int Age { get; set; }

        public string Club { get; set; } = "";

        /// <summary>The transfer value as the game writes it, and its top in money (0: no value known).</summary>
        public string Value { get; set; } = "";

        public long ValueMax { get; set; }

        public string Wage { get; set; } = "";

        /// <summary>How well the scouts know him, in percent.</summary>
        public int Knowledge { get; set; }

        /// <summary>What a scout costs from the budget; 0 inside the permitted scouting range.</summary>
        public long ScoutCost { get; set; }

        /// <summary>Whether a scout is watching him already.</summary>
        public bool InProgress { get; set; }
    }

    public class Shortlist
    {
        public string Name { get; set; } = "";

        public List<Listed> Players { get; set; } = [];
    }

    public class Listed
    {
        public int Uid { get; set; }
    }

    public class Duration
    {
        public long Code { get; set; }

        public string Words { get; set; } = "";
    }
}

public sealed partial class Records
{
    public const uint ScoutAction = 1467054661, ShortlistAction = 1097488485;

    /// <summary>The events the scout row and the shortlist rows send.</summary>
    public const uint ScoutEvent = 4101, ShortlistEvent = 4102;

    /// <summary>The kind of reference an action is handed out as: its first pair names the action, the second the
    /// person it acts on.</summary>
    const uint ActionKind = 7;

    /// <summary>The numbered fields of the actions' data: in progress, the cost, a shortlist entry's duration and
    /// its shortlist.</summary>
    const string InProgressField = "1097618243", CostField = "1131299171", DurationField = "1818719336", ListField = "1936223853";

    /// <summary>The clubs the ranking names, by name.</summary>
    readonly Dictionary<string, Record> clubs = new();

    World.ScoutingDesk Desk => world.Scouting;

    partial void AddScouting()
    {
        clubs[world.Club.Name] = Club;
        foreach (var ranked in Desk.Ranking)
            AddRanked(ranked);
        News["TopPlayers"] = Value(Make(("Players", List(Desk.Ranking.Select((r, i) =>
            Value(Make(("Ranking", Value(i + 1)), ("Player", Person(r.Uid)))))))));
        Actions[ScoutAction] = (uid, _) => Make(("ActionId", Value(ScoutAction)), ("Items", List([Value(ScoutRow(uid))])));
        Actions[ShortlistAction] = (uid, _) => Make(("ActionId", Value(ShortlistAction)), ("Items", List([Value(ShortlistRows(uid))])));
        // These two actions are handed out as references, which the plug-in sends their events to.
        data.Compute("Action", (owner, held) => uint.TryParse(held("ID")?.AsString(), out var id) && id is ScoutAction or ShortlistAction
            ? ActionReference(owner, held, id) : Action(owner, held));
        data.Compute("Items", (owner, held) => owner.Get() is InteropReference { m_id.Count: 2 } reference && reference.m_id[0].ID == ActionKind
            && Actions.TryGetValue((uint)reference.m_id[0].Value, out var action) ? action(reference.m_id[1].Value, held)?["Items"] : null);
        GameSubsystems.Get<GameInteropSubsystem>().OnEvent += Carry;
    }

    /// <summary>The ranked player's record with the figures the ranking shows; one of the club's players keeps his.</summary>
    void AddRanked(World.Ranked ranked)
    {
        if (!People.TryGetValue(ranked.Uid, out var person))
        {
            if (!clubs.TryGetValue(ranked.Club, out var club))
                clubs[ranked.Club] = club = Make(("UniqueId", Value(10000 + clubs.Count)), ("Name", Value(ranked.Club)));
            People[ranked.Uid] = person = Make(("UniqueId", Value(ranked.Uid)), ("Name", Value(ranked.Name)), ("Club", Value(club)));
        }
        person["age"] = Value(ranked.Age);
        person["TransferValueRange"] = Value(Make(("TransferValueRangeString", Value(ranked.Value)),
            ("TransferValueRangeMaxValue", Value(ranked.ValueMax)),
            ("ScoutingKnowledgeLevel", Value(Make(("ActualValue", Value(ranked.Knowledge)), ("MaxValue", Value(100)))))));
        person["ContextContractWeeklyWage"] = Value(Make(("DisplayValue", Value(ranked.Wage))));
    }

    /// <summary>X.G.Action for the scout and shortlist actions: a reference to the action on the person held as
    /// X.Records, as the human held as X.Human would take it.</summary>
    TypedValue ActionReference(TypedValue owner, Func<string, TypedValue> held, uint id)
    {
        if (owner.Get() != Game || held("Human")?.Get() != Human || Uid(held("Records")) is not { } uid || !People.ContainsKey(uid))
            return null;
        var reference = new InteropReference();
        reference.m_id.Add(new InteropReference.Pair(ActionKind, (int)id));
        reference.m_id.Add(new InteropReference.Pair(PersonReference.Kind, uid));
        return Value(reference);
    }

    string NameOf(int uid) => People.TryGetValue(uid, out var person) ? person["Name"]?.AsString() : uid.ToString();

    /// <summary>The scout row: free inside the permitted range, else its cost with the confirmation that names it;
    /// disabled, with the reason as its text, while a scout watches him, for one of the club's players, or when the
    /// budget can't cover it.</summary>
    Record ScoutRow(int uid)
    {
        var ranked = Desk.Ranking.FirstOrDefault(r => r.Uid == uid);
        var name = NameOf(uid);
        var cost = ranked?.ScoutCost ?? 0;
        var refusal = ranked is { InProgress: true } ? $"{name} is already being scouted"
            : People[uid]["Club"]?.Get() == Club ? $"{name} already plays for {world.Club.Name}"
            : cost > Desk.Budget ? $"Scouting {name} costs {Money(cost)}, but only {Money(Desk.Budget)} is left in the scouting budget"
            : null;
        var actionData = new DynamicReference();
        actionData[InProgressField] = Value(ranked is { InProgress: true } ? 1 : 0);
        actionData[CostField] = Value(cost);
        if (cost > 0)
            actionData["ConfirmationDialogData"] = Value(Make(("Description", Value($"Send a scout to watch {name}?\n" +
                $"This player is outside the permitted scouting range, {Money(cost)} will be deducted from the scouting budget."))));
        return Make(("Text", Value(refusal ?? $"Scout {name}")), ("Disabled", Value(refusal != null)),
            ("ActionData", Value<Record>(actionData)), ("Event", Value(ScoutEvent)));
    }

    /// <summary>The shortlist rows: under "Add to shortlist" a branch for each shortlist with a row for each
    /// duration, disabled on a shortlist he is on already.</summary>
    Record ShortlistRows(int uid) => Make(("Text", Value("Add to shortlist")), ("ChildList", List(Desk.Shortlists.Select(list =>
        Value(Make(("Text", Value(list.Name == "" ? "Shortlist" : list.Name)), ("ChildList", List(Desk.Durations.Select(duration =>
        {
            var actionData = new DynamicReference();
            actionData[DurationField] = Value(duration.Code);
            actionData[ListField] = Value(list.Name);
            return Value(Make(("Text", Value(duration.Words)), ("Disabled", Value(list.Players.Any(p => p.Uid == uid))),
                ("ActionData", Value<Record>(actionData)), ("Event", Value(ShortlistEvent))));
        })))))))));

    /// <summary>The game's handling of an action's event: a scout sent watches the player from now on and takes his
    /// cost from the budget; a shortlist row puts him on its shortlist for its duration. A repeat, or what the budget
    /// can't cover, changes nothing.</summary>
    void Carry(uint eventId, InteropReference handler, TypedValue actionData)
    {
        if (handler is not { m_id.Count: 2 } || handler.m_id[0].ID != ActionKind)
            return;
        var (action, uid) = ((uint)handler.m_id[0].Value, handler.m_id[1].Value);
        var name = NameOf(uid);
        var fields = actionData?.Get() as Record;
        if (action == ScoutAction && eventId == ScoutEvent)
        {
            var ranked = Desk.Ranking.FirstOrDefault(r => r.Uid == uid);
            var cost = ranked?.ScoutCost ?? 0;
            // The game refuses what its own row refuses, with the row's reason.
            var row = ScoutRow(uid);
            if (row["Disabled"].AsString() == "True")
                Say("[game] " + row["Text"].AsString());
            else
            {
                if (ranked != null)
                    ranked.InProgress = true;
                Desk.Budget -= cost;
                Say($"[game] a scout watches {name} now{(cost > 0 ? $", {Money(cost)} taken" : "")}; {Money(Desk.Budget)} left in the scouting budget");
            }
        }
        else if (action == ShortlistAction && eventId == ShortlistEvent)
        {
            var list = Desk.Shortlists.FirstOrDefault(l => l.Name == fields?[ListField]?.AsString());
            var code = long.TryParse(fields?[DurationField]?.AsString(), out var c) ? c : 0;
            var shown = list?.Name == "" ? "Shortlist" : list?.Name;
            if (list == null)
                Say($"[game] no shortlist \"{fields?[ListField]?.AsString()}\" for {name}");
            else if (list.Players.Any(p => p.Uid == uid))
                Say($"[game] {name} is on the shortlist \"{shown}\" already");
            else
            {
                list.Players.Add(new World.Listed { Uid = uid });
                Say($"[game] {name} is on the shortlist \"{shown}\" now ({Desk.Durations.FirstOrDefault(d => d.Code == code)?.Words ?? code.ToString()})");
            }
        }
    }

    static void Say(string line) => Session.Start().Say(line);

    /// <summary>An amount as the game writes it: the sign, then thousands as K with one decimal at most.</summary>
    string Money(long amount) => Desk.Currency + (amount >= 1000
        ? (amount / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "K" : amount.ToString(CultureInfo.InvariantCulture));
}

public sealed partial class Screens
{
    /// <summary>The clubs' badges, by club name.</summary>
    readonly Dictionary<string, Texture2D> badges = new();

    /// <summary>The ranking in the news block: the best player's picture, then a line for each player with his rank,
    /// name, club (its badge beside its name) and value.</summary>
    partial void FillNews(VisualElement block)
    {
        var ranking = world.Scouting.Ranking;
        if (ranking.Count == 0)
            return;
        var picture = PersonPicture.Instantiate();
        picture.name = "PersonPicture";
        picture.style.width = picture.style.height = 64;
        block.Add(picture);
        Hold("Screen.News.person", Records.Person(ranking[0].Uid));
        var list = Column("TopPlayersList");
        for (var i = 0; i < ranking.Count; i++)
        {
            var person = records.People[ranking[i].Uid];
            var club = (person["Club"]?.Get() as Record)?["Name"]?.AsString() ?? "";
            if (!badges.TryGetValue(club, out var badge))
                badges[club] = badge = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "UI: Club " + club };
            var cell = Row("ClubCell");
            cell.Add(new Image { image = badge, style = { width = 16, height = 16 } });
            cell.Add(Text(club, size: 12));
            var row = Row(null);
            row.Add(Text($"{i + 1}.", size: 12));
            row.Add(Text(person["Name"]?.AsString()));
            row.Add(PreviewCard($"Screen.News.Card{ranking[i].Uid}", Records.Person(ranking[i].Uid)));
            row.Add(cell);
            row.Add(Text(ranking[i].Value, size: 12));
            list.Add(row);
        }
        block.Add(list);
    }
}
