/*
 * Builds the UI Toolkit pieces of the training-talk window: a floating help card, attribute lists,
 * count figures, player name lines, team chips and tags, rating pills, talk tags and buttons, each
 * returned as a plain element for the caller to place. They share state held elsewhere in the
 * partial class: `backdrop` hosts the help card, `detail` remembers the open card so `HideDetail`
 * can remove it, `hookedFaces` records previews already given a hover handler, and
 * `confirmGradient` caches the button texture. Most looks branch on `Fm27`. Every click handler
 * built here catches and logs exceptions, so a failing action does not escape the UI event
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using FM.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

/// <summary>The whole window: a scrim, a panel, the header, the body, and the detail card.</summary>
internal static partial class EasyTalkWindow {
    /// <summary>
    /// `PinkButtons` and `NativeLook` read the same flag, `Fm27`, so they always agree.
    /// </summary>
    internal static bool PinkButtons => Fm27;
    internal static bool NativeLook => Fm27;

    // ---------------------------------------------------------------------
    // Detail
    // ---------------------------------------------------------------------

    static void ShowHelp(VisualElement anchor, (string Title, string Body) help) {
        // Clears any earlier card first, so at most one help card is shown at a time.
        HideDetail();
        // Until the backdrop is attached to a panel its world bounds are not laid out, so
        // positioning would be meaningless and nothing is shown.
        if (backdrop?.panel == null) return;

        var card = Column();
        card.style.position = Position.Absolute;
        card.style.width = 340;
        card.style.backgroundColor = DetailBack;
        Border(card, White(0.14f), 1f);
        Round(card, 6);
        Pad(card, TinyText, 12, SmallText, 12);
        card.Add(UpperTitle(help.Title));
        var body = Text(help.Body, SmallText, Main);
        body.style.marginTop = 6;
        card.Add(body);
        // Turns off picking on the card's contents so they do not catch pointer events.
        foreach (var node in GameUi.Descendants(card)) node.pickingMode = PickingMode.Ignore;

        var anchorBounds = anchor.worldBound;
        var backdropBounds = backdrop.worldBound;
        // Aligns the card's right edge with the anchor's right edge, in backdrop-local
        // coordinates, and keeps it at least 8 from the backdrop's left edge. With anchor xMax 500
        // and backdrop x 100 the left is 500 - 100 - 340 = 60; with anchor xMax 300 it would be
        // -140, so 8 is used.
        card.style.left = Math.Max(8, anchorBounds.xMax - backdropBounds.x - 340);
        // Places the card 6 below the anchor's bottom edge.
        card.style.top = anchorBounds.yMax - backdropBounds.y + 6;
        backdrop.Add(card);
        detail = card;
    }

    /// <summary>
    /// Builds a header row with the arrow and "label (count)", then a comma-separated list of the
    /// names below it. An empty list still gives the header, showing a count of 0, over an empty
    /// line.
    /// </summary>
    static VisualElement Attributes(
        string label, IReadOnlyList<string> names, Color tone, VisualElement arrow) {
        var group = Column();
        group.style.marginTop = 8;
        var row = Row();
        row.style.alignItems = Align.Center;
        Line(row, 5, arrow, NoWrap(Text($"{label} ({names.Count})", SmallText, tone, bold: true)));
        var list = Text(string.Join(", ", names), SmallText, Main);
        list.style.marginTop = 2;
        group.Add(row);
        group.Add(list);
        return group;
    }

    static void HideDetail() {
        detail?.RemoveFromHierarchy();
        detail = null;
    }

    /// <summary>
    /// Wraps the action so an exception is logged rather than thrown out of the click callback.
    /// </summary>
    static void OnClick(VisualElement element, Action act) {
        element.RegisterCallback<ClickEvent>(_ => {
            try { act(); } catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {e}"); }
        });
    }

    static Label Empty(string text, Color color) {
        var label = Text(text, SmallText, color);
        label.style.marginTop = 8;
        label.style.marginBottom = 2;
        return label;
    }

    static VisualElement Figures(float gap, params VisualElement[] figures) {
        var row = Row();
        row.style.marginTop = 6;
        Line(row, gap, figures);
        return row;
    }

    /// <summary>
    /// With `Mark.None`, or any value the switch does not list, no icon is made and the number
    /// stands alone. Otherwise the arrow or cross sits 6 to the left of the number. The label goes
    /// under it.
    /// </summary>
    static VisualElement Figure(int value, string label, Mark mark = Mark.None) {
        var count = Row();
        count.style.alignItems = Align.Center;
        var number = Text(value.ToString(), FigureText, Main, bold: true);
        var icon = mark switch {
            Mark.Up => ButtonIcons.ArrowUp(Green),
            Mark.Down => ButtonIcons.ArrowDown(Red),
            Mark.Cross => ButtonIcons.SmallCross(Dim),
            _ => null,
        };
        if (icon == null) count.Add(number);
        else Line(count, 6, icon, number);

        var holder = Column();
        Stack(holder, 0, count, NoWrap(Text(label, SmallText, Labels)));
        return holder;
    }

    // ---------------------------------------------------------------------
    // Pieces
    // ---------------------------------------------------------------------

    static VisualElement NameLine(
        SquadPlayer player, Color nameColor, Color positionColor, bool withPosition = true,
        int photo = 0, bool stacked = false, string under = null, bool preview = false, bool bold = false) {
        var line = Row();
        line.style.alignItems = Align.Center;
        Grow(line);
        line.style.overflow = Overflow.Hidden;

        var name = Ellipsis(Text(player.Name, 12, nameColor, bold));
        // The name becomes a link only when linking is switched on and a handler is set.
        if (linkNames && openPlayer != null) {
            name.pickingMode = PickingMode.Position;
            name.RegisterCallback<PointerEnterEvent>(_ => name.style.color = LinkHover);
            name.RegisterCallback<PointerLeaveEvent>(_ => name.style.color = nameColor);
            // Copies the uid and handler into locals, so the click uses the values current when
            // the line was built, not later changes to `openPlayer`.
            var uid = player.Uid;
            var open = openPlayer;
            name.RegisterCallback<ClickEvent>(click => {
                // Stops the click here so click handlers on ancestor elements, such as a clickable
                // row, do not also run.
                click.StopPropagation();
                try { open(uid); }
                catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {e}"); }
            });
        }

        var parts = new List<VisualElement>();
        if (photo > 0) parts.Add(PlayerPhotos.For(player, personOf(player.Uid), photo));
        VisualElement face;
        // The preview is asked for only when `preview` and `Fm27` are both true. A null result
        // adds nothing.
        if (preview && Fm27 && (face = PlayerPreview.For(player.Uid, personOf(player.Uid), "table")) != null) {
            // `HashSet.Add` returns false for an element already hooked, so a preview that is
            // handed back again does not gain a second handler. Hovering a face closes the help
            // card.
            if (hookedFaces.Add(face.Pointer))
                face.RegisterCallback<PointerEnterEvent>(_ => HideDetail());
            parts.Add(face);
        }
        var block = new List<VisualElement> { name };
        var team = TeamTag(player);
        if (team != null) block.Add(team);
        // `under` replaces the position text when given. The second line is left out when
        // `withPosition` is false or the text is null or empty.
        var line2 = under ?? player.Position;
        var showLine = withPosition && !string.IsNullOrEmpty(line2);
        // Stacked puts the name and team tag on one row with the second line beneath, in a column
        // that grows. Otherwise every piece sits on the same row.
        if (stacked) {
            var pair = Row();
            pair.style.alignItems = Align.Center;
            pair.style.overflow = Overflow.Hidden;
            Line(pair, 6, block);
            var both = Column();
            Grow(both);
            both.Add(pair);
            if (showLine) {
                var position = Ellipsis(Text(line2, TinyText, positionColor));
                position.style.marginTop = 1;
                both.Add(position);
            }
            parts.Add(both);
        } else {
            parts.AddRange(block);
            if (showLine) parts.Add(NoWrap(Text(line2, TinyText, positionColor)));
        }
        Line(line, 8, parts);
        return line;
    }

    static VisualElement TeamTag(SquadPlayer player, bool always = false) {
        // Returns null when team tags are off and not forced by `always`, when the player has no
        // team, or when the team is the main team. The short name is used when present, else the
        // full name.
        if (!(tagTeams | always) || player.Team == null || player.Team.IsMain) return null;
        var tag = new VisualElement { style = { flexShrink = 0 } };
        Pad(tag, 0, 4, 0, 4);
        Round(tag, 3);
        Border(tag, Fm27 ? RaisedEdge : Alpha(Yellow, 0.4f));
        var teamName = string.IsNullOrEmpty(player.Team.ShortName) ? player.Team.Name : player.Team.ShortName;
        tag.Add(NoWrap(Text(teamName, TinyText, Fm27 ? Dim : Alpha(Yellow, 0.9f), bold: true)));
        return tag;
    }

    static Label More(Texts t, int hidden) {
        var remainder = Text(string.Format(t.AndMore, hidden), SmallText, Muted);
        remainder.style.marginTop = 4;
        remainder.style.marginBottom = 2;
        return remainder;
    }

    /// <summary>All teams, then the club's teams.</summary>
    static VisualElement TeamChips(
        Texts t, IReadOnlyList<(SquadTeam, int)> teams,
        IReadOnlyCollection<long> chosen, Action<long?> toggle, string label) {
        var row = Row();
        row.style.alignItems = Align.Center;
        row.style.flexWrap = Wrap.Wrap;
        var parts = new List<VisualElement>();
        if (label != null) parts.Add(NoWrap(Text(label, SmallText, Labels)));
        parts.Add(Chip(
            t.AllTeams, teams.Sum(team => team.Item2), teams.All(team => chosen.Contains(team.Item1.Type)),
            () => toggle(null)));
        foreach (var (team, n) in teams)
            parts.Add(Chip(team.Name, n, chosen.Contains(team.Type), () => toggle(team.Type)));
        Line(row, 6, parts);
        return row;
    }

    static Button Chip(string name, int players, bool on, Action onClick) {
        var chip = Clickable(onClick);
        chip.style.height = 22;
        Pad(chip, 0, 9, 0, 7);
        Round(chip, SmallText);

        // The box that says whether the chip is on.
        var box = new VisualElement {
            style = { width = 12, height = 12, flexShrink = 0, alignItems = Align.Center, justifyContent = Justify.Center },
        };
        Round(box, 3);
        // An on chip gets a filled box with a check, and an off chip gets an outlined box.
        if (on) {
            box.style.backgroundColor = Accent;
            box.Add(ButtonIcons.Check(TinyText, Fm27 ? Strong : WindowBack));
        } else {
            Border(box, White(0.35f), 1.5f);
        }

        Line(chip, 6, box, NoWrap(Text(name, SmallText, on ? Main : Dim)),
            NoWrap(Text(players.ToString(), SmallText, Muted, bold: true)));
        // With `Fm27`, states 0 and 1 get the resting and hover colours and any other state gets
        // the third colour, while the border marks whether the chip is on. Without `Fm27`, the on
        // and off chips keep different opacities in every state.
        Hover(chip, state => {
            if (Fm27) {
                chip.style.backgroundColor = state == 1 ? RaisedHover
                    : state == 0 ? Raised : RaisedDown;
                Border(chip, on ? Accent : RaisedEdge);
                return;
            }
            chip.style.backgroundColor = on
                ? White(state == 0 ? 0.08f : 0.12f) : White(state == 0 ? 0f : 0.05f);
            Border(chip, White(on ? 0.12f : 0.1f));
        });
        return chip;
    }

    static VisualElement RatingPill(Texts t, double? rating, bool faded = false) {
        var pill = new VisualElement {
            style = {
                width = 36, height = 16, flexShrink = 0,
                alignItems = Align.Center, justifyContent = Justify.Center,
            },
        };
        Round(pill, 3);
        // The colour follows the shown value, `TalkRules.Shown(r)`, while the text comes from the
        // raw rating. A shown value of 7.8 or more is high, below 6.0 is low, and anything else,
        // including a null rating, is mid. `faded` overrides the colour entirely.
        var shown = rating is { } r ? TalkRules.Shown(r) : (double?)null;
        pill.style.backgroundColor = faded ? White(0.06f)
            : shown is >= 7.8 ? PillHigh : shown is < 6.0 ? PillLow : PillMid;
        pill.Add(Text(t.Rating(rating), SmallText, faded ? Dim : PillText, bold: true));
        return pill;
    }

    static Color RatingTone(double rating, TalkSettings s) {
        var shown = TalkRules.Shown(rating);
        // With rating talks off every rating is neutral. Praise is checked first, so if the praise
        // and criticism ranges overlap, praise wins.
        if (!s.RatingTalks) return Neutral;
        return shown >= s.PraiseFrom ? Green : shown <= s.CriticiseUpTo ? Red : Neutral;
    }

    /// <summary>
    /// Development talks get the full colour and rating talks get the same colour at half alpha.
    /// Kinds not listed fall back to a fixed dark colour.
    /// </summary>
    static Color ShareColor(TalkKind kind) => kind switch {
        TalkKind.PraiseDevelopment => Green,
        TalkKind.PraiseRating => Alpha(Green, 0.5f),
        TalkKind.CriticiseRating => Red,
        TalkKind.CriticiseDevelopment => Alpha(Red, 0.5f),
        TalkKind.AlreadyTalked => Faintest,
        TalkKind.NoReport => Alpha(Yellow, 0.6f),
        _ => Hex(0x2E3644),
    };

    // Praise and criticism, named the way the message says it. `paddingVertical` is
    // the only difference between a tag at the edge of the player and one alone on
    // its row.
    static VisualElement Tag(string text, bool praise, float paddingVertical = 1f) {
        var tag = new VisualElement { style = { flexShrink = 0 } };
        tag.style.backgroundColor = praise ? TagGreen : TagRed;
        Pad(tag, paddingVertical, 7, paddingVertical, 7);
        Round(tag, 8);
        tag.Add(NoWrap(Text(text, TinyText, praise ? TagGreenText : TagRedText, bold: true)));
        return tag;
    }

    /// <summary>
    /// Makes the tag clickable. A border appears in any state other than 0 and is transparent at
    /// rest. `StopPropagation` keeps the click from reaching the row beneath.
    /// </summary>
    static void Switchable(VisualElement tag, Action swap) {
        tag.pickingMode = PickingMode.Position;
        Hover(tag, state => Border(tag, state == 0 ? new Color(0, 0, 0, 0) : White(0.6f)));
        tag.RegisterCallback<ClickEvent>(click => {
            click.StopPropagation();
            try { swap(); } catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {e}"); }
        });
    }

    static VisualElement PositionChip(string position) {
        var chip = new VisualElement { style = { flexShrink = 0 } };
        Pad(chip, 1, 5, 1, 5);
        Round(chip, 3);
        Border(chip, White(0.12f));
        chip.Add(NoWrap(Text(position, TinyText, Hex(0xCFD6E0))));
        return chip;
    }

    static VisualElement Dot(float size, Color color) {
        var dot = new VisualElement {
            pickingMode = PickingMode.Ignore,
            style = { width = size, height = size, flexShrink = 0, backgroundColor = color },
        };
        // A corner radius of half the size turns the square into a circle.
        Round(dot, size / 2);
        return dot;
    }

    static Button Primary(string text, Action onClick, bool enabled = true) {
        var button = Clickable(onClick);
        button.style.height = 30;
        Round(button, 15);
        var label = NoWrap(Text(text, 15, Strong, bold: true, true));
        button.Add(label);
        // A disabled button is dimmed, gets no chevron and no hover styling, and returns early.
        if (!enabled) {
            button.SetEnabled(false);
            Pad(button, 0, GroupText, 0, GroupText);
            button.style.backgroundColor = White(0.03f);
            Border(button, White(0.06f));
            label.style.color = Faintest;
            return button;
        }
        Pad(button, 0, SmallText, 0, GroupText);
        var chevron = ButtonIcons.DoubleChevron(Strong);
        chevron.style.marginLeft = 12;
        button.Add(chevron);
        // With `Fm27` the shared gradient is the background and hover only tints it: state 2
        // darkens it and state 1 adds a border. Otherwise flat colours change with the state.
        if (Fm27) {
            button.style.backgroundImage = new StyleBackground(
                Background.FromTexture2D(ConfirmGradient()));
            Hover(button, state => {
                button.style.unityBackgroundImageTintColor =
                    state == 2 ? new Color(0.85f, 0.85f, 0.85f) : Color.white;
                Border(button, White(state == 1 ? 0.45f : 0f));
            });
            return button;
        }
        Hover(button, state => {
            button.style.backgroundColor = state == 1 ? Hex(0x2C3441)
                : state == 0 ? Hex(0x222935) : Hex(0x1A1F28);
            Border(button, White(state == 1 ? 0.28f : 0.16f));
        });
        return button;
    }

    /// <summary>Paints a Continue in FM's pink, for the other Next buttons to adopt.</summary>
    internal static void PaintPink(VisualElement button) {
        // Clears the background colour so only the gradient image shows. The hover behaviour
        // matches the `Fm27` path of `Primary`.
        button.style.backgroundColor = Color.clear;
        button.style.backgroundImage = new StyleBackground(Background.FromTexture2D(ConfirmGradient()));
        Border(button, Color.clear);
        Hover(button, state => {
            button.style.unityBackgroundImageTintColor =
                state == 2 ? new Color(0.85f, 0.85f, 0.85f) : Color.white;
            Border(button, White(state == 1 ? 0.45f : 0f));
        });
    }

    /// <summary>FM's Continue button colours, sweeping from one end of the button to
    /// the other.</summary>
    static Texture2D ConfirmGradient() {
        // The texture is built once and reused by every button that asks for it.
        if (confirmGradient != null) return confirmGradient;
        // A 64×1 texture is enough for a horizontal sweep. Clamp keeps the edges from wrapping,
        // and `HideAndDontSave` keeps it out of the hierarchy and out of scene saving and
        // unloading.
        confirmGradient = new Texture2D(64, 1, TextureFormat.RGBA32, false) {
            wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave,
        };
        // Dividing by 63 makes pixel 0 exactly the first colour and pixel 63 exactly the second.
        for (var x = 0; x < 64; x++)
            confirmGradient.SetPixel(x, 0, Color.Lerp(Hex(0xC50F8C), Hex(0xE50F51), x / 63f));
        // `Apply` uploads the pixels set above, and none of them show until it is called.
        confirmGradient.Apply();
        return confirmGradient;
    }
}
