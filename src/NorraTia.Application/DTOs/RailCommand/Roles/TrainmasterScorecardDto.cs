/*
 * Packs a layout's incident counts for one era into an immutable, init-only record, alongside an
 * optional average resolution time and a safety rate band string.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Data-driven Trainmaster role scorecard derived from incident data.
/// </summary>
public sealed record TrainmasterScorecardDto
{
    public Guid LayoutId { get; init; }

    public string EraCode { get; init; } = string.Empty;

    public int OpenIncidents { get; init; }

    public int CriticalOpenIncidents { get; init; }

    public int HosHardViolations { get; init; }

    public int HosSoftWarnings { get; init; }

    public int OpenEquipmentFailures { get; init; }

    public int ResolvedInWindow { get; init; }

    /// <summary>
    /// Null marks a missing average, which stays distinct from zero.
    /// </summary>
    public double? AverageResolutionMinutes { get; init; }

    public string SafetyRateBand { get; init; }
}
