/*
 * Models a waybill that moves a car between two layout industries through a status cycle.
 * AssignCar takes it from Pending to Assigned, MarkInTransit to InTransit, and MarkDelivered to
 * Delivered. CompleteCycle then either restarts it as Pending on the reversed route for the next
 * trip, or finishes it as Completed once TripCount trips are done. Each transition throws
 * InvalidOperationException when called out of order, while Cancel works from any status.
 * Separately, CurrentStepNumber walks through the live (not soft-deleted) Steps via AdvanceStep,
 * and AddStep and SyncStepCountAndClamp keep StepCount in line.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a shipment waybill for tracking cars between industries.
/// </summary>
public class Waybill : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid LayoutId { get; private set; }
    public string WaybillNumber { get; private set; } = string.Empty;

    // Route
    public Guid OriginIndustryId { get; private set; }
    public Guid DestinationIndustryId { get; private set; }

    // Cargo
    public string? CommodityCode { get; private set; }
    public string Commodity { get; private set; } = string.Empty;
    public decimal? WeightTons { get; private set; }
    public string? CarRequirements { get; private set; }

    // Routing
    public string? RoutingInstructions { get; private set; }
    public string? SpecialHandling { get; private set; }
    public bool IsHazmat { get; private set; }
    public string? HazmatClass { get; private set; }

    // Priority and status
    public WaybillPriority Priority { get; private set; } = WaybillPriority.Manifest;
    public WaybillStatus Status { get; private set; } = WaybillStatus.Pending;

    // Assignment (UUID FK to layout assets)
    public Guid? AssignedRollingStockId { get; private set; }
    public Guid? EquipmentAssignmentId { get; private set; }

    // Session association (for persistence across sessions)
    public Guid? CreatedForSessionId { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public string? Notes { get; private set; }
    public Guid? CarCardId { get; private set; }

    /// <summary>
    /// All four counters are 1-based. StepCount stays at 1 even with no steps (see
    /// SyncStepCountAndClamp), and CurrentTrip runs from 1 up to TripCount.
    /// </summary>
    public int CurrentStepNumber { get; private set; } = 1;
    public int StepCount { get; private set; } = 1;
    public int TripCount { get; private set; } = 1;
    public int CurrentTrip { get; private set; } = 1;

    // Navigation
    public virtual Layout Layout { get; private set; } = null!;
    public virtual LayoutIndustry OriginIndustry { get; private set; } = null!;
    public virtual LayoutIndustry DestinationIndustry { get; private set; } = null!;
    public virtual RollingStock? AssignedRollingStock { get; private set; }
    public virtual LayoutEquipmentAssignment? EquipmentAssignment { get; private set; }
    public virtual CarCard? CarCard { get; private set; }
    public virtual ICollection<WaybillStep> Steps { get; private set; } = new List<WaybillStep>();

    /// <summary>
    /// Current step (config for the current origin->destination leg). Null if no steps exist yet.
    /// </summary>
    public WaybillStep? CurrentStep =>
        Steps?.FirstOrDefault(s => s.StepNumber == CurrentStepNumber && s.DeletedAt == null);

    private Waybill()
    {
    }

    /// <summary>
    /// A new waybill starts Pending on trip 1 of 1 at step 1 of 1 with no car assigned; cargo
    /// details, hazmat data and trip count are set afterwards through the other methods.
    /// </summary>
    public static Waybill Create(
        Guid organizationId,
        Guid layoutId,
        string waybillNumber,
        Guid originIndustryId,
        Guid destinationIndustryId,
        string commodity,
        WaybillPriority priority = WaybillPriority.Manifest,
        string? createdBy = null)
    {
        return new Waybill
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            WaybillNumber = waybillNumber,
            OriginIndustryId = originIndustryId,
            DestinationIndustryId = destinationIndustryId,
            Commodity = commodity,
            Priority = priority,
            Status = WaybillStatus.Pending,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    public void SetCommodityDetails(string? commodityCode, decimal? weightTons, string? carRequirements)
    {
        CommodityCode = commodityCode;
        WeightTons = weightTons;
        CarRequirements = carRequirements;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCommodity(string commodity, WaybillPriority priority)
    {
        Commodity = commodity;
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetHazmatInfo(bool isHazmat, string? hazmatClass)
    {
        IsHazmat = isHazmat;
        // HazmatClass is kept only while IsHazmat is true, so a class passed together with false
        // is discarded and stored as null.
        HazmatClass = isHazmat ? hazmatClass : null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRoutingInstructions(string? routingInstructions, string? specialHandling)
    {
        RoutingInstructions = routingInstructions;
        SpecialHandling = specialHandling;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AssignCar(Guid rollingStockId, Guid? equipmentAssignmentId = null)
    {
        // Only a Pending waybill takes a car; calling AssignCar again on an Assigned waybill
        // throws rather than swapping the car.
        if (Status != WaybillStatus.Pending)
            throw new InvalidOperationException("Waybill must be pending to assign a car");

        AssignedRollingStockId = rollingStockId;
        EquipmentAssignmentId = equipmentAssignmentId;
        Status = WaybillStatus.Assigned;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkInTransit()
    {
        if (Status != WaybillStatus.Assigned)
            throw new InvalidOperationException("Waybill must be assigned before marking in transit");

        Status = WaybillStatus.InTransit;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkDelivered()
    {
        if (Status != WaybillStatus.InTransit)
            throw new InvalidOperationException("Waybill must be in transit before marking delivered");

        Status = WaybillStatus.Delivered;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void CompleteCycle()
    {
        if (Status != WaybillStatus.Delivered)
            throw new InvalidOperationException("Waybill must be delivered to complete cycle");

        // With TripCount 2, the first delivery moves CurrentTrip from 1 to 2, clears the car,
        // equipment and CompletedAt, returns to Pending and swaps origin and destination. The
        // second delivery finds CurrentTrip equal to TripCount and marks the waybill Completed.
        // Only the waybill's own route ids swap, not those on its steps.
        if (CurrentTrip < TripCount)
        {
            CurrentTrip++;
            Status = WaybillStatus.Pending;
            AssignedRollingStockId = null;
            EquipmentAssignmentId = null;
            CompletedAt = null;

            // Reverse route for return trip
            (OriginIndustryId, DestinationIndustryId) = (DestinationIndustryId, OriginIndustryId);
        }
        else
        {
            Status = WaybillStatus.Completed;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel(string? reason = null)
    {
        Status = WaybillStatus.Cancelled;
        // With no earlier notes the reason alone becomes Notes; otherwise it is appended on a new
        // line after the prefix Cancelled:.
        Notes = string.IsNullOrEmpty(Notes) ? reason : $"{Notes}\nCancelled: {reason}";
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTripCount(int tripCount)
    {
        if (tripCount < 1)
            throw new ArgumentException("Trip count must be at least 1", nameof(tripCount));

        // Only TripCount changes; if it is set at or below CurrentTrip, the next CompleteCycle
        // completes the waybill instead of starting another trip.
        TripCount = tripCount;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AssociateWithSession(Guid sessionId)
    {
        CreatedForSessionId = sessionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Delete(string? deletedBy = null)
    {
        // Soft delete stamps only DeletedAt and DeletedBy; status, steps and UpdatedAt are left
        // unchanged.
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    public bool RequiresSpecialHandling()
    {
        return IsHazmat || !string.IsNullOrEmpty(SpecialHandling);
    }

    public void AttachToCarCard(Guid carCardId)
    {
        CarCardId = carCardId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DetachFromCarCard()
    {
        CarCardId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddStep(WaybillStep step)
    {
        ArgumentNullException.ThrowIfNull(step);

        Steps.Add(step);
        // Counts only steps without DeletedAt, so soft-deleted rows in the collection do not raise
        // StepCount. The added step's StepNumber is not checked or renumbered.
        StepCount = Steps.Count(s => s.DeletedAt == null);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Keeps StepCount in sync with Steps and clamps CurrentStepNumber.
    /// Use after batch edits to steps so the DB and API stay consistent.
    /// </summary>
    public void SyncStepCountAndClamp()
    {
        var actualCount = Steps?.Count(s => s.DeletedAt == null) ?? 0;
        // Zero live steps still yields StepCount 1, so the 1-based CurrentStepNumber and the
        // modulo in AdvanceStep keep a valid range; CurrentStep then returns null.
        StepCount = actualCount > 0 ? actualCount : 1;

        // Example: with 2 live steps and CurrentStepNumber 4, the number is clamped down to 2; a
        // value of 0 is raised to 1.
        if (CurrentStepNumber < 1)
        {
            CurrentStepNumber = 1;
        }
        else if (CurrentStepNumber > StepCount)
        {
            CurrentStepNumber = StepCount;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    public void AdvanceStep()
    {
        var sc = StepCount > 0 ? StepCount : 1;
        // Wraps around the steps: with StepCount 3 the number goes 1, 2, 3, then back to 1, since
        // 3 % 3 + 1 = 1. An out-of-range value such as 5 lands on 5 % 3 + 1 = 3.
        CurrentStepNumber = (CurrentStepNumber % sc) + 1;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AdvanceCycle() => AdvanceStep();

    /// <summary>
    /// Both checks return false when there is no current step, so a waybill without steps is
    /// neither ready for pickup nor flagged for an empty return.
    /// </summary>
    public bool IsReadyForPickup() => CurrentStep?.IsLoaded == true;

    public bool NeedsEmptyReturn() => CurrentStep?.IsLoaded == false;
}
