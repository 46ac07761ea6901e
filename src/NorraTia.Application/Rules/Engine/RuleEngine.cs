/*
 * Consumes state changes from a detector's channel on a background task, builds an evaluation
 * context from the layout state for each change, asks the router which rules match it, and raises
 * ActionTriggered once per pending action. LoadRuleset feeds rules into the router. Start captures
 * the layout state, detector and optional track graph before launching the loop. Stop cancels the
 * loop and waits briefly for it to end. A failure while handling one change is logged, and the
 * loop moves on to the next change.
 */
using NorraTia.Application.Rules.StateAdapters;
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.Topology;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Rules.Engine;

public sealed class RuleEngine : IDisposable
{
    private readonly ILogger<RuleEngine> _logger;
    private readonly RuleEventRouter _router = new();
    
    private CancellationTokenSource? _cts;
    private Task? _processingTask;
    private LayoutState? _layoutState;
    private StateChangeDetector? _detector;
    private TrackGraph? _trackGraph;
    
    public event Action<PendingAction>? ActionTriggered;
    public int IndexedRuleCount => _router.IndexedRuleCount;

    public RuleEngine(ILogger<RuleEngine> logger)
    {
        _logger = logger;
    }

    public void LoadRuleset(RulesetDefinition ruleset)
    {
        _router.IndexRuleset(ruleset);
        _logger.LogInformation("Rules engine indexed {Count} rules from ruleset '{Name}'",
            _router.IndexedRuleCount, ruleset.Name);
    }

    public void Start(LayoutState layoutState, StateChangeDetector detector, TrackGraph? trackGraph = null)
    {
        // Stopping first means a repeated Start never leaves an earlier loop still reading from a
        // previous detector.
        Stop();
        _layoutState = layoutState;
        _detector = detector;
        _trackGraph = trackGraph;
        _cts = new CancellationTokenSource();
        // The loop reads the fields assigned just above, so they must be set before the task is
        // started.
        _processingTask = Task.Run(() => ProcessLoop(_cts.Token));
        _logger.LogInformation("Rules engine started");
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Waits at most two seconds, and any exception from the wait is swallowed so Stop itself
        // does not throw.
        try { _processingTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts?.Dispose();
        _cts = null;
        _processingTask = null;
    }

    private async Task ProcessLoop(CancellationToken ct)
    {
        if (_detector is null || _layoutState is null) return;
        
        try
        {
            // Ends normally when the channel completes; cancellation surfaces as
            // OperationCanceledException and is absorbed by the outer catch.
            await foreach (var change in _detector.Reader.ReadAllAsync(ct))
            {
                // Catching per change keeps the loop alive, so one bad evaluation does not stop
                // later changes from being processed.
                try
                {
                    var context = LayoutStateContextFactory.CreateContext(_layoutState, change, _trackGraph);
                    foreach (var pending in _router.Evaluate(change, context))
                    {
                        _logger.LogDebug("Rule '{RuleName}' triggered by {ElementType}.{Property} change on {ElementId}",
                            pending.Rule.Name, change.ElementType, change.PropertyName, change.ElementId);
                        // Handlers run on the background task's thread. If a handler throws, the
                        // catch below skips the remaining pending actions for this change.
                        ActionTriggered?.Invoke(pending);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error evaluating rules for {ElementType}.{Property} change",
                        change.ElementType, change.PropertyName);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose() => Stop();
}
