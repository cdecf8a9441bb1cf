// The stand-in game's data: the world's manager, club, teams and players as the game's records with named fields,
// the root records "Human" and "Game" held in the binding subsystem, people reached through their references, and
// the fields the game works out from the context held around them (a person's context actions from X.ID, X.Records
// and X.Human; a player's progress report once X.RoleMask is held). The later parts of the stand-in add their
// actions, references and fields through the partial methods at the end, in files of their own.
using SI.Bindable;
using SI.Core;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;

namespace StandInGame;

public sealed partial class Records
{
    /// <summary>The talk actions the game offers about a player's training: praise and criticism.</summary>
    public const uint PraiseAction = 1800548932, CriticiseAction = 544892514;

    readonly World world;
    readonly BindingSubsystem data;

    /// <summary>The player each player's training record belongs to, for the progress report.</summary>
    readonly Dictionary<Record, World.Player> trainings = new();

    public Records(World world, BindingSubsystem data)
    {
        this.world = world;
        this.data = data;
        Club = Make(("UniqueId", Value(world.Club.Uid)), ("Name", Value(world.Club.Name)));
        foreach (var team in world.Teams)
            Teams[team.Type] = TeamRecord(team);
        Club["TrainingTeams"] = List(world.Teams.Select(t => Value(Teams[t.Type])));
        Human = Make(("UniqueId", Value(world.Human.Uid)), ("Name", Value(world.Human.Name)), ("Club", Value(Club)));
        if (world.MainTeam is { } main)
            Human["Team"] = Value(Teams[main.Type]);
        People[world.Human.Uid] = Human;
        Game = Make(("CurrentGameDay", Value(world.GameDay)));
        foreach (var player in world.Players)
            People[player.Uid] = PlayerRecord(player);

        data.Dereference = Dereference;
        data.Compute("Action", Action);
        data.Compute("ProgressReport", ProgressReport);
        Actions[PraiseAction] = (uid, _) => Talk(uid, PraiseAction);
        Actions[CriticiseAction] = (uid, _) => Talk(uid, CriticiseAction);
        AddConversations();
        AddScouting();
        data.Set("Human", Value(Human));
        data.Set("Game", Value(Game));
    }

    public Record Human { get; }

    public Record Game { get; }

    public Record Club { get; }

    /// <summary>The club's teams, by type.</summary>
    public Dictionary<long, Record> Teams { get; } = new();

    /// <summary>Everyone a person reference can lead to, by unique id: the manager, the players, the coaches.</summary>
    public Dictionary<int, Record> People { get; } = new();

    /// <summary>What the news screen's binding root is bound to.</summary>
    public Record News { get; } = new();

    /// <summary>The context actions the game works out, by action id: from the unique id of the person held as
    /// X.Records and the values held around the path, the action's record with its Items, or null where the
    /// game offers no such action.</summary>
    public Dictionary<uint, Func<int, Func<string, TypedValue>, Record>> Actions { get; } = new();

    public static Record Make(params (string Name, TypedValue Value)[] fields)
    {
        var record = new Record();
        foreach (var (name, value) in fields)
            record[name] = value;
        return record;
    }

    public static TypedValue Value<T>(T value) => TypedValue.Create(value);

    public static TypedValue List(IEnumerable<TypedValue> items) => TypedValue.Create(new Il2CppGeneric.List<TypedValue>(items));

    /// <summary>A reference to a person, as the game's lists and fields hold people.</summary>
    public static TypedValue Person(int uid) => TypedValue.Create<InteropReference>(new PersonReference(uid));

    /// <summary>The unique id of a person a value refers to, or null.</summary>
    public static int? Uid(TypedValue value) => Uid(value?.Get() as InteropReference);

    static int? Uid(InteropReference reference) =>
        reference is { m_id.Count: > 0 } && reference.m_id[0].ID == PersonReference.Kind ? reference.m_id[0].Value : null;

