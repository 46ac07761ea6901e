/*
 * Looks up a non-deleted Line by slug and builds a LineDetailDto from it. It can also attach a
 * moderator list and flags for the calling user's membership. The line is loaded with its Owner
 * and its fields are copied. If IncludeModerators is set, moderator users are read from Users and
 * the owner is put first in the list. If CurrentUserId is present, a non-deleted membership row
 * sets the member, owner, moderator and posting flags. Any exception is logged and returned as
 * null, the same value as a slug that matches no line.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Lines;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Lines;

/// <summary>
/// Handler for getting a single Line by slug
/// </summary>
public class GetLineBySlugQueryHandler : IQueryHandler<GetLineBySlugQuery, LineDetailDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetLineBySlugQueryHandler> _logger;

    public GetLineBySlugQueryHandler(
        IApplicationDbContext context,
        ILogger<GetLineBySlugQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<LineDetailDto?> HandleAsync(GetLineBySlugQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Owner is included because the DTO reads Owner.UserName and Owner.ProfileImageUrl.
            // Soft-deleted lines are filtered out before the slug match, so a deleted line with
            // the same slug is never returned.
            var line = await _context.Lines
                .Include(l => l.Owner)
                .Where(l => l.DeletedAt == null)
                .FirstOrDefaultAsync(l => l.Slug == query.Slug, cancellationToken);

            if (line == null)
            {
                return null;
            }

            // OwnerName becomes "Unknown" when the owner's UserName is null. The moderator list
            // below reuses this value, so both show the same name.
            var dto = new LineDetailDto
            {
                Id = line.Id,
                PublicId = line.PublicId,
                Name = line.Name,
                Slug = line.Slug,
                Description = line.Description,
                Rules = line.Rules,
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

            // Load moderators if requested
            if (query.IncludeModerators)
            {
                // The owner entry is added after this block whatever the ID list holds. The owner
                // therefore always comes first, even when there are no moderators.
                var moderatorIds = line.GetModeratorIds();
                if (moderatorIds.Any())
                {
                    // EF Core translates the Contains on the ID collection into an IN filter. Each
                    // user found gets Role "Moderator". IDs with no matching user are dropped
                    // without notice. With no OrderBy, the database decides the order of the
                    // moderators.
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

                // Add owner to moderators list with special role
                dto.Moderators.Insert(0, new LineModeratorDto
                {
                    UserId = line.OwnerId,
                    UserName = dto.OwnerName,
                    ProfileImageUrl = dto.OwnerProfileImageUrl,
                    Role = "Owner"
                });
            }

            // Check if current user is a member
            if (query.CurrentUserId.HasValue)
            {
                // Only non-deleted memberships of this line for the current user count. If there
                // are several, FirstOrDefault takes one without a set order.
                var membership = await _context.LineMemberships
                    .Where(lm => lm.DeletedAt == null)
                    .FirstOrDefaultAsync(
                        lm => lm.LineId == line.Id && lm.UserId == query.CurrentUserId.Value,
                        cancellationToken);

                if (membership != null)
                {
                    dto.IsMember = true;
                    // Owner counts as a moderator too. Role "Owner" gives IsOwner and IsModerator
                    // both true, "Moderator" gives only IsModerator, and any other role gives
                    // neither.
                    dto.IsOwner = membership.Role == "Owner";
                    dto.IsModerator = membership.Role == "Moderator" || membership.Role == "Owner";
                    dto.MembershipRole = membership.Role;
                    dto.MembershipStatus = membership.Status;
                    // Posting needs both the member's CanPost and the line-level AllowWirePosts. A
                    // member with CanPost true on a line with AllowWirePosts false gets CanPost
                    // false.
                    dto.CanPost = membership.CanPost && line.AllowWirePosts;
                }
                else
                {
                    dto.IsMember = false;
                    // Without a membership row, ownership still comes from line.OwnerId. An owner
                    // with no row gets IsOwner true while IsMember, IsModerator and CanPost stay
                    // false.
                    dto.IsOwner = line.OwnerId == query.CurrentUserId.Value;
                    dto.IsModerator = false;
                    dto.CanPost = false;
                }
            }

            return dto;
        }
        catch (Exception ex)
        {
            // The catch takes every exception, cancellation included, logs it with the slug and
            // returns null.
            _logger.LogError(ex, "Error getting Line by slug. Slug: {Slug}", query.Slug);
            return null;
        }
    }
}
