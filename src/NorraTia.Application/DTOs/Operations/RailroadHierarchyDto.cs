/*
 * Describes the two upper levels of the railroad structure: divisions, and the subdivisions
 * beneath them. Each subdivision points back to its division by DivisionId and also carries
 * DivisionName for display. Child counts are plain settable numbers; nothing here computes them.
 */
namespace NorraTia.Application.DTOs.Operations;

// ─── Railroad Division ────────────────────────────────────────────────────────

public class RailroadDivisionDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Abbreviation { get; set; }
    public string? Superintendent { get; set; }
    public string? HeadquartersCity { get; set; }
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
    public int SubdivisionCount { get; set; }
}

// ─── Railroad Subdivision ─────────────────────────────────────────────────────

public class RailroadSubdivisionDto
{
    public Guid Id { get; set; }
    public Guid DivisionId { get; set; }
    public string DivisionName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Abbreviation { get; set; }
    public decimal? StartMilepost { get; set; }
    public decimal? EndMilepost { get; set; }
    public string TimetableDirection { get; set; } = string.Empty;
    public int? MaxSpeedFreight { get; set; }
    public int? MaxSpeedPassenger { get; set; }
    /// <summary>
    /// Yard speed is a plain int while the freight and passenger limits are nullable, so an unset
    /// yard limit reads as 0 rather than null.
    /// </summary>
    public int MaxSpeedYard { get; set; }
    public string? DispatcherCallSign { get; set; }
    public string? RadioChannel { get; set; }
    public string? TrackType { get; set; }
    public string? TrackClass { get; set; }
    /// <summary>
    /// SignalSystem and TimetableDirection default to empty strings and are never null, unlike the
    /// optional text fields around them.
    /// </summary>
    public string SignalSystem { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
    public int LocationCount { get; set; }
    public int DistrictCount { get; set; }
}
