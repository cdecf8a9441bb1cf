// A stand-in for the engine's UI styles and layout: an element's inline style, the resolved style taken from it
// (with the inherited properties from its ancestors), and a plain flexbox layout that gives every shown element a
// rect: rows and columns with sizes, margins, padding, borders, grow and shrink, justify and align, wrapping and
// absolute positions. Text is measured at a fixed width per character. No style sheets are applied.
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements;

/// <summary>A style value's state: Null when it is not set, Undefined when it holds a value.</summary>
public enum StyleKeyword { Null, Undefined, Auto }

public enum LengthUnit { Pixel, Percent }

public enum DisplayStyle { Flex, None }

public enum Visibility { Visible, Hidden }

/// <summary>
/// Unity also has ColumnReverse, so the numbers of these members differ from Unity's.
/// </summary>
public enum FlexDirection { Column, Row, RowReverse }

public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }

/// <summary>
/// Unity's Justify also has SpaceAround and SpaceEvenly.
/// </summary>
public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween }

public enum Position { Relative, Absolute }

public enum Overflow { Visible, Hidden }

public enum WhiteSpace { Normal, NoWrap }

/// <summary>
/// Unity's Wrap also has WrapReverse.
/// </summary>
public enum Wrap { NoWrap, Wrap }

public enum TextOverflow { Clip, Ellipsis }

public enum AngleUnit { Degree }

public struct Length(float value, LengthUnit unit = LengthUnit.Pixel)
{
    public float value = value;
    public LengthUnit unit = unit;

    public static implicit operator Length(float value) => new(value);
}

// Nothing is drawn here, so the transforms and the font keep none of the values they are made with.
public struct Angle(float value, AngleUnit unit);

public struct Rotate(Angle angle);

public struct Scale(Vector3 value);

public struct TransformOrigin(Length x, Length y, float z);

public struct FontDefinition;

/// <summary>An image for a background: a texture, a render texture or a sprite.</summary>
public struct Background
{
    public Texture2D texture;
    public RenderTexture renderTexture;
    public Sprite sprite;

    public static Background FromTexture2D(Texture2D texture) => new() { texture = texture };
}

public struct StyleLength
{
    public Length value;
    public StyleKeyword keyword;

    public StyleLength(float value) : this(new Length(value)) { }

    public StyleLength(Length value) { this.value = value; keyword = StyleKeyword.Undefined; }

    public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }

    public static implicit operator StyleLength(float value) => new(value);

    public static implicit operator StyleLength(Length value) => new(value);

    public static implicit operator StyleLength(StyleKeyword keyword) => new(keyword);
}

public struct StyleFloat(float value)
{
    public float value = value;
    public StyleKeyword keyword = StyleKeyword.Undefined;

    public static implicit operator StyleFloat(float value) => new(value);
}

public struct StyleColor(Color value)
{
    public Color value = value;
    public StyleKeyword keyword = StyleKeyword.Undefined;

    public static implicit operator StyleColor(Color value) => new(value);
}

public struct StyleEnum<T>(T value) where T : struct, Enum
{
    public T value = value;
    public StyleKeyword keyword = StyleKeyword.Undefined;

    public static implicit operator StyleEnum<T>(T value) => new(value);
}

/// <summary>
/// Unlike Unity's StyleBackground, this keeps no keyword and has no implicit conversions. An image
/// that is not set reads as an empty Background.
/// </summary>
public struct StyleBackground(Background value)
{
    public Background value = value;
}

public struct StyleRotate(Rotate value);

public struct StyleScale(Scale value)
{
    public static implicit operator StyleScale(Scale value) => new(value);
}

public struct StyleTransformOrigin(TransformOrigin value);

public struct StyleFontDefinition(FontDefinition value)
{
    public FontDefinition value = value;
    public StyleKeyword keyword = StyleKeyword.Undefined;

    public static implicit operator StyleFontDefinition(FontDefinition value) => new(value);
}

