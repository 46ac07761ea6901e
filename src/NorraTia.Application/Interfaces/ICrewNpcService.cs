using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// AI-driven crew NPC service: engineers and conductors with full domain awareness,
/// communication parser integration, locomotive bridge, and era-appropriate tools.
/// </summary>
public interface ICrewNpcService
{
    // === Engineer Operations ===

    /// <summary>
    /// Evaluate an engineer NPC's next operational decision (move, stop, meet, overtake).
    /// </summary>
    Task<EngineerDecisionResult> EvaluateEngineerAsync(
        NpcPersona engineer,
        CrewContext crew,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Respond to a signal observation (proceed vs. stop paddle, flag, whistle).
    /// </summary>
    Task<EngineerDecisionResult> RespondToSignalAsync(
        NpcPersona engineer,
        SignalObservation signal,
        CrewContext crew,
        CancellationToken cancellationToken = default);

    // === Conductor Operations ===

    /// <summary>
    /// Evaluate a conductor NPC's next administrative decision (copy order, check waybills, etc).
    /// </summary>
    Task<ConductorDecisionResult> EvaluateConductorAsync(
        NpcPersona conductor,
        CrewContext crew,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Handle a train order (copy it down, record it on the train sheet).
    /// </summary>
    Task<NpcResponseResult> HandleTrainOrderAsync(
        NpcPersona conductor,
        ActiveTrainOrder order,
        CrewContext crew,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check waybills for accuracy (weight, loading, placement).
    /// </summary>
    Task<WaybillCheckResult> CheckWaybillsAsync(
        NpcPersona conductor,
        CrewContext crew,
        CancellationToken cancellationToken = default);

    // === Shared Operations ===

    /// <summary>
    /// Perform a brake test (service, emergency, slack action test).
    /// </summary>
    Task<BrakeTestResult> PerformBrakeTestAsync(
        NpcPersona engineer,
        BrakeTestType testType,
        CrewContext crew,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate in-character radio dialogue for a crew member contacting dispatch.
    /// </summary>
    Task<NpcResponseResult> ContactDispatcherAsync(
        NpcPersona crewMember,
        string message,
        CrewContext crew,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Respond to an arbitrary message directed at the crew (from the student).
    /// The crew member responds in character, with era-appropriate knowledge and tools.
    /// </summary>
    Task<NpcResponseResult> HandlePlayerMessageAsync(
        NpcPersona crewMember,
        string playerMessage,
        CrewContext crew,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the list of era-appropriate tools the crew member can use.
    /// </summary>
    IReadOnlyList<CrewTool> GetAvailableTools(NpcRole role, RailroadEra era);
}
