/*
 * Keeps, per layout, contact and flagman definitions alongside their mutable runtime state, and
 * turns reported train events into contact activations, speed commands and subscriber
 * notifications. The evaluation methods fit together: block entry fires contacts at or behind the
 * train's position, movement fires those crossed since the previous position, and exit fires Exit
 * contacts and then clears every contact that train activated. Flagmen are claimed when a train
 * enters their entry block, released when the occupant leaves their exit block or times out, and
 * handed to the first queued train on exit. Every fired contact passes through EvaluateContact,
 * which activates its state, sends and processes engine commands at once, and notifies the
 * layout's subscribers.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Events;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// In-memory contact and flagman simulation engine.
/// Manages contact triggers, train-proximity logic, counter tracking,
/// and flagman single-track management.
/// </summary>
public class ContactService : IContactService
{
    // ── Storage ──────────────────────────────────────────────

    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ContactDefinition>> _contacts = new();
    /// <summary>
    /// Outer keys are layout ids and inner keys contact or flagman ids; definitions and states live
    /// in separate maps that the register and unregister methods keep in step, while GetState and
    /// GetFState add a fresh state for any id they are asked about.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ContactState>> _contactStates = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, FlagmanDefinition>> _flagmen = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, FlagmanState>> _flagmanStates = new();
    /// <summary>
    /// Subscriber lists are plain Lists, guarded by locking on the list itself in Subscribe, the
    /// unsubscriber and EvaluateContact.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<Action<ContactTriggerResult>>> _subscribers = new();

    private readonly ILogger<ContactService> _logger;
    /// <summary>
    /// Used to read a train's direction and to enqueue and run speed commands for contacts.
    /// </summary>
    private readonly ISimulationEngine _simulationEngine;

    public ContactService(ILogger<ContactService> logger, ISimulationEngine simulationEngine)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
    }

    // ── Contacts ────────────────────────────────────────────

    public ContactDefinition RegisterContact(Guid layoutId, ContactRegistrationRequest request)
    {
        // A missing name is built from type, block and position, e.g. type Brake on block "B1" at
        // 0.5 gives "Brake@B1:0.50".
        var definition = new ContactDefinition
        {
            BlockId = request.BlockId,
            Name = request.Name ?? $"{request.Type}@{request.BlockId}:{request.Position:F2}",
            Type = request.Type,
            Position = request.Position,
            Direction = request.Direction,
            TargetSpeed = request.TargetSpeed,
            DccAddress = request.DccAddress,
            IsVirtual = request.IsVirtual,
            CounterThreshold = request.CounterThreshold,
            DelayMs = request.DelayMs,
            Actions = request.Actions,
            TrainFilter = request.TrainFilter,
        };

        // Keyed by the definition's own Id rather than anything from the request, and paired with
        // a fresh inactive state; the layout's inner dictionary is created on first use.
        _contacts.GetOrAdd(layoutId, _ => new())[definition.Id] = definition;
        _contactStates.GetOrAdd(layoutId, _ => new())[definition.Id] = new ContactState();

        _logger.LogInformation(
            "Registered {Type} contact '{Name}' on block {Block} at position {Pos:F2}",
            definition.Type, definition.Name, definition.BlockId, definition.Position);

        return definition;
    }

    /// <summary>
    /// Unknown layout or contact ids are ignored; a layout's inner dictionaries remain even when
    /// emptied.
    /// </summary>
    public void UnregisterContact(Guid layoutId, Guid contactId)
    {
        if (_contacts.TryGetValue(layoutId, out var layoutContacts))
            layoutContacts.TryRemove(contactId, out _);

        if (_contactStates.TryGetValue(layoutId, out var layoutStates))
            layoutStates.TryRemove(contactId, out _);
    }

    public ContactDefinition? GetContact(Guid layoutId, Guid contactId)
    {
        if (_contacts.TryGetValue(layoutId, out var contacts) && contacts.TryGetValue(contactId, out var contact))
            return contact;
        return null;
    }

    public IReadOnlyList<ContactDefinition> GetContacts(Guid layoutId)
    {
        if (!_contacts.TryGetValue(layoutId, out var contacts))
            return Array.Empty<ContactDefinition>();
        // ToList copies the values, so callers get a snapshot in dictionary enumeration order, not
        // sorted.
        return contacts.Values.ToList();
    }

    public IReadOnlyList<ContactDefinition> GetContactsForBlock(Guid layoutId, string blockId)
    {
        if (!_contacts.TryGetValue(layoutId, out var contacts))
            return Array.Empty<ContactDefinition>();

        // Block match is an exact, case-sensitive string comparison; ascending Position sets the
        // order in which the evaluation methods fire contacts on a block.
        return contacts.Values
            .Where(c => c.BlockId == blockId)
            .OrderBy(c => c.Position)
            .ToList();
    }

    public ContactRuntimeState GetContactState(Guid layoutId, Guid contactId)
    {
        var def = GetContact(layoutId, contactId);
        // GetState runs before the null check and stores a fresh state for the id even when no
        // definition exists.
        var state = GetState(layoutId, contactId);

        // An unknown contact yields a state with only ContactId set and every other field at its
        // default.
        if (def is null)
            return new ContactRuntimeState { ContactId = contactId };

        return new ContactRuntimeState
        {
            ContactId = contactId,
            BlockId = def.BlockId,
            Type = def.Type,
            Position = def.Position,
            IsActive = state.IsActive,
            ActivatedByTrainId = state.ActivatedByTrainId,
            LastActivatedUtc = state.LastActivatedUtc,
            ActivationCount = state.ActivationCount,
            CounterValue = state.CounterValue,
        };
    }

    public IReadOnlyList<ContactRuntimeState> GetBlockContactStates(Guid layoutId, string blockId)
    {
        var contacts = GetContactsForBlock(layoutId, blockId);
        // Each entry looks its definition up again through GetContactState; the list keeps
        // position order.
        return contacts.Select(d => GetContactState(layoutId, d.Id)).ToList();
    }

    /// <summary>
    /// Marks the state only: unlike EvaluateContact it sends no command, leaves the counter alone
    /// and notifies no subscriber; an unregistered id still gets a state entry.
    /// </summary>
    public void ActivateContact(Guid layoutId, Guid contactId, Guid? trainId = null)
    {
        var state = GetState(layoutId, contactId);
        state.IsActive = true;
        state.ActivatedByTrainId = trainId;
        state.LastActivatedUtc = DateTime.UtcNow;
        state.ActivationCount++;
    }

    public void DeactivateContact(Guid layoutId, Guid contactId)
    {
        var state = GetState(layoutId, contactId);
        state.IsActive = false;
        // LastActivatedUtc, ActivationCount and CounterValue are kept; only ResetContact or
        // ResetAll clear them.
        state.ActivatedByTrainId = null;
    }

    public void ResetContact(Guid layoutId, Guid contactId)
    {
        // Replacing the whole state object also zeroes the activation count and counter, and adds
        // a state even for ids that were never registered.
        _contactStates.GetOrAdd(layoutId, _ => new())[contactId] = new ContactState();
    }

    public void ResetAll(Guid layoutId)
    {
        if (_contactStates.TryGetValue(layoutId, out var states))
        {
            // Keys returns a snapshot, so assigning states inside the loop is allowed; contact and
            // flagman definitions stay untouched.
            foreach (var id in states.Keys)
                states[id] = new ContactState();
        }

        if (_flagmanStates.TryGetValue(layoutId, out var fmStates))
        {
            // A new FlagmanState also empties the waiting queue, so queued trains are dropped
            // along with the occupant.
            foreach (var id in fmStates.Keys)
                fmStates[id] = new FlagmanState();
        }
    }

    // ── Flagmen ─────────────────────────────────────────────

    public FlagmanDefinition RegisterFlagman(Guid layoutId, FlagmanRegistrationRequest request)
    {
        var definition = new FlagmanDefinition
        {
            Name = request.Name,
            EntryBlockId = request.EntryBlockId,
            ExitBlockId = request.ExitBlockId,
            ProtectedBlockIds = request.ProtectedBlockIds,
            TimeoutSeconds = request.TimeoutSeconds,
            AllowSameDirection = request.AllowSameDirection,
        };

        // As with contacts, keyed by the definition's own Id and paired with a fresh, unoccupied
        // state.
        _flagmen.GetOrAdd(layoutId, _ => new())[definition.Id] = definition;
        _flagmanStates.GetOrAdd(layoutId, _ => new())[definition.Id] = new FlagmanState();

        _logger.LogInformation(
            "Registered flagman '{Name}': {Entry} → {Exit} protecting [{Protected}]",
            definition.Name, definition.EntryBlockId, definition.ExitBlockId,
            string.Join(", ", definition.ProtectedBlockIds));

        return definition;
    }

    public void UnregisterFlagman(Guid layoutId, Guid flagmanId)
    {
        if (_flagmen.TryGetValue(layoutId, out var flagmen))
            flagmen.TryRemove(flagmanId, out _);

        if (_flagmanStates.TryGetValue(layoutId, out var states))
            states.TryRemove(flagmanId, out _);
    }

    public IReadOnlyList<FlagmanDefinition> GetFlagmen(Guid layoutId)
    {
        if (!_flagmen.TryGetValue(layoutId, out var flagmen))
            return Array.Empty<FlagmanDefinition>();
        return flagmen.Values.ToList();
    }

    public FlagmanRuntimeState GetFlagmanState(Guid layoutId, Guid flagmanId)
    {
        // GetFState below still creates a state for a flagman id with no definition.
        var def = _flagmen.TryGetValue(layoutId, out var fms) && fms.TryGetValue(flagmanId, out var d) ? d : null;
        var state = GetFState(layoutId, flagmanId);

        // Unknown flagmen report Clear with no name.
        if (def is null)
            return new FlagmanRuntimeState { FlagmanId = flagmanId, Status = FlagmanStatus.Clear };

        // Calculate timeout remaining
        int? timeoutRemaining = null;
        // OccupiedSinceUtc is set only while a train occupies the flagman, so this branch runs
        // only for an occupied flagman that has a timeout.
        if (def.TimeoutSeconds is not null && state.OccupiedSinceUtc is not null)
        {
            var elapsed = (DateTime.UtcNow - state.OccupiedSinceUtc.Value).TotalSeconds;
            // Remaining seconds are truncated toward zero: a 30-second timeout occupied 29.4 s ago
            // gives (int)0.6 = 0, which already counts as expired here.
            timeoutRemaining = Math.Max(0, (int)(def.TimeoutSeconds.Value - elapsed));

            // Reading the state mutates it: an expired occupant is released by this getter as well
            // as by ProcessTick. The waiting queue is left as it is, so no queued train is
            // promoted.
            if (timeoutRemaining.Value <= 0)
            {
                // Timeout expired — force release
                state.OccupyingTrainId = null;
                state.OccupiedSinceUtc = null;

                // The occupant fields were cleared just above, so this TimedOut result carries a
                // null occupant and start time.
                return new FlagmanRuntimeState
                {
                    FlagmanId = flagmanId,
                    Name = def.Name,
                    Status = FlagmanStatus.TimedOut,
                    OccupyingTrainId = state.OccupyingTrainId,
                    OccupiedSinceUtc = state.OccupiedSinceUtc,
                    TimeoutSecondsRemaining = 0,
                    TrainsWaiting = state.WaitingTrainIds.Count,
                };
            }
        }

        // Status depends only on whether an occupant exists; TrainsWaiting is the queue length.
        return new FlagmanRuntimeState
        {
            FlagmanId = flagmanId,
            Name = def.Name,
            Status = state.OccupyingTrainId is not null
                ? FlagmanStatus.Occupied
                : FlagmanStatus.Clear,
            OccupyingTrainId = state.OccupyingTrainId,
            OccupiedSinceUtc = state.OccupiedSinceUtc,
            TimeoutSecondsRemaining = timeoutRemaining,
            TrainsWaiting = state.WaitingTrainIds.Count,
        };
    }

    public bool IsBlockFlagmanProtected(Guid layoutId, string blockId)
    {
        // Check all flagmen — if this block is protected and they're occupied, no trains allowed
        if (!_flagmen.TryGetValue(layoutId, out var flagmen))
            return false;

        foreach (var flag in flagmen.Values)
        {
            // A flagman covers its entry block, its exit block and every block in
            // ProtectedBlockIds.
            if (flag.ProtectedBlockIds.Contains(blockId) || flag.EntryBlockId == blockId || flag.ExitBlockId == blockId)
            {
                var state = GetFState(layoutId, flag.Id);
                // Any occupant counts, including a train already inside, so the answer doesn't say
                // which train holds the section; the first occupied match returns.
                if (state.OccupyingTrainId is not null)
                    return true; // occupied by another train
            }
        }

        return false;
    }

    public bool CanTrainEnterFlagmanSection(Guid layoutId, Guid flagmanId, Guid trainId)
    {
        // An unknown flagman id gets a fresh, unoccupied state and so admits any train. This only
        // answers; it neither claims the flagman nor queues the train.
        var state = GetFState(layoutId, flagmanId);

        // Flagman is free
        if (state.OccupyingTrainId is null)
            return true;

        // Same train can continue through
        if (state.OccupyingTrainId == trainId)
            return true;

        // Another train is in the section — this one must wait
        return false;
    }

    // ── Counters ────────────────────────────────────────────

    public int GetCounterValue(Guid layoutId, Guid contactId)
    {
        // Unregistered ids read 0 and leave a new state behind.
        return GetState(layoutId, contactId).CounterValue;
    }

    public void ResetCounter(Guid layoutId, Guid contactId)
    {
        var state = GetState(layoutId, contactId);
        state.CounterValue = 0;
    }

    public void SetCounter(Guid layoutId, Guid contactId, int value)
    {
        var state = GetState(layoutId, contactId);
        // Any int is stored, negatives included; the threshold is checked only when
        // EvaluateContact increments, and no subscriber is notified here.
        state.CounterValue = value;
    }

    // ── Evaluation ──────────────────────────────────────────

    public IReadOnlyList<ContactTriggerResult> ProcessTrainBlockEntry(
        Guid layoutId, Guid trainId, string blockId, float trainPosition)
    {
        var results = new List<ContactTriggerResult>();

        // Handle flagmen — entry into an entry block
        if (_flagmen.TryGetValue(layoutId, out var flagmen))
        {
            // Flagmen are handled before contacts, so occupancy is already updated when contact
            // actions run. A train is never refused here: it claims a free flagman, is already the
            // occupant, or is queued.
            foreach (var flag in flagmen.Values)
            {
                if (flag.EntryBlockId == blockId)
                {
                    var fState = GetFState(layoutId, flag.Id);
                    if (fState.OccupyingTrainId is null)
                    {
                        fState.OccupyingTrainId = trainId;
                        // This start time drives the timeouts in GetFlagmanState and ProcessTick.
                        fState.OccupiedSinceUtc = DateTime.UtcNow;
                        _logger.LogDebug("Flagman '{Name}' now occupied by train {TrainId}", flag.Name, trainId);
                    }
                    else if (fState.OccupyingTrainId != trainId && !fState.WaitingTrainIds.Contains(trainId))
                    {
                        // The Contains check stops a train being queued twice when its entry is
                        // reported again; the queue keeps arrival order and ProcessTrainBlockExit
                        // promotes from its front.
                        fState.WaitingTrainIds.Add(trainId);
                    }
                }
            }
        }

        // Process contacts on this block
        foreach (var contact in GetContactsForBlock(layoutId, blockId))
        {
            // For block-entry contacts, always trigger regardless of position.
            // For positional contacts, only trigger if train has reached that position.
            if (contact.Type == ContactType.Entry || contact.Position <= trainPosition)
            {
                // Entry contacts fire whatever the position; every other type, Exit included,
                // fires once the train is at or past it. With contacts at 0.2, 0.5 and 0.8 and the
                // train at 0.5, 0.2 then 0.5 fire; 0.8 waits for ProcessTrainMovement.
                var trigger = EvaluateContact(layoutId, contact, trainId);
                results.AddRange(trigger);
            }
        }

        return results;
    }

    public IReadOnlyList<ContactTriggerResult> ProcessTrainMovement(
        Guid layoutId, Guid trainId, string blockId,
        float previousPosition, float currentPosition)
    {
        var results = new List<ContactTriggerResult>();
        foreach (var contact in GetContactsForBlock(layoutId, blockId))
        {
            // If the train crossed this contact's position during this movement
            if (contact.Position > previousPosition && contact.Position <= currentPosition)
            {
                // The window is open at the previous position and closed at the current one,
                // matching entry's at-or-past rule: entering at 0.5 fires a contact at 0.5, and
                // moving from 0.5 to 0.8 fires 0.8 but not 0.5 again. A move to a lower or equal
                // position fires nothing.
                var trigger = EvaluateContact(layoutId, contact, trainId);
                results.AddRange(trigger);
            }
        }

        return results;
    }

    public IReadOnlyList<ContactTriggerResult> ProcessTrainBlockExit(
        Guid layoutId, Guid trainId, string blockId)
    {
        var results = new List<ContactTriggerResult>();

        // Handle block-exit contacts
        var contacts = GetContactsForBlock(layoutId, blockId);
        // Exit contacts run first and become active for this train; the loop at the end then
        // clears them, so after exit they are inactive but keep their ActivationCount and
        // LastActivatedUtc. The contacts list fetched above is reused there.
        foreach (var contact in contacts.Where(c => c.Type == ContactType.Exit))
        {
            var trigger = EvaluateContact(layoutId, contact, trainId);
            results.AddRange(trigger);
        }

        // Clear flagmen that had this train
        if (_flagmen.TryGetValue(layoutId, out var flagmen))
        {
            foreach (var flag in flagmen.Values)
            {
                if (flag.ExitBlockId == blockId)
                {
                    var fState = GetFState(layoutId, flag.Id);
                    // Only the occupant leaving the flagman's exit block releases it; a queued
                    // train leaving that block stays in the queue.
                    if (fState.OccupyingTrainId == trainId)
                    {
                        fState.OccupyingTrainId = null;
                        fState.OccupiedSinceUtc = null;
                        _logger.LogDebug("Flagman '{Name}' cleared by train {TrainId}", flag.Name, trainId);

                        // If someone is waiting, give them the flagman
                        if (fState.WaitingTrainIds.Count > 0)
                        {
                            // The head of the queue takes over and its timeout starts now, not
                            // from when it was queued.
                            var nextTrain = fState.WaitingTrainIds[0];
                            fState.WaitingTrainIds.RemoveAt(0);
                            fState.OccupyingTrainId = nextTrain;
                            fState.OccupiedSinceUtc = DateTime.UtcNow;
                            _logger.LogDebug("Flagman '{Name}' now admits waiting train {TrainId}",
                                flag.Name, nextTrain);
                        }
                    }
                }
            }
        }

        // Deactivate contacts that were activated by this train
        foreach (var contact in contacts)
        {
            // Covers every contact on the block, so positional contacts this train fired on entry
            // or movement go inactive too; contacts activated by another train are left alone.
            var state = GetState(layoutId, contact.Id);
            if (state.ActivatedByTrainId == trainId)
            {
                state.IsActive = false;
                state.ActivatedByTrainId = null;
            }
        }

        return results;
    }

    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        // Check flagman timeouts
        if (!_flagmen.TryGetValue(layoutId, out var flagmen)) return;

        foreach (var flag in flagmen.Values)
        {
            if (flag.TimeoutSeconds is not null)
            {
                var state = GetFState(layoutId, flag.Id);
                // Elapsed time is measured from OccupiedSinceUtc against the wall clock, and >=
                // releases a 30-second timeout at exactly 30 s, e.g. 30.0 s passes.
                if (state.OccupyingTrainId is not null && state.OccupiedSinceUtc is not null)
                {
                    var elapsedSec = (DateTime.UtcNow - state.OccupiedSinceUtc.Value).TotalSeconds;
                    if (elapsedSec >= flag.TimeoutSeconds.Value)
                    {
                        _logger.LogWarning("Flagman '{Name}' timed out after {Sec}s — force-releasing",
                            flag.Name, elapsedSec);
                        // Release here leaves the waiting queue as it is, so queued trains are not
                        // promoted; the next train reported entering the entry block claims the
                        // flagman.
                        state.OccupyingTrainId = null;
                        state.OccupiedSinceUtc = null;
                    }
                }
            }
        }
    }

    // ── Events ──────────────────────────────────────────────

    public IDisposable Subscribe(Guid layoutId, Action<ContactTriggerResult> callback)
    {
        // One list per layout, created on first subscription; the same callback can be added more
        // than once.
        var subs = _subscribers.GetOrAdd(layoutId, _ => new());
        lock (subs) subs.Add(callback);

        // The unsubscriber locks the same list and removes one occurrence of the callback per
        // Dispose; a second Dispose removes another occurrence or nothing.
        return new Unsubscriber(() => { lock (subs) subs.Remove(callback); });
    }

    // ── Internal helpers ────────────────────────────────────

    private ContactState GetState(Guid layoutId, Guid contactId)
    {
        // Creates both the layout map and the state on demand, so every caller, read-only ones
        // included, leaves a state entry for the id it asked about.
        return _contactStates.GetOrAdd(layoutId, _ => new()).GetOrAdd(contactId, _ => new ContactState());
    }

    private FlagmanState GetFState(Guid layoutId, Guid flagmanId)
    {
        // Same on-demand creation for flagman state as GetState does for contacts.
        return _flagmanStates.GetOrAdd(layoutId, _ => new()).GetOrAdd(flagmanId, _ => new FlagmanState());
    }

    private List<ContactTriggerResult> EvaluateContact(Guid layoutId, ContactDefinition contact, Guid trainId)
    {
        var results = new List<ContactTriggerResult>();
        var state = GetState(layoutId, contact.Id);

        // Check direction filter
        if (contact.Direction != ContactDirection.Both)
        {
            // The train's direction comes from the engine's current state; if the engine has no
            // state for the layout or no such train, the filter is skipped and the contact fires.
            var train = _simulationEngine.GetState(layoutId)?.VirtualTrains.FirstOrDefault(t => t.Id == trainId);
            if (train is not null)
            {
                var isForward = train.Direction == TrainDirection.Forward;
                if (contact.Direction == ContactDirection.Forward && !isForward) return results;
                if (contact.Direction == ContactDirection.Reverse && isForward) return results;
            }
        }

        // Activate the contact
        state.IsActive = true;
        // Every contact that passes the filter is activated before its type is handled, so
        // ActivatedByTrainId names the last train that fired it.
        state.ActivatedByTrainId = trainId;
        state.LastActivatedUtc = DateTime.UtcNow;
        state.ActivationCount++;

        // Counter type increments the counter
        if (contact.Type == ContactType.Counter)
        {
            // Counter contacts yield only this result, since the switch below has no Counter case.
            state.CounterValue++;
            results.Add(new ContactTriggerResult
            {
                ContactId = contact.Id,
                ContactName = contact.Name,
                ContactType = contact.Type,
                BlockId = contact.BlockId,
                TrainId = trainId,
                ActionExecuted = ContactActionType.IncrementCounter,
                ActionDescription = $"Counter incremented to {state.CounterValue}",
                Success = true,
            });

            // Reaching the threshold only logs, and does so on every increment at or above it:
            // with threshold 3 it logs at 3, 4, 5 and so on; the counter keeps rising.
            if (contact.CounterThreshold is not null && state.CounterValue >= contact.CounterThreshold.Value)
            {
                _logger.LogInformation("Counter '{Name}' reached threshold {Threshold}",
                    contact.Name, contact.CounterThreshold.Value);
            }
        }

        // Evaluate actions
        switch (contact.Type)
        {
            // Brake sends the same SetSpeedCommand as Speed, falling back to 0 when TargetSpeed is
            // null; processing pending commands right after enqueueing applies the change before
            // this call returns.
            case ContactType.Brake:
                // Brake applies brake to target speed
                _simulationEngine.EnqueueCommand(layoutId,
                    new SetSpeedCommand { TrainId = trainId, TargetSpeed = contact.TargetSpeed ?? 0 });
                _simulationEngine.ProcessPendingCommands(layoutId);
                results.Add(MakeResult(contact, trainId, ContactActionType.SetSpeed,
                    $"Brake to {contact.TargetSpeed ?? 0} MPH"));
                break;

            // Stop sends a SetSpeedCommand to 0, not an EmergencyStopCommand, while its result is
            // labelled EmergencyStop.
            case ContactType.Stop:
                _simulationEngine.EnqueueCommand(layoutId,
                    new SetSpeedCommand { TrainId = trainId, TargetSpeed = 0 });
                _simulationEngine.ProcessPendingCommands(layoutId);
                results.Add(MakeResult(contact, trainId, ContactActionType.EmergencyStop,
                    "Stop at contact"));
                break;

            case ContactType.Speed:
                // A missing TargetSpeed means 0, so a Speed contact without a speed stops
                // the train.
                var targetSpeed = contact.TargetSpeed ?? 0;
                _simulationEngine.EnqueueCommand(layoutId,
                    new SetSpeedCommand { TrainId = trainId, TargetSpeed = targetSpeed });
                _simulationEngine.ProcessPendingCommands(layoutId);
                results.Add(MakeResult(contact, trainId, ContactActionType.SetSpeed,
                    $"Speed limit {targetSpeed} MPH"));
                break;

            // One result per configured action in list order; an empty Actions list yields no
            // result and therefore no notification.
            case ContactType.Action:
                // Execute configured actions
                foreach (var action in contact.Actions)
                {
                    var actionResult = ExecuteAction(layoutId, contact, trainId, action);
                    results.Add(actionResult);
                }
                break;

            // Indicator, Entry and Exit contacts only record a result; no command reaches the
            // engine.
            case ContactType.Indicator:
                results.Add(MakeResult(contact, trainId, ContactActionType.Custom,
                    "Indicator activated"));
                break;

            case ContactType.Entry:
                results.Add(MakeResult(contact, trainId, ContactActionType.Custom, "Block entry detected"));
                break;

            case ContactType.Exit:
                results.Add(MakeResult(contact, trainId, ContactActionType.Custom, "Block exit detected"));
                break;
        }

        // Notify subscribers
        if (_subscribers.TryGetValue(layoutId, out var subs))
        {
            Action<ContactTriggerResult>[] snapshot;
            // The list is copied under the lock and callbacks run outside it, so a callback that
            // subscribes or unsubscribes doesn't alter the list being iterated.
            lock (subs) snapshot = subs.ToArray();
            foreach (var result in results)
            {
                foreach (var cb in snapshot)
                {
                    // A throwing callback is logged and skipped; other callbacks and later results
                    // are still delivered, each result reaching every callback before the next.
                    try { cb(result); }
                    catch (Exception ex) { _logger.LogError(ex, "Contact subscriber error"); }
                }
            }
        }

        // A contact rejected by the direction filter returned earlier, with no activation and no
        // notification.
        return results;
    }

    private ContactTriggerResult ExecuteAction(Guid layoutId, ContactDefinition contact, Guid trainId, ContactActionDef action)
    {
        // Every action type gets a description; only SetSpeed and EmergencyStop below send a
        // command to the engine.
        var desc = action.ActionType switch
        {
            ContactActionType.SetSpeed => $"Set speed to {action.TargetSpeed ?? 0}",
            ContactActionType.EmergencyStop => "Emergency stop",
            ContactActionType.ActivateFunction => $"Activate F{action.FunctionNumber}",
            ContactActionType.DeactivateFunction => $"Deactivate F{action.FunctionNumber}",
            ContactActionType.ToggleFunction => $"Toggle F{action.FunctionNumber}",
            ContactActionType.PlaySound => $"Play sound '{action.SoundId}'",
            ContactActionType.SendDccCommand => $"DCC addr:{action.DccAddress} val:{action.DccValue}",
            ContactActionType.SetVariable => $"Set {action.VariableName} = {action.VariableValue}",
            ContactActionType.IncrementCounter => "Increment counter",
            ContactActionType.TriggerRoute => $"Trigger route {action.RouteId}",
            ContactActionType.SetSignal => $"Set signal {action.SignalId} to {action.SignalAspect}",
            ContactActionType.Custom => $"Custom: {action.CustomAction}",
            _ => "Unknown action",
        };

        // Execute the action via simulation engine
        if (action.ActionType == ContactActionType.SetSpeed)
        {
            // A null TargetSpeed becomes 0, so the train is brought to a stop.
            _simulationEngine.EnqueueCommand(layoutId,
                new SetSpeedCommand { TrainId = trainId, TargetSpeed = action.TargetSpeed ?? 0 });
            _simulationEngine.ProcessPendingCommands(layoutId);
        }
        else if (action.ActionType == ContactActionType.EmergencyStop)
        {
            _simulationEngine.EnqueueCommand(layoutId,
                new EmergencyStopCommand { TrainId = trainId });
            _simulationEngine.ProcessPendingCommands(layoutId);
        }

        // The result reports success whether or not a command was sent.
        return MakeResult(contact, trainId, action.ActionType, desc);
    }

    /// <summary>
    /// Copies the contact's identity and block into the result; Success is fixed at true.
    /// </summary>
    private static ContactTriggerResult MakeResult(ContactDefinition contact, Guid trainId,
        ContactActionType action, string description) => new()
    {
        ContactId = contact.Id,
        ContactName = contact.Name,
        ContactType = contact.Type,
        BlockId = contact.BlockId,
        TrainId = trainId,
        ActionExecuted = action,
        ActionDescription = description,
        Success = true,
    };

    // ── Internal state classes ──────────────────────────────

    private class ContactState
    {
        /// <summary>
        /// IsActive and ActivatedByTrainId change together; the timestamp and both counts
        /// accumulate until a reset replaces the object.
        /// </summary>
        public bool IsActive { get; set; }
        public Guid? ActivatedByTrainId { get; set; }
        public DateTime? LastActivatedUtc { get; set; }
        public int ActivationCount { get; set; }
        public int CounterValue { get; set; }
    }

    private class FlagmanState
    {
        /// <summary>
        /// OccupyingTrainId and OccupiedSinceUtc are set and cleared together everywhere in the
        /// class, which lets GetFlagmanState test OccupiedSinceUtc alone.
        /// </summary>
        public Guid? OccupyingTrainId { get; set; }
        public DateTime? OccupiedSinceUtc { get; set; }
        /// <summary>
        /// First-in, first-out queue of waiting trains; the property has no setter, so only
        /// replacing the whole state empties it.
        /// </summary>
        public List<Guid> WaitingTrainIds { get; } = new();
    }

    private class Unsubscriber : IDisposable
    {
        private readonly Action _unsubscribe;
        public Unsubscriber(Action unsubscribe) => _unsubscribe = unsubscribe;
        /// <summary>
        /// Runs the removal action each time Dispose is called.
        /// </summary>
        public void Dispose() => _unsubscribe();
    }
}
