/*
 * Returns the Lines a user belongs to, each tagged with the user's role in it, ordered by member
 * count with the largest first. Memberships are read first as LineId and Role pairs. The
 * non-deleted Lines with those ids are then loaded with their owners. Each Line is joined back to
 * its membership in memory. Exceptions become a failed result carrying the message.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Query to get all Lines a user is a member of
/// </summary>
public class GetUserLinesQuery
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of getting user Lines
/// </summary>
public class GetUserLinesResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<LineDto> Lines { get; set; } = new();
}

/// <summary>
/// Handler for GetUserLinesQuery
/// </summary>
public class GetUserLinesQueryHandler
{
    private readonly IApplicationDbContext _context;

    public GetUserLinesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetUserLinesResult> HandleAsync(
        GetUserLinesQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get memberships
            var memberships = await _context.LineMemberships
                .Where(m => m.UserId == query.UserId && m.DeletedAt == null)
                .Select(m => new { m.LineId, m.Role })
                .ToListAsync(cancellationToken);

            // With no memberships this list is empty, so the Lines query returns nothing and the
            // result is an empty list with Success true.
            var lineIds = memberships.Select(m => m.LineId).ToList();

            // Get Lines
            var Lines = await _context.Lines
                .Where(l => lineIds.Contains(l.Id) && l.DeletedAt == null)
                .Include(l => l.Owner)
                .OrderByDescending(l => l.MemberCount)
                .ToListAsync(cancellationToken);

            // Map to DTOs
            var lineDtos = Lines.Select(l =>
            {
                // Every loaded Line came from lineIds, so a match always exists here; if several
                // non-deleted memberships share a LineId, the first one in the list supplies the
                // role.
                var membership = memberships.First(m => m.LineId == l.Id);
                // Some fields are renamed or inverted: IsPublic is the negation of IsPrivate, and
                // AllowWires and AllowPlatformTalk come from AllowWirePosts and AllowDiscussions.
                // IsMember is always true because only the user's own Lines reach this point.
                return new LineDto
                {
                    Id = l.Id,
                    Name = l.Name,
                    Description = l.Description,
                    CoverImageUrl = l.CoverImageUrl,
                    IconUrl = l.IconUrl,
                    LineType = l.LineType,
                    IsPublic = !l.IsPrivate,
                    RequiresApproval = l.RequiresApproval,
                    AllowWires = l.AllowWirePosts,
                    AllowPlatformTalk = l.AllowDiscussions,
                    CreatedByUserId = l.OwnerId,
                    CreatedByUserName = l.Owner?.UserName ?? "Unknown",
                    MemberCount = l.MemberCount,
                    WireCount = l.WireCount,
                    IsMember = true,
                    MemberRole = membership.Role,
                    CreatedAt = l.CreatedAt,
                    PublicId = l.PublicId
                };
            }).ToList();

            return new GetUserLinesResult
            {
                Success = true,
                Lines = lineDtos
            };
        }
        catch (Exception ex)
        {
            // A failure in either query or in the mapping is reported here with the exception
            // message, not thrown.
            return new GetUserLinesResult
            {
                Success = false,
                ErrorMessage = $"Failed to get user Lines: {ex.Message}"
            };
        }
    }
}
