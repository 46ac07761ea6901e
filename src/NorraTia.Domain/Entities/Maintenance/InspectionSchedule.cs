/*
 * Tracks a recurring inspection for one piece of equipment within an organization, with a cycle in
 * months or optionally days and a warning window before the due date. Create validates the name
 * and cycle length and starts the schedule active; UpdateDetails replaces all settings at once.
 * RecordCompletion is the only step that sets LastPerformedDate and NextDueDate, so both stay null
 * until a first completion is recorded. Activate and Deactivate only toggle IsActive.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Maintenance;

/// <summary>
/// Recurring inspection schedule for equipment (e.g., 49 CFR 215 cycles).
/// </summary>
public class InspectionSchedule : BaseEntity, ITenantEntity
{
    // ITenantEntity
    public Guid OrganizationId { get; set; }

    public Guid EquipmentId { get; private set; }
    public virtual RollingStock Equipment { get; private set; } = null!;

    public string InspectionName { get; private set; } = string.Empty;
    public string? FraRegulation { get; private set; } // e.g., "49 CFR 215"
    public string? FraInspectionType { get; private set; } // e.g., "Annual", "Quarterly"
    public int CycleMonths { get; private set; }
    /// <summary>
    /// When present, this takes precedence over CycleMonths in RecordCompletion.
    /// </summary>
    public int? CycleDays { get; private set; }
    public string? RequiredCertificationCode { get; private set; }

    public DateTime? LastPerformedDate { get; private set; }
    public DateTime? NextDueDate { get; private set; }
    /// <summary>
    /// Stored with no range check; 30 unless Create or UpdateDetails is given another value.
    /// </summary>
    public int WarningDaysBeforeDue { get; private set; } = 30;
    public bool IsActive { get; private set; } = true;
    public string? Notes { get; private set; }

    // EF Core
    private InspectionSchedule() { }

    public static InspectionSchedule Create(
        Guid organizationId,
        Guid equipmentId,
        string inspectionName,
        int cycleMonths,
        string? fraRegulation = null,
        string? fraInspectionType = null,
        int? cycleDays = null,
        string? requiredCertificationCode = null,
        int warningDaysBeforeDue = 30,
        string? notes = null)
    {
        if (string.IsNullOrWhiteSpace(inspectionName))
            throw new ArgumentException("Inspection name is required", nameof(inspectionName));
        if (cycleMonths <= 0)
            throw new ArgumentException("Cycle months must be positive", nameof(cycleMonths));

        return new InspectionSchedule
        {
            OrganizationId = organizationId,
            EquipmentId = equipmentId,
            InspectionName = inspectionName,
            FraRegulation = fraRegulation,
            FraInspectionType = fraInspectionType,
            CycleMonths = cycleMonths,
            CycleDays = cycleDays,
            RequiredCertificationCode = requiredCertificationCode,
            WarningDaysBeforeDue = warningDaysBeforeDue,
            IsActive = true,
            Notes = notes,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateDetails(
        string inspectionName,
        int cycleMonths,
        int? cycleDays,
        string? fraRegulation,
        string? fraInspectionType,
        string? requiredCertificationCode,
        int warningDaysBeforeDue,
        string? notes)
    {
        // Only a null name throws here; a blank string is stored, whereas Create rejects it.
        InspectionName = inspectionName ?? throw new ArgumentException("Inspection name is required", nameof(inspectionName));
        // This check runs after InspectionName has been assigned, so a bad cycle throws with the
        // new name already set on this instance.
        if (cycleMonths <= 0)
            throw new ArgumentException("Cycle months must be positive", nameof(cycleMonths));
        CycleMonths = cycleMonths;
        CycleDays = cycleDays;
        FraRegulation = fraRegulation;
        FraInspectionType = fraInspectionType;
        RequiredCertificationCode = requiredCertificationCode;
        WarningDaysBeforeDue = warningDaysBeforeDue;
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordCompletion(DateTime completedDate)
    {
        LastPerformedDate = completedDate;
        // The due date counts from the completion date, not from the previous due date. With
        // CycleDays = 90 it is exactly 90 days later; otherwise AddMonths clamps to the month's
        // end, so a day-31 completion with a one-month cycle falls due on the last day of the next
        // month.
        NextDueDate = CycleDays.HasValue
            ? completedDate.AddDays(CycleDays.Value)
            : completedDate.AddMonths(CycleMonths);
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
