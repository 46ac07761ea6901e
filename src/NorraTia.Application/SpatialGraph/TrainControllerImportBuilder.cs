/*
 * Declares two init-only record types that carry a train controller import preview: one holds
 * counts and string-keyed tallies, and the other holds one switchboard's view. The board record
 * nests a summary together with its grid, connectivity, metrics, candidate lists, draft cells and
 * warnings.
 */
using NorraTia.Domain.Interfaces;

namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// The count properties default to zero, and each tally maps a label to how many items carry it.
/// </summary>
public sealed record TrainControllerImportPreviewSummaryDto
{
    public int Records { get; init; }
    public int WithAddress { get; init; }
    public int WithRoutes { get; init; }
    /// <summary>
    /// The default dictionaries compare keys with OrdinalIgnoreCase, so "Main" and "MAIN" share one
    /// count. This comparer applies only when the property is left unset, because a dictionary
    /// passed in an initializer keeps its own comparer.
    /// </summary>
    public Dictionary<string, int> BySwitchboard { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> JoinStatus { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> RailEvidenceStatus { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> HoughRailEvidenceStatus { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> SeededRailEvidenceStatus { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> TurnoutCandidateEvidenceStatus { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> DraftSwitchboardCellStatus { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> DraftElementTypeCode { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> DraftOrientationStatus { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record TrainControllerImportPreviewBoardDto
{
    /// <summary>
    /// Because this property is required, an object initializer that omits the switchboard name
    /// does not compile.
    /// </summary>
    public required string SwitchboardName { get; init; }
    public string? SourcePrefix { get; init; }
    public string? SourceImage { get; init; }
    public string? OverlayPath { get; init; }
    /// <summary>
    /// Grid, Summary and Metrics start as fresh empty instances when not set, so each board gets
    /// its own objects.
    /// </summary>
    public TrainControllerImportPreviewGridDto Grid { get; init; } = new();
    public TrainControllerImportPreviewSummaryDto Summary { get; init; } = new();
    public TrainControllerImportPreviewConnectivityDto Connectivity { get; init; }
    public TrainControllerImportPreviewMetricsDto Metrics { get; init; } = new();
    /// <summary>
    /// Every list defaults to a new empty list from the collection expression, so a board with no
    /// findings has empty lists instead of null ones.
    /// </summary>
    public List<TrainControllerImportPreviewRailComponentDto> RailComponents { get; init; } = [];
    public List<TrainControllerImportPreviewRailCommandDto> AcceptedRailCommands { get; init; } = [];
    /// <summary>
    /// Block candidates are kept in three separate lists, so one candidate's tier is shown by the
    /// list that holds it.
    /// </summary>
    public List<TrainControllerImportPreviewBlockCandidateDto> BlockCandidates { get; init; } = [];
    public List<TrainControllerImportPreviewBlockCandidateDto> PossibleBlockCandidates { get; init; } = [];
    public List<TrainControllerImportPreviewBlockCandidateDto> RejectedBlockCandidates { get; init; } = [];
    public List<TrainControllerImportPreviewTextBoxCandidateDto> TextBoxCandidates { get; init; } = [];
    public List<TrainControllerImportPreviewTextBoxCandidateDto> PossibleTextBoxCandidates { get; init; } = [];
    public List<TrainControllerImportPreviewTextBoxCandidateDto> RejectedTextBoxCandidates { get; init; } = [];
    public List<TrainControllerImportPreviewDraftCellDto> DraftCells { get; init; } = [];
    public List<TrainControllerImportPreviewRailCommandDto> PossibleRailCommands { get; init; } = [];
    public List<TrainControllerImportPreviewWarningDto> Warnings { get; init; } = [];
}
