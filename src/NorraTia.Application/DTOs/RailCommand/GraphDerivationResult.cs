/*
 * Bundles a graph derivation's nodes, edges, power districts and district-edge links, cell-to-node
 * and cell-to-edge maps whose ids may be null, and warnings.
 */
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.DTOs.RailCommand;

public record GraphDerivationResult(
    IReadOnlyList<LayoutGraphNode> Nodes,
    IReadOnlyList<LayoutGraphEdge> Edges,
    IReadOnlyList<PowerDistrict> PowerDistricts,
    IReadOnlyList<PowerDistrictEdge> PowerDistrictEdges,
    IReadOnlyDictionary<Guid, Guid?> CellToNodeMap,
    IReadOnlyDictionary<Guid, Guid?> CellToEdgeMap,
    IReadOnlyList<string> Warnings);
