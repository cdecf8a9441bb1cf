// A stand-in for the engine's UI toolkit: a tree of elements with names, classes, inline style, text, images,
// templates and documents. An element is on a panel while its tree's root is the root of a document (a
// UIDocument). Styles, layout and events are in the files beside this one.
namespace UnityEngine.UIElements;

public enum PickingMode { Position, Ignore }

public class VisualElement : Il2CppSystem.Object
{
    public enum MeasureMode { Undefined }

    internal readonly List<VisualElement> children = new();
    readonly List<string> classes = new();
    bool enabledSelf = true;

    /// <summary>The rect the last layout gave, relative to the parent; not a number until the first.</summary>
    internal Rect rect = new(0, 0, float.NaN, float.NaN);

    /// <summary>The rect the last GeometryChangedEvent told of.</summary>
    internal Rect told = new(float.NaN, float.NaN, float.NaN, float.NaN);

    public VisualElement()
    {
        style = new InlineStyle();
        resolvedStyle = new ResolvedStyle(this);
    }

    public string name { get; set; }

    public string tooltip { get; set; }

    public PickingMode pickingMode { get; set; }

    public InlineStyle style { get; }

    public ResolvedStyle resolvedStyle { get; }

    public IPanel panel { get; private set; }

    public VisualElement parent { get; private set; }

    public Hierarchy hierarchy => new(this);

    public Rect layout => rect;

    /// <summary>The layout rect in the panel's space.</summary>
    public Rect worldBound
    {
        get
        {
            if (parent == null) return rect;
            var outer = parent.worldBound;
            return new(outer.x + rect.x, outer.y + rect.y, rect.width, rect.height);
        }
    }

    internal bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

    public void SetEnabled(bool value) => enabledSelf = value;

    public void Add(VisualElement child) => Insert(children.Count, child);

    /// <summary>Puts a child at an index, taking it from where it was first; it joins this element's panel.</summary>
    public void Insert(int index, VisualElement child)
    {
        child.RemoveFromHierarchy();
        children.Insert(Math.Min(index, children.Count), child);
        child.parent = this;
        Layout.version++;
        child.SetPanel(panel);
    }

    public void RemoveFromHierarchy()
    {
        if (parent == null) return;
        parent.children.Remove(this);
        parent = null;
        Layout.version++;
        SetPanel(null);
    }

    public void Clear()
    {
        foreach (var child in children.ToList()) child.RemoveFromHierarchy();
    }

    public void AddToClassList(string className)
    {
        if (!classes.Contains(className)) classes.Add(className);
    }

    public void ClearClassList() => classes.Clear();

    /// <summary>A copy of the class names, in the order they were added.</summary>
    public Il2CppSystem.Collections.Generic.List<string> GetClasses() => new(classes);

    /// <summary>The first element of this tree, this one included, with the name and the class given (either may
    /// be null), depth first.</summary>
    public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

    public T Q<T>(string name = null, string className = null) where T : VisualElement
    {
        if (this is T match && (name == null || this.name == name) && (className == null || classes.Contains(className)))
            return match;
        foreach (var child in children)
            if (child.Q<T>(name, className) is { } found) return found;
        return null;
    }

    /// <summary>Moves this tree onto a panel, or off one with null; each element that joins a panel is sent an
    /// AttachToPanelEvent.</summary>
    internal void SetPanel(IPanel to)
    {
        if (panel == to) return;
        panel = to;
        Layout.version++;
        if (to != null) Dispatch.Send(this, new AttachToPanelEvent());
        foreach (var child in children.ToList()) child.SetPanel(to);
    }

    internal readonly List<(System.Type Type, TrickleDown Phase, object Callback, Action<EventBase> Call)> callbacks = new();

    public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
        where TEventType : EventBase =>
        callbacks.Add((typeof(TEventType), useTrickleDown, callback, e => callback.Invoke((TEventType)e)));

    /// <summary>The same with a managed delegate, which the stand-in takes as it is.</summary>
    public void RegisterCallback<TEventType>(Action<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
        where TEventType : EventBase =>
        callbacks.Add((typeof(TEventType), useTrickleDown, callback, e => callback((TEventType)e)));

    public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
        where TEventType : EventBase =>
        callbacks.RemoveAll(c => c.Callback == (object)callback && c.Phase == useTrickleDown);

    /// <summary>The element's own view of its children, as the engine gives it.</summary>
    public readonly struct Hierarchy
    {
        readonly VisualElement owner;

        internal Hierarchy(VisualElement owner) => this.owner = owner;

        public VisualElement parent => owner.parent;

        public int childCount => owner.children.Count;

        public VisualElement ElementAt(int index) => owner.children[index];

        public int IndexOf(VisualElement element) => owner.children.IndexOf(element);

        public void Add(VisualElement child) => owner.Add(child);

        public void Insert(int index, VisualElement child) => owner.Insert(index, child);
    }
}

public interface IPanel
{
    VisualElement visualTree { get; }
}

/// <summary>An element that shows a text.</summary>
public class TextElement : VisualElement
{
    string shown = "";

