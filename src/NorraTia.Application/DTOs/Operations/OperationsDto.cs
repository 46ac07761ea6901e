/*
 * Defines the shapes used to show operating locations: a detailed view with tracks and industries,
 * a lighter list entry, a per-track entry, and a district within a subdivision. Each location and
 * track class derives a utilization percentage from its capacity and current car count when read.
 * The percentage is rounded to one decimal place and is 0 when capacity is not positive. Capacity
 * and counts are plain settable numbers, so the location totals are not summed from the Tracks
 * list.
 */
namespace NorraTia.Application.DTOs.Operations;

// ─── Drill-down location detail ──────────────────────────────────────────────

public class OperationsLocationDetailDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string LocationType { get; set; } = string.Empty;
    public string? Division { get; set; }
    public Guid? SubdivisionId { get; set; }
    public string? SubdivisionName { get; set; }
    /// <summary>
    /// Nullable, so a location with no milepost keeps null rather than a misleading 0.
    /// </summary>
    public decimal? MilePost { get; set; }
    public string? OperatingHours { get; set; }
    public int TrackCount { get; set; }
    public int TotalCarCapacity { get; set; }
    public int CurrentCarCount { get; set; }
    public bool IsInterchange { get; set; }
    public string? InterchangeRailroad { get; set; }
    public bool HasCarShop { get; set; }
    public bool HasEngineService { get; set; }
    public bool HasCrewChange { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Latitude and Longitude are each nullable on their own, so a consumer has to check both
    /// before placing the location.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    /// <summary>
    /// Tracks and Industries start as empty lists, so a consumer can iterate them without a null
    /// check when nothing was added.
    /// </summary>
    public List<OperationsTrackDto> Tracks { get; set; } = [];
    public List<LocationIndustryDto> Industries { get; set; } = [];

    /// <summary>
    /// For example, 45 cars on a capacity of 60 gives 45 / 60 * 100 = 75.0. A capacity of 0 gives
    /// 0, which avoids a divide-by-zero.
    /// </summary>
    public decimal UtilizationPercent => TotalCarCapacity > 0
        ? Math.Round((decimal)CurrentCarCount / TotalCarCapacity * 100, 1)
        : 0;
}

// ─── Location list ────────────────────────────────────────────────────────────

public class OperationsLocationDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string LocationType { get; set; } = string.Empty;
    public string? Division { get; set; }
    public Guid? SubdivisionId { get; set; }
    public string? SubdivisionName { get; set; }
    public int TrackCount { get; set; }
    public int TotalCarCapacity { get; set; }
    public int CurrentCarCount { get; set; }
    public bool IsInterchange { get; set; }
    public string? InterchangeRailroad { get; set; }
    /// <summary>
    /// Same formula as the detail view, so a location shows the same percentage in the list and the
    /// drill-down when both carry the same counts.
    /// </summary>
    public decimal UtilizationPercent => TotalCarCapacity > 0
        ? Math.Round((decimal)CurrentCarCount / TotalCarCapacity * 100, 1)
        : 0;
}

public class OperationsTrackDto
{
    public Guid Id { get; set; }
    public Guid LocationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TrackType { get; set; } = string.Empty;
    public int CarCapacity { get; set; }
    public decimal? LengthFeet { get; set; }
    public int CurrentCarCount { get; set; }
    public bool IsMainline { get; set; }
    public bool IsPassingTrack { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Based only on CarCapacity; LengthFeet plays no part, so a track with a length but zero
    /// capacity reports 0.
    /// </summary>
    public decimal UtilizationPercent => CarCapacity > 0
        ? Math.Round((decimal)CurrentCarCount / CarCapacity * 100, 1)
        : 0;
}

// ─── Operations District ──────────────────────────────────────────────────────

public class OperationsDistrictDto
{
    public Guid Id { get; set; }
    public Guid SubdivisionId { get; set; }
    public string SubdivisionName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DistrictType { get; set; } = string.Empty;
    /// <summary>
    /// Both ends are nullable, so a district may carry no milepost range, or only one end of it.
    /// </summary>
    public decimal? StartMilepost { get; set; }
    public decimal? EndMilepost { get; set; }
    public string? Supervisor { get; set; }
    public string? Notes { get; set; }
}
