using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Command to add a comment to a bug report
/// </summary>
public class AddBugReportCommentCommand : ICommand<AddBugReportCommentResult>
{
    /// <summary>
    /// ID of the bug report
    /// </summary>
    public Guid BugReportId { get; set; }

    /// <summary>
    /// ID of the commenting user
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Organization ID
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Comment content (supports markdown)
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Whether this is from an admin
    /// </summary>
    public bool IsFromAdmin { get; set; }

    /// <summary>
    /// Parent comment ID for threaded replies
    /// </summary>
    public Guid? ParentCommentId { get; set; }
}

/// <summary>
/// Result of adding a bug report comment
/// </summary>
public class AddBugReportCommentResult
{
    /// <summary>
    /// Whether the comment was added successfully
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Error message if failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// ID of the created comment
    /// </summary>
    public Guid? CommentId { get; set; }

    /// <summary>
    /// Updated comment count
    /// </summary>
    public int NewCommentCount { get; set; }
}

/// <summary>
/// Handler for AddBugReportCommentCommand
/// </summary>
public class AddBugReportCommentCommandHandler : ICommandHandler<AddBugReportCommentCommand, AddBugReportCommentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IFeedbackNotificationService _notificationService;
    private readonly ILogger<AddBugReportCommentCommandHandler> _logger;

    public AddBugReportCommentCommandHandler(
        IApplicationDbContext context,
        IFeedbackNotificationService notificationService,
        ILogger<AddBugReportCommentCommandHandler> logger)
    {
        _context = context;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<AddBugReportCommentResult> HandleAsync(AddBugReportCommentCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Validate comment content
            if (string.IsNullOrWhiteSpace(command.Content))
            {
                return new AddBugReportCommentResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Comment content is required"
                };
            }

            // Get bug report
            var bugReport = await _context.BugReports
                .FirstOrDefaultAsync(b => b.Id == command.BugReportId && b.DeletedAt == null, cancellationToken);

            if (bugReport == null)
            {
                return new AddBugReportCommentResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Bug report not found"
                };
            }

            // Verify parent comment exists if replying
            if (command.ParentCommentId.HasValue)
            {
                var parentExists = await _context.BugReportComments
                    .AnyAsync(c => c.Id == command.ParentCommentId.Value && c.DeletedAt == null, cancellationToken);

                if (!parentExists)
                {
                    return new AddBugReportCommentResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Parent comment not found"
                    };
                }
            }

            // Create comment
            var comment = BugReportComment.Create(
                command.BugReportId,
                command.UserId,
                command.OrganizationId,
                command.Content,
                command.IsFromAdmin,
                command.ParentCommentId
            );

            _context.BugReportComments.Add(comment);

            // Update bug report comment count
            bugReport.IncrementCommentCount();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} added comment to bug report {BugReportId}",
                command.UserId, command.BugReportId
            );

            // Get followers (excluding the commenter)
            var followerIds = await _context.BugReportFollowers
                .Where(f => f.BugReportId == command.BugReportId && f.NotifyOnComments && f.UserId != command.UserId && f.DeletedAt == null)
                .Select(f => f.UserId)
                .ToListAsync(cancellationToken);

            if (followerIds.Count > 0)
            {
                await _notificationService.NotifyFollowersAboutCommentAsync(
                    followerIds, bugReport.Title, bugReport.PublicId, cancellationToken);
            }

            return new AddBugReportCommentResult
            {
                IsSuccess = true,
                CommentId = comment.Id,
                NewCommentCount = bugReport.CommentCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding comment to bug report {BugReportId}", command.BugReportId);
            return new AddBugReportCommentResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while adding your comment"
            };
        }
    }
}
