// A stand-in for the game's plug-in interop: the events between the plug-in and the game, and the context
// action module that carries out an action (a scout, a shortlist add) by sending its event to the game. The
// interop subsystem hands every event to the game's own handling, which the stand-in game plugs in (its scout
// and shortlist flows).
using System.Runtime.CompilerServices;
using SI.Core;

namespace SI.Interop
{
    public class GameInteropSubsystem : Il2CppSystem.Object
    {
        /// <summary>The game's handling of an event sent to it; the stand-in game sets it.</summary>
        public Action<uint, InteropReference, TypedValue> OnEvent { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendEvent(uint id, InteropReference target, TypedValue data) => OnEvent?.Invoke(id, target, data);
    }
}

namespace FM.Game
{
    /// <summary>The number of a context action, such as the scout or the shortlist action.</summary>
    public enum ActionID : uint
    {
    }
}

namespace FM.GamePlugin
{
    using FM.Game;
    using SI.Interop;

    /// <summary>An event the game sends to the plug-ins, posted through the event subsystem.</summary>
    public class EventFromPlugin : EventBase<EventFromPlugin>
    {
        public uint ID;
        public TypedValue Value;
    }

    public static class PluginContextActionsModule
    {
        /// <summary>
        /// Carries out an action's row: its event goes to the action's handler with the row's action data, then
        /// <paramref name="onHandled"/> runs.
        /// </summary>
        public static void HandleActionEvent(ActionID action, uint eventId, InteropReference handler, TypedValue actionData,
            bool fromQuickAction, Il2CppSystem.Object source, Il2CppSystem.Action onHandled)
        {
            GameSubsystems.Get<GameInteropSubsystem>()?.SendEvent(eventId, handler, actionData);
            onHandled?.Invoke();
        }
    }
}
