using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace EasyTrainingTalks;

// The cutoffs, and which teams' trainings the plugin talks about: which trainings are praised and
// which are criticised, the switches for the rating and the development, and the settings of the
// CYTATEC news window. They are read from the config entries each time, so editing the file while the
// game is running works.
static class Settings
{
    private static ConfigEntry<float> praiseFrom;
    private static ConfigEntry<float> criticiseUpTo;

    // the development counts: this many attributes up (without more down) praises it, this many down
    // (without more up) criticises it; 0 for never
    private static ConfigEntry<int> risesForPraise;
    private static ConfigEntry<int> fallsForCriticism;

    // the switches for talking about the rating and about the development
    private static ConfigEntry<bool> ratingTalks;
    private static ConfigEntry<bool> development;

    // the club teams to talk to
    private static ConfigEntry<string> teams;

    // the cutoffs of other club teams
    private static ConfigEntry<string> cutoffsByTeam;

    // the CYTATEC news window's settings
    private static ConfigEntry<bool> cytatecPotential;
    private static ConfigEntry<bool> cytatecGems;
    private static ConfigEntry<bool> cytatecShortlistOn;
    private static ConfigEntry<bool> cytatecSkipCostly;
    private static ConfigEntry<string> cytatecShortlist;
    private static ConfigEntry<long> cytatecShortlistDuration;

    /// <summary>
    /// The cutoff pair last warned about; null until the first warning.
    /// </summary>
    private static string warnedCutoffs;

    /// <summary>
    /// Must run before any property below is read; until then the entries are null.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        praiseFrom = config.Bind("Cutoffs", "PraiseFromRating", 7.5f, "Praise players whose training rating is this or higher.");
        criticiseUpTo = config.Bind("Cutoffs", "CriticiseUpToRating", 6.5f, "Criticise players whose training rating is this or lower.");
        ratingTalks = config.Bind("Cutoffs", "PraiseByRating", true, "Talk about the training rating: praise it at or above the praise cutoff, criticise the training at or below the criticism cutoff. Off: neither, and the development alone decides, praised or criticised.");

        risesForPraise = config.Bind("Development", "RisingAttributesToPraise", 3, "Praise the development when at least this many attributes rise, and more rise than fall; where the rating is praised too, only when further past this count than the rating past its cutoff, in proportion. 0: never.");
        fallsForCriticism = config.Bind("Development", "FallingAttributesToCriticise", 3, "Criticise the development when at least this many attributes fall, and more fall than rise; where the training is criticised too, only when further past this count than the rating under its cutoff, in proportion. 0: never.");
        development = config.Bind("Development", "Enabled", true, "Praise and criticise the development. Off: neither, whatever the counts.");

        teams = config.Bind("Teams", "TalkTo", "", "The club teams to talk to, as the game's team types (0 senior, 18 U20, 29 U17...), comma separated. Empty: the manager's own team. -1: none.");

        cutoffsByTeam = config.Bind("Cutoffs", "ByTeam", "", "Cutoffs of other club teams, as type=praise;criticise;rises;falls separated by |, then ;0 or ;1 twice (rating talks; development) when a switch is off. A team not listed uses the cutoffs above.");

