using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks {
    static partial class EasyTalkWindow {
        static Label PriceText(Texts t, CytatecPlayer p, CytatecChoices choices, float size) {
            // Order matters: busy wins over any price. A null price shows "-" once prices are read
            // and "…" while they are still being read.
            if (p.InProgress) return Ellipsis(Text(t.CytatecBusy, TinyText, NativeMuted));
            if (p.Price == null) return NoWrap(Text(choices.PricesRead ? "-" : "…", TinyText, NativeMuted));
            if (!p.Costly) return NoWrap(Text(t.CytatecFree, TinyText, NativeGreen, true));
            // A costly player whose price is zero or below shows "?" rather than an amount.
            return NoWrap(Text(p.Price > 0 ? choices.Money(p.Price.Value) : "?", size, NativeWhite, true, true));
        }

        // The window title bar: flushed, 50 tall, the bar-back fill, bold white
        // title, 1px line edge, and a chevron trail. Bleeds out 14px each
        // side and 10 up so it sits against the card edges.
        static void NativeTitleBar(string titleText, System.Collections.Generic.IReadOnlyList<string> trail,
                                   (string, string)? help = null) {
            var bar = Row();
            bar.style.alignItems = Align.Center;
            bar.style.flexShrink = 0;
            bar.style.height = 50;
            bar.style.marginLeft = -14;
            bar.style.marginRight = -14;
            bar.style.marginTop = -10;
            bar.style.marginBottom = 12;
            Pad(bar, 0, GroupText, 0, ColumnGap);
            bar.style.backgroundColor = NativeBarBack;
            bar.style.borderBottomWidth = 1;
            bar.style.borderBottomColor = NativeLine;
            bar.style.borderTopLeftRadius = 5;
            bar.style.borderTopRightRadius = 5;

            var kids = new System.Collections.Generic.List<VisualElement>();
            // A null title leaves the trail first. ToUpperInvariant keeps the culture from
            // changing letter forms.
            if (titleText != null) kids.Add(NoWrap(Text(titleText.ToUpperInvariant(),
                21, NativeWhite, true, true)));
            var trailRow = Row();
            trailRow.style.alignItems = Align.Center;
            var steps = new System.Collections.Generic.List<VisualElement>();
            // A chevron goes before every step but the first, so 3 crumbs give 5 elements. The
            // last crumb is dim and the rest muted. trail must not be null; an empty one gives an
            // empty row.
            for (int i = 0; i < trail.Count; i++) {
                if (i > 0) steps.Add(ButtonIcons.Chevron(NativeMuted));
                steps.Add(NoWrap(Text(trail[i], SmallText,
                    i == trail.Count - 1 ? NativeDim : NativeMuted)));
            }
            Line(trailRow, 5, steps);
            kids.Add(trailRow);
            // This spacer takes the free width so help and close sit at the right end. Ignore
            // keeps it from taking clicks.
            kids.Add(Grow<VisualElement>(new VisualElement { pickingMode = PickingMode.Ignore }));
            if (help.HasValue) {
                var h = help.Value;
                // Declared first and assigned after, because a lambda cannot use a local inside
                // that local's own initializer. The click handler needs the button itself.
                Button ask = null;
                // A click toggles the help detail. Hover below also shows it on enter and hides it
                // on leave.
                ask = Clickable(() => { if (detail == null) ShowHelp(ask, h); else HideDetail(); });
                ask.style.width = 28;
                ask.style.height = 28;
                Round(ask, GroupText);
                Border(ask, Hex(0xF0508F), 1);
                ask.Add(NoWrap(Text("?", 16, NativeWhite, true)));
                Hover(ask, state => ask.style.backgroundColor = state == 1
                    ? Hex(0xE62E7D) : state == 0 ? SwitchPink : Hex(0xB00C5B));
                // Under Il2CppInterop a managed Action must be converted to the IL2CPP
                // EventCallback type before RegisterCallback accepts it.
                ask.RegisterCallback<PointerEnterEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(
                    new System.Action<PointerEnterEvent>(_ => ShowHelp(ask, h))));
                ask.RegisterCallback<PointerLeaveEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerLeaveEvent>>(
                    new System.Action<PointerLeaveEvent>(_ => HideDetail())));
                kids.Add(ask);
            }
            // With no dismiss set, the close button does nothing.
            var close = Clickable(() => dismiss?.Invoke());
            close.style.width = 28;
            close.style.height = 28;
            Round(close, 4);
            Border(close, NativeEdge, 1);
            close.Add(ButtonIcons.Cross(NativeWhite));
            Hover(close, state => close.style.backgroundColor = state == 1
                ? NativeButtonHover : state == 0 ? NativeButton : NativeButtonDown);
            kids.Add(close);
            Line(bar, GroupText, kids);
            card.Add(bar);
        }

        // A plain button, 30 high; a disabled one is faded and takes no hover.
        static Button Plain(string text, System.Action onClick, bool enabled = true) {
            var b = Clickable(onClick);
            // This height is the dropdown's too, so the two sit level.
            b.style.height = 30;
            b.style.flexShrink = 0;
            Pad(b, 0, GroupText, 0, GroupText);
            Round(b, 4);
            Border(b, NativeEdge, 1);
            b.style.backgroundColor = NativeButton;
            b.Add(NoWrap(Text(text, 13, NativeWhite)));
            // A disabled button returns before Hover is attached, so it never changes colour.
            if (!enabled) {
                b.SetEnabled(false);
                b.style.opacity = 0.4f;
                return b;
            }
            // Hover state 1 takes the hover colour, 0 the resting one, and any other the pressed
            // one.
            Hover(b, state => b.style.backgroundColor = state == 1 ? NativeButtonHover
                : state == 0 ? NativeButton : NativeButtonDown);
            return b;
        }

        // Dark box, line edge, 6r; padded evenly all round.
        static VisualElement NativeBox(float padding) {
            var box = Column();
            box.style.backgroundColor = NativeCard;
            Border(box, NativeLine, 1);
            Round(box, 6);
            Pad(box, padding, padding, padding, padding);
            return box;
        }

        // A 1px rule in the line colour, 12 below what comes before it.
        static VisualElement NativeRule() {
            // Ignore lets clicks pass through, and flexShrink 0 keeps the rule 1px in a squeezed
            // column.
            return new VisualElement {
                pickingMode = PickingMode.Ignore,
                style = { height = 1, flexShrink = 0, marginTop = 12, backgroundColor = NativeLine }
            };
        }

        // The toggles are switches rather than ticked squares: the track pink when it
        // is on and the darker track when it is off, with the handle at the end the
        // value names.
        static Button NativeSwitch(bool on, System.Action toggle) {
            var track = Clickable(toggle);
            track.style.width = 32;
            track.style.height = 18;
            track.style.flexShrink = 0;
            // The handle's end follows the value: FlexEnd puts it right when on.
            track.style.justifyContent = on ? Justify.FlexEnd : Justify.FlexStart;
            Pad(track, 0, 3, 0, 3);
            Round(track, 9);
            track.style.backgroundColor = on ? SwitchPink : NativeOff;
            track.Add(Dot(12, on ? NativeWhite : Hex(0xC9CED6)));
            Hover(track, state => track.style.opacity = state == 1 ? 0.85f : 1);
            return track;
        }

        // The dropdown closed: 30 high, field fill, line edge, with caption and
        // chevron; a click opens the panel below it.
        static VisualElement Dropdown(string shown, System.Collections.Generic.IReadOnlyList<string> options,
                                     string chosen, System.Action<string> pick, float width, bool faded) {
            Button button = null;
            button = Clickable(() => OpenOptions(button, options, chosen, pick));
            button.style.flexDirection = FlexDirection.Row;
            button.style.alignItems = Align.Center;
            button.style.flexShrink = 0;
            button.style.width = width;
            button.style.height = 30;
            Pad(button, 0, TinyText, 0, 12);
            Round(button, 4);
            Border(button, NativeEdge, 1);
            button.style.backgroundColor = NativeField;
            Hover(button, state => button.style.backgroundColor = state == 1
                ? NativeButtonHover : state == 0 ? NativeField : NativeButtonDown);
            var value = Grow(Ellipsis(Text(shown ?? "…", SmallText, NativeWhite)));
            Line(button, 8, value, ButtonIcons.ChevronDown(NativeWhite));
            // Fading is visual only; the click still opens the options.
            if (faded) button.style.opacity = 0.5f;
            return button;
        }

        // The option panel, laid out against the card rather than the body, under a
        // cover that closes it on any click outside. Rows rest transparent, the chosen
        // one tinted steel.
        static void OpenOptions(VisualElement button, System.Collections.Generic.IReadOnlyList<string> options,
                                string chosen, System.Action<string> pick) {
            CloseOptions();
            // A button with no panel has no usable worldBound. Without a card there is nothing to
            // lay against, so nothing opens. The earlier CloseOptions keeps at most one panel
            // open.
            if (card == null || button.panel == null) return;
            openCover = new VisualElement { pickingMode = PickingMode.Position };
            openCover.style.position = Position.Absolute;
            openCover.style.left = 0;
            openCover.style.top = 0;
            openCover.style.right = 0;
            openCover.style.bottom = 0;
            openCover.RegisterCallback<PointerDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(
                new System.Action<PointerDownEvent>(e => { e.StopPropagation(); CloseOptions(); })));
            openOptions = Column();
            openOptions.style.position = Position.Absolute;
            var window = card.worldBound;
            // The card may be drawn scaled, so world offsets are divided by its world-to-layout
            // ratio to get card units. A card laid out 600 wide but 900 wide on screen gives 1.5,
            // and a button 300 world px in lands at left 200. Before layout the width is 0, so 1
            // is used instead of dividing by zero.
            float scale = card.layout.width > 0 ? window.width / card.layout.width : 1f;
            openOptions.style.left = (button.worldBound.xMin - window.xMin) / scale;
            openOptions.style.top = (button.worldBound.yMax - window.yMin) / scale + 2;
            // layout.width is already in local units, so unlike left and top it needs no scaling.
            openOptions.style.width = button.layout.width;
            openOptions.style.backgroundColor = NativeCard;
            Border(openOptions, NativeEdge, 1);
            Round(openOptions, 4);
            Pad(openOptions, 3, 0, 3, 0);
            foreach (var o in options) {
                bool isOn = o == chosen;
                // The panel is removed before pick runs, so whatever pick builds never finds the
                // old panel still in place.
                var optionRow = Clickable(() => { CloseOptions(); pick(o); });
                optionRow.style.flexDirection = FlexDirection.Row;
                optionRow.style.alignItems = Align.Center;
                optionRow.style.height = 26;
                Pad(optionRow, 0, 12, 0, 12);
                var resting = isOn ? Alpha(Steel, 0.45f) : Color.clear;
                optionRow.style.backgroundColor = resting;
                Hover(optionRow, state => optionRow.style.backgroundColor = state == 1
                    ? NativeButtonHover : state == 0 ? resting : NativeButtonDown);
                optionRow.Add(Grow(Ellipsis(Text(o, SmallText, NativeWhite, isOn))));
                openOptions.Add(optionRow);
            }
            // The cover goes in before the panel so the panel draws above it. Otherwise the cover
            // would take the clicks meant for the option rows.
            card.Add(openCover);
            card.Add(openOptions);
        }

        // Takes the option panel and its cover out of the hierarchy.
        static void CloseOptions() {
            openOptions?.RemoveFromHierarchy();
            openCover?.RemoveFromHierarchy();
            openCover = null;
            openOptions = null;
        }

        // Work in progress: a count and the player in hand, with a bar that moves with
        // the count; a zero-length count moves nothing rather than dividing by zero.
        public static void ShowCytatecProgress(VisualElement over, Texts t, string playerName,
                                            int done, int total, System.Action stop, string shortlist = null) {
            // A named list plays its own copy: shortlisting is the whole ask there.
            string count = shortlist == null ? string.Format(t.CytatecSending, done, total)
                : $"{ShortlistName(t, shortlist)} · {done}/{total}";
            // If the page does not open, nothing else is built.
            if (!CytatecPage(over, t, t.CytatecTitle, count, 520, stop)) return;
            var body = NativeBox(12);
            body.style.marginTop = TinyText;
            body.Add(Ellipsis(Text(playerName, 18, NativeWhite, true, true)));
            var track = Row();
            track.style.height = 6;
            track.style.marginTop = 8;
            track.style.backgroundColor = White(0.08f);
            Round(track, 3);
            var fill = new VisualElement();
            // 100.0 keeps the division in double, so 3 of 8 gives 37.5 rather than 0.
            fill.style.width = Pct(total == 0 ? 0 : 100.0 * done / total);
            fill.style.backgroundColor = Steel;
            Round(fill, 3);
            track.Add(fill);
            body.Add(track);
            card.Add(body);
            card.Add(NativeRule());
            Footer(null, Plain(t.Stop, stop));
        }

        // What came of a run: the counts, then the shortlist line under a star, then
        // who was not sent to and why, if anyone was.
        public static void ShowCytatecSummary(VisualElement over, Texts t,
                                           System.Collections.Generic.IReadOnlyList<(CytatecPlayer, ScoutOutcome, string)> outcomes,
                                           string shortlist, string duration, int listed, int notListed,
                                           bool listOnly = false) {
            var (sent, already, skipped, refused) = CytatecRules.Summarize(System.Linq.Enumerable.Select(outcomes, o => o.Item2));
            // A named-list run has no requests to count: shortlisting is the whole ask, and
            // "0 Sent" three times over was noise dressing a one-line answer.
            if (!CytatecPage(over, t, listOnly ? ShortlistName(t, shortlist) : t.CytatecSummaryTitle, null, 640, Close)) return;
            if (!listOnly) {
                var counts = NativeBox(12);
                counts.style.flexDirection = FlexDirection.Row;
                var figures = new System.Collections.Generic.List<VisualElement> {
                    Figure(sent, t.CytatecSent, NativeGreen), Figure(already, t.CytatecAlready, NativeDim)
                };
                // Skipped appears only when nonzero. Sent, already and refused always show, even
                // at 0.
                if (skipped > 0) figures.Add(Figure(skipped, t.CytatecSkipped, Yellow));
                figures.Add(Figure(refused, t.CytatecRefused, Red));
                Line(counts, 40, figures);
                card.Add(counts);
            }
            if (shortlist != null) {
                var ribbon = Row();
                ribbon.style.alignItems = Align.Center;
                ribbon.style.marginTop = 8;
                // A null duration formats as empty text.
                string line = string.Format(t.CytatecShortlistedFor, listed, ShortlistName(t, shortlist),
                                            duration ?? "");
                // The missing count belongs on the line that names the shortlist.
                if (notListed > 0) line += " · " + string.Format(t.CytatecShortlistMissed, notListed);
                Line(ribbon, 6, ButtonIcons.Star(TinyText, Yellow), Ellipsis(Text(line, SmallText, NativeText)));
                card.Add(ribbon);
            }
            // Everything but Sent counts as notable, and a list-only run hides these rows.
            var notable = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(outcomes, o => o.Item2 != ScoutOutcome.Sent));
            if (notable.Count > 0 && !listOnly) {
                var note = NativeBox(12);
                note.style.marginTop = TinyText;
                Stack(note, 4, System.Linq.Enumerable.Select(notable, o => {
                    var rowEl = Row();
                    rowEl.style.alignItems = Align.Center;
                    bool already = o.Item2 == ScoutOutcome.AlreadyScouting;
                    bool skip = o.Item2 == ScoutOutcome.Skipped;
                    Line(rowEl, 8, NoWrap(Text(o.Item1.Name, 12, NativeWhite, true)),
                        NoWrap(Text(already ? t.CytatecAlready : skip ? t.CytatecSkipped : t.CytatecRefused,
                            SmallText, already ? NativeDim : skip ? Yellow : Red)),
                        Ellipsis(Text(already ? "" : (o.Item3 ?? t.CytatecNoReason), SmallText, NativeMuted)));
                    return rowEl;
                }));
                card.Add(note);
            }
            card.Add(NativeRule());
            Footer(null, Primary(t.Close, Close));
        }

        // One figure in the colour that says what it means, over its label.
        static VisualElement Figure(int count, string label, Color color) {
            var el = Column();
            el.Add(NoWrap(Text(count.ToString(), 22, color, true, true)));
            el.Add(NoWrap(Text(label, SmallText, NativeDim)));
            return el;
        }

        // Reading the player list; a failure swaps the dots for a red cross.
        public static int ShowCytatecLoading(VisualElement over, Texts t, bool failed) {
            // The loading page is the first one the portal ever builds, so the crumb
            // trail comes from here.
            cytatecCrumbs ??= new[] { t.CytatecCrumbPortal, t.CytatecCrumbNews, "CYTATEC" };
            // pageNumber is returned even when the page did not open.
            if (!CytatecPage(over, t, t.CytatecTitle, null, 480, Close)) return pageNumber;
            var body = NativeBox(12);
            body.style.flexDirection = FlexDirection.Row;
            body.style.alignItems = Align.Center;
            if (failed) {
                Line(body, TinyText, ButtonIcons.SmallCross(Red), Text(t.CytatecNoList, 12, NativeText));
            } else {
                var dots = Row();
                // Three dots fade from full to 0.3 alpha, left to right.
                Line(dots, 4, new[] { 1f, 0.6f, 0.3f }.Select(a => Dot(5, Alpha(Steel, a))));
                Line(body, TinyText, dots, Text(t.CytatecReading, 12, NativeText));
            }
            card.Add(body);
            card.Add(NativeRule());
            Footer(null, Plain(t.Close, Close));
            return pageNumber;
        }

        // A page under the CYTATEC crumb trail; false if it did not open.
        static bool CytatecPage(VisualElement over, Texts t, string titleText, string subtitleText,
                            float width, System.Action onDismiss) {
            return Page(over, t, width, titleText, subtitleText, onDismiss, 0, cytatecCrumbs, Yellow,
                        true, true, null);
        }

        /// <summary>
        /// An empty name stands for the default shortlist. Null passes through unchanged, so
        /// callers check for it first.
        /// </summary>
        static string ShortlistName(Texts t, string name) => name == "" ? t.CytatecDefaultShortlist : name;

        // A switch, then an optional lead, then the label; faded when there is nothing to toggle.
        static VisualElement Labelled(bool on, System.Action toggle, string words, VisualElement lead = null) {
            var row = Row();
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0;
            var kids = new System.Collections.Generic.List<VisualElement> { NativeSwitch(on, toggle) };
            if (lead != null) kids.Add(lead);
            kids.Add(NoWrap(Text(words, SmallText, NativeText)));
            Line(row, 8, kids);
            // A null toggle still builds the switch; only the opacity marks it inert.
            if (toggle == null) row.style.opacity = 0.5f;
            return row;
        }

        // Names over 16 characters become the first initial and what follows the first
        // space; shorter ones are left alone.
        static string CardName(string name) {
            // A 20-character "Aaaaaaa Bbbbbbbbbbbb" becomes "A. Bbbbbbbbbbbb". Only the first
            // space counts, and the result may still run past 16.
            if (string.IsNullOrEmpty(name) || name.Length <= 16) return name;
            int space = name.IndexOf(' ');
            // With no space, or a space at index 0, the name is kept whole.
            return space <= 0 ? name : $"{name[0]}. {name[(space + 1)..]}";
        }
    }
}
