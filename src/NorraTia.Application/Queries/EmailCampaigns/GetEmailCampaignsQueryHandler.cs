/*
 * Builds one page of email campaign summaries from the database, leaving out soft-deleted rows and
 * applying optional status, type and search filters. The filtered query is counted before sorting
 * and paging, so the total covers every match. It is then sorted by a named key, paged and
 * projected to summaries that include open and click rates.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.EmailCampaigns;

public class GetEmailCampaignsQueryHandler : IQueryHandler<GetEmailCampaignsQuery, GetEmailCampaignsResult>
{
    private readonly IApplicationDbContext _dbContext;

    public GetEmailCampaignsQueryHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Runs two database queries: a count of all filtered rows, then a fetch of only the sorted
    /// page.
    /// </summary>
    public async Task<GetEmailCampaignsResult> HandleAsync(
        GetEmailCampaignsQuery request,
        CancellationToken cancellationToken = default)
    {
        // No tracking is needed because the rows are only read and projected, and a null DeletedAt
        // keeps deleted campaigns out of both the count and the page.
        var campaigns = _dbContext.EmailCampaigns
            .AsNoTracking()
            .Where(c => c.DeletedAt == null)
            .AsQueryable();

        // Apply filters
        if (request.Status.HasValue)
        {
            campaigns = campaigns.Where(c => c.Status == request.Status.Value);
        }

        if (request.CampaignType.HasValue)
        {
            campaigns = campaigns.Where(c => c.CampaignType == request.CampaignType.Value);
        }

        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            // Lowercasing both the term and the columns makes the match case-insensitive, so
            // "Spring" matches a subject of "spring sale" in either Name or Subject.
            var term = request.SearchTerm.ToLower();
            campaigns = campaigns.Where(c =>
                c.Name.ToLower().Contains(term) ||
                c.Subject.ToLower().Contains(term));
        }

        // Get total count before pagination
        var totalCount = await campaigns.CountAsync(cancellationToken);

        // Apply sorting
        campaigns = request.SortBy.ToLowerInvariant() switch
        {
            "name" => request.SortDescending ? campaigns.OrderByDescending(c => c.Name) : campaigns.OrderBy(c => c.Name),
            "status" => request.SortDescending ? campaigns.OrderByDescending(c => c.Status) : campaigns.OrderBy(c => c.Status),
            "sentat" => request.SortDescending ? campaigns.OrderByDescending(c => c.ActualSendAt) : campaigns.OrderBy(c => c.ActualSendAt),
            "openrate" => request.SortDescending
                ? campaigns.OrderByDescending(c => c.TotalDelivered > 0 ? (decimal)c.TotalOpened / c.TotalDelivered : 0)
                : campaigns.OrderBy(c => c.TotalDelivered > 0 ? (decimal)c.TotalOpened / c.TotalDelivered : 0),
            _ => request.SortDescending ? campaigns.OrderByDescending(c => c.CreatedAt) : campaigns.OrderBy(c => c.CreatedAt)
        };

        // Apply pagination and project to DTO
        var items = await campaigns
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .Select(c => new EmailCampaignSummary(
                c.Id,
                c.Name,
                c.Subject,
                c.CampaignType,
                c.Status,
                c.IsAbTest,
                c.TotalRecipients,
                c.TotalSent,
                c.TotalOpened,
                c.TotalClicked,
                c.TotalDelivered > 0 ? (decimal)c.TotalOpened / c.TotalDelivered * 100 : 0,
                c.TotalDelivered > 0 ? (decimal)c.TotalClicked / c.TotalDelivered * 100 : 0,
                c.ScheduledSendAt,
                c.ActualSendAt,
                c.CreatedAt,
                c.CreatedBy))
            .ToListAsync(cancellationToken);

        // Page is 1-based, so page 3 with size 20 skips 40 rows. An unknown SortBy falls back to
        // CreatedAt. Rates are percentages of delivered mail, or 0 when nothing was delivered; for
        // example, 25 opens of 200 delivered gives 12.5.
        return new GetEmailCampaignsResult(items, totalCount, request.Page, request.PageSize);
    }
}
