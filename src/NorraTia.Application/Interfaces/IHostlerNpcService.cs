using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Provides hostler (engine terminal) NPC interaction services.
/// </summary>
public interface IHostlerNpcService
{
    /// <summary>Evaluate terminal status and readiness of locomotives</summary>
    Task<HostlerDecisionResult> EvaluateTerminalAsync(
        NpcPersona hostler,
        EngineTerminalContext terminal,
        CancellationToken cancellationToken = default);

    /// <summary>Service a locomotive (fuel, sand, inspection prep)</summary>
    Task<ServicingResult> ServiceLocomotiveAsync(
        NpcPersona hostler,
        string locomotiveId,
        EngineTerminalContext terminal,
        CancellationToken cancellationToken = default);

    /// <summary>Build power consist for a train</summary>
    Task<PowerConsistResult> BuildPowerConsistAsync(
        NpcPersona hostler,
        PowerConsistRequest request,
        EngineTerminalContext terminal,
        CancellationToken cancellationToken = default);

    /// <summary>Acknowledge operational instruction</summary>
    Task<NpcResponseResult> AcknowledgeInstructionAsync(
        NpcPersona hostler,
        string instruction,
        EngineTerminalContext terminal,
        CancellationToken cancellationToken = default);

    /// <summary>Get available tools for hostler discipline</summary>
    IReadOnlyList<HostlerTool> GetAvailableTools(RailroadEra era);
}
