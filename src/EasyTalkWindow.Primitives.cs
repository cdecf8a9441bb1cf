using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks
{
    /// The in-game modal, built in UI Toolkit: flat matte colour, hairline
    /// borders and no shadows.
    internal static partial class EasyTalkWindow
    {
        /// A grey secondary button; a disabled one stays grey.
        static Button Secondary(string text, Action onClick, bool enabled = true, VisualElement lead = null)
        {
            var button = Clickable(onClick);
            button.style.height = Fm27 ? 30f : 28f;   // raised_button height 30px
            Pad(button, 0f, Fm27 ? 14f : 12f, 0f, Fm27 ? 14f : 12f);  // .button 0 14px
            Round(button, 4f);      // the track's 4px
            var label = NoWrap(Fm27 ? Text(text, 13f, Strong) : Text(text, 12f, Main));
            if (lead != null) Line(button, 7f, lead, label);
            else button.Add(label);
            // The Fm27 style returns from its own branch, so the grey colours below apply only to
            // the other style.
            if (Fm27)
            {
                Border(button, RaisedEdge, 1f);
                button.style.backgroundColor = Raised;
                // A disabled Fm27 button keeps the raised colour at 40% opacity and gets no hover,
                // so it never repaints.
                if (!enabled)
                {
                    button.SetEnabled(false);
                    button.style.opacity = .4f;   // the app's own .disabled rule
                    return button;
                }
                // Hover states are 0 at rest, 1 hovered and 2 pressed.
                Hover(button, state => button.style.backgroundColor =
                    state == 1 ? RaisedHover : state == 2 ? RaisedDown : Raised);
                return button;
            }
            // A disabled button gets fixed colours and no hover callbacks.
            if (!enabled)
            {
                // .button.quiet stays the surface colour; nothing brightens it
                button.SetEnabled(false);
                button.style.backgroundColor = White(.03f);
                Border(button, White(.05f), 1f);
                label.style.color = Fainter;
                return button;
            }
            Hover(button, state =>
            {
                button.style.backgroundColor = White(state == 1 ? .14f : state == 0 ? .08f : .04f);
                Border(button, White(state == 1 ? .16f : .06f), 1f);
            });
            return button;
        }

        /// The two year-step arrows: a 24px square mark.
        static Button Step(string text, Action onClick)
        {
            var button = Clickable(onClick);
            // A square RowHeight on both axes, whatever the label.
            button.style.width = RowHeight;
            button.style.height = RowHeight;
            Round(button, 4f);
            var label = Text(text, GroupText, Main);
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            button.Add(label);
            if (onClick == null)   // the boundary year: its arrow renders dark and inert
            {
                button.SetEnabled(false);
                button.style.backgroundColor = White(.02f);
                Border(button, White(.04f), 1f);
                label.style.color = Hex(0x3E4757);
                return button;
            }
            Hover(button, state =>
            {
                if (Fm27)
                {
                    button.style.backgroundColor = state == 1 ? RaisedHover :
                        state == 2 ? RaisedDown : Raised;
                    Border(button, RaisedEdge, 1f);
                    return;
                }
                button.style.backgroundColor = White(state == 2 ? .03f : .08f);
                Border(button, White(.12f), 1f);
            });
            return button;
        }

        /// A borderless control with a cleaned layer stack. `Button`'s flat chrome
        /// strips its shadow frame but keeps the 0px border, hover stylesheet, and
        /// unity-button class — each of which adds its own layer.
        static Button Clickable(Action onClick)
        {
            // Empty text, because callers add their own labels as children.
            var b = new Button { text = "" };
            b.ClearClassList();
            b.style.opacity = 1f;   // the repaint resets its opacity to 0
            b.style.flexDirection = FlexDirection.Row;
            b.style.alignItems = Align.Center;
            b.style.justifyContent = Justify.Center;
            b.style.flexShrink = 0;               // an overflowing row squeezes its children
            b.style.marginLeft = b.style.marginRight = b.style.marginTop = b.style.marginBottom = 0;
            Pad(b, 0, 0, 0, 0);
            Border(b, Color.clear, 0f);   // strip the inherited 1px frame
            // A null onClick leaves the button with no click handler at all.
            if (onClick != null) b.clicked += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(
                new Action(() =>
                {                     // don't let a throw unwind into the engine
                    try { onClick(); }
                    catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {e}"); }
                }));
            return b;
        }

        /// The screen repaint resets a control's opacity to 0, so hover
        /// states are painted here from state, not through pseudo-classes.
        static void Hover(VisualElement element, Action<int> paint)
        {
            // Tracks whether the pointer is still over the element, so a release repaints hover
            // (1) rather than rest (0).
            var inside = false;
            // Paints the rest state now, so the element has its colours before any pointer event
            // arrives.
            paint(0);
            element.RegisterCallback<PointerEnterEvent>(DelegateSupport.ConvertDelegate<
                EventCallback<PointerEnterEvent>>(new Action<PointerEnterEvent>(_ => { inside = true; paint(1); })));
            element.RegisterCallback<PointerLeaveEvent>(DelegateSupport.ConvertDelegate<
                EventCallback<PointerLeaveEvent>>(new Action<PointerLeaveEvent>(_ => { inside = false; paint(0); })));
            element.RegisterCallback<PointerDownEvent>(DelegateSupport.ConvertDelegate<
                EventCallback<PointerDownEvent>>(new Action<PointerDownEvent>(_ => paint(2))),
                TrickleDown.TrickleDown);    // TrickleDown, or the child marks it handled
            element.RegisterCallback<PointerUpEvent>(DelegateSupport.ConvertDelegate<
                EventCallback<PointerUpEvent>>(new Action<PointerUpEvent>(_ => paint(inside ? 1 : 0))),
                TrickleDown.TrickleDown);    // same — else stuck pressed
        }

        /// A label in the game's own text classes and fonts.
        static Label Text(string text, float size, Color color, bool bold = false, bool heading = false, bool center = false)
        {
            // no isElided, or layout copies `name` into the text
            var label = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
            label.ClearClassList();   // own every value that moves a baseline
            foreach (var cls in textClasses) label.AddToClassList(cls);
            // Unity takes headings from its default font asset, not the DOM's
            // Libre Franklin — carry shared_font_bold and shared_font_medium.
            if (heading && hasHeadingFont) label.style.unityFontDefinition = headingFont;
            else if (!heading && hasTextFont) label.style.unityFontDefinition = textFont;
            label.style.fontSize = size;
            label.style.color = color;
            label.style.unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal;
            label.style.whiteSpace = WhiteSpace.Normal;
            // A centred text sits in the middle of its box both ways.
            if (center) label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.overflow = Overflow.Visible;
            label.style.textOverflow = TextOverflow.Clip;
            label.style.marginLeft = label.style.marginRight =
                label.style.marginTop = label.style.marginBottom = 0;
            // Only headings get a bottom pad of ceil(size × 0.15). A 17px heading gets ceil(2.55)
            // = 3px.
            Pad(label, 0, 0, heading ? Mathf.Ceil(size * .15f) : 0f, 0);  // NGS descender pad
            return label;
        }

        static Label NoWrap(Label label)
        {
            label.style.whiteSpace = WhiteSpace.NoWrap;
            label.style.flexShrink = 0;
            return label;
        }

        /// One line that ends in `…` when it cannot fit — only inside a
        /// flex item, whose `min-width:0` lets it shrink below its own width.
        static Label Ellipsis(Label label)
        {
            label.style.whiteSpace = WhiteSpace.NoWrap;
            label.style.overflow = Overflow.Hidden;
            label.style.textOverflow = TextOverflow.Ellipsis;
            label.style.flexShrink = 1;
            label.style.minWidth = 0;
            return label;
        }

        static VisualElement Row() => new VisualElement
        { style = { flexDirection = FlexDirection.Row } };

        static VisualElement Column() => new VisualElement
        { style = { flexDirection = FlexDirection.Column } };

        /// `flex: 1 0 0` — split the free width, shrink in one.
        static T Grow<T>(T element) where T : VisualElement
        {
            element.style.flexGrow = 1f;
            element.style.flexShrink = 1f;
            // A zero basis splits the free width evenly, so grid columns match in width whatever
            // their contents.
            element.style.flexBasis = 0f;
            element.style.minWidth = 0f;   // else a child's no-wrap width blows past any cap
            return element;
        }

        static void Line(VisualElement parent, float gap, System.Collections.Generic.IEnumerable<VisualElement> children)
        {
            var first = true;
            // The gap is written as the left margin of every child after the first, replacing any
            // margin it had. An empty sequence adds nothing.
            foreach (var child in children) { if (!first) child.style.marginLeft = gap; first = false; parent.Add(child); }
        }

        static void Line(VisualElement parent, float gap, params VisualElement[] children)
            => Line(parent, gap, (System.Collections.Generic.IEnumerable<VisualElement>)children);

        static void Stack(VisualElement parent, float gap, System.Collections.Generic.IEnumerable<VisualElement> children)
        {
            var first = true;
            // As in Line, but the gap goes into the top margin.
            foreach (var child in children) { if (!first) child.style.marginTop = gap; first = false; parent.Add(child); }
        }

        static void Stack(VisualElement parent, float gap, params VisualElement[] children)
            => Stack(parent, gap, (System.Collections.Generic.IEnumerable<VisualElement>)children);

        /// <summary>
        /// Percent of the parent's size, so 50 means half.
        /// </summary>
        static StyleLength Pct(double value) => new Length((float)value, LengthUnit.Percent);

        static void Pad(VisualElement element, float top, float right, float bottom, float left)
        {
            element.style.paddingTop = top;
            element.style.paddingRight = right;
            element.style.paddingBottom = bottom;
            element.style.paddingLeft = left;
        }

        static void Border(VisualElement element, Color color, float width = 1f)
        {
            element.style.borderTopColor = color;
            element.style.borderBottomColor = color;
            element.style.borderLeftColor = color;
            element.style.borderRightColor = color;
            element.style.borderTopWidth = width;
            element.style.borderBottomWidth = width;
            element.style.borderLeftWidth = width;
            element.style.borderRightWidth = width;
        }

        static void Round(VisualElement element, float radius)
        {
            element.style.borderTopLeftRadius = radius;
            element.style.borderTopRightRadius = radius;
            element.style.borderBottomLeftRadius = radius;
            element.style.borderBottomRightRadius = radius;
        }

        /// <summary>
        /// Reads 0xRRGGBB with alpha always 1, and bits above the low 24 are masked off. For
        /// example, 0xFF8000 gives (1, 128/255, 0, 1).
        /// </summary>
        static Color Hex(int rgb)
            => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        static Color Alpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

        /// White at the app's alphas.
        static Color White(float alpha) => new Color(1f, 1f, 1f, alpha);

        /// <summary>
        /// Builds the CYTATEC page in a fixed order: filters, a note when potential is unknown, the
        /// top five cards, then the column grid under one heading row, then the footer. Ticks,
        /// settings and choices are read once per call, so any change goes through `redraw` to
        /// show.
        /// </summary>
        public static void ShowCytatec(
            VisualElement over, Texts t, CytatecReader.Reading reading,
            IReadOnlyCollection<long> ticked, Action<long> toggle, Action allOrNone, Action redraw,
            Action<IReadOnlyCollection<long>> scout, Action listAll, CytatecChoices choices)
        {
            var players = reading.Players;
            var cpKnown = reading.CpKnown;   // the CP column is only in the FM27 list
            var showCp = cpKnown && Settings.CytatecShowPotential;
            var showGems = cpKnown && Settings.CytatecShowGems;
            // When gems are hidden the set stays empty, so every card and row below reads "not a
            // gem" without further checks.
            var gems = showGems
                ? players.Where(p => CytatecRules.IsGem(p, players, true)).Select(p => p.Uid).ToHashSet()
                : new HashSet<long>();
            // Only the text before the first ':' of the headline is kept, and a null headline
            // falls back to "CYTATEC". For example, "Headline: more" becomes "Headline".
            cytatecCrumbs = [t.CytatecCrumbPortal, t.CytatecCrumbNews, (reading.Headline ?? "CYTATEC").Split(':')[0].Trim()];
            // A false return stops before anything is added, so the resets below only run for a
            // page that is shown.
            if (!CytatecPage(over, t, t.CytatecTitle, null, CytatecWidth, Close)) return;
            tagTeams = false;       // the toggles reset per reading
            linkNames = false;

            // Filters — above the top five. Each is a checkbox
            // followed by a label: one click toggles either.
            var filters = Row();
            filters.style.alignItems = Align.Center;
            filters.style.flexShrink = 0;
            // Without a known cpKnown the first two filters get a null action and only show
            // their current state; the skip filter always toggles.
            Line(filters, 18f,
                // two artboard-fixed 14px squares gapped 8,
                // chartreuse `foreground` when ticked
                Labelled(showCp, cpKnown ? new Action(() => { Settings.CytatecShowPotential = !Settings.CytatecShowPotential; redraw(); }) : null, t.CytatecPotential),
                Labelled(showGems, cpKnown ? new Action(() => { Settings.CytatecShowGems = !Settings.CytatecShowGems; redraw(); }) : null, t.CytatecGems, ButtonIcons.Diamond(8f, Yellow)),
                Labelled(choices.SkipCostly, choices.FlipSkip, t.CytatecSkipSwitch));
            card.Add(filters);
            // Until the server states the FM27 list (`mode=3`), the app shows no cpKnown.
            if (!cpKnown)
            {
                var note = Text(t.CytatecNoPotential, SmallText, Yellow, true);
                note.style.marginTop = 6f;
                note.style.flexShrink = 0;
                card.Add(note);
            }
            // The top five above the grid — PotentialStore's own TOP_5.
            var top = new VisualElement();
            top.style.flexDirection = FlexDirection.Row;
            top.style.marginTop = 12f;
            top.style.flexShrink = 0;
            // Ranks on the top cards count from 1, in the order TopFive returns.
            Line(top, TinyText,
                CytatecRules.TopFive(players, cpKnown).Select((p, i) => CytatecCard(t, p, i + 1,
                    ticked.Contains(p.Uid), gems.Contains(p.Uid), showCp, choices, toggle)));
            card.Add(top);

            // The page's single list block: its 3-column grid under one heading,
            // never one box per column. Heading and controls share a row because
            // the game's one slot for them is above the whole block.
            var block = NativeBox(0f);
            block.style.marginTop = 12f;
            block.style.flexShrink = 0;             // a squeeze cuts rows, never this border
            var head = Row();
            head.style.alignItems = Align.Center;
            head.style.flexShrink = 0;              // an overflowing bar squeezes its children
            Pad(head, TinyText, 12f, TinyText, 12f);
            head.style.borderBottomWidth = 1f;
            head.style.borderBottomColor = NativeLine;
            // Count, then shortlist filters, then the toggle — in that order.
            var allTicked = CytatecRules.AllTicked(ticked, players, choices.SkipCostly);
            var bar = new List<VisualElement>
            {
                // cp_list_header_message_unactive_count — 17px white
                NoWrap(Text(string.Format(t.CytatecListTitle, players.Count).ToUpperInvariant(), 17f, NativeWhite, true, true)),
                Grow(new VisualElement { pickingMode = PickingMode.Ignore }),
                // The shortlist checkbox, then its filter (shortlist_select, named
                // for the shortlist rather than its filtering).
                Labelled(choices.ShortlistOn, choices.FlipShortlist, t.CytatecShortlist, ButtonIcons.Star(9f, Yellow))
            };
            // Three states: null shows a placeholder ellipsis, an empty list shows the
            // no-shortlist text, and the dropdowns appear only when there is at least one
            // shortlist.
            if (choices.Shortlists == null)
                bar.Add(NoWrap(Text("…", SmallText, NativeMuted)));
            else if (choices.Shortlists.Count == 0)
                bar.Add(NoWrap(Text(t.CytatecNoShortlist, SmallText, NativeMuted)));
            else
            {
                var listWords = choices.Shortlists.Select(name => ShortlistName(t, name)).ToList();
                // A pick is mapped back by its position in listWords, which is built in the same
                // order as Shortlists.
                bar.Add(Dropdown(ShortlistName(t, choices.Shortlist), listWords, ShortlistName(t, choices.Shortlist),
                    words => choices.PickShortlist(choices.Shortlists[listWords.IndexOf(words)]), 150f, !choices.ShortlistOn));
                // A second dropdown for the scouting duration.
                var times = choices.Durations;
                // The duration dropdown is left out when no durations are given.
                if (times != null && times.Count > 0)
                {
                    var now = times.FirstOrDefault(d => d.Id == choices.Duration).Name ?? times[0].Name;
                    bar.Add(Dropdown(now, times.Select(d => d.Name).ToList(), now,
                        words => choices.PickDuration(times.First(d => d.Name == words).Id), 130f, !choices.ShortlistOn));
                }
            }
            bar.Add(Spacer(4f));
            bar.Add(Plain(allTicked ? t.CytatecClearAll : t.CytatecSelectAll, allOrNone));
            Line(head, TinyText, bar);
            block.Add(head);
            var columns = Row();
            // Players down the columns: CytatecPerColumn rows to a column,
            // wrapping right.
            for (var start = 0; start < players.Count; start += CytatecPerColumn)
            {
                var column = Grow(Column());
                // Each column carries its own header.
                column.Add(CytatecHeader(t, showCp));
                // The zebra count restarts in each column, so every column's first row is
                // unstriped.
                var rowInColumn = 0;
                foreach (var p in players.Skip(start).Take(CytatecPerColumn))
                    column.Add(CytatecRow(t, p, rowInColumn++ % 2 == 1, ticked.Contains(p.Uid), gems.Contains(p.Uid),
                        showCp, choices, toggle));
                // CYTATEC's column rules: 1px lines only between columns.
                if (start > 0) { column.style.borderLeftWidth = 1f; column.style.borderLeftColor = NativeLine; }
                columns.Add(column);
            }
            block.Add(columns);
            card.Add(block);

            var ownClub = players.Where(p => p.OwnClub).Select(p => p.Name + " (" + string.Format(t.CytatecRank, p.Rank) + ")").ToList();
            // A copy taken now, so the scout button sends the ticks as drawn even if `ticked`
            // changes before the click.
            var chosen = ticked.ToList();
            // Grow lets the left slot take the free width, pushing the buttons to the right.
            var footer = Grow(Column());      // the left slot keeps the row's height
            if (ownClub.Count > 0) footer.Add(Ellipsis(Text(string.Format(t.CytatecOwnClub, string.Join(", ", ownClub)), SmallText, NativeMuted)));
            // The game holds the box and says why the server has not produced the list.
            if (!CytatecGame.ScoutConfirmed) footer.Add(Ellipsis(Text(t.CytatecScoutWaiting, SmallText, NativeMuted)));
            var price = CytatecRules.TotalPrice(ticked, players);
            // The price part is appended only when the total is above zero.
            var label = string.Format(t.CytatecScoutButton, chosen.Count) + (price > 0 ? " · " + choices.Money(price) : "");

            // The strip's rule and inset, and one height across its slots.
            card.Add(NativeRule());
            // List-all needs at least one shortlist, counting a null list as none. Scout needs a
            // tick and a confirmed server list.
            Footer(footer,
                Plain(t.Cancel, Close),
                Plain(t.CytatecListAllButton, listAll, (choices.Shortlists?.Count ?? 0) > 0),
                Primary(label, () => scout(chosen), chosen.Count > 0 && CytatecGame.ScoutConfirmed));
        }
    }
}
