/*
 * Loads one creator account by ID, together with its platform links, and maps it to a detail DTO.
 * It returns null when no account matches or the match is soft-deleted. Global query filters are
 * bypassed, so the explicit DeletedAt checks decide what is hidden, for the account and for its
 * links. Any exception is logged with the requested ID and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Creators;

namespace NorraTia.Application.Queries.Creators;

public class GetCreatorApplicationByIdQueryHandler
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<GetCreatorApplicationByIdQueryHandler> _logger;

    public GetCreatorApplicationByIdQueryHandler(
        IApplicationDbContext dbContext,
        ILogger<GetCreatorApplicationByIdQueryHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<CreatorAccountDto?> HandleAsync(GetCreatorApplicationByIdQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // IgnoreQueryFilters lifts the global filters on CreatorAccounts, so soft-deleted
            // accounts are kept out only by the DeletedAt == null condition in the predicate
            // below.
            var application = await _dbContext.CreatorAccounts
                .IgnoreQueryFilters()
                .Include(c => c.PlatformLinks)
                .FirstOrDefaultAsync(c => c.Id == query.CreatorAccountId && c.DeletedAt == null, cancellationToken);

            if (application == null)
                return null;

            return new CreatorAccountDto
            {
                Id = application.Id,
                UserId = application.UserId ?? Guid.Empty,
                OrganizationId = application.OrganizationId ?? Guid.Empty,
                DisplayName = application.DisplayName,
                Email = application.Email,
                Bio = application.Bio,
                ContentFocus = application.ContentFocus,
                WhyJoin = application.WhyJoin,
                HowHeardAboutUs = application.HowHeardAboutUs,
                WebsiteUrl = application.WebsiteUrl,
                EstimatedTotalAudience = application.EstimatedTotalAudience,
                PublicSlug = application.PublicSlug,
                IsLinkedToUser = application.IsLinkedToUser,
                Status = application.Status,
                AppliedAt = application.AppliedAt,
                ApprovedAt = application.ApprovedAt,
                RejectedAt = application.RejectedAt,
                RejectionReason = application.RejectionReason,
                ReviewNotes = application.ReviewNotes,
                CommissionPercent = application.CommissionPercent,
                ReferralDiscountPercent = application.ReferralDiscountPercent,
                ReferralCode = application.ReferralCode,
                TotalReferrals = application.TotalReferrals,
                ActiveReferrals = application.ActiveReferrals,
                TotalEarningsCents = application.TotalEarningsCents,
                PendingEarningsCents = application.PendingEarningsCents,
                PayoutsEnabled = application.PayoutsEnabled,
                HasStripeAccount = application.StripeConnectedAccountId != null,
                CreatedAt = application.CreatedAt,
                UpdatedAt = application.UpdatedAt ?? application.CreatedAt,
                PlatformLinks = application.PlatformLinks
                    .Where(p => p.DeletedAt == null)
                    .Select(p => new CreatorPlatformLinkDto
                    {
                        Id = p.Id,
                        Platform = p.Platform,
                        PlatformUrl = p.PlatformUrl,
                        Handle = p.Handle,
                        FollowerCount = p.FollowerCount,
                        SubscriberCount = p.SubscriberCount,
                        AverageViews = p.AverageViews,
                        PostFrequency = p.PostFrequency,
                        IsVerified = p.IsVerified,
                        VerifiedAt = p.VerifiedAt,
                        CrawledFollowerCount = p.CrawledFollowerCount,
                        LastCrawledAt = p.LastCrawledAt
                    })
                    .OrderByDescending(p => p.BestFollowerCount)
                    .ToList()
            };
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original stack trace, so callers still see the failure
            // after it is logged.
            _logger.LogError(ex, "Error retrieving creator application {ApplicationId}", query.CreatorAccountId);
            throw;
        }
    }
}
