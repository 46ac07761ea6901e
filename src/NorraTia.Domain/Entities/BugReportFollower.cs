using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks administrators or users following a specific bug report, ensuring they receive notifications
/// regarding status changes, developer updates, and resolution.
/// </summary>
public class BugReportFollower : BaseEntity, ITenantEntity
{
    public Guid BugReportId { get; private set; }
    public Guid UserId { get; private set; }
    
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Indicates whether the follower should receive email notifications when the status changes.
    /// </summary>
    public bool NotifyOnStatusChange { get; private set; } = true;

    /// <summary>
    /// Indicates whether the follower should receive notifications for public developer comments.
    /// </summary>
    public bool NotifyOnComments { get; private set; } = false;

    // Navigation Properties
    public virtual BugReport BugReport { get; private set; } = null!;
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// The private constructor leaves the entity mapper as the only other way to build one; code
    /// should go through Create.
    /// </summary>
    private BugReportFollower() { }

    /// <summary>
    /// Nothing here checks for an existing follower with the same report and user, so duplicates
    /// are up to the caller or the store.
    /// </summary>
    public static BugReportFollower Create(
        Guid bugReportId,
        Guid userId,
        Guid organizationId,
        bool notifyOnStatusChange = true,
        bool notifyOnComments = false)
    {
        // Defaults match the property initialisers: status-change notices on, comment notices off.
        return new BugReportFollower
        {
            BugReportId = bugReportId,
            UserId = userId,
            OrganizationId = organizationId,
            NotifyOnStatusChange = notifyOnStatusChange,
            NotifyOnComments = notifyOnComments,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Configures or updates notification preferences for this follower.
    /// </summary>
    /// <param name="statusChange">Receive emails when the report status changes.</param>
    /// <param name="comments">Receive emails when the developer posts a public comment.</param>
    public void UpdateNotificationPreferences(bool statusChange, bool comments)
    {
        NotifyOnStatusChange = statusChange;
        NotifyOnComments = comments;
        // Both flags are always overwritten together, so a caller changing one must pass the
        // current value of the other.
        UpdatedAt = DateTime.UtcNow;
    }
}
