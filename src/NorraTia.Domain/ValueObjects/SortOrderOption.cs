namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Sort order of an insurance report.
/// </summary>
public enum SortOrderOption
{
    ValueDescending = 0,
    ValueAscending = 1,
    RoadNumber = 2,
    Manufacturer = 3,
    DateAcquired = 4,
    TypeThenRoadNumber = 5
}
