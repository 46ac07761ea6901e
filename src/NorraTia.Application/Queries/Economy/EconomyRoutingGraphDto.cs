/*
 * Immutable records for a routing graph made of node, edge and transfer-arc lists.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Queries.Economy;

public record EconomyRoutingGraphDto
{
    /// <summary>
    /// Each list defaults to a shared empty array, so a graph built without these properties
    /// enumerates zero items instead of null.
    /// </summary>
    public IReadOnlyList<EconomyGraphNodeDto> Nodes { get; init; } = Array.Empty<EconomyGraphNodeDto>();
    public IReadOnlyList<EconomyGraphEdgeDto> Edges { get; init; } = Array.Empty<EconomyGraphEdgeDto>();
    public IReadOnlyList<EconomyGraphTransferArcDto> TransferArcs { get; init; } = Array.Empty<EconomyGraphTransferArcDto>();
}

/// <summary>
/// Carries only a subset of EconomyNodeDto's fields, leaving out its name, organization, carrier,
/// source and provenance data.
/// </summary>
public record EconomyGraphNodeDto
{
    public Guid Id { get; init; }
    public string Mode { get; init; } = string.Empty;
    public string NodeType { get; init; } = string.Empty;
    public decimal Latitude { get; init; }
    public decimal Longitude { get; init; }
    public string CountryCode { get; init; } = string.Empty;
    public string? RegionCode { get; init; }
    public string ValidFromEra { get; init; } = string.Empty;
    public string? ValidToEra { get; init; }
}
