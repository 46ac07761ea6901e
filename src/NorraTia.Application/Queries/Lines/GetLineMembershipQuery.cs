/*
 * Returns one user's non-deleted membership in a Line as a LineMembershipDto, along with the
 * line's name and the user's name and profile image. The query carries the line and user IDs. The
 * handler runs a single lookup that includes both related entities. It returns null when no row
 * matches, otherwise copies the membership fields as stored. Any exception is logged and also ends
 * in null.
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
/// Query to get membership info for a specific user in a line
/// </summary>
public class GetLineMembershipQuery : IQuery<LineMembershipDto?>
{
    public Guid LineId { get; set; }
    public Guid UserId { get; set; }
}

/// <summary>
/// Handler for getting Line membership info
/// </summary>
public class GetLineMembershipQueryHandler : IQueryHandler<GetLineMembershipQuery, LineMembershipDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetLineMembershipQueryHandler> _logger;

    public GetLineMembershipQueryHandler(
        IApplicationDbContext context,
        ILogger<GetLineMembershipQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<LineMembershipDto?> HandleAsync(GetLineMembershipQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Line and User are included because the mapping reads Line.Name, User.UserName and
            // User.ProfileImageUrl. Soft-deleted memberships are skipped. If several rows match
            // the pair, FirstOrDefault picks one without a set order.
            var membership = await _context.LineMemberships
                .Include(lm => lm.Line)
                .Include(lm => lm.User)
                .Where(lm => lm.DeletedAt == null)
                .FirstOrDefaultAsync(
                    lm => lm.LineId == query.LineId && lm.UserId == query.UserId,
                    cancellationToken);

            if (membership == null)
            {
                return null;
            }

            // Permission fields are copied as stored and are not combined with line settings.
            // CanPost here can be true on a line whose AllowWirePosts is false, unlike the slug
            // handler's CanPost. UserName falls back to "Unknown" when null.
            return new LineMembershipDto
            {
                Id = membership.Id,
                LineId = membership.LineId,
                LineName = membership.Line.Name,
                UserId = membership.UserId,
                UserName = membership.User.UserName ?? "Unknown",
                UserProfileImageUrl = membership.User.ProfileImageUrl,
                Role = membership.Role,
                Status = membership.Status,
                CanPost = membership.CanPost,
                CanModerate = membership.CanModerate,
                CanInvite = membership.CanInvite,
                LastActiveAt = membership.LastActiveAt,
                PostCount = membership.PostCount,
                ReactionCount = membership.ReactionCount,
                NotificationPreference = membership.NotificationPreference,
                MutedUntil = membership.MutedUntil,
                JoinedAt = membership.JoinedAt,
                InvitedBy = membership.InvitedBy
            };
        }
        catch (Exception ex)
        {
            // Both IDs are logged for tracing. The null returned next looks the same to callers as
            // a user with no membership.
            _logger.LogError(ex, "Error getting Line membership. LineId: {LineId}, UserId: {UserId}", 
                query.LineId, query.UserId);
            return null;
        }
    }
}
