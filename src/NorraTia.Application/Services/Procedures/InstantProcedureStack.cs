namespace NorraTia.Application.Services.Procedures;

/// <summary>
/// A stack of procedure steps walked sequentially.
/// Used for individual safety-step procedures and composed move procedures.
///
/// In Auto mode, every step completes immediately. In other modes, steps that auto-advance or
/// have no PlayerAction wait DurationSeconds; steps with a PlayerAction pause until the player
/// acknowledges via AcknowledgePlayerActionAsync.
/// </summary>
public sealed class InstantProcedureStack : IProcedureStack
{
    /// <summary>
    /// One stack runs once: the index only moves forward, so running it again after completion does
    /// nothing.
    /// </summary>
    private readonly IReadOnlyList<ProcedureStep> _steps;
    private readonly ProcedureExecutionMode _mode;
    private TaskCompletionSource? _ackSource;
    private int _index;
    private readonly List<string> _completed = new();

    public InstantProcedureStack(IReadOnlyList<ProcedureStep> steps, ProcedureExecutionMode mode)
    {
        _steps = steps;
        _mode = mode;
    }

    public ProcedureStep? CurrentStep => _index < _steps.Count ? _steps[_index] : null;
    public bool IsComplete => _index >= _steps.Count;
    public IReadOnlyList<string> CompletedStepIds => _completed;

    public async Task RunToCompletionAsync(CancellationToken cancellationToken)
    {
        while (_index < _steps.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var step = _steps[_index];

            if (_mode != ProcedureExecutionMode.Arcade)
            {
                if (step.AutoAdvance || step.PlayerAction is null)
                {
                    if (step.DurationSeconds > 0)
                        await Task.Delay(TimeSpan.FromSeconds(step.DurationSeconds), cancellationToken);
                }
                else
                {
                    // A new completion source is made for each step that waits on the player, so
                    // an acknowledgement only releases the step currently waiting. Cancellation
                    // cancels the wait and makes the await throw.
                    _ackSource = new TaskCompletionSource();
                    using var registration = cancellationToken.Register(() =>
                        _ackSource.TrySetCanceled(cancellationToken));
                    await _ackSource.Task;
                }
            }

            // Step IDs are recorded in the order the steps finished, and the index moves past a
            // step only after that step's wait has ended.
            _completed.Add(step.Id);
            _index++;
        }
    }

    public Task AcknowledgePlayerActionAsync(CancellationToken cancellationToken)
    {
        // An acknowledgement sent while no player step is waiting completes a source that is not
        // being awaited, or does nothing before the first one exists; it is not kept for a later
        // step.
        _ackSource?.TrySetResult();
        return Task.CompletedTask;
    }
}
