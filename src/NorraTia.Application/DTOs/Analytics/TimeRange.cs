namespace NorraTia.Application.DTOs.Analytics;

/// <summary>
/// Time range for analytics queries
/// </summary>
public enum TimeRange
{
    /// <summary>
    /// No explicit values, so inserting a member shifts any stored integers.
    /// </summary>
    Last24Hours,
    Last7Days,
    Last30Days,
    Last90Days
}
