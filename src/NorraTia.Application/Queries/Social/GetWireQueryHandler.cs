/*
 * Builds the detail view of one wire: the wire itself, its ten newest signals, its twenty newest
 * top-level comments with direct replies, its ten newest routes, and the current user's reaction
 * and routing state. HandleAsync runs its queries one after another on the shared context; for
 * each related list it loads the rows, then fetches their authors' non-deleted profiles in one
 * query and keys them by UserId for avatar lookup while mapping. Only the wire lookup checks the
 * organization; related lists are filtered by wire ID and soft deletion. A missing wire or any
 * exception yields Success false.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using System.Linq.Expressions;

namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Handler for getting a wire by ID with complete details
/// </summary>
public class GetWireQueryHandler
{
    private readonly IApplicationDbContext _context;

    public GetWireQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// CurrentUserId may be null for a caller with no user; the per-user fields then report no
    /// reaction and no route.
    /// </summary>
    public async Task<GetWireResult> HandleAsync(GetWireQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get wire with basic info
            var wire = await _context.Wires
                .Include(w => w.User)
                .Include(w => w.Photos)
                .FirstOrDefaultAsync(w => 
                    w.Id == query.WireId && 
                    w.OrganizationId == query.OrganizationId &&
                    w.DeletedAt == null, 
                    cancellationToken);

            // An absent wire, a soft-deleted one and one in another organization all end here with
            // the same message, before any related data is loaded.
            if (wire == null)
            {
                return new GetWireResult
                {
                    Success = false,
                    ErrorMessage = "Wire not found"
                };
            }

            // Get recent Signals (top 10) with profile data
            var recentSignals = await _context.Signals
                .Include(s => s.User)
                .Where(s => s.WireId == query.WireId && s.DeletedAt == null)
                .OrderByDescending(s => s.SignaledAt)
                .Take(10)
                .ToListAsync(cancellationToken);

            // Get profile data for signal users
            var signalUserIds = recentSignals.Select(s => s.UserId).Distinct().ToList();
            // One query covers all signal authors; with no signals the ID list is empty and so is
            // the resulting dictionary.
            var signalUserProfiles = await _context.UserProfiles
                .Where(up => signalUserIds.Contains(up.UserId) && up.DeletedAt == null)
                .ToListAsync(cancellationToken);
            // ToDictionary throws on two non-deleted profiles with the same UserId, which the
            // catch turns into a failed result; the same holds for the comment and route
            // dictionaries below.
            var signalUserProfilesDict = signalUserProfiles.ToDictionary(up => up.UserId);

                // The avatar is null when the author has no non-deleted profile, while the name
                // comes from the included User.
                var recentSignalDtos = recentSignals.Select(s => new SignalDto
                {
                    Id = s.Id,
                    WireId = s.WireId,
                    UserId = s.UserId,
                    UserName = s.User.UserName ?? "Unknown",
                    UserAvatarUrl = signalUserProfilesDict.TryGetValue(s.UserId, out var signalUserProfile) ? signalUserProfile.AvatarUrl : null,
                    ReactionType = s.ReactionType.ToString(),
                    SignaledAt = s.SignaledAt,
                    PublicId = s.PublicId
                }).ToList();

            // Get recent PlatformTalk (top 20 for threading) with profile data
            var recentPlatformTalkRaw = await _context.PlatformTalks
                .Include(p => p.User)
                .Include(p => p.Replies)
                    .ThenInclude(r => r.User)
                .Where(p => p.WireId == query.WireId && 
                           p.ParentId == null && 
                           p.DeletedAt == null)
                .OrderByDescending(p => p.PostedAt)
                .Take(20)
                .ToListAsync(cancellationToken);

            // Get profile data for PlatformTalk users (including nested replies)
            var platformTalkUserIds = recentPlatformTalkRaw
                .Select(p => p.UserId)
                .Union(recentPlatformTalkRaw.SelectMany(p => p.Replies.Select(r => r.UserId)))
                .Distinct()
                .ToList();

            // The ID list merges root-comment authors and direct-reply authors, so this single
            // profile query serves both levels of the mapping below.
            var platformTalkUserProfiles = await _context.UserProfiles
                .Where(up => platformTalkUserIds.Contains(up.UserId) && up.DeletedAt == null)
                .ToListAsync(cancellationToken);
            var platformTalkUserProfilesDict = platformTalkUserProfiles.ToDictionary(up => up.UserId);

                // Replies come from Include(p => p.Replies) with their authors; deleted replies
                // are skipped here, and only one level deep is mapped.
                var recentPlatformTalk = recentPlatformTalkRaw.Select(p => new PlatformTalkDto
                {
                    Id = p.Id,
                    WireId = p.WireId,
                    UserId = p.UserId,
                    UserName = p.User.UserName ?? "Unknown",
                    UserAvatarUrl = platformTalkUserProfilesDict.TryGetValue(p.UserId, out var platformTalkUserProfile) ? platformTalkUserProfile.AvatarUrl : null,
                    Content = p.Content,
                    ParentId = p.ParentId,
                    SignalCount = p.SignalCount,
                    IsModerated = p.IsModerated,
                    IsApproved = p.IsApproved,
                    IsSpam = p.IsSpam,
                    PostedAt = p.PostedAt,
                    EditedAt = p.EditedAt,
                    PublicId = p.PublicId,
                    Replies = p.Replies.Where(r => r.DeletedAt == null).Select(r => new PlatformTalkDto
                    {
                        Id = r.Id,
                        WireId = r.WireId,
                        UserId = r.UserId,
                        UserName = r.User.UserName ?? "Unknown",
                        UserAvatarUrl = platformTalkUserProfilesDict.TryGetValue(r.UserId, out var replyUserProfile) ? replyUserProfile.AvatarUrl : null,
                        Content = r.Content,
                        ParentId = r.ParentId,
                        SignalCount = r.SignalCount,
                        IsModerated = r.IsModerated,
                        IsApproved = r.IsApproved,
                        IsSpam = r.IsSpam,
                        PostedAt = r.PostedAt,
                        EditedAt = r.EditedAt,
                        PublicId = r.PublicId
                    }).ToList()
                }).ToList();

            // Get recent Routes (top 10) with profile data
            var recentRoutesRaw = await _context.Routes
                .Include(r => r.User)
                .Include(r => r.RouteToLine)
                .Where(r => r.WireId == query.WireId && r.DeletedAt == null)
                .OrderByDescending(r => r.RoutedAt)
                .Take(10)
                .ToListAsync(cancellationToken);

            // Get profile data for Route users
            var routeUserIds = recentRoutesRaw.Select(r => r.UserId).Distinct().ToList();
            // Route authors get their own profile query even when they overlap signal or comment
            // authors, since each dictionary only covers its own list.
            var routeUserProfiles = await _context.UserProfiles
                .Where(up => routeUserIds.Contains(up.UserId) && up.DeletedAt == null)
                .ToListAsync(cancellationToken);
            var routeUserProfilesDict = routeUserProfiles.ToDictionary(up => up.UserId);

                // RouteToLineName is null when the route has no loaded target line.
                var recentRoutes = recentRoutesRaw.Select(r => new RouteDto
                {
                    Id = r.Id,
                    WireId = r.WireId,
                    UserId = r.UserId,
                    UserName = r.User.UserName ?? "Unknown",
                    UserAvatarUrl = routeUserProfilesDict.TryGetValue(r.UserId, out var routeUserProfile) ? routeUserProfile.AvatarUrl : null,
                    RouteToLineId = r.RouteToLineId,
                    RouteToLineName = r.RouteToLine?.Name,
                    Comment = r.Comment,
                    RoutedAt = r.RoutedAt,
                    PublicId = r.PublicId
                }).ToList();


            // Check if current user has given a Signal
            string? userReactionType = null;
            // Without a current user this query is skipped, leaving userReactionType null so
            // HasGivenSignal is false and UserReactionType is null.
            if (query.CurrentUserId.HasValue)
            {
                // The reaction is looked up directly rather than in recentSignals, so a signal
                // older than the ten loaded ones is still found.
                var userSignal = await _context.Signals
                    .FirstOrDefaultAsync(s => s.WireId == query.WireId && 
                                             s.UserId == query.CurrentUserId.Value && 
                                             s.DeletedAt == null, 
                                             cancellationToken);
                
                if (userSignal != null)
                {
                    // The reaction enum is exposed by its name, as are the other enum fields in
                    // these DTOs.
                    userReactionType = userSignal.ReactionType.ToString();
                }

            }

            // Get Wire user profile
            var wireUserProfile = await _context.UserProfiles
                .FirstOrDefaultAsync(up => up.UserId == wire.UserId && up.DeletedAt == null, cancellationToken);

            // Create wire detail DTO
            var wireDetail = new WireDetailDto
            {
                Id = wire.Id,
                UserId = wire.UserId,
                UserName = wire.User?.UserName ?? "Unknown",
                UserAvatarUrl = wireUserProfile?.AvatarUrl,
                OrganizationId = wire.OrganizationId,
                Content = wire.Content,
                Title = wire.Title,
                WireType = wire.WireType.ToString(),
                EntityType = wire.EntityType,
                EntityId = wire.EntityId,
                ThumbnailUrl = wire.Photos.FirstOrDefault() != null 
                    ? $"/api/photos/{wire.Photos.First().Id}/thumbnail" 
                    : null,
                SignalCount = wire.SignalCount,
                PlatformTalkCount = wire.PlatformTalkCount,
                RouteCount = wire.RouteCount,
                ViewCount = wire.ViewCount,
                HasGivenSignal = userReactionType != null,
                HasRouted = query.CurrentUserId.HasValue && recentRoutes.Any(r => r.UserId == query.CurrentUserId.Value),
                PrivacyLevel = wire.PrivacyLevel.ToString(),
                IsPinned = wire.IsPinned,
                IsFlash = wire.IsFlash,
                FlashPromotedAt = wire.FlashPromotedAt,
                CommentsEnabled = wire.CommentsEnabled,
                PublicId = wire.PublicId, // Public URL identifier
                SentAt = wire.SentAt,
                CreatedAt = wire.CreatedAt,
                PhotoUrls = wire.Photos.Select(p => $"/api/photos/{p.Id}/view").ToList(),
                PhotoIds = wire.Photos.Select(p => p.Id).ToList(),
                RecentSignals = recentSignalDtos,
                RecentPlatformTalk = recentPlatformTalk,
                RecentRoutes = recentRoutes,
                UserReactionType = userReactionType
            };

            // HasRouted, unlike the reaction, is read from the ten routes loaded above, so a route
            // by the current user older than those yields false.
            return new GetWireResult
            {
                Success = true,
                Wire = wireDetail
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, ends here; the message is
            // passed through and Wire stays null.
            return new GetWireResult
            {
                Success = false,
                ErrorMessage = $"Failed to get wire: {ex.Message}"
            };
        }
    }
}
