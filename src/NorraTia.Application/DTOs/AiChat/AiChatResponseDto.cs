/*
 * Returns one AI chat reply with its conversation ID, retrieved source strings, token count,
 * processing time and an estimated cost in US dollars.
 */
namespace NorraTia.Application.DTOs.AiChat;

public class AiChatResponseDto
{
    public Guid ConversationId { get; set; }
    public string Response { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check when no sources
    /// come back.
    /// </summary>
    public List<string> RetrievedSources { get; set; } = [];
    public int TokensUsed { get; set; }
    public int ProcessingTimeMs { get; set; }
    public decimal EstimatedCostUsd { get; set; }
}
