namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Sortable columns of the car card list.
/// </summary>
public enum CarCardSortColumn
{
    /// <summary>
    /// ReportingMarks is 0 and so the default sort column.
    /// </summary>
    ReportingMarks,
    AarCarType,
    Status,
    Location,
    TrainSymbol,
    Cycles,
    LastMovedAt
}
