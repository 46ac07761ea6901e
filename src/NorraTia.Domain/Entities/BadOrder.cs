using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Bad Order Entity
/// Represents a defect/damage report for rolling stock.
/// Tracks defects discovered during operations and inspections.
/// </summary>
public class BadOrder : BaseEntity, ITenantEntity
{
    // ============================================
    // TENANT ISOLATION
    // ============================================

    /// <inheritdoc/>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The rolling stock that has the defect.
    /// </summary>
    public Guid RollingStockId { get; private set; }

    // ============================================
    // DEFECT INFORMATION
    // ============================================

    /// <summary>
    /// Tag number of the rolling stock.
    /// </summary>
    public string TagNumber { get; private set; } = string.Empty;

    /// <summary>
    /// Current status of the bad order.
    /// </summary>
    public BadOrderStatus Status { get; private set; }

    /// <summary>
    /// Severity level of the bad order.
    /// </summary>
    public BadOrderSeverity Severity { get; private set; }

    /// <summary>
    /// Category of the defect.
    /// </summary>
    public BadOrderCategory DefectCategory { get; private set; }

    /// <summary>
    /// Detailed description of the defect.
    /// </summary>
    public string DefectDescription { get; private set; } = string.Empty;

    /// <summary>
    /// Name of the inspector who found the defect.
    /// </summary>
    public string? InspectorName { get; private set; }

    /// <summary>
    /// Location where the defect was found.
    /// </summary>
    public string? LocationFound { get; private set; }

    // ============================================
    // REPAIR INFORMATION
    // ============================================

    /// <summary>
    /// Priority for repair (1=highest, 10=lowest).
    /// </summary>
    public int RepairPriority { get; private set; }

    /// <summary>
    /// Estimated number of days to repair.
    /// </summary>
    public int? EstimatedRepairDays { get; private set; }

    /// <summary>
    /// Notes from the repair plan.
    /// </summary>
    public string? RepairNotes { get; private set; }

    /// <summary>
    /// Parts needed for repair.
    /// </summary>
    public string? PartsNeeded { get; private set; }

    /// <summary>
    /// Estimated repair cost.
    /// </summary>
    public decimal? EstimatedCost { get; private set; }

    /// <summary>
    /// Whether the car can be moved with the defect.
    /// </summary>
    public bool CanMove { get; private set; }

    /// <summary>
    /// Conditions under which the car may be moved.
    /// </summary>
    public string? MovementRestrictions { get; private set; }

    // ============================================
    // REPAIR EXECUTION
    // ============================================

    /// <summary>
    /// Timestamp when repair was started.
    /// </summary>
    public DateTime? RepairStartedAt { get; private set; }

    /// <summary>
    /// Timestamp when repair was completed.
    /// </summary>
    public DateTime? RepairCompletedAt { get; private set; }

    /// <summary>
    /// Name of the person who performed the repair.
    /// </summary>
    public string? RepairedBy { get; private set; }

    /// <summary>
    /// Actual repair duration in days (calculated).
    /// </summary>
    public int? ActualRepairDays { get; private set; }

    /// <summary>
    /// Actual repair cost.
    /// </summary>
    public decimal? ActualCost { get; private set; }

    /// <summary>
    /// Summary of work performed.
    /// </summary>
    public string? RepairSummary { get; private set; }

    // ============================================
    // RIP TRACK ASSIGNMENT
    // ============================================

    /// <summary>
    /// Assigned RIP track name if sent to repair yard.
    /// </summary>
    public string? RIPTrackAssignment { get; private set; }

    /// <summary>
    /// Operating session ID if sent to RIP track.
    /// </summary>
    public Guid? OperatingSessionId { get; private set; }

    // ============================================
    // ERA
    // ============================================

    /// <summary>
    /// Railroad era of this bad order. Null means the era could not
    /// be determined; the bad order is still valid.
    /// </summary>
    public RailroadEra? Era { get; private set; }

    // ============================================
    // ASSESSMENT & CLOSURE
    // ============================================

    /// <summary>
    /// Certification that qualified the reporter to assess this
    /// bad order.
    /// </summary>
    public Guid? AssessedByCertificationId { get; private set; }

    /// <summary>
    /// Id of the maintenance record that closed this bad order, if it
    /// was closed by maintenance. Null for bad orders closed by a
    /// regular repair.
    /// </summary>
    public Guid? ClosedByMaintenanceRecordId { get; private set; }

    // ============================================
    // NAVIGATION PROPERTIES
    // ============================================

    /// <summary>
    /// The rolling stock that has the defect.
    /// </summary>
    public RollingStock RollingStock { get; private set; } = null!;

    // ============================================
    // CONSTRUCTOR
    // ============================================

    private BadOrder() { }

    // ============================================
    // FACTORY METHODS
    // ============================================

