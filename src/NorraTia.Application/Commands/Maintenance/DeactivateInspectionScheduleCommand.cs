/*
 * Marks one inspection schedule as inactive for the current organization and returns its updated
 * DTO. The handler loads the schedule together with its equipment, limited to the caller's
 * organization and to rows without DeletedAt. It then calls the entity's Deactivate, saves, and
 * maps the result with the mapper of the inspection-schedule creation handler.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to deactivate an inspection schedule
/// </summary>
public class DeactivateInspectionScheduleCommand : ICommand<Result<InspectionScheduleDto>>
{
    public Guid ScheduleId { get; init; }
}

/// <summary>
/// Handler for DeactivateInspectionScheduleCommand with tenant isolation
/// </summary>
public class DeactivateInspectionScheduleCommandHandler : ICommandHandler<DeactivateInspectionScheduleCommand, Result<InspectionScheduleDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeactivateInspectionScheduleCommandHandler> _logger;

    public DeactivateInspectionScheduleCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeactivateInspectionScheduleCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<InspectionScheduleDto>> HandleAsync(
        DeactivateInspectionScheduleCommand command,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty Guid means no tenant, so nothing is queried.
        if (organizationId == Guid.Empty)
        {
            return Result<InspectionScheduleDto>.Failure("No organization context available");
        }

        // Equipment is loaded with the schedule so it is present when the entity is mapped after
        // the save.
        var schedule = await _context.InspectionSchedules
            .Include(s => s.Equipment)
            .FirstOrDefaultAsync(s =>
                s.Id == command.ScheduleId &&
                s.OrganizationId == organizationId &&
                s.DeletedAt == null,
                cancellationToken);

        // A missing id, another organization's schedule and a soft-deleted one all give the same
        // not-found message.
        if (schedule is null)
        {
            return Result<InspectionScheduleDto>.Failure($"Inspection schedule {command.ScheduleId} not found");
        }

        // The query does not use AsNoTracking, so the change made by Deactivate is written by the
        // SaveChangesAsync that follows.
        schedule.Deactivate();
        await _context.SaveChangesAsync(cancellationToken);

        var dto = CreateInspectionScheduleCommandHandler.MapToDto(schedule);

        _logger.LogInformation(
            "Deactivated inspection schedule {ScheduleId} in organization {OrganizationId}",
            command.ScheduleId,
            organizationId);

        return Result<InspectionScheduleDto>.Success(dto);
    }
}
