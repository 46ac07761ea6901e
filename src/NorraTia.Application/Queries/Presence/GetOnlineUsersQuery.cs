/*
 * Lists an organization's members who are currently online. It loads the organization's
 * non-deleted memberships with their user names, then loads the matching non-deleted profiles to
 * supply avatars. Presence for all members is checked in one batch, and last-seen time is fetched
 * one call at a time, only for members reported online. The results are sorted by display name.
 * Any exception is logged and returned as a failed Result rather than thrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Presence;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Presence;

/// <summary>
/// Query to get list of currently online users in an organization
/// </summary>
public class GetOnlineUsersQuery : IQuery<Result<GetOnlineUsersResult>>
{
    public Guid OrganizationId { get; set; }
}

public class GetOnlineUsersQueryHandler : IQueryHandler<GetOnlineUsersQuery, Result<GetOnlineUsersResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IPresenceService _presenceService;
    private readonly ILogger<GetOnlineUsersQueryHandler> _logger;

    public GetOnlineUsersQueryHandler(
        IApplicationDbContext context,
        IPresenceService presenceService,
        ILogger<GetOnlineUsersQueryHandler> logger)
    {
        _context = context;
        _presenceService = presenceService;
        _logger = logger;
    }

    public async Task<Result<GetOnlineUsersResult>> HandleAsync(GetOnlineUsersQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get organization members
            var members = await _context.OrganizationMemberships
                .Where(om => om.OrganizationId == query.OrganizationId && om.DeletedAt == null)
                .Select(om => new
                {
                    om.UserId,
                    UserName = om.User.UserName,
                    FirstName = om.User.FirstName,
                    LastName = om.User.LastName
                })
                .ToListAsync(cancellationToken);

            // Returning early skips the profile query and the presence service when the
            // organization has no live memberships.
            if (!members.Any())
            {
                return Result<GetOnlineUsersResult>.Success(new GetOnlineUsersResult
                {
                    OnlineUsers = new List<UserPresenceDto>(),
                    TotalOnline = 0
                });
            }

            // Get user IDs
            var userIds = members.Select(u => u.UserId).Distinct().ToList();

            // Get user profiles for avatars
            var userProfiles = await _context.UserProfiles
                .Where(up => userIds.Contains(up.UserId) && up.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // ToDictionary throws if a user has two non-deleted profiles, and the catch below
            // turns that into a Failure.
            var profilesDict = userProfiles.ToDictionary(up => up.UserId);

            // Batch check presence
            var presenceDict = await _presenceService.GetUserPresenceAsync(userIds);

            // Build online users list
            var onlineUsersList = new List<UserPresenceDto>();
            foreach (var u in members)
            {
                // A user missing from the presence map counts as offline, the same as an explicit
                // false.
                var isOnline = presenceDict.TryGetValue(u.UserId, out var online) && online;

                if (isOnline)
                {
                    // With FirstName "Ana" and LastName null, the name becomes "Ana " and is
                    // trimmed to "Ana". When both names are empty, the user name is used, or
                    // "Unknown" if that is null too.
                    var displayName = string.IsNullOrEmpty(u.FirstName) && string.IsNullOrEmpty(u.LastName)
                        ? u.UserName ?? "Unknown"
                        : $"{u.FirstName} {u.LastName}".Trim();

                    // A member with no live profile gets a null avatar.
                    var avatarUrl = profilesDict.TryGetValue(u.UserId, out var profile)
                        ? profile.AvatarUrl
                        : null;

                    var presenceDto = new UserPresenceDto
                    {
                        UserId = u.UserId,
                        UserName = u.UserName ?? "Unknown",
                        DisplayName = displayName,
                        AvatarUrl = avatarUrl,
                        IsOnline = true,
                        LastSeenAt = await _presenceService.GetLastSeenAsync(u.UserId)
                    };

                    onlineUsersList.Add(presenceDto);
                }
            }
            
            // TotalOnline is the count of built entries, so it matches the length of OnlineUsers.
            var result = new GetOnlineUsersResult
            {
                OnlineUsers = onlineUsersList.OrderBy(u => u.DisplayName).ToList(),
                TotalOnline = onlineUsersList.Count
            };

            _logger.LogDebug("Retrieved {Count} online users for organization {OrganizationId}", 
                result.TotalOnline, query.OrganizationId);

            return Result<GetOnlineUsersResult>.Success(result);
        }
        catch (Exception ex)
        {
            // This catches every exception, including cancellation, and the caller sees only a
            // generic message.
            _logger.LogError(ex, "Error retrieving online users for organization {OrganizationId}", query.OrganizationId);
            return Result<GetOnlineUsersResult>.Failure("Failed to retrieve online users");
        }
    }
}
