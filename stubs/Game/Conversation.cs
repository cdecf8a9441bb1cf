// The stand-in game's conversations: a talk the manager holds with a player, opened from a potential conversation
// (X.P.ConversationEditSession.SpeakTo from X.potentialconversation) and read through its speak-to reference
// (Actions.PrimaryNpcWithActions: the speech bubbles, the replies offered, the way out, the body language at the end).
// The talk events the UI sends move it on: the opening praise or criticism, answered by the world's answer of that
// player (what he says and the replies then offered, grouped under a header where the answer has one), then the reply
// the manager picks, after which he has nothing more to say; the way out ends it. A player talked to is not offered
// the talks about his training again.
using FM.UI;
using SI.Core;

namespace StandInGame;

public partial class World
{
    public partial class Answer
    {
        /// <summary>The header the replies are offered under, as a submenu; none for replies offered as they are.</summary>
        public string Header { get; set; }
    }
}

public sealed partial class Records
{
    /// <summary>The event a talk's replies and its way out carry.</summary>
    const uint SpeakToEvent = 1803;

    /// <summary>The news action and dynamic card that proposing a target carries out, with the player it names.</summary>
    const int TargetNewsAction = 74, TargetCard = 2;

    /// <summary>The manager's words for the answers he can give, by the game's response value.</summary>
    static readonly Dictionary<long, string> Lines = new()
    {
        [1751] = "Praise his development", [1750] = "Praise his training", [1250] = "Criticise his training",
        [1251] = "Criticise his development", [1699] = "I'm glad you agree", [1320] = "Let's agree to disagree",
        [1300] = "I stand by what I said", [1805] = "Fair enough", [1686] = "Set him a target",
    };

    /// <summary>How each talk about the training opens.</summary>
    static readonly Dictionary<uint, long[]> Openings = new() { [PraiseAction] = [1751, 1750], [CriticiseAction] = [1250, 1251] };

    sealed class Conversation
    {
        public int Id;
        public World.Player Player;
        public uint Action;
        public World.Answer Answer;
        public readonly List<string> Bubbles = [];
        public IReadOnlyList<long> Offered;
        public string Header;

        public bool Ended => Answer != null && Offered.Count == 0;
    }

    /// <summary>What each speak-to reference leads to, by its id; null once its conversation is over.</summary>
    readonly Dictionary<int, Func<Record>> speakTos = new();

    /// <summary>The open conversations, by the player's unique id and the talk's action.</summary>
    readonly Dictionary<(int, uint), Conversation> conversations = new();

    int lastSpeakTo;

    partial void AddConversations()
    {
        AddTraining();
        data.Compute("ConversationEditSession", EditSession);
        GameSubsystems.Get<EventSubsystem>().OnSent += MoveOn;
    }

    static TypedValue SpeakTo(int id) => TypedValue.Create<InteropReference>(new SpeakToReference(id));

    partial void DereferenceOther(InteropReference reference, ref Record found)
    {
        if (reference is { m_id.Count: > 0 } && reference.m_id[0].ID == SpeakToReference.Kind && speakTos.TryGetValue(reference.m_id[0].Value, out var lead))
            found = lead();
    }

    /// <summary>X.P.ConversationEditSession: the conversation with the player X about the talk held as
    /// X.potentialconversation, opened on the first read while the talk is still offered to him.</summary>
    TypedValue EditSession(TypedValue owner, Func<string, TypedValue> held)
    {
        var potential = held("potentialconversation")?.Get() as Record;
        if (Uid(owner) is not { } uid || potential == null || Uid(potential["Person"]) != uid
            || !uint.TryParse(potential["ConversationInteractionTopic"]?.AsString(), out var action) || !Openings.TryGetValue(action, out var openings))
            return null;
        conversations.TryGetValue((uid, action), out var talk);
        // One not begun yet is no longer offered once the player has been talked to in another.
        if (talk is { Answer: null, Player.Talked: true })
            conversations.Remove((uid, action));
        if (!conversations.ContainsKey((uid, action)))
        {
            if (world.Players.FirstOrDefault(p => p.Uid == uid) is not { Talked: false } player)
                return null;
            conversations[(uid, action)] = talk = new Conversation { Id = ++lastSpeakTo, Player = player, Action = action, Offered = openings };
            speakTos[talk.Id] = () => conversations.ContainsValue(talk) ? ConversationRecord(talk) : null;
        }
        return Value(Make(("SpeakTo", SpeakTo(talk.Id))));
    }

