/*
 * Soft-deletes a batch of layout graph nodes for the current tenant, along with every still-live
 * edge touching them, then records one TopologyChanged event per affected layout. The matched
 * nodes' ids drive the edge query. Both sets are stamped with one timestamp and saved in a single
 * SaveChangesAsync call. Events are appended only after that save returns.
 */
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.RailCommand;

public class BatchDeleteGraphNodesCommandHandler
    : ICommandHandler<BatchDeleteGraphNodesCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IEventStore _eventStore;

    public BatchDeleteGraphNodesCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IEventStore eventStore)
    {
        _context = context;
        _tenantService = tenantService;
        _eventStore = eventStore;
    }

    public async Task<bool> HandleAsync(
        BatchDeleteGraphNodesCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        // Captured once so every node and edge removed in this batch carries the same DeletedAt
        // value.
        var now      = DateTime.UtcNow;

        // Load target nodes — tenant-scoped, not already deleted.
        var nodes = await _context.LayoutGraphNodes
            .Where(n => command.NodeIds.Contains(n.Id)
                     && n.OrganizationId == tenantId
                     && n.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Ids that are unknown, belong to another tenant or are already deleted are dropped
        // silently. Only when none are left does this return false, with nothing saved and no
        // event appended.
        if (nodes.Count == 0) return false;

        // Soft-delete all matched nodes.
        foreach (var node in nodes)
            node.DeletedAt = now;

        // Find and soft-delete edges that reference any deleted node.
        var nodeIdSet = nodes.Select(n => n.Id).ToList();

        var connectedEdges = await _context.LayoutGraphEdges
            .Where(e => (nodeIdSet.Contains(e.SourceNodeId)
                      || nodeIdSet.Contains(e.TargetNodeId))
                     && e.DeletedAt == null)
            .ToListAsync(cancellationToken);

        foreach (var edge in connectedEdges)
            edge.DeletedAt = now;

        await _context.SaveChangesAsync(cancellationToken);

        // Emit a TopologyChanged event per layout.
        var layoutGroups = nodes.GroupBy(n => n.LayoutId);

        // For example, deleting A and B in layout L1 and C in L2 yields two events: L1's lists A,
        // B and L1's edges, and L2's lists C and L2's edges.
        var events = layoutGroups.Select(layoutGroup =>
        {
            var layoutNodeIds = layoutGroup.Select(n => n.Id).ToList();
            var layoutEdgeIds = connectedEdges
                .Where(e => e.LayoutId == layoutGroup.Key)
                .Select(e => e.Id)
                .ToList();

            var payload = new TopologyChangedEventPayload
            {
                RemovedNodeIds = layoutNodeIds,
                RemovedEdgeIds = layoutEdgeIds,
            };

            return NorraTia.Domain.Entities.RailCommand.OperationsEvent.Create(
                layoutId:     layoutGroup.Key,
                organizationId: tenantId,
                eventType:    NorraTia.Domain.Enums.RailCommand.OperationsEventType.TopologyChanged,
                eventData:    JsonSerializer.Serialize(payload));
        }).ToList();

        await _eventStore.AppendAsync(events, cancellationToken);

        return true;
    }
}
