using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Hardware;

namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Holds simulated and physical track state for one layout; Mode decides which dictionaries the
/// read methods consult.
/// </summary>
public class LayoutSimulationState
{
    public Guid LayoutId { get; set; }
    public SimulationMode Mode { get; set; } = SimulationMode.Virtual;

    // Physical hardware state (what's actually on the layout hardware)
    public Dictionary<string, BlockPhysicalState> PhysicalBlockStates { get; set; } = new();
    public Dictionary<string, SimulationTurnoutState> PhysicalTurnoutStates { get; set; } = new();

    // Virtual simulation state (computer-generated)
    public Dictionary<string, BlockVirtualState> VirtualBlockStates { get; set; } = new();
    public Dictionary<string, SimulationTurnoutState> VirtualTurnoutStates { get; set; } = new();
    public List<VirtualTrainState> VirtualTrains { get; set; } = new();

    // Clock compression state
    public DateTime FastClockTime { get; set; } = DateTime.UtcNow;
    public TimeCompressionRatio CompressionRatio { get; set; } = TimeCompressionRatio.RealTime;
    public bool FastClockRunning { get; set; }
    public DateTime LastTickTime { get; set; } = DateTime.UtcNow;

    // CTC Dispatch Control State
    public Dictionary<string, CtcSignalState> SignalStates { get; set; } = new();
    public Dictionary<string, CtcFleetLock> FleetLocks { get; set; } = new();
    public Dictionary<string, CtcApproachLock> ApproachLocks { get; set; } = new();
    public List<CtcCodeLineCommand> CodeLineQueue { get; set; } = new();
    public Dictionary<string, OsSection> OsSections { get; set; } = new();

    // Code line delay configuration
    public bool CodeLineEnabled { get; set; } = true;
    /// <summary>
    /// Delay used when queuing code line commands; 3000 ms means a command queued at 12:00:00.000
    /// becomes due at 12:00:03.000.
    /// </summary>
    public int CodeLineDelayMs { get; set; } = 3000;

    public void ResetVirtualToPhysical()
    {
        // Virtual blocks are rebuilt from scratch, so reservations and progress held only in the
        // virtual state are discarded.
        VirtualBlockStates.Clear();
        foreach (var (blockId, physState) in PhysicalBlockStates)
        {
            VirtualBlockStates[blockId] = new BlockVirtualState
            {
                BlockId = blockId,
                IsOccupied = physState.IsOccupied,
                OccupyingTrainId = physState.OccupyingTrainId
            };
        }

        // This is a new dictionary, so later edits to the virtual turnouts do not alter the
        // physical dictionary; the enum values themselves are copied by value.
        VirtualTurnoutStates = new Dictionary<string, SimulationTurnoutState>(PhysicalTurnoutStates);
    }

    public bool IsBlockOccupied(string blockId)
    {
        // Hybrid treats a block as occupied if either source reports it, so a virtual train cannot
        // be routed into a block a real train holds; unknown blocks read as clear in every mode.
        return Mode switch
        {
            SimulationMode.Physical => PhysicalBlockStates.TryGetValue(blockId, out var p) && p.IsOccupied,
            SimulationMode.Virtual => VirtualBlockStates.TryGetValue(blockId, out var v) && v.IsOccupied,
            SimulationMode.Hybrid => (PhysicalBlockStates.TryGetValue(blockId, out var ph) && ph.IsOccupied) ||
                                     (VirtualBlockStates.TryGetValue(blockId, out var vh) && vh.IsOccupied),
            _ => false
        };
    }

    // =========================================================================
    // TIER 1: SIGNAL STATE ENGINE
    // =========================================================================

    /// <summary>
    /// Gets the current aspect for a signal. Returns Red if signal not found.
    /// </summary>
    public SignalAspect GetSignalAspect(string signalId)
    {
        if (SignalStates.TryGetValue(signalId, out var state))
        {
            return state.Aspect;
        }
        // A signal with no recorded state reads as Red, so absence of data always yields the
        // restrictive aspect.
        return SignalAspect.Red; // Default to stop
    }

