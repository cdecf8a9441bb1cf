// A stand-in for the game's talk event and its news action module: what the game does when a news item's or a
// talk's action comes in. Each method opens what it names through the panel manager; the stand-in game's flows
// call them in the game's order, so the plug-in's hooks on them see what the game would do.
using System.Runtime.CompilerServices;
using SI.Core;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;

namespace FM.UI;

/// <summary>A reply in a conversation: the action picked, to whom, and what the game needs to carry it out.</summary>
public class SpeakToActionEvent : EventBase<SpeakToActionEvent>
{
    public PersonReference NPC;
    public SpeakToReference SpeakTo;
    public uint Event;
    public uint RejectConfirmationEvent;
    public TypedValue ResponseValue;
    public int ResponseId;
    public uint ActionId;
    public DynamicReference ActionData;
    public DynamicReference ActionProps;
    public int ResponseActionId;
    public Il2CppGeneric.List<TypedValue> ResponseActionDataReferences;
    public int DynamicCardId;
    public bool IsExitButton;
    public bool IsContinueMatchFlowButton;
    public bool LaunchedFromQuickAction;
    public bool LaunchedFromDropdown;
    public bool RequiresConfirmation;
    public bool IsInductionSpeakTo;
    public bool PanelAttached;
    public DynamicReference ConfirmationStrings;
    public DynamicReference OkStrings;
}

public static class NewsActionHandlerModule
{
    /// <summary>A news item's action arrived with its data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnNewsActionReceived(int action, TypedValue data, int card) => OnNewsActionDataReceived(action, data, card);

    /// <summary>The action's data is there: a list is handled item by item, a single value as a list of one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnNewsActionDataReceived(int action, TypedValue data, int card)
    {
        var items = data?.Get()?.TryCast<Il2CppGeneric.List<TypedValue>>();
        if (items == null)
        {
            items = new Il2CppGeneric.List<TypedValue>();
            if (data != null)
                items.Add(data);
        }
        HandleAction(items, action, card);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HandleAction(Il2CppGeneric.List<TypedValue> items, int action, int card) =>
        OpenPanelWithParameters(action, "NewsAction", "items", items, card);

    /// <summary>Opens the action's panel with its items, or its dynamic card when the action names one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OpenPanelWithParameters(int action, string panelName, string parameterName, Il2CppGeneric.List<TypedValue> items, int card)
    {
        var value = TypedValue.Create(items);
        if (card >= 0)
            OpenDynamicCard(value, parameterName, (uint)action, action, card);
        else
            Open(panelName, parameterName, value);
    }

    /// <summary>Opens a dynamic card with its data; <paramref name="identifier"/> is the action's own number.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool OpenDynamicCard(TypedValue data, string parameterName, uint identifier, int action, int card) =>
        Open("DynamicCard" + card, parameterName, data);

    /// <summary>A talk's reply that opens the conversation's window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerSpeakToDialog(SpeakToActionEvent e) => TryOpenSpeakToModalPanel(e?.SpeakTo);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryOpenSpeakToModalPanel(SpeakToReference speakTo)
    {
        if (speakTo == null)
            return false;
        OpenSpeakToModalPanel(speakTo);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OpenSpeakToModalPanel(SpeakToReference speakTo) => Open("SpeakToModal", "speakTo", TypedValue.Create(speakTo));

    // Opens the loaded panel of that name, loading it first when it is not; false without a panel manager.
    static bool Open(string panelName, string parameterName, TypedValue value)
    {
        var manager = ManualSingleton<PanelManager>.Instance;
        if (manager == null)
            return false;
        var id = manager.Panels.FirstOrDefault(p => p?.name == panelName) ?? new PanelID { name = panelName };
        manager.Open(id, parameterName, value, null, null, RebindMethod.Default);
        return true;
    }
}
