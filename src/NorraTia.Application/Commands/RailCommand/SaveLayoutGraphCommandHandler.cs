/*
 * Brings a layout's stored graph of nodes and edges in line with the full set sent in the command,
 * for the current tenant only. It loads the live nodes and edges (those with no DeletedAt),
 * soft-deletes any whose id the command omits, inserts those with unseen ids and updates those
 * that match. New nodes and the deletions are saved first. A second save then commits the node
 * updates and every edge change.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand
{
    public class SaveLayoutGraphCommandHandler : ICommandHandler<SaveLayoutGraphCommand, bool>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;

        public SaveLayoutGraphCommandHandler(IApplicationDbContext context, ITenantService tenantService)
        {
            _context = context;
            _tenantService = tenantService;
        }

        public async Task<bool> HandleAsync(SaveLayoutGraphCommand command, CancellationToken cancellationToken = default)
        {
            // The tenant id both filters what is loaded and is stamped on new nodes and edges, so
            // another organization's rows are never matched here.
            var tenantId = _tenantService.GetCurrentTenantId();

            var existingNodes = await _context.LayoutGraphNodes
                .Where(n => n.LayoutId == command.LayoutId && n.OrganizationId == tenantId && n.DeletedAt == null)
                .ToListAsync(cancellationToken);

            var existingEdges = await _context.LayoutGraphEdges
                .Where(e => e.LayoutId == command.LayoutId && e.OrganizationId == tenantId && e.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Sets give constant-time membership checks for the filters below.
            var incomingNodeIds = command.Nodes.Select(n => n.Id).ToHashSet();
            var incomingEdgeIds = command.Edges.Select(e => e.Id).ToHashSet();

            // Both id sets are taken before any change, so they describe the stored graph as it
            // was loaded.
            var existingNodeIds = existingNodes.Select(n => n.Id).ToHashSet();
            var existingEdgeIds = existingEdges.Select(e => e.Id).ToHashSet();

            // Rows are soft-deleted by stamping DeletedAt. For example, with stored {A, B} and
            // incoming {B, C}, A is deleted, C is added and B is updated.
            foreach (var node in existingNodes.Where(n => !incomingNodeIds.Contains(n.Id)))
                node.DeletedAt = DateTime.UtcNow;

            foreach (var edge in existingEdges.Where(e => !incomingEdgeIds.Contains(e.Id)))
                edge.DeletedAt = DateTime.UtcNow;

            // Add new nodes
            foreach (var dto in command.Nodes.Where(n => !existingNodeIds.Contains(n.Id)))
            {
                // An unrecognized NodeType string falls back to Unknown instead of failing the
                // save.
                if (!Enum.TryParse<GraphNodeType>(dto.NodeType, out var nodeType))
                    nodeType = GraphNodeType.Unknown;

                var node = LayoutGraphNode.Create(
                    command.LayoutId,
                    tenantId,
                    dto.Name,
                    nodeType,
                    dto.GridX,
                    dto.GridY,
                    dto.WorldX,
                    dto.WorldY,
                    dto.WorldZ
                );

                // Keeping the caller's id lets later commands match this node, and lets edges
                // refer to it by that id.
                node.OverrideId(dto.Id);
                node.SetRotation(dto.Rotation);
                // Optional values are applied only when present, but both flags below are always
                // set.
                if (dto.TrackClass != null) node.SetTrackClass(dto.TrackClass);
                if (dto.FrogNumber.HasValue) node.SetFrogNumber(dto.FrogNumber.Value);
                if (dto.ManufacturerPartCode != null) node.SetManufacturerPartCode(dto.ManufacturerPartCode);
                if (dto.MaxSpeedMph.HasValue) node.SetMaxSpeed(dto.MaxSpeedMph.Value);
                if (dto.ConfigJson != null) node.SetConfig(dto.ConfigJson);
                node.SetNetworkGateway(dto.IsNetworkGateway);
                node.SetModuleBoundary(dto.IsModuleBoundary);

                _context.LayoutGraphNodes.Add(node);
            }

            // This commits new nodes and the deletions before any edge is added, so nodes exist in
            // the store before edges that may point at them.
            await _context.SaveChangesAsync(cancellationToken);

            // Update constraint fields on existing nodes that match
            foreach (var dto in command.Nodes.Where(n => existingNodeIds.Contains(n.Id)))
            {
                // First cannot fail here, because the filter only passes ids taken from
                // existingNodes.
                var existing = existingNodes.First(n => n.Id == dto.Id);
                // Existing nodes take only their position, name and rotation, plus track class and
                // config when given. Grid position, type and frog number stay as stored.
                existing.SetWorldPosition(dto.WorldX, dto.WorldY, dto.WorldZ);
                existing.SetName(dto.Name);
                existing.SetRotation(dto.Rotation);
                if (dto.TrackClass != null) existing.SetTrackClass(dto.TrackClass);
                if (dto.ConfigJson != null) existing.SetConfig(dto.ConfigJson);
            }

            foreach (var dto in command.Edges.Where(e => !existingEdgeIds.Contains(e.Id)))
            {
                var edge = LayoutGraphEdge.Create(
                    command.LayoutId,
                    tenantId,
                    dto.SourceNodeId,
                    dto.TargetNodeId,
                    dto.GeometryType,
                    dto.TrackClass,
                    dto.LengthMm,
                    dto.MaxSpeedMph
                );

                edge.OverrideId(dto.Id);
                // Arc geometry is set only when both the radius and the angle are supplied.
                if (dto.RadiusMm.HasValue && dto.ArcAngleDeg.HasValue)
                    edge.SetArcGeometry(dto.RadiusMm.Value, dto.ArcAngleDeg.Value);
                edge.SetGrade(dto.GradePct);
                if (dto.GeometryJson != null) edge.SetGeometryJson(dto.GeometryJson);
                if (dto.ManufacturerPartCode != null) edge.SetManufacturerPartCode(dto.ManufacturerPartCode);
                if (dto.ConfigJson != null) edge.SetConfig(dto.ConfigJson);

                _context.LayoutGraphEdges.Add(edge);
            }

            // Update constraint fields on existing edges
            foreach (var dto in command.Edges.Where(e => existingEdgeIds.Contains(e.Id)))
            {
                var existing = existingEdges.First(e => e.Id == dto.Id);
                existing.SetGeometryType(dto.GeometryType);
                // Unlike on nodes, track class is set on existing edges even when the incoming
                // value is null.
                existing.SetTrackClass(dto.TrackClass);
                existing.SetLengthMm(dto.LengthMm);
                existing.SetMaxSpeed(dto.MaxSpeedMph);
                existing.SetGrade(dto.GradePct);
                if (dto.GeometryJson != null) existing.SetGeometryJson(dto.GeometryJson);
            }

            // This commits the node updates together with all edge deletions, inserts and updates.
            await _context.SaveChangesAsync(cancellationToken);

            // Failures surface as exceptions from the queries or saves, never as false.
            return true;
        }
    }
}
