namespace NorraTia.Application.Interfaces;

/// <summary>
/// States in the Auto-Train execution state machine.
/// Hardware-agnostic; any command station implementation drives transitions.
/// </summary>
public enum AutoTrainExecutionState
{
    /// <summary>
    /// 0 is reserved as the invalid sentinel (Enum.IsDefined(0) is false in EF/Dapper rehydration).
    /// Real states begin at 1.
    /// </summary>
    Ready = 1,
    /// <summary>
    /// Values are explicit so stored integers stay fixed; default(AutoTrainExecutionState) is 0,
    /// which is not a defined state.
    /// </summary>
    Running = 2,
    Waiting = 3,
    Paused = 4,
    Blocked = 5,
    Completed = 6,
    /// <summary>
    /// Completed and Terminated are the two end states.
    /// </summary>
    Terminated = 7
}
