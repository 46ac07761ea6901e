/*
 * Represents one chat message with its own Id and CreatedAt, created only through three factories
 * that fix the Role to "user", "assistant" or "system". Only CreateUser validates and trims the
 * content. The assistant and system factories store the content and the optional usage fields as
 * given.
 */
using System;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Individual message within a chat conversation.
    /// </summary>
    public class AiChatMessage
    {
        /// <summary>
        /// Each factory assigns this with Guid.NewGuid, so a message has its ID as soon as it is
        /// created.
        /// </summary>
        public Guid Id { get; private set; }
        public Guid ConversationId { get; private set; }
        public string Role { get; private set; } = string.Empty;    // "user", "assistant", "system"
        public string Content { get; private set; } = string.Empty;
        /// <summary>
        /// Only CreateAssistant sets this. User and system messages keep null, which
        /// AiChatConversation.AddMessage counts as zero tokens.
        /// </summary>
        public int? TokensUsed { get; private set; }
        public int? ProcessingTimeMs { get; private set; }

        /// <summary>Optional: which knowledge chunks were retrieved for this response (JSON array)</summary>
        public string? RetrievedChunkIds { get; private set; }

        public DateTime CreatedAt { get; private set; }

        public virtual AiChatConversation Conversation { get; private set; } = null!;

        private AiChatMessage() { } // EF Core

        public static AiChatMessage CreateUser(Guid conversationId, string content)
        {
            // Rejects null, empty and whitespace-only content before the Trim below, so a stored
            // user message is never empty.
            if (string.IsNullOrWhiteSpace(content))
                throw new ArgumentException("Message content is required", nameof(content));

            return new AiChatMessage
            {
                Id = Guid.NewGuid(),
                ConversationId = conversationId,
                Role = "user",
                Content = content.Trim(),
                CreatedAt = DateTime.UtcNow
            };
        }

        public static AiChatMessage CreateAssistant(
            Guid conversationId,
            string content,
            int? tokensUsed = null,
            int? processingTimeMs = null,
            string? retrievedChunkIds = null)
        {
            return new AiChatMessage
            {
                Id = Guid.NewGuid(),
                ConversationId = conversationId,
                Role = "assistant",
                Content = content,
                TokensUsed = tokensUsed,
                ProcessingTimeMs = processingTimeMs,
                RetrievedChunkIds = retrievedChunkIds,
                CreatedAt = DateTime.UtcNow
            };
        }

        public static AiChatMessage CreateSystem(Guid conversationId, string content)
        {
            return new AiChatMessage
            {
                Id = Guid.NewGuid(),
                ConversationId = conversationId,
                Role = "system",
                Content = content,
                CreatedAt = DateTime.UtcNow
            };
        }
    }
}
