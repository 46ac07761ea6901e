/*
 * Marks an active inspection schedule as completed on a given date and returns the updated
 * schedule as a DTO. The handler checks the tenant and loads the schedule with its Equipment for
 * the current organization. It rejects the schedule if it is missing, deleted or inactive.
 * Otherwise it hands the date to the entity's RecordCompletion, saves, and maps the result with
 * the mapper shared from CreateInspectionScheduleCommandHandler.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to record inspection completion, recalculating the next due date.
/// </summary>
public class RecordInspectionCompletionCommand : ICommand<Result<InspectionScheduleDto>>
{
    public Guid ScheduleId { get; init; }
    /// <summary>
    /// The date is passed straight to RecordCompletion; this handler applies no range or
    /// future-date check of its own.
    /// </summary>
    public DateTime CompletedDate { get; init; }
}

/// <summary>
/// Handler for RecordInspectionCompletionCommand.
/// </summary>
public class RecordInspectionCompletionCommandHandler : ICommandHandler<RecordInspectionCompletionCommand, Result<InspectionScheduleDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<RecordInspectionCompletionCommandHandler> _logger;

    public RecordInspectionCompletionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<RecordInspectionCompletionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<InspectionScheduleDto>> HandleAsync(RecordInspectionCompletionCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        if (organizationId == Guid.Empty)
        {
            return Result<InspectionScheduleDto>.Failure("No organization context available");
        }

        // Equipment is eagerly loaded so the navigation is populated when the schedule reaches the
        // mapper after saving.
        var schedule = await _context.InspectionSchedules
            .Include(s => s.Equipment)
            .FirstOrDefaultAsync(s => s.Id == command.ScheduleId && s.OrganizationId == organizationId && s.DeletedAt == null, cancellationToken);

        if (schedule == null)
        {
            return Result<InspectionScheduleDto>.Failure($"Inspection schedule {command.ScheduleId} not found");
        }

        // An inactive schedule is refused before any change is made, so nothing is saved in that
        // case.
        if (!schedule.IsActive)
        {
            return Result<InspectionScheduleDto>.Failure($"Inspection schedule {command.ScheduleId} is not active");
        }

        schedule.RecordCompletion(command.CompletedDate);

        await _context.SaveChangesAsync(cancellationToken);

        var dto = CreateInspectionScheduleCommandHandler.MapToDto(schedule);

        // NextDueDate is read after RecordCompletion and the save, so the log shows the value the
        // entity now holds.
        _logger.LogInformation(
            "Recorded inspection completion for schedule {ScheduleId}, next due {NextDueDate} in organization {OrganizationId}",
            command.ScheduleId, schedule.NextDueDate, organizationId);

        return Result<InspectionScheduleDto>.Success(dto);
    }
}
