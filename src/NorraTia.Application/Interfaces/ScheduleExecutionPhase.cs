
/*
 * Phases of a running schedule and categories of scheduling rules. Values count up from zero
 * unless a value is set explicitly.
 */
namespace NorraTia.Application.Interfaces;

public enum ScheduleExecutionPhase
{
    WaitingForStart,
    Running,
    Dwelling,
    MovingToBlock,
    WaitingAtBlock,
    Completed,
    Error,
    Stopped,
}

/// <summary>
/// Category of a scheduling rule.
/// </summary>
public enum ScheduleRuleCategory
{
    Timing,
    Priority,
    Movement,
    Facility,
    Conflict,
    Automation,
    Safety,
    /// <summary>
    /// Members after Custom continue from 100, giving Emergency = 101, Recovery = 102 and Speed =
    /// 103.
    /// </summary>
    Custom = 100,
    Emergency,
    Recovery,
    Speed,
}
