/*
 * Keeps per-layout state for automatically started train runs, with each layout Guid keying its
 * own enabled flag, configuration, participants, block pool, active runs, history and subscribers.
 * A caller enables a layout, configures it, registers trains and blocks, then calls ProcessTick
 * repeatedly. ProcessTick adds up elapsed time and, once a randomly drawn interval is reached,
 * calls TriggerRun, which picks a random train, start block and destination, records the run as
 * active and raises an event. CancelRun moves a run from active to history, and subscribers
 * receive every event through callbacks registered with Subscribe.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

public class SpontaneousRunService : ISpontaneousRunService
{
    private readonly ILogger<SpontaneousRunService> _logger;
    /// <summary>
    /// One Random instance serves every random pick here: trains and blocks in TriggerRun and
    /// trigger intervals in RandomInterval.
    /// </summary>
    private readonly Random _random = new();

    private readonly ConcurrentDictionary<Guid, bool> _enabled = new();
    private readonly ConcurrentDictionary<Guid, SpontaneousRunConfiguration> _configs = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, SpontaneousRunParticipant>> _participants = new();
    /// <summary>
    /// AddBlockToPool removes any entry with the same block id before adding, so each block id
    /// appears at most once per layout.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<SpontaneousBlockEntry>> _blockPools = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, SpontaneousRun>> _activeRuns = new();
    /// <summary>
    /// History grows with every cancelled run; GetRunHistory only limits what it returns.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<SpontaneousRun>> _runHistory = new();
    /// <summary>
    /// Time accumulated since the last trigger, compared against the interval stored in
    /// _nextTriggerInterval.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TimeSpan> _cooldownAccumulators = new();
    private readonly ConcurrentDictionary<Guid, TimeSpan> _nextTriggerInterval = new();
    private readonly ConcurrentDictionary<Guid, List<Action<SpontaneousRunEvent>>> _subscribers = new();

    public SpontaneousRunService(ILogger<SpontaneousRunService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Enabling adds a zero accumulator only when none exists, so disabling and then re-enabling
    /// keeps the time already accumulated.
    /// </summary>
    public void SetEnabled(Guid layoutId, bool enabled)
    {
        _enabled[layoutId] = enabled;
        if (enabled)
            _cooldownAccumulators.TryAdd(layoutId, TimeSpan.Zero);
    }

    public bool IsEnabled(Guid layoutId) =>
        _enabled.TryGetValue(layoutId, out var val) && val;

    /// <summary>
    /// Replacing the configuration also draws a fresh interval from the new bounds, but the
    /// accumulated time is left as it is.
    /// </summary>
    public void Configure(Guid layoutId, SpontaneousRunConfiguration config)
    {
        _configs[layoutId] = config;
        _nextTriggerInterval[layoutId] = RandomInterval(config);
    }

    /// <summary>
    /// An unknown layout gets a default configuration stored for it, so this read can add an entry.
    /// </summary>
    public SpontaneousRunConfiguration GetConfiguration(Guid layoutId) =>
        _configs.GetOrAdd(layoutId, _ => new SpontaneousRunConfiguration());

    public void AddParticipant(Guid layoutId, SpontaneousRunParticipant participant)
    {
        var dict = _participants.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, SpontaneousRunParticipant>());
        // Assigning by TrainId replaces an earlier participant with the same train id rather than
        // adding a duplicate.
        dict[participant.TrainId] = participant;
    }

    public void RemoveParticipant(Guid layoutId, Guid trainId)
    {
        if (_participants.TryGetValue(layoutId, out var dict))
            dict.TryRemove(trainId, out _);
    }

    public IReadOnlyList<SpontaneousRunParticipant> GetParticipants(Guid layoutId) =>
        _participants.TryGetValue(layoutId, out var dict) ? dict.Values.ToList() : Array.Empty<SpontaneousRunParticipant>();

    public bool IsParticipating(Guid layoutId, Guid trainId) =>
        _participants.TryGetValue(layoutId, out var dict) && dict.ContainsKey(trainId);

    public void AddBlockToPool(Guid layoutId, string blockId, SpontaneousBlockRole role)
    {
        var pool = _blockPools.GetOrAdd(layoutId, _ => new List<SpontaneousBlockEntry>());
        // Removing first means re-adding a block changes its role and moves it to the end of the
        // pool.
        pool.RemoveAll(b => b.BlockId == blockId);
        pool.Add(new SpontaneousBlockEntry { BlockId = blockId, Role = role });
    }

    public void RemoveBlockFromPool(Guid layoutId, string blockId)
    {
        if (_blockPools.TryGetValue(layoutId, out var pool))
            pool.RemoveAll(b => b.BlockId == blockId);
    }

    public IReadOnlyList<SpontaneousBlockEntry> GetBlockPool(Guid layoutId) =>
        _blockPools.TryGetValue(layoutId, out var pool) ? pool.ToList() : Array.Empty<SpontaneousBlockEntry>();

    public IReadOnlyList<SpontaneousRun> GetActiveRuns(Guid layoutId) =>
        _activeRuns.TryGetValue(layoutId, out var dict)
            ? dict.Values.Where(r => r.Status == SpontaneousRunStatus.Running || r.Status == SpontaneousRunStatus.Pending).ToList()
            : Array.Empty<SpontaneousRun>();

    /// <summary>
    /// TakeLast keeps the newest entries in oldest-first order; with 120 entries and the default
    /// 50, entries 71 to 120 come back.
    /// </summary>
    public IReadOnlyList<SpontaneousRun> GetRunHistory(Guid layoutId, int maxCount = 50) =>
        _runHistory.TryGetValue(layoutId, out var list) ? list.TakeLast(maxCount).ToList() : Array.Empty<SpontaneousRun>();

    /// <summary>
    /// Status and completion time are set before the run moves to history, so history and
    /// subscribers see the final state; an unknown layout or run id does nothing and raises no
    /// event.
    /// </summary>
    public void CancelRun(Guid layoutId, Guid runId)
    {
        if (_activeRuns.TryGetValue(layoutId, out var dict) && dict.TryGetValue(runId, out var run))
        {
            run.Status = SpontaneousRunStatus.Cancelled;
            run.CompletedUtc = DateTime.UtcNow;
            dict.TryRemove(runId, out _);
            _runHistory.GetOrAdd(layoutId, _ => new List<SpontaneousRun>()).Add(run);
            NotifySubscribers(layoutId, new SpontaneousRunEvent
            {
                EventType    = SpontaneousRunEventType.RunCancelled,
                RunId        = run.Id,
                TrainId      = run.TrainId,
                TrainName    = run.TrainName,
                StartBlockId = run.StartBlockId,
                DestinationBlockId = run.DestinationBlockId,
            });
        }
    }

    public void CancelAllRuns(Guid layoutId)
    {
        if (_activeRuns.TryGetValue(layoutId, out var dict))
        {
            // Iterating a copy keeps the set of runs fixed while CancelRun removes each one from
            // the same dictionary.
            foreach (var run in dict.Values.ToList())
                CancelRun(layoutId, run.Id);
        }
    }

    public SpontaneousRunResult TriggerRun(Guid layoutId)
    {
        // A MaxRunsPerSession of 0 means no limit; with a limit of 3, a train whose RunCount is
        // already 3 is skipped.
        var participants = GetParticipants(layoutId)
            .Where(p => p.MaxRunsPerSession == 0 || p.RunCount < p.MaxRunsPerSession)
            .ToList();

        if (participants.Count == 0)
        {
            // Only this failure and the empty-block failure notify subscribers; the other failures
            // only return a result.
            NotifySubscribers(layoutId, new SpontaneousRunEvent { EventType = SpontaneousRunEventType.NoEligibleTrains });
            return SpontaneousRunResult.Fail("No eligible trains available");
        }

        var config = GetConfiguration(layoutId);
        var activeRunTrainIds = GetActiveRuns(layoutId).Select(r => r.TrainId).ToHashSet();
        var eligible = participants.Where(p => !activeRunTrainIds.Contains(p.TrainId)).ToList();

        if (eligible.Count == 0)
            return SpontaneousRunResult.Fail("All eligible trains are already running");

        var pool = GetBlockPool(layoutId);
        // A block with role Both lands in both lists, so it can be picked as start or destination.
        var startBlocks = pool.Where(b => b.Role == SpontaneousBlockRole.StartOnly || b.Role == SpontaneousBlockRole.Both).ToList();
        var destBlocks  = pool.Where(b => b.Role == SpontaneousBlockRole.DestinationOnly || b.Role == SpontaneousBlockRole.Both).ToList();

        if (startBlocks.Count == 0 || destBlocks.Count == 0)
        {
            NotifySubscribers(layoutId, new SpontaneousRunEvent { EventType = SpontaneousRunEventType.NoEligibleBlocks });
            return SpontaneousRunResult.Fail("No eligible blocks in pool");
        }

        var participant = eligible[_random.Next(eligible.Count)];
        var startBlock  = startBlocks[_random.Next(startBlocks.Count)];
        // With A (Both) and B (DestinationOnly) and different blocks required, starting at A
        // leaves {B}; if A is the only block, the filtered list is empty and the run fails.
        var destPool    = config.RequireDifferentBlocks ? destBlocks.Where(b => b.BlockId != startBlock.BlockId).ToList() : destBlocks;

        if (destPool.Count == 0)
            return SpontaneousRunResult.Fail("No eligible destination block different from start");

        var dest = destPool[_random.Next(destPool.Count)];
        var run = new SpontaneousRun
        {
            TrainId            = participant.TrainId,
            TrainName          = participant.TrainName,
            StartBlockId       = startBlock.BlockId,
            DestinationBlockId = dest.BlockId,
            Status             = SpontaneousRunStatus.Running,
        };

        // RunCount is raised only after the run has been recorded, so failed triggers do not count
        // toward a train's limit.
        _activeRuns.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, SpontaneousRun>())[run.Id] = run;
        participant.RunCount++;

        NotifySubscribers(layoutId, new SpontaneousRunEvent
        {
            EventType          = SpontaneousRunEventType.RunStarted,
            RunId              = run.Id,
            TrainId            = run.TrainId,
            TrainName          = run.TrainName,
            StartBlockId       = run.StartBlockId,
            DestinationBlockId = run.DestinationBlockId,
        });

        _logger.LogInformation("Spontaneous run triggered: {TrainName} from {Start} to {Dest}", run.TrainName, run.StartBlockId, run.DestinationBlockId);
        return SpontaneousRunResult.Ok(run);
    }

    /// <summary>
    /// A disabled layout, or one already at MaxConcurrentRuns, returns before adding elapsed time,
    /// so no time accumulates while it waits.
    /// </summary>
    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        if (!IsEnabled(layoutId)) return;

        var config = GetConfiguration(layoutId);
        var active = GetActiveRuns(layoutId);
        if (active.Count >= config.MaxConcurrentRuns) return;

        var accumulated = _cooldownAccumulators.GetOrAdd(layoutId, TimeSpan.Zero);
        accumulated += elapsed;
        _cooldownAccumulators[layoutId] = accumulated;

        var interval = _nextTriggerInterval.GetOrAdd(layoutId, _ => RandomInterval(config));

        // With a 30 s interval and 10 s ticks, the third tick reaches 30 s and triggers. The
        // accumulator and interval are reset before TriggerRun, so a failed attempt still waits a
        // full new interval.
        if (accumulated >= interval)
        {
            _cooldownAccumulators[layoutId] = TimeSpan.Zero;
            _nextTriggerInterval[layoutId]  = RandomInterval(config);
            TriggerRun(layoutId);
        }
    }

    /// <summary>
    /// The list is locked for each change; disposing the returned handle removes this callback from
    /// the same list instance.
    /// </summary>
    public IDisposable Subscribe(Guid layoutId, Action<SpontaneousRunEvent> callback)
    {
        var subs = _subscribers.GetOrAdd(layoutId, _ => new List<Action<SpontaneousRunEvent>>());
        lock (subs) subs.Add(callback);
        return new Unsubscriber(() => { lock (subs) subs.Remove(callback); });
    }

    /// <summary>
    /// The result is uniform between the two bounds; with 10 s and 40 s and NextDouble returning
    /// 0.5, it is 10000 + 0.5 × 30000 ms, which is 25 s.
    /// </summary>
    private TimeSpan RandomInterval(SpontaneousRunConfiguration config)
    {
        var min = config.MinInterval.TotalMilliseconds;
        var max = config.MaxInterval.TotalMilliseconds;
        return TimeSpan.FromMilliseconds(min + _random.NextDouble() * (max - min));
    }

    private void NotifySubscribers(Guid layoutId, SpontaneousRunEvent evt)
    {
        if (_subscribers.TryGetValue(layoutId, out var subs))
        {
            List<Action<SpontaneousRunEvent>> snapshot;
            // The list is copied under the lock and callbacks run outside it, so a callback can
            // subscribe or unsubscribe without blocking on this lock.
            lock (subs) snapshot = subs.ToList();
            foreach (var sub in snapshot)
            {
                // A throwing callback is logged and skipped, so later subscribers and the calling
                // operation still run.
                try { sub(evt); }
                catch (Exception ex) { _logger.LogWarning(ex, "Spontaneous run subscriber threw an exception"); }
            }
        }
    }

    /// <summary>
    /// Each Dispose call runs the removal action again; List.Remove simply finds nothing on a
    /// repeat call.
    /// </summary>
    private class Unsubscriber : IDisposable
    {
        private readonly Action _onDispose;
        public Unsubscriber(Action onDispose) => _onDispose = onDispose;
        public void Dispose() => _onDispose();
    }
}
