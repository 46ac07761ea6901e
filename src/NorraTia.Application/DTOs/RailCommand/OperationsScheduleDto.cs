/*
 * Shapes operations schedules for transport. ScheduleStepRowDto is a positional record for one
 * flat step row: it carries its own id, its parent schedule id, StepOrder and both Kind and
 * StepType. OperationsScheduleDto holds a whole schedule with a nested list of ScheduleStepDto.
 * That nested step type has no ids or Kind and names its position Order instead of StepOrder, so
 * mapping between the two shapes must carry those fields across.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed record ScheduleStepRowDto(
    Guid Id,
    Guid OperationsScheduleId,
    int StepOrder,
    string Kind,
    string StepType,
    Guid? TargetBlockId,
    string? TargetBlockName,
    int? SpeedMph,
    int? WaitDurationSeconds);

/// <summary>
/// Data transfer object for an operations schedule (normal or dispatch plan).
/// </summary>
public class OperationsScheduleDto
{
    public Guid Id { get; init; }
    public Guid LayoutId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// ScheduleType falls back to "Normal" when an initializer leaves it unset.
    /// </summary>
    public string ScheduleType { get; init; } = "Normal";
    public Guid? StartBlockId { get; init; }
    public string? StartBlockName { get; init; }
    public Guid? DestinationBlockId { get; init; }
    public string? DestinationBlockName { get; init; }
    public int Priority { get; init; }
    public bool IsActive { get; init; }
    public int? DwellTimeSeconds { get; init; }
    public TimeSpan? StartTime { get; init; }
    public int? WatchdogTimeout { get; init; }
    public int MaxRetries { get; init; }
    public int AssignedTrainCount { get; init; }
    public DateTime? LastExecutedAt { get; init; }
    public int ExecutionCount { get; init; }
    /// <summary>
    /// Steps defaults to an empty list. Each step carries its position in Order, and nothing here
    /// keeps the list sorted by it.
    /// </summary>
    public List<ScheduleStepDto> Steps { get; init; } = [];
    public DateTime CreatedAt { get; init; }
}

/// <summary>
/// A single step within an operations schedule.
/// </summary>
public class ScheduleStepDto
{
    public int Order { get; init; }
    public string StepType { get; init; } = string.Empty;
    public Guid? TargetBlockId { get; init; }
    public string? TargetBlockName { get; init; }
    public int? SpeedMph { get; init; }
    public int? WaitDurationSeconds { get; init; }
}
