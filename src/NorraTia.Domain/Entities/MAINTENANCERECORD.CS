using NorraTia.Domain.Entities.Maintenance;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>Maintenance record for inventory items</summary>
public class MaintenanceRecord : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public virtual Organization Organization { get; private set; } = null!;

    public Guid InventoryItemId { get; private set; }

    public virtual RollingStock InventoryItem { get; private set; } = null!;

    public MaintenanceType MaintenanceType { get; private set; }

    public string Description { get; private set; } = string.Empty;

    public DateTime? ScheduledDate { get; private set; }

    public DateTime? CompletedDate { get; private set; }

    public DateTime? NextDueDate { get; private set; }

    public decimal? EstimatedCost { get; private set; }

    public decimal? ActualCost { get; private set; }

    public string? TechnicianNotes { get; private set; }

    public string? PartsUsed { get; private set; }

    public MaintenanceStatus Status { get; private set; }

    public Guid? PerformedBy { get; private set; }

    // === CALNENOR-specific fields ===

    /// <summary>Time spent on maintenance (minutes)</summary>
    public int? TimeSpentMinutes { get; private set; }

    /// <summary>Operating hours at time of maintenance</summary>
    public decimal? OperatingHours { get; private set; }

    /// <summary>FRA inspection type (UMA, Monthly 15-day, Annual)</summary>
    public string? FraInspectionType { get; private set; }

    /// <summary>Certification required for this maintenance task</summary>
    public bool CertificationRequired { get; private set; }

    /// <summary>Inspector who performed certification</summary>
    public Guid? CertifiedById { get; private set; }

    /// <summary>Required certification type (e.g., "Brakeman", "CarRepairMan")</summary>
    public string? RequiredCertificationCode { get; private set; }

    /// <summary>Inspection cycle in months (1, 3, 6, 12, 24, 42, 84)</summary>
    public int? InspectionCycleMonths { get; private set; }

    // === Arc A5 — wire into restoration ===

    /// <summary>Optional link to a parent restoration engagement (Arc A5). When set, the
    /// record's costs and labor roll up into the project; the project's
    /// <c>Phases</c> walk replaces monolithic stage-date tracking and
    /// <c>Expenses</c> walk replaces the locked <c>ActualBudget</c>.</summary>
    public Guid? RestorationProjectId { get; private set; }

    public virtual RestorationProject? RestorationProject { get; private set; }

    // === Arc A6 — warranty ===

    /// <summary>OEM or extended-service warranty expiry date (Arc A6). NULL = no warranty
    /// (e.g., historic heritage equipment with no contractual cover). Concept art's
    /// 10,051-range fault codes look up here to distinguish "covered OEM fault → free"
    /// vs "wear → chargeable" before raising a billable charge.</summary>
    public DateTime? WarrantyExpiresAt { get; private set; }

    /// <summary>Free-text warranty provider display name (OEM, extended-service vendor,
    /// or "Self-Insured" for organisations that managed warranty internally).</summary>
    public string? WarrantyProvider { get; private set; }

    // === Arc A8 — volunteer assignment linkage ===

    /// <summary>FK to the volunteer work-share assignment this record was created under
    /// (Arc A8). Stored as bare <c>Guid?</c> with no navigation — the bridge target lives
    /// in Phase A7's parallel-in-time work and the FK wiring lands once both arcs ship.
    /// Concept art's bullpen v2 badge "B-23 • Engineering Assignment" hangs off this FK.</summary>
    public Guid? VolunteerAssignmentId { get; private set; }

    private MaintenanceRecord() { } // EF Core

    public static MaintenanceRecord Create(
        Guid organizationId,
        Guid inventoryItemId,
        MaintenanceType maintenanceType,
        string description,
        DateTime? scheduledDate = null,
        decimal? estimatedCost = null)
    {
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description is required", nameof(description));

        return new MaintenanceRecord
        {
            OrganizationId = organizationId,
            InventoryItemId = inventoryItemId,
            MaintenanceType = maintenanceType,
            Description = description,
            ScheduledDate = scheduledDate,
            EstimatedCost = estimatedCost,
            Status = scheduledDate.HasValue ? MaintenanceStatus.Scheduled : MaintenanceStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateDetails(
        MaintenanceType maintenanceType,
        string description,
        DateTime? scheduledDate,
        decimal? estimatedCost)
    {
        MaintenanceType = maintenanceType;
        Description = description ?? throw new ArgumentException("Description is required", nameof(description));
        ScheduledDate = scheduledDate;
        EstimatedCost = estimatedCost;
        UpdatedAt = DateTime.UtcNow;
    }

    public void StartMaintenance(Guid performedBy)
    {
        if (Status == MaintenanceStatus.Completed)
            throw new InvalidOperationException("Cannot start completed maintenance");

        Status = MaintenanceStatus.InProgress;
        PerformedBy = performedBy;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete(decimal? actualCost, string? technicianNotes, DateTime? nextDueDate = null, Guid? performedBy = null)
    {
        if (Status == MaintenanceStatus.Cancelled)
            throw new InvalidOperationException("Cannot complete cancelled maintenance");

        Status = MaintenanceStatus.Completed;
        CompletedDate = DateTime.UtcNow;
        ActualCost = actualCost;
        TechnicianNotes = technicianNotes;
        NextDueDate = nextDueDate;
        
        if (performedBy.HasValue)
            PerformedBy = performedBy;
            
        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel(string? reason = null)
    {
        if (Status == MaintenanceStatus.Completed)
            throw new InvalidOperationException("Cannot cancel completed maintenance");

        Status = MaintenanceStatus.Cancelled;
        
        // Store reason in technician notes if provided
        if (!string.IsNullOrWhiteSpace(reason))
        {
            TechnicianNotes = string.IsNullOrWhiteSpace(TechnicianNotes) 
                ? $"Cancelled: {reason}" 
                : $"{TechnicianNotes}\n\nCancelled: {reason}";
        }
        
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPartsUsed(string? partsUsedJson)
    {
        PartsUsed = partsUsedJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTechnicianNotes(string? notes)
    {
        TechnicianNotes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCosts(decimal? estimatedCost, decimal? actualCost)
    {
        EstimatedCost = estimatedCost;
        ActualCost = actualCost;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reschedule(DateTime newScheduledDate)
    {
        if (Status == MaintenanceStatus.Completed)
            throw new InvalidOperationException("Cannot reschedule completed maintenance");

        ScheduledDate = newScheduledDate;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTimeSpent(int? minutes)
    {
        TimeSpentMinutes = minutes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetOperatingHours(decimal? hours)
    {
        OperatingHours = hours;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetFraInspectionType(string? type)
    {
        FraInspectionType = type;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCertificationRequired(bool required, Guid? certifiedById = null, string? certificationCode = null)
    {
        CertificationRequired = required;
        CertifiedById = certifiedById;
        RequiredCertificationCode = certificationCode;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetInspectionCycle(int? months)
    {
        InspectionCycleMonths = months;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRestorationProject(Guid? projectId)
    {
        RestorationProjectId = projectId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetWarranty(DateTime? expiresAt, string? provider)
    {
        WarrantyExpiresAt = expiresAt;
        WarrantyProvider = provider;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVolunteerAssignment(Guid? assignmentId)
    {
        VolunteerAssignmentId = assignmentId;
        UpdatedAt = DateTime.UtcNow;
    }
}
