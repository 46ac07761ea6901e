/*
 * Returns one page of the wires routed to a line within an organization, newest sent first, along
 * with a total count and a has-more flag. The handler first checks that the line exists and is not
 * soft-deleted. It then gathers wire ids from that line's non-deleted Route rows, counts and pages
 * the matching wires, batch-loads the authors' profiles for avatars and maps everything to
 * WireDto. Any exception is caught and returned as a failed result carrying its message instead of
 * being thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Social;

public class GetLineWiresQuery
{
    public Guid LineId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Skip is the paging offset and Take the page size; the defaults return the first 20 wires.
    /// </summary>
    public int Skip { get; set; } = 0;
    public int Take { get; set; } = 20;
}

/// <summary>
/// Errors are reported through Success and ErrorMessage; on failure Wires stays empty and
/// TotalCount stays zero.
/// </summary>
public class GetLineWiresResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<WireDto> Wires { get; set; } = new();
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
}

public class GetLineWiresQueryHandler
{
    private readonly IApplicationDbContext _context;

    public GetLineWiresQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetLineWiresResult> HandleAsync(GetLineWiresQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Verify Line exists
            var LineExists = await _context.Lines
                .AnyAsync(l => l.Id == query.LineId && l.DeletedAt == null, cancellationToken);

            // A missing or soft-deleted line fails here, before any route or wire query runs.
            if (!LineExists)
                return new GetLineWiresResult { Success = false, ErrorMessage = "Line not found" };

            // Get Wire IDs linked to this Line via the Route junction
            var routedWireIds = await _context.Routes
                .Where(r => r.RouteToLineId == query.LineId && r.DeletedAt == null)
                .Select(r => r.WireId)
                .ToListAsync(cancellationToken);

            // Base query for Wires routed to this Line
            var baseQuery = _context.Wires
                .Where(w => routedWireIds.Contains(w.Id)
                         && w.OrganizationId == query.OrganizationId
                         && w.DeletedAt == null);

            // Counting runs on the filtered query before Skip and Take, so TotalCount covers every
            // matching wire, not just this page.
            var totalCount = await baseQuery.CountAsync(cancellationToken);

            // Get Wires with user + photos
            var wires = await baseQuery
                .Include(w => w.User)
                .Include(w => w.Photos)
                .OrderByDescending(w => w.SentAt)
                .Skip(query.Skip)
                .Take(query.Take)
                .ToListAsync(cancellationToken);

            // Batch-load UserProfiles for avatar URLs
            var wireUserIds = wires.Select(w => w.UserId).Distinct().ToList();
            // A single query loads profiles for only this page's authors, instead of one lookup
            // per wire.
            var userProfiles = await _context.UserProfiles
                .Where(up => wireUserIds.Contains(up.UserId) && up.DeletedAt == null)
                .ToListAsync(cancellationToken);
            // Expects at most one non-deleted profile per user; ToDictionary throws on a duplicate
            // key, which ends in the failed result below.
            var userProfilesDict = userProfiles.ToDictionary(up => up.UserId);

            // The thumbnail comes from the first photo in the loaded collection, and PhotoUrls and
            // PhotoIds list every photo in that same order. Enum values are sent as their names
            // via ToString.
            var wireDtos = wires.Select(w => new WireDto
            {
                Id = w.Id,
                UserId = w.UserId,
                UserName = w.User?.UserName ?? "Unknown",
                UserAvatarUrl = userProfilesDict.TryGetValue(w.UserId, out var profile) ? profile.AvatarUrl : null,
                OrganizationId = w.OrganizationId,
                Content = w.Content,
                Title = w.Title,
                WireType = w.WireType.ToString(),
                EntityType = w.EntityType,
                EntityId = w.EntityId,
                ThumbnailUrl = w.Photos.FirstOrDefault() != null ? $"/api/photos/{w.Photos.First().Id}/thumbnail" : null,
                SignalCount = w.SignalCount,
                PlatformTalkCount = w.PlatformTalkCount,
                RouteCount = w.RouteCount,
                ViewCount = w.ViewCount,
                PrivacyLevel = w.PrivacyLevel.ToString(),
                IsPinned = w.IsPinned,
                IsFlash = w.IsFlash,
                FlashPromotedAt = w.FlashPromotedAt,
                CommentsEnabled = w.CommentsEnabled,
                PublicId = w.PublicId,
                SentAt = w.SentAt,
                CreatedAt = w.CreatedAt,
                PhotoUrls = w.Photos.Select(p => $"/api/photos/{p.Id}/view").ToList(),
                PhotoIds = w.Photos.Select(p => p.Id).ToList()
            }).ToList();

            // HasMore example: Skip 20, Take 20 and 45 matches gives 40 < 45, so true; with 40
            // matches it is false.
            return new GetLineWiresResult
            {
                Success = true,
                Wires = wireDtos,
                TotalCount = totalCount,
                HasMore = (query.Skip + query.Take) < totalCount
            };
        }
        catch (Exception ex)
        {
            // The exception's message is embedded in ErrorMessage, so callers see the underlying
            // failure text.
            return new GetLineWiresResult
            {
                Success = false,
                ErrorMessage = $"Failed to get Line wires: {ex.Message}"
            };
        }
    }
}
