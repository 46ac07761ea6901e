/*
 * Holds one page of chat messages with its paging figures. Each message carries its sender's
 * details, an optional reply target, its edit state and its emoji reactions.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.Chat
{
    public class ChatHistoryDto
    {
        public List<ChatMessageDto> Messages { get; set; } = new();
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Set independently of the other paging fields; nothing here derives it from TotalCount,
        /// PageNumber and PageSize.
        /// </summary>
        public bool HasMore { get; set; }
    }

    public class ChatMessageDto
    {
        public Guid Id { get; set; }
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string UserAvatarUrl { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Null when the message is not a reply to another message.
        /// </summary>
        public Guid? ReplyToMessageId { get; set; }
        public bool IsEdited { get; set; }
        public DateTime? EditedAt { get; set; }
        public DateTime SentAt { get; set; }
        public bool IsOwnMessage { get; set; }
        /// <summary>
        /// Each reaction pairs one user with one emoji string. Nothing here stops the same user
        /// from appearing more than once.
        /// </summary>
        public List<ReactionDto> Reactions { get; set; } = new();
    }

    public class ReactionDto
    {
        public Guid UserId { get; set; }
        public string Emoji { get; set; } = string.Empty;
    }
}
