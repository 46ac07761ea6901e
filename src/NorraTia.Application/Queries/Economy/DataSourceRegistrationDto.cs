namespace NorraTia.Application.Queries.Economy;

/// <summary>Registered data source, either platform-wide (no tenant)
/// or tenant-overridable.</summary>
public record DataSourceRegistrationDto
{
    /// <summary>
    /// The required modifier makes every object initializer set Id, or the code fails to compile.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>Null = platform-wide registration visible to all tenants.</summary>
    public Guid? OrganizationId { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so an unset key reads as "".
    /// </summary>
    public string SourceKey { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Publisher { get; init; }

    /// <summary>License SPDX-ish identifier, e.g. "PDDL-1.0", "CC-BY-4.0".</summary>
    public string License { get; init; } = string.Empty;

    public string LicenseUrl { get; init; }

    public string AttributionText { get; init; } = string.Empty;

    /// <summary>
    /// May be null when no source link is recorded; consumers must handle its absence.
    /// </summary>
    public string? SourceUrl { get; init; }

    /// <summary>True when the license permits redistribution as seed data.</summary>
    public bool IsPersistable { get; init; }

    public string? AccessNotes { get; init; }

    /// <summary>Convenience: this row overrides a platform-wide one.</summary>
    public bool IsTenantOverride => OrganizationId.HasValue;
}
