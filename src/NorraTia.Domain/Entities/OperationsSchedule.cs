namespace NorraTia.Domain.Entities;

using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

/// <summary>
/// Scheduled train movement configuration
/// </summary>
public class OperationsSchedule : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    // Foreign keys
    public Guid LayoutId { get; private set; }

    public Guid? UserId { get; private set; }

    // Navigation properties
    public virtual Layout Layout { get; private set; } = null!;

    public virtual ApplicationUser? User { get; private set; }

    public virtual ICollection<Train> Trains { get; private set; } = new List<Train>();

    public virtual ICollection<ScheduleStep> Steps { get; private set; } = new List<ScheduleStep>();

    // Schedule Details
    public string Name { get; private set; } = string.Empty;

    public string? Description { get; private set; }

    public string ScheduleType { get; private set; } = string.Empty; // Recurring, OneTime, Timetable

    // Route
    public Guid? StartBlockId { get; private set; }

    public Guid? DestinationBlockId { get; private set; }

    public string? AlternateRoutes { get; private set; }

    // Timing
    public TimeSpan? StartTime { get; private set; }

    public int? DwellTime { get; private set; }

    public int? RandomVariance { get; private set; }

    // Execution flags
    public int Priority { get; private set; } = 5;

    public int MaxRetries { get; private set; } = 3;

    public int? WatchdogTimeout { get; private set; }

    // Actions
    public string? PreDepartureActions { get; private set; }

    public string? ArrivalActions { get; private set; }

    // Status
    public bool IsActive { get; private set; } = true;

    public DateTime? LastExecuted { get; private set; }

    public int ExecutionCount { get; private set; }

    /// <summary>
    /// Additional configuration as JSON document
    /// </summary>
    public string? Metadata { get; private set; }

    // === Automation-level / reservation policy (2026-07) ===

    /// <summary>
    /// How much control Nexus retains. See <see cref="AutomationLevel"/> enum.
    /// Controls whether departure/crossing/dispatch service applies scoped path control.
    /// </summary>
    public string? AutomationLevel { get; private set; }

    /// <summary>
    /// true = Nexus applies scoped schedule mode at departure boundaries (Automation/LocoSim 3 only).
    /// false = Nexus issues TRAIN_DRIVE only; engineer holds schedule-mode at every boundary.
    /// Default true is backwards-compatible with pre-2026-07 behavior.
    /// </summary>
    public bool ApplyScheduleMode { get; private set; } = true;

    /// <summary>
    /// Number of additional passes after the first through the ordered stops.
    /// 0 = one-way; N = N repeats before release. Nexus auto-reverses direction.
    /// </summary>
    public int? RepeatCount { get; private set; }

    /// <summary>
    /// Reserve the complete A→B path before departure (single all-or-nothing claim).
    /// false = use LookAheadBlocks for progressive reservation.
    /// </summary>
    public bool ReserveCompletePath { get; private set; }

    /// <summary>
    /// Number of blocks to hold ahead of the train locomotive.
    /// Used only when ReserveCompletePath is false.
    /// </summary>
    public int? LookAheadBlocks { get; private set; }

    /// <summary>Optional TrainDescription FK within OperatingTrainId. Null = self-contained mode.</summary>
    public Guid? TrainDescriptionId { get; private set; }

    public void SetAutomationLevel(string? automationLevel, bool applyScheduleMode)
    {
        // Null is allowed and clears the level; any other value must match an AutomationLevel name
        // exactly, case included.
        if (automationLevel != null && !Enum.GetNames<AutomationLevel>().Contains(automationLevel))
            throw new ArgumentException(
                $"Unknown AutomationLevel '{automationLevel}'.", nameof(automationLevel));
        AutomationLevel = automationLevel;
        ApplyScheduleMode = applyScheduleMode;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetReservationPolicy(int? repeatCount, bool reserveCompletePath, int? lookAheadBlocks)
    {
        // Zero is valid and means a one-way run with no repeats.
        if (repeatCount.HasValue && repeatCount.Value < 0)
            throw new ArgumentException("RepeatCount must be non-negative.", nameof(repeatCount));
        // LookAheadBlocks is checked even when ReserveCompletePath is true, although it is only
        // used when that flag is false.
        if (lookAheadBlocks.HasValue && lookAheadBlocks.Value < 1)
            throw new ArgumentException("LookAheadBlocks must be >= 1.", nameof(lookAheadBlocks));
        // All three values are replaced together, so a null argument clears the stored setting.
        RepeatCount           = repeatCount;
        ReserveCompletePath   = reserveCompletePath;
        LookAheadBlocks       = lookAheadBlocks;
        UpdatedAt             = DateTime.UtcNow;
    }

    public void SetTrainDescription(Guid? trainDescriptionId)
    {
        TrainDescriptionId = trainDescriptionId;
        UpdatedAt = DateTime.UtcNow;
    }

    private OperationsSchedule() { }

    public static OperationsSchedule Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        string scheduleType,
        Guid? userId = null)
    {
        // Only the name is checked; ScheduleType is stored as free text with no check against its
        // listed values.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Schedule name is required", nameof(name));

        return new OperationsSchedule
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            UserId = userId,
            Name = name,
            ScheduleType = scheduleType,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void ConfigureRoute(Guid? startBlockId, Guid? destinationBlockId, string? alternateRoutes = null)
    {
        StartBlockId = startBlockId;
        DestinationBlockId = destinationBlockId;
        AlternateRoutes = alternateRoutes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureTiming(TimeSpan? startTime, int? dwellTime, int? randomVariance = null)
    {
        // Omitting randomVariance resets it to null rather than keeping the earlier value.
        StartTime = startTime;
        DwellTime = dwellTime;
        RandomVariance = randomVariance;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordExecution()
    {
        ExecutionCount++;
        LastExecuted = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Priority, MaxRetries and WatchdogTimeout are stored without range checks, so zero or
    /// negative values pass through.
    /// </summary>
    public void UpdateDetails(
        string name,
        string? description,
        string scheduleType,
        int priority,
        int maxRetries,
        int? watchdogTimeout)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Schedule name is required", nameof(name));

        Name = name;
        Description = description;
        ScheduleType = scheduleType;
        // Priority starts at 5 and MaxRetries at 3 on a new schedule until this method changes
        // them.
        Priority = priority;
        MaxRetries = maxRetries;
        WatchdogTimeout = watchdogTimeout;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateActions(string? preDepartureActions, string? arrivalActions)
    {
        PreDepartureActions = preDepartureActions;
        ArrivalActions = arrivalActions;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetMetadata(string? metadata)
    {
        Metadata = metadata;
        UpdatedAt = DateTime.UtcNow;
    }
}
