using System;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Temporary single-block loopback tick orchestrator — see SIMULATION-CONTRACTS.md
/// "Temporary Runtime Shortcut Register". Replaced by switch physics, signal govern,
/// and headway simulation via the JMRI-SIGNALING-PLAN.md phases.
/// </summary>
public interface ISimulationTickOrchestrator
{
    void Tick(Guid layoutId, TimeSpan simulatedElapsed);

    /// <summary>
    /// Diagnostics are kept per layout and come from the most recent Tick.
    /// </summary>
    TickDiagnostics GetLastTickDiagnostics(Guid layoutId);
}
