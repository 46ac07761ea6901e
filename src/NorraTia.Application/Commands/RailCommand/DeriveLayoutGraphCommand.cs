using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Command to derive RailCommand graph from layout switchboard objects.
/// Persists LayoutGraphNode/LayoutGraphEdge and patches SwitchboardCell.GraphNodeId/EdgeId.
/// After save, appends a TopologyChanged OperationsEvent and requests the current derived
/// graph for the layout from the derived-graph provider.
///
/// Binding operations entities (Location/Industry/Connection) to derived nodes happens
/// via OperationsNodeBinder — nodes are derived first so their IDs exist as binding targets.
/// </summary>
public class DeriveLayoutGraphCommand : ICommand<DeriveLayoutGraphResult>
{
    public Guid LayoutId { get; set; }
}

public class DeriveLayoutGraphResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int NodeCount { get; set; }
    public int EdgeCount { get; set; }
    public int CellsPatched { get; set; }
    public int LocationsBound { get; set; }
    public int IndustriesBound { get; set; }
    public int ConnectionsBound { get; set; }
    /// <summary>
    /// Binder diagnostics reported while binding operations entities to graph nodes.
    /// </summary>
    public IReadOnlyList<string> BindingDiagnostics { get; set; } = Array.Empty<string>();
}

