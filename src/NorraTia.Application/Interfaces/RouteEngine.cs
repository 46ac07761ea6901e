/*
 * Data types for routes that refer to turnouts, crossings, signals, blocks and track indicators by
 * string IDs rather than object references. RouteRegistration carries a route as supplied, and
 * RouteDefinition holds the same fields with every list defaulted to empty. RouteState reports a
 * route's live status, while RouteSetResult and RouteEvent report the outcome of setting a route
 * and the events that follow.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Defines a route, referencing elements by string IDs.
/// </summary>
public class RouteRegistration
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public RouteType Type { get; init; }
    public string? StartSignalId { get; init; }
    public string? EndSignalId { get; init; }
    public string? StartBlockId { get; init; }
    public string? EndBlockId { get; init; }

    public List<RouteTurnoutPosition> TurnoutPositions { get; init; } = new();
    public List<RouteCrossingPosition> CrossingPositions { get; init; } = new();
    /// <summary>
    /// Unlike the two lists above, this property has no initializer, so it is null when a
    /// registration is built without setting it; the track indicator list below behaves the same
    /// way.
    /// </summary>
    public List<RouteSignalAspect> SignalAspects { get; init; }

    /// <summary>TrackIndicator element IDs associated with the route.</summary>
    public List<string> TrackIndicatorElementIds { get; init; }

    public int Priority { get; init; }
    public RouteReleaseMode ReleaseMode { get; init; }
    /// <summary>
    /// Nullable here but a plain int in RouteDefinition, where an unset value reads as zero.
    /// </summary>
    public int? AutoReleaseTimerSeconds { get; init; }
    public bool Fleeting { get; init; }
    public int SequentialDelayMs { get; init; }
}

public class RouteTurnoutPosition
{
    public string TurnoutId { get; init; } = string.Empty;
    public SimulationTurnoutState RequiredPosition { get; init; }
}

public class RouteCrossingPosition
{
    public string CrossingId { get; init; } = string.Empty;
    public string RequiredInternalRoute { get; init; } = string.Empty;
}

public class RouteSignalAspect
{
    public string SignalId { get; init; } = string.Empty;
    public string Aspect { get; init; } = string.Empty;
}

// Route definition and state

public class RouteDefinition
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public RouteType Type { get; init; }

    public string? StartSignalId { get; init; }
    public string? EndSignalId { get; init; }
    public string? StartBlockId { get; init; }
    public string? EndBlockId { get; init; }

    public List<RouteTurnoutPosition> TurnoutPositions { get; init; } = new();
    public List<RouteCrossingPosition> CrossingPositions { get; init; } = new();
    public List<RouteSignalAspect> SignalAspects { get; init; } = new();
    public List<string> TrackIndicatorElementIds { get; init; } = new();

    public int Priority { get; init; }
    public RouteReleaseMode ReleaseMode { get; init; }
    public int AutoReleaseTimerSeconds { get; init; }
    /// <summary>
    /// The only settable member of the definition, so fleeting can change after construction while
    /// every other member stays fixed.
    /// </summary>
    public bool Fleeting { get; set; }

    public int SequentialDelayMs { get; init; }
}

public class RouteState
{
    public string RouteId { get; init; } = string.Empty;
    public string RouteName { get; init; } = string.Empty;
    public RouteStatus Status { get; init; }
    public bool IsFleeting { get; init; }
    public List<string> ReleasedElements { get; init; } = new();
    public DateTime? SetAtUtc { get; init; }
    /// <summary>
    /// Settable, unlike the other members, so the remaining time can be updated on an existing
    /// state object.
    /// </summary>
    public TimeSpan? AutoReleaseRemaining { get; set; }
}

public class RouteSetResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public int TurnoutsAligned { get; init; }
    public List<string> ConflictingRoutes { get; init; } = new();
    public List<string> Warnings { get; init; } = new();

    public static RouteSetResult Ok(int turnoutsAligned = 0) =>
        new() { Success = true, TurnoutsAligned = turnoutsAligned };

    /// <summary>
    /// A null conflicts argument becomes a new empty list, so ConflictingRoutes is never null on a
    /// failed result; TurnoutsAligned stays zero.
    /// </summary>
    public static RouteSetResult Fail(string error,
        List<string>? conflicts = null) =>
        new() { Success = false, ErrorMessage = error,
                ConflictingRoutes = conflicts ?? new() };
}

public class RouteEvent
{
    public RouteEventType EventType { get; init; }
    public string RouteId { get; init; } = string.Empty;
    public string RouteName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at which the event object is created, unless the initializer sets
    /// it.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