    /// <summary>
    /// Sets a signal's aspect if modifications are allowed. Returns false if locked.
    /// </summary>
    public bool SetSignalAspect(string signalId, SignalAspect aspect)
    {
        // Check if approach locked prevents this change
        if (ApproachLocks.TryGetValue(signalId, out var lock_))
        {
            // A locked approach lock refuses the change regardless of the requested aspect,
            // including a change to Red.
            if (lock_.IsLocked)
                return false;
        }

        if (!SignalStates.TryGetValue(signalId, out var state))
        {
            // Unknown signals are created on first set, so setting an aspect also registers the
            // signal.
            state = new CtcSignalState { SignalId = signalId };
            SignalStates[signalId] = state;
        }

        state.Aspect = aspect;
        state.LastChangedUtc = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Checks if a signal/element is approach-locked.
    /// </summary>
    public bool IsApproachLocked(string elementId)
    {
        return ApproachLocks.TryGetValue(elementId, out var lock_) && lock_.IsLocked;
    }

    /// <summary>
    /// Checks if a signal has Fleet Lock enabled.
    /// </summary>
    public bool IsFleetLocked(string signalId)
    {
        return FleetLocks.TryGetValue(signalId, out var lock_) && lock_.IsEnabled;
    }

    /// <summary>
    /// Processes deferred commands from the CTC code line queue and returns a list of executed command descriptions.
    /// Removes executed commands from the queue.
    /// </summary>
    public List<string> ProcessCodeLineQueue()
    {
        var now = DateTime.UtcNow;
        var executed = new List<string>();

        foreach (var command in CodeLineQueue)
        {
            // Only commands whose due time has passed run; a command due later stays queued for a
            // later call.
            if (command.ExecuteAtUtc <= now && !command.IsExecuted)
            {
                command.IsExecuted = true;
                // All commands run in one call share the same timestamp, taken once at the start.
                command.ExecutedAtUtc = now;
                executed.Add(command.Description);
            }
        }

        // Remove executed commands from queue
        CodeLineQueue.RemoveAll(c => c.IsExecuted);

        return executed;
    }

    // =========================================================================
    // TIER 2: VIRTUAL LAYOUT SIMULATION
    // =========================================================================

    /// <summary>
    /// Gets the simulation turnout state based on current mode.
    /// </summary>
    public SimulationTurnoutState GetSimulationTurnoutState(string turnoutId)
    {
        // Defaults differ by mode: a missing virtual turnout reads Normal, a missing physical one
        // Unknown, and Hybrid falls back from virtual to physical to Unknown.
        return Mode switch
        {
            SimulationMode.Physical => PhysicalTurnoutStates.GetValueOrDefault(turnoutId, SimulationTurnoutState.Unknown),
            SimulationMode.Virtual => VirtualTurnoutStates.GetValueOrDefault(turnoutId, SimulationTurnoutState.Normal),
            SimulationMode.Hybrid => VirtualTurnoutStates.GetValueOrDefault(turnoutId,
                                    PhysicalTurnoutStates.GetValueOrDefault(turnoutId, SimulationTurnoutState.Unknown)),
            _ => SimulationTurnoutState.Unknown
        };
    }

    /// <summary>
    /// Adds a virtual train to the simulation and updates block occupancy.
    /// </summary>
    public void AddVirtualTrain(VirtualTrainState train)
    {
        VirtualTrains.Add(train);
        UpdateBlockOccupancyFromTrains();
    }

    /// <summary>
    /// Removes a virtual train from simulation by ID and updates occupancy.
    /// </summary>
    public void RemoveVirtualTrain(Guid trainId)
    {
        VirtualTrains.RemoveAll(t => t.Id == trainId);
        UpdateBlockOccupancyFromTrains();
    }

    /// <summary>
    /// Updates virtual block occupancy based on current virtual train positions.
    /// Called after each clock tick and when trains are added/removed.
    /// </summary>
    public void UpdateBlockOccupancyFromTrains()
    {
        // Clear occupancy from all blocks
        foreach (var (blockId, state) in VirtualBlockStates)
        {
            // Every block is cleared before trains are reapplied, so a block stays occupied only
            // if some train is in it now.
            state.IsOccupied = false;
            state.OccupyingTrainId = null;
            state.TrainProgress = 0;
        }

        // Set occupancy based on current train positions
        foreach (var train in VirtualTrains)
        {
            if (!string.IsNullOrEmpty(train.CurrentBlockId))
            {
                // A train in a block not yet known creates that block entry, so VirtualBlockStates
                // can grow here.
                if (!VirtualBlockStates.TryGetValue(train.CurrentBlockId, out var blockState))
                {
                    blockState = new BlockVirtualState { BlockId = train.CurrentBlockId };
                    VirtualBlockStates[train.CurrentBlockId] = blockState;
                }

                blockState.IsOccupied = true;
                blockState.OccupyingTrainId = train.Id;
                // If two trains share a block, the later one in VirtualTrains overwrites the train
                // ID and progress.
                blockState.TrainProgress = train.PositionInBlock;
            }
        }
    }
}

public class BlockPhysicalState
{
    public string BlockId { get; set; } = string.Empty;
    public bool IsOccupied { get; set; }
    public Guid? OccupyingTrainId { get; set; }
    public DateTime LastUpdated { get; set; }
    public string? SensorValue { get; set; }
}

public class BlockVirtualState
{
    public string BlockId { get; set; } = string.Empty;
    public bool IsOccupied { get; set; }
    public Guid? OccupyingTrainId { get; set; }
    public float TrainProgress { get; set; }
    public bool IsReserved { get; set; }
    public Guid? ReservedByRouteId { get; set; }
}

// =============================================================================
// CTC DISPATCH CONTROL STATE MODELS
// =============================================================================

/// <summary>
/// Tier 1: Signal state tracking with protection lock status.
/// </summary>
public class CtcSignalState
{
    /// <summary>
    /// Signal identifier.
    /// </summary>
    public string SignalId { get; set; } = string.Empty;

