/*
 * Lists moderation reports one page at a time, newest first, with an optional exact status filter.
 * Each report comes with the names of its reporting user, reported user and reviewer. The count is
 * taken on the filtered reports before any join, and then a single joined query fetches the
 * requested page.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Application.Queries.Moderation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Moderation;

/// <summary>
/// Handler for retrieving user reports with filtering and pagination.
/// </summary>
public class GetUserReportsQueryHandler : IQueryHandler<GetUserReportsQuery, GetUserReportsResult>
{
    private readonly IApplicationDbContext _context;

    public GetUserReportsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetUserReportsResult> HandleAsync(
        GetUserReportsQuery query,
        CancellationToken cancellationToken = default)
    {
        var userReportsQuery = _context.UserReports.AsQueryable();

        // Apply filters
        if (!string.IsNullOrWhiteSpace(query.Status))
        {
            userReportsQuery = userReportsQuery.Where(r => r.Status == query.Status);
        }

        var totalCount = await userReportsQuery.CountAsync(cancellationToken);

        // The two Join calls are inner joins, so a report appears only if both its reporting and
        // reported users are found. ReportedUserId is nullable, so the user key is cast to Guid?
        // and reports with no reported user drop out. GroupJoin with SelectMany and DefaultIfEmpty
        // acts as a left join, leaving Reviewer null for unreviewed reports. Page is 1-based: Page
        // 3 with PageSize 20 skips 40 rows and returns rows 41 to 60. ReviewerName has no
        // "Unknown" fallback.
        var reports = await userReportsQuery
            .Join(_context.Users,
                r => r.ReportingUserId,
                u => u.Id,
                (r, reportingUser) => new { Report = r, ReportingUser = reportingUser })
            .Join(_context.Users,
                x => x.Report.ReportedUserId,
                u => (Guid?)u.Id,
                (x, reportedUser) => new { x.Report, x.ReportingUser, ReportedUser = reportedUser })
            .GroupJoin(_context.Users,
                x => x.Report.ReviewedBy,
                u => u.Id,
                (x, reviewers) => new { x.Report, x.ReportingUser, x.ReportedUser, Reviewers = reviewers })
            .SelectMany(x => x.Reviewers.DefaultIfEmpty(),
                (x, reviewer) => new { x.Report, x.ReportingUser, x.ReportedUser, Reviewer = reviewer })
            .OrderByDescending(x => x.Report.CreatedAt)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(x => new UserReportDto
            {
                Id = x.Report.Id,
                ReportingUserId = x.Report.ReportingUserId,
                ReportingUserName = x.ReportingUser.DisplayName ?? x.ReportingUser.UserName ?? "Unknown",
                ReportedUserId = x.Report.ReportedUserId,
                ReportedUserName = x.ReportedUser.DisplayName ?? x.ReportedUser.UserName ?? "Unknown",
                ReportedContentId = x.Report.ReportedContentId,
                ReportedContentType = x.Report.ReportedContentType,
                Reason = x.Report.Reason,
                Details = x.Report.Details,
                Status = x.Report.Status,
                ReviewedBy = x.Report.ReviewedBy,
                ReviewerName = x.Reviewer != null
                    ? (x.Reviewer.DisplayName ?? x.Reviewer.UserName)
                    : null,
                ReviewedAt = x.Report.ReviewedAt,
                ActionTaken = x.Report.ActionTaken,
                ReviewNotes = x.Report.ReviewNotes,
                CreatedAt = x.Report.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // Success is set to true on every path that reaches this point. TotalCount comes from the
        // pre-join count, not from the number of rows returned.
        return new GetUserReportsResult
        {
            Success = true,
            Reports = reports,
            TotalCount = totalCount,
            Page = query.Page,
            PageSize = query.PageSize
        };
    }
}
