namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Merge strategy for conflicting values
/// </summary>
public enum MergeStrategy
{
    /// <summary>
    /// Prefer existing value if not empty
    /// </summary>
    PreserveExisting,

    /// <summary>
    /// Always use new value from API
    /// </summary>
    UseNewValue,

    /// <summary>
    /// Prefer non-empty value (whichever is not null/empty)
    /// </summary>
    PreferNonEmpty,

    /// <summary>
    /// Manual - mark for review
    /// </summary>
    Manual
}

/// <summary>
/// Export format for metadata
/// </summary>
public enum ExportFormat
{
    /// <summary>
    /// Only CSV and JSON exist; other formats need a new member here.
    /// </summary>
    CSV,
    JSON
}
