using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateOperationsScheduleCommand : ICommand<UpdateOperationsScheduleResult>
{
    public Guid ScheduleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string ScheduleType { get; set; } = "Normal";
    public int Priority { get; set; } = 5;
    public Guid? StartBlockId { get; set; }
    public Guid? DestinationBlockId { get; set; }
    public int? DwellTimeSeconds { get; set; }
    public int MaxRetries { get; set; } = 3;
    public TimeSpan? StartTime { get; set; }
    public int? WatchdogTimeout { get; set; }
    public bool IsActive { get; set; } = true;
    public List<ScheduleStepDto> Steps { get; set; } = new();
}

public class UpdateOperationsScheduleResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateOperationsScheduleCommandHandler : ICommandHandler<UpdateOperationsScheduleCommand, UpdateOperationsScheduleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateOperationsScheduleCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<UpdateOperationsScheduleResult> HandleAsync(UpdateOperationsScheduleCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new UpdateOperationsScheduleResult
            {
                Success = false,
                ErrorMessage = "Organization context not found"
            };
        }

        if (string.IsNullOrWhiteSpace(command.Name))
        {
            return new UpdateOperationsScheduleResult
            {
                Success = false,
                ErrorMessage = "Schedule name is required"
            };
        }

        var schedule = await _context.OperationsSchedules
            .Include(s => s.Steps)
            .FirstOrDefaultAsync(s =>
                s.Id == command.ScheduleId &&
                s.OrganizationId == tenantId.Value &&
                s.DeletedAt == null, cancellationToken);

        if (schedule == null)
        {
            return new UpdateOperationsScheduleResult
            {
                Success = false,
                ErrorMessage = "Schedule not found or access denied"
            };
        }

        schedule.UpdateDetails(
            command.Name,
            command.Description,
            command.ScheduleType,
            command.Priority,
            command.MaxRetries,
            command.WatchdogTimeout);

        schedule.ConfigureRoute(
            command.StartBlockId,
            command.DestinationBlockId,
            null);

        schedule.ConfigureTiming(
            startTime: command.StartTime,
            dwellTime: command.DwellTimeSeconds);

        if (command.IsActive)
            schedule.Activate();
        else
            schedule.Deactivate();

        var metadata = command.Steps.Count > 0
            ? JsonSerializer.Serialize(command.Steps, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
            : null;
        schedule.SetMetadata(metadata);

        // Soft-delete existing steps
        foreach (var existing in schedule.Steps.Where(s => s.DeletedAt == null))
            existing.Delete();

        var order = 0;
        foreach (var dto in command.Steps.OrderBy(s => s.Order))
        {
            var step = ScheduleStep.Create(
                organizationId: schedule.OrganizationId,
                operationsScheduleId: schedule.Id,
                stepOrder: order++,
                stepType: dto.StepType,
                targetBlockId: dto.TargetBlockId,
                speedMph: dto.SpeedMph,
                waitDurationSeconds: dto.WaitDurationSeconds);

            schedule.Steps.Add(step);
        }

        await _context.SaveChangesAsync(cancellationToken);

        return new UpdateOperationsScheduleResult
        {
            Success = true,
            Id = schedule.Id
        };
    }
}
