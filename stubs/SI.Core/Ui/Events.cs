// A stand-in for the game's event side: its subsystems, the events the UI posts, and the event subsystem that
// hands each sent event to the handlers registered for its type and then to the game's own handling, which the
// stand-in game plugs in (its conversation flow).
namespace SI.Core;

/// <summary>The game's subsystems, each found by its type; the stand-in game adds them at its start.</summary>
public static class GameSubsystems
{
    static readonly Dictionary<Type, object> subsystems = new();

    public static void Add(object subsystem) => subsystems[subsystem.GetType()] = subsystem;

    public static T Get<T>() where T : class => subsystems.GetValueOrDefault(typeof(T)) as T;
}

/// <summary>An event the UI posts.</summary>
public abstract class EventBase : Il2CppSystem.Object
{
    /// <summary>A copy of the event with the same field values.</summary>
    public EventBase Clone() => (EventBase)MemberwiseClone();
}

public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
{
    /// <summary>A fresh event of this type to fill in and send.</summary>
    public static T GetPooled() => new();
}

public class EventSubsystem : Il2CppSystem.Object
{
    /// <summary>The native delegate a handler of events of type <typeparamref name="T"/> is registered as.</summary>
    public class Handler<T> : Il2CppSystem.MulticastDelegate where T : Il2CppSystem.Object
    {
        public Handler(System.Delegate target) : base(target) { }
    }

    readonly Dictionary<Type, List<Il2CppSystem.Delegate>> handlers = new();

    /// <summary>The game's own handling of a sent event, after the registered handlers; the stand-in game sets it.</summary>
    public Action<EventBase> OnSent { get; set; }

    public void Register<T>(Handler<T> handler) where T : Il2CppSystem.Object
    {
        if (!handlers.TryGetValue(typeof(T), out var list))
            handlers[typeof(T)] = list = new();
        list.Add(handler);
    }

    public void SendEvent(EventBase e)
    {
        if (e == null)
            return;
        // A copy of the list, so a handler that registers another does not upset the loop.
        foreach (var handler in handlers.GetValueOrDefault(e.GetType())?.ToList() ?? new())
            handler.DynamicInvoke(e);
        OnSent?.Invoke(e);
    }
}