    /// <summary>
    /// Creates a new bad order report for rolling stock.
    /// </summary>
    public static BadOrder Create(
        Guid organizationId,
        Guid rollingStockId,
        BadOrderCategory defectCategory,
        string defectDescription,
        BadOrderSeverity severity = BadOrderSeverity.Medium,
        string? inspectorName = null,
        string? locationFound = null,
        RailroadEra? era = null,
        Guid? assessedByCertificationId = null,
        string? createdBy = null)
    {
        // Organization id is not checked for empty here, unlike BadOrderOverlay.Create.
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("Rolling stock ID cannot be empty", nameof(rollingStockId));

        if (string.IsNullOrWhiteSpace(defectDescription))
            throw new ArgumentException("Defect description is required", nameof(defectDescription));

        // The 2000 limit matches the repair-summary limit in CompleteRepair.
        if (defectDescription.Length > 2000)
            throw new ArgumentException("Defect description cannot exceed 2000 characters", nameof(defectDescription));

        var badOrder = new BadOrder
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            Status = BadOrderStatus.Active,
            Severity = severity,
            DefectCategory = defectCategory,
            DefectDescription = defectDescription,
            InspectorName = inspectorName,
            LocationFound = locationFound,
            Era = era,
            AssessedByCertificationId = assessedByCertificationId
        };

        // Set default repair priority based on severity
        badOrder.RepairPriority = severity switch
        {
            BadOrderSeverity.Critical => 1,
            BadOrderSeverity.High => 3,
            BadOrderSeverity.Medium => 5,
            BadOrderSeverity.Low => 8,
            _ => 5
        };

        // A new bad order starts as not movable
        badOrder.CanMove = false;

