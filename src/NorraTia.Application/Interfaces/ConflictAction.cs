namespace NorraTia.Application.Interfaces;

/// <summary>
/// Recommended prevention action
/// </summary>
public enum ConflictAction
{
    /// <summary>
    /// Ordered with no ranking; values follow position.
    /// </summary>
    Wait,
    Reverse,
    Divert,
    Stop,
    SlowDown
}
