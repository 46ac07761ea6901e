/*
 * Models one ordered step of an operations schedule. It holds the step type as text, a Kind
 * derived from that text, optional target block, speed and wait values, and runtime-authoring
 * fields for direction, actions and condition. Create and Update both normalize the type and
 * recompute Kind through MapKind, so the two always match. After creation, SetOrder is the only
 * path that changes StepOrder. Delete is a soft delete that stamps DeletedAt and DeletedBy instead
 * of removing the row.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class ScheduleStep : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid OperationsScheduleId { get; private set; }
    public int StepOrder { get; private set; }
    /// <summary>
    /// Holds the trimmed text as given, or "Unknown" when the input is blank, even when the text
    /// maps to no known Kind.
    /// </summary>
    public string StepType { get; private set; } = string.Empty;
    public ScheduleStepKind Kind { get; private set; }
    public Guid? TargetBlockId { get; private set; }
    /// <summary>
    /// Neither speed nor wait is range-checked here, so negative or zero values are stored as
    /// passed.
    /// </summary>
    public int? SpeedMph { get; private set; }
    public int? WaitDurationSeconds { get; private set; }

    /// <summary>
    /// Runtime authoring — train orientation when the train arrives at this step
    /// ("Forward" or "Reverse"), or null when not set.
    /// </summary>
    public string? Direction { get; private set; }

    /// <summary>
    /// Runtime authoring — JSON list of sensor actions bound to this step.
    /// Null for steps with no actions.
    /// </summary>
    public string? EventActionsJson { get; private set; }

    /// <summary>
    /// Runtime authoring — JSON block conditioning this step. Null means
    /// unconditional.
    /// </summary>
    public string? ConditionJson { get; private set; }

    public virtual OperationsSchedule OperationsSchedule { get; private set; } = null!;

    private ScheduleStep() { }

    public static ScheduleStep Create(
        Guid organizationId,
        Guid operationsScheduleId,
        int stepOrder,
        string stepType,
        Guid? targetBlockId = null,
        int? speedMph = null,
        int? waitDurationSeconds = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (operationsScheduleId == Guid.Empty)
            throw new ArgumentException("OperationsSchedule ID is required", nameof(operationsScheduleId));
        // Zero is a valid position and only negative orders are rejected; uniqueness of orders
        // within a schedule is not checked here.
        if (stepOrder < 0)
            throw new ArgumentException("StepOrder must be >= 0", nameof(stepOrder));

        // Example: " WaitAt " becomes "WaitAt" with Kind WaitAt, while "Wait At" keeps its text
        // but maps to Unknown.
        var normalizedType = string.IsNullOrWhiteSpace(stepType) ? "Unknown" : stepType.Trim();

        return new ScheduleStep
        {
            OrganizationId = organizationId,
            OperationsScheduleId = operationsScheduleId,
            StepOrder = stepOrder,
            StepType = normalizedType,
            Kind = MapKind(normalizedType),
            TargetBlockId = targetBlockId,
            SpeedMph = speedMph,
            WaitDurationSeconds = waitDurationSeconds,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetOrder(int stepOrder)
    {
        if (stepOrder < 0)
            throw new ArgumentException("StepOrder must be >= 0", nameof(stepOrder));

        StepOrder = stepOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Update(
        string stepType,
        Guid? targetBlockId,
        int? speedMph,
        int? waitDurationSeconds)
    {
        // Update does not touch StepOrder or the runtime-authoring columns; those change only
        // through SetOrder and SetRuntimeAuthoring.
        var normalizedType = string.IsNullOrWhiteSpace(stepType) ? "Unknown" : stepType.Trim();
        StepType = normalizedType;
        Kind = MapKind(normalizedType);
        TargetBlockId = targetBlockId;
        SpeedMph = speedMph;
        WaitDurationSeconds = waitDurationSeconds;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set the runtime-authoring columns. The JSON blobs are stored as given;
    /// the entity only enforces that Direction is Forward or Reverse.
    /// </summary>
    public void SetRuntimeAuthoring(string? direction, string? eventActionsJson, string? conditionJson)
    {
        // The pattern is case-sensitive, so "forward" is rejected. Null passes and clears
        // Direction.
        if (direction is not null
            && direction is not "Forward"
            and not "Reverse")
        {
            throw new ArgumentException("Direction must be 'Forward' or 'Reverse'.", nameof(direction));
        }

        Direction = direction;
        EventActionsJson = eventActionsJson;
        ConditionJson = conditionJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Delete(string? deletedBy = null)
    {
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so "MOVETO" and " moveto" both give MoveTo;
    /// null or any other text gives Unknown.
    /// </summary>
    public static ScheduleStepKind MapKind(string? stepType)
        => stepType?.Trim().ToLowerInvariant() switch
        {
            "moveto" => ScheduleStepKind.MoveTo,
            "waitat" => ScheduleStepKind.WaitAt,
            "setspeed" => ScheduleStepKind.SetSpeed,
            "stop" => ScheduleStepKind.Stop,
            _ => ScheduleStepKind.Unknown,
        };
}
