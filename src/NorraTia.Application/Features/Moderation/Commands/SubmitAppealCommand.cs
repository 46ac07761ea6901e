/*
 * Validates and records a user's appeal against a moderation action, and returns the new appeal's
 * id inside a Result. HandleAsync first checks the text fields and the organization context. It
 * then rejects a second live appeal for the same action and user, loads the action log entry and
 * builds the appeal from it. Evidence is attached and a named suspension is linked to the appeal,
 * and one SaveChangesAsync call then writes everything. Any exception is logged and returned as a
 * failure Result rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Commands;

public record SubmitAppealCommand : ICommand<Result<Guid>>
{
    public Guid UserId { get; init; }
    public Guid ModerationActionId { get; init; }
    public Guid? SuspensionId { get; init; }
    public string AppealReason { get; init; } = string.Empty;
    public string PlayerStatement { get; init; } = string.Empty;
    public List<string>? EvidenceUrls { get; init; }
    public string? EvidenceDescription { get; init; }
}

public class SubmitAppealCommandHandler : ICommandHandler<SubmitAppealCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SubmitAppealCommandHandler> _logger;

    public SubmitAppealCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<SubmitAppealCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<Guid>> HandleAsync(SubmitAppealCommand command, CancellationToken cancellationToken = default)
    {
        // Every exception in this block is caught below and becomes a Failure, including the
        // InvalidOperationException for a missing organization, so callers only ever receive a
        // Result.
        try
        {
            // Validate command
            if (string.IsNullOrWhiteSpace(command.AppealReason))
            {
                return Result<Guid>.Failure("Appeal reason is required");
            }

            if (string.IsNullOrWhiteSpace(command.PlayerStatement))
            {
                return Result<Guid>.Failure("Player statement is required");
            }

            // Get organization ID from current context
            var organizationId = _currentUserService.OrganizationId;
            // An empty Guid means there is no organization context. The throw lands in the catch,
            // so the caller gets "Failed to submit appeal: Organization context required".
            if (organizationId == Guid.Empty)
            {
                throw new InvalidOperationException("Organization context required");
            }

            // Check if already appealed
            var existingAppeal = await _context.ModerationAppeals
                .AnyAsync(a =>
                    a.ModerationActionId == command.ModerationActionId &&
                    a.UserId == command.UserId &&
                    a.DeletedAt == null,
                    cancellationToken);

            // Only appeals with DeletedAt null count, so the same user may appeal the same action
            // again once an earlier appeal is soft-deleted. This check runs before the action
            // lookup, so a duplicate is reported even when the action no longer exists.
            if (existingAppeal)
            {
                return Result<Guid>.Failure("An appeal has already been submitted for this action");
            }

            // Get moderation action
            var action = await _context.ModerationActionLogs
                .FirstOrDefaultAsync(a => a.Id == command.ModerationActionId, cancellationToken);

            // Returning here leaves nothing added to the context, so no partial appeal is saved.
            if (action == null)
            {
                return Result<Guid>.Failure("Moderation action not found");
            }

            // Create appeal
            var appeal = ModerationAppeal.Create(
                organizationId,
                command.UserId,
                command.ModerationActionId,
                action.ActionType,
                action.CreatedAt,
                action.Reason,
                command.AppealReason,
                command.PlayerStatement,
                command.SuspensionId);

            // Attach evidence
            if (command.EvidenceUrls?.Any() == true)
            {
                // Evidence is attached only when the URL list has at least one entry. A
                // description sent with a null or empty list is dropped.
                appeal.AttachEvidence(command.EvidenceUrls, command.EvidenceDescription);
            }

            // Add only stages the appeal. The suspension change and the appeal are written
            // together by the single SaveChangesAsync call below.
            _context.ModerationAppeals.Add(appeal);

            // Link to suspension if applicable
            if (command.SuspensionId.HasValue)
            {
                var suspension = await _context.UserSuspensions
                    .FirstOrDefaultAsync(s => s.Id == command.SuspensionId.Value, cancellationToken);

                // If no suspension matches the id, linking is skipped without error, and the
                // appeal is still saved carrying that SuspensionId.
                suspension?.LinkAppeal(appeal.Id);
            }

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Appeal {AppealId} submitted by {UserId} for moderation action {ActionId}",
                appeal.Id, command.UserId, command.ModerationActionId);

            return Result<Guid>.Success(appeal.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to submit appeal for action {ActionId} by user {UserId}",
                command.ModerationActionId, command.UserId);
            // The exception message is copied into the failure text, so internal error details
            // reach the caller.
            return Result<Guid>.Failure($"Failed to submit appeal: {ex.Message}");
        }
    }
}