    /// <summary>
    /// Current aspect (Red, Yellow, Green, Diagonal, etc.).
    /// </summary>
    public SignalAspect Aspect { get; set; } = SignalAspect.Red;

    /// <summary>
    /// Block ID that this signal protects (must be clear before lit).
    /// </summary>
    public string? ControllingBlockId { get; set; }

    /// <summary>
    /// Turnout ID in the approach path that must be locked correctly.
    /// </summary>
    public string? ProtectedTurnoutId { get; set; }

    /// <summary>
    /// When the aspect was last changed.
    /// </summary>
    public DateTime LastChangedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Tier 1.B: Fleet Lock (Track Warrant) state.
/// </summary>
public class CtcFleetLock
{
    /// <summary>
    /// Signal identifier this lock applies to.
    /// </summary>
    public string SignalId { get; set; } = string.Empty;

    /// <summary>
    /// Whether Fleet Lock is currently enabled.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// When Fleet Lock was enabled.
    /// </summary>
    public DateTime? EnabledAtUtc { get; set; }

    /// <summary>
    /// Tracks how many trains have passed since enabling.
    /// </summary>
    public int TrainsPassedSinceEnabled { get; set; }
}

/// <summary>
/// Tier 1.C: Approach Lock state.
/// </summary>
public class CtcApproachLock
{
    /// <summary>
    /// Turnout or block location ID that has the approach lock.
    /// </summary>
    public string ElementId { get; set; } = string.Empty;

    /// <summary>
    /// Whether approach lock is currently active.
    /// </summary>
    public bool IsLocked { get; set; }

    /// <summary>
    /// Train that triggered this lock (if any).
    /// </summary>
    public Guid? ApproachingTrainId { get; set; }

    /// <summary>
    /// Direction from which this train is approaching.
    /// </summary>
    public string? ApproachingFromBlockId { get; set; }

    /// <summary>
    /// When the lock was activated.
    /// </summary>
    public DateTime? LockedAtUtc { get; set; }

    /// <summary>
    /// Time in seconds to maintain lock after train passes (e.g., 120 seconds).
    /// </summary>
    public int TimeLockDurationSeconds { get; set; } = 120;
}

/// <summary>
/// Represents a deferred code line command with execution timing.
/// </summary>
public class CtcCodeLineCommand
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Human-readable description (e.g., "Lock W42 replay track - Shop Lead").
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Command type (e.g., "TurnoutLock", "SignalLock", "ApproachLock").
    /// </summary>
    public string CommandType { get; set; } = string.Empty;

    /// <summary>
    /// ID of the element being controlled (turnout ID, signal ID, etc).
    /// </summary>
    public string TargetElementId { get; set; } = string.Empty;

    /// <summary>
    /// Command payload (new state value, lock action, etc).
    /// </summary>
    public string? CommandPayload { get; set; }

    /// <summary>
    /// When command was queued.
    /// </summary>
    public DateTime QueuedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// When command should execute (QueuedAtUtc + delay).
    /// </summary>
    public DateTime ExecuteAtUtc { get; set; }

    /// <summary>
    /// Whether command has been executed.
    /// </summary>
    public bool IsExecuted { get; set; }

    /// <summary>
    /// When command was executed (if applicable).
    /// </summary>
    public DateTime? ExecutedAtUtc { get; set; }
}

/// <summary>
/// Represents an OS Section for track warrant management.
/// </summary>
public class OsSection
{
    /// <summary>
    /// Unique identifier for the OS section.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable section name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Starting milepost for section boundary.
    /// </summary>
    public decimal MilepostStart { get; set; }

    /// <summary>
    /// Ending milepost for section boundary.
    /// </summary>
    public decimal MilepostEnd { get; set; }

    /// <summary>
    /// Track block IDs that belong to this section.
    /// </summary>
    public List<string> BlockIds { get; set; } = new();

    /// <summary>
    /// Signal IDs that mark the boundaries of this section.
    /// </summary>
    public List<string> BoundarySignalIds { get; set; } = new();

    /// <summary>
    /// Current claim state for this section.
    /// </summary>
    public OsSectionState State { get; set; }

    /// <summary>
    /// Train symbol or ID currently authorized to use this section (null if AVAILABLE).
    /// </summary>
    public string? AuthorizedTrainSymbol { get; set; }

    /// <summary>
    /// Direction of travel for a CLAIMED section (null if not claimed or direction unknown).
    /// </summary>
    public OsDirection? AuthorizedDirection { get; set; }

    /// <summary>
    /// Timestamp of the last successful OS report for this section.
    /// </summary>
    public DateTime? LastOsReportUtc { get; set; }
}
