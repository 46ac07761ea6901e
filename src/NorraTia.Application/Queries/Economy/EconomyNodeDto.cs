/*
 * Immutable record describing one economy node: its mode and type, coordinates, country and
 * region, validity era range, carrier and external source identifiers, and provenance details.
 * Required strings default to empty and optional ones to null.
 */
using System;

namespace NorraTia.Application.Queries.Economy;

public record EconomyNodeDto
{
    public Guid Id { get; init; }
    public Guid? OrganizationId { get; init; }
    public string Mode { get; init; } = string.Empty;
    public string NodeType { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public decimal Latitude { get; init; }
    public decimal Longitude { get; init; }
    public string CountryCode { get; init; } = string.Empty;
    public string? RegionCode { get; init; }
    public string ValidFromEra { get; init; } = string.Empty;
    public string? ValidToEra { get; init; }
    public Guid? OperatingCarrierId { get; init; }
    public string? ExternalSourceCode { get; init; }
    public string? ExternalSourceId { get; init; }
    public bool IsSynthesized { get; init; }
    public string? ProvenanceSource { get; init; }
    public string? ProvenanceConfidence { get; init; }
    public Guid? SourceCitationId { get; init; }
    /// <summary>
    /// Computed rather than stored, so it cannot be set independently: a null OrganizationId gives
    /// false and any value gives true.
    /// </summary>
    public bool IsTenantOverride => OrganizationId.HasValue;
}
