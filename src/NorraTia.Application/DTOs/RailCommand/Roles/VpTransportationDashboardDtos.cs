using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// One row in the trainman's recent maintenance history strip.
/// </summary>
public sealed record MaintenanceHistoryRowDto
{
    public Guid MaintenanceRecordId { get; init; }
    public string MaintenanceType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Both dates are nullable, since a row may be scheduled but not yet completed.
    /// </summary>
    public DateTime? CompletedDate { get; init; }
    public DateTime? ScheduledDate { get; init; }
    /// <summary>
    /// Null cost means no actual cost was recorded, which is distinct from zero.
    /// </summary>
    public decimal? ActualCost { get; init; }
}

/// <summary>
/// Strip of KPI tiles above the heat map: at-a-glance readouts for crew, power, and HOS state.
/// §1.4.3.1 / §1.9.4.
/// </summary>
public sealed record VpTransportationKpisDto(
    int ActiveRoutesCount,
    int ApproachingPairsCount,
    int CrewsOverLimitCount,
    string WireStatus,
    int AvailableCrewsCount,
    int LocosOutOfOrder,
    int LocosOnActiveOrders,
    int RailcarsOffline,
    int RailcarsOnHold,
    VpTransportationCapacityDto Capacity)
{
    /// <summary>
    /// Kpis carry the layout and era they were computed for, so a consumer can tell which layout's
    /// figures it is showing.
    /// </summary>
    public Guid LayoutId { get; init; }
    public string EraCode { get; init; } = string.Empty;

    public int CrewsOnDuty { get; init; }
    public int HosHardViolations { get; init; }
    public int HosSoftWarnings { get; init; }
    public int CrewsAvailable { get; init; }
    public int CrewDistricts { get; init; }

    public int PowerInService { get; init; }

    /// <summary>Per-§2 HOS risk band: Red (active hard violation), Yellow (soft warning), Green (clean).</summary>
    public string HosRiskBand { get; init; } = string.Empty;
}

/// <summary>One row in the crew heat map (one per crew-change point). §1.4.3.2.</summary>
public sealed record CrewDistrictStatusDto
{
    public Guid CrewChangePointId { get; init; }
    public Guid LayoutId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? StationName { get; init; }

    public int OnDuty { get; init; }
    public int Rest { get; init; }
    public int HosAtRisk { get; init; }
    public int Available { get; init; }
    /// <summary>
    /// Fill percentage is a whole number; any rounding happens wherever the value is computed, not
    /// in this record.
    /// </summary>
    public int CrewFillPct { get; init; }

    /// <summary>"Critical" / "Warning" / "Advisory" / "None" — drives the heat-map tile color.</summary>
    public string Severity { get; init; } = "None";
}

/// <summary>One clickable shortage row (§1.4.9.3 detail panel source data).</summary>
public sealed record CrewShortageDetailDto
{
    public Guid CrewChangePointId { get; init; }
    public Guid LayoutId { get; init; }
    public string DistrictName { get; init; } = string.Empty;
    public string? StationName { get; init; }

    public int OnDuty { get; init; }
    public int Available { get; init; }
    public int HosAtRisk { get; init; }
    public string ShortageMagnitude { get; init; } = string.Empty;

    /// <summary>
    /// The lists default to empty arrays, so a detail panel can enumerate them without null checks
    /// when no crews, causes or actions are supplied.
    /// </summary>
    public IReadOnlyList<HosRiskCrewDto> AtRiskCrews { get; init; } = Array.Empty<HosRiskCrewDto>();
    public IReadOnlyList<string> RootCauses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RecommendedActions { get; init; } = Array.Empty<string>();
}

/// <summary>Locomotive and crew supply figures nested under <see cref="VpTransportationKpisDto.Capacity"/>.</summary>
public sealed record VpTransportationCapacityDto(
    int TotalLocos,
    int LocosAvailableForOrders,
    int LocosOutbound,
    int MwExemptLocosActive,
    int BadOrderedLocos,
    int CrewsAvailable,
    int TrainsInMotion,
    int MwExemptLocos);
