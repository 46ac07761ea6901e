/*
 * Answers a paged, filtered listing of bug reports that are not soft-deleted, read without change
 * tracking. HandleAsync narrows one IQueryable step by step with optional organization, status,
 * category, severity, assignee, reporter and text filters. It counts the filtered rows, then
 * sorts, takes one page and projects each row into BugReportListDto. Any exception is logged and
 * returned as a failed result rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

public class GetBugReportsQueryHandler : IQueryHandler<GetBugReportsQuery, GetBugReportsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetBugReportsQueryHandler> _logger;

    public GetBugReportsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetBugReportsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetBugReportsResult> HandleAsync(
        GetBugReportsQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // IgnoreQueryFilters drops every global query filter configured for BugReports, which
            // lets one query span organizations; the DeletedAt check is written on both branches
            // so soft-deleted rows stay out either way.
            var bugReportsQuery = query.IncludeAllOrganizations
                ? _context.BugReports
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .Where(b => b.DeletedAt == null)
                : _context.BugReports
                    .AsNoTracking()
                    .Where(b => b.DeletedAt == null);

            // Filter by organization
            if (query.OrganizationId != null)
            {
                // Applied on both branches, so an explicit OrganizationId still narrows a query
                // that ignored the global filters.
                bugReportsQuery = bugReportsQuery.Where(b => b.OrganizationId == query.OrganizationId.Value);
            }

            // Status filter
            if (!string.IsNullOrWhiteSpace(query.Status))
            {
                // Only the input is lowercased, so a stored status matches only when it is itself
                // lowercase; the category and severity filters below follow the same rule.
                bugReportsQuery = bugReportsQuery.Where(b => b.Status == query.Status.ToLower());
            }

            // Category filter
            if (!string.IsNullOrWhiteSpace(query.Category))
            {
                bugReportsQuery = bugReportsQuery.Where(b => b.Category == query.Category.ToLower());
            }

            // Severity filter
            if (!string.IsNullOrWhiteSpace(query.Severity))
            {
                bugReportsQuery = bugReportsQuery.Where(b => b.Severity == query.Severity.ToLower());
            }

            // Assigned to filter
            if (query.AssignedToUserId != null)
            {
                bugReportsQuery = bugReportsQuery.Where(b => b.AssignedTo == query.AssignedToUserId);
            }

            // Reported by filter
            if (query.ReportedByUserId != null)
            {
                bugReportsQuery = bugReportsQuery.Where(b => b.ReportedByUserId == query.ReportedByUserId);
            }

            // Search term
            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                var term = query.SearchTerm.ToLower();
                // Title and description are lowercased on both sides, so their match ignores case;
                // PublicId is compared as stored against the lowercased term.
                bugReportsQuery = bugReportsQuery.Where(b =>
                    b.Title.ToLower().Contains(term) ||
                    b.Description.ToLower().Contains(term) ||
                    b.PublicId.Contains(term));
            }

            // Get total count
            var totalCount = await bugReportsQuery.CountAsync(cancellationToken);

            // Apply sorting
            bugReportsQuery = query.SortBy?.ToLower() switch
            {
                "priority" => query.SortDescending
                    ? bugReportsQuery.OrderByDescending(b => b.Priority)
                    : bugReportsQuery.OrderBy(b => b.Priority),
                "status" => query.SortDescending
                    ? bugReportsQuery.OrderByDescending(b => b.Status)
                    : bugReportsQuery.OrderBy(b => b.Status),
                "severity" => query.SortDescending
                    ? bugReportsQuery.OrderByDescending(b => b.Severity)
                    : bugReportsQuery.OrderBy(b => b.Severity),
                "title" => query.SortDescending
                    ? bugReportsQuery.OrderByDescending(b => b.Title)
                    : bugReportsQuery.OrderBy(b => b.Title),
                _ => query.SortDescending
                    ? bugReportsQuery.OrderByDescending(b => b.CreatedAt)
                    : bugReportsQuery.OrderBy(b => b.CreatedAt)
            };

            // Apply pagination
            var pageSize = Math.Clamp(query.PageSize, 1, 100);
            // Page 0 or a negative page becomes page 1, and pageSize was already clamped to 1–100,
            // so skip is never negative.
            var page = Math.Max(1, query.Page);
            // For example, page 3 with pageSize 20 skips 40 rows and returns rows 41–60 of the
            // sorted result.
            var skip = (page - 1) * pageSize;

            // Skip and Take run after the ordering chosen above; an unrecognised or null SortBy
            // orders by CreatedAt.
            var bugReports = await bugReportsQuery
                .Skip(skip)
                .Take(pageSize)
                .Select(b => new BugReportListDto
                {
                    Id = b.Id,
                    PublicId = b.PublicId,
                    Title = b.Title,
                    Category = b.Category,
                    Severity = b.Severity,
                    Status = b.Status,
                    Priority = b.Priority,
                    CreatedAt = b.CreatedAt,
                    HasScreenshot = b.ScreenshotBlobUrl != null
                })
                .ToListAsync(cancellationToken);

            // Uses the count taken before paging: 45 matches at pageSize 20 gives 2.25, rounded up
            // to 3 pages; zero matches gives 0 pages while CurrentPage is still at least 1.
            var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

            return new GetBugReportsResult
            {
                IsSuccess = true,
                BugReports = bugReports,
                TotalCount = totalCount,
                TotalPages = totalPages,
                CurrentPage = page
            };
        }
        catch (Exception ex)
        {
            // A cancelled token also lands here, since OperationCanceledException derives from
            // Exception, and is logged and returned as a failure.
            _logger.LogError(ex, "Error getting bug reports for org {OrgId}", query.OrganizationId);

            // Callers get only a generic message; the exception detail stays in the log.
            return new GetBugReportsResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching bug reports"
            };
        }
    }
}