    Record TeamRecord(World.Team team)
    {
        var players = world.PlayersOf(team).ToList();
        var record = Make(("UniqueId", Value(team.Uid)), ("Name", Value($"{world.Club.Name} {team.Name}")),
            ("TeamType", Value(team.Type)), ("TeamTypeStringTypeOnly", Value(team.Name)),
            ("TeamTypeStringTypeOnlyAbbreviated", Value(team.Short)), ("IsFirstTeam", Value(team.Type == 0)),
            ("Players", List(players.Select(p => Person(p.Uid)))),
            ("PlayersAvailableForTraining", List(players.Where(p => p.Trains).Select(p => Person(p.Uid)))));
        if (team.Coach != null)
        {
            People[team.Coach.Uid] = Make(("UniqueId", Value(team.Coach.Uid)), ("Name", Value(team.Coach.Name)));
            record["AssistantManagerOrBestCoach"] = Person(team.Coach.Uid);
        }
        return record;
    }

    Record PlayerRecord(World.Player player)
    {
        var training = Make(("TrainingRating", Value(player.Rating)),
            ("TrainingPosition", Value(Make(("NewRole", Value(player.Role))))));
        trainings[training] = player;
        var record = Make(("UniqueId", Value(player.Uid)), ("Name", Value(player.Name)),
            ("PositionCombinedString", Value(player.Position)), ("IsInjured", Value(player.Injured)),
            ("Club", Value(Club)), ("PlayerTraining", Value(training)));
        if (Teams.TryGetValue(player.Team, out var team))
            record["Team"] = Value(team);
        if (player.LoanClub != null)
            record["LoanClub"] = Value(Make(("Name", Value(player.LoanClub))));
        return record;
    }

    TypedValue Dereference(InteropReference reference)
    {
        Record found = null;
        if (Uid(reference) is { } uid)
            People.TryGetValue(uid, out found);
        else
            DereferenceOther(reference, ref found);
        return found == null ? null : Value(found);
    }

    /// <summary>X.G.Action: the action X.ID names for the person held as X.Records, as the human held as X.Human
    /// would see it, when X.G is the game.</summary>
    TypedValue Action(TypedValue owner, Func<string, TypedValue> held)
    {
        if (owner.Get() != Game || held("Human")?.Get() != Human || Uid(held("Records")) is not { } uid
            || !uint.TryParse(held("ID")?.AsString(), out var id) || !Actions.TryGetValue(id, out var action))
            return null;
        return action(uid, held) is { } record ? Value(record) : null;
    }

    /// <summary>A talk about the training with one of the club's players: one item, disabled once he has been
    /// talked to, whose action data holds the potential conversation.</summary>
    Record Talk(int uid, uint action)
    {
        var player = world.Players.FirstOrDefault(p => p.Uid == uid);
        if (player == null)
            return null;
        var conversation = Make(("ConversationInteractionTopic", Value(action)), ("Person", Person(uid)));
        var actionData = new DynamicReference();
        actionData["PotentialConversation"] = Value(conversation);
        var item = Make(("ActionId", Value(action)), ("Disabled", Value(player.Talked)), ("ActionData", Value(actionData)));
        return Make(("ActionId", Value(action)), ("Items", List([Value(item)])));
    }

    /// <summary>X.P.PlayerTraining.ProgressReport: the attributes that rose and fell in the player's training,
    /// once the role they are judged for is held as X.RoleMask; none where the game has no report this week.</summary>
    TypedValue ProgressReport(TypedValue owner, Func<string, TypedValue> held)
    {
        if (owner.Get() is not Record training || !trainings.TryGetValue(training, out var player) || !player.Report
            || held("RoleMask") == null)
            return null;
        TypedValue Attributes(List<string> names) => List(names.Select(name => Value(Make(("Name", Value(name))))));
        return Value(Make(("IncreasedAttributes", Attributes(player.Rising)), ("DecreasedAttributes", Attributes(player.Falling))));
    }

    /// <summary>The conversations: the talks' flow through the game's events and the fields it needs
    /// (X.P.ConversationEditSession.SpeakTo, the older version's paths).</summary>
    partial void AddConversations();

    /// <summary>The scouting: the news ranking, the scout and shortlist actions, the budget.</summary>
    partial void AddScouting();

    /// <summary>Leads a reference other than a person's (a conversation's, an action's) to its record.</summary>
    partial void DereferenceOther(InteropReference reference, ref Record found);
}
