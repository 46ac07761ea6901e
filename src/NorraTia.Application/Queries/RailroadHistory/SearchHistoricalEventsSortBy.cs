namespace NorraTia.Application.Queries.RailroadHistory;

/// <summary>
/// Sort order for historical event searches.
/// </summary>
public enum SearchHistoricalEventsSortBy
{
    /// <summary>
    /// Date is 0 and so the default sort order.
    /// </summary>
    Date,
    Title,
    Railroad,
    Country,
    EventType,
    AnniversaryYears
}
