using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using FMActionLink.Updater;
using SI.Bindable;
using SI.Core;
using SI.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Tooltip = SI.Bindable.Tooltip;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks
{
    internal static partial class EasyTalkWindow
    {
        // One line for the squad's own speaking and praise levels, raised and
        // lowered in steps, mirroring the game's Speaking settings row.
        static VisualElement SettingRow(bool praise, string label, string unit,
            string value, Action less, Action more)
        {
            var row = Row();
            row.style.alignItems = Align.Center;
            Pad(row, 6, 0, 6, 0);

            var icon = new VisualElement { style =
            {
                width = RowHeight, height = RowHeight, flexShrink = 0,
                alignItems = Align.Center, justifyContent = Justify.Center,
            } };
            Border(icon, White(0.5f), 1.5f);
            Round(icon, 4);
            icon.Add(praise ? ButtonIcons.ArrowUp(Green) : ButtonIcons.ArrowDown(Red));

            var text = Column();
            Grow(text);
            Stack(text, 0,
                Ellipsis(Text(label, SmallText + 1, Main, true)),
                Ellipsis(Text(unit, TinyText, Muted)));

            var number = Text(value, SmallText + 7, Strong, true, true);
            // A fixed width keeps the + and - buttons in place as the number's digits change.
            number.style.width = 44;
            number.style.unityTextAlign = TextAnchor.MiddleCenter;

            Line(row, 8, icon, text, Step("-", less), number, Step("+", more));
            return row;
        }

        // The game's own switch on 27 unless a colour is asked for, otherwise
        // the older one: a track holding a dot, at the right when on and at the left when off.
        static Button Switch(bool on, Action toggle, Color? onColor = null)
        {
            // The native switch cannot take a colour, so one asked for falls back to the older
            // switch.
            if (Fm27 && onColor == null)
            {
                return NativeSwitch(on, toggle);
            }

            var lit = onColor ?? Yellow;
            var track = Clickable(toggle);
            track.style.width = 30;
            track.style.height = 16;
            track.style.justifyContent = on ? Justify.FlexEnd : Justify.FlexStart;
            Pad(track, 0, 2, 0, 2);
            Round(track, 8);
            track.Add(Dot(12, on ? WindowBack : Labels));
            Hover(track, state =>
            {
                // A lit switch fades a little under the pointer, an off one brightens.
                track.style.backgroundColor = on
                    ? Alpha(lit, state == 1 ? 0.85f : 1f)
                    : White(state == 1 ? 0.2f : 0.12f);
            });
            return track;
        }

        // The park window: a dimmed full-screen layer holding a card, which is
        // scaled down to fit the screen. Returns false when there is no visual
        // tree to add it to yet.
        static bool Page(VisualElement over, Texts t, float width,
            string titleText, string subtitleText, Action onDismiss,
            float height = 0f, IReadOnlyList<string> crumbs = null, Color? chevrons = null,
            bool belowTooltips = false, bool native = false, ValueTuple<string, string>? help = null)
        {
            // Clears any hover box left from the previous page.
            HideDetail();
            // On 27 the page always takes the game's native look.
            native = native || Fm27;
            // On 27 the window is also kept beneath the tooltips.
            belowTooltips = belowTooltips || Fm27;

            // The layer is built once and reused while it stays in a panel. A detached layer is
            // built again.
            if (backdrop?.panel == null)
            {
                var root = over?.panel?.visualTree;
                if (root == null) return false;

                // The layer takes pointer events itself, so clicks beside the card land on it
                // rather than the screen beneath.
                backdrop = new VisualElement { name = "easytalk-window", pickingMode = PickingMode.Position };
                backdrop.style.position = Position.Absolute;
                backdrop.style.left = 0;
                backdrop.style.right = 0;
                backdrop.style.top = 0;
                backdrop.style.bottom = 0;
                backdrop.style.backgroundColor = Shade;
                backdrop.style.alignItems = Align.Center;
                backdrop.style.justifyContent = Justify.Center;
                // A font that cannot be read is only logged, and the window is still built.
                try
                {
                    backdrop.style.unityFontDefinition = over.resolvedStyle.unityFontDefinition;
                }
                catch (Exception e)
                {
                    EasyTrainingTalksPlugin.Logger.LogWarning(
                        $"[EasyTalk] window font: {e.Message}");
                }

                card = Column();
                // The card keeps its set size rather than being squeezed by the layer; Fit scales
                // it instead.
                card.style.flexShrink = 0;
                card.style.backgroundColor = WindowBack;
                Border(card, Edge);
                Round(card, 8);
                Pad(card, TinyText, GroupText, GroupText, GroupText);
                // The card changes size with its content and the layer with the screen, so both
                // refit.
                card.RegisterCallback(new Action<GeometryChangedEvent>(_ => Fit()));
                backdrop.RegisterCallback(new Action<GeometryChangedEvent>(_ => Fit()));
                backdrop.Add(card);
                root.Add(backdrop);
                // Set only when the layer is built, so later pages keep the first page's choice.
                keepUnderTooltips = belowTooltips;
                if (Fm27)
                {
                    // The window starts transparent on 27. Unscaled time keeps the fade going even
                    // while game time is paused or slowed.
                    backdrop.style.opacity = 0;
                    fadeFrom = Time.unscaledTime;
                }
            }
            // A null screen keeps the one already known, so later pages may pass none.
            windowOver = over ?? windowOver;
            KeepUnderTooltips();

            card.Clear();
            pageNumber++;
            card.style.width = width;
            // A height of 0 or less leaves the card to its content's height.
            card.style.height = height > 0 ? new StyleLength(height) : new StyleLength(StyleKeyword.Auto);
            dismiss = onDismiss;
            // The same card serves native and older pages, so its look is reset on every page.
            card.style.backgroundColor = native ? NativePanel : WindowBack;
            Border(card, native ? NativeLine : Edge);
            Round(card, native ? 6 : 8);

            // The native browser ends in one titled bar rather than the grey
            // crumb strip with a close button that the old pages draw.
            var trail = crumbs ?? (native && titleText == t.Title
                ? new[] { t.CrumbSquad, t.CrumbTraining }
                : new[] { t.CrumbSquad, t.CrumbTraining, t.Title });
            if (native)
            {
                NativeTitleBar(titleText, trail, help);
            }
            else
            {
            // Left to right: the crumbs, then the window's own close button
            // against the right.
            var header = Row();
            header.style.minHeight = RowHeight;
            header.style.flexShrink = 0;
            header.style.alignItems = Align.Center;

            var breadcrumb = Row();
            breadcrumb.style.alignItems = Align.Center;
            Grow(breadcrumb);
            var crumbNodes = new List<VisualElement>();
            // Chevrons go only between crumbs. Three crumbs give crumb, chevron, crumb, chevron,
            // crumb.
            for (var i = 0; i < trail.Count; i++)
            {
                if (i > 0)
                {
                    crumbNodes.Add(ButtonIcons.Chevron(chevrons ?? Yellow));
                }
                crumbNodes.Add(Text(trail[i], SmallText, Crumb));
            }
            Line(breadcrumb, 5, crumbNodes);

            // The window's own corner button, painted with a close mark.
            var close = Clickable(() => dismiss?.Invoke());
            close.style.width = RowHeight;
            close.style.height = RowHeight;
            Round(close, 4);
            close.Add(ButtonIcons.Cross(Strong));
            // State 1 is hover, 0 is rest, and anything else is pressed.
            Hover(close, state => close.style.backgroundColor = state switch
            {
                1 => RaisedHover,
                0 => Raised,
                _ => RaisedDown,
            });

            header.Add(breadcrumb);
            header.Add(close);
            card.Add(header);

            // Only null drops the title; an empty one still takes its line.
            if (titleText != null)
            {
                // Tight against its crumbs.
                var title = NoWrap(Text(titleText, TitleText, Strong, true, true));
                title.style.marginTop = 2;
                card.Add(title);
            }
            }
            if (!string.IsNullOrEmpty(subtitleText))
            {
                var blurb = Text(subtitleText, SmallText, native ? NativeDim : Dim);
                blurb.style.marginTop = 1;
                blurb.style.flexShrink = 0;
                card.Add(blurb);
            }
            // Shown on every page while an installed update waits for a restart. The installed
            // value fills the text's first placeholder.
            var installed = PluginAutoUpdater.InstalledPendingRestart;
            if (installed != null)
            {
                var notice = Row();
                notice.style.alignItems = Align.Center;
                notice.style.flexShrink = 0;
                notice.style.marginTop = 8;
                notice.style.backgroundColor = Alpha(Yellow, 0.12f);
                Border(notice, Alpha(Yellow, 0.45f), 1);
                Round(notice, 6);
                Pad(notice, 6, 12, 6, 12);
                notice.Add(Text(string.Format(t.UpdateInstalled, installed),
                    SmallText, Yellow, true));
                card.Add(notice);
            }
            return true;
        }

        // The layer the game draws its floating tooltips into. The game keeps
        // it in a static of its own, but its name is in its IL2CPP metadata.
        static VisualElement FloatingRoot()
        {
            try
            {
                // The lookup is cached once found. It tries the tooltip type and then each of its
                // nested types, public static property before field. While nothing matches, the
                // search runs again on every call.
                if (floatingMember == null)
                {
                    foreach (var type in new[] { typeof(Tooltip) }
                        .Concat(typeof(Tooltip).GetNestedTypes()))
                    {
                        floatingMember = (MemberInfo)type.GetProperty(
                            "s_floatingElement", BindingFlags.Public | BindingFlags.Static)
                            ?? type.GetField(
                                "s_floatingElement", BindingFlags.Public | BindingFlags.Static);
                        if (floatingMember != null) break;
                    }
                }

                // An unfound member gives a null holder, and so a null root.
                object holder = floatingMember switch
                {
                    PropertyInfo p => p.GetValue(null),
                    FieldInfo f => f.GetValue(null),
                    _ => null,
                };
                // The static holds an IL2CPP object, so it has to be cast to the floating element
                // before its root can be read. Anything else yields null.
                var floating = holder is Il2CppObjectBase obj
                    ? obj.TryCast<FloatingElement>() : null;
                var root = floating?.Root;
                if (root != null) return root;
            }
            catch (Exception e)
            {
                EasyTrainingTalksPlugin.Logger.LogWarning(
                    $"[EasyTalk] floating layer: {e.Message}");
            }
            return null;
        }

        // The game's floating layer beside one of the screen's ancestors,
        // found by name since the game does not hold it under a known property.
        static VisualElement LayerByName(VisualElement screen)
        {
            // The search starts at the screen's parent and checks each ancestor's direct children.
            // The nearest ancestor wins, and the first match among its children.
            for (var node = screen?.hierarchy.parent; node != null; node = node.hierarchy.parent)
            {
                for (var i = 0; i < node.hierarchy.childCount; i++)
                {
                    var child = node.hierarchy.ElementAt(i);
                    if (child != null && child.name == "FloatingElement") return child;
                }
            }
            return null;
        }

        static bool Holds(VisualElement ancestor, VisualElement element)
        {
            for (var node = element; node != null; node = node.hierarchy.parent)
            {
                // Wrappers for the same native element can be different managed objects, so
                // identity is decided by the native pointer. The element itself counts as held,
                // and the ancestor must not be null.
                if (node.Pointer == ancestor.Pointer) return true;
            }
            return false;
        }

        // Where an element sits, for the log: every ancestor by name, or by
        // type when it has no name, with its index among its siblings.
        static string Chain(VisualElement e)
        {
            var parts = new List<string>();
            // Capped at 40 ancestors to bound the log line. A root element reports index 0.
            for (; e != null && parts.Count < 40; e = e.hierarchy.parent)
            {
                parts.Add(
                    $"{(string.IsNullOrEmpty(e.name) ? e.GetIl2CppType().Name : "#" + e.name)}" +
                    $"[{(e.hierarchy.parent == null ? 0 : e.hierarchy.parent.hierarchy.IndexOf(e))}]");
            }
            return string.Join(" < ", parts);
        }

        public static string DescribeLayers()
        {
            var fl = FloatingRoot();
            return $"window: {(backdrop == null ? "none" : Chain(backdrop))}\n" +
                   $"  screen: {(windowOver == null ? "none" : Chain(windowOver))}\n" +
                   $"  floating: {(fl == null ? "none" : Chain(fl) + (fl.panel == backdrop?.panel ? "" : " (out of the window's panel)"))}\n" +
                   $"  last holder: {(floatingHolder == null ? "none" : Chain(floatingHolder))}";
        }

        // Keeps the window under the game's floating layer, which draws the tooltips and the preview
        // cards, so they show over the window rather than beneath it: the window goes into the
        // layer's own parent, before the layer. Only a window built for it moves, and only when the
        // layer shares its panel.
        internal static void KeepUnderTooltips()
        {
            if (!keepUnderTooltips || backdrop?.panel == null) return;
            try
            {
                // The game's static first, then the layer beside the screen's ancestors, then the one
                // last noted.
                var layer = FloatingRoot() ?? LayerByName(windowOver) ?? NotedLayer();
                var holder = layer?.hierarchy.parent;
                string placement;
                if (holder == null || layer.panel != backdrop.panel)
                {
                    placement = "no floating layer in the window's panel, the window stays on top";
                }
                else if (windowOver != null && Holds(layer, windowOver))
                {
                    // Under the layer the window would hide behind its own screen. Told once for each
                    // such screen.
                    placement = "the screen is in the floating layer, the window stays on top";
                    if (insideNoted != windowOver.Pointer)
                    {
                        insideNoted = windowOver.Pointer;
                        EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] window: screen {Chain(windowOver)} is in the floating layer");
                    }
                }
                else
                {
                    floatingHolder = holder;
                    // Anywhere before the layer is under it, so a window already there is not moved
                    // again on every hover.
                    var mine = holder.hierarchy.IndexOf(backdrop);
                    if (mine < 0 || mine > holder.hierarchy.IndexOf(layer))
                    {
                        backdrop.RemoveFromHierarchy();
                        holder.hierarchy.Insert(holder.hierarchy.IndexOf(layer), backdrop);
                    }
                    placement = "under the floating layer in " + Chain(holder);
                }
                // Logged only when the placement changes.
                if (placement != lastPlacement)
                {
                    lastPlacement = placement;
                    EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] window: {placement}");
                }
            }
            catch (Exception e)
            {
                EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] floating layer: {e.Message}");
            }
        }

        // Notes where the game's floating layer sits while a screen that shows one is up, for the
        // window to be kept under it when neither the game's static nor the window's screen leads
        // to it. Once noted, the screens are not searched again while the layer is still there.
        internal static void NoteFloatingLayer()
        {
            if (NotedLayer() != null) return;
            var layer = FloatingRoot() ?? GameUi.Find(CytatecGame.FloatingLayerName);
            if (layer?.hierarchy.parent != null) floatingHolder = layer.hierarchy.parent;
        }

        // The layer in the holder last noted or used, while it is still there.
        static VisualElement NotedLayer() => floatingHolder == null ? null
            : GameUi.Children(floatingHolder).FirstOrDefault(child => child.name == CytatecGame.FloatingLayerName);

        // Scales the card down to fit the screen, never up.
        static void Fit()
        {
            if (card == null || backdrop == null)
            {
                return;
            }

            var h = card.layout.height;
            var w = card.layout.width;
            // A margin of 3% of the width and 2% of the height stays clear at each side.
            var roomH = backdrop.layout.height * 0.94f;
            var roomW = backdrop.layout.width * 0.96f;
            // Before layout the sizes are zero or NaN. Both fail "> 0", so NaN is caught too and
            // no scale is set from it.
            if (!(h > 0) || !(w > 0) || !(roomH > 0) || !(roomW > 0))
            {
                return;
            }
            // Min with 1 means the card is never enlarged. For example, a 900 high card in an 800
            // high screen has 752 of room, giving a scale of about 0.836.
            var scale = Math.Min(1f, Math.Min(roomH / h, roomW / w));
            // Scaling leaves the layout box unchanged, so the sizes read above stay unscaled on
            // later calls.
            card.style.scale = new Scale(new Vector3(scale, scale, 1f));
        }

        // Lays a page's main content and a side column beside each other,
        // filling what is left of the card's height.
        static void Columns(VisualElement main, VisualElement side)
        {
            var body = Row();
            body.style.alignItems = Align.Stretch;
            body.style.flexGrow = 1;
            body.style.flexShrink = 1;
            // Without a basis the row takes its content's height as theirs, so
            // a grid longer than the card would push the footer off it. Held
            // to what is left after the crumbs, the title and the blurb above,
            // the squad no longer runs clear of the card's bottom.
            body.style.flexBasis = 0;
            body.style.minHeight = 0;
            body.style.marginTop = TinyText;
            // The side column clips what it cannot hold, and its rows keep
            // their own height.
            side.style.overflow = Overflow.Hidden;
            // Only the rows already in the side column at this call are kept from shrinking.
            foreach (var clipped in GameUi.Children(side))
            {
                clipped.style.flexShrink = 0;
            }
            Line(body, TinyText, Grow(main), side);
            card.Add(body);
        }

        static void Footer(VisualElement note, params VisualElement[] buttons)
        {
            var row = Row();
            row.style.alignItems = Align.Center;
            row.style.marginTop = 12;
            row.style.flexShrink = 0;
            // Without a note an empty spacer takes the room.
            var gap = note ?? new VisualElement();
            Grow(gap);
            // The note, or a spacer, takes the room, so the buttons sit at the right.
            Line(row, 8, buttons.Prepend(gap));
            card.Add(row);
        }

        // A plate for one section's rows, headed by its title when it has one.
        static VisualElement Card(string title = null)
        {
            var block = Column();
            block.style.backgroundColor = CardBack;
            if (Fm27)
            {
                Border(block, Edge);
            }
            Round(block, 6);
            Pad(block, 9, 12, 8, 12);
            if (title != null)
            {
                block.Add(CardTitle(title));
            }
            return block;
        }

        // Before 27 the block title is printed in yellow, on 27 in capitals.
        static Label CardTitle(string title) =>
            Fm27 ? UpperTitle(title) : Ellipsis(Text(title, CardTitleText, Yellow, true, true));

        // A block title in capitals, as 27 heads its blocks.
        static Label UpperTitle(string title)
        {
            // Invariant capitals do not change with the player's language settings. A null title
            // stays null.
            var label = Ellipsis(Text(title?.ToUpperInvariant(), CardTitleText, Strong, true, true));
            label.style.paddingBottom = 0;
            return label;
        }

        static VisualElement CardHeader(string title, int count)
        {
            var row = Row();
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 2;
            var name = CardTitle(title);
            Grow(name);
            Line(row, 6, name, Text(count.ToString(), SmallText + 1, Labels, true));
            return row;
        }

        // Shows the player's details beside her row while the pointer is over
        // it, in an overlay so the rows beside never move.
        static void Detailed(VisualElement row, Texts t, SquadPlayer player,
            TalkKind kind, TalkReaction reaction = TalkReaction.None, string mood = null)
        {
            row.RegisterCallback(new Action<PointerEnterEvent>(_ =>
            {
                // A failure while building the box is logged, and that hover simply shows no box.
                try { ShowDetail(row, t, player, kind, reaction, mood); }
                catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {e}"); }
            }));
            row.RegisterCallback(new Action<PointerLeaveEvent>(_ => HideDetail()));
        }

        static void ShowDetail(VisualElement row, Texts t, SquadPlayer player,
            TalkKind kind, TalkReaction reaction, string mood)
        {
            // Only one detail box exists at a time; any earlier one is removed first.
            HideDetail();
            if (backdrop?.panel == null) return;

            var box = Column();
            box.style.position = Position.Absolute;
            box.style.width = DetailWidth;
            box.style.backgroundColor = DetailBack;
            Border(box, White(0.14f));
            Round(box, 6);
            Pad(box, TinyText, 12, SmallText, 12);

            var head = Row();
            head.style.alignItems = Align.Center;
            var nameParts = new List<VisualElement>
            {
                Ellipsis(Text(player.Name, 16, Strong, true, true)),
            };
            var tag = TeamTag(player, true);
            if (tag != null) nameParts.Add(tag);
            Line(head, 6, nameParts);

            var stats = Row();
            stats.style.alignItems = Align.Center;
            stats.style.marginTop = 4;
            var statParts = new List<VisualElement> { RatingPill(t, player.Rating, false) };
            if (!string.IsNullOrEmpty(player.Position))
            {
                statParts.Add(NoWrap(Text(player.Position, SmallText, Labels)));
            }
            Line(stats, 6, statParts);

            var text = Column();
            Grow(text);
            text.Add(head);
            text.Add(stats);
            // Section, reaction and mood show only for a talk kind. No reaction and an empty mood
            // are left out.
            if (TalkRules.IsTalk(kind))
            {
                var mood_row = Row();
                mood_row.style.alignItems = Align.Center;
                mood_row.style.marginTop = 4;
                var parts = new List<VisualElement> { Tag(t.Section(kind), TalkRules.IsPraise(kind), 1) };
                if (reaction != TalkReaction.None)
                {
                    parts.Add(NoWrap(Text(t.Reaction(reaction), SmallText, ReactionColor(reaction), true)));
                }
                if (!string.IsNullOrEmpty(mood))
                {
                    parts.Add(Ellipsis(Text(mood, SmallText, Labels)));
                }
                Line(mood_row, 6, parts);
                text.Add(mood_row);
            }

            // Her photo beside her details.
            var photoRow = Row();
            photoRow.style.alignItems = Align.Center;
            Line(photoRow, 12, PlayerPhotos.For(player, personOf(player.Uid), DetailPhoto), text);
            box.Add(photoRow);

            if (player.Rises > 0)
            {
                box.Add(Attributes(t.DetailRising, player.RisingAttributes, Green, ButtonIcons.ArrowUp(Green)));
            }
            if (player.Falls > 0)
            {
                box.Add(Attributes(t.DetailFalling, player.FallingAttributes, Red, ButtonIcons.ArrowDown(Red)));
            }
            // With no changes, the text depends on whether the report was read. An unread one is
            // shown in yellow.
            if (player.Rises + player.Falls == 0)
            {
                var none = Text(player.ReportRead ? t.NoChanges : t.NoReport, SmallText,
                    player.ReportRead ? Muted : Yellow);
                none.style.marginTop = 8;
                box.Add(none);
            }

            // Hover details only: nothing in the detail card is interactive.
            foreach (var child in GameUi.Descendants(box))
            {
                child.pickingMode = PickingMode.Ignore;
            }

            var rect = row.worldBound;
            var roomW = backdrop.layout.width;
            var roomHeight = backdrop.layout.height;
            // A row right of the screen's middle opens its box to the left, and one left of it
            // opens to the right. Either way the box is clamped 8 from the edge.
            var openRight = rect.center.x > roomW / 2;
            box.style.left = openRight
                ? Math.Max(8f, rect.xMin - DetailWidth - TinyText)
                : Math.Min(roomW - DetailWidth - 8f, rect.xMax + TinyText);
            // The box is raised 8 above the row, but never above 8 from the top.
            box.style.top = Math.Max(8f, rect.yMin - 8f);
            // This runs on every layout of the box. It checks against the height captured when the
            // box was shown.
            box.RegisterCallback(new Action<GeometryChangedEvent>(_ =>
            {
                // The box can only be measured once it is laid out, and one
                // near the foot would otherwise run off the window.
                if (box.layout.yMax > roomHeight - 8f)
                {
                    box.style.top = Math.Max(8f, roomHeight - 8f - box.layout.height);
                }
            }));

            backdrop.Add(box);
            detail = box;
        }
    }
}
