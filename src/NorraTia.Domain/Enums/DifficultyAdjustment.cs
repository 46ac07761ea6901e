namespace NorraTia.Domain.Enums;

/// <summary>
/// Enum representing difficulty adjustment for next assignment.
/// </summary>
public enum DifficultyAdjustment
{
    /// <summary>
    /// Values rise from Decrease to Increase, so numeric comparison follows the direction of the
    /// adjustment.
    /// </summary>
    Decrease = 0,
    Maintain = 1,
    Increase = 2,
    Ease = 3
}
