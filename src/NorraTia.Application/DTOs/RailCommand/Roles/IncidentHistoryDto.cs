/*
 * Carries one incident row as an immutable record: properties are init-only and equality compares
 * every value, so two rows match only when all fields agree.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Rolled-up incident row powering the Incident History table and Trainmaster stats.
/// </summary>
public sealed record IncidentHistoryDto
{
    public Guid IncidentId { get; init; }

    public Guid LayoutId { get; init; }

    public string Territory { get; init; }

    public string Category { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string Severity { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public DateTime OpenedAt { get; init; }

    public DateTime? ResolvedAt { get; init; }

    public string? EscalatedToRole { get; init; }

    /// <summary>
    /// Nullable, so an absent duration stays distinct from zero minutes.
    /// </summary>
    public double? ResolutionMinutes { get; init; }
}
