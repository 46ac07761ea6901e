/*
 * Simulates turntables for each layout, keeping their definitions and mutable runtime state in two
 * concurrent dictionaries keyed by layout and then by turntable. RotateTo, RotateBy and Rotate180
 * only set up a rotation: they record the target, direction and step count. ProcessTick must then
 * be called repeatedly with elapsed time to move the bridge one position per
 * RotationTimePerPositionMs until it arrives. GetState combines the definition, the runtime state
 * and the simulation engine's block occupancy into one snapshot. Lock and Unlock only gate new
 * rotation requests.
 */
using System.Collections.Concurrent;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

public class TurntableService : ITurntableService
{
    private readonly ILogger<TurntableService> _logger;
    private readonly ISimulationEngine _simulationEngine;

    // Definitions: layoutId → (turntableId → definition)
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TurntableDefinition>> _turntables = new();

    // Runtime state: layoutId → (turntableId → state)
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TurntableRuntimeState>> _states = new();

    public TurntableService(ILogger<TurntableService> logger, ISimulationEngine simulationEngine)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
    }

    /// <summary>
    /// Registering again under an existing id replaces the definition and resets its state to
    /// position 0, which clears any lock or rotation in progress.
    /// </summary>
    public void RegisterTurntable(Guid layoutId, TurntableDefinition turntable)
    {
        _turntables.GetOrAdd(layoutId, _ => new())[turntable.Id] = turntable;
        _states.GetOrAdd(layoutId, _ => new())[turntable.Id] = new TurntableRuntimeState
        {
            CurrentPosition = 0
        };

        _logger.LogInformation("Registered turntable '{Name}' with {TrackCount} tracks on layout {LayoutId}",
            turntable.Name, turntable.TrackPositions.Count, layoutId);
    }

    /// <summary>
    /// Removes a turntable from both dictionaries but leaves the per-layout dictionaries in place,
    /// even when they become empty.
    /// </summary>
    public void UnregisterTurntable(Guid layoutId, Guid turntableId)
    {
        if (_turntables.TryGetValue(layoutId, out var defs))
            defs.TryRemove(turntableId, out _);
        if (_states.TryGetValue(layoutId, out var states))
            states.TryRemove(turntableId, out _);
    }

    public IReadOnlyList<TurntableDefinition> GetTurntables(Guid layoutId)
    {
        // ToList returns a snapshot, so callers never iterate the live concurrent dictionary.
        if (_turntables.TryGetValue(layoutId, out var dict))
            return dict.Values.ToList();
        return Array.Empty<TurntableDefinition>();
    }

    public TurntableDefinition? GetTurntable(Guid layoutId, Guid turntableId)
    {
        if (_turntables.TryGetValue(layoutId, out var dict) &&
            dict.TryGetValue(turntableId, out var def))
            return def;
        return null;
    }

    public TurntableState GetState(Guid layoutId, Guid turntableId)
    {
        var def = GetTurntable(layoutId, turntableId);
        var runtime = GetRuntime(layoutId, turntableId);

        // An unknown turntable yields a state with only the id set, not null.
        if (def == null || runtime == null)
            return new TurntableState { TurntableId = turntableId };

        var simState = _simulationEngine.GetState(layoutId);
        // Occupancy comes from the simulation engine's view of the bridge block; with no
        // simulation state for the layout, the bridge reads as unoccupied.
        bool occupied = simState?.IsBlockOccupied(def.BridgeBlockId) ?? false;
        var occupyingTrain = simState?.VirtualTrains.FirstOrDefault(t =>
            t.CurrentBlockId == def.BridgeBlockId);

        // When the current position is not a key in TrackPositions, AlignedBlockId gets the
        // default value.
        def.TrackPositions.TryGetValue(runtime.CurrentPosition, out var alignedBlock);

        return new TurntableState
        {
            TurntableId = turntableId,
            CurrentPosition = runtime.CurrentPosition,
            TargetPosition = runtime.TargetPosition,
            IsRotating = runtime.IsRotating,
            IsLocked = runtime.IsLocked,
            LockReason = runtime.LockReason,
            IsOccupied = occupied,
            OccupyingTrainId = occupyingTrain?.Id,
            AlignedBlockId = alignedBlock,
            RotationProgressPercent = runtime.RotationProgress,
            EstimatedRemainingMs = runtime.EstimatedRemainingMs,
            RotationDirection = runtime.Direction
        };
    }

    public bool RotateTo(Guid layoutId, Guid turntableId, int targetTrackIndex)
    {
        var def = GetTurntable(layoutId, turntableId);
        var runtime = GetRuntime(layoutId, turntableId);
        if (def == null || runtime == null) return false;

        if (runtime.IsRotating)
        {
            _logger.LogWarning("Turntable {Id} already rotating", turntableId);
            return false;
        }

        if (runtime.IsLocked)
        {
            _logger.LogWarning("Turntable {Id} is locked: {Reason}", turntableId, runtime.LockReason);
            return false;
        }

        // Returns success without starting a rotation, so IsRotating stays false and ProcessTick
        // has nothing to advance.
        if (runtime.CurrentPosition == targetTrackIndex)
            return true; // already there

        // TotalPositions must be nonzero, because CalculateShortestRotation takes a modulo by it.
        var (steps, direction) = CalculateShortestRotation(
            runtime.CurrentPosition, targetTrackIndex, def.TotalPositions);

        runtime.TargetPosition = targetTrackIndex;
        runtime.IsRotating = true;
        runtime.Direction = direction;
        runtime.TotalPositionsToRotate = steps;
        runtime.PositionsRotated = 0;
        runtime.RotationProgress = 0;
        // The initial estimate is the step count times the per-position time, e.g. 3 steps at 500
        // ms gives 1500 ms.
        runtime.EstimatedRemainingMs = steps * def.RotationTimePerPositionMs;

        _logger.LogDebug("Turntable '{Name}' rotating from {From} to {To} ({Dir}, {Positions} positions)",
            def.Name, runtime.CurrentPosition, targetTrackIndex, direction, steps);

        return true;
    }

    public bool RotateBy(Guid layoutId, Guid turntableId, int positions)
    {
        var def = GetTurntable(layoutId, turntableId);
        var runtime = GetRuntime(layoutId, turntableId);
        if (def == null || runtime == null) return false;

        // The double modulo wraps negative offsets into range, e.g. current 2, positions -5, total
        // 8 gives (-3 + 8) % 8 = 5.
        int target = ((runtime.CurrentPosition + positions) % def.TotalPositions + def.TotalPositions) % def.TotalPositions;
        return RotateTo(layoutId, turntableId, target);
    }

    public bool Rotate180(Guid layoutId, Guid turntableId)
    {
        var def = GetTurntable(layoutId, turntableId);
        var runtime = GetRuntime(layoutId, turntableId);
        if (def == null || runtime == null) return false;

        // Integer division means an odd count does not give an exact half turn, e.g. total 7 from
        // position 0 targets 3.
        int target = (runtime.CurrentPosition + def.TotalPositions / 2) % def.TotalPositions;
        return RotateTo(layoutId, turntableId, target);
    }

    public void Lock(Guid layoutId, Guid turntableId, string reason)
    {
        var runtime = GetRuntime(layoutId, turntableId);
        if (runtime == null) return;
        // Locking only makes RotateTo refuse new requests; ProcessTick ignores IsLocked, so a
        // rotation already under way still completes.
        runtime.IsLocked = true;
        runtime.LockReason = reason;
    }

    public void Unlock(Guid layoutId, Guid turntableId)
    {
        var runtime = GetRuntime(layoutId, turntableId);
        if (runtime == null) return;
        runtime.IsLocked = false;
        runtime.LockReason = null;
    }

    /// <summary>
    /// Plans a route from the definition alone. It returns null unless both indices are keys in
    /// TrackPositions, and it never reads or changes the runtime state or lock.
    /// </summary>
    public TurntableRouteResult? FindRoute(Guid layoutId, Guid turntableId,
        int fromTrackIndex, int toTrackIndex)
    {
        var def = GetTurntable(layoutId, turntableId);
        if (def == null) return null;

        if (!def.TrackPositions.ContainsKey(fromTrackIndex) ||
            !def.TrackPositions.ContainsKey(toTrackIndex))
            return null;

        var (steps, direction) = CalculateShortestRotation(fromTrackIndex, toTrackIndex, def.TotalPositions);

        return new TurntableRouteResult
        {
            FromTrackIndex = fromTrackIndex,
            ToTrackIndex = toTrackIndex,
            PositionsToRotate = steps,
            Direction = direction,
            EstimatedTimeMs = steps * def.RotationTimePerPositionMs,
            FromBlockId = def.TrackPositions[fromTrackIndex],
            ToBlockId = def.TrackPositions[toTrackIndex]
        };
    }

    public string GetBridgeBlockId(Guid layoutId, Guid turntableId)
    {
        // Falls back to an empty string when the turntable is unknown.
        return GetTurntable(layoutId, turntableId)?.BridgeBlockId ?? string.Empty;
    }

    /// <summary>
    /// Advances rotation state by the elapsed time.
    /// </summary>
    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        if (!_states.TryGetValue(layoutId, out var states)) return;

        foreach (var (tId, runtime) in states)
        {
            if (!runtime.IsRotating) continue;

            var def = GetTurntable(layoutId, tId);
            if (def == null) continue;

            int timePerStep = def.RotationTimePerPositionMs;
            runtime.AccumulatedMs += elapsed.TotalMilliseconds;

            // Whole steps are taken from the accumulated time, and the remainder carries over. For
            // example, 500 ms per step with 1200 ms accumulated advances two positions and keeps
            // 200 ms. The PositionsRotated check also ends the loop when the per-step time is zero
            // or less.
            while (runtime.AccumulatedMs >= timePerStep && runtime.PositionsRotated < runtime.TotalPositionsToRotate)
            {
                runtime.AccumulatedMs -= timePerStep;
                runtime.PositionsRotated++;

                if (runtime.Direction == RotationDirection.Clockwise)
                    runtime.CurrentPosition = (runtime.CurrentPosition + 1) % def.TotalPositions;
                else
                    runtime.CurrentPosition = ((runtime.CurrentPosition - 1) % def.TotalPositions + def.TotalPositions) % def.TotalPositions;
            }

            runtime.RotationProgress = runtime.TotalPositionsToRotate > 0
                ? (double)runtime.PositionsRotated / runtime.TotalPositionsToRotate * 100
                : 100;

            // This estimate ignores the partial time held in AccumulatedMs.
            runtime.EstimatedRemainingMs = (runtime.TotalPositionsToRotate - runtime.PositionsRotated) * timePerStep;

            if (runtime.PositionsRotated >= runtime.TotalPositionsToRotate)
            {
                // On arrival, the position is set directly to the target that RotateTo stored,
                // which is always set while IsRotating is true. The leftover accumulated time is
                // discarded so the next rotation starts fresh.
                runtime.CurrentPosition = runtime.TargetPosition!.Value;
                runtime.IsRotating = false;
                runtime.TargetPosition = null;
                runtime.Direction = RotationDirection.None;
                runtime.RotationProgress = 100;
                runtime.EstimatedRemainingMs = 0;
                runtime.AccumulatedMs = 0;

                _logger.LogDebug("Turntable {Id} arrived at position {Position}", tId, runtime.CurrentPosition);
            }
        }
    }

    private TurntableRuntimeState? GetRuntime(Guid layoutId, Guid turntableId)
    {
        if (_states.TryGetValue(layoutId, out var states) &&
            states.TryGetValue(turntableId, out var state))
            return state;
        return null;
    }

    /// <summary>
    /// Counts clockwise steps as the forward distance modulo the total, and counter-clockwise steps
    /// as the rest of the circle. For example, from 1 to 7 of 8 gives cw 6 and ccw 2, so the result
    /// is (2, CounterClockwise). A tie, such as 0 to 4 of 8, goes clockwise, and from equal to to
    /// gives (0, Clockwise).
    /// </summary>
    private static (int steps, RotationDirection direction) CalculateShortestRotation(int from, int to, int totalPositions)
    {
        int cwSteps = ((to - from) % totalPositions + totalPositions) % totalPositions;
        int ccwSteps = totalPositions - cwSteps;

        if (cwSteps <= ccwSteps)
            return (cwSteps, RotationDirection.Clockwise);
        return (ccwSteps, RotationDirection.CounterClockwise);
    }

    /// <summary>
    /// Mutable per-turntable state owned by this service; AccumulatedMs holds elapsed time not yet
    /// consumed by a full step.
    /// </summary>
    private class TurntableRuntimeState
    {
        public int CurrentPosition { get; set; }
        public int? TargetPosition { get; set; }
        public bool IsRotating { get; set; }
        public bool IsLocked { get; set; }
        public string? LockReason { get; set; }
        public RotationDirection Direction { get; set; }
        public int TotalPositionsToRotate { get; set; }
        public int PositionsRotated { get; set; }
        public double RotationProgress { get; set; }
        public int EstimatedRemainingMs { get; set; }
        public double AccumulatedMs { get; set; }
    }
}
