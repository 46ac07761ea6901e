/*
 * Defines the request to create an equipment inspection schedule and the handler that carries it
 * out for the current tenant. The handler checks that the target rolling stock exists, is not
 * deleted and belongs to the organization, then builds the schedule through
 * InspectionSchedule.Create and saves it. It then reads the equipment again, without tracking, to
 * fill the display name, because the new schedule's Equipment navigation may not be populated.
 * MapToDto copies schedule fields into the DTO and falls back to a placeholder name when no
 * equipment is attached.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to create a new inspection schedule for equipment
/// </summary>
public class CreateInspectionScheduleCommand : ICommand<Result<InspectionScheduleDto>>
{
    public Guid EquipmentId { get; init; }
    public string InspectionName { get; init; } = string.Empty;
    public int CycleMonths { get; init; }
    public string FraRegulation { get; init; } = string.Empty;
    public string FraInspectionType { get; init; } = string.Empty;
    /// <summary>
    /// Optional, and passed to Create as null when the caller leaves it unset.
    /// </summary>
    public int? CycleDays { get; init; }
    public string? RequiredCertificationCode { get; init; }
    /// <summary>
    /// Defaults to 30 when the caller omits it, and is passed through to Create unchanged.
    /// </summary>
    public int WarningDaysBeforeDue { get; init; } = 30;
    public string? Notes { get; init; }
}

/// <summary>
/// Handler for creating inspection schedules
/// </summary>
public class CreateInspectionScheduleCommandHandler : ICommandHandler<CreateInspectionScheduleCommand, Result<InspectionScheduleDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateInspectionScheduleCommandHandler> _logger;

    public CreateInspectionScheduleCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateInspectionScheduleCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<InspectionScheduleDto>> HandleAsync(CreateInspectionScheduleCommand command, CancellationToken cancellationToken = default)
    {
        // An empty Guid means no tenant context, so the handler stops before any query.
        var organizationId = _tenantService.GetCurrentTenantId();
        
        if (organizationId == Guid.Empty)
        {
            return Result<InspectionScheduleDto>.Failure("No organization context available");
        }

        // Verify equipment exists and belongs to the organization
        var equipmentExists = await _context.RollingStocks
            .AnyAsync(r => 
                r.Id == command.EquipmentId 
                && r.OrganizationId == organizationId
                && r.DeletedAt == null, cancellationToken);

        // The equipment check fails for missing, deleted or foreign equipment alike, so a schedule
        // can only point at the organization's own live rolling stock.
        if (!equipmentExists)
        {
            return Result<InspectionScheduleDto>.Failure($"Equipment {command.EquipmentId} not found");
        }

        var schedule = InspectionSchedule.Create(
            organizationId: organizationId,
            equipmentId: command.EquipmentId,
            inspectionName: command.InspectionName,
            cycleMonths: command.CycleMonths,
            fraRegulation: command.FraRegulation,
            fraInspectionType: command.FraInspectionType,
            cycleDays: command.CycleDays,
            requiredCertificationCode: command.RequiredCertificationCode,
            warningDaysBeforeDue: command.WarningDaysBeforeDue,
            notes: command.Notes
        );

        // The schedule is added and saved before the equipment lookup, so a failed save throws and
        // no DTO is returned.
        _context.InspectionSchedules.Add(schedule);
        await _context.SaveChangesAsync(cancellationToken);

        // Reload the equipment to get its name
        var scheduleWithEquipment = await _context.RollingStocks
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == command.EquipmentId, cancellationToken);

        // MapToDto may set EquipmentName to "Unknown Equipment"; the line below overwrites it when
        // the lookup found a row.
        var scheduleDto = MapToDto(schedule);
        if (scheduleWithEquipment != null)
        {
            // The name joins reporting mark, road number and name, so "ABC", "123" and "Boxcar"
            // become "ABC 123 - Boxcar".
            scheduleDto.EquipmentName = $"{scheduleWithEquipment.ReportingMark} {scheduleWithEquipment.RoadNumber} - {scheduleWithEquipment.Name}";
        }

        _logger.LogInformation(
            "Created inspection schedule {ScheduleId} for equipment {EquipmentId} in organization {OrganizationId}",
            schedule.Id, command.EquipmentId, organizationId);

        return Result<InspectionScheduleDto>.Success(scheduleDto);
    }

    /// <summary>
    /// Builds the DTO from the entity alone and runs no query, so EquipmentName depends on whether
    /// the Equipment navigation was loaded.
    /// </summary>
    internal static InspectionScheduleDto MapToDto(InspectionSchedule schedule)
    {
        return new InspectionScheduleDto
        {
            Id = schedule.Id,
            OrganizationId = schedule.OrganizationId,
            EquipmentId = schedule.EquipmentId,
            EquipmentName = schedule.Equipment != null 
                ? $"{schedule.Equipment.ReportingMark} {schedule.Equipment.RoadNumber} - {schedule.Equipment.Name}" 
                : "Unknown Equipment",
            InspectionName = schedule.InspectionName,
            FraRegulation = schedule.FraRegulation,
            FraInspectionType = schedule.FraInspectionType,
            CycleMonths = schedule.CycleMonths,
            CycleDays = schedule.CycleDays,
            RequiredCertificationCode = schedule.RequiredCertificationCode,
            LastPerformedDate = schedule.LastPerformedDate,
            NextDueDate = schedule.NextDueDate,
            WarningDaysBeforeDue = schedule.WarningDaysBeforeDue,
            IsActive = schedule.IsActive,
            Notes = schedule.Notes,
            CreatedAt = schedule.CreatedAt,
            UpdatedAt = schedule.UpdatedAt
        };
    }
}
