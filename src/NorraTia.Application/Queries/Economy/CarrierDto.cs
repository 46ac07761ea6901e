namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Single carrier row for UI consumption. JSONB columns surface as raw strings
/// (or serialized JSON) and views parse on the client.
/// </summary>
public record CarrierDto
{
    public Guid Id { get; init; }
    public Guid? OrganizationId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ReportingMark { get; init; }
    public string? IataCode { get; init; }
    public string? ImoCode { get; init; }
    /// <summary>
    /// Holds the raw JSON text of the modes column, defaulting to empty rather than null, so views
    /// must parse it and handle the empty case.
    /// </summary>
    public string ModesOperatedJson { get; init; } = string.Empty;
    public int? FoundedYear { get; init; }
    public int? DissolvedYear { get; init; }
    public Guid? ParentCorporationId { get; init; }
    public Guid? PlayerLayoutId { get; init; }
    public bool IsNpc { get; init; }
    public bool IsSynthesized { get; init; }
    public string? ProvenanceSource { get; init; }
    public string? ProvenanceConfidence { get; init; }
    public Guid? SourceCitationId { get; init; }
    public Guid? CorridorId { get; init; }
    public int? DailyCapacity { get; init; }
    /// <summary>
    /// A row counts as a tenant override exactly when OrganizationId is set; a null value marks the
    /// shared carrier row every tenant sees.
    /// </summary>
    public bool IsTenantOverride => OrganizationId is not null;
}
