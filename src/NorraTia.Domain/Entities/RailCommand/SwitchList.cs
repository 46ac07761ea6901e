/*
 * Models one train's switch list within an ops session as an aggregate that owns its ordered
 * SwitchMove children and the running totals derived from them. Create makes a list in Draft, and
 * moves are added through AddMove. MarkReady takes it to Ready and Start to InProgress, and
 * Complete or Cancel close it. Completing moves through CompleteMove updates the pickup and
 * set-out tallies and, once every move is completed, calls Complete itself, which times the run
 * and scores it. Create, Start and Complete each queue a domain event that carries the list
 * itself.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Switch list for a train run in an ops session
/// </summary>
public class SwitchList : BaseEntity, ITenantEntity
{
    // ITenantEntity
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; }

    // Session and layout
    public Guid OpsSessionId { get; private set; }
    public Guid? LayoutId { get; private set; }

    // Train information
    public Guid? TrainId { get; private set; }
    public string TrainSymbol { get; private set; } = string.Empty;
    public string TrainName { get; private set; } = string.Empty;
    public string TrainType { get; private set; } = "Local";
    public string? AssignedPower { get; private set; }
    public string? AssignedCrew { get; private set; }
    public Guid? AssignedToParticipantId { get; private set; }

    // Status
    public SwitchListStatus Status { get; private set; }

    // Schedule
    public TimeSpan? ScheduledDeparture { get; private set; }
    public DateTime? ActualDeparture { get; private set; }
    public DateTime? CompletedAt { get; private set; }

    // Location stops
    public string? OriginLocation { get; private set; }
    public string? TerminatingLocation { get; private set; }

    // Car and move counts
    public int TotalCars { get; private set; }
    /// <summary>
    /// CarsPickedUp and CarsSetOut only ever increase, by one per move completed through
    /// CompleteMove; TotalCars is instead recounted from the whole move list on each AddMove.
    /// </summary>
    public int CarsPickedUp { get; private set; }
    public int CarsSetOut { get; private set; }
    /// <summary>
    /// Stored count refreshed only inside CompleteMove, whereas CompletedMoves below recounts the
    /// same thing from the moves on every read.
    /// </summary>
    public int MovesCompleted { get; private set; }

    // Timing
    public int? EstimatedMinutes { get; private set; }
    public int? ActualMinutes { get; private set; }

    // Scoring
    public int DifficultyLevel { get; private set; } = 1; // 1-5
    public int PointsEarned { get; private set; }

    // Notes
    public string? Notes { get; private set; }
    public string? Era { get; private set; } // e.g., "1948", "1956"

    // Moves (child collection)
    private readonly List<SwitchMove> _moves = [];
    /// <summary>
    /// The private list is exposed read-only, so callers must go through AddMove, which keeps
    /// sequence numbers and TotalCars in step.
    /// </summary>
    public IReadOnlyList<SwitchMove> Moves => _moves.AsReadOnly();

    // Computed properties
    public int TotalMoves => _moves.Count;
    public int CompletedMoves => _moves.Count(m => m.Status == SwitchMoveStatus.Completed);

    private SwitchList() { } // EF Core

    public static SwitchList Create(
        Guid organizationId,
        Guid opsSessionId,
        string trainName,
        string? trainSymbol = null,
        string? trainType = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (opsSessionId == Guid.Empty)
            throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
        if (string.IsNullOrWhiteSpace(trainName))
            throw new ArgumentException("Train name is required", nameof(trainName));

        // TrainSymbol falls back to the train name when no symbol is given, and either way is
        // upper-cased, so a train named "Local 12" with no symbol gets the symbol "LOCAL 12".
        var switchList = new SwitchList
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            TrainName = trainName,
            TrainSymbol = trainSymbol?.ToUpperInvariant() ?? trainName.ToUpperInvariant(),
            TrainType = trainType ?? "Local",
            Status = SwitchListStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };

        switchList.AddDomainEvent(new SwitchListCreatedEvent(switchList));

        return switchList;
    }

    /// <summary>
    /// Set the target 3D layout this switch list should provision.
    /// </summary>
    public void SetLayoutId(Guid layoutId)
    {
        LayoutId = layoutId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTrainDetails(string? assignedPower, string? assignedCrew, string? originLocation, string? terminatingLocation)
    {
        AssignedPower = assignedPower;
        AssignedCrew = assignedCrew;
        OriginLocation = originLocation;
        TerminatingLocation = terminatingLocation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSchedule(TimeSpan? scheduledDeparture, int? estimatedMinutes)
    {
        ScheduledDeparture = scheduledDeparture;
        EstimatedMinutes = estimatedMinutes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AssignToParticipant(Guid participantId)
    {
        AssignedToParticipantId = participantId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTrainId(Guid trainId)
    {
        TrainId = trainId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddMove(SwitchMove move)
    {
        // Draft, Ready and InProgress lists all accept moves; only the two closing states refuse
        // them.
        if (Status == SwitchListStatus.Completed || Status == SwitchListStatus.Cancelled)
            throw new InvalidOperationException("Cannot add moves to a completed or cancelled switch list.");

        // Sequence numbers are 1-based and follow insertion order: a list already holding 3 moves
        // numbers the new one 4.
        move.SetSequenceNumber(_moves.Count + 1);
        _moves.Add(move);
        RecalculateCarCounts();
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkReady()
    {
        if (Status != SwitchListStatus.Draft)
            throw new InvalidOperationException("Switch list must be in draft status to mark ready.");

        // An empty list cannot become Ready, though Start below still accepts an empty Draft list.
        if (_moves.Count == 0)
            throw new InvalidOperationException("Switch list must have at least one move.");

        Status = SwitchListStatus.Ready;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Start()
    {
        // Start may skip MarkReady and begin straight from Draft; calling Start on a list already
        // InProgress throws.
        if (Status != SwitchListStatus.Ready && Status != SwitchListStatus.Draft)
            throw new InvalidOperationException("Switch list must be ready or draft before starting work.");

        Status = SwitchListStatus.InProgress;
        ActualDeparture = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;

        AddDomainEvent(new SwitchListStartedEvent(this));
    }

    public void CompleteMove(Guid moveId)
    {
        var move = _moves.FirstOrDefault(m => m.Id == moveId);
        if (move == null)
            throw new ArgumentException($"Move {moveId} not found");

        // SwitchMove.Complete throws for a move already completed or skipped, so the counters
        // below are never bumped twice for the same move.
        move.Complete();
        MovesCompleted = _moves.Count(m => m.Status == SwitchMoveStatus.Completed);

        // Update car counts
        if (move.MoveType is SwitchMoveType.Pickup or SwitchMoveType.Lift or SwitchMoveType.Pull)
            CarsPickedUp++;
        else if (move.MoveType is SwitchMoveType.Spot or SwitchMoveType.SetOut or SwitchMoveType.Classify)
            CarsSetOut++;

        UpdatedAt = DateTime.UtcNow;

        // Check if all moves are complete
        if (MovesCompleted == TotalMoves)
        {
            Complete();
        }
    }

    public void SkipMove(Guid moveId, string? reason = null)
    {
        var move = _moves.FirstOrDefault(m => m.Id == moveId);
        if (move == null)
            throw new ArgumentException($"Move {moveId} not found");

        move.Skip(reason);
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete()
    {
        Status = SwitchListStatus.Completed;
        CompletedAt = DateTime.UtcNow;

        if (ActualDeparture.HasValue)
        {
            // Minutes are truncated, not rounded: departure at 10:00:00 and completion at 10:47:50
            // gives 47.83, stored as 47. Without a prior Start, ActualMinutes stays null and the
            // time bonus in CalculatePoints cannot apply.
            ActualMinutes = (int)(CompletedAt.Value - ActualDeparture.Value).TotalMinutes;
        }

        // Must run after ActualMinutes is set, because the time bonus reads it.
        CalculatePoints();
        UpdatedAt = DateTime.UtcNow;

        AddDomainEvent(new SwitchListCompletedEvent(this));
    }

    public void Cancel(string? reason = null)
    {
        Status = SwitchListStatus.Cancelled;
        // With no earlier notes the bare reason becomes the notes, without the "Cancelled:"
        // prefix; otherwise it is appended on a new line after the existing text.
        Notes = string.IsNullOrEmpty(Notes) ? reason : $"{Notes}\nCancelled: {reason}";
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDifficulty(int level)
    {
        if (level < 1 || level > 5)
            throw new ArgumentOutOfRangeException(nameof(level), "Difficulty must be between 1 and 5");

        DifficultyLevel = level;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEra(string? era)
    {
        Era = era;
        UpdatedAt = DateTime.UtcNow;
    }

    public decimal GetCompletionPercentage()
    {
        if (TotalMoves == 0) return 0;
        // Skipped moves count as finished here, unlike in MovesCompleted. The count is cast to
        // decimal before dividing, so 3 of 7 gives 0.428571… × 100 = 42.857…, rounded to 42.86.
        return Math.Round((decimal)_moves.Count(m =>
            m.Status == SwitchMoveStatus.Completed ||
            m.Status == SwitchMoveStatus.Skipped) / TotalMoves * 100, 2);
    }

    private void RecalculateCarCounts()
    {
        // Counts Pickup, Spot, SetOut and Pull moves; Lift, Classify and RunAround moves are not
        // included.
        TotalCars = _moves.Count(m =>
            m.MoveType == SwitchMoveType.Pickup ||
            m.MoveType == SwitchMoveType.Spot ||
            m.MoveType == SwitchMoveType.SetOut ||
            m.MoveType == SwitchMoveType.Pull);
    }

    private void CalculatePoints()
    {
        // Worked example: 8 of 8 moves completed, 60 minutes estimated, 55 taken, difficulty 3
        // gives (80 + 50) × 3 = 390, plus 100 for every move being completed, so 490.
        var basePoints = MovesCompleted * 10;
        // The 50-point bonus needs both an estimate and a measured time, and finishing exactly on
        // the estimate still earns it.
        var timeBonus = EstimatedMinutes.HasValue && ActualMinutes.HasValue &&
                        ActualMinutes <= EstimatedMinutes ? 50 : 0;
        basePoints += timeBonus;
        basePoints *= DifficultyLevel;
        // This bonus is added after the difficulty multiplier, so it is a flat 100 at every
        // difficulty.
        if (MovesCompleted == TotalMoves) basePoints += 100; // Perfect run bonus
        PointsEarned = basePoints;
    }
}

/// <summary>
/// Raised from Create; it holds a reference to the new list and the UTC time at which the event
/// object was built.
/// </summary>
public class SwitchListCreatedEvent : IDomainEvent
{
    public SwitchList SwitchList { get; }
    public DateTime OccurredAt { get; }

    public SwitchListCreatedEvent(SwitchList switchList)
    {
        SwitchList = switchList;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Raised from Start after the status and ActualDeparture have already been set.
/// </summary>
public class SwitchListStartedEvent : IDomainEvent
{
    public SwitchList SwitchList { get; }
    public DateTime OccurredAt { get; }

    public SwitchListStartedEvent(SwitchList switchList)
    {
        SwitchList = switchList;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Raised from Complete after ActualMinutes and PointsEarned are computed, so handlers see the
/// final figures.
/// </summary>
public class SwitchListCompletedEvent : IDomainEvent
{
    public SwitchList SwitchList { get; }
    public DateTime OccurredAt { get; }

    public SwitchListCompletedEvent(SwitchList switchList)
    {
        SwitchList = switchList;
        OccurredAt = DateTime.UtcNow;
    }
}
