/*
 * Applies a moderator's request to end, extend or shorten one active suspension in the caller's
 * organization. HandleAsync reads the caller's organization and user ids, loads the suspension
 * limited to that organization and excluding soft-deleted rows, then branches on the action.
 * Ending and extending are handed to the suspension service. Shortening is worked out here: it
 * either ends the suspension through the service or writes a new expiry and saves through the
 * database context. Bad input returns a failed Result instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Commands;

/// <summary>
/// Handles updating a suspension (end, extend, reduce).
/// </summary>
public class UpdateSuspensionCommandHandler : ICommandHandler<UpdateSuspensionCommand, Result<bool>>
{
    /// <summary>
    /// Source of suspension rows; a shortened expiry is written to the entity it tracks and saved
    /// through it.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Ends and extends suspensions, and also ends one when a reduction would reach the present.
    /// </summary>
    private readonly ISuspensionService _suspensionService;
    private readonly ILogger<UpdateSuspensionCommandHandler> _logger;

    public UpdateSuspensionCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ISuspensionService suspensionService,
        ILogger<UpdateSuspensionCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _suspensionService = suspensionService;
        _logger = logger;
    }

    /// <summary>
    /// Returns Success(true) only after the chosen action has run; checks go in order:
    /// organization, moderator, existence, activity, then the action's own inputs.
    /// </summary>
    public async Task<Result<bool>> HandleAsync(UpdateSuspensionCommand command, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
            return Result<bool>.Failure("Organization context required");

        var moderatorId = _currentUserService.UserId;
        if (moderatorId == Guid.Empty)
            return Result<bool>.Failure("Moderator context required");

        // Matching on the organization means a suspension from another tenant gives the same
        // not-found failure as an unknown id.
        var suspension = await _context.UserSuspensions
            .FirstOrDefaultAsync(s =>
                s.Id == command.SuspensionId &&
                s.OrganizationId == organizationId &&
                s.DeletedAt == null,
                cancellationToken);

        if (suspension == null)
            return Result<bool>.Failure($"Suspension {command.SuspensionId} not found");

        // Only active suspensions can be changed, so every action below starts from a live
        // suspension.
        if (!suspension.IsActive)
            return Result<bool>.Failure("Cannot modify an inactive suspension");

        switch (command.Action)
        {
            case UpdateSuspensionCommand.UpdateAction.End:
                await _suspensionService.EndSuspensionAsync(command.SuspensionId, moderatorId, command.Reason, cancellationToken);
                _logger.LogInformation("Suspension {SuspensionId} ended by {ModeratorId}", command.SuspensionId, moderatorId);
                break;

            case UpdateSuspensionCommand.UpdateAction.Extend:
                // Null, zero and negative hour counts are turned away before the service is
                // called.
                if (!command.ExtendHours.HasValue || command.ExtendHours.Value <= 0)
                    return Result<bool>.Failure("Extension hours must be specified and positive");

                await _suspensionService.ExtendSuspensionAsync(command.SuspensionId, command.ExtendHours.Value, command.Reason, cancellationToken);
                _logger.LogInformation("Suspension {SuspensionId} extended by {Hours} hours", command.SuspensionId, command.ExtendHours.Value);
                break;

            case UpdateSuspensionCommand.UpdateAction.Reduce:
                if (!command.ReduceHours.HasValue || command.ReduceHours.Value <= 0)
                    return Result<bool>.Failure("Reduction hours must be specified and positive");

                // Permanent suspensions have no end time to pull earlier, so they are rejected
                // first.
                if (suspension.IsPermanent)
                    return Result<bool>.Failure("Cannot reduce a permanent suspension");

                if (!suspension.ExpiresAt.HasValue)
                    return Result<bool>.Failure("Cannot reduce a suspension without an expiry date");

                // Example: an expiry of 10:00 UTC reduced by 3 hours gives 07:00.
                var newExpiresAt = suspension.ExpiresAt.Value.AddHours(-command.ReduceHours.Value);

                // A result equal to or before now ends the suspension instead; for example, 07:00
                // when it is already 08:00. The reason gets a prefix, so the text is not empty
                // even when Reason is.
                if (newExpiresAt <= DateTime.UtcNow)
                {
                    // If reduction would put it in the past, just end it
                    await _suspensionService.EndSuspensionAsync(command.SuspensionId, moderatorId, $"Reduced to immediate end: {command.Reason}", cancellationToken);
                }
                else
                {
                    // Record the new expiry and modification time and persist
                    typeof(UserSuspension).GetProperty(nameof(UserSuspension.ExpiresAt))!.SetValue(suspension, newExpiresAt);
                    // The new expiry was written just above; the modified time is stamped, and
                    // SaveChangesAsync saves both from the tracked entity.
                    suspension.UpdatedAt = DateTime.UtcNow;
                    await _context.SaveChangesAsync(cancellationToken);
                }

                // Logged for both outcomes of a reduction, including the early-end branch.
                _logger.LogInformation("Suspension {SuspensionId} reduced by {Hours} hours", command.SuspensionId, command.ReduceHours.Value);
                break;

            default:
                // Reached for any enum value outside the three defined ones, which a cast from int
                // can produce.
                return Result<bool>.Failure("Invalid action specified");
        }

        return Result<bool>.Success(true);
    }
}
