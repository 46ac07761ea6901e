/*
 * Returns one page of an organization's player reports as flat rows for a moderation queue.
 * HandleAsync reads the caller's organization from the current-user service and builds a query
 * over that organization's reports that have no DeletedAt value. It then narrows the query by
 * status and priority, sorts and pages it, and projects each report to a row. The query runs
 * against the database only at ToListAsync. If there is no organization context, it returns a
 * failure result instead of rows.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Queries;

/// <summary>
/// Query to get the moderation queue
/// </summary>
public record GetModerationQueueQuery : IQuery<Result<List<ModerationQueueItemDto>>>
{
    /// <summary>
    /// Filter by report status
    /// </summary>
    public string? StatusFilter { get; init; }

    /// <summary>
    /// Filter by report priority
    /// </summary>
    public string? PriorityFilter { get; init; }

    /// <summary>
    /// Pagination: skip items
    /// </summary>
    public int Skip { get; init; } = 0;

    /// <summary>
    /// Pagination: take items
    /// </summary>
    public int Take { get; init; } = 50;
}

/// <summary>
/// Handler for GetModerationQueueQuery
/// </summary>
public class GetModerationQueueQueryHandler : IQueryHandler<GetModerationQueueQuery, Result<List<ModerationQueueItemDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetModerationQueueQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<Result<List<ModerationQueueItemDto>>> HandleAsync(
        GetModerationQueueQuery query,
        CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Guid.Empty counts as no organization. Returning early means the report query never runs
        // without the organization filter.
        if (organizationId == Guid.Empty)
        {
            return Result<List<ModerationQueueItemDto>>.Failure("Organization context required");
        }

        // Every later filter is added on top of this organization and soft-delete condition, so no
        // filter combination can widen the query past it.
        var reportsQuery = _context.PlayerReports
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null);

        // Apply status filter
        if (!string.IsNullOrEmpty(query.StatusFilter) &&
            Enum.TryParse<PlayerReportStatus>(query.StatusFilter, out var status))
        {
            // If TryParse rejects StatusFilter, the else branch applies instead of a failure. For
            // example, a value matching no enum name still returns the default pending and
            // under-review queue.
            reportsQuery = reportsQuery.Where(r => r.Status == status);
        }
        else
        {
            // By default, show pending and under review reports
            reportsQuery = reportsQuery.Where(r =>
                r.Status == PlayerReportStatus.Pending ||
                r.Status == PlayerReportStatus.UnderReview);
        }

        // Apply priority filter
        if (!string.IsNullOrEmpty(query.PriorityFilter))
        {
            // Priority is compared as a raw string with no parsing. A value that matches no report
            // gives an empty list rather than a failure.
            reportsQuery = reportsQuery.Where(r => r.Priority == query.PriorityFilter);
        }

        // Sort by severity (descending) then by submitted date (oldest first)
        var items = await reportsQuery
            .OrderByDescending(r => r.Severity)
            .ThenBy(r => r.SubmittedAt)
            .Skip(query.Skip)
            .Take(query.Take)
            .Select(r => new ModerationQueueItemDto
            {
                Id = r.Id,
                ReportId = r.Id,
                ReporterName = r.IsAnonymous ? "Anonymous" : r.Reporter.DisplayName ?? "Unknown",
                ReportedUserName = r.ReportedPlayer.DisplayName ?? "Unknown",
                Category = r.Category.ToString(),
                Severity = r.Severity.ToString(),
                Status = r.Status.ToString(),
                Title = r.Title,
                SubmittedAt = r.SubmittedAt,
                AssignedToId = r.AssignedToModeratorId,
                AssignedToName = r.AssignedToModerator != null
                    ? r.AssignedToModerator.DisplayName
                    : null
            })
            .ToListAsync(cancellationToken);

        // An empty page, from filters or a Skip past the end, is still a success.
        return Result<List<ModerationQueueItemDto>>.Success(items);
    }
}
