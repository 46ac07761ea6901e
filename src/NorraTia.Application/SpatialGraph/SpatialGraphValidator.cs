/*
 * Checks a spatial graph document for structural problems and returns them as a list of issues
 * instead of throwing. Validate runs three independent passes in a fixed order, and each pass
 * appends to one shared list: symbols sharing a grid cell, topology-band symbols that lack ports
 * or a graph binding, and edges with missing endpoints, port names or persisted binding. An empty
 * list means no pass found anything, and some warnings carry a repair suggestion with a confidence
 * value.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.SpatialGraph;

/// <inheritdoc />
public sealed class SpatialGraphValidator : ISpatialGraphValidator
{
    /// <inheritdoc />
    public IReadOnlyList<SpatialGraphValidationIssue> Validate(SpatialGraphDocument document)
    {
        // Issues from all passes go into this list, so the result holds duplicate-cell issues
        // first, then symbol issues, then edge issues.
        var issues = new List<SpatialGraphValidationIssue>();
        ValidateDuplicateCellOccupancy(document, issues);
        ValidateTopologySymbols(document, issues);
        ValidateEdges(document, issues);
        return issues;
    }

    /// <summary>
    /// Reports one Error for each group of two or more symbols in the same cell of the same
    /// cell-grid space with the same band and elevation. Symbols on different bands may share a
    /// cell.
    /// </summary>
    private static void ValidateDuplicateCellOccupancy(SpatialGraphDocument document, List<SpatialGraphValidationIssue> issues)
    {
        // The property pattern drops symbols with a null embedding, a non-grid space, or a missing
        // column or row. Elevation uses the symbol's own value and falls back to the embedding's.
        // So a symbol with Elevation 2 and one with null Elevation but embedding Elevation 2, both
        // at (3,5) on the same band, fall into one group.
        var occupied = document.Symbols
            .Where(s => s.Embedding is { Kind: SpatialCoordinateSpaceKind.CellGrid, Col: not null, Row: not null })
            .GroupBy(s => new
            {
                s.Embedding.SpaceId,
                s.Embedding.Col,
                s.Embedding.Row,
                s.Band,
                Elevation = s.Elevation ?? s.Embedding.Elevation
            })
            .Where(g => g.Count() > 1);

        foreach (var group in occupied)
        {
            var ids = string.Join(", ", group.Select(s => s.Id));
            // The first symbol of the group is the subject. The message lists every id in the
            // group, and the evidence ids of all members are merged with duplicates removed.
            issues.Add(new SpatialGraphValidationIssue
            {
                Code = "DUPLICATE_CELL_OCCUPANCY",
                Severity = SpatialGraphValidationSeverity.Error,
                SubjectId = group.First().Id,
                Message = $"Multiple symbols occupy cell ({group.Key.Col},{group.Key.Row}) in {group.Key.SpaceId} for band {group.Key.Band} elevation {group.Key.Elevation}: {ids}.",
                EvidenceIds = group.SelectMany(s => s.EvidenceIds).Distinct().ToList()
            });
        }
    }

    /// <summary>
    /// Only symbols on the fiducial, lower, middle or upper band are checked. Each one can raise a
    /// missing-ports Error and an unbound Warning, one independent of the other.
    /// </summary>
    private static void ValidateTopologySymbols(SpatialGraphDocument document, List<SpatialGraphValidationIssue> issues)
    {
        foreach (var symbol in document.Symbols.Where(IsTopologySymbol))
        {
            if (symbol.Ports.Count == 0)
            {
                issues.Add(new SpatialGraphValidationIssue
                {
                    Code = "MISSING_TOPOLOGY_PORTS",
                    Severity = SpatialGraphValidationSeverity.Error,
                    SubjectId = symbol.Id,
                    Message = $"Topology symbol '{symbol.Id}' ({symbol.Kind}) has no port definitions.",
                    EvidenceIds = symbol.EvidenceIds.ToList()
                });
            }

            // A binding to either a graph node or a graph edge is enough, and the symbol is
            // reported only when both ids are null.
            if (symbol.Binding.GraphNodeId is null && symbol.Binding.GraphEdgeId is null)
            {
                issues.Add(new SpatialGraphValidationIssue
                {
                    Code = "UNBOUND_TOPOLOGY_SYMBOL",
                    Severity = SpatialGraphValidationSeverity.Warning,
                    SubjectId = symbol.Id,
                    Message = $"Topology symbol '{symbol.Id}' ({symbol.Kind}) is not bound to a graph node or graph edge.",
                    EvidenceIds = symbol.EvidenceIds.ToList(),
                    SuggestedActions =
                    [
                        new SpatialGraphRepairSuggestion
                        {
                            Kind = "bind-symbol",
                            Summary = "Bind this symbol to an existing graph node or edge, or compile it into a new graph object.",
                            Confidence = 0.65
                        }
                    ]
                });
            }
        }
    }

    /// <summary>
    /// Each edge is checked in four independent ways, so one edge can produce up to four issues.
    /// Two of them share a code when both endpoints are missing.
    /// </summary>
    private static void ValidateEdges(SpatialGraphDocument document, List<SpatialGraphValidationIssue> issues)
    {
        // An endpoint may name either a graph node or a symbol, and the lookup ignores case, so an
        // endpoint "Sym-1" matches a symbol with id "sym-1".
        var nodeIds = document.Nodes.Select(n => n.Id)
            .Concat(document.Symbols.Select(s => s.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var edge in document.Edges)
        {
            if (!nodeIds.Contains(edge.Source.NodeId))
            {
                issues.Add(new SpatialGraphValidationIssue
                {
                    Code = "EDGE_ENDPOINT_MISSING_NODE",
                    Severity = SpatialGraphValidationSeverity.Error,
                    SubjectId = edge.Id,
                    Message = $"Edge '{edge.Id}' source references missing node '{edge.Source.NodeId}'.",
                    EvidenceIds = edge.EvidenceIds.ToList()
                });
            }

            if (!nodeIds.Contains(edge.Target.NodeId))
            {
                issues.Add(new SpatialGraphValidationIssue
                {
                    Code = "EDGE_ENDPOINT_MISSING_NODE",
                    Severity = SpatialGraphValidationSeverity.Error,
                    SubjectId = edge.Id,
                    Message = $"Edge '{edge.Id}' target references missing node '{edge.Target.NodeId}'.",
                    EvidenceIds = edge.EvidenceIds.ToList()
                });
            }

            // One Warning covers both ends. It is raised when either port name is null, not once
            // for each end.
            if (edge.Source.PortName is null || edge.Target.PortName is null)
            {
                issues.Add(new SpatialGraphValidationIssue
                {
                    Code = "EDGE_PORT_UNBOUND",
                    Severity = SpatialGraphValidationSeverity.Warning,
                    SubjectId = edge.Id,
                    Message = $"Edge '{edge.Id}' is missing a source or target port binding.",
                    EvidenceIds = edge.EvidenceIds.ToList(),
                    SuggestedActions =
                    [
                        new SpatialGraphRepairSuggestion
                        {
                            Kind = "resolve-port-binding",
                            Summary = "Infer SourcePortName and TargetPortName from the bound symbols or element catalog.",
                            Confidence = 0.7
                        }
                    ]
                });
            }

            // A missing persisted edge binding gets only Info severity, which is below the
            // endpoint and port checks.
            if (edge.Binding.GraphEdgeId is null)
            {
                issues.Add(new SpatialGraphValidationIssue
                {
                    Code = "MISSING_EDGE_BINDING",
                    Severity = SpatialGraphValidationSeverity.Info,
                    SubjectId = edge.Id,
                    Message = $"Edge '{edge.Id}' is not bound to a persisted LayoutGraphEdge.",
                    EvidenceIds = edge.EvidenceIds.ToList()
                });
            }
        }
    }

    private static bool IsTopologySymbol(SpatialGraphSymbol symbol)
        => symbol.Band is SwitchboardBand.Fiducial or SwitchboardBand.Lower or SwitchboardBand.Middle or SwitchboardBand.Upper;
}
