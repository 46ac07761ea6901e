/*
 * Builds one page of a user's feed within an organization. It first collects the IDs of users the
 * caller follows, plus the caller, and pages their undeleted wires newest first. On the first page
 * only, it adds bulletin wires taken from active system messages and from recent public wires. It
 * then loads, in bulk for the page, the authors' profiles and the caller's own signals and routes,
 * and maps everything to WireDto. Any exception is logged and returned as a failed result instead
 * of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Queries.Social;

public class GetMainLineQueryHandler
{
    private readonly IApplicationDbContext _context;
    private readonly ISystemMessageService _systemMessageService;
    private readonly ILogger<GetMainLineQueryHandler> _logger;

    public GetMainLineQueryHandler(IApplicationDbContext context, ISystemMessageService systemMessageService, ILogger<GetMainLineQueryHandler> logger)
    {
        _context = context;
        _systemMessageService = systemMessageService;
        _logger = logger;
    }

    /// <summary>
    /// Bulletins are merged with the followed wires, and DistinctBy keeps the bulletin copy when a
    /// wire appears in both. The merged list is sorted by SentAt, so bulletins sit among the other
    /// wires by date rather than at the top.
    /// </summary>
    public async Task<GetMainLineResult> HandleAsync(GetMainLineQuery query, CancellationToken cancellationToken = default)
    {
        // Every exception in the body lands in the catch, including cancellation through
        // cancellationToken, so callers must check Success rather than expect an exception.
        try
        {
            // Build list of followed users + self
            var coupledUserIds = await _context.Connections
                .Where(c => c.FollowerUserId == query.UserId && c.DeletedAt == null)
                .Select(c => c.FollowedUserId)
                .ToListAsync(cancellationToken);
            // The caller is added so that their own wires show in the feed. If the caller also
            // follows themselves, the ID appears twice, which Contains tolerates.
            coupledUserIds.Add(query.UserId);

            // Get total count for pagination
            var totalCount = await _context.Wires
                .Where(w =>
                    (coupledUserIds.Contains(w.UserId)) &&
                    w.OrganizationId == query.OrganizationId &&
                    w.DeletedAt == null)
                .CountAsync(cancellationToken);

            // Load wires from coupled users only
            var coupledWires = await _context.Wires
                .Where(w =>
                    (coupledUserIds.Contains(w.UserId)) &&
                    w.OrganizationId == query.OrganizationId &&
                    w.DeletedAt == null)
                .Include(w => w.User)
                .Include(w => w.Photos)
                .OrderByDescending(w => w.SentAt)
                .Skip(query.Skip)
                .Take(query.Take)
                .ToListAsync(cancellationToken);

            // Get bulletins for the first page only
            var mainLineBulletins = new List<Wire>();
            // Bulletins are added only when Skip is 0. They are not part of totalCount, so the
            // first page can hold more than Take items: the followed wires plus up to three recent
            // public wires and the mapped system bulletins.
            if (query.Skip == 0)
            {
                // Load active bulletins from SystemMessages and fetch their mapped Wires
                var activeBulletins = await _systemMessageService.GetActiveFeedBulletinsAsync(3, cancellationToken);

                // Bulletins without a WireId are skipped. Each remaining one costs a separate
                // query, and a wire that is missing or deleted is dropped.
                foreach (var bulletin in activeBulletins)
                {
                    if (bulletin.WireId.HasValue)
                    {
                        // Unlike the paged query, this lookup has no organization filter, so a
                        // bulletin's wire is loaded whatever its OrganizationId.
                        var mappedWire = await _context.Wires
                            .IgnoreQueryFilters() // In case the wire is private or otherwise hidden from general queries
                            .Include(w => w.User)
                            .Include(w => w.Photos)
                            .FirstOrDefaultAsync(w => w.Id == bulletin.WireId.Value && w.DeletedAt == null, cancellationToken);

                        if (mappedWire != null)
                        {
                            mainLineBulletins.Add(mappedWire);
                        }
                    }
                }

                // Also add recent public wires from the last seven days
                var systemBulletins = await _context.Wires
                    .IgnoreQueryFilters()
                    .Where(w => w.WireType == WireType.Wire &&
                                w.OrganizationId == query.OrganizationId &&
                                w.PrivacyLevel == PrivacyLevel.Public &&
                                w.DeletedAt == null &&
                                w.SentAt > DateTime.UtcNow.AddDays(-7))
                    .Include(w => w.User)
                    .Include(w => w.Photos)
                    .OrderByDescending(w => w.SentAt)
                    .Take(3)
                    .ToListAsync(cancellationToken);

                // Recent public wires already added as mapped bulletins are skipped, so a wire
                // found by both queries is listed once.
                foreach (var bulletin in systemBulletins)
                {
                    if (!mainLineBulletins.Any(b => b.Id == bulletin.Id))
                    {
                        mainLineBulletins.Add(bulletin);
                    }
                }
            }

            // Combine and order (bulletins don't count toward pagination)
            var wires = mainLineBulletins
                .Concat(coupledWires)
                .DistinctBy(w => w.Id)
                .OrderByDescending(w => w.SentAt)
                .ToList();

            // Get user profiles for all wires
            var wireUserIds = wires.Select(w => w.UserId).Distinct().ToList();
            // Profiles are fetched in one query for every distinct author on the page, bulletin
            // authors included, instead of one query per wire.
            var userProfiles = await _context.UserProfiles
                .Where(up => wireUserIds.Contains(up.UserId) && up.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // ToDictionary throws if two undeleted profiles share a UserId, and the whole call
            // then returns a failed result. Authors with no profile simply get a null avatar
            // below.
            var userProfilesDict = userProfiles.ToDictionary(up => up.UserId);

            // Get user's signals for all wires
            var wireIds = wires.Select(w => w.Id).ToList();
            var userSignals = await _context.Signals
                .Where(s => wireIds.Contains(s.WireId) && s.UserId == query.UserId && s.DeletedAt == null)
                .Select(s => new { s.WireId, s.ReactionType })
                .ToListAsync(cancellationToken);

            // HasGivenSignal only checks whether the wire has a key here. A second undeleted
            // signal by the caller on the same wire would make ToDictionary throw and fail the
            // request.
            var userSignalsDict = userSignals.ToDictionary(s => s.WireId, s => s.ReactionType);

            // Get user's routes for all wires
            var userRoutes = await _context.Routes
                .Where(r => wireIds.Contains(r.WireId) && r.UserId == query.UserId && r.DeletedAt == null)
                .Select(r => r.WireId)
                .ToListAsync(cancellationToken);

            // The set gives constant-time HasRouted checks. In the mapping below, a wire whose
            // User is not loaded shows as "Unknown", and photo URLs are relative API paths built
            // from photo IDs. ThumbnailUrl uses the first photo in the loaded collection, or null
            // when there are none.
            var userRoutesSet = new HashSet<Guid>(userRoutes);

            // Map to DTOs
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
                PhotoUrls = w.Photos.Select(p => $"/api/photos/{p.Id}/view").ToList(),
                PhotoIds = w.Photos.Select(p => p.Id).ToList(),
                ThumbnailUrl = w.Photos.FirstOrDefault() != null
                    ? $"/api/photos/{w.Photos.First().Id}/thumbnail"
                    : null,
                SignalCount = w.SignalCount,
                PlatformTalkCount = w.PlatformTalkCount,
                RouteCount = w.RouteCount,
                ViewCount = w.ViewCount,
                HasGivenSignal = userSignalsDict.ContainsKey(w.Id),
                HasRouted = userRoutesSet.Contains(w.Id),
                PrivacyLevel = w.PrivacyLevel.ToString(),
                IsPinned = w.IsPinned,
                IsFlash = w.IsFlash,
                FlashPromotedAt = w.FlashPromotedAt,
                CommentsEnabled = w.CommentsEnabled,
                PublicId = w.PublicId,
                SentAt = w.SentAt,
                CreatedAt = w.CreatedAt
            }).ToList();

            // Count is the number of returned items, bulletins included, while Total counts only
            // the followed wires, so on the first page Count can exceed Take.
            _logger.LogInformation(
                "GetMainLineQuery: Loaded {Count} wires (total {Total}) for user {UserId} org {OrgId} skip {Skip} take {Take}",
                wireDtos.Count, totalCount, query.UserId, query.OrganizationId, query.Skip, query.Take);

            // HasMore compares the end of the requested window with the count of followed wires,
            // ignoring bulletins. Skip 0, Take 20, total 45 gives 20 < 45, so true. Skip 40, Take
            // 20 gives 60 < 45, so false.
            return new GetMainLineResult
            {
                Success = true,
                Wires = wireDtos,
                TotalCount = totalCount,
                HasMore = (query.Skip + query.Take) < totalCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "GetMainLineQuery failed for user {UserId} org {OrgId} skip {Skip} take {Take}",
                query.UserId, query.OrganizationId, query.Skip, query.Take);
            // The exception message goes to the caller in ErrorMessage, while the full exception
            // stays only in the log written just above.
            return new GetMainLineResult
            {
                Success = false,
                ErrorMessage = $"Failed to get main line: {ex.Message}"
            };
        }
    }
}
