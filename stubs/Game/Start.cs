// The stand-in game's start: it loads the world, sets up the game's subsystems, does the loader's part (the plug-in
// gets its settings and log, Load runs) and then runs frames on a simulated clock, 60 a second, reading commands one
// a line and echoing each. A frame is the bindings' frame, every component's Update, then the panels' layout.
using System.Text;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using SI.Interop;
using SI.Translation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace StandInGame;

public sealed partial class Session
{
    public const float FrameSeconds = 1f / 60;

    /// <summary>The plug-in's window, shown by `dump` alone while it is open.</summary>
    const string PluginWindow = "easytalk-window";

    readonly BindingSubsystem data = new();
    readonly StringBuilder said = new();
    readonly Dictionary<string, Func<string, string>> commands;
    bool quit;

    /// <summary>The game started in this process; there is one, as the engine and the plug-in keep statics.</summary>
    static Session started;

    Session(World world)
    {
        World = world;
        Application.productName = world.Product;
        TranslationManager.CurrentLanguage = world.Language;
        GameSubsystems.Add(data);
        GameSubsystems.Add(new EventSubsystem());
        GameSubsystems.Add(new GameInteropSubsystem());
        ManualSingleton<PanelManager>.Instance = new PanelManager();
        Records = new Records(world, data);
        Screens = new Screens(world, Records, data);
        ManualSingleton<PanelManager>.Instance.OnPanelReady += new PanelManager.PanelReadyDelegate(new Action<Panel>(Opened));
        commands = new()
        {
            ["screen"] = Screen, ["wait"] = Wait, ["click"] = Click, ["hover"] = Hover, ["key"] = Key, ["dump"] = _ => Dump(),
            ["quit"] = _ => { quit = true; return ""; },
        };
        AddCommands();
        Loader.LoadPlugins();
        Frame();
    }

    public World World { get; }

    public Records Records { get; }

    public Screens Screens { get; }

    /// <summary>Starts the game with a world file (by default the one beside the program), or gives the one
    /// already started.</summary>
    public static Session Start(string worldFile = null) =>
        started ??= new Session(World.Load(worldFile ?? Path.Combine(AppContext.BaseDirectory, "world.json")));

    public static int Main(string[] args)
    {
        var game = Start(args.FirstOrDefault());
        game.Run(Console.In, Console.Out);
        return 0;
    }

    /// <summary>Reads commands until `quit` or the end of the input; blank lines and lines starting with # are
    /// skipped.</summary>
    public void Run(TextReader input, TextWriter output)
    {
        for (var line = input.ReadLine(); line != null && !quit; line = input.ReadLine())
        {
            if (line.Trim() is "" or ['#', ..])
                continue;
            output.WriteLine("> " + line.Trim());
            output.Write(Do(line));
            output.Flush();
        }
    }

    /// <summary>Carries out one command, then runs a frame so that what it did lands; gives what it prints.</summary>
    public string Do(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        var answer = parts.Length == 0 ? ""
            : commands.TryGetValue(parts[0].ToLowerInvariant(), out var command) ? command(rest)
            : $"unknown command {parts[0]}; the commands: {string.Join(", ", commands.Keys)}\n";
        Frame();
        answer += said;
        said.Clear();
        return answer;
    }

    /// <summary>Tells what the game did, after the output of the command that led to it.</summary>
    public void Say(string line) => said.AppendLine(line);

    /// <summary>Tells of a panel opened other than a screen's, such as the player profile.</summary>
    void Opened(Panel panel)
    {
        if (Screens.Panels.ContainsValue(panel.ID.name))
            return;
        var person = Records.Uid(panel.Parameter) is { } uid && Records.People.TryGetValue(uid, out var found) ? found["Name"]?.AsString() : null;
        Say($"[game] panel {panel.ID.name} opens{(person == null ? "" : " for " + person)}");
    }

    /// <summary>One frame of the game.</summary>
    public void Frame()
    {
        Time.Advance(FrameSeconds);
        data.Frame();
        MonoBehaviour.UpdateAll();
        UIDocument.UpdatePanels();
    }

    string Screen(string name)
    {
        if (!Screens.Panels.ContainsKey(name))
            return $"screens: {string.Join(", ", Screens.Panels.Keys)}\n";
        Screens.Show(name);
        return "";
    }

    string Wait(string seconds)
    {
        if (!float.TryParse(seconds, System.Globalization.CultureInfo.InvariantCulture, out var wait) || wait < 0)
            return "wait SECONDS\n";
        for (var frames = (int)Math.Round(wait / FrameSeconds) - 1; frames > 0; frames--)
            Frame();
        return "";
    }

    string Click(string what) => Pointer(what, PointerInput.Click);

    string Hover(string what) => Pointer(what, PointerInput.Hover);

    string Pointer(string what, Action<VisualElement> act)
    {
        if (Find(what) is not { } element)
            return $"nothing shown is {what}\n";
        act(element);
        return "";
    }

