/*
 * Assigns an existing, non-deleted player report to a moderator and returns the report as a DTO
 * wrapped in a Result. The handler runs the injected validator first (AssignPlayerReportValidator
 * below requires both IDs), loads the report with its reporter, reported player and assigned
 * moderator, and calls the report's Assign method. It then commits, reloads the moderator
 * navigation, maps, logs and dispatches a PlayerReportAssignedEvent. Failures come back as Result
 * values, not exceptions: validation errors grouped by property, a not-found message, an
 * InvalidOperationException's own message, or a generic message for anything else.
 */
using AutoMapper;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Events.Moderation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Moderation;

public class AssignPlayerReportCommand : ICommand<Result<PlayerReportDto>>
{
    public Guid ReportId { get; set; }
    public Guid ModeratorId { get; set; }
}

public class AssignPlayerReportCommandHandler
    : ICommandHandler<AssignPlayerReportCommand, Result<PlayerReportDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IValidator<AssignPlayerReportCommand> _validator;
    private readonly IDomainEventDispatcher _eventDispatcher;
    private readonly ILogger<AssignPlayerReportCommandHandler> _logger;

    public AssignPlayerReportCommandHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IValidator<AssignPlayerReportCommand> validator,
        IDomainEventDispatcher eventDispatcher,
        ILogger<AssignPlayerReportCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _validator = validator;
        _eventDispatcher = eventDispatcher;
        _logger = logger;
    }

    public async Task<Result<PlayerReportDto>> HandleAsync(
        AssignPlayerReportCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Collects all messages per property, so two failed rules on ReportId give one
                // entry "ReportId" holding both messages.
                var errors = validationResult.Errors
                    .GroupBy(x => x.PropertyName)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.ErrorMessage).ToArray());
                return Result<PlayerReportDto>.ValidationFailure(errors);
            }

            // A report with DeletedAt set is treated as missing; the includes give the mapper the
            // related users it needs.
            var playerReport = await _unitOfWork.PlayerReports.Query()
                .Include(pr => pr.Reporter)
                .Include(pr => pr.ReportedPlayer)
                .Include(pr => pr.AssignedToModerator)
                .FirstOrDefaultAsync(pr => pr.Id == command.ReportId && pr.DeletedAt == null, cancellationToken);

            if (playerReport is null)
            {
                _logger.LogWarning(
                    "Player report not found: {ReportId}",
                    command.ReportId);
                return Result<PlayerReportDto>.Failure("Player report not found.");
            }

            // Assign changes the tracked entity in memory; an InvalidOperationException it throws
            // reaches the first catch, and its message goes back to the caller.
            playerReport.Assign(command.ModeratorId);

            await _unitOfWork.CommitAsync(cancellationToken);

            // Queries the report again including AssignedToModerator, so the tracked entity's
            // navigation is populated for the newly assigned moderator before mapping; LoadAsync
            // only brings rows into the context and returns nothing.
            await _unitOfWork.PlayerReports.Query()
                .Include(pr => pr.AssignedToModerator)
                .Where(pr => pr.Id == playerReport.Id)
                .LoadAsync(cancellationToken);

            var result = _mapper.Map<PlayerReportDto>(playerReport);

            _logger.LogInformation(
                "Player report assigned: {ReportId} to moderator {ModeratorId}",
                playerReport.Id, command.ModeratorId);

            // The event is built and dispatched only after the commit, so it never describes an
            // unsaved assignment; if dispatch throws, the assignment stays saved but the caller
            // still gets a failure result.
            var evt = new PlayerReportAssignedEvent(
                playerReport.Id,
                playerReport.OrganizationId,
                command.ModeratorId,
                playerReport.ReportedPlayerId,
                playerReport.Title,
                playerReport.Severity.ToString(),
                DateTime.UtcNow)
;
            await _eventDispatcher.DispatchAsync(evt, cancellationToken);

            return Result<PlayerReportDto>.Success(result);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Invalid operation assigning report {ReportId}", command.ReportId);
            // Exposes the domain rule's message unchanged, for example when Assign rejects the
            // report's current state.
            return Result<PlayerReportDto>.Failure(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other error is logged with its details, while the caller only sees a generic
            // message.
            _logger.LogError(ex, "Error assigning player report: {ReportId}", command.ReportId);
            return Result<PlayerReportDto>.Failure("An error occurred while assigning the report.");
        }
    }
}

public class AssignPlayerReportValidator : AbstractValidator<AssignPlayerReportCommand>
{
    public AssignPlayerReportValidator()
    {
        // For a Guid, NotEmpty rejects Guid.Empty, so a default-constructed command fails both
        // rules.
        RuleFor(x => x.ReportId)
            .NotEmpty().WithMessage("Report ID is required");

        RuleFor(x => x.ModeratorId)
            .NotEmpty().WithMessage("Moderator ID is required");
    }
}
