namespace NorraTia.Application.DTOs;

/// <summary>
/// Data transfer object for NPC chat messages
/// </summary>
public class NpcChatMessageDto
{
    /// <summary>
    /// Gets or sets the message ID
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Gets or sets the message content
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether this message is from the player
    /// </summary>
    public bool IsFromPlayer { get; set; }

    /// <summary>
    /// Gets or sets the message timestamp
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Gets or sets the number of tokens used (for NPC messages)
    /// </summary>
    public int TokensUsed { get; set; }

    /// <summary>
    /// Gets or sets the AI model used (for NPC messages)
    /// </summary>
    public string? ModelUsed { get; set; }
}
