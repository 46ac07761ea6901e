/*
 * Loads one non-deleted line with its owner and copies its fields into a detail DTO. It then
 * enriches the DTO in stages: moderator users, the viewer's own membership flags, and recent
 * active members. The order matters because the pending-member count at the end depends on
 * IsModerator, which only the membership step sets. Unlike the list query, inactive or private
 * lines are still returned here. Both a missing line and any exception yield null, and the
 * exception is logged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Lines;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Lines;

public class GetLineByIdQueryHandler : IQueryHandler<GetLineByIdQuery, LineDetailDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetLineByIdQueryHandler> _logger;

    public GetLineByIdQueryHandler(
        IApplicationDbContext context,
        ILogger<GetLineByIdQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<LineDetailDto?> HandleAsync(
        GetLineByIdQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get Line with owner
            var line = await _context.Lines
                .Include(l => l.Owner)
                .Where(l => l.DeletedAt == null && l.Id == query.LineId)
                .FirstOrDefaultAsync(cancellationToken);

            // Null means no undeleted line has this ID, and callers cannot tell it apart from the
            // null returned on error.
            if (line == null)
            {
                return null;
            }

            // OwnerName falls back to "Unknown" when the owner has no user name, and it is reused
            // below for the owner's moderator entry.
            var dto = new LineDetailDto
            {
                Id = line.Id,
                PublicId = line.PublicId,
                Name = line.Name,
                Slug = line.Slug,
                Description = line.Description,
                CoverImageUrl = line.CoverImageUrl,
                IconUrl = line.IconUrl,
                ThemeColor = line.ThemeColor,
                LineType = line.LineType,
                Category = line.Category,
                Region = line.Region,
                Era = line.Era,
                OwnerId = line.OwnerId,
                OwnerName = line.Owner.UserName ?? "Unknown",
                OwnerProfileImageUrl = line.Owner.ProfileImageUrl,
                IsPrivate = line.IsPrivate,
                RequiresApproval = line.RequiresApproval,
                AllowGuestViewing = line.AllowGuestViewing,
                AllowWirePosts = line.AllowWirePosts,
                AllowPhotoPosts = line.AllowPhotoPosts,
                AllowDiscussions = line.AllowDiscussions,
                MemberCount = line.MemberCount,
                WireCount = line.WireCount,
                ActiveMemberCount = line.ActiveMemberCount,
                IsActive = line.IsActive,
                IsFeatured = line.IsFeatured,
                IsVerified = line.IsVerified,
                CreatedAt = line.CreatedAt,
                UpdatedAt = line.UpdatedAt
            };

            // Get Moderators
            if (query.IncludeModerators)
            {
                // Moderator IDs come from the line's GetModeratorIds, not from membership rows.
                // Each ID matching a user becomes an entry with role Moderator, and IDs with no
                // user produce no entry. The owner is then inserted at position 0 with role Owner
                // even when there are no moderators, so the list is never empty when moderators
                // are requested.
                var moderatorIds = line.GetModeratorIds();
                if (moderatorIds.Any())
                {
                    dto.Moderators = await _context.Users
                        .Where(u => moderatorIds.Contains(u.Id))
                        .Select(u => new LineModeratorDto
                        {
                            UserId = u.Id,
                            UserName = u.UserName ?? "Unknown",
                            ProfileImageUrl = u.ProfileImageUrl,
                            Role = "Moderator"
                        })
                        .ToListAsync(cancellationToken);
                }

                // Add owner as moderator
                dto.Moderators.Insert(0, new LineModeratorDto
                {
                    UserId = line.OwnerId,
                    UserName = dto.OwnerName,
                    ProfileImageUrl = dto.OwnerProfileImageUrl,
                    Role = "Owner"
                });
            }

            // Get current user's membership
            if (query.CurrentUserId.HasValue)
            {
                // Finds the viewer's membership in any status, not only Active, so a pending
                // member is still reported as a member, with the status in MembershipStatus.
                var userMembership = await _context.LineMemberships
                    .Where(lm => lm.DeletedAt == null && 
                                lm.LineId == query.LineId && 
                                lm.UserId == query.CurrentUserId.Value)
                    .FirstOrDefaultAsync(cancellationToken);

                if (userMembership != null)
                {
                    dto.IsMember = true;
                    dto.IsOwner = userMembership.Role == "Owner";
                    // Owners count as moderators too.
                    dto.IsModerator = userMembership.Role == "Moderator" || userMembership.Role == "Owner";
                    dto.MembershipRole = userMembership.Role;
                    dto.MembershipStatus = userMembership.Status;
                }
                else
                {
                    dto.IsMember = false;
                    // Without a membership row the owner is still recognised through OwnerId, but
                    // IsModerator stays false, which also skips the pending count below.
                    dto.IsOwner = line.OwnerId == query.CurrentUserId.Value;
                    dto.IsModerator = false;
                }
            }

            // Get recent members
            if (query.IncludeRecentMembers)
            {
                // Newest joiners come first, up to RecentMembersLimit active memberships. LineName
                // is taken from the line already loaded rather than from a join.
                var recentMembers = await _context.LineMemberships
                    .Include(lm => lm.User)
                    .Where(lm => lm.DeletedAt == null && 
                                lm.LineId == query.LineId && 
                                lm.Status == "Active")
                    .OrderByDescending(lm => lm.JoinedAt)
                    .Take(query.RecentMembersLimit)
                    .Select(lm => new LineMembershipDto
                    {
                        Id = lm.Id,
                        LineId = lm.LineId,
                        LineName = line.Name,
                        UserId = lm.UserId,
                        UserName = lm.User.UserName ?? "Unknown",
                        UserProfileImageUrl = lm.User.ProfileImageUrl,
                        Role = lm.Role,
                        Status = lm.Status,
                        CanPost = lm.CanPost,
                        CanModerate = lm.CanModerate,
                        CanInvite = lm.CanInvite,
                        LastActiveAt = lm.LastActiveAt,
                        PostCount = lm.PostCount,
                        ReactionCount = lm.ReactionCount,
                        NotificationPreference = lm.NotificationPreference,
                        MutedUntil = lm.MutedUntil,
                        JoinedAt = lm.JoinedAt,
                        InvitedBy = lm.InvitedBy
                    })
                    .ToListAsync(cancellationToken);

                dto.RecentMembers = recentMembers;

                // Get pending members count for moderators
                if (dto.IsModerator)
                {
                    // Computed only when recent members were requested and the viewer holds a
                    // Moderator or Owner membership; otherwise PendingMemberCount is left unset.
                    var pendingCount = await _context.LineMemberships
                        .Where(lm => lm.DeletedAt == null && 
                                    lm.LineId == query.LineId && 
                                    lm.Status == "Pending")
                        .CountAsync(cancellationToken);

                    dto.PendingMemberCount = pendingCount;
                }
            }

            return dto;
        }
        catch (Exception ex)
        {
            // Errors are logged with the line ID and reported as null, the same as not found.
            _logger.LogError(ex, "Error getting Line by ID. LineId: {LineId}", query.LineId);
            return null;
        }
    }
}
