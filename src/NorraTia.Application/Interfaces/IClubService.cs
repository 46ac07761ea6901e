/*
 * Declares the club contract layered on Organization entities: club lifecycle, discovery,
 * membership and member moderation, a post feed with comments and likes, events with RSVP and
 * check-in, and statistics. Lookups come in three shapes: some return Result<T> wrappers, the slug
 * lookup returns a nullable Organization, and the post and event getters return the entity
 * directly. Member management and post moderation methods take the acting user's id alongside the
 * target id. Every method returns a Task, and none takes a CancellationToken.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing clubs/groups (Organizations with ClubMetadata).
/// extends IOrganizationService with club-specific features like:
/// - Public browsing with search and filtering
/// - Social feed (posts, comments, likes)
/// - Event management with RSVP
/// - Club statistics and engagement metrics
/// </summary>
public interface IClubService
{
    // ===== Club Management =====

    Task<Organization> CreateClubAsync(string name, string? slug, Guid creatorId, ClubCategory category, string? description = null, ClubPrivacy privacy = ClubPrivacy.Public);

    /// <summary>
    /// Wraps the club in Result&lt;Organization&gt;; GetClubByIdAsync below declares the same
    /// parameter and return type.
    /// </summary>
    Task<Result<Organization>> GetClubAsync(Guid organizationId);

    /// <summary>
    /// Slug lookup signals absence with a null Organization rather than a Result.
    /// </summary>
    Task<Organization?> GetClubBySlugAsync(string slug);

    /// <summary>
    /// Takes the club id and a whole Organization instance, and returns an Organization.
    /// </summary>
    Task<Organization> UpdateClubAsync(Guid organizationId, Organization club);

    /// <summary>
    /// Deletion and deactivation both take the requesting user's id as well as the club id.
    /// </summary>
    Task DeleteClubAsync(Guid organizationId, Guid userId);

    Task DeactivateClubAsync(Guid organizationId, Guid userId);

    // ===== Club Discovery =====

    Task<IEnumerable<Organization>> SearchClubsAsync(string query, int limit = 20);

    Task<IEnumerable<Organization>> GetFeaturedClubsAsync(int limit = 10);

    Task<IEnumerable<Organization>> GetUserClubsAsync(Guid userId);

    Task<IEnumerable<Organization>> GetClubsByCategoryAsync(ClubCategory category, int limit = 20);

    // ===== Membership =====

    Task<Result<OrganizationMembership>> JoinAsync(Guid organizationId, Guid userId);

    /// <summary>
    /// Leaving yields Result&lt;bool&gt; rather than a membership record.
    /// </summary>
    Task<Result<bool>> LeaveAsync(Guid organizationId, Guid userId);

    Task<Result<OrganizationMembership>> GetMembershipAsync(Guid organizationId, Guid userId);

    /// <summary>
    /// The status filter defaults to null; pending members also have their own call in
    /// GetPendingMembersAsync.
    /// </summary>
    Task<IEnumerable<OrganizationMembership>> GetMembersAsync(Guid organizationId, MemberStatus? status = null);

    Task<IEnumerable<OrganizationMembership>> GetPendingMembersAsync(Guid organizationId);

    // ===== Membership Management (Club-Specific) =====

    Task ApproveMemberAsync(Guid organizationId, Guid memberId, Guid approvedById);

    Task RejectMemberAsync(Guid organizationId, Guid memberId, Guid rejectedById);

    Task SuspendMemberAsync(Guid organizationId, Guid memberId, Guid suspendedById);

    Task ReactivateMemberAsync(Guid organizationId, Guid memberId, Guid reactivatedById);

    /// <summary>
    /// Removal is the only member action here that accepts an optional reason.
    /// </summary>
    Task RemoveMemberAsync(Guid organizationId, Guid memberId, Guid removedById, string? reason = null);

    /// <summary>
    /// Promotion takes the target OrganizationRole along with the promoter's id.
    /// </summary>
    Task PromoteMemberAsync(Guid organizationId, Guid memberId, OrganizationRole newRole, Guid promotedById);

    Task UpdateMemberActivityAsync(Guid organizationId, Guid userId);

    // ===== Posts/Feed =====

    Task<ClubPost> CreatePostAsync(Guid organizationId, Guid authorId, string title, string content, ClubPostType type = ClubPostType.General);

    Task<ClubPost> GetPostAsync(Guid postId);

    /// <summary>
    /// Paging defaults to page 1 with 20 posts per page.
    /// </summary>
    Task<IEnumerable<ClubPost>> GetClubPostsAsync(Guid organizationId, int page = 1, int pageSize = 20);

    Task<ClubPost> EditPostAsync(Guid postId, Guid userId, string? newTitle, string? newContent);

    Task DeletePostAsync(Guid postId, Guid userId);

    Task PinPostAsync(Guid postId, Guid userId);

    Task UnpinPostAsync(Guid postId, Guid userId);

    Task LockPostAsync(Guid postId, Guid userId);

    Task UnlockPostAsync(Guid postId, Guid userId);

    /// <summary>
    /// The viewer id is nullable, so a view can be recorded without a user.
    /// </summary>
    Task RecordPostViewAsync(Guid postId, Guid? viewerUserId = null);

    // ===== Comments =====

    Task<ClubPostComment> AddPostCommentAsync(Guid postId, Guid userId, string content, Guid? parentCommentId = null);

    Task<ClubPostComment> EditPostCommentAsync(Guid commentId, Guid userId, string newContent);

    Task DeletePostCommentAsync(Guid commentId, Guid userId);

    Task<IEnumerable<ClubPostComment>> GetPostCommentsAsync(Guid postId);

    // ===== Likes =====

    Task<ClubPostLike> LikePostAsync(Guid postId, Guid userId);

    /// <summary>
    /// Unlike returns nothing, whereas LikePostAsync returns a ClubPostLike.
    /// </summary>
    Task UnlikePostAsync(Guid postId, Guid userId);

    Task<bool> HasLikedPostAsync(Guid postId, Guid userId);

    Task<IEnumerable<ClubPostLike>> GetPostLikesAsync(Guid postId);

    // ===== Events =====

    Task<ClubEvent> CreateEventAsync(Guid organizationId, Guid organizerId, string title, string description, DateTime startDateTime, EventType eventType = EventType.Meetup);

    Task<ClubEvent> GetEventAsync(Guid eventId);

    /// <summary>
    /// upcomingOnly defaults to true; callers pass false to lift that filter.
    /// </summary>
    Task<IEnumerable<ClubEvent>> GetClubEventsAsync(Guid organizationId, bool upcomingOnly = true);

    Task<ClubEvent> UpdateEventAsync(Guid eventId, ClubEvent clubEvent);

    /// <summary>
    /// Event cancellation requires a reason, unlike CancelRsvpAsync.
    /// </summary>
    Task CancelEventAsync(Guid eventId, Guid userId, string reason);

    Task<ClubEventAttendee> RsvpToEventAsync(Guid eventId, Guid userId, int guestCount = 1);

    Task CancelRsvpAsync(Guid eventId, Guid userId);

    Task<IEnumerable<ClubEventAttendee>> GetEventAttendeesAsync(Guid eventId);

    Task CheckInAttendeeAsync(Guid eventId, Guid userId);

    // ===== Statistics =====

    Task<Dictionary<string, object>> GetClubStatisticsAsync(Guid organizationId);

    /// <summary>
    /// Returns no value, while GetClubStatisticsAsync returns statistics as a string-keyed
    /// dictionary of untyped values.
    /// </summary>
    Task UpdateClubCountsAsync(Guid organizationId);

    /// <summary>
    /// Get club by ID with validation result.
    /// Fixes stale reference when main method renamed to GetClubAsync.
    /// </summary>
    Task<Result<Organization>> GetClubByIdAsync(Guid organizationId);

    /// <summary>
    /// Get user membership with validation result.
    /// Fixes stale reference when main method renamed to GetMembershipAsync.
    /// </summary>
    Task<Result<OrganizationMembership>> GetUserMembershipAsync(Guid organizationId, Guid userId);
}
