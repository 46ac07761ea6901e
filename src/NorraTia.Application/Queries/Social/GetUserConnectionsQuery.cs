/*
 * Lists one side of a user's follow relationships within an organization, newest first, with user
 * names and avatar URLs. The handler filters Connections by Direction and drops soft-deleted rows.
 * Outbound selects rows where the user is the follower, and any other value selects rows where the
 * user is followed. Both user navigations are loaded. A second query fetches the non-deleted
 * profiles of every user on either side, and the mapping looks avatars up in a dictionary keyed by
 * user id. Errors come back as a failed result instead of being thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Query to get user's connections
/// </summary>
public class GetUserConnectionsQuery
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Only Outbound is tested for; every other value is treated as the followers case.
    /// </summary>
    public ConnectionDirection Direction { get; set; }
}

/// <summary>
/// Result of getting user connections
/// </summary>
public class GetUserConnectionsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ConnectionDto> Connections { get; set; } = new();
}

/// <summary>
/// Handler for GetUserConnectionsQuery
/// </summary>
public class GetUserConnectionsQueryHandler
{
    private readonly IApplicationDbContext _context;

    public GetUserConnectionsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetUserConnectionsResult> HandleAsync(
        GetUserConnectionsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Build base query
            var connectionsQuery = _context.Connections.AsQueryable();

            if (query.Direction == ConnectionDirection.Outbound)
            {
                // Users this user has coupled to
                connectionsQuery = connectionsQuery.Where(c =>
                    c.FollowerUserId == query.UserId &&
                    c.OrganizationId == query.OrganizationId &&
                    c.DeletedAt == null);
            }
            else
            {
                // Followers (users who have coupled to this user)
                connectionsQuery = connectionsQuery.Where(c =>
                    c.FollowedUserId == query.UserId &&
                    c.OrganizationId == query.OrganizationId &&
                    c.DeletedAt == null);
            }

            // Including both users lets names be read without further queries; descending
            // ConnectedAt puts the most recent connection first.
            var connections = await connectionsQuery
                .Include(c => c.FollowerUser)
                .Include(c => c.FollowedUser)
                .OrderByDescending(c => c.ConnectedAt)
                .ToListAsync(cancellationToken);

            // Ids from both sides are gathered because avatars are shown for follower and followed
            // alike; three outbound rows to different users give the queried user plus three
            // others, four ids.
            var userIds = connections.Select(c => c.FollowerUserId)
                .Union(connections.Select(c => c.FollowedUserId))
                .Distinct()
                .ToList();

            // With no connections the id list is empty, so no profiles load and the mapped list
            // below is empty with Success still true.
            var userProfiles = await _context.UserProfiles
                .Where(up => userIds.Contains(up.UserId) && up.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // ToDictionary throws on a repeated UserId, which would surface as a failed result; in
            // the mapping a missing user gives "Unknown" and a missing or deleted profile gives a
            // null avatar.
            var userProfilesDict = userProfiles.ToDictionary(up => up.UserId);

            // Map to DTOs
            var connectionDtos = connections.Select(c => new ConnectionDto
            {
                Id = c.Id,
                FollowerUserId = c.FollowerUserId,
                FollowerUserName = c.FollowerUser?.UserName ?? "Unknown",
                FollowerAvatarUrl = userProfilesDict.TryGetValue(c.FollowerUserId, out var followerProfile) ? followerProfile.AvatarUrl : null,
                FollowedUserId = c.FollowedUserId,
                FollowedUserName = c.FollowedUser?.UserName ?? "Unknown",
                FollowedAvatarUrl = userProfilesDict.TryGetValue(c.FollowedUserId, out var followedProfile) ? followedProfile.AvatarUrl : null,
                NotificationsEnabled = c.NotificationsEnabled,
                IsMuted = c.IsMuted,
                IsMutual = c.IsMutual,
                ConnectedAt = c.ConnectedAt,
                PublicId = c.PublicId
            }).ToList();

            // Return result
            return new GetUserConnectionsResult
            {
                Success = true,
                Connections = connectionDtos
            };
        }
        catch (Exception ex)
        {
            // Any failure in either query or the mapping ends here, and the message carries the
            // exception text after a fixed prefix.
            return new GetUserConnectionsResult
            {
                Success = false,
                ErrorMessage = $"Failed to get user connections: {ex.Message}"
            };
        }
    }
}