/// <summary>An element's inline style: each property keeps the Null keyword until it is set. A change of value
/// calls for a new layout.</summary>
public sealed class InlineStyle
{
    /// <summary>
    /// Only the properties below are kept. Unity's IStyle has more, such as maxWidth and maxHeight,
    /// so this layout never caps a size.
    /// </summary>
    readonly Dictionary<string, object> values = new();

    /// <summary>
    /// An unset property gives default. Its keyword reads as Null only because Null comes first in
    /// this stub's StyleKeyword. In Unity, Undefined is zero, so there default(StyleLength) is a
    /// set length of 0.
    /// </summary>
    T Get<T>([CallerMemberName] string property = null) where T : struct => values.TryGetValue(property, out var value) ? (T)value : default;

    void Put<T>(T value, [CallerMemberName] string property = null) where T : struct
    {
        if (values.TryGetValue(property, out var old) && old.Equals(value)) return;
        values[property] = value;
        Layout.version++;
    }

    public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Put(value); }
    public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Put(value); }
    public StyleFloat opacity { get => Get<StyleFloat>(); set => Put(value); }
    public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Put(value); }
    public StyleLength left { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength top { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength right { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength bottom { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength width { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength height { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength minWidth { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength minHeight { get => Get<StyleLength>(); set => Put(value); }
    public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Put(value); }
    public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Put(value); }
    public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Put(value); }
    public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Put(value); }
    public StyleLength flexBasis { get => Get<StyleLength>(); set => Put(value); }
    public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Put(value); }
    public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(); set => Put(value); }
    public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Put(value); }
    public StyleLength marginLeft { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength marginTop { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength marginRight { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength marginBottom { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength paddingLeft { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength paddingTop { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength paddingRight { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength paddingBottom { get => Get<StyleLength>(); set => Put(value); }
    public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Put(value); }
    public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Put(value); }
    public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Put(value); }
    public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Put(value); }
    public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Put(value); }
    public StyleColor borderTopColor { get => Get<StyleColor>(); set => Put(value); }
    public StyleColor borderRightColor { get => Get<StyleColor>(); set => Put(value); }
    public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Put(value); }
    public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Put(value); }
    public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Put(value); }
    public StyleColor backgroundColor { get => Get<StyleColor>(); set => Put(value); }
    public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Put(value); }
    public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(); set => Put(value); }
    public StyleColor color { get => Get<StyleColor>(); set => Put(value); }
    public StyleLength fontSize { get => Get<StyleLength>(); set => Put(value); }
    public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Put(value); }
    public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Put(value); }
    public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Put(value); }
    public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Put(value); }
    public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(); set => Put(value); }
    public StyleRotate rotate { get => Get<StyleRotate>(); set => Put(value); }
    public StyleScale scale { get => Get<StyleScale>(); set => Put(value); }
    public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(); set => Put(value); }
}

/// <summary>The style an element is drawn with: its inline style where set, an ancestor's for the inherited
/// properties (visibility, font size, font), else the engine's defaults.</summary>
public sealed class ResolvedStyle
{
    /// <summary>
    /// Each value is worked out from inline styles on every read, since no style sheets exist here.
    /// Unity's resolvedStyle is the result of the last style and layout pass, and it also gives
    /// sizes and positions, which this class lacks.
    /// </summary>
    readonly VisualElement owner;

    internal ResolvedStyle(VisualElement owner) => this.owner = owner;

    InlineStyle Own => owner.style;

    public DisplayStyle display => Own.display.Or(DisplayStyle.Flex);

    public Visibility visibility => Inherited(s => s.visibility.keyword != StyleKeyword.Null, s => s.visibility.value, Visibility.Visible);

    public float opacity => Own.opacity.keyword == StyleKeyword.Null ? 1f : Own.opacity.value;

    public FlexDirection flexDirection => Own.flexDirection.Or(FlexDirection.Column);

    public Color backgroundColor => Own.backgroundColor.keyword == StyleKeyword.Null ? Color.clear : Own.backgroundColor.value;

    public Background backgroundImage => Own.backgroundImage.value;

