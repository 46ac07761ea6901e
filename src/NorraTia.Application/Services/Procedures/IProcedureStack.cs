namespace NorraTia.Application.Services.Procedures;

/// <summary>
/// An ordered chain of <see cref="ProcedureStep"/> instances that execute back-to-back,
/// each passing its returned state into the next step's input.
/// </summary>
public interface IProcedureStack
{
    /// <summary>Step that is currently executing or will execute next.</summary>
    ProcedureStep CurrentStep { get; }

    /// <summary>True after the last step in the stack has completed.</summary>
    bool IsComplete { get; }

    /// <summary>Stable identifiers of every step that has run to completion, in order.</summary>
    IReadOnlyList<string> CompletedStepIds { get; }

    /// <summary>Run every step until one returns a wait or all complete.</summary>
    Task RunToCompletionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Mark a pending player-action wait as acknowledged and resume the stack.
    /// </summary>
    Task AcknowledgePlayerActionAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Builds procedure stacks; the same step list can behave differently depending on the mode it is
/// given.
/// </summary>
public interface IProcedureStackFactory
{
    /// <summary>
    /// Constructs an <see cref="IProcedureStack"/> bound to <paramref name="mode"/>.
    /// </summary>
    IProcedureStack Create(
        IReadOnlyList<ProcedureStep> steps,
        ProcedureExecutionMode mode);
}

/// <summary>
/// Arcade and Real differ only in how player-action waits and actuators behave, so a step list
/// written for one mode also runs in the other.
/// </summary>
public enum ProcedureExecutionMode
{
    /// <summary>Simulated actuators; player-action waits auto-complete.</summary>
    Arcade,

    /// <summary>Real actuators; player-action waits block until acknowledged.</summary>
    Real,
}
