namespace EasyTrainingTalks;

/// Which teams are chosen, by their keys.
internal static class TeamChoice
{
    /// <summary>
    /// This is saved to mean no team on purpose, which stops Effective falling back to the main
    /// team.
    /// </summary>
    public const long None = -1;

    /// Teams to manage: the saved ones that are present. When none of them is present and <see cref="None"/>
    /// was not saved, the main team, or else the first team.
    public static HashSet<long> Effective(IReadOnlyList<SquadTeam> teams, IReadOnlyCollection<long> saved)
    {
        // Saved keys of teams that are no longer present are dropped.
        var chosen = teams.Where(t => saved.Contains(t.Type)).Select(t => t.Type).ToHashSet();
        if (chosen.Count == 0 && !saved.Contains(None))
        {
            // With no teams at all, the result stays empty.
            var main = teams.FirstOrDefault(t => t.IsMain) ?? teams.FirstOrDefault();
            if (main != null)
                chosen.Add(main.Type);
        }
        return chosen;
    }

    /// Whether every team is chosen.
    public static bool All(IReadOnlyList<SquadTeam> teams, IReadOnlyCollection<long> chosen)
        => teams.All(t => chosen.Contains(t.Type));

    /// The chosen set after a click: a team toggles; a click on no team chooses them all, or none when all
    /// were chosen.
    public static HashSet<long> Toggle(IReadOnlyList<SquadTeam> teams, IReadOnlyCollection<long> chosen,
        long? type)
    {
        if (type is not { } clicked)
            return All(teams, chosen) ? new HashSet<long>() : teams.Select(t => t.Type).ToHashSet();
        var next = chosen.ToHashSet();
        // Remove returns false when the team is absent, so a click adds an unchosen team and drops
        // a chosen one.
        if (!next.Remove(clicked))
            next.Add(clicked);
        return next;
    }
}
