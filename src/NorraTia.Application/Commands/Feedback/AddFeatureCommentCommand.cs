using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Command to add a comment to a feature request
/// </summary>
public class AddFeatureCommentCommand : ICommand<AddFeatureCommentResult>
{
    /// <summary>
    /// ID of the feature request
    /// </summary>
    public Guid FeatureRequestId { get; set; }

    /// <summary>
    /// ID of the commenting user
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Organization ID
    /// </summary>
    public Guid? OrganizationId { get; set; }

    /// <summary>
    /// Comment content (Markdown supported)
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Optional parent comment ID for threading
    /// </summary>
    public Guid? ParentCommentId { get; set; }

    /// <summary>
    /// Flagged to be an official team response
    /// </summary>
    public bool IsOfficialResponse { get; set; }
}

/// <summary>
/// Result of adding a comment
/// </summary>
public class AddFeatureCommentResult
{
    /// <summary>
    /// Whether the operation succeeded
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
}

/// <summary>
/// Handler for AddFeatureCommentCommand
/// </summary>
public class AddFeatureCommentCommandHandler : ICommandHandler<AddFeatureCommentCommand, AddFeatureCommentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IFeedbackSanitizer _sanitizer;
    private readonly ILogger<AddFeatureCommentCommandHandler> _logger;

    public AddFeatureCommentCommandHandler(
        IApplicationDbContext context,
        IFeedbackSanitizer sanitizer,
        ILogger<AddFeatureCommentCommandHandler> logger)
    {
        _context = context;
        _sanitizer = sanitizer;
        _logger = logger;
    }

    /// <summary>
    /// Order: validate content, check the feature request, check the parent, sanitize, create,
    /// save. Any exception becomes a failed result instead of propagating.
    /// </summary>
    public async Task<AddFeatureCommentResult> HandleAsync(AddFeatureCommentCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // This check runs on the raw content, before sanitizing. Null, empty and
            // whitespace-only text are rejected.
            if (string.IsNullOrWhiteSpace(command.Content))
            {
                return new AddFeatureCommentResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Comment content is required"
                };
            }

            // 1. Verify Feature exists
            var featureExists = await _context.FeatureRequests
                .AnyAsync(f => f.Id == command.FeatureRequestId && f.DeletedAt == null, cancellationToken);

            // Soft-deleted feature requests count as not found.
            if (!featureExists)
            {
                return new AddFeatureCommentResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Feature request not found"
                };
            }

            // 2. Verify Parent Comment if threading
            if (command.ParentCommentId.HasValue)
            {
                // The parent must belong to the same feature request and must not be soft-deleted.
                // A reply therefore cannot attach to another request's thread.
                var parentExists = await _context.FeatureComments
                    .AnyAsync(c => c.Id == command.ParentCommentId && 
                                   c.FeatureRequestId == command.FeatureRequestId && 
                                   c.DeletedAt == null, cancellationToken);

                if (!parentExists)
                {
                    return new AddFeatureCommentResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Parent comment not found"
                    };
                }
            }

            // 3. Sanitize Input
            var cleanContent = _sanitizer.SanitizeText(command.Content);

            // 4. Create Entity
            var comment = FeatureComment.Create(
                command.FeatureRequestId,
                command.UserId,
                cleanContent,
                command.ParentCommentId,
                command.IsOfficialResponse
            );

            // The stored comment holds the sanitized text. The raw command.Content is not
            // persisted.
            _context.FeatureComments.Add(comment);
            // Only the comment row is added here. No counter on the feature request is changed in
            // this save.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Comment added to feature {FeatureId} by user {UserId}", 
                command.FeatureRequestId, command.UserId);

            return new AddFeatureCommentResult
            {
                IsSuccess = true,
                CommentId = comment.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding comment to feature {FeatureId}", command.FeatureRequestId);
            // The exception detail is logged only. Callers receive this fixed message.
            return new AddFeatureCommentResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while adding your comment"
            };
        }
    }
}
