namespace EasyTrainingTalks;

/// A team of the club, keyed by its type.
internal sealed class SquadTeam
{
    public SquadTeam(long type, string name, string shortName, bool isMain)
    {
        Type = type;
        Name = name;
        ShortName = shortName;
        IsMain = isMain;
    }

    public long Type { get; }
    public string Name { get; }
    public string ShortName { get; }
    public bool IsMain { get; }

    /// Reads raw team rows into teams with distinct keys, the main rows first. A row without a type gets a
    /// negative key of its own. A key already taken is moved on by 1000 until it is free, and that team's
    /// short name becomes the words its name adds to the name of the team it clashed with. Only the first
    /// main row stays the main team.
    public static List<SquadTeam> Club(
        IReadOnlyList<(long? Type, string Name, string ShortName, bool IsMain)> rows)
    {
        var teams = new SquadTeam[rows.Count];
        // Main rows take their keys first, so in a clash the other team's key moves. The stable
        // sort keeps row order among equals, and the returned list keeps row order.
        foreach (var i in Enumerable.Range(0, rows.Count).OrderBy(i => rows[i].IsMain ? 0 : 1))
        {
            var (type, name, shortName, isMain) = rows[i];
            // An untyped row gets -1 - i, so the third row gets -3 and stays apart from other
            // untyped rows.
            var key = type ?? -1 - i;
            var clashing = teams.FirstOrDefault(team => team != null && team.Type == key);
            if (clashing != null)
            {
                // For example, if 164 and 1164 are taken, the key becomes 2164.
                while (teams.Any(team => team != null && team.Type == key))
                    key += 1000;
                // The short name is compared with the team that first held the key, so "Club U19"
                // against "Club" gives "U19".
                shortName = Added(name, clashing.Name);
            }
            teams[i] = new SquadTeam(key, name, shortName, isMain && !teams.Any(team => team?.IsMain == true));
        }
        return teams.ToList();
    }

    /// Words <paramref name="name"/> carries beyond <paramref name="other"/>; the whole name when adding none.
    private static string Added(string name, string other)
    {
        // An empty other is kept out because string.Replace throws on an empty old value.
        var extra = other.Length > 0 && name.Contains(other) ? name.Replace(other, "").Trim() : "";
        return extra.Length > 0 ? extra : name;
    }
}

/// A player as read from the squad, with the attributes that rose and fell.
internal sealed class SquadPlayer
{
    public SquadPlayer(long uid, string name, double? rating, bool canTalk,
        IReadOnlyList<string> risingAttributes, IReadOnlyList<string> fallingAttributes,
        string position = "", SquadTeam? team = null, bool reportRead = true)
    {
        ReportRead = reportRead;
        Uid = uid;
        Name = name;
        Position = position ?? "";
        Team = team;
        Rating = rating;
        CanTalk = canTalk;
        RisingAttributes = risingAttributes;
        FallingAttributes = fallingAttributes;
    }

    public long Uid { get; }
    public string Name { get; }
    /// The player's position, or "" when none was given.
    public string Position { get; }
    /// The team the player belongs to, or null when none was given.
    public SquadTeam? Team { get; }
    public double? Rating { get; }
    public bool CanTalk { get; }
    public bool ReportRead { get; }
    public IReadOnlyList<string> RisingAttributes { get; }
    public IReadOnlyList<string> FallingAttributes { get; }
    public int Rises => RisingAttributes.Count;
    public int Falls => FallingAttributes.Count;
}
