/*
 * Describes a trigger's condition, the optional macro or schedule it refers to, and its firing
 * limits.
 */
namespace NorraTia.Application.Interfaces;

public class TriggerDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public TriggerType Type { get; init; }
    /// <summary>
    /// Defaults to ConditionExpression.AlwaysFalse rather than null.
    /// </summary>
    public ConditionExpression Condition { get; init; } = ConditionExpression.AlwaysFalse;
    public Guid? MacroId { get; init; }
    public Guid? ScheduleId { get; init; }
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// New triggers start active and repeatable, and a null CooldownPeriod sets no cooldown.
    /// </summary>
    public bool OneShot { get; init; } = false;
    public TimeSpan? CooldownPeriod { get; init; }
}
