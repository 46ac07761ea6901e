/*
 * These are request records for printable forms. The base record carries the shared session, name,
 * era and date fields. Each derived record adds its own counts and ranges, with defaults that
 * apply when a value is not set.
 */
namespace NorraTia.Application.Interfaces;

public abstract record AirGappedFormRequestBase
{
    public Guid SessionId { get; init; }
    public string LayoutName { get; init; } = string.Empty;
    public string RailroadName { get; init; } = string.Empty;
    public string EraCode { get; init; } = "modern";
    /// <summary>
    /// The default is taken when each request is created, in UTC.
    /// </summary>
    public DateTime SessionDate { get; init; } = DateTime.UtcNow;
}

public record TrainOrderFormRequest : AirGappedFormRequestBase
{
    /// <summary>
    /// With the defaults, the forms are numbered 1 through 20.
    /// </summary>
    public int FormCount { get; init; } = 20;
    public int StartingOrderNumber { get; init; } = 1;
    public string StationName { get; init; } = string.Empty;
    public bool IncludeForm19 { get; init; } = true;
    public bool IncludeForm31 { get; init; } = true;
}

public record TrackWarrantFormRequest : AirGappedFormRequestBase
{
    public int FormCount { get; init; } = 15;
    public int StartingWarrantNumber { get; init; } = 1;
    public string SubdivisionName { get; init; } = string.Empty;
    public string MilepostRange { get; init; } = string.Empty;
}

public record GameClockSheetRequest : AirGappedFormRequestBase
{
    public int TimeRatio { get; init; } = 4;
    public TimeSpan GameStartTime { get; init; } = TimeSpan.FromHours(7);
    /// <summary>
    /// The defaults span 07:00 to 19:00 in 30-minute steps.
    /// </summary>
    public TimeSpan GameEndTime { get; init; } = TimeSpan.FromHours(19);
    public int IntervalMinutes { get; init; } = 30;
}
