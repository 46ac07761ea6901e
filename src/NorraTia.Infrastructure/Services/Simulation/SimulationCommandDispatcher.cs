/*
 * Turns turnout and slip throw requests into commands queued on the simulation engine for the
 * given layout. Nothing is acted on at call time: each command waits in that layout's queue until
 * ProcessPendingCommands drains it, and the engine drops commands for a layout it holds no queue
 * for.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Turnout/slip command dispatcher backed by the simulation engine command queue.
/// </summary>
public sealed class SimulationCommandDispatcher : ISimulationCommandDispatcher
{
    private readonly ISimulationEngine _engine;

    public SimulationCommandDispatcher(ISimulationEngine engine)
    {
        // A missing engine fails at construction instead of on the first throw.
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    public void ThrowTurnout(Guid layoutId, string turnoutId, SimulationTurnoutState position)
    {
        _engine.EnqueueCommand(layoutId, new ThrowTurnoutCommand
        {
            TurnoutId = turnoutId,
            Position = position
        });
    }

    public void ThrowSlip(Guid layoutId, string slipId, string requiredInternalRoute)
    {
        _engine.EnqueueCommand(layoutId, new ThrowSlipCommand
        {
            SlipId = slipId,
            RequiredInternalRoute = requiredInternalRoute
        });
    }
}