    string Key(string key)
    {
        if (!key.Equals("escape", StringComparison.OrdinalIgnoreCase))
            return "keys: escape\n";
        Keyboard.current.escapeKey.Press();
        Keyboard.current.escapeKey.Release();
        return "";
    }

    /// <summary>The roots of the documents.</summary>
    static IEnumerable<VisualElement> Roots() =>
        UnityEngine.Object.FindObjectsByType(Il2CppType.Of<UIDocument>(), FindObjectsSortMode.None)
            .Select(o => ((UIDocument)o).rootVisualElement);

    /// <summary>The shown elements of the documents, depth first, the plug-in's window first, as it is on
    /// top.</summary>
    static IEnumerable<VisualElement> ShownElements()
    {
        var all = Roots().SelectMany(r => Tree(r, false)).Select(e => e.Element).ToList();
        return all.Where(InWindow).Concat(all.Where(e => !InWindow(e)));
    }

    static bool InWindow(VisualElement element)
    {
        for (var up = element; up != null; up = up.parent)
            if (up.name == PluginWindow)
                return true;
        return false;
    }

    /// <summary>An element by "#name" or ".class", else by its text, else by its tooltip, else by a part of its
    /// text; "N:what" is the n-th such element, and "&lt;what" or "&gt;what" the element just before or after it (a
    /// switch beside its label), or beside its nearest ancestor that has one there.</summary>
    static VisualElement Find(string what)
    {
        if (what.Length > 1 && what[0] is '<' or '>')
            return Beside(Find(what[1..]), what[0] == '<' ? -1 : 1);
        var skip = 0;
        if (what.IndexOf(':') is > 0 and var colon && int.TryParse(what[..colon], out var nth) && nth > 0)
            (skip, what) = (nth - 1, what[(colon + 1)..]);
        var shown = ShownElements().ToList();
        VisualElement Nth(Func<VisualElement, bool> match) => shown.Where(match).Skip(skip).FirstOrDefault();
        if (what.StartsWith('#'))
            return Nth(e => e.name == what[1..]);
        if (what.StartsWith('.'))
            return Nth(e => e.GetClasses().Contains(what[1..]));
        static string TextOf(VisualElement e) => (e as TextElement)?.text?.Trim() ?? "";
        return Nth(e => TextOf(e).Equals(what, StringComparison.OrdinalIgnoreCase))
            ?? Nth(e => string.Equals(e.tooltip, what, StringComparison.OrdinalIgnoreCase))
            ?? Nth(e => TextOf(e).Contains(what, StringComparison.OrdinalIgnoreCase));
    }

    static VisualElement Beside(VisualElement element, int step)
    {
        for (var up = element; up?.parent != null; up = up.parent)
            if (up.parent.hierarchy.IndexOf(up) + step is var at && at >= 0 && at < up.parent.hierarchy.childCount)
                return up.parent.hierarchy.ElementAt(at);
        return null;
    }

    /// <summary>The shown elements of a tree with their depths; with <paramref name="plain"/> false, elements that
    /// show nothing of their own (no name, class, text or tooltip) are left out and their children take their depth.</summary>
    static IEnumerable<(VisualElement Element, int Depth)> Tree(VisualElement element, bool plain, int depth = 0)
    {
        var style = element.resolvedStyle;
        if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden)
            yield break;
        var own = plain || element.GetType() != typeof(VisualElement) || !string.IsNullOrEmpty(element.name)
            || !string.IsNullOrEmpty(element.tooltip) || element.GetClasses().Count > 0;
        if (own)
            yield return (element, depth);
        for (var i = 0; i < element.hierarchy.childCount; i++)
            foreach (var found in Tree(element.hierarchy.ElementAt(i), plain, own ? depth + 1 : depth))
                yield return found;
    }

    /// <summary>The plug-in's window while it is shown, else every shown root: one element a line, indented by
    /// depth, with its type, #name, .classes, "text", picture and tooltip.</summary>
    string Dump()
    {
        var window = Roots().Select(r => r.Q(PluginWindow)).FirstOrDefault(w => w != null && Tree(w, true).Any());
        var text = new StringBuilder();
        foreach (var root in window != null ? new[] { window } : Roots())
            foreach (var (element, depth) in Tree(root, false))
                text.Append(' ', depth * 2).AppendLine(Describe(element));
        return text.ToString();
    }

    static string Describe(VisualElement element)
    {
        var line = new StringBuilder(element.GetType().Name);
        if (!string.IsNullOrEmpty(element.name))
            line.Append(" #").Append(element.name);
        foreach (var name in element.GetClasses())
            line.Append(" .").Append(name);
        if ((element as TextElement)?.text is { Length: > 0 } text)
            line.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
        if (element is Image { image: { } picture })
            line.Append(" (image: ").Append(picture.name).Append(')');
        if (!string.IsNullOrEmpty(element.tooltip))
            line.Append(" (tooltip: ").Append(element.tooltip).Append(')');
        return line.ToString();
    }

    /// <summary>Adds the commands of the developer console's part.</summary>
    partial void AddCommands();
}
