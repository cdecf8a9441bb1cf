/*
 * Holds the look and shared state of the talk window. Each themed colour picks one of two shades
 * once, when the type loads, according to whether the running build's product name contains " 26".
 * Fixed colours sit alongside the themed ones. The file also keeps the per-session lookups and
 * animation bookkeeping, a Run that carries a queue of player and talk pairs together with its
 * outcomes, and CytatecChoices, which bundles the negotiate rows' values and callbacks into one
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

internal static partial class EasyTalkWindow
{
    /// <summary>
    /// Black at 55% opacity, so whatever lies beneath stays partly visible.
    /// </summary>
    private static readonly Color Shade = new(0, 0, 0, 0.55f);
    // Any build whose product name does not say 26 is treated as 27.
    private static readonly bool Fm27 = !Application.productName.Contains(" 26");
    /// <summary>
    /// From here on, a colour written as Fm27 ? a : b uses a on the 27 build and b on the 26 build.
    /// Changing only one branch changes only one build.
    /// </summary>
    private static readonly Color WindowBack = Fm27 ? Hex(0x17181c) : Hex(0x161b24);
    private static readonly Color CardBack = Fm27 ? Hex(0x202227) : Hex(0x1c222d);
    private static readonly Color Edge = White(Fm27 ? 0.08f : 0.07f);

    // Buttons and fields: resting, hovered, pressed, and their edge.
    private static readonly Color Raised = Fm27 ? Hex(0x2a2d33) : Hex(0x2a303b);
    private static readonly Color RaisedHover = Fm27 ? Hex(0x353941) : Hex(0x363d4a);
    private static readonly Color RaisedDown = Fm27 ? Hex(0x22252b) : Hex(0x20252e);

    /// <summary>
    /// On the 26 build this edge is a faint translucent white rather than a solid grey, so it
    /// blends with whatever background lies under it.
    /// </summary>
    private static readonly Color RaisedEdge = Fm27 ? Hex(0x4a4f59) : White(0.06f);

    private static readonly Color DetailBack = Fm27 ? Hex(0x202227) : Hex(0x232a36);

    private static readonly Color Yellow = Hex(0xf2c230);

    // Text, from the strongest to the faintest.
    private static readonly Color Strong = Fm27 ? Hex(0xf4f5f7) : Hex(0xf2f5f9);
    private static readonly Color Main = Fm27 ? Hex(0xe3e6eb) : Hex(0xe8edf5);
    private static readonly Color Labels = Fm27 ? Hex(0xc6cad2) : Hex(0xc4ccd8);
    /// <summary>
    /// One of the text shades that does not switch with the build.
    /// </summary>
    private static readonly Color Crumb = Hex(0xd5dbe3);
    private static readonly Color Dim = Fm27 ? Hex(0xa9afba) : Hex(0x99a6b8);
    private static readonly Color Muted = Fm27 ? Hex(0x7d8491) : Hex(0x8d99ab);
    private static readonly Color Faint = Fm27 ? Hex(0x6b717c) : Hex(0x6f7b8d);
    private static readonly Color Fainter = Fm27 ? Hex(0x5a606a) : Hex(0x5c6678);
    private static readonly Color Faintest = Fm27 ? Hex(0x484d56) : Hex(0x4a5466);

    private static readonly Color Green = Hex(0x6bcc7d);
    private static readonly Color Red = Hex(0xe86666);

    private static readonly Color Neutral = Hex(0x8a96a8);
    private static readonly Color Failed = Hex(0x5a6578);

    private static readonly Color TagGreen = Hex(0x2e7a3c);
    private static readonly Color TagGreenText = Hex(0xe3f6e6);
    private static readonly Color TagRed = Hex(0x8c3036);
    private static readonly Color TagRedText = Hex(0xfbe4e5);

    // The ability pill.
    private static readonly Color PillHigh = Hex(0x2f9447);
    /// <summary>
    /// Only the middle pill shade switches with the build; the high and low shades are the same on
    /// both.
    /// </summary>
    private static readonly Color PillMid = Fm27 ? Hex(0x3a3e46) : Hex(0x2a3342);
    private static readonly Color PillLow = Hex(0xb8323a);
    private static readonly Color PillText = Hex(0xf4f6f9);

    // Links and underlines.
    private static readonly Color Accent = Fm27 ? Hex(0x5c7a99) : Hex(0xf2c230);
    /// <summary>
    /// On the 26 build, Accent and LinkHover are both the same yellow as Yellow, so hovering a link
    /// there does not change its colour.
    /// </summary>
    private static readonly Color LinkHover = Fm27 ? Hex(0x9db8d3) : Hex(0xf2c230);

    /// <summary>
    /// Its red, green and blue channels equal Yellow's (0xf2 / 255 ≈ 0.949, 0xc2 / 255 ≈ 0.761,
    /// 0x30 / 255 ≈ 0.188), drawn at 35% opacity.
    /// </summary>
    private static readonly Color LeftOutColor = new(0.949f, 0.761f, 0.188f, 0.35f);

    /// <summary>
    /// Nine heights, ordered from largest to smallest, 44 down to 18.
    /// </summary>
    private static readonly int[] TableHeights = { 44, 40, 36, 32, 28, 24, 22, 20, 18 };

    // The order the talk kinds are listed and held in.
    private static readonly TalkKind[] TalkOrder = { TalkKind.PraiseDevelopment, TalkKind.PraiseRating, TalkKind.CriticiseRating, TalkKind.CriticiseDevelopment };

    /// <summary>
    /// A talk's place in TalkOrder, which sorts the preview's rows by section; -1, before them all, for a
    /// kind that is not a talk.
    /// </summary>
    private static int SectionRank(TalkKind kind) => Array.IndexOf(TalkOrder, kind);

    private static List<string> textClasses = new();

    /// <summary>
    /// Looks up a person's record by uid; returns nothing until it is set.
    /// </summary>
    private static Func<long, TypedValue> personOf = _ => null;

    /// <summary>
    /// Holds native pointer values, and a HashSet keeps each one at most once however often it is
    /// added.
    /// </summary>
    private static readonly HashSet<nint> hookedFaces = new();
    /// <summary>
    /// Starts at -1, below any value Time.unscaledTime can report, so it cannot be mistaken for a
    /// real timestamp.
    /// </summary>
    private static float fadeFrom = -1f;
    /// <summary>
    /// Each element is paired with the Time.unscaledTime value at which its entry ends.
    /// </summary>
    private static readonly List<(VisualElement el, float endsAt)> blinking = new();

    /// <summary>
    /// The Native colours match the 27 branch of the themed colours above (NativePanel equals
    /// WindowBack's 27 shade, NativeButton equals Raised's), but they stay fixed whichever build is
    /// running.
    /// </summary>
    private static readonly Color NativePanel = Hex(0x17181c);
    private static readonly Color NativeBarBack = Hex(0x1d1f24);
    private static readonly Color NativeCard = Hex(0x202227);
    private static readonly Color NativeButton = Hex(0x2a2d33);
    private static readonly Color NativeButtonHover = Hex(0x353941);
    private static readonly Color NativeButtonDown = Hex(0x22252b);
    private static readonly Color NativeEdge = Hex(0x4a4f59);
    private static readonly Color NativeField = Hex(0x22252b);
    private static readonly Color NativeLine = White(0.08f);
    private static readonly Color NativeOff = Hex(0x3a3e46);
    private static readonly Color NativeTickEdge = Hex(0x5d6370);
    private static readonly Color NativeWhite = Hex(0xf4f5f7);
    private static readonly Color NativeText = Hex(0xe3e6eb);
    private static readonly Color NativeDim = Hex(0xa9afba);
    private static readonly Color NativeMuted = Hex(0x7d8491);
    private static readonly Color Steel = Hex(0x5c7a99);
    private static readonly Color NativeGreen = Hex(0x3fbf73);
    private static readonly Color SwitchPink = Hex(0xd50f6e);
    private static readonly Color CardLilac = Hex(0xa899ec);
    private static readonly Color CardPurple = Hex(0x3b2d63);

    /// <summary>
    /// One pass over a queue of talks; apart from Stopping and the contents of its lists, its
    /// fields are fixed once it is built.
    /// </summary>
    public sealed class Run
    {
        public readonly List<(SquadPlayer player, TalkKind kind)> Queue;
        public readonly TeamCutoffs Cutoffs;
        public readonly IReadOnlyList<SquadTeam> Teams;
        /// <summary>
        /// The only field that can be reassigned after construction.
        /// </summary>
        public bool Stopping;
        public readonly List<TalkRunner.Outcome> Outcomes = new();
        /// <summary>
        /// The field initializer runs on construction, so this records when the Run was created, in
        /// time unaffected by the time scale.
        /// </summary>
        public readonly float StartedAt = Time.unscaledTime;

        /// <summary>
        /// Keeps references to the caller's queue and team list rather than copies, so later
        /// changes made through them show up here.
        /// </summary>
        public Run(List<(SquadPlayer player, TalkKind kind)> queue, TeamCutoffs cutoffs, IReadOnlyList<SquadTeam> teams)
        {
            Queue = queue;
            Cutoffs = cutoffs;
            Teams = teams;
        }
    }

    /// <summary>The negotiate rows' state and handlers, gathered so the panel takes them as one
    /// argument: on-off flags, then the option lists and chosen values, then the display
    /// formatter, then the actions.</summary>
    public sealed class CytatecChoices
    {
        public readonly bool ShortlistOn;
        public readonly bool SkipCostly;
        public readonly bool PricesRead;
        public readonly IReadOnlyList<string> Shortlists;
        public readonly string Shortlist;
        public readonly IReadOnlyList<(long Id, string Name)> Durations;
        public readonly long Duration;
        /// <summary>Formats a wage figure.</summary>
        public readonly Func<long, string> Money;
        public readonly Action FlipShortlist;
        public readonly Action FlipSkip;
        public readonly Action<string> PickShortlist;
        public readonly Action<long> PickDuration;

        public CytatecChoices(bool shortlistOn, IReadOnlyList<string> shortlists, string shortlist,
            IReadOnlyList<(long Id, string Name)> durations, long duration, bool skipCostly, bool pricesRead, Func<long, string> money,
            Action flipShortlist, Action<string> pickShortlist, Action<long> pickDuration, Action flipSkip)
        {
            // The constructor's parameters come in a different order from the fields: skipCostly
            // and pricesRead follow duration, and pickShortlist and pickDuration come before
            // flipSkip. Callers must match the parameter order, not the field order.
            ShortlistOn = shortlistOn; Shortlists = shortlists; Shortlist = shortlist;
            Durations = durations; Duration = duration; SkipCostly = skipCostly; PricesRead = pricesRead; Money = money;
            FlipShortlist = flipShortlist; PickShortlist = pickShortlist;
            PickDuration = pickDuration; FlipSkip = flipSkip;
        }
    }

    /// <summary>
    /// None is 0, so default(Mark) and a freshly cleared field both read as None.
    /// </summary>
    private enum Mark
    {
        None = 0,
        Up = 1,
        Down = 2,
        Cross = 3,
    }
}
