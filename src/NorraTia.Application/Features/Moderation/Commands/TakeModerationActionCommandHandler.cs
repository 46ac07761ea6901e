/*
 * Records a moderator's action against a player and applies its side effects. HandleAsync checks
 * the reason and the caller's organization and user, then queues an action log. It can also
 * resolve the organization's matching report and queue a suspension linked to the log. It then
 * records the action on the player's reputation, creating that record when none exists. One
 * SaveChangesAsync call writes everything, and errors inside the try become a failed Result
 * carrying the exception message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Commands;

public class TakeModerationActionCommandHandler : ICommandHandler<TakeModerationActionCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<TakeModerationActionCommandHandler> _logger;

    public TakeModerationActionCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<TakeModerationActionCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<Guid>> HandleAsync(
        TakeModerationActionCommand command,
        CancellationToken cancellationToken = default)
    {
        // A whitespace-only reason fails the same way as an empty one, before any database work is
        // done.
        if (string.IsNullOrWhiteSpace(command.Reason))
        {
            return Result<Guid>.Failure("Reason is required");
        }

        // These checks sit outside the try, so a missing organization or user reaches the caller
        // as an InvalidOperationException, not as a failed Result.
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
            throw new InvalidOperationException("Organization context required");

        var moderatorId = _currentUserService.UserId;
        if (moderatorId == Guid.Empty)
            throw new InvalidOperationException("Moderator context required");

        try
        {
            // Get target player's previous action count
            var previousActionCount = await _context.ModerationActionLogs
                .CountAsync(a =>
                    a.TargetUserId == command.TargetUserId &&
                    a.DeletedAt == null,
                    cancellationToken);

            // Create moderation action log
            var actionLog = ModerationActionLog.Create(
                organizationId,
                command.TargetUserId,
                moderatorId,
                command.ActionType,
                command.Reason,
                command.DurationHours.HasValue ? command.DurationHours.Value * 60 : null, // Convert hours to minutes
                command.InternalNotes);

            _context.ModerationActionLogs.Add(actionLog);

            // Update report if provided
            if (command.ReportId.HasValue)
            {
                var report = await _context.PlayerReports
                    .FirstOrDefaultAsync(r =>
                        r.Id == command.ReportId.Value &&
                        r.OrganizationId == organizationId,
                        cancellationToken);

                // Because the lookup also filters by organization, a report id from another
                // organization is skipped silently, just like an unknown id, and the action still
                // succeeds.
                if (report != null)
                {
                    report.Status = PlayerReportStatus.Resolved;
                    report.ActionTaken = command.ActionType;
                    report.ActionReason = command.Reason;
                    report.ReviewedBy = moderatorId;
                    report.ReviewedAt = DateTime.UtcNow;
                    report.ResolvedAt = DateTime.UtcNow;
                    report.UpdatedAt = DateTime.UtcNow;
                }
            }

            // Create suspension if needed
            if (command.CreateSuspension)
            {
                // For example "ChatMute" lowercases to "chatmute" and maps to ChatMute, while
                // unmatched types such as "warning" fall back to TempBan.
                var suspensionType = MapActionToSuspensionType(command.ActionType);

                // TryParse is case-sensitive and returns false on null or unknown text, so a
                // missing or misspelled scope becomes Global.
                var suspensionScope = Enum.TryParse<SuspensionScope>(command.SuspensionScope, out var scope)
                    ? scope
                    : SuspensionScope.Global;

                // The suspension links to the log through actionLog.Id and uses the reason as its
                // public message when none is given. It gets no expiry when DurationHours is null.
                // With DurationHours 24, the expiry is now plus 24 hours, while the log stores
                // 1440 minutes.
                var suspension = UserSuspension.Create(
                    organizationId,
                    command.TargetUserId,
                    actionLog.Id,
                    suspensionType,
                    suspensionScope,
                    command.Reason,
                    command.PublicMessage ?? command.Reason,
                    command.DurationHours.HasValue
                        ? DateTime.UtcNow.AddHours(command.DurationHours.Value)
                        : null);

                _context.UserSuspensions.Add(suspension);
            }

            // Update player reputation
            var reputation = await _context.PlayerReputations
                .FirstOrDefaultAsync(r =>
                    r.UserId == command.TargetUserId &&
                    r.OrganizationId == organizationId &&
                    r.DeletedAt == null,
                    cancellationToken);

            // Only a live reputation in this organization is updated; otherwise a new record gets
            // the same action and is queued for insert.
            if (reputation != null)
            {
                reputation.RecordModerationAction(command.ActionType);
            }
            else
            {
                // Create new reputation record
                var newReputation = PlayerReputation.Create(organizationId, command.TargetUserId);
                newReputation.RecordModerationAction(command.ActionType);
                _context.PlayerReputations.Add(newReputation);
            }

            // Nothing queued above is written before this call; if it throws, the catch returns a
            // failure and no success is logged.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Moderation action {ActionType} taken against {TargetUserId} by {ModeratorId}. Action ID: {ActionId}",
                command.ActionType, command.TargetUserId, moderatorId, actionLog.Id);

            return Result<Guid>.Success(actionLog.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to take moderation action {ActionType} against {TargetUserId}",
                command.ActionType, command.TargetUserId);
            return Result<Guid>.Failure($"Failed to take moderation action: {ex.Message}");
        }
    }

    /// <summary>
    /// ToLower uses the current culture. A null actionType throws here, inside HandleAsync's try,
    /// and so ends as a failed Result.
    /// </summary>
    private static SuspensionType MapActionToSuspensionType(string actionType)
    {
        return actionType.ToLower() switch
        {
            "mute" or "chatmute" => SuspensionType.ChatMute,
            "featureban" => SuspensionType.FeatureBan,
            "tempban" => SuspensionType.TempBan,
            "ban" or "permanentban" => SuspensionType.PermanentBan,
            "shadowban" => SuspensionType.ShadowBan,
            _ => SuspensionType.TempBan
        };
    }
}
