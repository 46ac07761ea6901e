/*
 * Holds one threshold rule as an immutable record, pairing an era and threshold key with a decimal
 * value and a tenant-override flag.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Era-aware incident threshold rule row.
/// </summary>
public sealed record IncidentThresholdDto
{
    public Guid Id { get; init; }

    public string PublicId { get; init; } = string.Empty;

    public string Era { get; init; } = string.Empty;

    public string ThresholdKey { get; init; } = string.Empty;

    public decimal Value { get; init; }

    public string? Notes { get; init; }

    public bool IsTenantOverride { get; init; }
}
