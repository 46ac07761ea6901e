using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Circuits are organization-scoped chat rooms.
/// </summary>
public interface ICircuitService
{
    /// <summary>
    /// Create a new circuit (chat room) for an organization
    /// </summary>
    Task<ChatCircuit> CreateCircuitAsync(Guid organizationId, string name, string? topic = null, string type = "Public");

    /// <summary>
    /// Get circuit by ID
    /// </summary>
    Task<ChatCircuit?> GetCircuitAsync(Guid circuitId);

    /// <summary>
    /// Get all circuits for an organization
    /// </summary>
    Task<List<ChatCircuit>> GetOrganizationCircuitsAsync(Guid organizationId);

    /// <summary>
    /// Update circuit metadata (name, topic)
    /// </summary>
    Task UpdateCircuitAsync(Guid circuitId, string name, string topic);

    /// <summary>
    /// Archive a circuit (hide from public view)
    /// </summary>
    Task ArchiveCircuitAsync(Guid circuitId);

    /// <summary>
    /// Unarchive a circuit (restore visibility)
    /// </summary>
    Task UnarchiveCircuitAsync(Guid circuitId);

    /// <summary>
    /// Delete a circuit permanently
    /// </summary>
    Task DeleteCircuitAsync(Guid circuitId);

    /// <summary>
    /// Get recent messages for a circuit (frequency)
    /// </summary>
    Task<List<ChatMessage>> GetCircuitMessagesAsync(Guid circuitId, int take = 50);

    /// <summary>
    /// Get recent messages for a circuit with user info, constrained by organization (multi-tenant safe)
    /// </summary>
    Task<List<ChatMessageDto>> GetCircuitMessagesWithUserInfoAsync(Guid circuitId, Guid currentUserId, int take = 50);

    /// <summary>
    /// Send a message to a circuit
    /// </summary>
    Task<ChatMessage> SendMessageAsync(Guid organizationId, Guid userId, Guid circuitId, string message);

    /// <summary>
    /// Get trending circuits (most active recently)
    /// </summary>
    Task<List<string>> GetTrendingTopicsAsync(Guid organizationId, int take = 5);
}
