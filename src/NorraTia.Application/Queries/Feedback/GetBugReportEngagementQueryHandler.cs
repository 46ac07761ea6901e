/*
 * Builds the engagement view of one bug report for one user. It runs four queries in sequence: the
 * report itself, the user's vote, the user's follower row, and the report's comments. The totals
 * come from counters stored on the report, not from the rows loaded here. The user-specific flags
 * come from the vote and follower rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Handler for GetBugReportEngagementQuery
/// </summary>
public class GetBugReportEngagementQueryHandler : IQueryHandler<GetBugReportEngagementQuery, GetBugReportEngagementResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetBugReportEngagementQueryHandler> _logger;

    public GetBugReportEngagementQueryHandler(
        IApplicationDbContext context,
        ILogger<GetBugReportEngagementQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetBugReportEngagementResult> HandleAsync(
        GetBugReportEngagementQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only the soft-delete check is applied here, along with any global query filters on
            // the context. There is no organization check, so the result depends on what those
            // filters allow. Stopping early on null avoids the three later queries.
            var bugReport = await _context.BugReports
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    b => b.Id == query.BugReportId && b.DeletedAt == null,
                    cancellationToken);

            if (bugReport == null)
            {
                return new GetBugReportEngagementResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Bug report not found"
                };
            }

            // Only existence matters, so AnyAsync avoids loading the vote row.
            var hasVotedMeToo = await _context.BugReportVotes
                .AnyAsync(v => v.BugReportId == query.BugReportId
                    && v.UserId == query.UserId
                    && v.DeletedAt == null, cancellationToken);

            // The follower row does double duty: its presence sets IsFollowing, and its flags give
            // the notification settings.
            var follower = await _context.BugReportFollowers
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.BugReportId == query.BugReportId
                    && f.UserId == query.UserId
                    && f.DeletedAt == null, cancellationToken);

            // Comments come back oldest first as a flat list. Replies are linked only through
            // ParentCommentId, so any nesting is left to the caller. UserName and UserAvatarUrl
            // are not set here, so they keep the DTO defaults of an empty string and null.
            var comments = await _context.BugReportComments
                .AsNoTracking()
                .Where(c => c.BugReportId == query.BugReportId && c.DeletedAt == null)
                .OrderBy(c => c.CreatedAt)
                .Select(c => new BugReportCommentDto
                {
                    Id = c.Id,
                    UserId = c.UserId,
                    Content = c.Content,
                    IsFromAdmin = c.IsFromAdmin,
                    ParentCommentId = c.ParentCommentId,
                    CreatedAt = c.CreatedAt
                })
                .ToListAsync(cancellationToken);

            // When the user does not follow the report, both notification flags fall back to
            // false.
            return new GetBugReportEngagementResult
            {
                IsSuccess = true,
                HasVotedMeToo = hasVotedMeToo,
                IsFollowing = follower != null,
                NotifyOnStatusChange = follower?.NotifyOnStatusChange ?? false,
                NotifyOnComments = follower?.NotifyOnComments ?? false,
                MeTooCount = bugReport.MeTooCount,
                FollowerCount = bugReport.FollowerCount,
                CommentCount = bugReport.CommentCount,
                Comments = comments
            };
        }
        catch (Exception ex)
        {
            // As in the other handlers, the exception is logged with the report id and turned into
            // a failed result, so callers never see it thrown.
            _logger.LogError(ex, "Error getting engagement for bug report {BugReportId}", query.BugReportId);
            return new GetBugReportEngagementResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching engagement data"
            };
        }
    }
}
