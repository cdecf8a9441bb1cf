/*
 * Harmony prefixes on the game's interop and news-action methods, each passing its arguments to
 * Probe before the game's own code runs. Interop events go to OnInteropEvent. Every other hook
 * sends OnWindow a label, an optional conversation reference and an optional TypedValue. Only the
 * card hook can stop the original call.
 */
using System.Collections.Generic;
using FM.GamePlugin;
using FM.UI;
using HarmonyLib;
using SI.Bindable;
using SI.Core;
using SI.Interop;

namespace EasyTrainingTalks;

[HarmonyPatch(typeof(GameInteropSubsystem), "SendEvent")]
internal static class InteropEventHook
{
    /// <summary>
    /// Harmony binds __0, __1 and __2 to the patched method's arguments by position, so their order
    /// and types must match the game method's parameters.
    /// </summary>
    private static void Prefix(uint __0, InteropReference __1, TypedValue __2)
    {
        Probe.OnInteropEvent(__0, __1, __2);
    }
}

[HarmonyPatch(typeof(NewsActionHandlerModule), "OpenSpeakToModalPanel")]
internal static class ModalConversationHook
{
    private static void Prefix(SpeakToReference __0)
    {
        Probe.OnWindow("OpenSpeakToModalPanel", __0, null);
    }
}

[HarmonyPatch(typeof(NewsActionHandlerModule), "TryOpenSpeakToModalPanel")]
internal static class TryModalConversationHook
{
    private static void Prefix(SpeakToReference __0)
    {
        Probe.OnWindow("TryOpenSpeakToModalPanel", __0, null);
    }
}

[HarmonyPatch(typeof(NewsActionHandlerModule), "OnNewsActionReceived")]
internal static class NewsActionHook
{
    private static void Prefix(TypedValue __1)
    {
        Probe.OnWindow("OnNewsActionReceived", null, __1);
    }
}

[HarmonyPatch(typeof(NewsActionHandlerModule), "OnNewsActionDataReceived")]
internal static class NewsActionDataHook
{
    private static void Prefix(TypedValue __1)
    {
        Probe.OnWindow("OnNewsActionDataReceived", null, __1);
    }
}

[HarmonyPatch(typeof(NewsActionHandlerModule), "HandleAction")]
internal static class HandleActionHook
{
    private static void Prefix(Il2CppSystem.Collections.Generic.List<TypedValue> __0)
    {
        // The raw list is wrapped in a TypedValue so OnWindow takes one value shape from every
        // hook; a null list is passed on as null instead.
        Probe.OnWindow("HandleAction", null,
            __0 == null ? null : TypedValue.Create<Il2CppSystem.Collections.Generic.List<TypedValue>>(__0));
    }
}

[HarmonyPatch(typeof(NewsActionHandlerModule), "OpenPanelWithParameters")]
internal static class PanelWithParametersHook
{
    private static void Prefix(int __0, Il2CppSystem.Collections.Generic.List<TypedValue> __3, int __4)
    {
        Probe.OnWindow($"OpenPanelWithParameters news action {__0} card {__4}", null,
            __3 == null ? null : TypedValue.Create<Il2CppSystem.Collections.Generic.List<TypedValue>>(__3));
    }
}

// Cards can be kept closed while the probe asks for it.
[HarmonyPatch(typeof(NewsActionHandlerModule), "OpenDynamicCard")]
internal static class DynamicCardHook
{
    /// <summary>
    /// A Harmony prefix that returns false skips the game's method, so while HideCards is set the
    /// card is still reported but never opened.
    /// </summary>
    private static bool Prefix(uint __2, int __3, int __4)
    {
        Probe.OnWindow($"OpenDynamicCard identifier {__2} action {__3} card {__4}{(Probe.HideCards ? " (kept closed)" : "")}", null, null);
        return !Probe.HideCards;
    }
}

[HarmonyPatch(typeof(NewsActionHandlerModule), "TriggerSpeakToDialog")]
internal static class SpeakToDialogHook
{
    private static void Prefix(SpeakToActionEvent __0)
    {
        // The null-conditional lets a null event through without throwing; OnWindow then gets a
        // null reference.
        Probe.OnWindow("TriggerSpeakToDialog", __0?.SpeakTo, null);
    }
}

/// <summary>
/// The six parameter types select one overload of PanelManager.Open; only that overload is patched.
/// </summary>
[HarmonyPatch(typeof(PanelManager), "Open", new[] { typeof(PanelID), typeof(string), typeof(TypedValue), typeof(Panel.TransitionCompleteCallback), typeof(string), typeof(RebindMethod) })]
internal static class PanelOpenHook
{
    private static void Prefix(PanelID __0, string __1, TypedValue __2)
    {
        // A null panel ID leaves an empty name in the label instead of throwing.
        Probe.OnWindow("PanelManager.Open " + __0?.name + " " + __1, null, __2);
    }
}
