/*
 * Holds the element names, dotted data paths and numeric identifiers that the plugin matches
 * against the game, plus the accent colour; nothing here changes at run time. CytatecButton looks
 * for a shown element named BlockName, then for HeadlineName inside that block, to place its
 * button beside the headline.
 */
using UnityEngine;

namespace EasyTrainingTalks;

internal static class CytatecGame
{
    /// <summary>
    /// The headline is searched for only inside the block found by this name, so both names must
    /// belong to the same screen or no button appears.
    /// </summary>
    public const string BlockName = "BindingExpect_TopPlayersInTheWorldBlock";
    public const string HeadlineName = "newsHeadlineText";
    public const string TopPlayers = "TopPlayers";
    public const string Players = "Players";
    public const string Ranking = "Ranking";
    public const string Player = "Player";
    public const uint ScoutAction = 1467054661;
    public const uint ProfileScoutAction = 943026793;

    public const string? CpField = null;
    public const string ValueField = "TransferValueRange.TransferValueRangeString";
    public const string ValueMaxField = "TransferValueRange.TransferValueRangeMaxValue";
    public const string WageField = "ContextContractWeeklyWage.DisplayValue";
    public const string KnowledgeField = "TransferValueRange.ScoutingKnowledgeLevel.ActualValue";
    public const string KnowledgeMaxField = "TransferValueRange.ScoutingKnowledgeLevel.MaxValue";
    public const string OwnClubIdPath = "Human.Club.UniqueId";
    public const string PreviewTemplate = "PlayerReportPreviewTooltip";

    public const string FloatingLayerName = "FloatingElement";
    /// <summary>
    /// These numeric names stay strings because they name fields, while the action identifiers
    /// beside them are uint values compared as numbers.
    /// </summary>
    public const string ScoutInProgressField = "1097618243";
    public const string ScoutCostField = "1131299171";
    public const string ConfirmationField = "ConfirmationDialogData";
    public const uint ShortlistAction = 1097488485;
    public const string ShortlistDurationField = "1818719336";
    public const string ShortlistNameField = "1936223853";

    public static readonly string? ScoutingNowField = null;
    public static readonly bool ScoutConfirmed = true;
    // CYTATEC's accent, #6e0fd7.
    public static readonly Color CytatecAccent = new(0x6e / 255f, 0x0f / 255f, 0xd7 / 255f);
}
