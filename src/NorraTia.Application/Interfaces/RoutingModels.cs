using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Check Success before reading the destination fields, which stay at their defaults on failure.
/// </summary>
public class RoutingDecision
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid CarCardId { get; set; }
    public string ReportingMarks { get; set; } = string.Empty;
    public string DestinationName { get; set; } = string.Empty;
    public Guid? DestinationTrackId { get; set; }
    public RoutingReason Reason { get; set; }
    /// <summary>
    /// Collection expression gives an empty list, so an unrouted decision never holds null here.
    /// </summary>
    public List<string> ViaYards { get; set; } = [];

    /// <summary>
    /// No valid destination — hold car on current track.
    /// </summary>
    public static RoutingDecision Hold(Guid carCardId, string reportingMarks)
        => new()
        {
            Success          = true,
            CarCardId        = carCardId,
            ReportingMarks   = reportingMarks,
            Reason           = RoutingReason.NoDestination,
            DestinationName  = "Hold at current location",
        };

    /// <summary>
    /// Routing failed for this car; carries the reason.
    /// </summary>
    public static RoutingDecision Error(Guid carCardId, string message)
        => new()
        {
            Success      = false,
            CarCardId    = carCardId,
            ErrorMessage = message,
        };
}

/// <summary>
/// Result of moving a car.
/// </summary>
public class MoveCarResult
{
    public bool    Success          { get; set; }
    public string? ErrorMessage     { get; set; }
    public Guid    CarCardId        { get; set; }

    /// <summary>
    /// Name of the industry or track the cab and car arrived at.
    /// Null when Success is false.
    /// </summary>
    public string? NewLocationName  { get; set; }

    /// <summary>
    /// Leaves CarCardId as Guid.Empty, so callers must not rely on it to identify the failed car.
    /// </summary>
    public static MoveCarResult Error(string message)
        => new() { Success = false, ErrorMessage = message };
}
