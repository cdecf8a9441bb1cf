// A stand-in for the game's UI elements that hold bindings: a binding root binds the texts (and any other bound
// element) under it to the data under its key, a tooltip shows its content while its target is hovered, and the
// expect, remapper and variables elements carry the names the game's markup binds by.
using Il2CppInterop.Runtime;
using SI.Core;
using SI.UI;
using UnityEngine.UIElements;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;

namespace SI.Bindable;

/// <summary>An element that shows the value at its path under the binding root above it.</summary>
public interface IBoundElement
{
    string BindingPath { get; }

    void Show(TypedValue value);
}

/// <summary>A parameter a binding element hands on or expects, by name.</summary>
public class BindingParameter : Il2CppSystem.Object
{
    public string name;
    public bool isOptional;
}

/// <summary>A path in the data that a name is mapped to.</summary>
public class BindingPath : Il2CppSystem.Object
{
    public string Path;
}

public class BindingRoot : VisualElement
{
    readonly List<(Bindings.Key Node, Bindings.ValueChangedCallback Callback, IBoundElement Element)> bound = new();

    /// <summary>The data node the root binds under; 0 while unbound.</summary>
    public Bindings.Key Key { get; private set; } = new(0);

    public Il2CppGeneric.List<BindingParameter> Parameters { get; } = new();

    /// <summary>Binds every bound element under the root to the value at its path under <paramref name="key"/>.</summary>
    public void Bind(ref Bindings.Key key)
    {
        Unbind(false);
        Key = key;
        var data = GameSubsystems.Get<BindingSubsystem>();
        if (data == null)
            return;
        var pending = new Stack<VisualElement>();
        pending.Push(this);
        while (pending.Count > 0)
        {
            var element = pending.Pop();
            for (var i = 0; i < element.hierarchy.childCount; i++)
                pending.Push(element.hierarchy.ElementAt(i));
            if (element is not IBoundElement target || string.IsNullOrEmpty(target.BindingPath))
                continue;
            var callback = (Bindings.ValueChangedCallback)new Action<Bindings.Key, TypedValue>((_, value) => target.Show(value));
            var root = key;
            bound.Add((data.Bind(ref root, target.BindingPath, callback), callback, target));
        }
    }

    /// <summary>Lets go of the bindings; with <paramref name="clear"/> the bound elements are emptied as well.</summary>
    public void Unbind(bool clear)
    {
        var data = GameSubsystems.Get<BindingSubsystem>();
        foreach (var (node, callback, element) in bound)
        {
            var held = node;
            data?.Unbind(ref held, callback);
            if (clear)
                element.Show(null);
        }
        bound.Clear();
        Key = new(0);
    }
}

/// <summary>Marks markup that expects parameters of these names from the root above it.</summary>
public class BindingExpect : VisualElement
{
    public Il2CppGeneric.List<BindingParameter> Parameters { get; } = new();
}

/// <summary>Maps names for the markup under it to paths in the data.</summary>
public class BindingRemapper : VisualElement
{
    public class Mapping : Il2CppSystem.Object
    {
        public string from;
        public BindingPath to;
    }

    public Il2CppGeneric.List<Mapping> Mappings { get; } = new();
}

/// <summary>Names references for the markup under it.</summary>
public class BindingVariables : VisualElement
{
    public class Variable : Il2CppSystem.Object
    {
        public string Name { get; set; }
    }

    public Il2CppGeneric.List<Variable> ReferenceVariables { get; } = new();
}

/// <summary>The game's text element; it can show a bound value.</summary>
public class SIText : TextElement, IBoundElement
{
    public string BindingPath { get; set; }

    public void Show(TypedValue value) => text = value == null || value.IsNull ? "" : value.AsString();
}

/// <summary>The game's dropdown, such as a screen's view picker.</summary>
public class SIDropdown : VisualElement
{
}

/// <summary>Content shown while the pointer is over its target, hidden otherwise.</summary>
public class Tooltip : BindingRoot
{
    /// <summary>Shows and hides the tooltip as the pointer enters and leaves the target.</summary>
    class Hover : Manipulator
    {
        readonly Tooltip tooltip;
        readonly EventCallback<PointerEnterEvent> enter;
        readonly EventCallback<PointerLeaveEvent> leave;

        public Hover(Tooltip tooltip)
        {
            this.tooltip = tooltip;
            enter = DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(new Action<PointerEnterEvent>(_ => tooltip.Shown(true)));
            leave = DelegateSupport.ConvertDelegate<EventCallback<PointerLeaveEvent>>(new Action<PointerLeaveEvent>(_ => tooltip.Shown(false)));
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback(enter);
            target.RegisterCallback(leave);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback(enter);
            target.UnregisterCallback(leave);
            tooltip.Shown(false);
        }
    }

    /// <summary>The game's layer for floating content; the stand-in game sets it when it builds a screen.</summary>
    public static FloatingElement s_floatingElement { get; set; }

    /// <summary>The element the tooltip belongs to.</summary>
    public VisualElement Target { get; set; }

    /// <summary>The hover that shows the tooltip, made once its markup is cloned.</summary>
    public Manipulator m_manipulator;

    public bool IsVisible { get; private set; }

    /// <summary>Called once the markup under the tooltip is cloned: the content hides until hovered.</summary>
    public void OnChildrenCloned()
    {
        m_manipulator ??= new Hover(this) { target = Target };
        Shown(false);
    }

    void Shown(bool visible)
    {
        IsVisible = visible;
        style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
