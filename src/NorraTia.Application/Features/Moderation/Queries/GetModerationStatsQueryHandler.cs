/*
 * Builds a moderation statistics summary for the current user's organization over a date window
 * that defaults to the last 30 days. HandleAsync loads that window's non-deleted player reports
 * and action logs into memory, then counts and groups them in process. Active suspensions and open
 * appeals are counted in the database with no date filter. A failure result is returned instead of
 * stats when no organization is set.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Features.Moderation.Queries;

public class GetModerationStatsQueryHandler : IQueryHandler<GetModerationStatsQuery, Result<ModerationStatsDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetModerationStatsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<Result<ModerationStatsDto>> HandleAsync(GetModerationStatsQuery query, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        // An empty organization id stops the handler before any query runs.
        if (organizationId == Guid.Empty)
            return Result<ModerationStatsDto>.Failure("Organization context required");

        // Each bound defaults on its own, so a query giving only ToDate still starts 30 days
        // before now; both bounds are inclusive in the filters below.
        var fromDate = query.FromDate ?? DateTime.UtcNow.AddDays(-30);
        var toDate = query.ToDate ?? DateTime.UtcNow;

        // Materialising the list lets the total, the status counts, the resolution average and the
        // category grouping all read the same rows.
        var reports = await _context.PlayerReports
            .Where(r => r.OrganizationId == organizationId &&
                r.SubmittedAt >= fromDate && r.SubmittedAt <= toDate &&
                r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var actions = await _context.ModerationActionLogs
            .Where(a => a.OrganizationId == organizationId &&
                a.CreatedAt >= fromDate && a.CreatedAt <= toDate &&
                a.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // This and the appeal count reflect the current state, not the requested window.
        var activeSuspensions = await _context.UserSuspensions
            .CountAsync(s => s.OrganizationId == organizationId && s.IsActive && s.DeletedAt == null, cancellationToken);

        var pendingAppeals = await _context.ModerationAppeals
            .CountAsync(a => a.OrganizationId == organizationId &&
                (a.Status == Domain.Entities.Moderation.AppealStatus.Pending || a.Status == Domain.Entities.Moderation.AppealStatus.UnderReview) &&
                a.DeletedAt == null, cancellationToken);

        // Calculate average resolution time for resolved reports
        var resolvedReports = reports.Where(r => r.ResolvedAt.HasValue).ToList();
        // Hours from submission to resolution, averaged over resolved reports only; reports
        // resolved after 2 and 6 hours give 4, and none gives 0.
        var avgResolutionHours = resolvedReports.Any()
            ? resolvedReports.Average(r => (r.ResolvedAt!.Value - r.SubmittedAt).TotalHours)
            : 0;

        // Group reports by category
        var reportsByCategory = reports
            .GroupBy(r => r.Category.ToString())
            .ToDictionary(g => g.Key, g => g.Count());

        // Group actions by type
        var actionsByType = actions
            .GroupBy(a => a.ActionType)
            .ToDictionary(g => g.Key, g => g.Count());

        // Reports in any status other than these three are counted only in TotalReports.
        var stats = new ModerationStatsDto
        {
            TotalReports = reports.Count,
            PendingReports = reports.Count(r => r.Status == PlayerReportStatus.Pending),
            ResolvedReports = reports.Count(r => r.Status == PlayerReportStatus.Resolved),
            DismissedReports = reports.Count(r => r.Status == PlayerReportStatus.Dismissed),
            TotalActions = actions.Count,
            ActiveSuspensions = activeSuspensions,
            PendingAppeals = pendingAppeals,
            AverageResolutionTimeHours = avgResolutionHours,
            ReportsByCategory = reportsByCategory,
            ActionsByType = actionsByType
        };

        return Result<ModerationStatsDto>.Success(stats);
    }
}
