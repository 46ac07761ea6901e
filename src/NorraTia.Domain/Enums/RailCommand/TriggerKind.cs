namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of trigger that fires a rule.
/// </summary>
public enum TriggerKind
{
    Event = 0,
    Scheduled = 1,
    StateCondition = 2,
    AccumulatorThreshold = 3,
    CrossRule = 4,
    Accumulator = 5
}