public class DeriveLayoutGraphCommandHandler : ICommandHandler<DeriveLayoutGraphCommand, DeriveLayoutGraphResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IGraphDerivationService _graphDerivation;
    private readonly IEventStore _eventStore;
    private readonly IDerivedGraphProvider _derivedGraphProvider;

    public DeriveLayoutGraphCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IGraphDerivationService graphDerivation,
        IEventStore eventStore,
        IDerivedGraphProvider derivedGraphProvider)
    {
        _context = context;
        _tenantService = tenantService;
        _graphDerivation = graphDerivation;
        _eventStore = eventStore;
        _derivedGraphProvider = derivedGraphProvider;
    }

    public async Task<DeriveLayoutGraphResult> HandleAsync(DeriveLayoutGraphCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        if (tenantId == Guid.Empty)
        {
            return new DeriveLayoutGraphResult
            {
                Success = false,
                ErrorMessage = "Layout not found"
            };
        }

        var layout = await _context.Layouts
            .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId && l.DeletedAt == null, cancellationToken);

        if (layout is null)
        {
            return new DeriveLayoutGraphResult
            {
                Success = false,
                ErrorMessage = "Layout not found"
            };
        }

        // Get all switchboard panels and cells for this layout
        var panels = await _context.SwitchboardPanels
            .Where(p => p.LayoutId == command.LayoutId && p.OrganizationId == tenantId && p.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Cells are matched by the ids of the panels loaded above, so cells on deleted panels or
        // panels of other layouts are left out.
        var cells = await _context.SwitchboardCells
            .Where(c => panels.Select(p => p.Id).Contains(c.PanelId) && c.OrganizationId == tenantId && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // With no cells, the existing graph nodes and edges are neither deleted nor replaced, and
        // no topology event is recorded.
        if (cells.Count == 0)
        {
            // No switchboard cells. Operations entities are still bound, using an empty
            // node list.
            var emptyBinding = await BindOperationsEntitiesAsync(
                command.LayoutId, tenantId,
                Array.Empty<LayoutGraphNode>(), new Dictionary<Guid, Guid?>(), cancellationToken);
            // Saves only the changes the binder made to locations, industries and connections.
            await _context.SaveChangesAsync(cancellationToken);

            return new DeriveLayoutGraphResult
            {
                Success = true,
                NodeCount = 0,
                EdgeCount = 0,
                CellsPatched = 0,
                LocationsBound = emptyBinding.BoundLocations,
                IndustriesBound = emptyBinding.BoundIndustries,
                ConnectionsBound = emptyBinding.BoundConnections,
                BindingDiagnostics = emptyBinding.Diagnostics
            };
        }

        // Clear old graph IDs on cells (they'll be replaced); cleared before deriving, since a
        // cell that still carries a node id keeps it in the derivation
        foreach (var cell in cells)
        {
            // Links are cleared before the new ones are set, so a cell the new maps do not cover
            // ends up with no node or edge link.
            if (cell.GraphNodeId is not null)
            {
                cell.SetGraphNodeId(null);
            }
            if (cell.GraphEdgeId is not null)
            {
                cell.SetGraphEdgeId(null);
            }
        }

        // Derive graph
        var result = _graphDerivation.DeriveGraph(panels, cells, command.LayoutId, tenantId);

        // Soft-delete existing graph nodes/edges for this layout (topology re-derived wholesale).
        var existingEdges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == command.LayoutId && e.OrganizationId == tenantId && e.DeletedAt == null)
            .ToListAsync(cancellationToken);
        // Old edges are soft-deleted rather than removed, so their IDs can still be listed in the
        // topology event.
        foreach (var edge in existingEdges)
        {
            edge.DeletedAt = DateTime.UtcNow;
        }

        var existingNodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == command.LayoutId && n.OrganizationId == tenantId && n.DeletedAt == null)
            .ToListAsync(cancellationToken);
        // Every old node gets a new ID on each run: nothing is reused, even when the topology has
        // not changed.
        foreach (var node in existingNodes)
        {
            node.DeletedAt = DateTime.UtcNow;
        }

        // Persist soft-deletions before the new nodes/edges are added.
        await _context.SaveChangesAsync(cancellationToken);

        // Save new nodes and edges
        foreach (var node in result.Nodes)
        {
            // New nodes are saved before any edge is added, so the nodes exist in the store by the
            // time the edges are saved.
            _context.LayoutGraphNodes.Add(node);
        }

        // Save nodes before edges are added
        await _context.SaveChangesAsync(cancellationToken);

        foreach (var edge in result.Edges)
        {
            _context.LayoutGraphEdges.Add(edge);
        }

        await _context.SaveChangesAsync(cancellationToken);

        // Patch cells with new graph IDs
        int patched = 0;
        foreach (var cell in cells)
        {
            // A map entry with a null value is skipped, and the cell keeps the null link set
            // above.
            if (result.CellToNodeMap.TryGetValue(cell.Id, out var nodeId) && nodeId.HasValue)
            {
                cell.SetGraphNodeId(nodeId.Value);
                // Only node links are counted. A cell linked only to an edge does not raise
                // CellsPatched.
                patched++;
            }
            // A cell can be linked to both a node and an edge.
            if (result.CellToEdgeMap.TryGetValue(cell.Id, out var edgeId) && edgeId.HasValue)
            {
                cell.SetGraphEdgeId(edgeId.Value);
            }
        }

        // --- Operations binding ---
        // Bind Locations / Industries / Connections onto the just-derived nodes. Bindings are
        // (re-)derived on each run so a topology regeneration carries the operations bindings across.
        var bindingResult = await BindOperationsEntitiesAsync(
            command.LayoutId, tenantId, result.Nodes, result.CellToNodeMap, cancellationToken);

        // The layout is stamped before the save, so the GraphVersion read for the event below is
        // the stamped value.
        layout.StampGraphDerivation();
        // This save stores the new cell links, the bindings and the stamp together. The earlier
        // saves have already run, so a failure here leaves new nodes and edges in place without
        // their cell links.
        await _context.SaveChangesAsync(cancellationToken);

        // --- Topology change event ---
        // Append a TopologyChanged OperationsEvent carrying the removed node/edge IDs, the new
        // counts and the layout's graph version.
        var topology = new TopologyChangedEventPayload
        {
            RemovedNodeIds = existingNodes.Select(n => n.Id).ToList(),
            RemovedEdgeIds = existingEdges.Select(e => e.Id).ToList(),
            NodeCount = result.Nodes.Count,
            EdgeCount = result.Edges.Count,
            GraphVersion = layout.GraphVersion
        };

        // The event is appended only after the graph changes are saved. If the append fails, the
        // new graph stays saved and no event is recorded.
        var topologyEvent = OperationsEvent.Create(
            command.LayoutId,
            tenantId,
            OperationsEventType.TopologyChanged,
            null,
            JsonSerializer.Serialize(topology));

        await _eventStore.AppendAsync([topologyEvent], cancellationToken);

        // Request the current derived graph for this layout after the topology change.
        await _derivedGraphProvider.GetCurrentAsync(command.LayoutId, cancellationToken);

        return new DeriveLayoutGraphResult
        {
            Success = true,
            NodeCount = result.Nodes.Count,
            EdgeCount = result.Edges.Count,
            CellsPatched = patched,
            LocationsBound = bindingResult.BoundLocations,
            IndustriesBound = bindingResult.BoundIndustries,
            ConnectionsBound = bindingResult.BoundConnections,
            BindingDiagnostics = bindingResult.Diagnostics
        };
    }

    /// <summary>
    /// Bind operations Locations/Industries/Connections onto the freshly derived graph nodes.
    /// </summary>
    private async Task<NorraTia.Application.Services.Operations.OperationsBindingResult> BindOperationsEntitiesAsync(
        Guid layoutId,
        Guid tenantId,
        IReadOnlyList<LayoutGraphNode> derivedNodes,
        IReadOnlyDictionary<Guid, Guid?> cellToNodeMap,
        CancellationToken cancellationToken)
    {
        // Only entities that are not deleted and that belong to this layout and organization are
        // handed to the binder.
        var locations = await _context.OperationsLocations
            .Where(l => l.LayoutId == layoutId && l.OrganizationId == tenantId && l.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var industries = await _context.LayoutIndustries
            .Where(i => i.LayoutId == layoutId && i.OrganizationId == tenantId && i.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var connections = await _context.LayoutNetworkConnections
            .Where(c => c.LayoutId == layoutId && c.OrganizationId == tenantId && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // The binder is given the node list and the cell-to-node map together. On the empty path
        // both are empty.
        return NorraTia.Application.Services.Operations.OperationsNodeBinder.Bind(
            derivedNodes, cellToNodeMap, locations, industries, connections);
    }
}