    public string text
    {
        get => shown;
        set
        {
            shown = value;
            Layout.version++;
        }
    }

    /// <summary>The size a text takes in this element's font size, on one line; the widths and heights given are
    /// not needed for that.</summary>
    public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
    {
        var size = resolvedStyle.fontSize;
        return new((textToMeasure ?? "").Length * size * Layout.CharWidth, size * Layout.LineHeight);
    }
}

public class Label : TextElement
{
    public Label(string text) => this.text = text;
}

/// <summary>A button: a click on it, or on anything inside it, calls <see cref="clicked"/> while it is enabled.</summary>
public class Button : TextElement
{
    public Il2CppSystem.Action clicked;

    public Button() => RegisterCallback<ClickEvent>(_ => clicked?.Invoke());
}

public class Image : VisualElement
{
    public Texture image { get; set; }

    public Sprite sprite { get; set; }

    public ScaleMode scaleMode { get; set; }
}

/// <summary>The root of a copy of a template, or a place for a nested template still to be filled.</summary>
public class TemplateContainer : VisualElement
{
    public TemplateContainer(string templateId) => this.templateId = templateId;

    public string templateId { get; }

    public VisualTreeAsset templateSource { get; internal set; }
}

/// <summary>A template (the markup of a part of the UI). The stand-in's game builds its templates from a function
/// that adds the markup's elements to the element it is given.</summary>
public class VisualTreeAsset : Object
{
    readonly Action<VisualElement> build;

    public VisualTreeAsset(string name, Action<VisualElement> build)
    {
        this.name = name;
        this.build = build;
    }

    /// <summary>The templates this one uses, each by the alias its markup gives it.</summary>
    public Il2CppSystem.Collections.Generic.List<UsingEntry> m_Usings { get; } = new();

    public void CloneTree(VisualElement target) => build(target);

    public TemplateContainer Instantiate()
    {
        var container = new TemplateContainer(name) { templateSource = this };
        CloneTree(container);
        return container;
    }

    /// <summary>The template used under an alias, or null when it is not resolved.</summary>
    public VisualTreeAsset ResolveTemplate(string alias) => m_Usings.FirstOrDefault(u => u.alias == alias)?.asset;

    public sealed class UsingEntry(string alias, VisualTreeAsset asset)
    {
        public readonly string alias = alias;
        public readonly VisualTreeAsset asset = asset;
    }
}

/// <summary>A document: its root is on its own panel, the size of the screen. The start makes one with
/// <c>new GameObject(name).AddComponent&lt;UIDocument&gt;()</c>.</summary>
public class UIDocument : MonoBehaviour
{
    /// <summary>The screen's size in pixels.</summary>
    public static readonly Vector2 ScreenSize = new(1920, 1080);

    public UIDocument()
    {
        rootVisualElement = new VisualElement();
        rootVisualElement.SetPanel(new Panel(rootVisualElement));
    }

    public VisualElement rootVisualElement { get; }

    static int laidOut = -1;

    /// <summary>The engine's panel step for the start, once a frame after the components' Update: when a tree, a
    /// text or a style has changed, lays out each document and sends a GeometryChangedEvent to every element
    /// whose rect changed, again until the callbacks change nothing more (at most eight rounds).</summary>
    public static void UpdatePanels()
    {
        for (var round = 0; round < 8 && laidOut != Layout.version; round++)
        {
            laidOut = Layout.version;
            var changed = new List<VisualElement>();
            foreach (var document in live.OfType<UIDocument>())
            {
                Layout.Place(document.rootVisualElement, new Rect(0, 0, ScreenSize.x, ScreenSize.y));
                Layout.Changed(document.rootVisualElement, changed);
            }
            foreach (var element in changed)
            {
                element.told = element.rect;
                if (element.panel != null) Dispatch.Send(element, new GeometryChangedEvent());
            }
        }
    }

    sealed class Panel(VisualElement root) : IPanel
    {
        public VisualElement visualTree => root;
    }
}

/// <summary>Something that handles an element's events on its behalf.</summary>
public abstract class Manipulator : Il2CppSystem.Object
{
    VisualElement on;

    public VisualElement target
    {
        get => on;
        set
        {
            if (on != null) UnregisterCallbacksFromTarget();
            on = value;
            if (on != null) RegisterCallbacksOnTarget();
        }
    }

    protected abstract void RegisterCallbacksOnTarget();

    protected abstract void UnregisterCallbacksFromTarget();
}
