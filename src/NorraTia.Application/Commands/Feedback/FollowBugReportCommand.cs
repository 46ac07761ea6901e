/*
 * Makes a user follow a bug report, or updates their notification choices if they already follow
 * it. The handler loads the report and any existing follower row, in both cases ignoring rows
 * whose DeletedAt is set. An existing follower only has its preferences changed. A new follower is
 * added and the report's follower count raised, with both changes sent in one SaveChangesAsync
 * call. Exceptions are logged and returned as a failed result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Follow a bug report command
/// </summary>
public class FollowBugReportCommand : ICommand<FollowBugReportResult>
{
    public Guid BugReportId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// Only copied onto a newly created follower record; neither lookup filters on it.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public bool NotifyOnStatusChange { get; set; } = true;
    /// <summary>
    /// By default a follower is notified of status changes but not of comments.
    /// </summary>
    public bool NotifyOnComments { get; set; } = false;
}

public class FollowBugReportResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsNowFollowing { get; set; }
    /// <summary>
    /// Read from the report entity after the save, so in the new-follower path it already includes
    /// the increment.
    /// </summary>
    public int NewFollowerCount { get; set; }
}

public class FollowBugReportCommandHandler : ICommandHandler<FollowBugReportCommand, FollowBugReportResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<FollowBugReportCommandHandler> _logger;

    public FollowBugReportCommandHandler(
        IApplicationDbContext context,
        ILogger<FollowBugReportCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<FollowBugReportResult> HandleAsync(FollowBugReportCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Find the bug report
            var bugReport = await _context.BugReports
                .FirstOrDefaultAsync(b => b.Id == command.BugReportId && b.DeletedAt == null, cancellationToken);

            if (bugReport == null)
            {
                return new FollowBugReportResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Bug report not found"
                };
            }

            // Check if already following
            var existingFollower = await _context.BugReportFollowers
                .FirstOrDefaultAsync(f => f.BugReportId == command.BugReportId
                    && f.UserId == command.UserId
                    && f.DeletedAt == null, cancellationToken);

            // Following again leaves the count alone. If FollowerCount is 3 and the user already
            // follows, the preferences are overwritten with the command's values and 3 is
            // returned.
            if (existingFollower != null)
            {
                // Already following - update preferences
                existingFollower.UpdateNotificationPreferences(
                    command.NotifyOnStatusChange,
                    command.NotifyOnComments);

                await _context.SaveChangesAsync(cancellationToken);

                return new FollowBugReportResult
                {
                    IsSuccess = true,
                    IsNowFollowing = true,
                    NewFollowerCount = bugReport.FollowerCount
                };
            }

            // Create new follower
            var follower = BugReportFollower.Create(
                command.BugReportId,
                command.UserId,
                command.OrganizationId,
                command.NotifyOnStatusChange,
                command.NotifyOnComments);

            // Adding the follower and incrementing the count both happen before the single save
            // below, so they go to the database in the same call.
            _context.BugReportFollowers.Add(follower);

            // Increment follower count
            bugReport.IncrementFollowerCount();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} followed bug report {BugReportId}",
                command.UserId, command.BugReportId);

            return new FollowBugReportResult
            {
                IsSuccess = true,
                IsNowFollowing = true,
                NewFollowerCount = bugReport.FollowerCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error following bug report {BugReportId}", command.BugReportId);
            return new FollowBugReportResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while following the bug report"
            };
        }
    }
}
