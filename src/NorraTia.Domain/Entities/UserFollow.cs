/*
 * Models one directed follow edge from a follower to a followed user inside an organization, with
 * links to each side's account and optional profile. Create builds a new edge and refuses a
 * self-follow, and MarkAsMutual later flags the edge as mutual; this class does not check whether
 * a reverse follow actually exists.
 */
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a follow relationship between users using auto-increment IDs
/// Provides unidirectional follow relationships with optional mutual flagging
/// </summary>
public class UserFollow : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid FollowerUserId { get; set; }
    public virtual Identity.ApplicationUser FollowerUser { get; set; } = null!;
    public virtual UserProfile? FollowerProfile { get; set; }

    public Guid FollowedUserId { get; set; }
    public virtual Identity.ApplicationUser FollowedUser { get; set; } = null!;
    public virtual UserProfile? FollowedProfile { get; set; }

    // Follow metadata
    public DateTime FollowedAt { get; set; }
    public bool NotificationsEnabled { get; set; } = true;
    public bool IsMutual { get; set; } = false;

    public static UserFollow Create(Guid followerUserId, Guid followedUserId, Guid organizationId)
    {
        // Compares only the two IDs, so any pair of distinct values, including an empty Guid on
        // one side, passes this check.
        if (followerUserId == followedUserId)
        {
            throw new InvalidOperationException("A user cannot follow themselves");
        }

        return new UserFollow
        {
            FollowerUserId = followerUserId,
            FollowedUserId = followedUserId,
            OrganizationId = organizationId,
            FollowedAt = DateTime.UtcNow,
            NotificationsEnabled = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sets the flag on this edge only and leaves any reverse edge unchanged; nothing in this class
    /// sets the flag back to false.
    /// </summary>
    public void MarkAsMutual()
    {
        IsMutual = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
