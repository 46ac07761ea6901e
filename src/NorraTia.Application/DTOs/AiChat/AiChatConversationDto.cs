/*
 * Summarizes one AI chat conversation: status as text, an optional title, its message count and
 * creation and update times.
 */
namespace NorraTia.Application.DTOs.AiChat;

public class AiChatConversationDto
{
    public Guid Id { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Title { get; set; }
    public int MessageCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
