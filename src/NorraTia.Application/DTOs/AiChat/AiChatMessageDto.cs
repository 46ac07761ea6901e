namespace NorraTia.Application.DTOs.AiChat;

/// <summary>
/// One message of an AI chat conversation; Role is "user", "assistant" or "system".
/// </summary>
public class AiChatMessageDto
{
    public Guid Id { get; set; }
    public string Role { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public int? TokensUsed { get; set; }
    public int? ProcessingTimeMs { get; set; }
    public DateTime CreatedAt { get; set; }
}
