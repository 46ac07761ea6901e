namespace NorraTia.Application.Queries.Economy;

/// <summary>Projected EconomyIndustry row with era bounds and its capabilities.</summary>
public record EconomyIndustryDto
{
    /// <summary>
    /// The required modifier makes every initializer set Id.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>Null = era seed row visible to all tenants.</summary>
    public Guid? OrganizationId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string IndustryType { get; init; } = string.Empty;

    public Guid? OwnerCorporationId { get; init; }

    /// <summary>Nearest track node; null when not yet resolved.</summary>
    public Guid? NearestNodeId { get; init; }

    /// <summary>
    /// Latitude and Longitude are decimal, so stored values stay exact; this type enforces no
    /// coordinate range.
    /// </summary>
    public decimal Latitude { get; init; }

    public decimal Longitude { get; init; }

    public string CountryCode { get; init; } = string.Empty;

    public string? RegionCode { get; init; }

    /// <summary>
    /// Both years are optional, and this type does not check their order.
    /// </summary>
    public int? FoundedYear { get; init; }

    public int? ClosedYear { get; init; }

    /// <summary>Era-range bounds.</summary>
    public string ValidFromEra { get; init; } = string.Empty;

    public string ValidToEra { get; init; }

    public bool IsSynthesized { get; init; }

    public string? ProvenanceSource { get; init; }

    public string? ProvenanceConfidence { get; init; }

    public Guid? SourceCitationId { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a row projected without capabilities enumerates as empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<IndustryCapabilityDto> Capabilities { get; init; } =
        Array.Empty<IndustryCapabilityDto>();

    /// <summary>Convenience: this row overrides a platform-wide one.</summary>
    public bool IsTenantOverride => OrganizationId.HasValue;
}
