// A stand-in for the game's UI side: its singletons and its panel manager, which opens panels (screens, the
// player profile) and tells its listeners when a panel is ready, closes, or is on top again. The stand-in game
// opens and closes panels through it when its screens change.
using System.Runtime.CompilerServices;
using UnityEngine.AddressableAssets;

namespace SI.Core;

/// <summary>The one instance of a type that the game creates itself; the stand-in game sets it.</summary>
public static class ManualSingleton<T> where T : class
{
    public static T Instance { get; set; }

    public static bool Exists() => Instance != null;
}

/// <summary>A panel of the game, known by its asset's name.</summary>
public class PanelID : UnityEngine.Object
{
}

/// <summary>How an open panel takes a new parameter; only the game's default is modelled.</summary>
public enum RebindMethod
{
    Default,
}

/// <summary>One open panel: which it is, its instance number and the parameter it was opened with.</summary>
public class Panel : Il2CppSystem.Object
{
    public class TransitionCompleteCallback : Il2CppSystem.MulticastDelegate
    {
        public TransitionCompleteCallback(System.Delegate target) : base(target) { }

        public void Invoke(Panel panel) => Target?.DynamicInvoke(panel);
    }

    public Panel(PanelID id, uint instance, string parameterName, TypedValue parameter)
    {
        ID = id;
        Instance = instance;
        ParameterName = parameterName;
        Parameter = parameter;
    }

    public PanelID ID { get; }

    public uint Instance { get; }

    public string ParameterName { get; }

    public TypedValue Parameter { get; }
}

public class PanelManager : Il2CppSystem.Object
{
    public class PanelReadyDelegate : Il2CppSystem.MulticastDelegate
    {
        public PanelReadyDelegate(System.Delegate target) : base(target) { }

        public void Invoke(Panel panel) => Target?.DynamicInvoke(panel);

        public static implicit operator PanelReadyDelegate(System.Action<Panel> action) => action == null ? null : new(action);

        public static PanelReadyDelegate operator +(PanelReadyDelegate a, PanelReadyDelegate b) => Combine(a, b);
    }

    public class PanelClosedDelegate : Il2CppSystem.MulticastDelegate
    {
        public PanelClosedDelegate(System.Delegate target) : base(target) { }

        public void Invoke(PanelID id, uint instance) => Target?.DynamicInvoke(id, instance);

        public static implicit operator PanelClosedDelegate(System.Action<PanelID, uint> action) => action == null ? null : new(action);

        public static PanelClosedDelegate operator +(PanelClosedDelegate a, PanelClosedDelegate b) => Combine(a, b);
    }

    public class NewHighestPanelAfterClosingDelegate : Il2CppSystem.MulticastDelegate
    {
        public NewHighestPanelAfterClosingDelegate(System.Delegate target) : base(target) { }

        public void Invoke(Panel panel) => Target?.DynamicInvoke(panel);

        public static implicit operator NewHighestPanelAfterClosingDelegate(System.Action<Panel> action) => action == null ? null : new(action);

        public static NewHighestPanelAfterClosingDelegate operator +(NewHighestPanelAfterClosingDelegate a, NewHighestPanelAfterClosingDelegate b) => Combine(a, b);
    }

    uint instances;

    // The panel events are properties, as the interop layer gives a native event's delegate field.
    public PanelReadyDelegate OnPanelReady { get; set; }

    public PanelClosedDelegate OnPanelClosed { get; set; }

    public NewHighestPanelAfterClosingDelegate OnNewHighestPanelAfterClosing { get; set; }

    /// <summary>The panels loaded so far; opening one by its address loads it.</summary>
    public Il2CppSystem.Collections.Generic.List<PanelID> Panels { get; } = new();

    /// <summary>The panels that can be loaded, by their asset address; the stand-in game fills it.</summary>
    public Dictionary<string, PanelID> Addresses { get; } = new();

    /// <summary>The open panels, the highest last.</summary>
    public List<Panel> Stack { get; } = new();

    /// <summary>Opens a panel on top of the others with its parameter and tells the listeners it is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(PanelID id, string parameterName, TypedValue parameter, Panel.TransitionCompleteCallback onComplete, string context, RebindMethod rebind)
    {
        if (id == null)
            return;
        if (!Panels.Contains(id))
            Panels.Add(id);
        var panel = new Panel(id, ++instances, parameterName, parameter);
        Stack.Add(panel);
        OnPanelReady?.Invoke(panel);
        onComplete?.Invoke(panel);
    }

    /// <summary>Loads the panel at an address and opens it; an address nothing is stored at opens nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(AssetReferenceT<PanelID> reference, string parameterName, TypedValue parameter, Panel.TransitionCompleteCallback onComplete, string context, RebindMethod rebind)
    {
        if (reference != null && Addresses.TryGetValue(reference.AssetGUID, out var id))
            Open(id, parameterName, parameter, onComplete, context, rebind);
    }

    /// <summary>Closes the highest panel and tells the listeners, then names the panel now on top.</summary>
    public void Close()
    {
        if (Stack.Count == 0)
            return;
        var panel = Stack[^1];
        Stack.RemoveAt(Stack.Count - 1);
        OnPanelClosed?.Invoke(panel.ID, panel.Instance);
        if (Stack.Count > 0)
            OnNewHighestPanelAfterClosing?.Invoke(Stack[^1]);
    }
}
