/*
 * Builds the UI Toolkit elements for the season's shortlist in two forms: a tall card per player,
 * and a one-line table row that sits under a matching column header. Both forms decide tickability
 * with CytatecRules.CanTick and the choices' SkipCostly flag, and send left-button releases
 * through TickOnClick to the toggle callback with the player's Uid. The header and the rows use
 * the same fixed widths, gaps and cell order, so each cell lines up under its heading. The card's
 * gradient texture is built on first use and cached in the shared cardGradient field, and later
 * cards reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks
{
    internal static partial class EasyTalkWindow
    {
        // the season's card: rank, photo and tick on top, then name, age,
        // club, status, and value, wage and cost at the bottom
        static VisualElement CytatecCard(
            Texts t, CytatecPlayer p, int place, bool on, bool gem, bool showCp,
            CytatecChoices choices, Action<long> toggle)
        {
            // Tickability and the ticked state are separate. A ticked card that can no longer be
            // ticked still shows at full opacity with a steel border, but clicking it does
            // nothing.
            bool tickable = CytatecRules.CanTick(p, choices.SkipCostly);

            var card = Clickable(null);
            // With a null action the card still swallows pointer events through TickOnClick, so
            // the click doesn't pass through, but nothing is toggled.
            TickOnClick(card, tickable ? () => toggle(p.Uid) : null);
            card.style.flexDirection = FlexDirection.Column;
            card.style.alignItems = Align.Stretch;
            card.style.justifyContent = Justify.FlexStart;
            Grow(card);
            card.style.backgroundColor = NativeCard; // the gradient keeps its tint too
            // A 1-pixel-wide texture stretched over the card; NativeCard behind it shows wherever
            // the gradient is not opaque.
            card.style.backgroundImage = new StyleBackground(Background.FromTexture2D(CardGradient()));
            Round(card, 8);
            Pad(card, 8, TinyText, 8, TinyText);
            Border(card, on ? Steel : White(0.14f), 2f);
            // Ticked shows at 1, tickable but unticked at 0.55, and a card that can't be ticked at
            // 0.35.
            card.style.opacity = on ? 1f : tickable ? 0.55f : 0.35f;

            var top = Row();
            top.style.alignItems = Align.FlexStart;
            top.style.justifyContent = Justify.SpaceBetween;

            // photo inside a round case, like the native assessment row
            var placeCorner = CardCorner();
            // The corner shows the place passed in by the caller, not p.Rank. The table row shows
            // p.Rank instead.
            placeCorner.Add(NoWrap(Text(place.ToString(), 15f, CardLilac, bold: true, center: true)));

            var photoCase = new VisualElement { pickingMode = PickingMode.Ignore };
            photoCase.style.flexShrink = 0;
            photoCase.style.backgroundColor = NativeBarBack;
            Border(photoCase, NativeEdge, 1f);
            Round(photoCase, 21);
            Pad(photoCase, 2, 2, 2, 2);
            var photo = PlayerPhotos.For(p.Uid, personOf(p.Uid), CytatecCardPhoto);
            // Half the photo size as the corner radius turns the square photo into a circle inside
            // the round case.
            Round(photo, CytatecCardPhoto / 2);
            photoCase.Add(photo);

            var tickCorner = CardCorner();
            tickCorner.Add(TickBox(on));

            top.Add(placeCorner);
            top.Add(photoCase);
            top.Add(tickCorner);
            card.Add(top);

            // the whole block centred as a unit, like the native line
            var nameParts = new List<VisualElement>();
            // PlayerPreview.For may return null, and then the name line holds only the name and,
            // if earned, the check mark.
            var preview = PlayerPreview.For(p.Uid, personOf(p.Uid), "card");
            if (preview != null) nameParts.Add(preview);
            // Names of up to 20 characters are shown as they are. A 21-character name goes through
            // CardName first, and Ellipsis still trims anything that overflows.
            nameParts.Add(Ellipsis(Text(
                p.Name.Length > 20 ? CardName(p.Name) : p.Name,
                13f, NativeWhite, bold: true)));
            if (CytatecRules.FullyScouted(p)) nameParts.Add(ButtonIcons.Check(TinyText, NativeGreen));
            var nameLine = Centred(nameParts);
            nameLine.style.marginTop = 5; // the photo's own outline reads as padding
            card.Add(nameLine);
            // A null age is shown as "-" inside the CytatecAge format rather than as an empty
            // number.
            card.Add(Centred(Ellipsis(Text(string.Format(t.CytatecAge, p.Age?.ToString() ?? "-"), SmallText, NativeDim))));
            var clubLine = Centred(Ellipsis(Text(p.Club ?? "-", SmallText, NativeText)));
            clubLine.style.height = 22; // cell badges as tall as the text: aligned rows
            clubLine.style.marginTop = 1;
            // ClubCells.For returns null when there is nothing to show. Otherwise the badges are
            // inserted at index 0, so they come before the club name.
            var badges = ClubCells.For(p.Club, 16);
            if (badges != null)
            {
                badges.style.marginRight = 5;
                clubLine.Insert(0, badges);
            }
            card.Add(clubLine);

            // scouting / training / gem on one styled line
            var status = Centred(gem || p.Scouting || p.InProgress
                ? new[] { RankLine(t, p, gem) } : Array.Empty<VisualElement>());
            // The status slot keeps its fixed height even when it holds no children, so cards with
            // and without a status line stay the same height and their bottoms line up.
            status.style.height = GroupText;
            status.style.marginTop = 2;
            card.Add(status);

            var divider = new VisualElement { pickingMode = PickingMode.Ignore };
            divider.style.height = 1;
            divider.style.flexShrink = 0;
            divider.style.marginTop = 6;
            divider.style.backgroundColor = White(0.1f);
            card.Add(divider);

            var bottom = Row();
            bottom.style.alignItems = Align.FlexEnd;
            bottom.style.marginTop = 6;
            // facts grows to take the spare width, while meta below refuses to shrink, so the
            // price and CP badge are never squeezed.
            var facts = Grow(Column());
            // two lines: the value, and the wage with its per-week tail
            facts.Add(Ellipsis(Text(p.Value ?? "-", 15f, NativeWhite, bold: true, center: true)));
            var wageLine = Row();
            wageLine.style.alignItems = Align.FlexEnd;
            var wage = p.Wage ?? "-";
            // The per-week tail is added only when the wage text has a digit and no '/'. For
            // example, "-" has no digit and gets no tail, and any text containing '/' gets none
            // either.
            var isSalary = wage.Any(char.IsDigit) && !wage.Contains('/');
            var wageParts = new List<VisualElement> { Ellipsis(Text(wage, 13f, NativeText, bold: true, center: true)) };
            if (isSalary) wageParts.Add(NoWrap(Text(t.CytatecPerWeek, SmallText, NativeMuted)));
            Line(wageLine, 4, wageParts);
            facts.Add(wageLine);
            bottom.Add(facts);
            var meta = Column(); // CP over the per-click price
            meta.style.alignItems = Align.FlexEnd;
            meta.style.flexShrink = 0;
            // The badge needs both the showCp switch and a CP value. A null Cp leaves only the
            // price in the corner.
            if (showCp && p.Cp is int score) meta.Add(CpBadge(t, score));
            // The same PriceText helper as the table row, here at GroupText size instead of 13.
            var price = PriceText(t, p, choices, GroupText);
            price.style.marginTop = 3;
            meta.Add(price);
            bottom.Add(meta);
            card.Add(bottom);
            return card;
        }

        // the card's rounded corner box
        static VisualElement CardCorner()
        {
            // The corner ignores picking, so presses on it reach the card's own handlers.
            var corner = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    width = 28, height = 28, flexShrink = 0,
                    alignItems = Align.Center, justifyContent = Justify.Center,
                    backgroundColor = Alpha(NativeBarBack, 0.85f),
                },
            };
            Border(corner, NativeEdge, 1f);
            Round(corner, 6);
            return corner;
        }

        // the form's centred line
        static VisualElement Centred(params VisualElement[] parts) => Centred((IEnumerable<VisualElement>)parts);
        /// <summary>
        /// The params overload casts its array to IEnumerable so that the call resolves here
        /// instead of calling itself again.
        /// </summary>
        static VisualElement Centred(IEnumerable<VisualElement> parts)
        {
            var line = Row();
            line.style.alignItems = Align.Center;
            line.style.justifyContent = Justify.Center;
            line.style.overflow = Overflow.Hidden; // the slot never grows the window
            // Parts are laid out with a gap of 5. Hidden overflow clips a long line instead of
            // widening its parent.
            Line(line, 5, parts);
            return line;
        }

        // the cards' purple→grey bottom
        static Texture2D CardGradient()
        {
            // The texture is built once and then shared by every card.
            if (cardGradient != null) return cardGradient;
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene saving.
            cardGradient = new Texture2D(1, 64, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            for (var y = 0; y < 64; y++)
                cardGradient.SetPixel(0, y, Color.Lerp(CardPurple, NativeCard, Math.Min(1f, y / 35.2f)));
            // Apply uploads the SetPixel changes; without it the texture would not show the
            // gradient.
            cardGradient.Apply();
            return cardGradient;
        }

        // talk status: SCOUTING / TRAINING / GEM RANK
        static VisualElement RankLine(Texts t, CytatecPlayer p, bool gem)
        {
            // Scouting or training takes precedence, so a gem that is already being scouted shows
            // the plain CytatecAlready text and no diamond.
            if (p.Scouting || p.InProgress)
                return Ellipsis(Text(t.CytatecAlready, TinyText, NativeDim));
            // A non-gem shows its rank as plain muted text. Only gems get the yellow diamond line
            // below.
            if (!gem) return Ellipsis(Text(string.Format(t.CytatecRank, p.Rank), TinyText, NativeMuted));
            var line = Row();
            line.style.alignItems = Align.Center;
            Line(line, 4, new VisualElement[]
            {
                ButtonIcons.Diamond(7f, Yellow),
                Ellipsis(Text(string.Format(t.CytatecGemRank, p.Rank), TinyText, Yellow, bold: true)),
            });
            return line;
        }

        // CP as a small steel badge
        static VisualElement CpBadge(Texts t, int cp)
        {
            var badge = Row();
            badge.style.alignItems = Align.Center;
            badge.style.flexShrink = 0;
            // The left margin keeps the badge apart from whatever sits before it in the column.
            badge.style.marginLeft = 8;
            badge.style.backgroundColor = Steel;
            Round(badge, 3);
            Pad(badge, 1, 6, 1, 6);
            Line(badge, 4, new[]
            {
                NoWrap(Text(t.CytatecColCp, TinyText, NativeWhite)),
                NoWrap(Text(cp.ToString(), 12f, NativeWhite, bold: true)),
            });
            return badge;
        }

        // the root tick: ring, tick inside when ticked
        static VisualElement TickBox(bool on)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            // CytatecTickWidth is also the width of the header's first spacer, which keeps the
            // tick column aligned.
            box.style.width = CytatecTickWidth;
            box.style.height = 15;
            box.style.flexShrink = 0;
            box.style.alignItems = Align.Center;
            box.style.justifyContent = Justify.Center;
            Round(box, 3);
            // A ticked box is filled steel with a white check. An unticked box is only an outlined
            // ring.
            if (on)
            {
                box.style.backgroundColor = Steel;
                box.Add(ButtonIcons.Check(SmallText, NativeWhite));
            }
            else
                Border(box, NativeTickEdge, 1.5f);
            return box;
        }

        // the season's column headers
        static VisualElement CytatecHeader(Texts t, bool showCp)
        {
            // Headers are right-aligned at the same fixed widths the row cells use (rank 22, age
            // 32, CP 32, cost CytatecCostWidth). Change one side and the columns drift.
            VisualElement Head(string words, float width)
            {
                // Invariant upper-casing gives the same result whatever the current culture is.
                var head = NoWrap(Text(words.ToUpperInvariant(), TinyText, NativeMuted));
                head.style.width = width;
                head.style.unityTextAlign = TextAnchor.MiddleRight;
                return head;
            }

            var bar = Row();
            bar.style.height = RowHeight;
            bar.style.alignItems = Align.Center;
            bar.style.flexShrink = 0;
            Pad(bar, 0, TinyText, 0, TinyText);
            bar.style.borderBottomWidth = 1f;
            bar.style.borderBottomColor = NativeLine;
            // This order must match the row's parts: tick, rank, photo, optional preview, name,
            // age, optional CP, cost.
            var heads = new List<VisualElement>
            {
                Spacer(CytatecTickWidth), Head(t.CytatecColRank, CytatecRankWidth), Spacer(CytatecLinePhoto),
            };
            // The spacer stands in for the preview icon that rows add, so the player heading stays
            // above the names.
            if (PlayerPreview.Ready) heads.Add(Spacer(PlayerPreview.IconWidth));
            heads.Add(Grow(Ellipsis(Text(t.CytatecColPlayer.ToUpperInvariant(), TinyText, NativeMuted))));
            heads.Add(Head(t.CytatecColAge, CytatecAgeWidth));
            if (showCp) heads.Add(Head(t.CytatecColCp, CytatecCpWidth));
            heads.Add(Head(t.CytatecColCost, CytatecCostWidth));
            // Gap 8, the same gap the rows use, keeps the columns aligned.
            Line(bar, 8, heads);
            return bar;
        }

        // the season's shortlist row
        static VisualElement CytatecRow(
            Texts t, CytatecPlayer p, bool stripe, bool on, bool gem, bool showCp,
            CytatecChoices choices, Action<long> toggle)
        {
            bool tickable = CytatecRules.CanTick(p, choices.SkipCostly);

            var row = Clickable(null);
            TickOnClick(row, tickable ? () => toggle(p.Uid) : null);
            row.style.height = CytatecLine;
            row.style.justifyContent = Justify.FlexStart;
            Pad(row, 0, TinyText, 0, TinyText);
            // Only rows that are neither tickable nor ticked fade. Own-club players fade to
            // 0.35 and the rest to 0.6.
            if (!tickable && !on) row.style.opacity = p.OwnClub ? 0.35f : 0.6f;
            // The resting colour is a steel tint when the row is ticked, otherwise a faint white
            // on striped rows, otherwise clear.
            var resting = on ? Alpha(Steel, 0.22f) : stripe ? White(0.025f) : Color.clear;
            row.style.backgroundColor = resting;
            // Only tickable rows react to hover. A state of 1 brightens a ticked row from 0.22 to
            // 0.3 steel and an unticked row to 0.12, and any other state restores the resting
            // colour.
            if (tickable)
                Hover(row, state => row.style.backgroundColor =
                    state == 1 ? on ? Alpha(Steel, 0.3f) : Alpha(Steel, 0.12f) : resting);

            var rank = NoWrap(Text(p.Rank.ToString(), GroupText, NativeDim, bold: true, center: true));
            rank.style.width = CytatecRankWidth;
            rank.style.unityTextAlign = TextAnchor.MiddleRight;

            // name, marks and club on one line
            var nameBlock = Grow(Row());
            nameBlock.style.alignItems = Align.Center;
            var nameParts = new List<VisualElement>();
            if (gem) nameParts.Add(ButtonIcons.Diamond(7f, Yellow));
            nameParts.Add(Ellipsis(Text(p.Name, 12f, NativeWhite)));
            if (CytatecRules.FullyScouted(p)) nameParts.Add(ButtonIcons.Check(9f, NativeGreen));
            var club = Ellipsis(Text("· " + (p.Club ?? "-"), SmallText, NativeMuted));
            // A shrink factor of 2 makes the club text give up width before the name does.
            club.style.flexShrink = 2;
            var badges = ClubCells.For(p.Club, GroupText);
            // When badges exist they act as the separator, so the "· " prefix is dropped from the
            // club text.
            if (badges != null)
            {
                club.text = p.Club ?? "-";
                nameParts.Add(badges);
            }
            nameParts.Add(club);
            Line(nameBlock, 4, nameParts);

            var age = NoWrap(Text(p.Age?.ToString() ?? "-", 12f, NativeDim));
            age.style.width = CytatecAgeWidth;
            age.style.unityTextAlign = TextAnchor.MiddleRight;

            // The order matches the headers built in CytatecHeader.
            var parts = new List<VisualElement>
            {
                TickBox(on), rank, PlayerPhotos.For(p.Uid, personOf(p.Uid), CytatecLinePhoto),
            };
            var preview = PlayerPreview.For(p.Uid, personOf(p.Uid), "row");
            if (preview != null) parts.Add(preview);
            parts.Add(nameBlock);
            parts.Add(age);
            if (showCp)
            {
                // A missing CP shows "-" but still fills the fixed-width cell, so the cost column
                // does not move.
                var cp = NoWrap(Text(p.Cp?.ToString() ?? "-", 12f, NativeWhite, bold: true));
                cp.style.width = CytatecCpWidth;
                cp.style.unityTextAlign = TextAnchor.MiddleRight;
                parts.Add(cp);
            }
            var price = PriceText(t, p, choices, 13f);
            // The fixed width matches the cost header, and it does not shrink.
            price.style.width = CytatecCostWidth;
            price.style.flexShrink = 0;
            price.style.unityTextAlign = TextAnchor.MiddleRight;
            parts.Add(price);
            Line(row, 8, parts);
            return row;
        }

        // keep a row's own clicks from closing the window
        static void TickOnClick(VisualElement element, Action onClick)
        {
            // ConvertDelegate turns the managed lambda into the Il2Cpp callback type that
            // RegisterCallback expects. Both handlers are registered for the trickle-down phase
            // and stop the event there.
            element.RegisterCallback<PointerDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(
                new Action<PointerDownEvent>((PointerDownEvent e) => e.StopPropagation())),
                TrickleDown.TrickleDown);
            element.RegisterCallback<PointerUpEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerUpEvent>>(
                new Action<PointerUpEvent>((PointerUpEvent e) =>
                {
                    e.StopPropagation();
                    // Every button's release is stopped, but only the left button (0) runs the
                    // action.
                    if (e.button != 0 || onClick == null) return;
                    // An exception from the toggle is logged with the plugin's logger instead of
                    // being thrown out of the UI event handler.
                    try { onClick(); }
                    catch (Exception exception)
                    {
                        EasyTrainingTalksPlugin.Logger.LogError($"[EasyTalk] {exception}");
                    }
                })),
                TrickleDown.TrickleDown);
        }

        // a fixed-width gap that never shrinks
        static VisualElement Spacer(float width) =>
            new VisualElement { pickingMode = PickingMode.Ignore, style = { width = width, flexShrink = 0 } };
    }
}
