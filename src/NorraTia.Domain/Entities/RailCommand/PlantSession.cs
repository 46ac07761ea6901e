/*
 * Tracks one session on a layout for an organization as it moves between Active, Suspended and
 * Completed, stamping a UTC time at each change. Create starts it Active. Suspend and Resume
 * switch between Active and Suspended: Suspend stores a state snapshot and Resume discards it.
 * Complete ends the session from either other state and cannot be repeated.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class PlantSession : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public PlantSessionStatus Status { get; private set; }
    public string? StateSnapshotJson { get; private set; }
    public DateTime StartedAtUtc { get; private set; }
    public DateTime? SuspendedAtUtc { get; private set; }
    public DateTime? CompletedAtUtc { get; private set; }

    /// <summary>
    /// Private, so outside code can only build a session through Create, which rejects empty IDs.
    /// </summary>
    private PlantSession() { }

    public static PlantSession Create(Guid organizationId, Guid layoutId)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));

        return new PlantSession
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Status = PlantSessionStatus.Active,
            StartedAtUtc = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Needs a non-blank snapshot; on a Suspended or Completed session it throws before changing
    /// anything.
    /// </summary>
    public void Suspend(string stateSnapshotJson)
    {
        if (Status != PlantSessionStatus.Active)
            throw new InvalidOperationException("Only active sessions can be suspended.");
        if (string.IsNullOrWhiteSpace(stateSnapshotJson))
            throw new ArgumentException("State snapshot is required when suspending", nameof(stateSnapshotJson));

        Status = PlantSessionStatus.Suspended;
        StateSnapshotJson = stateSnapshotJson;
        SuspendedAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Resume()
    {
        if (Status != PlantSessionStatus.Suspended)
            throw new InvalidOperationException("Only suspended sessions can be resumed.");

        Status = PlantSessionStatus.Active;
        // Clearing both keeps the rule that a snapshot and suspension time exist only while
        // Suspended.
        StateSnapshotJson = null;
        SuspendedAtUtc = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Accepts Active or Suspended; completing a suspended session leaves its snapshot and
    /// SuspendedAtUtc as they were.
    /// </summary>
    public void Complete()
    {
        if (Status == PlantSessionStatus.Completed)
            throw new InvalidOperationException("Session is already completed.");

        Status = PlantSessionStatus.Completed;
        CompletedAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
