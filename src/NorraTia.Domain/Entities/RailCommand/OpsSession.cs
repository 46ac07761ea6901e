/*
 * Represents an operations session on a layout, tied to a tenant and a plant session, and guards
 * its lifecycle. The session goes from Configuring to Running, back and forth between Running and
 * Paused, and from any state to Completed. Create checks the ids and the name and opens the
 * session in Configuring; Start moves it to Running and starts the ops clock. Alongside the
 * lifecycle, SnapshotRuleset stores a serialized ruleset once, and SetSafetyConfiguration replaces
 * the safety and throttle options. Every mutator stamps UpdatedAt.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class OpsSession : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Publicly settable, unlike the other properties, which only the factory and the methods below
    /// can change.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid PlantSessionId { get; private set; }
    public Guid LayoutId { get; private set; }
    public string SessionName { get; private set; } = string.Empty;
    public string? Era { get; private set; }
    public OpsSessionStatus Status { get; private set; }
    public DateTime? OpsClockStartTimeUtc { get; private set; }
    /// <summary>
    /// Set when the session is created, not when Start runs; the moment the session actually begins
    /// running is OpsClockStartTimeUtc.
    /// </summary>
    public DateTime StartedAtUtc { get; private set; }
    public DateTime? CompletedAtUtc { get; private set; }
    /// <summary>
    /// Null here and in the fields below means the option was never set, or was cleared by passing
    /// null to SetSafetyConfiguration.
    /// </summary>
    public SafetyFidelityLevel? SafetyFidelityLevel { get; private set; }
    public bool? ViolationAutoEStop { get; private set; }
    public bool? ViolationDispatcherAlert { get; private set; }
    public bool? ViolationLogAndScore { get; private set; }
    public ThrottleMode? ThrottleMode { get; private set; }
    public string? SnapshotRulesetJson { get; private set; }

    private OpsSession() { }

    public static OpsSession Create(Guid organizationId, Guid plantSessionId, Guid layoutId, string sessionName, string? era)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        
        if (plantSessionId == Guid.Empty)
            throw new ArgumentException("PlantSession ID is required", nameof(plantSessionId));
        
        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));
        
        if (string.IsNullOrWhiteSpace(sessionName))
            throw new ArgumentException("Session name is required", nameof(sessionName));

        return new OpsSession
        {
            OrganizationId = organizationId,
            PlantSessionId = plantSessionId,
            LayoutId = layoutId,
            SessionName = sessionName,
            Era = era,
            Status = OpsSessionStatus.Configuring,
            StartedAtUtc = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Handles only the first move out of Configuring; going back to Running after Pause uses
    /// Resume, which leaves OpsClockStartTimeUtc untouched.
    /// </summary>
    public void Start()
    {
        if (Status != OpsSessionStatus.Configuring)
            throw new InvalidOperationException("Only configuring sessions can be started.");

        Status = OpsSessionStatus.Running;
        OpsClockStartTimeUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SnapshotRuleset(string serializedRuleset)
    {
        if (string.IsNullOrWhiteSpace(serializedRuleset))
            throw new ArgumentException("Serialized ruleset is required", nameof(serializedRuleset));

        // The snapshot is write-once: a second call throws whatever the status, so the first
        // ruleset stored stays fixed for the rest of the session.
        if (SnapshotRulesetJson is not null)
            throw new InvalidOperationException("Session ruleset has already been snapshotted; mid-session updates are forbidden by Charter §9.3");

        SnapshotRulesetJson = serializedRuleset;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Pause()
    {
        if (Status != OpsSessionStatus.Running)
            throw new InvalidOperationException("Only running sessions can be paused.");

        Status = OpsSessionStatus.Paused;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Resume()
    {
        if (Status != OpsSessionStatus.Paused)
            throw new InvalidOperationException("Only paused sessions can be resumed.");

        Status = OpsSessionStatus.Running;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Allowed from any status other than Completed, so a session can be closed without ever
    /// starting; only a repeat call throws.
    /// </summary>
    public void Complete()
    {
        if (Status == OpsSessionStatus.Completed)
            throw new InvalidOperationException("Session is already completed.");

        Status = OpsSessionStatus.Completed;
        CompletedAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites all five settings at once with no status check, so any option left out must be
    /// passed again or it becomes null.
    /// </summary>
    public void SetSafetyConfiguration(
        SafetyFidelityLevel? fidelityLevel,
        bool? autoEStop,
        bool? dispatcherAlert,
        bool? logAndScore,
        ThrottleMode? throttleMode)
    {
        SafetyFidelityLevel = fidelityLevel;
        ViolationAutoEStop = autoEStop;
        ViolationDispatcherAlert = dispatcherAlert;
        ViolationLogAndScore = logAndScore;
        ThrottleMode = throttleMode;
        UpdatedAt = DateTime.UtcNow;
    }
}
