// A stand-in for the engine's UI events: the event types the plug-in handles, the native callback delegate, the
// dispatch (down from the root to the target for TrickleDown callbacks, then back up for the others) and the
// start's pointer, PointerInput, which moves over and clicks elements as a user would.
using UnityEngine.InputSystem;

namespace UnityEngine.UIElements;

public enum TrickleDown { NoTrickleDown, TrickleDown }

/// <summary>The native delegate a callback is registered as.</summary>
public sealed class EventCallback<TEventType> : Il2CppSystem.MulticastDelegate
{
    public EventCallback(System.Delegate target) : base(target) { }

    public void Invoke(TEventType evt)
    {
        if (Target is Action<TEventType> call) call(evt);
        else Target?.DynamicInvoke(evt);
    }
}

public abstract class EventBase : Il2CppSystem.Object
{
    internal bool stopped;

    /// <summary>The event goes to no further element; the callbacks of the current one still run.</summary>
    public void StopPropagation() => stopped = true;

    /// <summary>Whether the event travels through the target's ancestors, or goes to the target alone.</summary>
    internal virtual bool Propagates => true;
}

/// <summary>An event of the pointer; the button is 0 for the left one.</summary>
public abstract class PointerEventBase : EventBase
{
    public int button { get; }
}

public sealed class PointerDownEvent : PointerEventBase { }

public sealed class PointerUpEvent : PointerEventBase { }

public sealed class ClickEvent : PointerEventBase { }

public sealed class PointerEnterEvent : PointerEventBase
{
    internal override bool Propagates => false;
}

public sealed class PointerLeaveEvent : PointerEventBase
{
    internal override bool Propagates => false;
}

public sealed class GeometryChangedEvent : EventBase
{
    internal override bool Propagates => false;
}

public sealed class AttachToPanelEvent : EventBase
{
    internal override bool Propagates => false;
}

static class Dispatch
{
    /// <summary>Sends an event to its target: TrickleDown callbacks from the root down, the target's own, then the
    /// others from the parent up, until a callback stops it. A disabled element takes no pointer event.</summary>
    internal static void Send(VisualElement target, EventBase e)
    {
        var path = new List<VisualElement>();
        if (e.Propagates)
            for (var up = target.parent; up != null; up = up.parent) path.Add(up);
        for (var i = path.Count - 1; i >= 0 && !e.stopped; i--) Call(path[i], e, TrickleDown.TrickleDown);
        if (e.stopped) return;
        Call(target, e, TrickleDown.TrickleDown);
        Call(target, e, TrickleDown.NoTrickleDown);
        for (var i = 0; i < path.Count && !e.stopped; i++) Call(path[i], e, TrickleDown.NoTrickleDown);
    }

    static void Call(VisualElement element, EventBase e, TrickleDown phase)
    {
        if (e is PointerEventBase && !element.enabledInHierarchy) return;
        foreach (var (type, at, _, call) in element.callbacks.ToList())
            if (type == e.GetType() && at == phase) call(e);
    }
}

/// <summary>The start's pointer. An element given is reached where a user would: at itself when it takes the
/// pointer, else at the nearest ancestor that does.</summary>
public static class PointerInput
{
    static List<VisualElement> over = new();

    /// <summary>Moves the pointer onto an element: PointerLeaveEvent to each element it leaves, innermost first,
    /// then PointerEnterEvent to each it enters, outermost first.</summary>
    public static void Hover(VisualElement element)
    {
        var now = new List<VisualElement>();
        for (var up = Pick(element); up != null; up = up.parent) now.Insert(0, up);
        foreach (var left in Enumerable.Reverse(over).Where(e => !now.Contains(e) && e.panel != null).ToList())
            Dispatch.Send(left, new PointerLeaveEvent());
        foreach (var entered in now.Where(e => !over.Contains(e)).ToList())
            Dispatch.Send(entered, new PointerEnterEvent());
        over = now;
    }

    /// <summary>A left click on an element: the pointer moves onto it, then PointerDownEvent, PointerUpEvent and
    /// ClickEvent go to it, and the mouse's left button goes down and up in the next frame.</summary>
    public static void Click(VisualElement element)
    {
        Hover(element);
        var target = Pick(element);
        Dispatch.Send(target, new PointerDownEvent());
        Dispatch.Send(target, new PointerUpEvent());
        Dispatch.Send(target, new ClickEvent());
        Mouse.current.leftButton.Press();
        Mouse.current.leftButton.Release();
    }

    static VisualElement Pick(VisualElement element)
    {
        for (var up = element; up != null; up = up.parent)
            if (up.pickingMode == PickingMode.Position) return up;
        return element;
    }
}
