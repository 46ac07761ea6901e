/*
 * Carries the full record of one bad order against a rolling stock item in an organization:
 * display fields for the car, defect details, estimated and actual repair data, movement limits,
 * links to a RIP track and operating session, and audit stamps. Status, severity and defect
 * category travel as strings, so any mapping to or from enums happens outside this class.
 */
namespace NorraTia.Application.DTOs.BadOrders;

public class BadOrderDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// RollingStockId is a required value; the name, road name, road number and tag number that
    /// follow are nullable display fields and may be absent.
    /// </summary>
    public Guid RollingStockId { get; set; }
    public string? RollingStockName { get; set; }
    public string? RoadName { get; set; }
    public string? RoadNumber { get; set; }
    public string? TagNumber { get; set; }

    public string Status { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string DefectCategory { get; set; } = string.Empty;
    public string DefectDescription { get; set; } = string.Empty;

    public string? InspectorName { get; set; }
    public string? LocationFound { get; set; }

    /// <summary>
    /// The estimate fields here sit beside the nullable actual fields further down, so planned and
    /// real repair days and cost can be compared.
    /// </summary>
    public int RepairPriority { get; set; }
    public int? EstimatedRepairDays { get; set; }
    public string? RepairNotes { get; set; }
    public string? PartsNeeded { get; set; }
    public decimal? EstimatedCost { get; set; }

    /// <summary>
    /// CanMove is a non-nullable flag defaulting to false; MovementRestrictions adds free text
    /// about how the car may move.
    /// </summary>
    public bool CanMove { get; set; }
    public string? MovementRestrictions { get; set; }

    public DateTime? RepairStartedAt { get; set; }
    public DateTime? RepairCompletedAt { get; set; }
    public string? RepairedBy { get; set; }
    public int? ActualRepairDays { get; set; }
    public decimal? ActualCost { get; set; }
    public string? RepairSummary { get; set; }

    public string? RIPTrackAssignment { get; set; }
    public Guid? OperatingSessionId { get; set; }

    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
