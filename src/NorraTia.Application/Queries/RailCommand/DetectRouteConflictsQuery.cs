using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Represents an interlocking query that detects route conflicts by comparing the specified route's turnout settings against other routes within the same IXL for opposing positions.
/// </summary>
/// <remarks>
/// Routes that set a shared turnout to a differing position within the requested route's interlocking are considered conflicting. The scope is the IXL.
/// </remarks>
public class DetectRouteConflictsQuery : IQuery<RouteConflictResult>
{
    /// <summary>
    /// An unknown, deleted or other-tenant route gives an empty conflict list, not an error.
    /// </summary>
    public Guid RouteId { get; set; }
}

/// <summary>
/// Represents the result of a route conflict analysis.
/// </summary>
public class RouteConflictResult
{
    public Guid RouteId { get; init; }
    /// <summary>
    /// Holds one entry per other route with at least one opposing shared turnout. It is empty when
    /// no conflicts are found.
    /// </summary>
    public List<ConflictingRoutePair> Conflicts { get; init; } = [];
}

/// <summary>
/// Represents a pair of routes that have conflicting turnout requirements.
/// </summary>
public class ConflictingRoutePair
{
    public Guid ConflictingRouteId { get; init; }
    public string ConflictingRouteName { get; init; } = string.Empty;
    /// <summary>
    /// Turnout ids named in both routes' settings with differing positions.
    /// </summary>
    public List<Guid> SharedTurnoutIds { get; init; } = [];
}
