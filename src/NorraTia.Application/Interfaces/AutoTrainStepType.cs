namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of prototype steps with real-world parity
/// </summary>
public enum AutoTrainStepType
{
    /// <summary>
    /// Values start at 1 and 4 is unused, so a 0 or 4 read from storage is not a defined step.
    /// </summary>
    MoveTo = 1,
    WaitAt = 2,
    SetSpeed = 3,
    Stop = 5
}
