using NorraTia.Application.Models;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing NPC interactions in the InteractivePlayer demo app
/// </summary>
public interface INpcGameEngineService
{
    /// <summary>
    /// Initialize NPCs with their PromptProfiles
    /// </summary>
    Task InitializeNpcsAsync();

    /// <summary>
    /// Get response from a specific NPC to a player message using ILlmCommandService
    /// </summary>
    Task<NpcGameResponse?> GetNpcResponseAsync(NpcPlayerMessageRequest request);

    /// <summary>
    /// Trigger a game event that affects multiple NPCs
    /// </summary>
    Task<NpcGameResponse[]> TriggerGameEventAsync(NpcGameEvent gameEvent);

    /// <summary>
    /// Get list of available NPCs for the demo
    /// </summary>
    Task<List<NpcPersonaSummary>> GetAvailableNpcsAsync();

    /// <summary>
    /// Build context for NPC response using real game data
    /// </summary>
    Task<InspectionContext> BuildNpcResponseContextAsync();
}

/// <summary>
/// Request to send a message to an NPC
/// </summary>
public record NpcPlayerMessageRequest
{
    /// <summary>
    /// Safety simulation context
    /// </summary>
    public Guid SimulationId { get; init; }
    
    /// <summary>
    /// Target NPC persona ID
    /// </summary>
    public Guid NpcPersonaId { get; init; }
    
    /// <summary>
    /// Player sending the message
    /// </summary>
    public Guid PlayerId { get; init; }
    
    /// <summary>
    /// Organization context
    /// </summary>
    public Guid OrganizationId { get; init; }
    
    /// <summary>
    /// The player's message to the NPC
    /// </summary>
    public string Message { get; init; } = string.Empty;
    
    /// <summary>
    /// Optional conversation context ID for maintaining chat history
    /// </summary>
    public Guid? ConversationId { get; init; }
}

/// <summary>
/// Response from an NPC in the game world
/// </summary>
public record NpcGameResponse
{
    /// <summary>
    /// NPC that generated the response
    /// </summary>
    public Guid NpcPersonaId { get; init; }
    
    /// <summary>
    /// NPC display name
    /// </summary>
    public string NpcName { get; init; } = string.Empty;
    
    /// <summary>
    /// NPC role
    /// </summary>
    public NpcRole NpcRole { get; init; }
    
    /// <summary>
    /// Response message in NPC's voice
    /// </summary>
    public string Message { get; init; } = string.Empty;
    
    /// <summary>
    /// NPC's emotional state/sentiment
    /// </summary>
    public string Sentiment { get; init; }
    
    /// <summary>
    /// Actions NPC wants to take in the game
    /// </summary>
    public List<NpcGameAction> Actions { get; init; } = new();
    
    /// <summary>
    /// Conversation ID for continuity
    /// </summary>
    public Guid? ConversationId { get; init; }
    
    /// <summary>
    /// Tokens consumed generating this response
    /// </summary>
    public int TokensUsed { get; init; }
    
    /// <summary>
    /// Credits charged for this response
    /// </summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Timestamp of response
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Action an NPC wants to perform in the game
/// </summary>
public record NpcGameAction
{
    /// <summary>
    /// Type of action
    /// </summary>
    public string ActionType { get; init; } = string.Empty;
    
    /// <summary>
    /// Human-readable description
    /// </summary>
    public string Description { get; init; } = string.Empty;
    
    /// <summary>
    /// Action parameters
    /// </summary>
    public Dictionary<string, object> Parameters { get; init; } = new();
    
    /// <summary>
    /// Priority level (1=highest, 5=lowest)
    /// </summary>
    public int Priority { get; init; } = 3;
}

/// <summary>
/// Game event that may trigger NPC reactions
/// </summary>
public record NpcGameEvent
{
    /// <summary>
    /// Safety simulation context
    /// </summary>
    public Guid SimulationId { get; init; }
    
    /// <summary>
    /// Organization context
    /// </summary>
    public Guid OrganizationId { get; init; }
    
    /// <summary>
    /// Type of game event
    /// </summary>
    public NpcGameEventType EventType { get; init; }
    
    /// <summary>
    /// Event description
    /// </summary>
    public string Description { get; init; } = string.Empty;
    
    /// <summary>
    /// Event location/context
    /// </summary>
    public string Location { get; init; }
    
    /// <summary>
    /// Additional event data
    /// </summary>
    public Dictionary<string, object> EventData { get; init; } = new();
    
    /// <summary>
    /// Specific NPCs that should react (if empty, all NPCs consider)
    /// </summary>
    public List<Guid> TargetNpcIds { get; init; }
    
    /// <summary>
    /// Roles that should react to this event
    /// </summary>
    public List<NpcRole> TargetRoles { get; init; }
}

