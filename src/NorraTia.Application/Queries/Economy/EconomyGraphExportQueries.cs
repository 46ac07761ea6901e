using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Serialisable projection of a corridor edge for graph export.
/// </summary>
public record EconomyGraphEdgeDto
{
    public Guid Id { get; init; }
    public Guid FromNodeId { get; init; }
    public Guid ToNodeId { get; init; }
    /// <summary>
    /// Mode is carried as text, so consumers compare it by its string value rather than by an enum.
    /// </summary>
    public string Mode { get; init; } = string.Empty;
    public decimal DistanceKm { get; init; }
    public decimal TypicalTransitHours { get; init; }
    /// <summary>
    /// Null leaves the daily capacity unset, which is distinct from a capacity of zero.
    /// </summary>
    public int? CapacityPerDay { get; init; }
    public string ValidFromEra { get; init; } = string.Empty;
    /// <summary>
    /// A null end era leaves the edge open-ended, still valid from ValidFromEra onward.
    /// </summary>
    public string? ValidToEra { get; init; }
}

/// <summary>Serialisable projection of a transfer arc (mode switch at a node).</summary>
public record EconomyGraphTransferArcDto
{
    public Guid Id { get; init; }
    public Guid NodeId { get; init; }
    public string FromMode { get; init; } = string.Empty;
    public string ToMode { get; init; } = string.Empty;
    public decimal TransitHours { get; init; }
    /// <summary>
    /// Null leaves the transfer's daily capacity unset rather than meaning zero.
    /// </summary>
    public int? CapacityPerDay { get; init; }
    public string ValidFromEra { get; init; } = string.Empty;
    public string? ValidToEra { get; init; }
}
