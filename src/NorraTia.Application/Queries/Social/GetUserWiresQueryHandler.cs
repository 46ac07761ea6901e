/*
 * Loads one page of a user's non-deleted wires in an organization, newest first by SentAt, and
 * maps them to WireDto objects for an activity feed. HandleAsync counts all matching wires, then
 * loads the page with authors and photos, then fetches the authors' non-deleted profiles in one
 * query so avatars can be attached in memory. Photo and thumbnail URLs are built as API paths from
 * photo IDs. Any exception becomes a result with Success false instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Queries.Social;

public class GetUserWiresQueryHandler
{
    private readonly IApplicationDbContext _context;

    public GetUserWiresQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetUserWiresResult> HandleAsync(
        GetUserWiresQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The count uses the same filter as the page query, so HasMore is measured against all
            // matching wires and not just the ones returned.
            var totalCount = await _context.Wires
                .Where(w => w.UserId == query.UserId &&
                           w.OrganizationId == query.OrganizationId &&
                           w.DeletedAt == null)
                .CountAsync(cancellationToken);

            var wires = await _context.Wires
                .Include(w => w.User)
                .Include(w => w.Photos)
                .Where(w => w.UserId == query.UserId &&
                           w.OrganizationId == query.OrganizationId &&
                           w.DeletedAt == null)
                .OrderByDescending(w => w.SentAt)
                .Skip(query.Skip)
                .Take(query.Take)
                .ToListAsync(cancellationToken);

            // Get user profiles for avatar URLs
            var wireUserIds = wires.Select(w => w.UserId).Distinct().ToList();
            // Every wire on the page has query.UserId as its author, so the ID list holds at most
            // one entry, or none when the page is empty.
            var userProfiles = await _context.UserProfiles
                .Where(up => wireUserIds.Contains(up.UserId) && up.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // ToDictionary throws if two non-deleted profiles share a UserId; the catch below then
            // turns that into a failed result.
            var userProfilesDict = userProfiles.ToDictionary(up => up.UserId);

            var wireDtos = wires.Select(w =>
            {
                // With no profile, UserAvatarUrl stays null, while the name still comes from the
                // included User or falls back to "Unknown".
                var userProfile = userProfilesDict.TryGetValue(w.UserId, out var profile) ? profile : null;

                return new WireDto
                {
                    Id = w.Id,
                    UserId = w.UserId,
                    UserName = w.User?.UserName ?? "Unknown",
                    UserAvatarUrl = userProfile?.AvatarUrl,
                    OrganizationId = w.OrganizationId,
                    Content = w.Content,
                    Title = w.Title,
                    WireType = w.WireType.ToString(),
                    EntityType = w.EntityType,
                    EntityId = w.EntityId,
                    ThumbnailUrl = w.Photos.FirstOrDefault() != null
                        ? $"/api/photos/{w.Photos.First().Id}/thumbnail"
                        : null,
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
                };
            }).ToList();

            // HasMore compares the end of this page with the total: Skip 0, Take 20 and 45 wires
            // gives 20 < 45, true; Skip 40 gives 60 < 45, false.
            return new GetUserWiresResult
            {
                Success = true,
                Wires = wireDtos,
                TotalCount = totalCount,
                HasMore = query.Skip + query.Take < totalCount
            };
        }
        catch (Exception ex)
        {
            // The exception message is passed through, and Wires stays an empty list with
            // TotalCount zero.
            return new GetUserWiresResult
            {
                Success = false,
                ErrorMessage = $"Failed to get user wires: {ex.Message}"
            };
        }
    }
}

/// <summary>
/// Result of getting user wires
/// </summary>
public class GetUserWiresResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<WireDto> Wires { get; set; } = new();
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
}
