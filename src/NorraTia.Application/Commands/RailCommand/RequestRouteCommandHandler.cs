/*
 * Reserves an ad-hoc route between two signal nodes on a layout's current derived graph and
 * reports the node path and locked turnouts. HandleAsync checks tenant, layout id, distinct
 * signals, layout ownership, snapshot and signal presence, returning a failed result at the first
 * miss. It then computes a shortest node path, which is used for reporting and, when a requesting
 * train is given, for the train-description gate. A gate denial stops the request before any
 * reservation. The reservation goes to IRouteManager.RequestAdHocRoute with the operations
 * engine's current state, and the locked turnouts are read back from that state's Routes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.RailCommand.Routes;
using NorraTia.Domain.Topology;
using NorraTia.Domain.Topology.Algorithms;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;


public class RequestRouteCommandHandler : ICommandHandler<RequestRouteCommand, RequestRouteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IDerivedGraphProvider _derivedGraphProvider;
    private readonly IRouteManager _routeManager;
    private readonly IRoutePathfinder _pathfinder;
    private readonly IOperationsEngine _operationsEngine;
    private readonly ITrainAuthorityEvaluator _trainAuthority;
    private readonly ITenantService _tenantService;
    private readonly ILogger<RequestRouteCommandHandler> _logger;

    public RequestRouteCommandHandler(
        IApplicationDbContext context,
        IDerivedGraphProvider derivedGraphProvider,
        IRouteManager routeManager,
        IRoutePathfinder pathfinder,
        IOperationsEngine operationsEngine,
        ITrainAuthorityEvaluator trainAuthority,
        ITenantService tenantService,
        ILogger<RequestRouteCommandHandler> logger)
    {
        _context = context;
        _derivedGraphProvider = derivedGraphProvider;
        _routeManager = routeManager;
        _pathfinder = pathfinder;
        _operationsEngine = operationsEngine;
        _trainAuthority = trainAuthority;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Guards run cheapest first: field checks, then the ownership query, then the snapshot fetch,
    /// which happens only for an owned layout.
    /// </summary>
    public async Task<RequestRouteResult> HandleAsync(RequestRouteCommand command, CancellationToken cancellationToken = default)
    {
        // --- Tenant isolation ---
        var tenantId = _tenantService.GetCurrentTenantId();
        // An empty tenant id reports "Layout not found", the same text as an unowned or
        // soft-deleted layout.
        if (tenantId == Guid.Empty)
            return new RequestRouteResult { Success = false, ErrorMessage = "Layout not found" };

        if (command.LayoutId == Guid.Empty)
            return new RequestRouteResult { Success = false, ErrorMessage = "LayoutId is required" };

        // Equal start and end ids are refused before any database work.
        if (command.StartSignalNodeId == command.EndSignalNodeId)
            return new RequestRouteResult { Success = false, ErrorMessage = "Start and end signals must be different nodes" };

        // Verify the layout exists and is owned by this organisation.
        var layoutExists = await _context.Layouts.AnyAsync(
            l => l.Id == command.LayoutId && l.OrganizationId == tenantId && l.DeletedAt == null,
            cancellationToken);
        if (!layoutExists)
            return new RequestRouteResult { Success = false, ErrorMessage = "Layout not found" };

        // Reserve against the layout's CURRENT derived graph; fails if the layout has never been derived.
        var snapshot = await _derivedGraphProvider.GetSnapshotAsync(command.LayoutId, cancellationToken);
        if (snapshot is null)
            return new RequestRouteResult { Success = false, ErrorMessage = "Layout graph unavailable (no current derivation)" };

        var graph = snapshot.Graph;

        // Validate both signals exist on the layout graph.
        if (graph.GetNode(command.StartSignalNodeId) is null)
            return new RequestRouteResult { Success = false, ErrorMessage = $"Start signal {command.StartSignalNodeId} not found on layout" };
        if (graph.GetNode(command.EndSignalNodeId) is null)
            return new RequestRouteResult { Success = false, ErrorMessage = $"End signal {command.EndSignalNodeId} not found on layout" };

        // Find the shortest path using existing Dijkstra pathfinder.
        var pathResult = _pathfinder.FindShortestPath(graph, command.StartSignalNodeId, command.EndSignalNodeId);
        // A missing path yields an empty array rather than a failure, and the handler carries on.
        // The gate then sees an empty node path, and a successful reservation reports an empty
        // RoutePath.
        var routePath = pathResult.IsFound ? pathResult.Nodes : Array.Empty<Guid>();

        // Train-description route gate: when the requesting train is known, evaluate its authority
        // over the blocks of the path. A denial names the blocking block so consumers see WHY the
        // route is denied. Null requester = pre-gate behaviour.
        if (command.RequestingTrainId is { } requestingTrainId)
        {
            // Runs only when RequestingTrainId has a value. It receives the tenant, layout, train,
            // node path and the same snapshot used above.
            var authority = await _trainAuthority.EvaluateBlockPathAsync(
                tenantId, command.LayoutId, requestingTrainId, routePath, snapshot, cancellationToken);
            if (!authority.Permitted)
            {
                _logger.LogInformation(
                    "[RequestRoute] Layout {LayoutId} route {Start} -> {End} DENIED by train-description gate: train {Train} not permitted into block {Block} (requires description {Description})",
                    command.LayoutId, command.StartSignalNodeId, command.EndSignalNodeId,
                    requestingTrainId, authority.DeniedAtNodeId, authority.RequiredTrainDescriptionId);
                // When DeniedAtNodeId is set, the message names that block and the required
                // description id. Without it, a generic denial is returned.
                return new RequestRouteResult
                {
                    Success = false,
                    ErrorMessage = authority.DeniedAtNodeId is { } blockId
                        ? $"Train not permitted into block {blockId} (requires train description {authority.RequiredTrainDescriptionId})"
                        : "Train not permitted on this route",
                };
            }
        }

        // The same state object is passed to RequestAdHocRoute and read afterwards for the new
        // route's locked turnouts.
        var currentState = _operationsEngine.CurrentState;

        // Request ad-hoc route.
        var adhocResult = _routeManager.RequestAdHocRoute(
            command.StartSignalNodeId, command.EndSignalNodeId, graph, currentState);

        // The reservation receives the signal ids, the graph and the state but not routePath. The
        // RoutePath reported on success comes from this handler's own FindShortestPath call.
        if (!adhocResult.Success)
        {
            _logger.LogInformation(
                "[RequestRoute] Layout {LayoutId} route {Start} -> {End} denied: {Reason}",
                command.LayoutId, command.StartSignalNodeId, command.EndSignalNodeId, adhocResult.Message ?? "unknown");
            // Message wins when present. Otherwise a ConflictingRouteId yields "Conflicts with
            // active route <id>", and failing both the text is "Route request failed".
            return new RequestRouteResult
            {
                Success = false,
                ErrorMessage = adhocResult.Message ?? (adhocResult.ConflictingRouteId.HasValue
                    ? $"Conflicts with active route {adhocResult.ConflictingRouteId}"
                    : "Route request failed"),
            };
        }

        // Read locked turnouts from the resulting route.
        var lockedTurnouts = currentState.Routes.TryGetValue(adhocResult.RouteId, out var route)
            ? route.LockedTurnoutIds.ToList()
            : new List<Guid>();

        // If the new RouteId is not a key of currentState.Routes, the locked-turnout list is
        // empty. The route is still reported as reserved, with 0 turnouts logged.
        _logger.LogInformation(
            "[RequestRoute] Layout {LayoutId} route {Start} -> {End} reserved as {RouteId} ({TurnoutCount} turnouts)",
            command.LayoutId, command.StartSignalNodeId, command.EndSignalNodeId, adhocResult.RouteId, lockedTurnouts.Count);

        // RoutePath holds node ids from FindShortestPath, while TurnoutsLocked holds the turnout
        // ids taken from the reserved route's state.
        return new RequestRouteResult
        {
            Success = true,
            RouteId = adhocResult.RouteId,
            RoutePath = routePath,
            TurnoutsLocked = lockedTurnouts,
        };
    }
}
