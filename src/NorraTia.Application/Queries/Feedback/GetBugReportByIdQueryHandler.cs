/*
 * Loads one non-deleted bug report as a BugReportDetailDto, optionally across all organizations
 * and optionally restricted to one organization. The query is built in steps: pick the base
 * source, add the organization filter, then project inside the database. Debug-context fields are
 * included only on request. A missing report and a failure both return IsSuccess false with a
 * message rather than throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Handler for getting a single bug report by ID
/// </summary>
public class GetBugReportByIdQueryHandler : IQueryHandler<GetBugReportByIdQuery, GetBugReportByIdResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetBugReportByIdQueryHandler> _logger;

    public GetBugReportByIdQueryHandler(
        IApplicationDbContext context,
        ILogger<GetBugReportByIdQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetBugReportByIdResult> HandleAsync(
        GetBugReportByIdQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            IQueryable<Domain.Entities.BugReport> baseQuery;

            // IgnoreQueryFilters drops every global query filter configured on the context for
            // BugReport. The DeletedAt check is repeated in both branches so soft-deleted reports
            // stay hidden either way.
            if (query.IncludeAllOrganizations)
            {
                baseQuery = _context.BugReports
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .Where(b => b.Id == query.BugReportId && b.DeletedAt == null);
            }
            else
            {
                baseQuery = _context.BugReports
                    .AsNoTracking()
                    .Where(b => b.Id == query.BugReportId && b.DeletedAt == null);
            }

            // This is applied after either branch, so an admin query with IncludeAllOrganizations
            // can still be pinned to one organization. A report in another organization then looks
            // the same as a missing one.
            if (query.OrganizationId.HasValue)
            {
                baseQuery = baseQuery.Where(b => b.OrganizationId == query.OrganizationId.Value);
            }

            // The projection runs in the database, so only the listed columns are read. When
            // IncludeDetailedContext is false, console errors, network failures, breadcrumbs,
            // local storage, performance metrics and internal notes come back null.
            // RelatedBugReportIds is always included.
            var detailDto = await baseQuery
                .Select(b => new BugReportDetailDto
                {
                    Id = b.Id,
                    PublicId = b.PublicId,
                    OrganizationId = b.OrganizationId,
                    ReportedByUserId = b.ReportedByUserId,
                    Title = b.Title,
                    Description = b.Description,
                    Category = b.Category,
                    Severity = b.Severity,
                    PageUrl = b.PageUrl,
                    BrowserInfo = b.BrowserInfo,
                    ViewportSize = b.ViewportSize,
                    ScreenshotBlobUrl = b.ScreenshotBlobUrl,
                    ScreenshotThumbnailUrl = b.ScreenshotThumbnailUrl,
                    Status = b.Status,
                    Priority = b.Priority,
                    AssignedTo = b.AssignedTo,
                    ResolvedAt = b.ResolvedAt,
                    Resolution = b.Resolution,
                    LinkedIssueUrl = b.LinkedIssueUrl,
                    FixedInVersion = b.FixedInVersion,
                    FixedInBuild = b.FixedInBuild,
                    ReleaseNotesUrl = b.ReleaseNotesUrl,
                    IsPublic = b.IsPublic,
                    MeTooCount = b.MeTooCount,
                    FollowerCount = b.FollowerCount,
                    CommentCount = b.CommentCount,
                    CreatedAt = b.CreatedAt,
                    UpdatedAt = b.UpdatedAt,
                    // Debug context
                    ConsoleErrors = query.IncludeDetailedContext ? b.ConsoleErrors : null,
                    NetworkFailures = query.IncludeDetailedContext ? b.NetworkFailures : null,
                    UserBreadcrumbs = query.IncludeDetailedContext ? b.UserBreadcrumbs : null,
                    LocalStorageSnapshot = query.IncludeDetailedContext ? b.LocalStorageSnapshot : null,
                    PerformanceMetrics = query.IncludeDetailedContext ? b.PerformanceMetrics : null,
                    InternalNotes = query.IncludeDetailedContext ? b.InternalNotes : null,
                    RelatedBugReportIds = b.RelatedBugReportIds
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Null covers three cases: an unknown id, a soft-deleted report, and an organization
            // mismatch. All of them get the same message.
            if (detailDto == null)
            {
                return new GetBugReportByIdResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Bug report not found"
                };
            }

            return new GetBugReportByIdResult
            {
                IsSuccess = true,
                BugReport = detailDto
            };
        }
        catch (Exception ex)
        {
            // The id is logged as a structured property so the failing report can be traced, while
            // the caller gets only a generic message.
            _logger.LogError(ex, "Error getting bug report {BugReportId}", query.BugReportId);
            return new GetBugReportByIdResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching the bug report"
            };
        }
    }
}