    public float fontSize => Inherited(s => s.fontSize.keyword == StyleKeyword.Undefined, s => s.fontSize.value.value, 12f);

    public FontDefinition unityFontDefinition => Inherited(s => s.unityFontDefinition.keyword != StyleKeyword.Null, s => s.unityFontDefinition.value, default);

    T Inherited<T>(Func<InlineStyle, bool> set, Func<InlineStyle, T> value, T fallback)
    {
        for (var node = owner; node != null; node = node.parent)
            if (set(node.style)) return value(node.style);
        return fallback;
    }
}

static class StyleValues
{
    internal static T Or<T>(this StyleEnum<T> style, T fallback) where T : struct, Enum =>
        style.keyword == StyleKeyword.Null ? fallback : style.value;

    internal static float Or(this StyleFloat style, float fallback) => style.keyword == StyleKeyword.Null ? fallback : style.value;

    /// <summary>The length in pixels, a percentage taken of the room given; not a number when it is not set, is
    /// auto, or is a percentage of an unknown room.</summary>
    internal static float Px(this StyleLength style, float room) =>
        style.keyword != StyleKeyword.Undefined ? float.NaN
        : style.value.unit == LengthUnit.Percent ? room * style.value.value / 100f : style.value.value;

    /// <summary>The length in pixels, or the fallback where <see cref="Px"/> gives none.</summary>
    internal static float Px(this StyleLength style, float room, float fallback) => style.Px(room) is var px && float.IsNaN(px) ? fallback : px;
}

/// <summary>The plain flexbox.</summary>
static class Layout
{
    /// <summary>A character's width and a line's height, as parts of the font size.</summary>
    internal const float CharWidth = 0.55f, LineHeight = 1.3f;

    /// <summary>Counts the changes to trees, texts and styles, so a layout runs only after one.</summary>
    internal static int version;

    /// <summary>
    /// RowReverse is laid out exactly like Row here, with children in tree order. Unity lays such a
    /// row out from its end.
    /// </summary>
    static bool IsRow(VisualElement e) => e.style.flexDirection.Or(FlexDirection.Column) is FlexDirection.Row or FlexDirection.RowReverse;

    static bool Flows(VisualElement e) => e.style.display.Or(DisplayStyle.Flex) == DisplayStyle.Flex && e.style.position.Or(Position.Relative) == Position.Relative;

    // The space inside the border and the padding, each side.
    static (float Left, float Top, float Right, float Bottom) Inset(VisualElement e, float roomW)
    {
        var s = e.style;
        return (s.borderLeftWidth.Or(0) + s.paddingLeft.Px(roomW, 0), s.borderTopWidth.Or(0) + s.paddingTop.Px(roomW, 0),
            s.borderRightWidth.Or(0) + s.paddingRight.Px(roomW, 0), s.borderBottomWidth.Or(0) + s.paddingBottom.Px(roomW, 0));
    }

    static (float Left, float Top, float Right, float Bottom) Margins(VisualElement e, float roomW)
    {
        var s = e.style;
        return (s.marginLeft.Px(roomW, 0), s.marginTop.Px(roomW, 0), s.marginRight.Px(roomW, 0), s.marginBottom.Px(roomW, 0));
    }

    static float Clamp(float size, StyleLength min, float room) => Math.Max(Math.Max(size, min.Px(room, 0)), 0);

    /// <summary>The size an element takes of itself in a room (not a number where the room is unknown): its set
    /// width and height, else what its text or its children need.</summary>
    static Vector2 Measure(VisualElement e, float roomW, float roomH)
    {
        var s = e.style;
        float w = s.width.Px(roomW), h = s.height.Px(roomH);
        if (float.IsNaN(w) || float.IsNaN(h))
        {
            var inset = Inset(e, roomW);
            var content = Content(e, float.IsNaN(w) ? roomW - inset.Left - inset.Right : w - inset.Left - inset.Right);
            if (float.IsNaN(w)) w = content.x + inset.Left + inset.Right;
            if (float.IsNaN(h)) h = content.y + inset.Top + inset.Bottom;
        }
        return new(Clamp(w, s.minWidth, roomW), Clamp(h, s.minHeight, roomH));
    }

