/*
 * Represents one step of a switch list: a car, identified by its upper-cased reporting mark, to be
 * picked up, spotted, set out or otherwise handled. CreateBlockMove builds moves between two
 * required blocks, and CreateIndustryMove builds moves toward an optional industry and track. Both
 * factories start the move Pending and derive IsPickup from the move type. The owning SwitchList
 * assigns SequenceNumber when the move is added and drives Complete and Skip, while Start and
 * Reset move the status to InProgress or back to Pending. GetDescription renders the move as one
 * line of text.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Individual move step in a switch list
/// </summary>
public class SwitchMove : BaseEntity
{
    public Guid SwitchListId { get; private set; }
    public int SequenceNumber { get; private set; }

    // Move details
    public SwitchMoveType MoveType { get; private set; }

    // Rolling stock
    public Guid? RollingStockId { get; private set; }
    public string CarReportingMark { get; private set; } = string.Empty;
    public Guid? CarCardId { get; private set; }

    // Block-based locations (for switchboard layouts)
    public Guid? PickupBlockId { get; private set; }
    public Guid? SetoutBlockId { get; private set; }

    // Industry and spotting (for industry-based layouts)
    public Guid? IndustryId { get; private set; }
    public string? TrackDesignation { get; private set; }

    // Status
    public SwitchMoveStatus Status { get; private set; }

    // Car details for this move
    public string? CarType { get; private set; }
    public string? Cargo { get; private set; }
    public bool IsLoaded { get; private set; }

    // Instructions
    public string? SpecialInstructions { get; private set; }

    // Direction
    public bool IsPickup { get; private set; }

    // Completion
    public DateTime? CompletedAt { get; private set; }
    public string? SkipReason { get; private set; }

    // Legacy fields for backwards compatibility
    public int? SpotNumber { get; private set; }
    public string? Notes { get; private set; }

    private SwitchMove() { } // EF Core

    /// <summary>
    /// Factory method for creating switchboard block-based moves
    /// </summary>
    public static SwitchMove CreateBlockMove(
        Guid switchListId,
        SwitchMoveType moveType,
        string carReportingMark,
        Guid pickupBlockId,
        Guid setoutBlockId,
        Guid? rollingStockId = null)
    {
        // Block moves need both ends, so the list id, the reporting mark and both block ids are
        // all checked before building.
        if (switchListId == Guid.Empty)
            throw new ArgumentException("SwitchList ID is required", nameof(switchListId));
        if (string.IsNullOrWhiteSpace(carReportingMark))
            throw new ArgumentException("Car reporting mark is required", nameof(carReportingMark));
        if (pickupBlockId == Guid.Empty)
            throw new ArgumentException("Pickup block ID is required", nameof(pickupBlockId));
        if (setoutBlockId == Guid.Empty)
            throw new ArgumentException("Setout block ID is required", nameof(setoutBlockId));

        // Block moves leave IndustryId, TrackDesignation and CarCardId null, and the reporting
        // mark is stored upper-cased whatever case it arrives in.
        return new SwitchMove
        {
            SwitchListId = switchListId,
            MoveType = moveType,
            CarReportingMark = carReportingMark.ToUpperInvariant(),
            PickupBlockId = pickupBlockId,
            SetoutBlockId = setoutBlockId,
            RollingStockId = rollingStockId,
            IsPickup = moveType is SwitchMoveType.Pickup or SwitchMoveType.Lift or SwitchMoveType.Pull,
            Status = SwitchMoveStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Factory method for creating industry-based moves
    /// </summary>
    public static SwitchMove CreateIndustryMove(
        Guid switchListId,
        SwitchMoveType moveType,
        string carReportingMark,
        Guid? industryId = null,
        string? trackDesignation = null,
        Guid? carCardId = null)
    {
        if (switchListId == Guid.Empty)
            throw new ArgumentException("SwitchList ID is required", nameof(switchListId));
        if (string.IsNullOrWhiteSpace(carReportingMark))
            throw new ArgumentException("Car reporting mark is required", nameof(carReportingMark));

        // Industry moves leave both block ids null; industry, track and car card may each be null
        // as well.
        return new SwitchMove
        {
            SwitchListId = switchListId,
            MoveType = moveType,
            CarReportingMark = carReportingMark.ToUpperInvariant(),
            IndustryId = industryId,
            TrackDesignation = trackDesignation,
            CarCardId = carCardId,
            IsPickup = moveType is SwitchMoveType.Pickup or SwitchMoveType.Lift or SwitchMoveType.Pull,
            Status = SwitchMoveStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetSequenceNumber(int sequence)
    {
        // Sequence numbers are 1-based, matching SwitchList.AddMove, which passes its current move
        // count plus one.
        if (sequence < 1) throw new ArgumentOutOfRangeException(nameof(sequence), "Sequence must be at least 1");
        SequenceNumber = sequence;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCarDetails(string? carType, string? cargo, bool isLoaded)
    {
        CarType = carType;
        Cargo = cargo;
        IsLoaded = isLoaded;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSpotNumber(int spotNumber)
    {
        SpotNumber = spotNumber;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSpecialInstructions(string? instructions)
    {
        SpecialInstructions = instructions;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Start()
    {
        // Start is optional: Complete and Skip below also accept a move that is still Pending.
        if (Status != SwitchMoveStatus.Pending)
            throw new InvalidOperationException("Only pending moves can be started.");

        Status = SwitchMoveStatus.InProgress;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete()
    {
        // Both Pending and InProgress moves can be completed; completing twice, or completing a
        // skipped move, throws.
        if (Status == SwitchMoveStatus.Completed)
            throw new InvalidOperationException("Move is already completed.");
        if (Status == SwitchMoveStatus.Skipped)
            throw new InvalidOperationException("Cannot complete a skipped move.");

        Status = SwitchMoveStatus.Completed;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Skip(string? reason = null)
    {
        // A skipped move can be skipped again, which replaces its reason; only a completed move
        // refuses.
        if (Status == SwitchMoveStatus.Completed)
            throw new InvalidOperationException("Cannot skip a completed move.");

        Status = SwitchMoveStatus.Skipped;
        SkipReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Works from any status and clears CompletedAt and SkipReason; the owning list's stored
    /// MovesCompleted, CarsPickedUp and CarsSetOut are not changed by it.
    /// </summary>
    public void Reset()
    {
        Status = SwitchMoveStatus.Pending;
        CompletedAt = null;
        SkipReason = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Get a human-readable description for this move.
    /// </summary>
    public string GetDescription()
    {
        // Any move type not listed here falls back to the verb "Move".
        var action = MoveType switch
        {
            SwitchMoveType.Pickup => "Pick up",
            SwitchMoveType.Spot => "Spot",
            SwitchMoveType.SetOut => "Set out",
            SwitchMoveType.Lift => "Lift",
            SwitchMoveType.RunAround => "Run around at",
            SwitchMoveType.Classify => "Classify to",
            SwitchMoveType.Pull => "Pull",
            _ => "Move"
        };

        // Only TrackDesignation is read, so block moves, which never set it, are described as at
        // "Unknown".
        var destination = TrackDesignation ?? "Unknown";
        // Loaded cars show their cargo in parentheses, so a loaded Spot of "ABC 1" carrying grain
        // at track "2" reads "Spot ABC 1 (grain) at 2"; a loaded car with no Cargo shows "()".
        var cargoInfo = IsLoaded ? $" ({Cargo})" : " (Empty)";

        return $"{action} {CarReportingMark}{cargoInfo} at {destination}";
    }
}
