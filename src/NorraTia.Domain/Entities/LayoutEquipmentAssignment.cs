/*
 * Records where one rolling-stock item sits on one layout and keeps a one-step movement log. Each
 * moving method follows the same order: it reads the current location description, overwrites the
 * location fields (industry, block, track name, train symbol and position), then passes the old
 * and new descriptions to RecordMovement. Changes to status, waybill or train membership alone
 * only touch UpdatedAt and leave the movement log as it was.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class LayoutEquipmentAssignment : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public Guid RollingStockId { get; private set; }
    public virtual RollingStock RollingStock { get; private set; } = null!;

    public EquipmentAssignmentStatus Status { get; private set; }

    // Current location on the layout
    public string? CurrentBlockId { get; private set; }
    public Guid? CurrentIndustryId { get; private set; }
    public virtual LayoutIndustry? CurrentIndustry { get; private set; }
    public string? SpottedTrackName { get; private set; }

    // Train assignment
    public string? AssignedTrainSymbol { get; private set; }
    public int? PositionInTrain { get; private set; }

    // Movement tracking
    public DateTime? LastMovedAt { get; private set; }
    public string? LastMovedFrom { get; private set; }
    public string? LastMovedTo { get; private set; }

    // Active waybill
    public Guid? ActiveWaybillId { get; private set; }

    // Assignment timestamp
    public DateTime AssignedAt { get; private set; }

    private LayoutEquipmentAssignment() { } // EF Core

    /// <summary>
    /// A new assignment starts with every location field null, so its first recorded move reports
    /// the status name as its origin.
    /// </summary>
    public static LayoutEquipmentAssignment Create(
        Guid layoutId,
        Guid organizationId,
        Guid rollingStockId,
        EquipmentAssignmentStatus status = EquipmentAssignmentStatus.OnLayout)
    {
        return new LayoutEquipmentAssignment
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            Status = status,
            AssignedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateStatus(EquipmentAssignmentStatus status)
    {
        Status = status;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The origin is read before any field is overwritten; reading it afterwards would log the new
    /// industry as both source and destination. Spotting also drops any block and train assignment,
    /// so the car is at exactly one place.
    /// </summary>
    public void SpotAtIndustry(Guid industryId, string? trackName = null)
    {
        var from = GetCurrentLocationDescription();
        CurrentIndustryId = industryId;
        SpottedTrackName = trackName;
        CurrentBlockId = null;
        AssignedTrainSymbol = null;
        PositionInTrain = null;
        RecordMovement(from, $"Industry: {industryId}");
    }

    /// <summary>
    /// Clears only the industry; a train symbol and position stay set. Because the description
    /// checks the train first, a car still holding a train symbol is reported as "Train: ..."
    /// rather than at this block.
    /// </summary>
    public void PlaceOnBlock(string blockId, string? trackName = null)
    {
        var from = GetCurrentLocationDescription();
        CurrentBlockId = blockId;
        SpottedTrackName = trackName;
        CurrentIndustryId = null;
        RecordMovement(from, $"Block: {blockId}");
    }

    /// <summary>
    /// The position is stored as given, with no range or uniqueness check against other cars in the
    /// same train.
    /// </summary>
    public void AssignToTrain(string trainSymbol, int position)
    {
        var from = GetCurrentLocationDescription();
        AssignedTrainSymbol = trainSymbol;
        PositionInTrain = position;
        CurrentIndustryId = null;
        CurrentBlockId = null;
        SpottedTrackName = null;
        RecordMovement(from, $"Train: {trainSymbol} (position {position})");
    }

    /// <summary>
    /// No movement is logged. With industry and block already cleared by AssignToTrain, the next
    /// description falls back to the status name, e.g. "OnLayout".
    /// </summary>
    public void RemoveFromTrain()
    {
        AssignedTrainSymbol = null;
        PositionInTrain = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActiveWaybill(Guid? waybillId)
    {
        ActiveWaybillId = waybillId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike PlaceOnBlock, this also changes Status to Staged and clears the train and track
    /// fields.
    /// </summary>
    public void MoveToStaging(string blockId)
    {
        var from = GetCurrentLocationDescription();
        Status = EquipmentAssignmentStatus.Staged;
        CurrentBlockId = blockId;
        CurrentIndustryId = null;
        SpottedTrackName = null;
        AssignedTrainSymbol = null;
        PositionInTrain = null;
        RecordMovement(from, $"Staging: {blockId}");
    }

    public void MoveToStorage()
    {
        var from = GetCurrentLocationDescription();
        Status = EquipmentAssignmentStatus.InStorage;
        CurrentBlockId = null;
        CurrentIndustryId = null;
        SpottedTrackName = null;
        AssignedTrainSymbol = null;
        PositionInTrain = null;
        RecordMovement(from, "Storage");
    }

    public void MarkBadOrdered()
    {
        Status = EquipmentAssignmentStatus.BadOrdered;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ReturnToService()
    {
        Status = EquipmentAssignmentStatus.OnLayout;
        UpdatedAt = DateTime.UtcNow;
    }

    private void RecordMovement(string from, string to)
    {
        LastMovedAt = DateTime.UtcNow;
        LastMovedFrom = from;
        LastMovedTo = to;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Priority is train, then industry, then block, and an empty string counts as unset. Example:
    /// with symbol "X1" and block "B4" both set, the result is "Train: X1". With nothing set, the
    /// result is the status enum name.
    /// </summary>
    private string GetCurrentLocationDescription()
    {
        if (!string.IsNullOrEmpty(AssignedTrainSymbol))
            return $"Train: {AssignedTrainSymbol}";
        if (CurrentIndustryId.HasValue)
            return $"Industry: {CurrentIndustryId}";
        if (!string.IsNullOrEmpty(CurrentBlockId))
            return $"Block: {CurrentBlockId}";
        return Status.ToString();
    }
}
