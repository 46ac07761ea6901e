/*
 * Adjusts a player's reputation within the caller's organization. UpdateReputationCommand carries
 * the target user, a nested change type, a point amount and a reason. The handler loads the
 * player's live reputation for the organization or creates one, applies the change according to
 * its type, and saves. A missing organization returns a failed Result rather than throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Moderation;
namespace NorraTia.Application.Features.Moderation.Commands;

/// <summary>
/// Command to update player reputation score
/// </summary>
public record UpdateReputationCommand : ICommand<Result<bool>>
{
    public Guid UserId { get; init; }
    public ReputationChangeType ChangeType { get; init; }
    /// <summary>
    /// This is the amount for every change type except ActionReceived, and its sign is passed to
    /// ApplyPoints unchanged.
    /// </summary>
    public int Points { get; init; }
    public string Reason { get; init; } = string.Empty;
    public Guid? RelatedEntityId { get; init; }

    public enum ReputationChangeType
    {
        ReportVerified,
        ReportFalse,
        ActionReceived,
        AppealGranted,
        PositiveContribution,
        NegativeContribution,
        ManualAdjustment
    }
}

public class UpdateReputationCommandHandler : ICommandHandler<UpdateReputationCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UpdateReputationCommandHandler> _logger;

    public UpdateReputationCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<UpdateReputationCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(UpdateReputationCommand command, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            return Result<bool>.Failure("Organization context required");
        }

        var reputation = await _context.PlayerReputations
            .FirstOrDefaultAsync(r =>
                r.UserId == command.UserId &&
                r.OrganizationId == organizationId &&
                r.DeletedAt == null, cancellationToken);

        // A new record is only queued here, so it is saved together with the change applied below
        // in one SaveChangesAsync call.
        if (reputation == null)
        {
            // Create new reputation record
            reputation = PlayerReputation.Create(organizationId, command.UserId);
            _context.PlayerReputations.Add(reputation);
        }

        // A received action changes the score by its own fixed amount; every other change type
        // applies Points.
        var pointChange = command.Points;

        switch (command.ChangeType)
        {
            case UpdateReputationCommand.ReputationChangeType.ActionReceived:
                // The literal "warning" is recorded whatever action was actually received, and
                // Points is not applied on this path.
                reputation.RecordModerationAction("warning");
                break;

            case UpdateReputationCommand.ReputationChangeType.PositiveContribution:
                // A positive contribution advances the days-since-violation counter before its
                // points are applied.
                reputation.IncrementDaysSinceViolation();
                reputation.ApplyPoints(pointChange);
                break;

            case UpdateReputationCommand.ReputationChangeType.ReportVerified:
            case UpdateReputationCommand.ReputationChangeType.ReportFalse:
            case UpdateReputationCommand.ReputationChangeType.AppealGranted:
            case UpdateReputationCommand.ReputationChangeType.NegativeContribution:
            case UpdateReputationCommand.ReputationChangeType.ManualAdjustment:
                reputation.ApplyPoints(pointChange);
                break;

            // This is only reached with a value cast outside the enum, such as
            // (ReputationChangeType)99. Returning before the save means a record created above
            // stays queued but is not saved by this call.
            default:
                return Result<bool>.Failure("Invalid change type");
        }

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Reputation updated for user {UserId}: {Points} points ({ChangeType})",
            command.UserId, pointChange, command.ChangeType);

        return Result<bool>.Success(true);
    }
}
