/*
 * Keeps, per layout, a block adjacency graph, the registered signals, their last computed aspects
 * and dispatcher holds, and derives each signal's aspect from block state. RecalculateSignals
 * walks every registered signal of a layout, computes a new aspect through
 * CalculateAspectInternal, stores it and reports only the signals whose aspect differs from the
 * stored one. A layout needs both a registered graph and at least one registered signal before
 * recalculation produces anything. Dispatcher holds force Red ahead of any rule, distant signals
 * follow the stored aspect of their home signal, and every other signal uses its block-counting or
 * CTC rule.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.Hardware;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Calculates aspects for multiple signals on a layout.
/// </summary>
public class SignalCalculationEngine : ISignalCalculationEngine
{
    private readonly ILogger<SignalCalculationEngine> _logger;
    /// <summary>
    /// Block graphs keyed by layout id; RegisterBlockGraph replaces the whole graph for a layout.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, BlockAdjacencyGraph> _blockGraphs = new();
    /// <summary>
    /// Layout id to signal id to registration; this is the set of signals that RecalculateSignals
    /// iterates.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, SignalRegistration>> _signals = new();
    /// <summary>
    /// Last stored aspect per signal per layout; GetCurrentAspect, GetAllAspects and the
    /// distant-signal calculation all read from here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, SignalAspect>> _currentAspects = new();
    /// <summary>
    /// Only true entries are ever written, because releasing a hold removes the key, so the
    /// presence of a key means the signal is held.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, bool>> _dispatcherHolds = new();

    public SignalCalculationEngine(ILogger<SignalCalculationEngine> logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<SignalAspectChange> RecalculateSignals(Guid layoutId)
    {
        var changes = new List<SignalAspectChange>();

        if (!_signals.TryGetValue(layoutId, out var signalDict))
            return changes;

        if (!_blockGraphs.TryGetValue(layoutId, out var graph))
            return changes;

        var aspects = _currentAspects.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, SignalAspect>());
        // GetOrAdd rather than TryGetValue, so recalculation still runs for a layout where no hold
        // has ever been set.
        var holds = _dispatcherHolds.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, bool>());

        // Build calculation context
        var context = BuildCalculationContext(layoutId, holds);

        foreach (var (signalId, registration) in signalDict)
        {
            // A signal with no stored aspect counts as Unknown, so any computed aspect is reported
            // as a change; signals added through RegisterSignal start at Red, so a first Green
            // result reports Red to Green.
            var previousAspect = aspects.GetValueOrDefault(signalId, SignalAspect.Unknown);
            var newAspect = CalculateAspectInternal(registration, graph, context);

            if (newAspect != previousAspect)
            {
                // Stored before the loop moves on, so a distant signal evaluated later in this
                // same pass sees its home signal's new aspect, while one evaluated earlier sees
                // the old aspect until the next pass.
                aspects[signalId] = newAspect;
                changes.Add(new SignalAspectChange
                {
                    SignalId = signalId,
                    PreviousAspect = previousAspect,
                    NewAspect = newAspect,
                    ProtectingBlockId = registration.ProtectingBlockId,
                    Reason = GetAspectChangeReason(registration, newAspect, context)
                });
            }
        }

        if (changes.Count > 0)
        {
            _logger.LogDebug(
                "Recalculated signals for layout {LayoutId}: {ChangeCount} changes",
                layoutId, changes.Count);
        }

        return changes;
    }

    /// <summary>
    /// Computes with the caller's context and stores nothing; an unknown layout or signal yields
    /// Unknown, while a known signal on a layout with no graph yields Red.
    /// </summary>
    public SignalAspect CalculateAspect(Guid layoutId, Guid signalId, SignalCalculationContext context)
    {
        if (!_signals.TryGetValue(layoutId, out var signalDict))
            return SignalAspect.Unknown;

        if (!signalDict.TryGetValue(signalId, out var registration))
            return SignalAspect.Unknown;

        if (!_blockGraphs.TryGetValue(layoutId, out var graph))
            return SignalAspect.Red;

        return CalculateAspectInternal(registration, graph, context);
    }

    public void RegisterBlockGraph(Guid layoutId, BlockAdjacencyGraph graph)
    {
        // Replaces any earlier graph for the layout; the logged count is the number of adjacency
        // entries.
        _blockGraphs.AddOrUpdate(layoutId, graph, (_, _) => graph);
        _logger.LogInformation(
            "Registered block graph for layout {LayoutId} with {BlockCount} blocks",
            layoutId, graph.Adjacencies.Count);
    }

    public void RegisterSignal(Guid layoutId, SignalRegistration registration)
    {
        var signalDict = _signals.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, SignalRegistration>());
        // Registering the same SignalId again replaces the registration.
        signalDict.AddOrUpdate(registration.SignalId, registration, (_, _) => registration);

        // Initialize with Red aspect
        var aspects = _currentAspects.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, SignalAspect>());
        // TryAdd keeps an existing aspect, so re-registering a signal does not reset it to Red.
        aspects.TryAdd(registration.SignalId, SignalAspect.Red);

        _logger.LogDebug(
            "Registered signal {SignalId} protecting block '{BlockId}' with rule {Rule}",
            registration.SignalId, registration.ProtectingBlockId, registration.Rule);
    }

    /// <summary>
    /// Any hold on the signal is left in place; the signal simply stops being evaluated and
    /// reported.
    /// </summary>
    public void UnregisterSignal(Guid layoutId, Guid signalId)
    {
        if (_signals.TryGetValue(layoutId, out var signalDict))
        {
            signalDict.TryRemove(signalId, out _);
        }

        if (_currentAspects.TryGetValue(layoutId, out var aspects))
        {
            aspects.TryRemove(signalId, out _);
        }
    }

    /// <summary>
    /// Setting a hold changes no aspect by itself; it takes effect on the next RecalculateSignals,
    /// where the held signal goes Red. heldBy is used only in the log message.
    /// </summary>
    public void SetDispatcherHold(Guid layoutId, Guid signalId, bool held, string? heldBy = null)
    {
        var holds = _dispatcherHolds.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, bool>());

        if (held)
        {
            holds[signalId] = true;
            _logger.LogInformation(
                "Dispatcher hold set on signal {SignalId} by {HeldBy}",
                signalId, heldBy ?? "unknown");
        }
        else
        {
            holds.TryRemove(signalId, out _);
            _logger.LogInformation("Dispatcher hold released on signal {SignalId}", signalId);
        }
    }

    public SignalAspect GetCurrentAspect(Guid layoutId, Guid signalId)
    {
        if (_currentAspects.TryGetValue(layoutId, out var aspects) &&
            aspects.TryGetValue(signalId, out var aspect))
        {
            return aspect;
        }

        return SignalAspect.Unknown;
    }

    public IReadOnlyDictionary<Guid, SignalAspect> GetAllAspects(Guid layoutId)
    {
        // Returns a copy, so the caller holds a snapshot that later recalculations do not change.
        if (_currentAspects.TryGetValue(layoutId, out var aspects))
            return new Dictionary<Guid, SignalAspect>(aspects);

        return new Dictionary<Guid, SignalAspect>();
    }

    #region Private Methods

    /// <summary>
    /// Order of checks: a hold wins over everything, then distant handling, then the signaling
    /// rule; an unrecognised rule falls back to Red.
    /// </summary>
    private SignalAspect CalculateAspectInternal(
        SignalRegistration registration,
        BlockAdjacencyGraph graph,
        SignalCalculationContext context)
    {
        // Check dispatcher hold first
        if (context.DispatcherHolds.TryGetValue(registration.SignalId, out var held) && held)
            return SignalAspect.Red;

        // Distant signals follow their home signal
        if (registration.IsDistantSignal && registration.AssociatedHomeSignalId.HasValue)
        {
            return CalculateDistantSignalAspect(registration, graph, context);
        }

        return registration.Rule switch
        {
            SignalingRule.TwoBlock => CalculateTwoBlockAspect(registration, graph, context),
            SignalingRule.ThreeBlock => CalculateThreeBlockAspect(registration, graph, context),
            SignalingRule.FourBlock => CalculateFourBlockAspect(registration, graph, context),
            SignalingRule.Ctc => CalculateCtcAspect(registration, context),
            _ => SignalAspect.Red
        };
    }

    private SignalAspect CalculateTwoBlockAspect(
        SignalRegistration registration,
        BlockAdjacencyGraph graph,
        SignalCalculationContext context)
    {
        var blockId = registration.ProtectingBlockId;

        if (IsBlockOccupiedOrReserved(blockId, context))
            return SignalAspect.Red;

        return SignalAspect.Green;
    }

    private SignalAspect CalculateThreeBlockAspect(
        SignalRegistration registration,
        BlockAdjacencyGraph graph,
        SignalCalculationContext context)
    {
        var blockId = registration.ProtectingBlockId;

        if (IsBlockOccupiedOrReserved(blockId, context))
            return SignalAspect.Red;

        // Only one block ahead in the signal's direction is needed; if the graph returns none, a
        // clear protected block gives Green.
        var blocksAhead = graph.GetBlocksAhead(blockId, registration.Direction, 1);
        if (blocksAhead.Count > 0 && IsBlockOccupiedOrReserved(blocksAhead[0], context))
            return SignalAspect.Yellow;

        return SignalAspect.Green;
    }

    private SignalAspect CalculateFourBlockAspect(
        SignalRegistration registration,
        BlockAdjacencyGraph graph,
        SignalCalculationContext context)
    {
        var blockId = registration.ProtectingBlockId;

        if (IsBlockOccupiedOrReserved(blockId, context))
            return SignalAspect.Red;

        // Example: protected block clear and blocks ahead [B2, B3]; B2 occupied gives Yellow, B2
        // clear with B3 occupied gives FlashingYellow, both clear gives Green. With fewer than two
        // blocks returned, the missing checks are skipped.
        var blocksAhead = graph.GetBlocksAhead(blockId, registration.Direction, 2);
        if (blocksAhead.Count > 0 && IsBlockOccupiedOrReserved(blocksAhead[0], context))
            return SignalAspect.Yellow;

        if (blocksAhead.Count > 1 && IsBlockOccupiedOrReserved(blocksAhead[1], context))
            return SignalAspect.FlashingYellow;

        return SignalAspect.Green;
    }

    /// <summary>
    /// Unlike the block rules, CTC does not look ahead: a clear block still shows Red unless the
    /// context has an active route keyed by that block id.
    /// </summary>
    private SignalAspect CalculateCtcAspect(
        SignalRegistration registration,
        SignalCalculationContext context)
    {
        var blockId = registration.ProtectingBlockId;

        if (IsBlockOccupiedOrReserved(blockId, context))
            return SignalAspect.Red;

        // If block has an active route, show Clear
        if (context.ActiveRoutes.ContainsKey(blockId))
            return SignalAspect.Green;

        return SignalAspect.Red; // Default to Red if no route
    }

    private SignalAspect CalculateDistantSignalAspect(
        SignalRegistration registration,
        BlockAdjacencyGraph graph,
        SignalCalculationContext context)
    {
        if (!registration.AssociatedHomeSignalId.HasValue)
            return SignalAspect.Yellow; // Default to Caution

        // Distant signals mirror the home signal they're associated with
        var layoutId = GetLayoutIdForSignal(registration.SignalId);
        if (!layoutId.HasValue)
            return SignalAspect.Yellow;

        // Reads the stored aspect, not a fresh calculation, so an unregistered or not-yet-stored
        // home signal gives Unknown and therefore Yellow.
        var homeAspect = GetCurrentAspect(
            layoutId.Value,
            registration.AssociatedHomeSignalId.Value);

        return homeAspect switch
        {
            SignalAspect.Green => SignalAspect.Green,
            SignalAspect.FlashingGreen => SignalAspect.FlashingGreen,
            _ => SignalAspect.Yellow // Home is Red/Yellow, so distant shows Approach
        };
    }

    /// <summary>
    /// A block counts as unavailable if either map holds true for it; a missing key counts as
    /// clear.
    /// </summary>
    private bool IsBlockOccupiedOrReserved(string blockId, SignalCalculationContext context)
    {
        if (context.BlockOccupancy.TryGetValue(blockId, out var occupied) && occupied)
            return true;

        if (context.BlockReservations.TryGetValue(blockId, out var reserved) && reserved)
            return true;

        return false;
    }

    /// <summary>
    /// Copying the holds freezes them for the pass, so a hold set or released while signals are
    /// being evaluated does not reach this context.
    /// </summary>
    private SignalCalculationContext BuildCalculationContext(Guid layoutId, ConcurrentDictionary<Guid, bool> holds)
    {
        return new SignalCalculationContext
        {
            BlockOccupancy = new Dictionary<string, bool>(),
            BlockReservations = new Dictionary<string, bool>(),
            ActiveRoutes = new Dictionary<string, Guid>(),
            DispatcherHolds = new Dictionary<Guid, bool>(holds)
        };
    }

    /// <summary>
    /// Picks the text from the new aspect and the context only, not from the rule that produced it;
    /// for Red it checks hold, then occupancy, and otherwise reports the block as restricted, which
    /// covers a reserved block or a CTC block with no route.
    /// </summary>
    private string GetAspectChangeReason(
        SignalRegistration registration,
        SignalAspect newAspect,
        SignalCalculationContext context)
    {
        return newAspect switch
        {
            SignalAspect.Red when context.DispatcherHolds.ContainsKey(registration.SignalId) =>
                "Dispatcher hold",
            SignalAspect.Red when context.BlockOccupancy.GetValueOrDefault(registration.ProtectingBlockId) =>
                $"Block '{registration.ProtectingBlockId}' occupied",
            SignalAspect.Red =>
                $"Block '{registration.ProtectingBlockId}' restricted",
            SignalAspect.Yellow =>
                "Next block ahead occupied (approach)",
            SignalAspect.FlashingYellow =>
                "Two blocks ahead occupied (advance approach)",
            SignalAspect.Green =>
                "All blocks ahead clear",
            _ => "Aspect updated"
        };
    }

    /// <summary>
    /// Linear scan over all layouts for each distant signal evaluated; returns null if no layout
    /// has registered the id.
    /// </summary>
    private Guid? GetLayoutIdForSignal(Guid signalId)
    {
        foreach (var (layoutId, signals) in _signals)
        {
            if (signals.ContainsKey(signalId))
                return layoutId;
        }
        return null;
    }

    #endregion
}
