using System.Globalization;

namespace EasyTrainingTalks;

/// The cutoffs in use per team: <c>Main</c> for the main team and for any team without its own, and
/// <c>Own</c> for the teams that have cutoffs of their own.
internal sealed class TeamCutoffs
{
    public TeamCutoffs(TalkSettings main, IReadOnlyDictionary<long, TalkSettings>? own = null)
    {
        Main = main;
        Own = own ?? new Dictionary<long, TalkSettings>();
    }

    public TalkSettings Main { get; }
    public IReadOnlyDictionary<long, TalkSettings> Own { get; }

    /// Cutoffs governing a player from <paramref name="team"/> — the main team uses <c>Main</c>.
    public TalkSettings For(SquadTeam? team)
        => team != null && !team.IsMain && Own.TryGetValue(team.Type, out var own) ? own : Main;

    /// Whether <paramref name="team"/> has cutoffs of its own rather than the main team's.
    public bool HasOwn(SquadTeam? team) => team != null && !team.IsMain && Own.ContainsKey(team.Type);

    public TeamCutoffs With(SquadTeam? team, TalkSettings? settings)
    {
        // The main team's cutoffs can be replaced but not removed, so null settings leave this
        // unchanged.
        if (team == null || team.IsMain)
            return settings is { } swapped ? new TeamCutoffs(swapped, Own) : this;
        // Own is copied so this instance stays unchanged.
        var own = Own.ToDictionary(pair => pair.Key, pair => pair.Value);
        // Null settings drop the team's own cutoffs, so For falls back to Main.
        if (settings is { } dials)
            own[team.Type] = dials;
        else
            own.Remove(team.Type);
        return new TeamCutoffs(Main, own);
    }

    /// The teams' own cutoffs joined by '|': <c>164=5;-3;2;1</c>, or with the rating and development rules
    /// not both on <c>164=5;-3;2;1;0;0</c>. Four fields read back as both rules on.
    public string Serialize()
        => string.Join("|", Own.OrderBy(pair => pair.Key).Select(pair =>
            $"{pair.Key}={Number(pair.Value.PraiseFrom)};{Number(pair.Value.CriticiseUpTo)};"
            + $"{pair.Value.RisesForPraise};{pair.Value.FallsForCriticism}"
            + (pair.Value.RatingTalks && pair.Value.Development
                ? "" : $";{Bit(pair.Value.RatingTalks)};{Bit(pair.Value.Development)}")));

    private static int Bit(bool on) => on ? 1 : 0;

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point that Parse expects, so 6.0 is written "6"
    /// and 5.5 is written "5.5".
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    public static Dictionary<long, TalkSettings> Parse(string? text)
    {
        var parsed = new Dictionary<long, TalkSettings>();
        var culture = CultureInfo.InvariantCulture;
        // Null or empty text yields no cutoffs, and empty entries between '|' are skipped.
        foreach (var entry in (text ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('=');
            // A bad entry is skipped on its own and the rest still load.
            if (parts.Length != 2 || !long.TryParse(parts[0].Trim(), out var type))
                continue;
            var fields = parts[1].Split(';');
            if (fields.Length is not (4 or 6)
                || !double.TryParse(fields[0], System.Globalization.NumberStyles.Float, culture, out var praiseFrom)
                || !double.TryParse(fields[1], System.Globalization.NumberStyles.Float, culture, out var criticiseUpTo)
                || !int.TryParse(fields[2], out var rises) || !int.TryParse(fields[3], out var falls))
                continue;
            // Four fields mean both rules are on, which matches what Serialize leaves out.
            var rules = fields.Length == 6 ? fields[4..] : new[] { "1", "1" };
            if (rules.Any(value => value != "0" && value != "1"))
                continue;
            // Rises and falls needed must lie in 0 to 30 inclusive.
            if (!TalkRules.CutoffsFit(praiseFrom, criticiseUpTo) || rises is < 0 or > 30 || falls is < 0 or > 30)
                continue;
            // Rounding to two places matches what Serialize writes. A repeated key keeps the later
            // entry.
            parsed[type] = new TalkSettings(Math.Round(praiseFrom, 2), Math.Round(criticiseUpTo, 2), rises, falls,
                rules[0] == "1", rules[1] == "1");
        }

        return parsed;
    }
}
