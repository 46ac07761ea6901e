/*
 * Describes a recurring equipment inspection as plain properties: a cycle length, the last and
 * next dates, and a warning window. NextDueDate is stored as given, not derived from the cycle
 * here.
 */
namespace NorraTia.Application.DTOs.Maintenance;

/// <summary>
/// A recurring inspection of one piece of equipment and when it falls due.
/// </summary>
public class InspectionScheduleDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EquipmentId { get; set; }
    public string? EquipmentName { get; set; }
    public string InspectionName { get; set; } = string.Empty;
    public string? FraRegulation { get; set; }
    public string? FraInspectionType { get; set; }
    public int CycleMonths { get; set; }
    /// <summary>
    /// Nullable, unlike CycleMonths, which always holds a number and is zero when never set.
    /// </summary>
    public int? CycleDays { get; set; }
    public string? RequiredCertificationCode { get; set; }
    public DateTime? LastPerformedDate { get; set; }
    public DateTime? NextDueDate { get; set; }
    public int WarningDaysBeforeDue { get; set; }
    public bool IsActive { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
