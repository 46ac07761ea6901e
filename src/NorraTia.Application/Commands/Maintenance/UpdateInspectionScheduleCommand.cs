/*
 * Replaces the editable details of an existing inspection schedule for the current organization
 * and returns the updated schedule as a DTO. The handler checks the tenant and loads the schedule
 * and its Equipment where it matches the Id and the organization and is not deleted. It hands
 * every command field to the entity's UpdateDetails, saves, and maps the result with the mapper
 * shared from CreateInspectionScheduleCommandHandler. The handler itself checks none of the field
 * values before passing them on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to update an existing inspection schedule.
/// </summary>
public class UpdateInspectionScheduleCommand : ICommand<Result<InspectionScheduleDto>>
{
    public Guid ScheduleId { get; init; }
    public string InspectionName { get; init; } = string.Empty;
    public int CycleMonths { get; init; }
    public int? CycleDays { get; init; }
    /// <summary>
    /// Defaults to 30 when the caller leaves it out, so an omitted value is sent to UpdateDetails
    /// as 30.
    /// </summary>
    public int WarningDaysBeforeDue { get; init; } = 30;
    public string? FraRegulation { get; init; }
    public string? FraInspectionType { get; init; }
    public string? RequiredCertificationCode { get; init; }
    public string? Notes { get; init; }
}

/// <summary>
/// Handler for UpdateInspectionScheduleCommand.
/// </summary>
public class UpdateInspectionScheduleCommandHandler : ICommandHandler<UpdateInspectionScheduleCommand, Result<InspectionScheduleDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateInspectionScheduleCommandHandler> _logger;

    public UpdateInspectionScheduleCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateInspectionScheduleCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<InspectionScheduleDto>> HandleAsync(UpdateInspectionScheduleCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        if (organizationId == Guid.Empty)
        {
            return Result<InspectionScheduleDto>.Failure("No organization context available");
        }

        var schedule = await _context.InspectionSchedules
            .Include(s => s.Equipment)
            .FirstOrDefaultAsync(s => s.Id == command.ScheduleId && s.OrganizationId == organizationId && s.DeletedAt == null, cancellationToken);

        if (schedule == null)
        {
            return Result<InspectionScheduleDto>.Failure($"Inspection schedule {command.ScheduleId} not found");
        }

        // Arguments are positional, and their order differs from the command's property order:
        // WarningDaysBeforeDue comes after RequiredCertificationCode. Any change to UpdateDetails'
        // parameters must be matched here.
        schedule.UpdateDetails(
            command.InspectionName,
            command.CycleMonths,
            command.CycleDays,
            command.FraRegulation,
            command.FraInspectionType,
            command.RequiredCertificationCode,
            command.WarningDaysBeforeDue,
            command.Notes);

        await _context.SaveChangesAsync(cancellationToken);

        // Mapping happens after SaveChangesAsync, so the DTO reflects the entity as saved.
        var dto = CreateInspectionScheduleCommandHandler.MapToDto(schedule);

        _logger.LogInformation(
            "Updated inspection schedule {ScheduleId} in organization {OrganizationId}",
            command.ScheduleId, organizationId);

        return Result<InspectionScheduleDto>.Success(dto);
    }
}
