/*
 * Keeps one car's layout-side state (identity marks, location, status, train assignment, waybill
 * and per-diem totals) and lets it change only through its methods. Create validates and
 * normalises the marks, then queues a creation event on the new card. Movement methods work in
 * pairs: AssignToTrain with Pull on departure, and RemoveFromTrain with MoveTo, SpotAtIndustry or
 * PlaceInYard on arrival. Only Create and MoveTo add domain events. When a RollingStock link
 * exists, SyncFromRollingStock copies shared specs across. Every mutator stamps UpdatedAt.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Home-road car record: tracks which railroad owns the car, where it lives on the
/// layout, and where (if anywhere) it is currently spotted.
/// </summary>
public class CarCard : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;
    
    // Optional link to a fleet RollingStock entry. When set, the rolling stock row
    // is treated as the source of truth for physical metrology/specs and this
    // car card only owns layout placement, waybills, and per-diem accrual.
    public Guid? RollingStockId { get; private set; }
    /// <summary>
    /// Navigation for RollingStockId. Link and unlink change only the id, so this property reflects
    /// the change only after it is reloaded.
    /// </summary>
    public virtual RollingStock? RollingStock { get; private set; }
    
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;
    
    /// <summary>
    /// Null when no number is known. Create and SetRoadNumber both store it trimmed and
    /// upper-cased, and turn blank input into null.
    /// </summary>
    public string? RoadNumber { get; private set; }
    public string ReportingMarks { get; private set; } = string.Empty;
    public string AarCarType { get; private set; } = string.Empty;
    public string CarTypeDescription { get; private set; } = string.Empty;
    public string HomeRoad { get; private set; } = string.Empty;
    
    public int? CapacityLbs { get; private set; }
    public int? LightWeightLbs { get; private set; }
    public string? EmptyReturn { get; private set; }
    
    /// <summary>
    /// The industry the car sits at, or null when it is in a yard or only described in text. MoveTo
    /// may leave this null and put a label in CurrentLocationDescription instead.
    /// </summary>
    public Guid? CurrentLocationId { get; private set; }
    public virtual LayoutIndustry? CurrentLocation { get; private set; }
    public string? CurrentLocationDescription { get; private set; }
    /// <summary>
    /// Null means no pocket state has been set. SetPocketState is the only method that writes it.
    /// </summary>
    public IndustryPocketState? PocketState { get; private set; }
    
    public string? AssignedTrainSymbol { get; private set; }
    /// <summary>
    /// The lifecycle state. Each status method overwrites it directly, with no check on the current
    /// state, so a call such as Reactivate on a bad-order car also returns it to Active.
    /// </summary>
    public CarCardStatus Status { get; private set; } = CarCardStatus.Active;
    
    public Guid? CurrentLoadId { get; private set; }
    /// <summary>
    /// Stores only the load id, with no link to a waybill. Passing null clears the current load.
    /// </summary>
    public void SetCurrentLoad(Guid? currentLoadId)
    {
        CurrentLoadId = currentLoadId;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Counts completed waybill cycles and is raised only by CompleteWaybillCycle, and only when a
    /// waybill is attached.
    /// </summary>
    public int TotalCycles { get; private set; }
    public DateTime? LastMovedAt { get; private set; }
    
    public decimal? LengthFeet { get; private set; }
    public string? Era { get; private set; }
    public string? Notes { get; private set; }
    
    // Waybill tracking
    public virtual Waybill? CurrentWaybill { get; private set; }
    public virtual ICollection<Waybill> WaybillHistory { get; private set; } = new List<Waybill>();
    
    // Per diem and billing
    public bool IsForeign { get; private set; }
    /// <summary>
    /// A running total that AddPerDiemCharge adds to. It starts at zero and has no method that
    /// resets it.
    /// </summary>
    public decimal PerDiemCharges { get; private set; }

    private CarCard() { }

    /// <summary>
    /// Builds a new active card. Reporting marks, AAR type and home road must be non-blank.
    /// CarTypeDescription and HomeRoad are stored unchanged, and the AAR type is upper-cased but
    /// not trimmed.
    /// </summary>
    public static CarCard Create(
        Guid organizationId,
        Guid layoutId,
        string reportingMarks,
        string aarCarType,
        string carTypeDescription,
        string homeRoad,
        Guid? rollingStockId = null,
        string? roadNumber = null,
        string? emptyReturn = null)
    {
        // Whitespace-only input counts as missing here, so "   " throws before any normalisation
        // runs.
        if (string.IsNullOrWhiteSpace(reportingMarks))
            throw new ArgumentException("Reporting marks are required", nameof(reportingMarks));
        
        if (string.IsNullOrWhiteSpace(aarCarType))
            throw new ArgumentException("AAR car type is required", nameof(aarCarType));
        
        if (string.IsNullOrWhiteSpace(homeRoad))
            throw new ArgumentException("Home road is required", nameof(homeRoad));

        // Normalise: split a space-separated road number out of the reporting marks
        // so callers can pass either "BNSF 123456" or "BNSF" + "123456".
        var normalisedMarks = reportingMarks.Trim().ToUpperInvariant();
        // A road number passed explicitly wins. The split from the marks below is tried only when
        // this is null or trims to empty.
        var normalisedRoad = roadNumber?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(normalisedRoad))
        {
            var spaceIdx = normalisedMarks.IndexOf(' ');
            // The marks are already trimmed, so a space can only sit inside them. For "BNSF
            // 123456", spaceIdx is 4, which gives marks "BNSF" and road "123456". For "BNSF" with
            // no space, nothing is split and the road stays null.
            if (spaceIdx > 0 && spaceIdx < normalisedMarks.Length - 1)
            {
                // The road must be sliced off before the marks are shortened, because both slices
                // read the full string. With several spaces, only the first one splits: "BN SF 12"
                // gives marks "BN" and road "SF 12".
                normalisedRoad = normalisedMarks[(spaceIdx + 1)..].Trim();
                normalisedMarks = normalisedMarks[..spaceIdx].Trim();
            }
        }

        // The status is set to Active explicitly even though the property defaults to it. A blank
        // emptyReturn is stored as null, and any other value is trimmed.
        var card = new CarCard
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            ReportingMarks = normalisedMarks,
            RoadNumber = string.IsNullOrWhiteSpace(normalisedRoad) ? null : normalisedRoad,
            AarCarType = aarCarType.ToUpperInvariant(),
            CarTypeDescription = carTypeDescription,
            HomeRoad = homeRoad,
            EmptyReturn = string.IsNullOrWhiteSpace(emptyReturn) ? null : emptyReturn.Trim(),
            RollingStockId = rollingStockId,
            Status = CarCardStatus.Active,
            CreatedAt = DateTime.UtcNow
        };

        // The event holds a reference to this card, so a handler sees the card's state at the time
        // the event is dispatched.
        card.AddDomainEvent(new CarCardCreatedEvent(card));
        return card;
    }

    /// <summary>
    /// Sets or clears the return routing instruction (empty return destination).
    /// The value may be a free-text label or a CarRouteNode.RoutingTag value.
    /// </summary>
    public void SetEmptyReturn(string? emptyReturn)
    {
        // Blank or whitespace input clears the routing. Any other value is trimmed but keeps its
        // case.
        EmptyReturn = string.IsNullOrWhiteSpace(emptyReturn) ? null : emptyReturn.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRoadNumber(string? roadNumber)
    {
        RoadNumber = string.IsNullOrWhiteSpace(roadNumber) ? null : roadNumber.Trim().ToUpperInvariant();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites all four specs at once. A null argument clears that value instead of leaving it
    /// unchanged.
    /// </summary>
    public void UpdateSpecifications(
        int? capacityLbs,
        int? lightWeightLbs,
        decimal? lengthFeet,
        string? era)
    {
        CapacityLbs = capacityLbs;
        LightWeightLbs = lightWeightLbs;
        LengthFeet = lengthFeet;
        Era = era;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the location and the move time and leaves Status untouched. Both the id and the
    /// description can be null, which records a move with no known destination.
    /// </summary>
    public void MoveTo(Guid? industryId, string? locationDescription = null)
    {
        CurrentLocationId = industryId;
        CurrentLocationDescription = locationDescription;
        LastMovedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        
        AddDomainEvent(new CarCardMovedEvent(this, industryId, locationDescription));
    }

    /// <summary>
    /// Marks the car Spotted at the industry and clears any text location. Unlike MoveTo, it adds
    /// no domain event.
    /// </summary>
    public void SpotAtIndustry(Guid industryId)
    {
        CurrentLocationId = industryId;
        CurrentLocationDescription = null;
        Status = CarCardStatus.Spotted;
        LastMovedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the L / U / empty pocket state for this car.
    /// </summary>
    public void SetPocketState(IndustryPocketState? state)
    {
        PocketState = state;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Changes only the status and the move time. The location fields keep their last values until
    /// a placement method runs.
    /// </summary>
    public void Pull()
    {
        Status = CarCardStatus.InTransit;
        LastMovedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the card as in transit on AssignedTrainSymbol. Pair with Pull() to record the move.
    /// </summary>
    public void AssignToTrain(string trainSymbol)
    {
        // Sets Status to InTransit but does not touch LastMovedAt. Only Pull and the placement
        // methods record a move time.
        AssignedTrainSymbol = trainSymbol;
        Status = CarCardStatus.InTransit;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the train assignment (e.g. after off-spotting). Pair with MoveTo() to record where it landed.
    /// </summary>
    public void RemoveFromTrain()
    {
        AssignedTrainSymbol = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the industry id so the car no longer points at an industry. The optional track name
    /// becomes the text location, and null clears it.
    /// </summary>
    public void PlaceInYard(string? yardTrack = null)
    {
        Status = CarCardStatus.InYard;
        CurrentLocationDescription = yardTrack;
        CurrentLocationId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkBadOrder(string? reason = null)
    {
        Status = CarCardStatus.BadOrder;
        // A null reason keeps the existing Notes. A non-null reason replaces them entirely and
        // does not append.
        Notes = reason ?? Notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearBadOrder()
    {
        Status = CarCardStatus.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces any current waybill. Nothing is added to WaybillHistory here.
    /// </summary>
    public void AttachWaybill(Waybill waybill)
    {
        if (waybill == null)
            throw new ArgumentNullException(nameof(waybill));
        
        CurrentWaybill = waybill;
        UpdatedAt = DateTime.UtcNow;
    }

    public void CompleteWaybillCycle()
    {
        // With no waybill attached, only UpdatedAt changes and TotalCycles stays as it was.
        if (CurrentWaybill != null)
        {
            CurrentWaybill.AdvanceCycle();
            TotalCycles++;
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetForeignCarStatus(bool isForeign)
    {
        IsForeign = isForeign;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The amount is added as given, so a negative value lowers the total.
    /// </summary>
    public void AddPerDiemCharge(decimal amount)
    {
        PerDiemCharges += amount;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        Status = CarCardStatus.Inactive;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reactivate()
    {
        Status = CarCardStatus.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets only the foreign key. Use SyncFromRollingStock to copy the linked specs onto the card.
    /// </summary>
    public void LinkToRollingStock(Guid rollingStockId)
    {
        RollingStockId = rollingStockId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UnlinkFromRollingStock()
    {
        RollingStockId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Copies the values as given, with none of the trimming or upper-casing that Create applies.
    /// It does not check that a rolling stock link exists.
    /// </summary>
    public void SyncFromRollingStock(
        string reportingMarks,
        string aarCarType,
        string carTypeDescription,
        int? capacityLbs)
    {
        ReportingMarks = reportingMarks;
        AarCarType = aarCarType;
        CarTypeDescription = carTypeDescription;
        CapacityLbs = capacityLbs;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Raised only by Create. OccurredAt is the UTC time the event object was built.
/// </summary>
public class CarCardCreatedEvent : IDomainEvent
{
    public CarCard CarCard { get; }
    public DateTime OccurredAt { get; }

    public CarCardCreatedEvent(CarCard carCard)
    {
        CarCard = carCard;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Raised by MoveTo and carries the same id and description that were passed to it.
/// </summary>
public class CarCardMovedEvent : IDomainEvent
{
    public CarCard CarCard { get; }
    public Guid? IndustryId { get; }
    public string? LocationDescription { get; }
    public DateTime OccurredAt { get; }

    public CarCardMovedEvent(CarCard carCard, Guid? industryId, string? locationDescription)
    {
        CarCard = carCard;
        IndustryId = industryId;
        LocationDescription = locationDescription;
        OccurredAt = DateTime.UtcNow;
    }
}
