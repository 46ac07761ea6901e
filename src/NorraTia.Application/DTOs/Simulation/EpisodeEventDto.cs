/*
 * Immutable event record: EventType, Title and ImpactSeverity must be supplied when the record is
 * created, while description, region, commodity and impact mechanic may be left null.
 */
namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Mid-episode economic event with parsed impact mechanics.
/// </summary>
public sealed record EpisodeEventDto
{
    public required string EventType { get; init; }
    public required string Title { get; init; }
    public string? Description { get; init; }
    public required decimal ImpactSeverity { get; init; }
    public string? AffectedRegion { get; init; }
    public string? AffectedCommodity { get; init; }
    public string? ImpactMechanic { get; init; }
}
