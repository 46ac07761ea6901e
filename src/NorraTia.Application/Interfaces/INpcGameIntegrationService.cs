using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for NPC integration with game engine.
/// Provides methods to route player communications to NPCs and trigger game events.
/// </summary>
public interface INpcGameIntegrationService
{
    /// <summary>
    /// Routes player communication to the appropriate NPC based on role.
    /// Creates conversation if it doesn't exist, generates NPC response, and returns it for game engine to inject.
    /// </summary>
    Task<NpcGameResponse> SendPlayerMessageAsync(NpcPlayerMessageRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Triggers game events and determines which NPCs need to be notified.
    /// Game engine calls this when events occur that NPCs should know about.
    /// </summary>
    Task<List<NpcGameResponse>> TriggerGameEventAsync(NpcGameEvent gameEvent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets current state of all active NPCs for a simulation
    /// </summary>
    Task<List<NpcGameState>> GetActiveNpcsAsync(Guid simulationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets specific NPC state
    /// </summary>
    Task<NpcGameState?> GetNpcStateAsync(Guid simulationId, Guid npcPersonaId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Manually requests NPC decision (for autonomous NPCs like dispatcher)
    /// </summary>
    Task<NpcGameResponse> RequestNpcDecisionAsync(Guid simulationId, Guid npcPersonaId, NpcContext gameContext, CancellationToken cancellationToken = default);

    /// <summary>
    /// Requests NPC to brief player on current situation (shift handoff)
    /// </summary>
    Task<NpcGameResponse> RequestHandoffBriefingAsync(Guid simulationId, Guid npcPersonaId, Guid playerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds game-specific NPC context from current simulation state
    /// </summary>
    Task<NpcContext> BuildGameContextAsync(Guid simulationId, Guid npcPersonaId, CancellationToken cancellationToken = default);
}
