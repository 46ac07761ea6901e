/*
 * Describes a preview of applying an imported train-controller layout: each board lists its
 * planned cells and warnings, and a summary record holds counts derived from those boards. The
 * summary is produced by passing the finished board list to FromBoards, which flattens every
 * board's cells and counts over them.
 */
namespace NorraTia.Application.SpatialGraph;

public sealed record TrainControllerImportApplyHardwareConnectionDto
{
    public Guid ConnectionId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string DriverType { get; init; } = string.Empty;
    public string ConnectionString { get; init; } = string.Empty;
    public int SortOrder { get; init; }
    public bool CanTurnoutControl { get; init; }
    public bool CanSignalControl { get; init; }
    public bool CanDetection { get; init; }
    public bool IsPrimary { get; init; }
    public bool IsEnabled { get; init; }
}

public sealed record TrainControllerImportApplyPreviewSummaryDto
{
    public int BoardCount { get; init; }
    public int PlannedCellCount { get; init; }
    public int AcceptedRailCommandCellCount { get; init; }
    public int PossibleRailCommandCellCount { get; init; }
    public int DraftCellCount { get; init; }
    public int ReplacementCount { get; init; }
    public int SupersededPlanCellCount { get; init; }
    public int HardwareBindingCandidateCount { get; init; }
    public int ResolvedHardwareBindingCount { get; init; }
    public int UnresolvedHardwareBindingCount { get; init; }
    public int ConflictCount { get; init; }
    public int WarningCount { get; init; }

    /// <summary>
    /// Superseded cells are left out of the planned figures but still counted in
    /// SupersededPlanCellCount and ConflictCount. For example, boards holding 3 and 2 cells with
    /// one superseded give PlannedCellCount 4 and SupersededPlanCellCount 1.
    /// </summary>
    public static TrainControllerImportApplyPreviewSummaryDto FromBoards(
        IReadOnlyCollection<TrainControllerImportApplyPreviewBoardDto> boards)
    {
        var cells = boards.SelectMany(board => board.Cells).ToList();
        var plannedCells = cells.Where(cell => !cell.IsSuperseded).ToList();
        // Source kinds are matched as exact strings, so a planned cell with any other SourceKind
        // adds to PlannedCellCount but to none of the three kind counts. Resolved plus unresolved
        // bindings always equals HardwareBindingCandidateCount, because both split the cells whose
        // binding is non-null.
        return new TrainControllerImportApplyPreviewSummaryDto
        {
            BoardCount = boards.Count,
            PlannedCellCount = plannedCells.Count,
            AcceptedRailCommandCellCount = plannedCells.Count(cell =>
                cell.SourceKind == "accepted-rail-command"),
            PossibleRailCommandCellCount = plannedCells.Count(cell =>
                cell.SourceKind == "possible-rail-command"),
            DraftCellCount = plannedCells.Count(cell =>
                cell.SourceKind == "draft-cell"),
            ReplacementCount = plannedCells.Count(cell => cell.ReplacesExisting),
            SupersededPlanCellCount = cells.Count(cell => cell.IsSuperseded),
            HardwareBindingCandidateCount = plannedCells.Count(cell => cell.HardwareBinding is not null),
            ResolvedHardwareBindingCount = plannedCells.Count(cell => cell.HardwareBinding?.IsResolved == true),
            UnresolvedHardwareBindingCount = plannedCells.Count(cell =>
                cell.HardwareBinding is { IsResolved: false }),
            ConflictCount = cells.Count(cell => cell.HasConflict),
            WarningCount = boards.Sum(board => board.Warnings.Count)
        };
    }
}

public sealed record TrainControllerImportApplyPreviewBoardDto
{
    public required string SwitchboardName { get; init; }
    public TrainControllerImportApplyTargetPanelDto TargetPanel { get; init; }
    public int ExistingCellCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so FromBoards can flatten a board created without cells.
    /// </summary>
    public List<TrainControllerImportApplyCellPlanDto> Cells { get; init; } = [];
    /// <summary>
    /// FromBoards adds up these per-board lists to get WarningCount.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
}
