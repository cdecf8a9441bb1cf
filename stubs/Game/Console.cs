// The stand-in game's part for the plug-in's developer console: the game's news-action module, which reacts to a
// sent talk as the game does (a talk picked from a person's action lists opens its conversation window, a reply
// that names a news action carries it out and opens its dynamic card), each person's control-panel actions by
// section, and the `console` command, which writes a line into the console's command file as a person would.
using BepInEx;
using FM.UI;
using SI.Core;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;

namespace StandInGame;

public sealed partial class Session
{
    /// <summary>The file the plug-in's console reads its commands from.</summary>
    static string ConsoleFile => Path.Combine(Paths.BepInExRootPath, "easytalk_console.txt");

    partial void AddCommands()
    {
        GameSubsystems.Get<EventSubsystem>().Register(new EventSubsystem.Handler<SpeakToActionEvent>(new Action<SpeakToActionEvent>(NewsActions)));
        data.Compute("ControlPanelActions", ControlPanelActions);
        commands["console"] = line =>
        {
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(ConsoleFile, line + Environment.NewLine);
            return "";
        };
    }

    /// <summary>The news-action module's part in a sent talk: a reply with a news action carries it out with the
    /// reply's references, on its dynamic card where it names one; a talk whose action data holds a conversation
    /// opens that conversation's window.</summary>
    static void NewsActions(SpeakToActionEvent e)
    {
        if (e.ResponseActionId >= 0)
            NewsActionHandlerModule.OnNewsActionReceived(e.ResponseActionId,
                TypedValue.Create(e.ResponseActionDataReferences ?? new Il2CppGeneric.List<TypedValue>()), e.DynamicCardId);
        else if (HoldsConversation(e.ActionData))
            NewsActionHandlerModule.TriggerSpeakToDialog(e);
    }

    /// <summary>Whether an action's data has a row with a conversation topic, as a talk's has.</summary>
    static bool HoldsConversation(Record actionData) =>
        actionData?.Any(row => (row.Value?.Get() as Record)?["ConversationInteractionTopic"] != null) == true;

    /// <summary>X.ControlPanelActions: the context actions the game offers for the person X, in the section held
    /// as ActionsSection beside it: section 0 the talks, section 1 the other actions, any other section none. Each
    /// is its ActionID and the references it acts on.</summary>
    TypedValue ControlPanelActions(TypedValue owner, Func<string, TypedValue> held)
    {
        if (Records.Uid(owner) is not { } uid || !int.TryParse(held("ActionsSection")?.AsString(), out var section))
            return null;
        var offered = Records.Actions.OrderBy(a => a.Key)
            .Select(a => (Id: a.Key, Action: a.Value(uid, held)))
            .Where(a => a.Action != null && section is 0 or 1
                && ItemsOf(a.Action).Any(item => HoldsConversation(item["ActionData"]?.Get() as Record)) == (section == 0));
        return Records.List(offered.Select(a => Records.Value(Records.Make(("ActionID", Records.Value(a.Id)),
            ("ActionDataReferences", Records.List([Records.Person(uid)]))))));
    }

    /// <summary>The item records of an action.</summary>
    static IEnumerable<Record> ItemsOf(Record action) =>
        (action["Items"]?.Get() as Il2CppGeneric.List<TypedValue>)?.Select(v => v.Get() as Record).Where(r => r != null) ?? [];
}
