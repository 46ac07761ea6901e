/*
 * Keeps an in-memory picture of one layout: its turnouts, blocks, signals, trains, routes and
 * movement authorities. It starts empty or from a stored snapshot and moves forward by passing
 * operations events, one at a time, to Apply. Apply records each event's sequence number and hands
 * the event to a private handler chosen by event type. That handler reads the event's JSON payload
 * through DeserializeData and updates one of six dictionaries keyed by entity id. TakeSnapshot
 * turns those dictionaries back into a snapshot, so the usual cycle is: load a snapshot, apply
 * later events in sequence order, take a new snapshot. The public route, Ensure and SetSignalState
 * methods change the dictionaries directly without moving the sequence number, and
 * BuildAuthorityContext reads trains and authorities to build grants.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.State;

/// <summary>
/// Represents the current computed state of a layout.
/// This is derived from replaying all ops events since the last snapshot.
/// </summary>
public sealed class LayoutState
{
    public Guid LayoutId { get; }
    public Guid SessionId { get; }
    public Guid OrganizationId { get; }
    /// <summary>
    /// Sequence number of the last event passed to Apply, or the value restored by FromSnapshot. It
    /// is the point later replay must continue from. The public mutators further down never change
    /// it, so their effects are not counted here.
    /// </summary>
    public long LastSequenceNumber { get; private set; }

    /// <summary>
    /// Each dictionary maps an entity id (taken from the event's source node or train id) to that
    /// entity's mutable state. Handlers either update the entry in place or create it when the id
    /// has not been seen.
    /// </summary>
    private readonly Dictionary<Guid, TurnoutState> _turnouts = new();
    private readonly Dictionary<Guid, BlockState> _blocks = new();
    private readonly Dictionary<Guid, SignalState> _signals = new();
    private readonly Dictionary<Guid, TrainState> _trains = new();
    private readonly Dictionary<Guid, RouteState> _routes = new();
    /// <summary>
    /// Authorities are replaced as a whole on each fact rather than changed in place, because
    /// MovementAuthority.Apply returns the instance that is then stored.
    /// </summary>
    private readonly Dictionary<Guid, NorraTia.Domain.RailCommand.Movement.MovementAuthority> _movementAuthorities = new();

    /// <summary>
    /// These properties expose the live dictionaries through a read-only interface rather than
    /// copies. Callers see changes made by later Apply calls, but cannot add or remove entries.
    /// </summary>
    public IReadOnlyDictionary<Guid, TurnoutState> Turnouts => _turnouts;
    public IReadOnlyDictionary<Guid, BlockState> Blocks => _blocks;
    public IReadOnlyDictionary<Guid, SignalState> Signals => _signals;
    public IReadOnlyDictionary<Guid, TrainState> Trains => _trains;
    public IReadOnlyDictionary<Guid, RouteState> Routes => _routes;
    public IReadOnlyDictionary<Guid, NorraTia.Domain.RailCommand.Movement.MovementAuthority> MovementAuthorities => _movementAuthorities;

    /// <summary>
    /// Private so that every instance comes from Empty or FromSnapshot, which fixes the three
    /// identity ids for the object's lifetime.
    /// </summary>
    private LayoutState(Guid layoutId, Guid sessionId, Guid organizationId)
    {
        LayoutId = layoutId;
        SessionId = sessionId;
        OrganizationId = organizationId;
    }

    /// <summary>
    /// Starts a layout with no entities and LastSequenceNumber 0. An omitted organizationId becomes
    /// Guid.Empty.
    /// </summary>
    public static LayoutState Empty(Guid layoutId, Guid sessionId, Guid organizationId = default)
    {
        return new LayoutState(layoutId, sessionId, organizationId);
    }

    /// <summary>
    /// Rebuilds live state from a stored snapshot. Each entry is turned back into a mutable state
    /// object through that type's FromSnapshot, and the sequence number is carried over so replay
    /// continues after it.
    /// </summary>
    public static LayoutState FromSnapshot(LayoutStateSnapshot snapshot)
    {
        // The object initializer can set LastSequenceNumber here because its private setter is
        // reachable inside the class.
        var state = new LayoutState(snapshot.LayoutId, snapshot.SessionId, snapshot.OrganizationId)
        {
            LastSequenceNumber = snapshot.LastSequenceNumber
        };

        // Entries are keyed by the snapshot's dictionary keys, not by any id stored inside the
        // entry.
        foreach (var (turnoutId, turnout) in snapshot.Turnouts)
        {
            state._turnouts[turnoutId] = TurnoutState.FromSnapshot(turnout.Position, turnout.IsLocked, turnout.LockedByRouteId);
        }

        foreach (var (blockId, block) in snapshot.Blocks)
        {
            state._blocks[blockId] = BlockState.FromSnapshot(
                block.IsOccupied,
                block.OccupyingTrainId,
                block.SpeedLimit,
                block.EntryLockA,
                block.EntryLockB,
                block.ExitLockA,
                block.ExitLockB,
                block.DetectedTrainIds);
        }

        foreach (var (signalId, signal) in snapshot.Signals)
        {
            state._signals[signalId] = SignalState.FromSnapshot(
                signal.AspectCode,
                signal.AspectName,
                signal.MaxSpeedMph,
                signal.IsStop,
                signal.IsAbsolute,
                signal.SystemCode,
                signal.RuleReference,
                signal.Reason);
        }

        // A TrainState is restored in four steps. The factory sets identity, speed, direction and
        // block; the three setters then add the graph position, the next signal and the facing,
        // which the factory does not take.
        foreach (var (trainId, train) in snapshot.Trains)
        {
            var trainState = TrainState.FromSnapshot(train.TrainId, train.Name, train.Speed, train.Direction, train.BlockId);
            trainState.SetGraphPosition(train.CurrentEdgeId, train.CurrentNodeId, train.GraphDirection);
            trainState.SetNextSignal(train.NextSignalId, train.NextSignalAspect);
            trainState.SetFacing(train.Facing);
            state._trains[trainId] = trainState;
        }

        foreach (var (routeId, route) in snapshot.Routes)
        {
            state._routes[routeId] = RouteState.FromSnapshot(
                route.RouteId,
                route.IsActive,
                route.LockedTurnoutIds,
                route.LockedBlockIds);
        }

        // Authorities are immutable records, so the snapshot's instances are kept as they are.
        foreach (var (authorityId, authority) in snapshot.MovementAuthorities)
        {
            state._movementAuthorities[authorityId] = authority;
        }

        return state;
    }

    /// <summary>
    /// Creates a snapshot of the current state.
    /// </summary>
    public LayoutStateSnapshot TakeSnapshot()
    {
        // The Values are copied so the snapshot does not share lists with live state. ToDictionary
        // builds new dictionaries, and ToList copies each id list, so later Apply calls do not
        // change a snapshot already taken. CreatedAtUtc records when the snapshot was taken, not
        // the time of the last event.
        return new LayoutStateSnapshot
        {
            LayoutId = LayoutId,
            SessionId = SessionId,
            OrganizationId = OrganizationId,
            LastSequenceNumber = LastSequenceNumber,
            CreatedAtUtc = DateTime.UtcNow,
            Turnouts = _turnouts.ToDictionary(
                kvp => kvp.Key,
                kvp => new LayoutStateSnapshot.TurnoutSnapshot
                {
                    Position = kvp.Value.Position,
                    IsLocked = kvp.Value.IsLocked,
                    LockedByRouteId = kvp.Value.LockedByRouteId
                }),
            Blocks = _blocks.ToDictionary(
                kvp => kvp.Key,
                kvp => new LayoutStateSnapshot.BlockSnapshot
                {
                    IsOccupied = kvp.Value.IsOccupied,
                    OccupyingTrainId = kvp.Value.OccupyingTrainId,
                    SpeedLimit = kvp.Value.SpeedLimit,
                    EntryLockA = kvp.Value.EntryLockA,
                    EntryLockB = kvp.Value.EntryLockB,
                    ExitLockA = kvp.Value.ExitLockA,
                    ExitLockB = kvp.Value.ExitLockB,
                    DetectedTrainIds = kvp.Value.DetectedTrainIds.ToList()
                }),
            Signals = _signals.ToDictionary(
                kvp => kvp.Key,
                kvp => new LayoutStateSnapshot.SignalSnapshot
                {
                    AspectCode = kvp.Value.AspectCode,
                    AspectName = kvp.Value.AspectName,
                    MaxSpeedMph = kvp.Value.MaxSpeedMph,
                    IsStop = kvp.Value.IsStop,
                    IsAbsolute = kvp.Value.IsAbsolute,
                    SystemCode = kvp.Value.SystemCode,
                    RuleReference = kvp.Value.RuleReference,
                    Reason = kvp.Value.Reason,
                    Aspect = kvp.Value.Aspect
                }),
            Trains = _trains.ToDictionary(
                kvp => kvp.Key,
                kvp => new LayoutStateSnapshot.TrainSnapshot
                {
                    TrainId = kvp.Value.TrainId,
                    Name = kvp.Value.Name,
                    Speed = kvp.Value.Speed,
                    Direction = kvp.Value.Direction,
                    BlockId = kvp.Value.BlockId,
                    CurrentEdgeId = kvp.Value.CurrentEdgeId,
                    CurrentNodeId = kvp.Value.CurrentNodeId,
                    GraphDirection = kvp.Value.GraphDirection,
                    NextSignalId = kvp.Value.NextSignalId,
                    NextSignalAspect = kvp.Value.NextSignalAspect,
                    Facing = kvp.Value.Facing
                }),
            Routes = _routes.ToDictionary(
                kvp => kvp.Key,
                kvp => new LayoutStateSnapshot.RouteSnapshot
                {
                    RouteId = kvp.Value.RouteId,
                    IsActive = kvp.Value.IsActive,
                    LockedTurnoutIds = kvp.Value.LockedTurnoutIds.ToList(),
                    LockedBlockIds = kvp.Value.LockedBlockIds.ToList()
                }),
            MovementAuthorities = new(_movementAuthorities)
        };
    }

    /// <summary>
    /// Applies an ops event to update the state.
    /// </summary>
    public void Apply(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        // The sequence number is recorded before dispatch. Event types with no case below, and
        // events a handler ignores (for example a missing SourceNodeId), still advance the
        // position. If a payload fails to deserialize and the exception escapes, the number has
        // already been updated.
        LastSequenceNumber = evt.SequenceNumber;

        // Event types not listed fall through the switch with no state change. All six
        // movement-authority event types share one handler, which passes the event type on inside
        // the fact.
        switch (evt.EventType)
        {
            case OperationsEventType.TurnoutThrown:
                ApplyTurnoutThrown(evt);
                break;
            case OperationsEventType.BlockOccupied:
                ApplyBlockOccupied(evt);
                break;
            case OperationsEventType.BlockCleared:
                ApplyBlockCleared(evt);
                break;
            case OperationsEventType.SignalChanged:
                ApplySignalChanged(evt);
                break;
            case OperationsEventType.RouteSet:
                ApplyRouteSet(evt);
                break;
            case OperationsEventType.RouteReleased:
                ApplyRouteReleased(evt);
                break;
            case OperationsEventType.TrainMoved:
                ApplyTrainMoved(evt);
                break;
            case OperationsEventType.TrainStopped:
                ApplyTrainStopped(evt);
                break;
            case OperationsEventType.EmergencyStop:
                ApplyEmergencyStop(evt);
                break;
            case OperationsEventType.TrainPlaced:
                ApplyTrainPlaced(evt);
                break;
            case OperationsEventType.TrainRemoved:
                ApplyTrainRemoved(evt);
                break;
            case OperationsEventType.BlockLockChanged:
                ApplyBlockLockChanged(evt);
                break;
            case OperationsEventType.TrainDetected:
                ApplyTrainDetected(evt);
                break;
            case OperationsEventType.MovementAuthorityRequested:
            case OperationsEventType.MovementAuthorityGranted:
            case OperationsEventType.MovementAuthorityBlockAllocated:
            case OperationsEventType.MovementAuthorityBlockReleased:
            case OperationsEventType.MovementAuthorityCompleted:
            case OperationsEventType.MovementAuthorityRevoked:
                ApplyMovementAuthority(evt);
                break;
        }
    }

    /// <summary>
    /// <see cref="BlockLockEventData"/> — Kind/End of the lock, Locked bool.
    /// </summary>
    private void ApplyBlockLockChanged(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        // The block is identified only by the event's source node, so an event without one changes
        // nothing.
        if (evt.SourceNodeId is null) return;

        LayoutState.BlockLockEventData? data = DeserializeData<BlockLockEventData>(evt.DataJson);
        // A missing payload, or JSON that deserializes to null, counts as an unlock.
        bool locked = data?.Locked ?? false;

        BlockState block = GetOrCreateBlock(evt.SourceNodeId.Value);

        // A null or empty Kind means the whole block is locked or unlocked. This includes a
        // missing payload, which therefore unlocks the block.
        if (string.IsNullOrEmpty(data?.Kind))
        {
            // Legacy payload without Kind/End — fall back to a block-wide lock.
            if (locked) block.Lock(); else block.Unlock();
            return;
        }

        // Only "B" in any letter case selects end B. Anything else, including null, selects end A.
        BlockEnd end = string.Equals(data!.End, "B", StringComparison.OrdinalIgnoreCase)
            ? BlockEnd.B
            : BlockEnd.A;

        // Only "Exit" in any letter case sets an exit lock. "Entry" and every other value set an
        // entry lock.
        if (string.Equals(data.Kind, "Exit", StringComparison.OrdinalIgnoreCase))
            block.SetExitLock(end, locked);
        else
            block.SetEntryLock(end, locked);
    }

    /// <summary>
    /// <see cref="TrainDetectedEventData"/> — train ID + detected bool; block ID resolved via <c>evt.SourceNodeId</c>.
    /// </summary>
    private void ApplyTrainDetected(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.SourceNodeId is null) return;

        LayoutState.TrainDetectedEventData? data = DeserializeData<TrainDetectedEventData>(evt.DataJson);
        // The train id in the payload wins over the event's own TrainId. When neither is present
        // the event is ignored, although the block has not yet been created at that point.
        Guid? trainId = data?.TrainId ?? evt.TrainId;
        if (trainId is null) return;

        BlockState block = GetOrCreateBlock(evt.SourceNodeId.Value);

        // A missing payload or a null Detected flag counts as a detection, so only an explicit
        // false clears the train from the block.
        if (data?.Detected ?? true)
            block.DetectTrain(trainId.Value);
        else
            block.ClearDetectedTrain(trainId.Value);
    }

    /// <summary>
    /// Used by the lock and detection handlers so an event for an unknown block first adds an empty
    /// block and then changes it.
    /// </summary>
    private BlockState GetOrCreateBlock(Guid blockId)
    {
        if (!_blocks.TryGetValue(blockId, out BlockState? block))
        {
            block = BlockState.CreateEmpty();
            _blocks[blockId] = block;
        }

        return block;
    }

    /// <summary>
    /// Applies a movement-authority fact onto the aggregate. A single
    /// <c>BlockId</c> in the payload becomes the allocated block; otherwise the
    /// whole ordered block list is used. Aggregate guard-clause violations are
    /// ignored — replay must be tolerant of stale events.
    /// </summary>
    private void ApplyMovementAuthority(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        NorraTia.Domain.Entities.RailCommand.MovementAuthorityEventPayload? data =
            DeserializeData<NorraTia.Domain.Entities.RailCommand.MovementAuthorityEventPayload>(evt.DataJson);

        // An event without a usable authority id cannot be matched to an aggregate and is dropped.
        // The sequence number has still advanced.
        if (data is null || data.AuthorityId == Guid.Empty) return;

        // The payload's train id is preferred. Guid.Empty in the payload falls back to the event's
        // TrainId, and then to Guid.Empty.
        Guid trainId = data.TrainId != Guid.Empty ? data.TrainId : (evt.TrainId ?? Guid.Empty);

        // AllocatedBlocks follows the rule in the summary. A payload with BlockId X gives [X], for
        // a block allocate or release. Without one, the full BlockOrder is used, as for a grant.
        // BlockId itself falls back to the event's source node.
        NorraTia.Domain.RailCommand.Movement.MovementAuthorityFact fact = new()
        {
            EventType = evt.EventType,
            AuthorityId = data.AuthorityId,
            TrainId = trainId,
            BlockOrder = data.BlockOrder,
            AllocatedBlocks = data.BlockId is { } bid ? [bid] : data.BlockOrder,
            DetectionMode = data.DetectionMode,
            AutomationLevel = data.AutomationLevel,
            ReservedRouteId = data.ReservedRouteId,
            BlockId = data.BlockId ?? evt.SourceNodeId,
            Reason = data.Reason
        };

        // For a first event about an authority, existing is null, and MovementAuthority.Apply
        // receives null as the prior state.
        _movementAuthorities.TryGetValue(data.AuthorityId, out NorraTia.Domain.RailCommand.Movement.MovementAuthority? existing);

        try
        {
            // If Apply throws either caught exception type, the dictionary keeps its previous
            // entry, or no entry for a new authority. The rejected fact leaves no trace.
            _movementAuthorities[data.AuthorityId] = NorraTia.Domain.RailCommand.Movement.MovementAuthority.Apply(existing, fact);
        }
        catch (InvalidOperationException)
        {
            // Aggregate guard-clause rejected the transition (e.g., duplicate
            // grant). Ignore in state projection — the ops log is authoritative.
        }
        catch (ArgumentException)
        {
            // Same as above.
        }
    }

    /// <summary>
    /// Builds the safety-evaluator-facing authority context:
    /// every in-flight movement authority becomes a grant for its trains.
    /// Granted/Active authorities with no allocated blocks are skipped
    /// rather than sent as a zero-length grant.
    /// </summary>
    public NorraTia.Domain.RailCommand.Safety.AuthorityContext BuildAuthorityContext()
    {
        // Walks every stored authority and keeps only those that can give a train a grant.
        List<NorraTia.Domain.RailCommand.Safety.MovementGrant> grants = [];

        foreach (NorraTia.Domain.RailCommand.Movement.MovementAuthority authority in _movementAuthorities.Values)
        {
            // Authorities in any status other than Granted or Active are skipped, as are those
            // with no allocated blocks.
            if (authority.Status is not (NorraTia.Domain.Enums.RailCommand.MovementAuthorityStatus.Granted
                or NorraTia.Domain.Enums.RailCommand.MovementAuthorityStatus.Active) || authority.AllocatedBlocks.Count == 0)
            {
                continue;
            }

            // An authority whose train is not on the layout is skipped, because the grant is
            // identified by the train's name.
            if (!_trains.TryGetValue(authority.TrainId, out TrainState? train))
            {
                continue;
            }

            grants.Add(new NorraTia.Domain.RailCommand.Safety.MovementGrant(
                authority.Id, train.Name, authority.AllocatedBlocks.ToList()));
        }

        // Only the grant list is filled; the first two constructor arguments are passed as null.
        return new NorraTia.Domain.RailCommand.Safety.AuthorityContext(
            null, null, grants);
    }

    /// <summary>
    /// <see cref="TurnoutEventData"/> — position enum; source node is the turnout entity.
    /// </summary>
    private void ApplyTurnoutThrown(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.SourceNodeId is null) return;

        // A missing payload throws the turnout to Normal rather than leaving it unchanged.
        TurnoutPosition position = DeserializeData<TurnoutEventData>(evt.DataJson)?.Position
                                   ?? TurnoutPosition.Normal;

        // A turnout first seen in a throw event is created at the thrown position.
        if (_turnouts.TryGetValue(evt.SourceNodeId.Value, out TurnoutState? turnout))
        {
            turnout.SetPosition(position);
        }
        else
        {
            _turnouts[evt.SourceNodeId.Value] = TurnoutState.Create(position);
        }
    }

    /// <summary>
    /// <see cref="BlockEventData"/> — optional train ID; block entity is the source node.
    /// </summary>
    private void ApplyBlockOccupied(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.SourceNodeId is null) return;

        // A null train id is passed to Occupy as is. The block is then occupied with no known
        // train.
        Guid? trainId = DeserializeData<BlockEventData>(evt.DataJson)?.TrainId
                         ?? evt.TrainId;

        // Blocks not yet known are created empty and then occupied, so the event is never lost.
        if (_blocks.TryGetValue(evt.SourceNodeId.Value, out BlockState? block))
        {
            block.Occupy(trainId);
        }
        else
        {
            BlockState newBlock = BlockState.CreateEmpty();
            newBlock.Occupy(trainId);
            _blocks[evt.SourceNodeId.Value] = newBlock;
        }
    }

    private void ApplyBlockCleared(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.SourceNodeId is null) return;

        // Clearing an unknown block still records it, as an empty block.
        if (_blocks.TryGetValue(evt.SourceNodeId.Value, out BlockState? block))
        {
            block.Clear();
        }
        else
        {
            _blocks[evt.SourceNodeId.Value] = BlockState.CreateEmpty();
        }
    }

    /// <summary>
    /// <see cref="SignalEventData"/> — aspect enum; signal entity is the source node.
    /// </summary>
    private void ApplySignalChanged(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.SourceNodeId is null) return;

        // A missing payload sets the signal to Stop.
        SignalAspect aspect = DeserializeData<SignalEventData>(evt.DataJson)?.Aspect
                               ?? SignalAspect.Stop;

        if (_signals.TryGetValue(evt.SourceNodeId.Value, out SignalState? signal))
        {
            signal.SetAspect(aspect);
        }
        else
        {
            _signals[evt.SourceNodeId.Value] = SignalState.Create(aspect);
        }
    }

    /// <summary>
    /// <see cref="RouteEventData"/> — locked turnout + block ID lists; route entity is the source node.
    /// </summary>
    private void ApplyRouteSet(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.SourceNodeId is null) return;

        RouteEventData? data = DeserializeData<RouteEventData>(evt.DataJson);
        Guid routeId = evt.SourceNodeId.Value;

        // A missing payload or missing lists give a route with nothing locked.
        List<Guid> lockedTurnoutIds = data?.LockedTurnoutIds ?? [];
        List<Guid> lockedBlockIds = data?.LockedBlockIds ?? [];

        // Setting a route id that already exists replaces its state outright. The blocks are
        // recorded only on the route; no BlockState is changed here.
        _routes[routeId] = RouteState.Create(routeId, lockedTurnoutIds, lockedBlockIds);

        // Update turnout states
        foreach (Guid turnoutId in lockedTurnoutIds)
        {
            // Only turnouts already present are locked to the route. Ids with no TurnoutState are
            // skipped and are not created.
            if (_turnouts.TryGetValue(turnoutId, out TurnoutState? turnout))
            {
                turnout.Lock(routeId);
            }
        }
    }

    private void ApplyRouteReleased(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.SourceNodeId is null) return;

        Guid routeId = evt.SourceNodeId.Value;

        // Releasing an unknown route does nothing. A known route stays in the dictionary after
        // Release, with its turnouts unlocked.
        if (_routes.TryGetValue(routeId, out RouteState? route))
        {
            // Unlock turnouts
            foreach (Guid turnoutId in route.LockedTurnoutIds)
            {
                if (_turnouts.TryGetValue(turnoutId, out TurnoutState? turnout))
                {
                    turnout.Unlock();
                }
            }

            route.Release();
        }
    }

    /// <summary>
    /// <see cref="ThrottleEventData"/> — speed + direction to apply to the train.
    /// </summary>
    private void ApplyTrainMoved(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.TrainId is null) return;

        // An unknown train is ignored. A known train with no payload is set to speed 0, Forward.
        ThrottleEventData? data = DeserializeData<ThrottleEventData>(evt.DataJson);

        if (_trains.TryGetValue(evt.TrainId.Value, out TrainState? train))
        {
            train.SetThrottle(data?.Speed ?? 0, data?.Direction ?? Direction.Forward);
        }
    }

    private void ApplyTrainStopped(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.TrainId is null) return;

        if (_trains.TryGetValue(evt.TrainId.Value, out TrainState? train))
        {
            train.Stop();
        }
    }

    private void ApplyEmergencyStop(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        // There are three cases. A train id of a known train stops that train. A train id with no
        // matching train does nothing. No train id at all stops every train.
        if (evt.TrainId.HasValue && _trains.TryGetValue(evt.TrainId.Value, out TrainState? train))
        {
            train.Stop();
        }
        else if (!evt.TrainId.HasValue)
        {
            // Emergency stop all trains
            foreach (TrainState t in _trains.Values)
            {
                t.Stop();
            }
        }
    }

    /// <summary>
    /// <see cref="TrainPlacedEventData"/> — optional name + block ID further qualifying the place.
    /// </summary>
    private void ApplyTrainPlaced(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        // The payload is read first because it may carry the train id when the event itself has
        // none.
        TrainPlacedEventData? data = DeserializeData<TrainPlacedEventData>(evt.DataJson);
        if (data?.TrainId is null && evt.TrainId is null) return;

        // The null-forgiving operator is sound here: the guard above returns when both ids are
        // null, so evt.TrainId has a value whenever data?.TrainId is null.
        Guid trainId = data?.TrainId ?? evt.TrainId!.Value;
        Guid? blockId = data?.BlockNodeId ?? evt.SourceNodeId;
        // Without a name, the first eight characters of the Guid's standard string are used. A
        // Guid written as "0f8b2c41-…" becomes "0f8b2c41".
        string name = data?.Name ?? trainId.ToString()[..8];

        // Placing a train that already exists replaces it with a fresh state. Its speed, graph
        // position and signal data are lost.
        _trains[trainId] = TrainState.Create(trainId, name, blockId);
    }

    private void ApplyTrainRemoved(NorraTia.Domain.Entities.RailCommand.OperationsEvent evt)
    {
        if (evt.TrainId is null) return;
        // Removing an unknown train is a no-op. Authorities for the train stay stored, but
        // BuildAuthorityContext skips them once the train is gone.
        _trains.Remove(evt.TrainId.Value);
    }

    /// <summary>
    /// Shared by all payload types. Property names match in any letter case, and enum values may be
    /// written as their names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions DeserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private T? DeserializeData<T>(string dataJson) where T : class
    {
        // A null or empty payload yields null, which each handler turns into its own default.
        if (string.IsNullOrEmpty(dataJson)) return null;

        // The JSON literal null also yields null. Malformed JSON throws JsonException, which the
        // handlers do not catch.
        return System.Text.Json.JsonSerializer.Deserialize<T>(dataJson, DeserializeOptions);
    }

    // Event Data classes

    private sealed class TurnoutEventData
    {
        public TurnoutPosition Position { get; init; }
    }

    private sealed class BlockEventData
    {
        public Guid? TrainId { get; init; }
    }

    private sealed class SignalEventData
    {
        public SignalAspect Aspect { get; init; }
    }

    private sealed class RouteEventData
    {
        public Guid? FromNodeId { get; init; }
        public Guid? ToNodeId { get; init; }
        public List<Guid>? LockedTurnoutIds { get; init; }
        public List<Guid>? LockedBlockIds { get; init; }
    }

    private sealed class ThrottleEventData
    {
        public int Speed { get; init; }
        public Direction Direction { get; init; }
    }

    private sealed class TrainPlacedEventData
    {
        public Guid? TrainId { get; init; }
        public Guid? BlockNodeId { get; init; }
        public string? Name { get; init; }
    }

    /// <summary>
    /// Block lock payload. <c>Kind</c> is
    /// <c>"Entry"</c> or <c>"Exit"</c>; <c>End</c> is <c>"A"</c> or <c>"B"</c>;
    /// <c>Locked</c> is the new lock state for that end.
    /// </summary>
    private sealed class BlockLockEventData
    {
        public string? Kind { get; init; }
        public string? End { get; init; }
        public bool Locked { get; init; }
    }

    /// <summary>
    /// Train detection payload.
    /// Block is resolved from <c>SourceNodeId</c>; <c>Detected</c> is <c>true</c>
    /// for a new detection and <c>false</c> for a clear.
    /// </summary>
    private sealed class TrainDetectedEventData
    {
        public Guid? TrainId { get; init; }
        public bool? Detected { get; init; }
    }

    /// <summary>
    /// Sets a route and locks its turnouts to it.
    /// </summary>
    public void SetRoute(Guid routeId, IReadOnlyList<Guid> lockedTurnoutIds, IReadOnlyList<Guid> lockedBlockIds)
    {
        // Does the same as ApplyRouteSet but from arguments rather than an event, and without
        // changing LastSequenceNumber. Only turnouts already present are locked.
        _routes[routeId] = RouteState.Create(routeId, lockedTurnoutIds, lockedBlockIds);
        
        foreach (Guid turnoutId in lockedTurnoutIds)
        {
            if (_turnouts.TryGetValue(turnoutId, out TurnoutState? turnout))
            {
                turnout.Lock(routeId);
            }
        }
    }
    
    /// <summary>
    /// Releases a route, unlocking associated turnouts.
    /// </summary>
    public void ReleaseRoute(Guid routeId)
    {
        // Same steps as ApplyRouteReleased, called directly. An unknown route id does nothing.
        if (_routes.TryGetValue(routeId, out RouteState? route))
        {
            foreach (Guid turnoutId in route.LockedTurnoutIds)
            {
                if (_turnouts.TryGetValue(turnoutId, out TurnoutState? turnout))
                {
                    turnout.Unlock();
                }
            }
            route.Release();
        }
    }

    /// <summary>
    /// Cancels a route (used when a route set fails to allocate).
    /// </summary>
    public void CancelRoute(Guid routeId)
    {
        // Unlocks the route's turnouts like a release, but ends with Cancel instead of Release.
        // The route stays in the dictionary.
        if (_routes.TryGetValue(routeId, out RouteState? route))
        {
            foreach (Guid turnoutId in route.LockedTurnoutIds)
            {
                if (_turnouts.TryGetValue(turnoutId, out TurnoutState? turnout))
                {
                    turnout.Unlock();
                }
            }
            route.Cancel();
        }
    }

    /// <summary>
    /// Releases a single block from an active route (train passed through it).
    /// When the block is released, the route's turnouts are unlocked.
    /// </summary>
    public void ReleaseRouteBlock(Guid routeId, Guid blockId)
    {
        // Turnouts are unlocked only when ReleaseBlock returns true. When it does, every turnout
        // on the route is unlocked at once, not only those next to the block.
        if (_routes.TryGetValue(routeId, out RouteState? route) && route.ReleaseBlock(blockId))
        {
            foreach (Guid turnoutId in route.LockedTurnoutIds)
            {
                if (_turnouts.TryGetValue(turnoutId, out TurnoutState? turnout))
                {
                    turnout.Unlock();
                }
            }
        }
    }

    /// <summary>
    /// Ensures that a turnout exists in the current layout state (lazy creation).
    /// </summary>
    public void EnsureTurnout(Guid turnoutId, TurnoutPosition position = TurnoutPosition.Normal)
    {
        // An existing turnout keeps its current position; the position argument applies only when
        // the turnout is created.
        if (!_turnouts.ContainsKey(turnoutId))
        {
            _turnouts[turnoutId] = TurnoutState.Create(position);
        }
    }

    /// <summary>
    /// Ensures that a block exists in the current layout state (lazy creation).
    /// </summary>
    public void EnsureBlock(Guid blockId)
    {
        // Leaves an existing block untouched, including its occupancy and locks.
        if (!_blocks.ContainsKey(blockId))
        {
            _blocks[blockId] = BlockState.CreateEmpty();
        }
    }

    /// <summary>
    /// Ensures that a signal exists in the current layout state (lazy creation).
    /// </summary>
    public void EnsureSignal(Guid signalId)
    {
        // A newly added signal starts at Stop; an existing signal keeps its aspect.
        if (!_signals.ContainsKey(signalId))
        {
            _signals[signalId] = SignalState.Create(SignalAspect.Stop);
        }
    }

    /// <summary>
    /// Stores a signal's computed state (the signal-aspect pipeline's output).
    /// </summary>
    public void SetSignalState(Guid signalId, SignalState signalState) => _signals[signalId] = signalState;
}
