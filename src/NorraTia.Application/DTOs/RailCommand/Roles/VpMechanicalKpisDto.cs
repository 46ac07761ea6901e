/*
 * Bundles one era's mechanical snapshot as an immutable record: two decimal percentages, each
 * followed by its band string, plus integer counts of bad orders, shops, overdue inspections and
 * fleet size.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Data-driven Vice President of Mechanical KPI snapshot.
/// </summary>
public sealed record VpMechanicalKpisDto
{
    public string EraCode { get; init; } = string.Empty;

    public decimal LocomotiveAvailabilityPct { get; init; }

    public string AvailabilityBand { get; init; }

    public decimal BadOrderCarPct { get; init; }

    public string BadOrderBand { get; init; }

    public int ActiveBadOrders { get; init; }

    public int CriticalBadOrders { get; init; }

    public int ShopsInPlay { get; init; }

    public int OverdueInspections { get; init; }

    public int FleetCount { get; init; }
}
