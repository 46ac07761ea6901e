/*
 * Carries items of many kinds of reference data in one flat shape, so a single type serves every
 * lookup service. A producer fills only the fields its kind uses. The rest keep their defaults:
 * null for optional strings, 0 for numbers, false for flags and an empty Name.
 */
namespace NorraTia.Application.Services;

/// <summary>
/// DTO for lookup/reference data items, shared across all domain lookup services.
/// </summary>
public class LookupItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public string? Logo { get; set; }
    public string? Country { get; set; }
    public string? Website { get; set; }
    public string? ReportingMark { get; set; }
    public string? Type { get; set; }
    public string? Region { get; set; }
    public string? Era { get; set; }
    public string? Ratio { get; set; }
    public string? Gauge { get; set; }
    public string? ModelSize { get; set; }
    /// <summary>
    /// Items whose producer never sets a status read as "active" rather than null.
    /// </summary>
    public string Status { get; set; } = "active";
    public bool IsPopular { get; set; }
    public string? ParentCategory { get; set; }
    public string? Icon { get; set; }
    public int ItemCount { get; set; }
    public int SortOrder { get; set; }
    public string? Description { get; set; }
    public int ValueModifier { get; set; }

    // Lifecycle fields (ParticipatingRailroad, VehicleType)
    public int YearStart { get; set; }
    public int YearEnd { get; set; }

    // Decoder fields
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? Protocol { get; set; }
    public bool HasSound { get; set; }
    public decimal Price { get; set; }

    // Opening fields
    public string? Notes { get; set; }

    // ReportingMark fields
    public string? Category { get; set; }

    // ReportingMarkOwner fields
    public string? AarCode { get; set; }
    public string? UicCode { get; set; }

    // RailCarCategory fields
    public int DisplayOrder { get; set; }
}
