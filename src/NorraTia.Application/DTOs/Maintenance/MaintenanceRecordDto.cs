/*
 * Carries one maintenance record of an inventory item as plain properties. Type and status are
 * already strings, and the performer appears both as an id and as a display name.
 */
namespace NorraTia.Application.DTOs.Maintenance;

/// <summary>
/// One maintenance record of an inventory item, with its type and status as text.
/// </summary>
public class MaintenanceRecordDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid OrganizationId { get; set; }
    public Guid InventoryItemId { get; set; }
    public string? InventoryItemName { get; set; }
    public string MaintenanceType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime? ScheduledDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public DateTime? NextDueDate { get; set; }
    public decimal? EstimatedCost { get; set; }
    /// <summary>
    /// Both costs are nullable decimals, so an unset cost stays null instead of reading as zero.
    /// </summary>
    public decimal? ActualCost { get; set; }
    public string? TechnicianNotes { get; set; }
    /// <summary>
    /// Held as one nullable string rather than a collection.
    /// </summary>
    public string? PartsUsed { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// May be null; PerformedByName is a separate field that this class does not fill from it.
    /// </summary>
    public Guid? PerformedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? PerformedByName { get; set; }
}
