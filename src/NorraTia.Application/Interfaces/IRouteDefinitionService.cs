using System;
using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for registering and managing named routes per layout.
///
/// Each layout has its own set of routes.  A route has a unique ID, start/end
/// elements, an ordered list of track elements (which may include turnout
/// directional states), and priority.
///
/// Route state machine: Cleared → Set → Occupied → Active.
/// </summary>
public interface IRouteDefinitionService
{
    /// <summary>
    /// Routes are kept per layout, so the same route id can exist in different layouts.
    /// </summary>
    RouteDefinition RegisterRoute(Guid layoutId, RouteRegistration request);

    void UnregisterRoute(Guid layoutId, string routeId);

    RouteDefinition? GetRoute(Guid layoutId, string routeId);

    IReadOnlyList<RouteDefinition> GetRoutes(Guid layoutId);

    RouteDefinition? FindRoute(Guid layoutId, string startElementId, string endElementId);

    RouteDefinition? FindAdHocRoute(Guid layoutId, Guid organizationId, string startElementId, string endElementId);

    /// <summary>
    /// Moves a route to the Set state; the result reports whether it succeeded.
    /// </summary>
    RouteSetResult SetRoute(Guid layoutId, string routeId);

    RouteSetResult ClearRoute(Guid layoutId, string routeId);

    /// <summary>
    /// Frees one element of a route so that other routes can use it.
    /// </summary>
    void ReleaseElement(Guid layoutId, string routeId, string elementId);

    RouteState GetRouteState(Guid layoutId, string routeId);

    IReadOnlyList<RouteState> GetActiveRoutes(Guid layoutId);

    IReadOnlyList<RouteState> GetAllRouteStates(Guid layoutId);

    bool RoutesConflict(Guid layoutId, string routeId1, string routeId2);

    /// <summary>
    /// A fleeting route stays set after a train has passed.
    /// </summary>
    void SetFleeting(Guid layoutId, string routeId, bool enabled);

    void NotifyTrainCleared(Guid layoutId, string routeId);

    /// <summary>
    /// Called with the time elapsed since the previous tick, to advance time-based route state.
    /// </summary>
    void ProcessTick(Guid layoutId, TimeSpan elapsed);

    /// <summary>
    /// Dispose the returned handle to stop receiving events.
    /// </summary>
    IDisposable Subscribe(Guid layoutId, Action<RouteEvent> callback);
}
