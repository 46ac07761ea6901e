/*
 * Applies a moderator's review decision to a non-deleted player report and returns it as a DTO
 * wrapped in a Result. A Duplicate status links the report to another non-deleted report through
 * MarkAsDuplicate, while every other status goes through Review with the reviewer, action text,
 * reason, notes and new status. The flow mirrors assignment: validate, load with navigations,
 * change the entity, commit, reload the Reviewer navigation, map, log, and dispatch a
 * PlayerReportReviewedEvent. Errors come back as Result failures: grouped validation messages,
 * not-found messages, an InvalidOperationException's message, or a generic message.
 */
using AutoMapper;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Events.Moderation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Moderation;

public class ReviewPlayerReportCommand : ICommand<Result<PlayerReportDto>>
{
    public Guid ReportId { get; set; }
    public Guid ReviewerId { get; set; }
    /// <summary>
    /// Chooses the path in HandleAsync: Duplicate requires DuplicateOfReportId, and any other value
    /// is handed to Review.
    /// </summary>
    public PlayerReportStatus NewStatus { get; set; }
    public string? ActionTaken { get; set; }
    public string? ActionReason { get; set; }
    public string? ModeratorNotes { get; set; }
    /// <summary>
    /// Read only when NewStatus is Duplicate; in other cases it is ignored.
    /// </summary>
    public Guid? DuplicateOfReportId { get; set; }
}

public class ReviewPlayerReportCommandHandler
    : ICommandHandler<ReviewPlayerReportCommand, Result<PlayerReportDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IValidator<ReviewPlayerReportCommand> _validator;
    private readonly IDomainEventDispatcher _eventDispatcher;
    private readonly ILogger<ReviewPlayerReportCommandHandler> _logger;

    public ReviewPlayerReportCommandHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IValidator<ReviewPlayerReportCommand> validator,
        IDomainEventDispatcher eventDispatcher,
        ILogger<ReviewPlayerReportCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _validator = validator;
        _eventDispatcher = eventDispatcher;
        _logger = logger;
    }

    public async Task<Result<PlayerReportDto>> HandleAsync(
        ReviewPlayerReportCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Collects all messages per property, so several failed rules on one property end
                // up under a single key.
                var errors = validationResult.Errors
                    .GroupBy(x => x.PropertyName)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.ErrorMessage).ToArray());
                return Result<PlayerReportDto>.ValidationFailure(errors);
            }

            // Unlike assignment, this load also includes Reviewer so the mapped DTO can show who
            // reviewed it.
            var playerReport = await _unitOfWork.PlayerReports.Query()
                .Include(pr => pr.Reporter)
                .Include(pr => pr.ReportedPlayer)
                .Include(pr => pr.AssignedToModerator)
                .Include(pr => pr.Reviewer)
                .FirstOrDefaultAsync(pr => pr.Id == command.ReportId && pr.DeletedAt == null, cancellationToken);

            if (playerReport is null)
            {
                _logger.LogWarning(
                    "Player report not found: {ReportId}",
                    command.ReportId);
                return Result<PlayerReportDto>.Failure("Player report not found.");
            }

            if (command.NewStatus == PlayerReportStatus.Duplicate)
            {
                // Without a target ID the command fails here, before any lookup or change.
                if (command.DuplicateOfReportId is null)
                {
                    return Result<PlayerReportDto>.Failure("DuplicateOfReportId is required when marking report as duplicate.");
                }

                // The original must exist and not be soft-deleted, otherwise nothing is changed.
                var originalReport = await _unitOfWork.PlayerReports.Query()
                    .FirstOrDefaultAsync(pr => pr.Id == command.DuplicateOfReportId.Value && pr.DeletedAt == null, cancellationToken);

                if (originalReport is null)
                {
                    return Result<PlayerReportDto>.Failure("Original report not found.");
                }

                // In this branch only the original's ID reaches the entity; the command's
                // reviewer, action and notes are not applied to the report.
                playerReport.MarkAsDuplicate(command.DuplicateOfReportId.Value);
            }
            else
            {
                // Review may throw InvalidOperationException for a disallowed change, which the
                // first catch turns into a failure carrying its message.
                playerReport.Review(
                    command.ReviewerId,
                    command.ActionTaken,
                    command.ActionReason,
                    command.ModeratorNotes,
                    command.NewStatus);
            }

            await _unitOfWork.CommitAsync(cancellationToken);

            // Queries the report again including Reviewer, so the tracked entity's Reviewer
            // navigation is populated after the review before mapping.
            await _unitOfWork.PlayerReports.Query()
                .Include(pr => pr.Reviewer)
                .Where(pr => pr.Id == playerReport.Id)
                .LoadAsync(cancellationToken);

            var result = _mapper.Map<PlayerReportDto>(playerReport);

            _logger.LogInformation(
                "Player report reviewed: {ReportId} by {ReviewerId} - Status: {Status}",
                playerReport.Id, command.ReviewerId, command.NewStatus);

            // Turns the status into the event's string; ActionTaken, Dismissed and Duplicate keep
            // their names, and any other status value becomes "Reviewed".
            var reportStatus = command.NewStatus switch
            {
                PlayerReportStatus.ActionTaken => "ActionTaken",
                PlayerReportStatus.Dismissed => "Dismissed",
                PlayerReportStatus.Duplicate => "Duplicate",
                _ => "Reviewed"
            };

            // Reviewer, action taken and notes come from the command rather than the entity, so in
            // the duplicate branch the event still carries them; ActionReason is not part of the
            // event.
            var evt = new PlayerReportReviewedEvent(
                playerReport.Id,
                playerReport.OrganizationId,
                playerReport.ReporterId,
                playerReport.ReportedPlayerId,
                command.ReviewerId,
                reportStatus,
                playerReport.Title,
                command.ActionTaken,
                command.ModeratorNotes,
                DateTime.UtcNow);
            // Dispatch happens after the commit, so a failing dispatch returns a failure result
            // even though the review is already saved.
            await _eventDispatcher.DispatchAsync(evt, cancellationToken);

            return Result<PlayerReportDto>.Success(result);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Invalid operation reviewing report {ReportId}", command.ReportId);
            // Passes the domain rule's message straight back to the caller.
            return Result<PlayerReportDto>.Failure(ex.Message);
        }
        catch (Exception ex)
        {
            // Other errors are logged in full, while the caller only gets a generic message.
            _logger.LogError(ex, "Error reviewing player report: {ReportId}", command.ReportId);
            return Result<PlayerReportDto>.Failure("An error occurred while reviewing the report.");
        }
    }
}
