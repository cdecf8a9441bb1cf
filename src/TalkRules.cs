using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EasyTrainingTalks;

/// <summary>
/// Decides which talk the plugin starts. It uses the player's rating as it is shown, which is
/// rounded to two decimals. It also uses the rises and falls in his report.
/// </summary>
internal static class TalkRules
{
    public static TalkKind Decide(SquadPlayer player, TalkSettings settings)
    {
        // Comes first, so a player already talked to is reported as such even without a rating.
        if (!player.CanTalk) return TalkKind.AlreadyTalked;
        // A null, zero or negative rating gets no talk; a 0,00 is a player who has not trained.
        // Both this and AlreadyTalked come before the report check.
        if (player.Rating is not { } raw || raw <= 0) return TalkKind.None;
        // The development is only known once the report has been read, so report first.
        // Without the development weighed, the rating decides.
        if (!player.ReportRead && settings.Development) return TalkKind.NoReport;

        // Decided on the shown value, so 7.4999 becomes 7,50 and meets a praise cutoff of 7,5.
        // Likewise 6.505 becomes 6,51 and misses a criticism cutoff of 6,5.
        var rating = Shown(raw);
        // Rises must reach a cutoff above 0 and outnumber the falls. A cutoff of 0 switches this
        // praise off, and equal counts (6 and 6) give neither signal nor warning.
        var hasSignal = settings.Development
                     && settings.RisesForPraise > 0
                     && player.Rises >= settings.RisesForPraise
                     && player.Rises > player.Falls;
        var hasWarning = settings.Development
                      && settings.FallsForCriticism > 0
                      && player.Falls >= settings.FallsForCriticism
                      && player.Falls > player.Rises;

        // Tested before the criticism cutoff, so if the cutoffs overlapped a rating would be
        // praised. CutoffsFit keeps criticiseUpTo strictly below praiseFrom.
        var reachesPraise = rating >= settings.PraiseFrom;

        // The rating decides the tone first: a high rating is praised and a low one criticised.
        // The development wins only when it has gone further past its own cutoff.
        if (settings.RatingTalks && (reachesPraise || rating <= settings.CriticiseUpTo))
        {
            // The distance is taken from whichever cutoff the rating crossed. With praise from 8,
            // a 9,00 is 1/8 = 0,125 past it, so 6 rises over a cutoff of 5 (0,2 past) win, and 5
            // rises (0 past) do not.
            var pastRating = Past(rating, reachesPraise ? settings.PraiseFrom : settings.CriticiseUpTo);

            // hasSignal and hasWarning never both hold: one needs more rises than falls, the other
            // more falls than rises. The test is strict, so an equal distance keeps the rating
            // talk: 9,60 over 8 and 6 rises over 5 are both 0,2 past.
            if (hasSignal && Past(player.Rises, settings.RisesForPraise) > pastRating) return TalkKind.PraiseDevelopment;
            if (hasWarning && Past(player.Falls, settings.FallsForCriticism) > pastRating) return TalkKind.CriticiseDevelopment;
            return reachesPraise ? TalkKind.PraiseRating : TalkKind.CriticiseRating;
        }

        // Reached with a rating between the cutoffs or with rating talks off. The development
        // alone then decides, and without a signal or warning nothing is said.
        if (hasSignal) return TalkKind.PraiseDevelopment;
        if (hasWarning) return TalkKind.CriticiseDevelopment;
        return TalkKind.None;
    }

