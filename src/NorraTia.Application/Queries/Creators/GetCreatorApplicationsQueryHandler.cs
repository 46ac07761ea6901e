/*
 * Lists non-deleted creator applications a page at a time, optionally narrowed by status and by a
 * case-insensitive search on display name or email. It counts the filtered set for paging. It
 * separately counts pending, approved and rejected applications across all non-deleted accounts,
 * regardless of the filters. It then sorts, pages and projects each row with a platform summary.
 * Errors are logged and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Creators;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Creators;

public class GetCreatorApplicationsQueryHandler
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<GetCreatorApplicationsQueryHandler> _logger;

    public GetCreatorApplicationsQueryHandler(
        IApplicationDbContext dbContext,
        ILogger<GetCreatorApplicationsQueryHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<GetCreatorApplicationsResult> HandleAsync(GetCreatorApplicationsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Global filters are bypassed, so soft-deleted accounts are excluded only by the
            // DeletedAt condition.
            var baseQuery = _dbContext.CreatorAccounts
                .IgnoreQueryFilters()
                .Include(c => c.PlatformLinks)
                .Where(c => c.DeletedAt == null);

            if (query.Status.HasValue)
            {
                baseQuery = baseQuery.Where(c => c.Status == query.Status.Value);
            }

            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                // Both sides are lowercased, so matching ignores case; for example, "Rail" matches
                // the display name "Model Railways".
                var searchLower = query.SearchTerm.ToLower();
                baseQuery = baseQuery.Where(c =>
                    c.DisplayName.ToLower().Contains(searchLower) ||
                    c.Email.ToLower().Contains(searchLower));
            }

            // This count runs after filtering but before sorting and paging, so TotalCount covers
            // every match and not just the returned page.
            var totalCount = await baseQuery.CountAsync(cancellationToken);

            // These counts are built from CreatorAccounts again rather than from baseQuery, so
            // they ignore the status and search filters. Pending and UnderReview accounts are both
            // counted as pending.
            var allApplications = _dbContext.CreatorAccounts.IgnoreQueryFilters().Where(c => c.DeletedAt == null);
            var pendingCount = await allApplications.CountAsync(c => c.Status == CreatorStatus.Pending || c.Status == CreatorStatus.UnderReview, cancellationToken);
            var approvedCount = await allApplications.CountAsync(c => c.Status == CreatorStatus.Approved, cancellationToken);
            var rejectedCount = await allApplications.CountAsync(c => c.Status == CreatorStatus.Rejected, cancellationToken);

            // SortBy is compared case-insensitively. Any unrecognized value, including the default
            // "AppliedAt", sorts by AppliedAt. Ordering is applied before Skip and Take so that
            // each page is cut from a defined order.
            baseQuery = query.SortBy.ToLower() switch
            {
                "displayname" => query.SortDescending ? baseQuery.OrderByDescending(c => c.DisplayName) : baseQuery.OrderBy(c => c.DisplayName),
                "email" => query.SortDescending ? baseQuery.OrderByDescending(c => c.Email) : baseQuery.OrderBy(c => c.Email),
                "status" => query.SortDescending ? baseQuery.OrderByDescending(c => c.Status) : baseQuery.OrderBy(c => c.Status),
                "estimatedtotalaudience" => query.SortDescending ? baseQuery.OrderByDescending(c => c.EstimatedTotalAudience) : baseQuery.OrderBy(c => c.EstimatedTotalAudience),
                _ => query.SortDescending ? baseQuery.OrderByDescending(c => c.AppliedAt) : baseQuery.OrderBy(c => c.AppliedAt)
            };

            var applications = await baseQuery
                .Skip((query.PageNumber - 1) * query.PageSize)
                .Take(query.PageSize)
                .Select(c => new CreatorApplicationListDto
                {
                    Id = c.Id,
                    DisplayName = c.DisplayName,
                    Email = c.Email,
                    PublicSlug = c.PublicSlug,
                    IsLinkedToUser = c.UserId != null,
                    Status = c.Status,
                    AppliedAt = c.AppliedAt,
                    EstimatedTotalAudience = c.EstimatedTotalAudience,
                    PlatformCount = c.PlatformLinks.Count(p => p.DeletedAt == null),
                    TopPlatform = c.PlatformLinks
                        .Where(p => p.DeletedAt == null)
                        .OrderByDescending(p => p.FollowerCount ?? p.SubscriberCount ?? 0)
                        .Select(p => p.Platform.ToString())
                        .FirstOrDefault(),
                    TopPlatformFollowers = c.PlatformLinks
                        .Where(p => p.DeletedAt == null)
                        .OrderByDescending(p => p.FollowerCount ?? p.SubscriberCount ?? 0)
                        .Select(p => p.FollowerCount ?? p.SubscriberCount ?? 0)
                        .FirstOrDefault()
                })
                .ToListAsync(cancellationToken);

            return new GetCreatorApplicationsResult
            {
                Applications = applications,
                TotalCount = totalCount,
                PageNumber = query.PageNumber,
                PageSize = query.PageSize,
                PendingCount = pendingCount,
                ApprovedCount = approvedCount,
                RejectedCount = rejectedCount
            };
        }
        catch (Exception ex)
        {
            // Only a generic message is logged, without the query values, before the exception is
            // rethrown to the caller.
            _logger.LogError(ex, "Error retrieving creator applications");
            throw;
        }
    }
}
