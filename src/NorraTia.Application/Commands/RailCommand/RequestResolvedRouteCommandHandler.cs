/*
 * Sets the turnouts and slips a path needs between two nodes of a layout's current derived graph,
 * without reserving anything. HandleAsync runs a chain of guards: tenant, layout id, distinct
 * nodes, layout ownership, snapshot, node presence and path found. Each guard returns through Fail
 * on its first miss. The found edge ids become a GraphPath, which is resolved to required device
 * positions using lookups over the snapshot's live edges and nodes. Devices are commanded only
 * when no position conflicts, turnouts first and then slips, and the result reports how many of
 * each were sent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.RailCommand.Routing;
using NorraTia.Domain.Topology;
using NorraTia.Domain.Topology.Algorithms;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Computes a port-aware, direction-correct route between an arbitrary start node and end node on
/// the layout's CURRENT derived graph.
/// </summary>
/// <remarks>
/// It takes raw node ids, finds the path, then throws the path's required turnouts and slips via the
/// <see cref="ISimulationCommandDispatcher"/>.
/// It NEVER reserves a route — no RouteState push, no lock
/// (see <see cref="RequestRouteCommand"/>, which DOES reserve via <c>RouteManager.RequestAdHocRoute</c>).
/// </remarks>
public class RequestResolvedRouteCommandHandler : ICommandHandler<RequestResolvedRouteCommand, RequestResolvedRouteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IDerivedGraphProvider _derivedGraphProvider;
    private readonly ISimulationCommandDispatcher _dispatcher;
    private readonly ILogger<RequestResolvedRouteCommandHandler> _logger;
    /// <summary>
    /// Created by a field initializer rather than injected, so every call handled by one handler
    /// instance uses the same pathfinder object.
    /// </summary>
    private readonly PortAwareDijkstra _pathfinder = new();

    public RequestResolvedRouteCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IDerivedGraphProvider derivedGraphProvider,
        ISimulationCommandDispatcher dispatcher,
        ILogger<RequestResolvedRouteCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _derivedGraphProvider = derivedGraphProvider;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public async Task<RequestResolvedRouteResult> HandleAsync(
        RequestResolvedRouteCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        // An empty tenant id gives the same "Layout not found" text as a layout that belongs to
        // another organisation or is soft-deleted.
        if (tenantId == Guid.Empty) return Fail("Layout not found");
        if (command.LayoutId == Guid.Empty) return Fail("LayoutId is required");
        if (command.StartNodeId == command.EndNodeId) return Fail("Start and end nodes must be different");

        // Matches only layouts of the current tenant whose DeletedAt is null, so soft-deleted
        // layouts also fail here.
        var layoutOwned = await _context.Layouts.AnyAsync(
            l => l.Id == command.LayoutId && l.OrganizationId == tenantId && l.DeletedAt == null,
            cancellationToken);
        if (!layoutOwned) return Fail("Layout not found");

        var snapshot = await _derivedGraphProvider.GetSnapshotAsync(command.LayoutId, cancellationToken);
        if (snapshot is null) return Fail("Layout graph unavailable (no current derivation)");

        var graph = snapshot.Graph;
        // Both ends are looked up on the snapshot graph before pathfinding, so each missing node
        // gets its own message instead of a generic no-path failure.
        if (graph.GetNode(command.StartNodeId) is null) return Fail($"Start node {command.StartNodeId} not found on layout");
        if (graph.GetNode(command.EndNodeId) is null) return Fail($"End node {command.EndNodeId} not found on layout");

        var pathResult = _pathfinder.FindPath(graph, command.StartNodeId, command.EndNodeId);
        if (!pathResult.IsFound)
            return Fail($"No path found from {command.StartNodeId} to {command.EndNodeId}");

        var path = new GraphPath
        {
            FromNodeId = command.StartNodeId,
            ToNodeId = command.EndNodeId,
            EdgeIds = pathResult.EdgeIds.ToList(),
        };

        // Lookups keyed by Id over the snapshot's live edges and nodes. ToDictionary throws
        // ArgumentException if two items share an Id.
        var edgesById = snapshot.LiveEdges.ToDictionary(e => e.Id);
        var nodesById = snapshot.LiveNodes.ToDictionary(n => n.Id);
        var required = RequiredDevicePositionsResolver.ForPath(path, edgesById, nodesById);

        // Any conflict refuses the whole route before the dispatch loops run, so no device is
        // commanded. The caller gets the conflicting cell ids instead of counts.
        if (required.Conflicts.Count > 0)
        {
            var conflictCells = required.Conflicts.Select(c => c.CellId).ToList();
            _logger.LogWarning(
                "[ResolvedRoute] Layout {LayoutId} {Start} -> {End} refused: {Count} device conflict(s)",
                command.LayoutId, command.StartNodeId, command.EndNodeId, conflictCells.Count);
            return new RequestResolvedRouteResult
            {
                Success = false,
                ErrorMessage = "Route requires one or more devices in conflicting positions; not set.",
                ConflictingCellIds = conflictCells,
            };
        }

        // Each resolved turnout produces exactly one ThrowTurnout call, with its cell id sent as a
        // string. The counter therefore equals the number of entries in required.Turnouts.
        var turnoutCommands = 0;
        foreach (var turnout in required.Turnouts)
        {
            _dispatcher.ThrowTurnout(
                command.LayoutId,
                turnout.CellId.ToString(),
                MapTurnoutState(turnout.RequiredState));
            turnoutCommands++;
        }

        var slipCommands = 0;
        foreach (var slip in required.Crossings)
        {
            // A slip whose InternalRoute is null is still commanded, with string.Empty passed in
            // place of null.
            _dispatcher.ThrowSlip(command.LayoutId, slip.CellId.ToString(), slip.InternalRoute ?? string.Empty);
            slipCommands++;
        }

        _logger.LogInformation(
            "[ResolvedRoute] Layout {LayoutId} {Start} -> {End} set — {Turnouts} turnout(s), {Slips} slip/crossing(s) commanded",
            command.LayoutId, command.StartNodeId, command.EndNodeId, turnoutCommands, slipCommands);

        return new RequestResolvedRouteResult
        {
            Success = true,
            TurnoutsCommanded = turnoutCommands,
            SlipsCommanded = slipCommands,
        };
    }

    /// <summary>
    /// Only a case-insensitive match of "Closed" maps to Closed. For example, "closed" gives
    /// Closed, while "Normal", "" or null give Thrown.
    /// </summary>
    private static SimulationTurnoutState MapTurnoutState(string requiredState) =>
        string.Equals(requiredState, "Closed", StringComparison.OrdinalIgnoreCase)
            ? SimulationTurnoutState.Closed
            : SimulationTurnoutState.Thrown;

    /// <summary>
    /// The shared shape for guard exits: Success is false, the message is set, and both counts keep
    /// their defaults.
    /// </summary>
    private static RequestResolvedRouteResult Fail(string message) =>
        new() { Success = false, ErrorMessage = message };
}
