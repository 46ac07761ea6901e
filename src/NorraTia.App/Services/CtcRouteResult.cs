using System;
using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// Result of a CTC route-set request. Replaces the tuple
/// <c>(bool, string?, Guid?)</c> shape that <c>RouteSetting.SetRouteAsync</c>
/// returned, so callers read fields by name rather than by position and so
/// the route's turnout/block footprint is available for the panel's
/// flash-and-restore overlay.
/// </summary>
public sealed record CtcRouteResult(
    bool Success,
    string? ErrorMessage,
    Guid? RouteId,
    IReadOnlyList<Guid> RoutePath,
    IReadOnlyList<Guid> TurnoutsLocked)
{
    /// <summary>
    /// Failures carry empty, non-null path and turnout lists and a null RouteId, so the
    /// flash-and-restore overlay can iterate without null checks.
    /// </summary>
    public static CtcRouteResult Failed(string error) =>
        new(Success: false,
            ErrorMessage: error,
            RouteId: null,
            RoutePath: Array.Empty<Guid>(),
            TurnoutsLocked: Array.Empty<Guid>());
}
