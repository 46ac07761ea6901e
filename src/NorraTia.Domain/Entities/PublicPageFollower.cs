/*
 * Records that a signed-in user, or a guest identified by email, follows a public railroad page.
 * Both factories create an active follower with notifications turned on and stamp FollowedAt.
 * Unfollow deactivates the record instead of removing it, and RecordVisit stamps the latest visit.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class PublicPageFollower : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    public Guid? UserId { get; set; }
    public virtual ApplicationUser? User { get; set; }

    // For guest followers (not logged in)
    public string? Email { get; set; }
    public string? Name { get; set; }

    public string? NotificationPreferences { get; set; }

    public bool ReceiveNotifications { get; set; } = true;
    public bool IsActive { get; set; } = true;

    public DateTime FollowedAt { get; set; }
    public DateTime? LastVisitedAt { get; set; }

    /// <summary>
    /// Sets UserId and leaves Email and Name null; the email factory below does the reverse.
    /// </summary>
    public static PublicPageFollower CreateForUser(Guid publicRailroadPageId, Guid userId)
    {
        return new PublicPageFollower
        {
            PublicRailroadPageId = publicRailroadPageId,
            UserId = userId,
            FollowedAt = DateTime.UtcNow,
            IsActive = true,
            ReceiveNotifications = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    public static PublicPageFollower CreateForEmail(
        Guid publicRailroadPageId,
        string email,
        string? name = null)
    {
        return new PublicPageFollower
        {
            PublicRailroadPageId = publicRailroadPageId,
            Email = email,
            Name = name,
            FollowedAt = DateTime.UtcNow,
            IsActive = true,
            ReceiveNotifications = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Only IsActive and UpdatedAt change. ReceiveNotifications, FollowedAt and LastVisitedAt keep
    /// their values.
    /// </summary>
    public void Unfollow()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordVisit()
    {
        LastVisitedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
