using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

// ---------- Command ----------

public class CreateOperationsScheduleCommand : ICommand<CreateOperationsScheduleResult>
{
    /// <summary>Layout this schedule belongs to.</summary>
    public Guid LayoutId { get; set; }

    /// <summary>Schedule display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Optional human-readable description.</summary>
    public string? Description { get; set; }

    /// <summary>Schedule type category (default: "Normal").</summary>
    public string ScheduleType { get; set; } = "Normal";

    /// <summary>Block the schedule starts from (optional).</summary>
    public Guid? StartBlockId { get; set; }

    /// <summary>Final destination block (optional).</summary>
    public Guid? DestinationBlockId { get; set; }

    /// <summary>Dwell time in seconds (optional).</summary>
    public int? DwellTimeSeconds { get; set; }

    /// <summary>Scheduled start time (optional).</summary>
    public TimeSpan? StartTime { get; set; }

    /// <summary>Schedule execution priority (default: 5).</summary>
    public int Priority { get; set; } = 5;

    /// <summary>Maximum retry attempts on failure (default: 3).</summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>Watchdog timeout in seconds (optional).</summary>
    public int? WatchdogTimeout { get; set; }

    /// <summary>Whether the schedule is active (default: true).</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Ordered list of steps to execute.
    /// Serialized to JSON and stored in Metadata field.
    /// </summary>
    public List<ScheduleStepDto> Steps { get; set; } = new();
}

// ---------- Result ----------

public class CreateOperationsScheduleResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? ErrorMessage { get; set; }
}

// ---------- Handler ----------

/// <summary>
/// Creates a new operations schedule for a layout.
/// Validates ownership and serializes steps to JSON for storage in Metadata.
/// </summary>
public class CreateOperationsScheduleCommandHandler
    : ICommandHandler<CreateOperationsScheduleCommand, CreateOperationsScheduleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public CreateOperationsScheduleCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<CreateOperationsScheduleResult> HandleAsync(
        CreateOperationsScheduleCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
        {
            return new CreateOperationsScheduleResult
            {
                Success = false,
                ErrorMessage = "Organization context not found"
            };
        }

        if (string.IsNullOrWhiteSpace(command.Name))
        {
            return new CreateOperationsScheduleResult
            {
                Success = false,
                ErrorMessage = "Schedule name is required"
            };
        }

        // Verify the layout belongs to the current org
        var layoutExists = await _context.Layouts
            .AnyAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null, cancellationToken);

        if (!layoutExists)
        {
            return new CreateOperationsScheduleResult
            {
                Success = false,
                ErrorMessage = "Layout not found or access denied"
            };
        }

        var schedule = OperationsSchedule.Create(
            layoutId: command.LayoutId,
            organizationId: tenantId.Value,
            name: command.Name,
            scheduleType: command.ScheduleType
        );

        schedule.UpdateDetails(
            name: command.Name,
            description: command.Description,
            scheduleType: command.ScheduleType,
            priority: command.Priority,
            maxRetries: command.MaxRetries,
            watchdogTimeout: command.WatchdogTimeout
        );

        schedule.ConfigureRoute(
            startBlockId: command.StartBlockId,
            destinationBlockId: command.DestinationBlockId
        );

        schedule.ConfigureTiming(
            startTime: command.StartTime,
            dwellTime: command.DwellTimeSeconds
        );

        if (!command.IsActive)
            schedule.Deactivate();

        // Serialize steps to Metadata as structured JSON
        if (command.Steps.Count > 0)
        {
            var stepsJson = JsonSerializer.Serialize(command.Steps, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            schedule.SetMetadata(stepsJson);

            int order = 0;
            foreach (var stepDto in command.Steps.OrderBy(s => s.Order))
            {
                var step = ScheduleStep.Create(
                    organizationId: schedule.OrganizationId,
                    operationsScheduleId: schedule.Id,
                    stepOrder: order++,
                    stepType: stepDto.StepType,
                    targetBlockId: stepDto.TargetBlockId,
                    speedMph: stepDto.SpeedMph,
                    waitDurationSeconds: stepDto.WaitDurationSeconds
                );
                schedule.Steps.Add(step);
            }
        }

        _context.OperationsSchedules.Add(schedule);
        await _context.SaveChangesAsync(cancellationToken);

        return new CreateOperationsScheduleResult
        {
            Success = true,
            Id = schedule.Id,
            Name = schedule.Name
        };
    }
}
