/*
 * Filters, sorts and pages feature requests for a caller. The query object carries the filters and
 * paging values, and the handler turns them into one EF Core query over requests that are not
 * soft-deleted. The handler counts all matches before it sorts and cuts out one page. It then
 * projects that page into list DTOs and marks the requests the caller has voted on. Any exception
 * is logged and returned as an unsuccessful result instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Query to get feature requests with filtering and sorting.
/// </summary>
public class GetFeatureRequestsQuery : IQuery<GetFeatureRequestsResult>
{
    public Guid? UserId { get; set; }
    public Guid? OrganizationId { get; set; }
    /// <summary>
    /// Takes effect only when OrganizationId is set and IncludeAllOrganizations is false. In that
    /// case it also admits the caller's own private requests.
    /// </summary>
    public bool IncludeMyRequests { get; set; } = true;
    /// <summary>
    /// When true, the handler drops model-level query filters and applies no visibility filter, so
    /// only the DeletedAt check limits the rows.
    /// </summary>
    public bool IncludeAllOrganizations { get; set; }
    public string? Category { get; set; }
    public string? Status { get; set; }
    public string? SearchTerm { get; set; }
    /// <summary>
    /// Compared without regard to case against "totalvotes", "createdat" and "status". Any other
    /// value, including null, sorts by weighted score.
    /// </summary>
    public string SortBy { get; set; } = "WeightedScore";
    public bool SortDescending { get; set; } = true;
    /// <summary>
    /// A page below 1 is treated as 1, and PageSize is clamped to the range 1 to 100 before use.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// Result for getting feature requests.
/// </summary>
public class GetFeatureRequestsResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public List<FeatureRequestListDto> FeatureRequests { get; set; } = new();
    /// <summary>
    /// Counts every match across all pages, not just the returned page.
    /// </summary>
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    public int CurrentPage { get; set; }
}

/// <summary>
/// Handler for getting feature requests.
/// </summary>
public class GetFeatureRequestsQueryHandler : IQueryHandler<GetFeatureRequestsQuery, GetFeatureRequestsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetFeatureRequestsQueryHandler> _logger;

    public GetFeatureRequestsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetFeatureRequestsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetFeatureRequestsResult> HandleAsync(
        GetFeatureRequestsQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // The soft-delete condition appears in both branches because IgnoreQueryFilters
            // removes every model-level filter in the first branch.
            var queryable = query.IncludeAllOrganizations
                ? _context.FeatureRequests.AsNoTracking().IgnoreQueryFilters()
                    .Where(f => f.DeletedAt == null)
                : _context.FeatureRequests.AsNoTracking()
                    .Where(f => f.DeletedAt == null);

            // Filter by organization
            if (!query.IncludeAllOrganizations && query.OrganizationId.HasValue)
            {
                // A request stays visible if it is public, belongs to the given organization, or
                // was requested by the caller when IncludeMyRequests is set and UserId has a
                // value.
                queryable = queryable.Where(f => f.IsPublic || 
                    f.OrganizationId == query.OrganizationId ||
                    (query.IncludeMyRequests && query.UserId.HasValue && f.RequestedByUserId == query.UserId));
            }
            else if (!query.IncludeAllOrganizations)
            {
                // With no organization given, only public requests are returned.
                queryable = queryable.Where(f => f.IsPublic);
            }

            // Filter by category
            if (!string.IsNullOrWhiteSpace(query.Category))
            {
                // The input is lowercased, so a match needs stored categories in lowercase. The
                // same holds for Status below.
                queryable = queryable.Where(f => f.Category == query.Category.ToLower());
            }

            // Filter by status
            if (!string.IsNullOrWhiteSpace(query.Status))
            {
                queryable = queryable.Where(f => f.Status == query.Status.ToLower());
            }

            // Search
            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                // The search is a substring match on title or description, with both sides
                // lowercased so that case does not matter.
                var term = query.SearchTerm.ToLower();
                queryable = queryable.Where(f =>
                    f.Title.ToLower().Contains(term) ||
                    f.Description.ToLower().Contains(term));
            }

            // Get total count
            var totalCount = await queryable.CountAsync(cancellationToken);

            // Sorting
            queryable = query.SortBy?.ToLower() switch
            {
                "totalvotes" => query.SortDescending
                    ? queryable.OrderByDescending(f => f.TotalVotes)
                    : queryable.OrderBy(f => f.TotalVotes),
                "createdat" => query.SortDescending
                    ? queryable.OrderByDescending(f => f.CreatedAt)
                    : queryable.OrderBy(f => f.CreatedAt),
                "status" => query.SortDescending
                    ? queryable.OrderByDescending(f => f.Status)
                    : queryable.OrderBy(f => f.Status),
                _ => query.SortDescending
                    ? queryable.OrderByDescending(f => f.WeightedScore)
                    : queryable.OrderBy(f => f.WeightedScore)
            };

            // Pagination
            var pageSize = Math.Clamp(query.PageSize, 1, 100);
            var page = Math.Max(1, query.Page);
            // For example, Page 3 with PageSize 20 gives skip = 40, so rows 41 to 60 are returned.
            var skip = (page - 1) * pageSize;

            // Get user's votes for these features
            var userVotedFeatureIds = new HashSet<Guid>();
            // With no UserId the set stays empty, and every item gets HasUserVoted = false.
            if (query.UserId.HasValue)
            {
                // Loads the ids of all the user's non-deleted votes, not only those on this page.
                var votedIds = await _context.FeatureVotes
                    .Where(v => v.UserId == query.UserId && v.DeletedAt == null)
                    .Select(v => v.FeatureRequestId)
                    .ToListAsync(cancellationToken);
                userVotedFeatureIds = votedIds.ToHashSet();
            }

            // Skip and Take run after the ordering chosen above. CommentCount counts only comments
            // that are not soft-deleted.
            var items = await queryable
                .Skip(skip)
                .Take(pageSize)
                .Select(f => new FeatureRequestListDto
                {
                    Id = f.Id,
                    PublicId = f.PublicId,
                    Title = f.Title,
                    Category = f.Category,
                    Status = f.Status,
                    TotalVotes = f.TotalVotes,
                    WeightedScore = f.WeightedScore,
                    CommentCount = f.Comments.Count(c => c.DeletedAt == null),
                    IsAnonymous = f.IsAnonymous,
                    CreatedAt = f.CreatedAt,
                    PlannedRelease = f.PlannedRelease
                })
                .ToListAsync(cancellationToken);

            // Mark user's voted items
            foreach (var item in items)
            {
                // HasUserVoted is not part of the projection, so it is set in memory after the
                // page is loaded.
                item.HasUserVoted = userVotedFeatureIds.Contains(item.Id);
            }

            // For example, 45 matches with pageSize 20 gives 2.25, which rounds up to 3 pages.
            // Zero matches gives 0 pages, while CurrentPage still reports at least 1.
            var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

            return new GetFeatureRequestsResult
            {
                IsSuccess = true,
                FeatureRequests = items,
                TotalCount = totalCount,
                TotalPages = totalPages,
                CurrentPage = page
            };
        }
        catch (Exception ex)
        {
            // The failure result has an empty list, zero counts and a generic message. The
            // exception details go only to the log.
            _logger.LogError(ex, "Error getting feature requests");
            return new GetFeatureRequestsResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching feature requests"
            };
        }
    }
}
