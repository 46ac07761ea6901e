namespace NorraTia.Domain.RailCommand.Routes;

/// <summary>
/// Immutable value object representing the result of a route request.
/// Indicates success, conflict, or failure with an optional error message.
/// </summary>
public sealed class RouteRequestResult
{
    public bool Success { get; }
    public Guid RouteId { get; }
    public Guid? ConflictingRouteId { get; }
    public string? Message { get; }

    /// <summary>
    /// The constructor is private, so results come only from the three factories; Success is true
    /// only through Succeeded.
    /// </summary>
    private RouteRequestResult(bool success, Guid routeId, Guid? conflictingRouteId, string? message)
    {
        Success = success;
        RouteId = routeId;
        ConflictingRouteId = conflictingRouteId;
        Message = message;
    }

    public static RouteRequestResult Succeeded(Guid routeId)
        => new(true, routeId, null, null);

    /// <summary>
    /// A conflict is reported as unsuccessful and is told apart from other failures only by
    /// ConflictingRouteId.
    /// </summary>
    public static RouteRequestResult Conflict(Guid routeId, Guid conflictingRouteId)
        => new(false, routeId, conflictingRouteId, $"Route conflicts with active route {conflictingRouteId}");

    public static RouteRequestResult Failed(Guid routeId, string message)
        => new(false, routeId, null, message);
}