    // What the text, or else the children, need inside an element with the inner width given (if known).
    static Vector2 Content(VisualElement e, float innerW)
    {
        if (e is TextElement { text.Length: > 0 } text)
        {
            var size = e.resolvedStyle.fontSize;
            float width = text.text.Length * size * CharWidth, lines = 1;
            if (e.style.whiteSpace.Or(WhiteSpace.Normal) == WhiteSpace.Normal && innerW > 0 && width > innerW)
            {
                lines = MathF.Ceiling(width / innerW);
                width = innerW;
            }
            return new(width, lines * size * LineHeight);
        }
        bool row = IsRow(e);
        float main = 0, cross = 0;
        foreach (var child in e.children.Where(Flows))
        {
            var size = Measure(child, innerW, float.NaN);
            var m = Margins(child, innerW);
            float along = row ? size.x + m.Left + m.Right : size.y + m.Top + m.Bottom;
            float across = row ? size.y + m.Top + m.Bottom : size.x + m.Left + m.Right;
            main += along;
            cross = Math.Max(cross, across);
        }
        return row ? new(main, cross) : new(cross, main);
    }

    /// <summary>Gives an element its rect (relative to its parent) and lays out its children inside it.</summary>
    internal static void Place(VisualElement e, Rect box)
    {
        e.rect = box;
        var s = e.style;
        var inset = Inset(e, box.width);
        float innerW = Math.Max(0, box.width - inset.Left - inset.Right), innerH = Math.Max(0, box.height - inset.Top - inset.Bottom);
        bool row = IsRow(e);
        float mainRoom = row ? innerW : innerH, crossRoom = row ? innerH : innerW;
        foreach (var hidden in e.children.Where(c => c.style.display.Or(DisplayStyle.Flex) == DisplayStyle.None))
            hidden.rect = new Rect(0, 0, 0, 0);

        // Each flowing child's size before growing and shrinking, and the lines they fall into.
        var items = e.children.Where(Flows).Select(c =>
        {
            var size = Measure(c, innerW, innerH);
            var m = Margins(c, innerW);
            var basis = c.style.flexBasis.Px(mainRoom, row ? size.x : size.y);
            return (Child: c, Main: basis, Size: size, Before: row ? m.Left : m.Top, After: row ? m.Right : m.Bottom,
                CrossBefore: row ? m.Top : m.Left, CrossAfter: row ? m.Bottom : m.Right);
        }).ToList();
        var lines = new List<List<int>> { new() };
        bool wrap = s.flexWrap.Or(Wrap.NoWrap) == Wrap.Wrap;
        float used = 0;
        for (var i = 0; i < items.Count; i++)
        {
            float take = items[i].Main + items[i].Before + items[i].After;
            if (wrap && lines[^1].Count > 0 && used + take > mainRoom) { lines.Add(new()); used = 0; }
            lines[^1].Add(i);
            used += take;
        }

        float crossAt = 0;
        foreach (var line in lines)
        {
            var sizes = line.Select(i => items[i].Main).ToArray();
            float free = mainRoom - line.Sum(i => items[i].Main + items[i].Before + items[i].After);
            float grow = line.Sum(i => items[i].Child.style.flexGrow.Or(0));
            float shrink = line.Sum(i => items[i].Child.style.flexShrink.Or(1) * items[i].Main);
            for (var k = 0; k < line.Count; k++)
            {
                var child = items[line[k]].Child;
                if (free > 0 && grow > 0) sizes[k] += free * child.style.flexGrow.Or(0) / grow;
                else if (free < 0 && shrink > 0 && !wrap) sizes[k] += free * child.style.flexShrink.Or(1) * items[line[k]].Main / shrink;
                sizes[k] = Clamp(sizes[k], row ? child.style.minWidth : child.style.minHeight, mainRoom);
            }
            free = mainRoom - line.Select((i, k) => sizes[k] + items[i].Before + items[i].After).Sum();
            float lineCross = wrap && line.Count > 0 ? line.Max(i => (row ? items[i].Size.y : items[i].Size.x) + items[i].CrossBefore + items[i].CrossAfter) : crossRoom;
            var justify = s.justifyContent.Or(Justify.FlexStart);
            float at = free <= 0 ? 0 : justify switch { Justify.Center => free / 2, Justify.FlexEnd => free, _ => 0 };
            float between = free > 0 && justify == Justify.SpaceBetween && line.Count > 1 ? free / (line.Count - 1) : 0;
            for (var k = 0; k < line.Count; k++)
            {
                var item = items[line[k]];
                var c = item.Child.style;
                var align = c.alignSelf.Or(Align.Auto) is var self && self != Align.Auto ? self : s.alignItems.Or(Align.Stretch);
                float cross = (row ? c.height : c.width).Px(crossRoom);
                if (float.IsNaN(cross))
                    cross = align == Align.Stretch ? lineCross - item.CrossBefore - item.CrossAfter
                        : row ? Measure(item.Child, sizes[k], innerH).y : Measure(item.Child, innerW, sizes[k]).x;
                float space = lineCross - cross - item.CrossBefore - item.CrossAfter;
                float crossPos = crossAt + item.CrossBefore + align switch { Align.Center => space / 2, Align.FlexEnd => space, _ => 0 };
                at += item.Before;
                float x = inset.Left + (row ? at : crossPos), y = inset.Top + (row ? crossPos : at);
                // A relative element moves by its left and top.
                x += c.left.Px(innerW, 0);
                y += c.top.Px(innerH, 0);
                Place(item.Child, row ? new Rect(x, y, sizes[k], cross) : new Rect(x, y, cross, sizes[k]));
                at += sizes[k] + item.After + between;
            }
            crossAt += lineCross;
        }

        // Absolute children: placed by their left, top, right and bottom within the padding box.
        float boxW = box.width - s.borderLeftWidth.Or(0) - s.borderRightWidth.Or(0);
        float boxH = box.height - s.borderTopWidth.Or(0) - s.borderBottomWidth.Or(0);
        foreach (var child in e.children.Where(c => c.style.display.Or(DisplayStyle.Flex) == DisplayStyle.Flex && c.style.position.Or(Position.Relative) == Position.Absolute))
        {
            var c = child.style;
            var size = Measure(child, boxW, boxH);
            var m = Margins(child, boxW);
            float l = c.left.Px(boxW), t = c.top.Px(boxH), r = c.right.Px(boxW), b = c.bottom.Px(boxH);
            float w = c.width.Px(boxW) is var cw && !float.IsNaN(cw) ? size.x : !float.IsNaN(l) && !float.IsNaN(r) ? boxW - l - r - m.Left - m.Right : size.x;
            float h = c.height.Px(boxH) is var ch && !float.IsNaN(ch) ? size.y : !float.IsNaN(t) && !float.IsNaN(b) ? boxH - t - b - m.Top - m.Bottom : size.y;
            float x = !float.IsNaN(l) ? l + m.Left : !float.IsNaN(r) ? boxW - r - m.Right - w : inset.Left - s.borderLeftWidth.Or(0) + m.Left;
            float y = !float.IsNaN(t) ? t + m.Top : !float.IsNaN(b) ? boxH - b - m.Bottom - h : inset.Top - s.borderTopWidth.Or(0) + m.Top;
            Place(child, new Rect(s.borderLeftWidth.Or(0) + x, s.borderTopWidth.Or(0) + y, Math.Max(0, w), Math.Max(0, h)));
        }
    }

    /// <summary>Adds to the list the shown elements of a tree whose rect is not the one last told of.</summary>
    internal static void Changed(VisualElement e, List<VisualElement> changed)
    {
        if (!e.rect.Equals(e.told)) changed.Add(e);
        if (e.style.display.Or(DisplayStyle.Flex) == DisplayStyle.None) return;
        foreach (var child in e.children) Changed(child, changed);
    }
}