        cytatecPotential = config.Bind("Cytatec", "ShowPotential", true, "FM27, the window of the CYTATEC news: show the players' real potential. Off: hidden; the top 5 stays the same.");
        cytatecGems = config.Bind("Cytatec", "ShowGems", true, "FM27, the window of the CYTATEC news: mark the gems (among the 10 highest potentials, outside the list's first 15).");
        cytatecShortlistOn = config.Bind("Cytatec", "AddToShortlist", false, "FM27, the window of the CYTATEC news: also put the players sent to the scouts on a shortlist.");
        cytatecShortlistDuration = config.Bind("Cytatec", "ShortlistDuration", 0L, "FM27, the window of the CYTATEC news: how long they stay on the shortlist, as the game's code (0 Indefinitely, 1 one month, and so on).");
        cytatecShortlist = config.Bind("Cytatec", "Shortlist", "", "FM27, the window of the CYTATEC news: the shortlist's name, as the game shows it. Empty or not found: the game's first one.");
        cytatecSkipCostly = config.Bind("Cytatec", "SkipCostly", false, "FM27, the window of the CYTATEC news: players whose scouting costs from the scouting budget cannot be ticked, and are not sent.");
    }

    // The CYTATEC window's switches, which can be changed in game as well as in the config file.
    public static bool CytatecShowPotential
    {
        get => cytatecPotential.Value;
        set => cytatecPotential.Value = value;
    }

    public static bool CytatecShowGems
    {
        get => cytatecGems.Value;
        set => cytatecGems.Value = value;
    }

    public static bool CytatecShortlistOn
    {
        get => cytatecShortlistOn.Value;
        set => cytatecShortlistOn.Value = value;
    }

    public static string CytatecShortlist
    {
        get => cytatecShortlist.Value;
        // Null is saved as empty, which picks the game's first shortlist.
        set => cytatecShortlist.Value = value ?? "";
    }

    // players whose scouting cost comes from the scouting budget are not ticked, and are not sent to
    // the scouts
    public static bool CytatecSkipCostly
    {
        get => cytatecSkipCostly.Value;
        set => cytatecSkipCostly.Value = value;
    }

    public static long CytatecShortlistDuration
    {
        get => cytatecShortlistDuration.Value;
        set => cytatecShortlistDuration.Value = value;
    }

    // the main cutoffs together with those of the other club teams
    public static TeamCutoffs Cutoffs => new TeamCutoffs(Current, TeamCutoffs.Parse(cutoffsByTeam.Value));

    public static void SaveCutoffs(TeamCutoffs cutoffs)
    {
        // The main cutoffs go through Save, and the other teams into the one ByTeam string.
        Save(cutoffs.Main);
        cutoffsByTeam.Value = cutoffs.Serialize();
    }

    public static TalkSettings Current
    {
        get
        {
            // Rounded to two places before the check, so a float such as 7.4999 counts as 7.5 and
            // the pair fits as it was typed.
            double praise = Math.Round(praiseFrom.Value, 2);
            double criticise = Math.Round(criticiseUpTo.Value, 2);

            // When the pair does not fit, both fall back to their defaults, not only the wrong
            // one; the file keeps the values as written.
            if (!TalkRules.CutoffsFit(praise, criticise))
            {
                string seen = $"{praiseFrom.Value} / {criticiseUpTo.Value}";
                // Current is read often, so the warning is logged once for each different pair,
                // and again only after the values change.
                if (seen != warnedCutoffs)
                {
                    warnedCutoffs = seen;
                    EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] cutoffs {seen} in the config file are not ratings from 1 to 10 with the criticism one under the praise one; using the defaults {praiseFrom.DefaultValue} / {criticiseUpTo.DefaultValue}");
                }

                // DefaultValue is a boxed float, so it is unboxed as float before being widened to
                // double.
                praise = (float)praiseFrom.DefaultValue;
                criticise = (float)criticiseUpTo.DefaultValue;
            }

            // Counts outside 0 to 30 are clamped for use only: 50 acts as 30, -2 as 0 (never), and
            // the file is not rewritten.
            return new TalkSettings(
                praise,
                criticise,
                Math.Clamp(risesForPraise.Value, 0, 30),
                Math.Clamp(fallsForCriticism.Value, 0, 30),
                ratingTalks.Value,
                development.Value);
        }
    }

    public static void Save(TalkSettings settings)
    {
        // Stored as float; the rounding to two places on the next read takes the float error away,
        // so 6.55 comes back as 6.55.
        praiseFrom.Value = (float)settings.PraiseFrom;
        criticiseUpTo.Value = (float)settings.CriticiseUpTo;
        risesForPraise.Value = settings.RisesForPraise;
        fallsForCriticism.Value = settings.FallsForCriticism;
        ratingTalks.Value = settings.RatingTalks;
        development.Value = settings.Development;
    }

    /// <summary>
    /// Parts that are not whole numbers are dropped and duplicates removed: "0, x, 18, 0" gives {0,
    /// 18}. An empty value gives no teams at all, and -1 stays in the set as a team type.
    /// </summary>
    public static IReadOnlyCollection<long> Teams =>
        (teams.Value ?? "").Split(',').Select(part => long.TryParse(part.Trim(), out long type) ? type : (long?)null).OfType<long>().ToHashSet();

    // saved sorted, without -1; no team at all is saved as -1 (none)
    public static void SaveTeams(IEnumerable<long> types)
    {
        // Drops -1 so it never sits beside real teams; {29, 0, 18} is saved as "0,18,29". An empty
        // list is saved as -1, since an empty value would mean the manager's own team.
        List<long> chosen = types.Where(type => type != -1L).OrderBy(type => type).ToList();
        teams.Value = chosen.Count == 0 ? (-1L).ToString() : string.Join(",", chosen);
    }
}
