using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

// Managed traversal of the UI engine's tree.
internal static class GameUi
{
    // Keep what a scan found for a few seconds but never hand out a dead document:
    // roots are revalidated on every use.
    private static List<VisualElement>? keptRoots;
    /// <summary>
    /// Unscaled time until which keptRoots may be reused, so a paused or slowed game still lets the
    /// cache expire.
    /// </summary>
    private static float rootsUntil;

    public static IEnumerable<VisualElement> Children(VisualElement element)
    {
        var hierarchy = element.hierarchy;
        for (var i = 0; i < hierarchy.childCount; i++) yield return hierarchy.ElementAt(i);
    }

    public static IEnumerable<VisualElement> Descendants(this VisualElement root)
    {
        // Depth-first with an explicit stack, so deep trees cannot overflow the call stack. The
        // root comes first, and siblings come out last child first.
        var stack = new Stack<VisualElement>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var element = stack.Pop();
            yield return element;
            foreach (var child in Children(element)) stack.Push(child);
        }
    }

    public static IEnumerable<VisualElement> Roots()
    {
        // A document whose cast fails or whose root is null is skipped.
        foreach (var document in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<UIDocument>(), FindObjectsSortMode.None))
        {
            var root = document.TryCast<UIDocument>()?.rootVisualElement;
            if (root != null) yield return root;
        }
    }

    public static List<VisualElement> KeptRoots()
    {
        if (keptRoots != null && Time.unscaledTime < rootsUntil)
        {
            // One detached root forces a full rescan before the five seconds are up.
            if (keptRoots.TrueForAll(r => r.panel != null)) return keptRoots;
        }
        keptRoots = new List<VisualElement>(Roots());
        rootsUntil = Time.unscaledTime + 5f;
        return keptRoots;
    }

    public static VisualElement? Find(string? name, string? className = null)
    {
        foreach (var root in KeptRoots())
        {
            var found = root.Q(name, className);
            if (found != null) return found;
        }
        return null;
    }

    public static string? TextOf(this VisualElement element) => element.TryCast<TextElement>()?.text?.Trim();

    public static List<string> Classes(this VisualElement element)
    {
        var result = new List<string>();
        try
        {
            // A failed cast or a throwing call leaves the list empty instead of failing the
            // caller.
            var names = element.GetClasses().TryCast<Il2CppSystem.Collections.Generic.List<string>>();
            if (names != null) for (int c = 0; c < names.Count; c++) result.Add(names[c]);
        }
        catch { }
        return result;
    }

    public static string Describe(VisualElement element)
    {
        var text = new StringBuilder(element.GetIl2CppType().Name);
        if (!string.IsNullOrEmpty(element.name)) text.Append(" #").Append(element.name);
        var classes = Classes(element);
        if (classes.Count > 0) text.Append(" .").Append(string.Join(" .", classes));
        var layout = element.layout;
        text.Append($" [{layout.width:0}x{layout.height:0} at {layout.x:0},{layout.y:0}]");
        var shown = TextOf(element);
        // Text past 30 characters is cut and marked, so a 42-character headline shows 30
        // characters plus "...".
        if (!string.IsNullOrEmpty(shown)) text.Append(" \"").Append(shown.Length > 30 ? shown[..30] + "..." : shown).Append('"');
        return text.ToString();
    }

    // Seen in the wild: a headline left at full opacity on the tile of a dismissed
    // window, overlapping the live one. display + visibility + opacity alone miss that,
    // so also require the element to occupy a painted spot on screen: a genuinely
    // rendered element has a real, non-empty rect somewhere in the game surface.
    public static bool IsShown(this VisualElement? element)
    {
        if (element?.panel == null) return false;
        // Any ancestor that is undisplayed, hidden or below 5% opacity hides the element too.
        for (VisualElement? node = element; node != null; node = node.hierarchy.parent)
        {
            var style = node.resolvedStyle;
            if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden || style.opacity < 0.05f)
                return false;
        }
        var rect = element.worldBound;
        // A NaN width means layout has not run yet, which counts as not shown.
        return !float.IsNaN(rect.width) && rect.width >= 1f && rect.height >= 1f;
    }
}
