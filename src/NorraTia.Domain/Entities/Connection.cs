/*
 * Represents a one-way follow from one user to another within an organization, with optional
 * profile ids and per-connection notification, mute and mutual flags. Create rejects a self-follow
 * and fills in the ids and timestamps.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class Connection : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid FollowerUserId { get; set; }
	public virtual ApplicationUser FollowerUser { get; set; } = null!;
	public Guid? FollowerProfileId { get; set; }
	public virtual UserProfile? FollowerProfile { get; set; }
	public Guid FollowedUserId { get; set; }
	public virtual ApplicationUser FollowedUser { get; set; } = null!;
	public Guid? FollowedProfileId { get; set; }
	public virtual UserProfile? FollowedProfile { get; set; }
	public bool NotificationsEnabled { get; set; } = true;
	public DateTime ConnectedAt { get; set; } = DateTime.UtcNow;
	public bool IsMuted { get; set; } = false;
	public bool IsMutual { get; set; } = false;

	/// <summary>
	/// Only the two user ids are compared; an empty Guid for just one user, or two identical
	/// profile ids, passes.
	/// </summary>
	public static Connection Create(
		Guid followerUserId,
		Guid followedUserId,
		Guid organizationId,
		Guid? followerProfileId = null,
		Guid? followedProfileId = null)
	{
		if (followerUserId == followedUserId)
			throw new InvalidOperationException("Cannot connect with yourself");

		// PublicId keeps the first 8 of the 32 hex digits that a fresh Guid gives in "N" format.
		// IsMutual starts false, and nothing in this class sets it to true.
		return new Connection
		{
			Id = Guid.NewGuid(),
			FollowerUserId = followerUserId,
			FollowedUserId = followedUserId,
			OrganizationId = organizationId,
			FollowerProfileId = followerProfileId,
			FollowedProfileId = followedProfileId,
			ConnectedAt = DateTime.UtcNow,
			PublicId = Guid.NewGuid().ToString("N")[..8],
			CreatedAt = DateTime.UtcNow,
			NotificationsEnabled = true,
			IsMuted = false,
			IsMutual = false
		};
	}
}
