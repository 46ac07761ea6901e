/*
 * Records a moderator's decision on a moderation appeal and, on approval, ends the suspension tied
 * to the appealed action. The handler needs an organization and a reviewer from the current user.
 * It loads the appeal scoped to that organization, excludes soft-deleted rows, and accepts only
 * appeals that are still submitted or under review. The decision is applied through the appeal
 * entity's own methods, ending the suspension is delegated to the suspension service, and the
 * appeal's new state is persisted by the final save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Commands;

/// <summary>
/// Command to review/process an appeal (approve or deny).
/// </summary>
public record ReviewAppealCommand : ICommand<Result<bool>>
{
    public Guid AppealId { get; init; }
    public bool IsApproved { get; init; }
    public string ReviewNotes { get; init; } = string.Empty;
    public string? ModifiedAction { get; init; }
    public int? ReducedDurationHours { get; init; }
}

/// <summary>
/// Handler for ReviewAppealCommand.
/// </summary>
public class ReviewAppealCommandHandler : ICommandHandler<ReviewAppealCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ISuspensionService _suspensionService;
    private readonly ILogger<ReviewAppealCommandHandler> _logger;

    public ReviewAppealCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ISuspensionService suspensionService,
        ILogger<ReviewAppealCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _suspensionService = suspensionService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(ReviewAppealCommand command, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            return Result<bool>.Failure("Organization context required");
        }

        // The reviewer is always the signed-in user, not a command field. The same id is recorded
        // on the appeal and passed as the one ending the suspension.
        var reviewerId = _currentUserService.UserId;
        if (reviewerId == Guid.Empty)
        {
            return Result<bool>.Failure("Reviewer context required");
        }

        var appeal = await _context.ModerationAppeals
            .FirstOrDefaultAsync(a => a.Id == command.AppealId 
                && a.OrganizationId == organizationId 
                && a.DeletedAt == null, cancellationToken);

        if (appeal is null)
        {
            return Result<bool>.Failure($"Appeal {command.AppealId} not found");
        }

        // Any status other than Submitted or UnderReview counts as already decided. A second
        // review of the same appeal therefore fails and cannot flip the earlier outcome.
        if (appeal.Status != AppealStatus.Submitted && appeal.Status != AppealStatus.UnderReview)
        {
            return Result<bool>.Failure("Appeal has already been reviewed");
        }

        // Update appeal status
        if (command.IsApproved)
        {
            appeal.Approve(reviewerId, command.ReviewNotes, "Your appeal has been approved.", true, false);

            // If approved, end any active suspension
            var suspension = await _context.UserSuspensions
                .FirstOrDefaultAsync(s =>
                    s.ModerationActionId == appeal.ModerationActionId
                    && s.IsActive, cancellationToken);

            if (suspension is not null)
            {
                // The suspension is ended before this handler saves. If the service throws, the
                // exception leaves the method and the save below is not reached, so this handler
                // does not persist the approval.
                await _suspensionService.EndSuspensionAsync(
                    suspension.Id,
                    reviewerId,
                    "Appeal approved: " + command.ReviewNotes,
                    cancellationToken);

                _logger.LogInformation(
                    "Suspension {SuspensionId} ended due to approved appeal {AppealId}",
                    suspension.Id,
                    command.AppealId);
            }
        }
        else
        {
            // A denial touches no suspension. The only change is what appeal.Deny applies, which
            // the save below persists.
            appeal.Deny(reviewerId, command.ReviewNotes, "Your appeal has been denied.");
        }

        await _context.SaveChangesAsync(cancellationToken);

        // The log fires only after the save has returned, so it records decisions that were
        // persisted.
        _logger.LogInformation(
            "Appeal {AppealId} reviewed by {ReviewerId}: Approved={IsApproved}",
            command.AppealId, reviewerId, command.IsApproved);

        return Result<bool>.Success(true);
    }
}