        // Created and updated stamps come from two clock reads and may differ slightly. TagNumber
        // is left empty until SetTagNumber is called.
        badOrder.CreatedAt = DateTime.UtcNow;
        badOrder.CreatedBy = createdBy;
        badOrder.UpdatedAt = DateTime.UtcNow;
        badOrder.UpdatedBy = createdBy;
        return badOrder;
    }

    // ============================================
    // ERA METHODS
    // ============================================

    /// <summary>
    /// Stamps the railroad era for this bad order.
    /// </summary>
    public void SetEra(Enums.RailroadEra era, string? updatedBy = null)
    {
        Era = era;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Stamps the certification used to assess this bad order.
    /// </summary>
    public void SetAssessmentCertification(Guid certificationId, string? updatedBy = null)
    {
        if (certificationId == Guid.Empty)
            throw new ArgumentException("CertificationId cannot be empty", nameof(certificationId));

        AssessedByCertificationId = certificationId;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Closes this bad order from a maintenance record. Runs the
    /// regular state transition (StartRepair -> CompleteRepair) and
    /// stamps ClosedByMaintenanceRecordId so the closure can be traced
    /// back to the maintenance record.
    ///
    /// Throws InvalidOperationException if the bad order isn't in
    /// a closable state.
    /// </summary>
    public void CloseByMaintenance(
        Guid maintenanceRecordId,
        string repairSummary,
        string repairedBy,
        decimal? actualCost = null,
        string? updatedBy = null)
    {
        if (maintenanceRecordId == Guid.Empty)
            throw new ArgumentException("MaintenanceRecordId cannot be empty", nameof(maintenanceRecordId));

        // Terminal states are rejected up front so the caller gets one clear message instead of
        // StartRepair's or CompleteRepair's.
        if (Status is BadOrderStatus.Repaired or BadOrderStatus.Cancelled)
            throw new InvalidOperationException(
                $"Cannot close-by-maintenance from terminal status {Status}");

        // Start the repair first so the bad order passes through
        // UnderRepair before Repaired.
        if (Status == BadOrderStatus.Active)
            StartRepair(repairedBy, updatedBy);

        // Set before CompleteRepair; if CompleteRepair then throws on an empty or over-long
        // summary, the record id stays set and, from Active, the status stays UnderRepair on this
        // instance.
        ClosedByMaintenanceRecordId = maintenanceRecordId;
        CompleteRepair(repairSummary, actualCost, updatedBy);
    }

    // ============================================
    // STATUS METHODS
    // ============================================

    /// <summary>
    /// Starts the repair process for this bad order.
    /// </summary>
    public void StartRepair(string repairedBy, string? updatedBy = null)
    {
        // Each non-startable status has its own message; only Active reaches the assignment below.
        if (Status == BadOrderStatus.UnderRepair)
            throw new InvalidOperationException("Repair has already been started on this bad order");

        if (Status == BadOrderStatus.Repaired)
            throw new InvalidOperationException("Cannot start repair on already repaired item");

        if (Status == BadOrderStatus.Cancelled)
            throw new InvalidOperationException("Cannot start repair on cancelled bad order");

        if (string.IsNullOrWhiteSpace(repairedBy))
            throw new ArgumentException("Repaired by is required", nameof(repairedBy));

        // RepairedBy is recorded at start, not at completion, so the name passed to
        // CompleteRepair's caller is not used.
        Status = BadOrderStatus.UnderRepair;
        RepairStartedAt = DateTime.UtcNow;
        RepairedBy = repairedBy;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Completes the repair process for this bad order.
    /// </summary>
    public void CompleteRepair(string repairSummary, decimal? actualCost = null, string? updatedBy = null)
    {
        // Requires UnderRepair, which is why CloseByMaintenance starts the repair first when the
        // order is still Active.
        if (Status != BadOrderStatus.UnderRepair)
            throw new InvalidOperationException("Can only complete repair for items under repair");

        if (string.IsNullOrWhiteSpace(repairSummary))
            throw new ArgumentException("Repair summary is required", nameof(repairSummary));

        if (repairSummary.Length > 2000)
            throw new ArgumentException("Repair summary cannot exceed 2000 characters", nameof(repairSummary));

        Status = BadOrderStatus.Repaired;
        RepairCompletedAt = DateTime.UtcNow;
        RepairSummary = repairSummary;
        ActualCost = actualCost;

        // Calculate actual repair days
        if (RepairStartedAt.HasValue)
        {
            // The cast truncates toward zero, so a repair finished within 24 hours counts as 0
            // days. Example: 1.9 days gives 1.
            ActualRepairDays = (int)(RepairCompletedAt.Value - RepairStartedAt.Value).TotalDays;
        }

        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Cancels the bad order (e.g., if defect was resolved without repair).
    /// </summary>
    public void Cancel(string? updatedBy = null)
    {
        // Cancelled can be cancelled again, and an UnderRepair order can be cancelled with its
        // start stamps left in place.
        if (Status == BadOrderStatus.Repaired)
            throw new InvalidOperationException("Cannot cancel already repaired bad order");

        Status = BadOrderStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    // ============================================
    // UPDATE METHODS
    // ============================================

    /// <summary>
    /// Updates the repair plan information.
    /// </summary>
    public void UpdateRepairPlan(
        int? estimatedDays = null,
        string? repairNotes = null,
        string? partsNeeded = null,
        decimal? estimatedCost = null,
        int? priority = null,
        string? updatedBy = null)
    {
        // Fields whose argument is null keep their value, so this method cannot clear a field back
        // to null.
        if (Status == BadOrderStatus.Repaired || Status == BadOrderStatus.Cancelled)
            throw new InvalidOperationException("Cannot update repair plan for completed/cancelled bad order");

        if (estimatedDays.HasValue && estimatedDays.Value < 0)
            throw new ArgumentException("Estimated days cannot be negative", nameof(estimatedDays));

        // Priority stays within 1 to 10, the same range the severity defaults in Create use (1, 3,
        // 5, 8).
        if (priority.HasValue && (priority.Value < 1 || priority.Value > 10))
            throw new ArgumentException("Priority must be between 1 and 10", nameof(priority));

        if (estimatedCost.HasValue && estimatedCost.Value < 0)
            throw new ArgumentException("Estimated cost cannot be negative", nameof(estimatedCost));

        EstimatedRepairDays = estimatedDays ?? EstimatedRepairDays;
        RepairNotes = repairNotes ?? RepairNotes;
        PartsNeeded = partsNeeded ?? PartsNeeded;
        EstimatedCost = estimatedCost ?? EstimatedCost;
        RepairPriority = priority ?? RepairPriority;

        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Updates movement restrictions for the car.
    /// </summary>
    public void SetMovementRestrictions(bool canMove, string? restrictions = null, string? updatedBy = null)
    {
        // Allowing movement requires stated conditions; forbidding movement always clears any
        // earlier conditions.
        if (canMove && string.IsNullOrWhiteSpace(restrictions))
            throw new ArgumentException("Movement restrictions must be specified if movement is allowed", nameof(restrictions));

        CanMove = canMove;
        MovementRestrictions = canMove ? restrictions : null;

        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Assigns the car to a RIP track for repair.
    /// </summary>
    public void AssignToRIPTrack(string ripTrackName, Guid? operatingSessionId = null, string? updatedBy = null)
    {
        // No status check, so a repaired or cancelled order can still be assigned a track. A null
        // session id overwrites any earlier one.
        if (string.IsNullOrWhiteSpace(ripTrackName))
            throw new ArgumentException("RIP track name is required", nameof(ripTrackName));

        RIPTrackAssignment = ripTrackName;
        OperatingSessionId = operatingSessionId;

        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }
    /// <summary>
    /// Updates the tag number when the client has verified or corrected it.
    /// </summary>
    public void SetTagNumber(string tagNumber, string? updatedBy = null)
    {
        if (string.IsNullOrWhiteSpace(tagNumber))
            throw new ArgumentException("Tag number cannot be empty", nameof(tagNumber));

        // 50 characters is the upper bound; whitespace is not trimmed before the checks.
        if (tagNumber.Length > 50)
            throw new ArgumentException("Tag number cannot exceed 50 characters", nameof(tagNumber));

        TagNumber = tagNumber;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }
}
