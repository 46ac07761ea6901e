using NorraTia.Domain.Enums;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.Hardware;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

#region Command Types

/// <summary>
/// Command to set train speed.
/// </summary>
public class SetSpeedCommand : SimulationCommand
{
    public Guid TrainId { get; init; }
    public int TargetSpeed { get; init; }
}

/// <summary>
/// Command to set train direction.
/// </summary>
public class SetDirectionCommand : SimulationCommand
{
    public Guid TrainId { get; init; }
    public TrainDirection Direction { get; init; }
}

/// <summary>
/// Command for emergency stop.
/// </summary>
public class EmergencyStopCommand : SimulationCommand
{
    public Guid TrainId { get; init; }
}

/// <summary>
/// Command to throw a turnout.
/// </summary>
public class ThrowTurnoutCommand : SimulationCommand
{
    public string TurnoutId { get; init; } = string.Empty;
    public SimulationTurnoutState Position { get; init; }
}

/// <summary>
/// Command to throw a slip.
/// </summary>
public class ThrowSlipCommand : SimulationCommand
{
    public string SlipId { get; init; } = string.Empty;
    public string RequiredInternalRoute { get; init; } = string.Empty;
}

/// <summary>
/// Command to add a train to the simulation.
/// </summary>
public class AddTrainCommand : SimulationCommand
{
    public Guid? PhysicalTrainId { get; init; }
    public string TrainName { get; init; } = string.Empty;
    public int? DccAddress { get; init; }
    public string BlockId { get; init; } = string.Empty;
}

/// <summary>
/// Command to remove a train from the simulation.
/// </summary>
public class RemoveTrainCommand : SimulationCommand
{
    public Guid TrainId { get; init; }
}

/// <summary>
/// Command to set a route (turnout states).
/// </summary>
public class SetRouteCommand : SimulationCommand
{
    public string RouteId { get; init; } = string.Empty;
    public Dictionary<string, SimulationTurnoutState> TurnoutPositions { get; init; } = new();
}

/// <summary>
/// Command to save current state.
/// </summary>
public class SaveStateCommand : SimulationCommand
{
    public string SaveName { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool SetAsCanonical { get; init; }
}

/// <summary>
/// Command to restore a saved state.
/// </summary>
public class RestoreStateCommand : SimulationCommand
{
    public Guid SavedStateId { get; init; }
}

/// <summary>
/// Command to reset simulation to physical system state.
/// </summary>
public class ResetToPhysicalCommand : SimulationCommand;

/// <summary>
/// Command to set a signal's aspect.
/// </summary>
public class SetSignalAspectCommand : SimulationCommand
{
    public string SignalId { get; init; } = string.Empty;
    public SignalAspect Aspect { get; init; }
}

/// <summary>
/// Command to set a locomotive function (F0-F31).
/// </summary>
public class SetFunctionCommand : SimulationCommand
{
    public Guid TrainId { get; init; }
    public int FunctionNumber { get; init; }
    public bool Activate { get; init; }
}

/// <summary>
/// Command to reverse the direction of travel for a train.
/// </summary>
public class ReverseDirectionCommand : SimulationCommand
{
    public Guid TrainId { get; init; }
}

#endregion

/// <summary>
/// Holds per-layout simulation state and processes queued simulation commands.
/// </summary>
public sealed class SimulationEngine : ISimulationEngine
{
    private readonly ILogger<SimulationEngine> _logger;
    private readonly ConcurrentDictionary<Guid, LayoutSimulationState> _layouts = new();
    /// <summary>
    /// The queue is created and removed together with the layout state, so a layout has both or
    /// neither.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<SimulationCommand>> _commandQueues = new();

    public SimulationEngine(ILogger<SimulationEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Registering again keeps the existing state and queue, because TryAdd does nothing when the
    /// key is already there.
    /// </summary>
    public void RegisterLayout(Guid layoutId)
    {
        _layouts.TryAdd(layoutId, new LayoutSimulationState { LayoutId = layoutId });
        _commandQueues.TryAdd(layoutId, new ConcurrentQueue<SimulationCommand>());
        _logger.LogDebug("Layout {LayoutId} registered with simulation engine", layoutId);
    }

    /// <summary>
    /// Commands still in the queue are discarded along with it.
    /// </summary>
    public void UnregisterLayout(Guid layoutId)
    {
        _layouts.TryRemove(layoutId, out _);
        _commandQueues.TryRemove(layoutId, out _);
        _logger.LogDebug("Layout {LayoutId} unregistered from simulation engine", layoutId);
    }

    public LayoutSimulationState? GetState(Guid layoutId)
    {
        return _layouts.TryGetValue(layoutId, out var state) ? state : null;
    }

    /// <summary>
    /// A command for an unregistered layout is silently dropped.
    /// </summary>
    public void EnqueueCommand(Guid layoutId, SimulationCommand command)
    {
        if (!_commandQueues.TryGetValue(layoutId, out var queue))
            return;

        queue.Enqueue(command);
    }

    public void ProcessPendingCommands(Guid layoutId)
    {
        if (!_commandQueues.TryGetValue(layoutId, out var queue))
            return;

        if (!_layouts.TryGetValue(layoutId, out var state))
            return;

        // Process all pending commands
        while (queue.TryDequeue(out var command))
        {
            try
            {
                ProcessCommand(state, command);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error processing simulation command for layout {LayoutId}", layoutId);
            }
        }
    }

    /// <summary>
    /// Acts at once and does not go through the queue, so it overtakes any pending commands. A
    /// speed command processed afterwards can move a train again.
    /// </summary>
    public void EmergencyStop(Guid layoutId)
    {
        if (!_layouts.TryGetValue(layoutId, out var state))
            return;

        // Set all trains to 0 speed immediately
        foreach (var train in state.VirtualTrains)
        {
            train.CurrentSpeed = 0;
        }

        _logger.LogWarning("Emergency stop issued for layout {LayoutId}", layoutId);
    }

    public IReadOnlyCollection<Guid> GetActiveLayouts()
    {
        return _layouts.Keys.ToList();
    }

    /// <summary>
    /// Only speed commands change state. Every other command type falls through the switch and is
    /// dequeued with no effect.
    /// </summary>
    private void ProcessCommand(LayoutSimulationState state, SimulationCommand command)
    {
        switch (command)
        {
            case SetSpeedCommand speedCmd:
                // If no train has the given id, the command is ignored.
                var train = state.VirtualTrains.FirstOrDefault(t => t.Id == speedCmd.TrainId);
                if (train != null)
                    train.CurrentSpeed = speedCmd.TargetSpeed;
                break;
        }
    }
}
