/*
 * Computes bug report statistics by building a query over non-deleted bug reports, optionally
 * bypassing global query filters, and narrowing it by organization and creation-date range. It
 * then loads the matching rows into memory to count statuses, severities, categories and weekly
 * activity, and to average resolution hours. Any exception is logged and returned as a failed
 * result instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

public class GetBugReportStatsQueryHandler : IQueryHandler<GetBugReportStatsQuery, GetBugReportStatsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetBugReportStatsQueryHandler> _logger;

    public GetBugReportStatsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetBugReportStatsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetBugReportStatsResult> HandleAsync(GetBugReportStatsQuery query, CancellationToken cancellationToken)
    {
        try
        {
            IQueryable<BugReport> queryable;

            // IgnoreQueryFilters drops every global filter on BugReports, so the DeletedAt check
            // is written out again in both branches.
            if (query.IncludeAllOrganizations)
            {
                // Ignore query filters to include all organizations
                queryable = _context.BugReports.IgnoreQueryFilters().AsNoTracking().Where(b => b.DeletedAt == null);
            }
            else
            {
                queryable = _context.BugReports.AsNoTracking().Where(b => b.DeletedAt == null);
            }

            // This filter applies in either branch, so IncludeAllOrganizations together with an
            // OrganizationId still narrows the results to that one organization.
            if (query.OrganizationId.HasValue)
            {
                queryable = queryable.Where(b => b.OrganizationId == query.OrganizationId.Value);
            }

            if (query.FromDate.HasValue)
            {
                queryable = queryable.Where(b => b.CreatedAt >= query.FromDate.Value);
            }

            // Both date bounds are inclusive and compare the full CreatedAt value, so a ToDate at
            // midnight leaves out later reports from that same day.
            if (query.ToDate.HasValue)
            {
                queryable = queryable.Where(b => b.CreatedAt <= query.ToDate.Value);
            }

            // All aggregation below runs in memory on this list, which means one database round
            // trip but every matching row is loaded.
            var reports = await queryable.ToListAsync(cancellationToken);

            // The seven-day window counts back from now, independent of FromDate and ToDate, and
            // only covers reports that passed those filters.
            var weekAgo = DateTime.UtcNow.AddDays(-7);

            // In-progress merges in_progress and triaged, and closed merges closed, duplicate and
            // wont_fix, while any other status is counted only in TotalReports.
            var stats = new BugReportStatsDto
            {
                TotalReports = reports.Count,
                NewReports = reports.Count(r => r.Status == "new"),
                InProgressReports = reports.Count(r => r.Status == "in_progress" || r.Status == "triaged"),
                ResolvedReports = reports.Count(r => r.Status == "resolved"),
                ClosedReports = reports.Count(r => r.Status == "closed" || r.Status == "duplicate" || r.Status == "wont_fix"),
                CriticalCount = reports.Count(r => r.Severity == "critical"),
                HighCount = reports.Count(r => r.Severity == "high"),
                MediumCount = reports.Count(r => r.Severity == "medium"),
                LowCount = reports.Count(r => r.Severity == "low"),
                ByCategory = reports.GroupBy(r => r.Category).ToDictionary(g => g.Key, g => g.Count()),
                ResolvedThisWeek = reports.Count(r => r.ResolvedAt.HasValue && r.ResolvedAt.Value >= weekAgo),
                SubmittedThisWeek = reports.Count(r => r.CreatedAt >= weekAgo)
            };

            // Calculate average resolution time
            var resolvedWithTime = reports
                .Where(r => r.ResolvedAt.HasValue)
                .Select(r => (r.ResolvedAt!.Value - r.CreatedAt).TotalHours)
                .ToList();

            // Average would throw on an empty list, hence the 0 fallback; for example, 2.0 and
            // 3.25 hours average 2.625, which rounds to 2.6.
            stats.AverageResolutionTimeHours = resolvedWithTime.Any()
                ? Math.Round(resolvedWithTime.Average(), 1)
                : 0;

            return new GetBugReportStatsResult
            {
                IsSuccess = true,
                Stats = stats
            };
        }
        catch (Exception ex)
        {
            // OrganizationId may be null here, in which case it is logged as such.
            _logger.LogError(ex, "Error getting bug report stats for org {OrgId}", query.OrganizationId);
            return new GetBugReportStatsResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching bug report statistics"
            };
        }
    }
}
