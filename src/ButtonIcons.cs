using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

/// <summary>
/// The small marks on the buttons and in the windows, drawn from plain elements in the size and colour asked:
/// filled boxes, boxes that keep only two of their borders, and both of them turned. None of them takes the
/// pointer, so a click on a mark is a click on what holds it.
/// </summary>
internal static class ButtonIcons
{
    /// <summary>A speech bubble: a rounded body with a turned square for its tail.</summary>
    public static VisualElement Talk(float size, Color color)
    {
        var icon = Holder(size, size);
        var body = Part(0, size * 0.08f, size, size * 0.66f, color);
        Round(body, size * 0.2f);
        icon.Add(body);
        icon.Add(Turned(Part(size * 0.2f, size * 0.56f, size * 0.3f, size * 0.3f, color), 45));
        return icon;
    }

    /// <summary>A tick: a tall box with only its right and bottom borders, turned so the long side rises to
    /// the right.</summary>
    public static VisualElement Check(float size, Color color)
    {
        var icon = Holder(size, size);
        float stroke = Mathf.Max(1.5f, size / 6), width = size * 0.32f, height = size * 0.62f;
        icon.Add(Turned(Edged(size * 0.5f - width / 2, size * 0.42f - height / 2, width, height, color, stroke,
            right: true, bottom: true), 45));
        return icon;
    }

    /// <summary>The close mark of a window's corner button.</summary>
    public static VisualElement Cross(Color color) => Crossed(11, color);

    /// <summary>The cross beside a line of text: a failure or a talk not done.</summary>
    public static VisualElement SmallCross(Color color) => Crossed(8, color);

    /// <summary>An arrow up: a stem under a turned corner.</summary>
    public static VisualElement ArrowUp(Color color)
    {
        var icon = Holder(10, 12);
        icon.Add(Part(4, 3.5f, 2, 8, color));
        icon.Add(Turned(Edged(2, 2, 6, 6, color, 2, top: true, left: true), 45));
        return icon;
    }

    /// <summary>An arrow down: a turned corner under a stem.</summary>
    public static VisualElement ArrowDown(Color color)
    {
        var icon = Holder(10, 12);
        icon.Add(Part(4, 0.5f, 2, 8, color));
        icon.Add(Turned(Edged(2, 4, 6, 6, color, 2, right: true, bottom: true), 45));
        return icon;
    }

    /// <summary>The step between two crumbs: a corner pointing right.</summary>
    public static VisualElement Chevron(Color color)
    {
        var icon = Holder(7, 10);
        icon.Add(Turned(Edged(0, 2.5f, 5, 5, color, 1.5f, top: true, right: true), 45));
        return icon;
    }

    /// <summary>The mark of a closed dropdown: a corner pointing down.</summary>
    public static VisualElement ChevronDown(Color color)
    {
        var icon = Holder(10, 8);
        icon.Add(Turned(Edged(2.5f, 0.5f, 5, 5, color, 1.5f, right: true, bottom: true), 45));
        return icon;
    }

    /// <summary>The mark after a confirming button's text: two corners pointing right.</summary>
    public static VisualElement DoubleChevron(Color color)
    {
        var icon = Holder(12, 10);
        icon.Add(Turned(Edged(0, 2.5f, 5, 5, color, 1.5f, top: true, right: true), 45));
        icon.Add(Turned(Edged(5, 2.5f, 5, 5, color, 1.5f, top: true, right: true), 45));
        return icon;
    }

    /// <summary>A filled square standing on its corner; its points reach the holder's edges.</summary>
    public static VisualElement Diamond(float size, Color color)
    {
        var icon = Holder(size, size);
        var side = size * 0.7f;
        icon.Add(Turned(Part((size - side) / 2, (size - side) / 2, side, side, color), 45));
        return icon;
    }

    /// <summary>An eight-pointed star: two filled squares, one of them turned.</summary>
    public static VisualElement Star(float size, Color color)
    {
        var icon = Holder(size, size);
        var side = size * 0.64f;
        icon.Add(Part((size - side) / 2, (size - side) / 2, side, side, color));
        icon.Add(Turned(Part((size - side) / 2, (size - side) / 2, side, side, color), 45));
        return icon;
    }

    /// <summary>Not equal: two bars crossed by a slanted one.</summary>
    public static VisualElement NotEqual(Color color)
    {
        var icon = Holder(10, 10);
        icon.Add(Part(0.5f, 2.5f, 9, 1.5f, color));
        icon.Add(Part(0.5f, 6, 9, 1.5f, color));
        icon.Add(Turned(Part(4.25f, 0, 1.5f, 10, color), 30));
        return icon;
    }

    /// <summary>Two bars across each other, as long as the holder's diagonal allows.</summary>
    private static VisualElement Crossed(float size, Color color)
    {
        var icon = Holder(size, size);
        float stroke = 1.5f, length = size * 1.2f;
        foreach (var degrees in new[] { 45f, -45f })
            icon.Add(Turned(Part((size - length) / 2, (size - stroke) / 2, length, stroke, color), degrees));
        return icon;
    }

    /// <summary>The mark's own box: a fixed size that a row never squeezes, and its parts laid inside it.</summary>
    private static VisualElement Holder(float width, float height) => new()
    {
        pickingMode = PickingMode.Ignore,
        style = { width = width, height = height, flexShrink = 0 },
    };

    /// <summary>A filled box at a place of the holder.</summary>
    private static VisualElement Part(float x, float y, float width, float height, Color fill)
    {
        var part = Box(x, y, width, height);
        part.style.backgroundColor = fill;
        return part;
    }

    /// <summary>An empty box that draws only the borders asked for, in the colour and width given.</summary>
    private static VisualElement Edged(float x, float y, float width, float height, Color color, float stroke,
        bool top = false, bool right = false, bool bottom = false, bool left = false)
    {
        var part = Box(x, y, width, height);
        if (top) { part.style.borderTopWidth = stroke; part.style.borderTopColor = color; }
        if (right) { part.style.borderRightWidth = stroke; part.style.borderRightColor = color; }
        if (bottom) { part.style.borderBottomWidth = stroke; part.style.borderBottomColor = color; }
        if (left) { part.style.borderLeftWidth = stroke; part.style.borderLeftColor = color; }
        return part;
    }

    private static VisualElement Box(float x, float y, float width, float height) => new()
    {
        pickingMode = PickingMode.Ignore,
        style = { position = Position.Absolute, left = x, top = y, width = width, height = height },
    };

    /// <summary>Turns a part clockwise about its own centre.</summary>
    private static VisualElement Turned(VisualElement part, float degrees)
    {
        part.style.rotate = new StyleRotate(new Rotate(new Angle(degrees, AngleUnit.Degree)));
        return part;
    }

    private static void Round(VisualElement element, float radius)
    {
        element.style.borderTopLeftRadius = radius;
        element.style.borderTopRightRadius = radius;
        element.style.borderBottomLeftRadius = radius;
        element.style.borderBottomRightRadius = radius;
    }
}