    /// <summary>The rating as the game itself prints it: rounded to two decimals.</summary>
    public static double Shown(double rating)
    {
        // NaN, infinities and anything of 1e9 or more come back unchanged, since the cast to
        // decimal throws for NaN and infinity. The double 6.505 sits just under 6.505, but the
        // decimal cast yields 6.505, which rounds away from zero to 6,51 as the screen shows it.
        return !(Math.Abs(rating) < 1e9)
            ? rating
            : (double)Math.Round((decimal)rating, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>A judgement has to criticise things that fall short of the ones it praises.</summary>
    public static bool CutoffsFit(double praiseFrom, double criticiseUpTo)
    {
        // Together these keep both cutoffs within 1 to 10: criticiseUpTo is at least 1 and below
        // praiseFrom, which is at most 10. NaN fails every comparison and never fits, and a 65 or
        // 85 is rejected.
        return criticiseUpTo >= 1 && praiseFrom <= 10
                                  && criticiseUpTo < praiseFrom;
    }

    // How far a value has gone past its cutoff, as a fraction of that cutoff

    private static double Past(double value, double cutoff)
    {
        // Rounding to four places makes equal distances compare equal. 9,60 over 8 is
        // 0,19999999999999996 in doubles, while 6 rises over 5 is exactly 0,2; unrounded, the
        // development would win that tie. Abs makes a rating under the criticism cutoff count as a
        // positive distance.
        return Math.Round(Math.Abs(value - cutoff) / cutoff, 4);
    }

    /// <summary>
    /// The talk to open when the player declines the one offered.
    /// </summary>
    public static TalkKind Next(TalkKind kind)
    {
        // The four talks form a cycle, so declining each in turn visits all four and returns to
        // the first. Any other kind comes back unchanged.
        return kind switch
        {
            TalkKind.PraiseDevelopment => TalkKind.PraiseRating,
            TalkKind.PraiseRating => TalkKind.CriticiseRating,
            TalkKind.CriticiseRating => TalkKind.CriticiseDevelopment,
            TalkKind.CriticiseDevelopment => TalkKind.PraiseDevelopment,
            _ => kind
        };
    }

    public static bool IsPraise(TalkKind kind)
    {
        return kind is TalkKind.PraiseDevelopment or TalkKind.PraiseRating;
    }

    public static bool IsTalk(TalkKind kind)
    {
        return kind is TalkKind.PraiseDevelopment or TalkKind.PraiseRating or TalkKind.CriticiseRating
            or TalkKind.CriticiseDevelopment;
    }

    /// <summary>
    /// The opening answer that starts a talk.
    /// </summary>
    public static long Answer(TalkKind kind)
    {
        // Throws for None, AlreadyTalked and NoReport, so check IsTalk first. These four are the
        // opening options the self-check dialog starts from, and ChooseReply never returns them.
        return kind switch
        {
            TalkKind.PraiseDevelopment => Talks.PraiseDevelopment,
            TalkKind.PraiseRating => Talks.PraiseRating,
            TalkKind.CriticiseRating => Talks.CriticiseRating,
            TalkKind.CriticiseDevelopment => Talks.CriticiseDevelopment,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    /// <summary>
    /// Whether the answer has been taken, judged from the dialog itself. The checks run in this order:
    /// <list type="bullet">
    ///  <item>the time is up: the answer is over;</item>
    ///  <item>the dialog changed since the last look: wait for it to settle;</item>
    ///  <item>both the speech and the options moved from before: it is a reply;</item>
    ///  <item>otherwise it is over once anything has changed and the settle wait has passed.</item>
    /// </list>
    /// </summary>
    public static bool AnswerTaken(TalkState before, TalkState previous, TalkState now,
                                   float waited, float settle, float giveUp)
    {
        // Checked first so a dialog that keeps changing still ends at giveUp. When nothing changes
        // at all, this is the only way out.
        if (waited >= giveUp) return true;
        // While the dialog is still moving since the last look, it is not taken, however long the
        // wait.
        if (now != previous) return false;
        // New speech and new options together mean the reply has come, without waiting to settle.
        // In the self-check a reply seen twice at 0,10 counts as taken, though settle is 0,3.
        if (now.Speech != before.Speech && now.Options != before.Options) return true;
        // Only part of the dialog changed, such as new speech over the old options. It counts as
        // taken once settle has passed, 0,30 in the self-check.
        return now != before && waited >= settle;
    }

    /// <summary>
    /// Runs the rules against known cases and returns one message per failure; an empty list means
    /// all passed. The checks of Texts and CytatecRules are added to the same list.
    /// </summary>
    public static List<string> SelfCheck()
    {
        var failures = new List<string>();
        // Praise from 7,5, criticise up to 6,5, 3 rises, 3 falls, both switches on.
        var defaults = new TalkSettings(7.5, 6.5, 3, 3, true, true);

        void Check(string label, double? rating, bool canTalk, int rises, int falls,
                   TalkKind expected, TalkSettings? with = null)
        {
            // The rises and falls are arrays of the given lengths, and the report counts as read
            // (CheckReportNotRead passes false).
            var got = Decide(
                new SquadPlayer(1, label, rating, canTalk, new string[rises], new string[falls], "", null,
                    true), with ?? defaults);
            if (got != expected) failures.Add($"{label}: {got}, expected {expected}");
        }

        Check("already talked", 9.0, false, 9, 0, TalkKind.AlreadyTalked);
        Check("no rating", null, true, 0, 0, TalkKind.None);
        Check("not trained (0,00): no talk", 0.0, true, 1, 0, TalkKind.None);

        Check("praise development", 8.9, true, 11, 0, TalkKind.PraiseDevelopment);
        Check("praise rating, few rises", 8.0, true, 1, 0, TalkKind.PraiseRating);
        // 8,30 is 0,8/7,5 ≈ 0,107 past praise. 12 falls are 9/3 = 3,0 past theirs and outnumber
        // the 5 rises.
        Check("a good rating, falls further past their cutoff: criticise development", 8.3, true, 5, 12,
            TalkKind.CriticiseDevelopment);
        Check("a good rating, falls just at their cutoff: praise rating", 8.3, true, 0, 3, TalkKind.PraiseRating);
        // A rating that rounds to 7,50 is already at a cutoff of 7,5
        Check("cutoff shown as 7,50", 7.4999, true, 0, 0, TalkKind.PraiseRating);

        // 5,90 is 0,6/6,5 ≈ 0,092 under the criticism cutoff, while 6 rises are 3/3 = 1,0 past
        // theirs.
        Check("a poor rating, rises further past their cutoff: praise development", 5.9, true, 6, 0,
            TalkKind.PraiseDevelopment);
        Check("a poor rating, rises just at their cutoff: criticise rating", 5.9, true, 3, 0,
            TalkKind.CriticiseRating);

        Check("criticise rating at the cutoff", 6.5, true, 0, 0, TalkKind.CriticiseRating);
        Check("criticise development", 6.6, true, 0, 3, TalkKind.CriticiseDevelopment);
        Check("rising in between: praise development", 7.1, true, 7, 3, TalkKind.PraiseDevelopment);
        Check("few rises in between keep quiet", 7.0, true, 2, 0, TalkKind.None);
        Check("even keeps quiet", 7.1, true, 6, 6, TalkKind.None);
        Check("few falls keep quiet", 6.7, true, 0, 2, TalkKind.None);

        Check("rating off: a high rating alone keeps quiet", 8.0, true, 1, 0, TalkKind.None,
            defaults with { RatingTalks = false });
        Check("rating off: the development still praised", 8.9, true, 11, 0, TalkKind.PraiseDevelopment,
            defaults with { RatingTalks = false });
        Check("development off: the rating praised", 8.9, true, 11, 0, TalkKind.PraiseRating,
            defaults with { Development = false });
        Check("development off: quiet in between", 6.6, true, 0, 3, TalkKind.None,
            defaults with { Development = false });

        // A level of 0 switches that development talk off
        Check("0 rises: no development praise", 8.9, true, 11, 0, TalkKind.PraiseRating,
            defaults with { RisesForPraise = 0 });
        Check("0 falls: no development criticism", 6.6, true, 0, 3, TalkKind.None,
            defaults with { FallsForCriticism = 0 });
        // With the falls cutoff at 0 there is no warning, so 6 falls cannot outweigh the low
        // rating.
        Check("0 falls: the training still criticised", 5.9, true, 0, 6, TalkKind.CriticiseRating,
            defaults with { FallsForCriticism = 0 });

        // What is measured is how far past its own cutoff each one has gone, as a fraction of
        // that cutoff.
        var high = defaults with { PraiseFrom = 8.0, RisesForPraise = 5 };
        // 9,00 is 0,125 past 8, while 5 rises sit exactly at 5, 0 past.
        Check("the rating further past its cutoff: praise the rating", 9.0, true, 5, 0,
            TalkKind.PraiseRating, high);
        Check("the development further past its cutoff: praise the development", 9.0, true, 6, 0,
            TalkKind.PraiseDevelopment, high);
        Check("both just at their cutoffs: the rating", 8.0, true, 5, 0, TalkKind.PraiseRating, high);
        // Equally far past both cutoffs: the rating wins
        Check("as far past both (9,60 over 8, 6 over 5): the rating", 9.6, true, 6, 0,
            TalkKind.PraiseRating, high);

        // The warning side under the same rule
        var stricter = new TalkSettings(8.0, 7.9, 0, 3, true, true);
        // 7,20 is 0,7/7,9 ≈ 0,089 under. 14 falls are 11/3 ≈ 3,67 past and outnumber 10 rises, and
        // a rises cutoff of 0 gives no praise signal.
        Check("falls further past their cutoff: criticise the development", 7.2, true, 10, 14,
            TalkKind.CriticiseDevelopment, stricter);
        Check("just at the falls' cutoff: criticise the training", 7.2, true, 0, 3,
            TalkKind.CriticiseRating, stricter);

        // Rises against a low rating under the same rule
        var stricterWithRises = new TalkSettings(8.0, 7.9, 5, 3, true, true);
        // 7,20 is about 0,089 under, while 17 rises are 12/5 = 2,4 past.
        Check("Wilson: rises far past theirs, praise development", 7.2, true, 17, 0,
            TalkKind.PraiseDevelopment, stricterWithRises);
        Check("Gashi: rises far past theirs, praise development", 7.1, true, 12, 0,
            TalkKind.PraiseDevelopment, stricterWithRises);
        Check("rises just at their cutoff: criticise the training", 7.2, true, 5, 0,
            TalkKind.CriticiseRating, stricterWithRises);

        // With the rating talks off, only the development decides
        var development = defaults with { RatingTalks = false };
        Check("rating off: a falling low rating criticised for development", 5.9, true, 0, 6,
            TalkKind.CriticiseDevelopment, development);
        Check("rating off: a rising low rating praised for development", 5.9, true, 6, 0,
            TalkKind.PraiseDevelopment, development);
        // A rating without clear strikes says nothing
        Check("rating off: a low rating with nothing showing, no talk", 5.9, true, 1, 1, TalkKind.None,
            development);
        Check("rating off: a falling high rating criticised for development", 8.3, true, 5, 12,
            TalkKind.CriticiseDevelopment, development);

        // A rating is decided as the dialog shows it: 6,505 is 6,51
        Check("a half is decided as the screen shows it: 6,505 is 6,51", 6.505, true, 0, 0, TalkKind.None);
        // 6,505 shows as 6,51, so it is criticised only once the cutoff is 6,51.
        Check("the same under a cutoff of 6,51", 6.505, true, 0, 0, TalkKind.CriticiseRating,
            defaults with { CriticiseUpTo = 6.51 });

        var texts = new Texts();
        var differs = 0;
        // From 1005 to 9995 in steps of 10 gives 900 ratings, each ending in 5 at the third
        // decimal (1,005, 1,015 …). These are the halves where rounding can go either way, and
        // each must round as the printed text does.
        for (var mils = 1005; mils < 10000; mils += 10)
        {
            // Rebuilt from parts rather than with 0.01 steps, which drift
            var rating = double.Parse($"{mils / 1000}.{mils % 1000:000}",
                CultureInfo.InvariantCulture);
            if (Shown(rating) !=
                double.Parse(texts.Rating(rating), CultureInfo.InvariantCulture))
                differs++;
        }

        if (differs > 0)
            failures.Add($"{differs} of 900 three-decimal ratings are decided otherwise than the screen shows them");
        // NaN and infinity have to pass through Shown unchanged.
        if (!double.IsNaN(Shown(double.NaN)) || (Shown(double.PositiveInfinity) != double.PositiveInfinity))
            failures.Add("a rating that is not a number must come back as it is");

        bool FitsCheck(string label, double praise, double criticise, bool expected)
        {
            var fits = CutoffsFit(praise, criticise);
            if (fits != expected)
                failures.Add($"cutoffs {label}: {fits}, expected {expected}");
            return fits;
        }

        FitsCheck("the defaults", 7.5, 6.5, true);
        FitsCheck("a criticism cutoff of 65", 7.5, 65, false);
        FitsCheck("a praise cutoff of 85", 85, 6.5, false);
        FitsCheck("the criticism cutoff not under the praise one", 6.5, 6.5, false);
        FitsCheck("the limits 10 and 1", 10, 1, true);
        FitsCheck("under 1", 7.5, 0.5, false);
        FitsCheck("not a number", double.NaN, 6.5, false);

        void CheckReportNotRead(string label, TalkSettings with, TalkKind expected, bool canTalk = true,
                                double? rating = 5.9)
        {
            var player = new SquadPlayer(1, label, rating, canTalk, Array.Empty<string>(),
                Array.Empty<string>(), "", null, false);
            var got = Decide(player, with);
            if (got != expected)
                failures.Add($"report not read, {label}: {got}, expected {expected}");
        }

        // With the development on, an unread report stops every talk, even for a 5,90 that would
        // be criticised.
        CheckReportNotRead("no talk, whatever the rating says", defaults, TalkKind.NoReport);
        CheckReportNotRead("development off: the rating needs no report",
            defaults with { Development = false }, TalkKind.CriticiseRating);
        CheckReportNotRead("already talked comes first", defaults, TalkKind.AlreadyTalked, canTalk: false);
        CheckReportNotRead("no rating comes first", defaults, TalkKind.None, rating: null);

        // A fully read report with nothing on it is a rating judged by the rating itself
        Check("report read and empty: the rating decides", 5.9, true, 0, 0, TalkKind.CriticiseRating);

        void CheckReply(string label, long[] offered, long? expected)
        {
            var got = Talks.ChooseReply(offered);
            if (got != expected) failures.Add($"reply {label}: {got}, expected {expected}");
        }

        CheckReply("took the criticism", [1686, 1699], 1699);
        CheckReply("argued back on development", [1320, 1321, 1322, 1325], 1320);
        CheckReply("argued back on the rating", [1312, 1302, 1305, 1306, 1300, 1301, 1308, 1311, 1310, 1314], 1300);
        CheckReply("argued on", [1700, 1701, 1703, 1702, 1741], 1700);
        CheckReply("turned the praise down", [1805, 1806, 1807, 1809, 1811], 1805);
        CheckReply("unknown, threats last", [1999, 1311, 1402], 1402);
        CheckReply("only a target or threats", [1686, 1310, 1311], null);
        // The opening answers are never picked as a reply
        CheckReply("only the opening answers: never a new praise or criticism",
            [1750, 1751, 1250, 1251], null);
        CheckReply("nothing", [], null);

        void CheckReaction(string label, TalkKind kind, long[] replies, TalkReaction expected,
                           int? mood = null)
        {
            var got = Talks.Reaction(kind, replies, mood);
            if (got != expected) failures.Add($"reaction {label}: {got}, expected {expected}");
        }

        CheckReaction("thanked for the praise", TalkKind.PraiseRating, [], TalkReaction.Accepted);
        CheckReaction("took the criticism", TalkKind.CriticiseRating, [1699], TalkReaction.Accepted);
        CheckReaction("argued back on the rating", TalkKind.CriticiseRating, [1300], TalkReaction.Disagreed);
        CheckReaction("argued back on development", TalkKind.CriticiseDevelopment, [1320], TalkReaction.Disagreed);
        CheckReaction("argued on", TalkKind.CriticiseRating, [1700], TalkReaction.Disagreed);
        CheckReaction("turned the praise down", TalkKind.PraiseDevelopment, [1805], TalkReaction.TurnedDown);
        CheckReaction("argued, then agreed: argued", TalkKind.CriticiseRating, [1300, 1699], TalkReaction.Disagreed);

        // An answer that went through without a line being read back: the reply is not there,
        // and the mood at the end is the only thing that says how it went
        CheckReaction("a criticism ended with no reply: unknown", TalkKind.CriticiseRating, [], TalkReaction.None);
        CheckReaction("a reply the plugin does not know: unknown", TalkKind.CriticiseRating, [1402], TalkReaction.None);
        // With no reply, a criticism is judged on the mood at the end: 6 or 7 accepted, 5
        // indifferent, 2 upset.
        CheckReaction("no reply, complacent at the end (6)", TalkKind.CriticiseRating, [], TalkReaction.Accepted,
            mood: 6);
        CheckReaction("no reply, satisfied at the end (7)", TalkKind.CriticiseDevelopment, [], TalkReaction.Accepted,
            mood: 7);
        CheckReaction("no reply, neutral at the end (5)", TalkKind.CriticiseDevelopment, [], TalkReaction.Indifferent,
            mood: 5);
        CheckReaction("no reply, worried at the end (2)", TalkKind.CriticiseRating, [], TalkReaction.Upset, mood: 2);
        // A mood of 0 counts as not read, so the reaction stays unknown.
        CheckReaction("no reply, no level read (0)", TalkKind.CriticiseRating, [], TalkReaction.None, mood: 0);
        CheckReaction("argued back, calm at the end: still argued", TalkKind.CriticiseRating, [1300],
            TalkReaction.Disagreed, mood: 7);
        // A praise and an unknown reply are judged on the reply, whatever the mood shows
        CheckReaction("a praise thanked for, whatever the mood", TalkKind.PraiseRating, [], TalkReaction.Accepted,
            mood: 5);
        CheckReaction("an unknown reply, whatever the mood", TalkKind.CriticiseRating, [1402], TalkReaction.None,
            mood: 7);

        void CheckNext(TalkKind from, TalkKind expected)
        {
            var got = Next(from);
            if (got != expected) failures.Add($"next talk after {from}: {got}, expected {expected}");
        }

        CheckNext(TalkKind.PraiseDevelopment, TalkKind.PraiseRating);
        CheckNext(TalkKind.PraiseRating, TalkKind.CriticiseRating);
        CheckNext(TalkKind.CriticiseRating, TalkKind.CriticiseDevelopment);
        CheckNext(TalkKind.CriticiseDevelopment, TalkKind.PraiseDevelopment);
        CheckNext(TalkKind.None, TalkKind.None);
        CheckNext(TalkKind.AlreadyTalked, TalkKind.AlreadyTalked);
        CheckNext(TalkKind.NoReport, TalkKind.NoReport);

        // The dialog as it stood when the question was asked
        var firstAnswer = new TalkState("hello", "1750,1751,1250,1251#True");

        void CheckAnswer(string label, TalkState previous, TalkState now, double waited,
                         bool expected)
        {
            // Settle 0,3 and give up 1,8 hold for every case below.
            var got = AnswerTaken(firstAnswer, previous, now, (float)waited, 0.3f, 1.8f);
            if (got != expected) failures.Add($"answer {label}: {got}, expected {expected}");
        }

        CheckAnswer("not taken yet", firstAnswer, firstAnswer, 0.05, false);
        CheckAnswer("the reply read once", firstAnswer, new TalkState("hello|praise|thanks", "#True"), 0.05, false);
        CheckAnswer("the reply read twice", new TalkState("hello|praise|thanks", "#True"),
            new TalkState("hello|praise|thanks", "#True"), 0.10, true);
        CheckAnswer("new speech, old options: waits", new TalkState("hello|praise", "1750,1751,1250,1251#True"),
            new TalkState("hello|praise", "1750,1751,1250,1251#True"), 0.10, false);
        CheckAnswer("new speech, old options, after the old wait", new TalkState("hello|praise", "1750,1751,1250,1251#True"),
            new TalkState("hello|praise", "1750,1751,1250,1251#True"), 0.30, true);
        CheckAnswer("still changing when the time is up", new TalkState("hello|praise", "1750,1751,1250,1251#True"),
            new TalkState("hello|praise|thanks", "#True"), 1.80, true);
        CheckAnswer("nothing new when the time is up", firstAnswer, firstAnswer, 1.80, true);

        void CheckName(string raw, string expected)
        {
            var got = SquadReader.ReadableName(raw);
            if (got != expected) failures.Add($"name \"{raw}\": \"{got}\", expected \"{expected}\"");
        }

        CheckName("\x01BAAAACAxMTEBIgMgMDExHAAAAGRpdUd8amsAZmVyZDfIAAFmdjFiAQMAWWNPTwEDAXRuaWgBGicAAABDbGljayB0byB2aWV3IElnb3IgSm9zw6kgQm9obidzIHByb2ZpbGU=\x02Igor Bohn\x01",
            "Igor Bohn");
        CheckName("\x01BAAAACAxMTEBIgMgMDExHAAAAGRpdUd8amsAZmVyZKvIAgFmdjFiAQMAWWNPTwEDAXRuaWgBGicAAABDbGljayB0byB2aWV3IMOBbHZhcm8gTW9udG9ybydzIHByb2ZpbGU=\x02Álvaro Montoro\x01",
            "Álvaro Montoro");
        // Only the text after the \x02 marker is the name, and the closing \x01 may be missing.
        // Plain or empty text comes back as it is.
        CheckName("\x01QUJD\x02Riquelme", "Riquelme");
        CheckName("Riquelme", "Riquelme");
        CheckName("", "");

        // Which teams are shown

        var teams = new List<SquadTeam>
        {
            new(0, "Avaí", "Sénior", true),
            new(18, "Sub-20", "S-20", false),
            new(29, "Sub-17", "Sub-17", false)
        };

        void CheckTeams(string label, HashSet<long> got, long[] expected)
        {
            if (!got.SetEquals(expected))
                failures.Add($"teams {label}: {string.Join(",", got.OrderBy(x => x))}, " +
                             $"expected {string.Join(",", expected)}");
        }

        // Nothing chosen means the manager's own team
        CheckTeams("nothing saved: own team", TeamChoice.Effective(teams, []), [0]);
        CheckTeams("saved U20", TeamChoice.Effective(teams, [18]), [18]);
        // A save from another club: none of its teams is in this club, so it means the same as
        // no save at all
        CheckTeams("saved, not in this club", TeamChoice.Effective(teams, [99]), [0]);
        // A null team switches all of them: on when any is off, off when all are on.
        CheckTeams("all on", TeamChoice.Toggle(teams, [0], null), [0, 18, 29]);
        CheckTeams("all off: none", TeamChoice.Toggle(teams, [0, 18, 29], null), []);
        CheckTeams("one more", TeamChoice.Toggle(teams, [0], 18), [0, 18]);
        CheckTeams("one less", TeamChoice.Toggle(teams, [0, 18], 0), [18]);
        CheckTeams("the last one goes: none", TeamChoice.Toggle(teams, [18], 18), []);
        // A saved -1 means none, not the manager's own team.
        CheckTeams("saved none: none", TeamChoice.Effective(teams, [-1]), []);
        CheckTeams("none, then one", TeamChoice.Toggle(teams, [], 29), [29]);

        // A youth team manager's own is the one flagged as his
        CheckTeams("youth team manager",
            TeamChoice.Effective(new List<SquadTeam> { new(0, "Avaí", "Sénior", false), new(18, "Sub-20", "S-20", true) }, []),
            [18]);

        // The columns: as few as fits each time, split as evenly as possible
        void CheckLayout(string label, int rows, int capacity, int[] expected, int expectedHidden)
        {
            var got = ListLayout.Spread(rows, capacity, 2, out var hidden);
            if (!got.SequenceEqual(expected) || hidden != expectedHidden)
                failures.Add($"columns {label}: [{string.Join(",", got)}] hidden {hidden}, " +
                             $"expected [{string.Join(",", expected)}] hidden {expectedHidden}");
        }

        CheckLayout("one column", 5, 12, [5], 0);
        // 13 rows at a capacity of 12 split 7 and 6 rather than 12 and 1.
        CheckLayout("two even columns, not 12 and 1", 13, 12, [7, 6], 0);
        CheckLayout("two full columns", 24, 12, [12, 12], 0);
        // With 30 rows, 12 and 11 are shown and 7 are hidden.
        CheckLayout("too many: and N more", 30, 12, [12, 11], 7);
        CheckLayout("nobody", 0, 12, [0], 0);

        void CheckGrid(string label, object got, object expected)
        {
            if (!Equals(got, expected)) failures.Add($"cutoffs {label}: {got}, expected {expected}");
        }

        // What the grid asks of the layout: a few rows read better big and in one column, a
        // full first team in two, the whole club in three (lines never smaller than 18)
        var sizes = new[] { 44, 40, 36, 32, 28, 24, 22, 20, 18 };

        CheckGrid("a few: one column, big lines", ListLayout.Table(11, 560f, sizes, 3), (1, 44));
        CheckGrid("first team: two columns", ListLayout.Table(24, 560f, sizes, 3), (2, 44));
        CheckGrid("whole club: three columns, lines of 32", ListLayout.Table(51, 560f, sizes, 3), (3, 32));
        CheckGrid("too many: the smallest line", ListLayout.Table(200, 560f, sizes, 3), (3, 18));

        var def = new TalkSettings(7.0, 6.9, 5, 3, true, true);

        // A team without its own follows the main ones

        var own = TeamCutoffs.Parse("18=6.8;6.3;4;3|29=6.5;6;3;3");
        CheckGrid("parsed teams", own.Count, 2);
        CheckGrid("U20 praise", own.GetValueOrDefault(18)!.PraiseFrom, 6.8);
        CheckGrid("written back", new TeamCutoffs(def, own).Serialize(), "18=6.8;6.3;4;3|29=6.5;6;3;3");
        // "x" has no key, 18 criticises above its praise cutoff, and 20 uses a comma decimal. Only
        // 19 survives.
        CheckGrid("broken parts dropped", TeamCutoffs.Parse("x|18=7;8;1;1|19=6.5;6.0;3;3|20=6,5;6;3;3").Count, 1);
        // 65 lies outside 1 to 10 on either side, so both teams are dropped.
        CheckGrid("a rating of 65: dropped", TeamCutoffs.Parse("18=7.5;65;3;3|19=65;6;3;3").Count, 0);

        // What the switches do: their own line in the text, one apiece, passed straight to
        // the talk. A team saved before them keeps both on
        var switched = new Dictionary<long, TalkSettings>
            { [18] = new(6.8, 6.3, 0, 2, false, true) };
        // The switches follow the four numbers as 0 or 1. A team saved with only four values keeps
        // both on.
        CheckGrid("switches written", new TeamCutoffs(def, switched).Serialize(), "18=6.8;6.3;0;2;0;1");
        CheckGrid("switches read back", TeamCutoffs.Parse("18=6.8;6.3;0;2;0;1").GetValueOrDefault(18),
            new TalkSettings(6.8, 6.3, 0, 2, false, true));
        CheckGrid("saved before the switches: both on", TeamCutoffs.Parse("18=6.8;6.3;4;3").GetValueOrDefault(18),
            new TalkSettings(6.8, 6.3, 4, 3, true, true));
        // A switch other than 0 or 1, or exactly five values, drops the team.
        CheckGrid("a switch neither 0 nor 1: dropped", TeamCutoffs.Parse("18=6.8;6.3;3;3;2;1").Count, 0);
        CheckGrid("five values: dropped", TeamCutoffs.Parse("18=6.8;6.3;4;3;1").Count, 0);

        var set = new TeamCutoffs(def, own);
        CheckGrid("own team: main", set.For(teams[0]), def);
        CheckGrid("U20: its own", set.For(teams[1]).CriticiseUpTo, 6.3);
        CheckGrid("a team without its own: main", set.For(new SquadTeam(21, "Sub-23", "S-23", false)), def);
        CheckGrid("back to the main ones", set.With(teams[1], null).HasOwn(teams[1]), false);
        CheckGrid("own team changes the main ones", set.With(teams[0], new TalkSettings(7.5, 6.5, 3, 3, true, true)).Main.PraiseFrom,
            7.5);

        // Two teams of the same type each get a key of their own

        var schalke = SquadTeam.Club(
        [
            (0, "Schalke 04", "Sénior", true),
            (11, "Sub-19", "S-19", false),
            (0, "Schalke 04 II", "Sénior", false)
        ]);
        // The manager's team keeps type 0, so the main cutoffs still apply to it. The second team
        // of type 0 gets 1000, so its cutoffs stay apart from the first team's.
        CheckGrid("II: a key of its own", string.Join(",", schalke.Select(team => team.Type)), "0,11,1000");
        CheckGrid("II: short name", schalke[2].ShortName, "II");
        CheckGrid("II: its own cutoffs leave the first team's",
            set.With(schalke[2], new TalkSettings(6.5, 6.0, 3, 3, true, true)).For(schalke[0]), def);

        // With the reserves listed first, the manager's team still keeps the type

        var inverted = SquadTeam.Club(
        [
            (0, "Schalke 04 II", "Sénior", false),
            (0, "Schalke 04", "Sénior", true)
        ]);
        CheckGrid("II listed first: the manager's team keeps the type",
            string.Join(",", inverted.Select(team => team.Type)), "1000,0");

        var unknown = SquadTeam.Club(
        [
            (0, "Schalke 04", "Sénior", true),
            (0, "Schalke 04 II", "Sénior", true)
        ]);
        CheckGrid("without ids: one manager's team", unknown.Count(team => team.IsMain), 1);

        CheckGrid("no type: one of its own", SquadTeam.Club(new (long?, string, string, bool)[] { (null, "?", "?", false) })[0].Type, -1L);

        failures.AddRange(Texts.CheckFiles());
        failures.AddRange(CytatecRules.SelfCheck());
        return failures;
    }
}
