namespace NorraTia.Application.Interfaces;

/// <summary>
/// Executes panel-bound actions attached to hardware outputs and physical switches.
/// Delayed actions are held in a per-layout queue and released as ticks are processed.
/// </summary>
public interface IActionDispatchService
{
    /// <summary>
    /// Runs the given actions at once; delayed actions go through QueueActions instead.
    /// </summary>
    ActionDispatchResult ExecuteActions(Guid layoutId, IReadOnlyList<PanelBoundAction> actions, ActionContext? context = null);

    ActionDispatchResult ExecuteAction(Guid layoutId, PanelBoundAction action, ActionContext? context = null);

    /// <summary>
    /// Queued actions are held per layout and are released only by ProcessTick calls.
    /// </summary>
    void QueueActions(Guid layoutId, IReadOnlyList<PanelBoundAction> actions, TimeSpan delay, ActionContext? context = null);

    /// <summary>
    /// Elapsed time is applied only to the given layout's queue.
    /// </summary>
    void ProcessTick(Guid layoutId, TimeSpan elapsed);

    void CancelPendingActions(Guid layoutId);

    int GetPendingActionCount(Guid layoutId);
}