    /// <summary>The conversation as the game shows it: its speak-to's primary person with his actions.</summary>
    Record ConversationRecord(Conversation talk)
    {
        var offered = talk.Offered.Select((value, i) => Value(Reply(talk, value, i))).ToList();
        var all = talk.Header == null || offered.Count == 0 ? offered
            : [Value(Make(("IsHeader", Value(true)), ("ActionTitle", Value(talk.Header)), ("SubmenuActionsList", List(offered))))];
        var npc = Make(("NPC", Person(talk.Player.Uid)),
            ("Actions", Value(Make(("AllActions", List(all)), ("ExitActions", List([Value(Exit())]))))),
            ("SpeechBubbleHistory", List(talk.Bubbles.Select(line => Value(Make(("DisplayString", Value(line))))))));
        if (talk.Ended)
            npc["NpcBodyLanguage"] = Value(Make(("InteractionBodyLanguageLevel", Value(talk.Answer.Mood)),
                ("InteractionBodyLanguageString", Value(talk.Answer.Body))));
        return Make(("Actions", Value(Make(("PrimaryNpcWithActions", Value(npc))))));
    }

    /// <summary>An answer the manager can give; proposing a target names the news action and card it opens.</summary>
    Record Reply(Conversation talk, long value, int index)
    {
        var reply = Make(("ActionTitle", Value(Lines.GetValueOrDefault(value, $"Reply {value}"))), ("ActionResponseValue", Value(value)),
            ("ActionResponseId", Value(index)), ("ActionId", Value(talk.Action)), ("Event", Value(SpeakToEvent)));
        if (value == 1686)
        {
            reply["NewsAction"] = Value(TargetNewsAction);
            reply["DynamicCardId"] = Value(TargetCard);
            reply["ActionDataReferences"] = List([Person(talk.Player.Uid)]);
        }
        return reply;
    }

    static Record Exit() => Make(("ActionTitle", Value("Leave")), ("IsExitButton", Value(true)), ("Event", Value(SpeakToEvent)));

    /// <summary>Moves a conversation on by a talk event: the way out ends it; an answer on offer is said and answered,
    /// the opening one by the player's answer for the talk, a reply by nothing more; anything else changes nothing.</summary>
    void MoveOn(EventBase sent)
    {
        if (sent is not SpeakToActionEvent e || e.SpeakTo is not { m_id.Count: > 0 } to
            || conversations.Values.FirstOrDefault(c => c.Id == to.m_id[0].Value) is not { } talk)
            return;
        if (e.IsExitButton)
        {
            conversations.Remove((talk.Player.Uid, talk.Action));
            return;
        }
        if (!long.TryParse(e.ResponseValue?.AsString(), out var value) || !talk.Offered.Contains(value))
            return;
        talk.Bubbles.Add(Lines.GetValueOrDefault(value, $"Reply {value}"));
        if (talk.Answer != null)
        {
            talk.Offered = [];
            return;
        }
        talk.Player.Talked = true;
        talk.Answer = (talk.Action == PraiseAction ? talk.Player.Praise : talk.Player.Criticism) ?? new();
        talk.Bubbles.Add(talk.Answer.Says);
        talk.Offered = talk.Answer.Offers;
        talk.Header = talk.Answer.Header;
    }
}
