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

/// <summary>
/// Timings of a layout's last simulation tick, per subsystem in run order.
/// </summary>
public sealed class TickDiagnostics
{
    public Guid LayoutId { get; init; }
    public TimeSpan TotalDuration { get; init; }
    public List<SubsystemTickTiming> SubsystemTimings { get; init; } = [];
}

/// <summary>
/// How long one subsystem's ProcessTick took, and its error when it threw.
/// </summary>
public sealed class SubsystemTickTiming
{
    public string SubsystemName { get; init; } = string.Empty;
    public int Phase { get; init; }
    public TimeSpan Duration { get; init; }
    public bool Succeeded { get; init; }
    public string? ErrorMessage { get; init; }
}
