using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
/// <summary>
    /// Represents a real-time chat message.
    /// </summary>
    public class ChatMessage : BaseEntity, ITenantEntity
    {
        /// <summary>
        /// The organization ID this message belongs to (for multi-tenant RLS).
        /// </summary>
        public Guid OrganizationId { get; set; }

        /// <summary>
        /// The user ID who sent this message.
        /// </summary>
        public Guid UserId { get; private set; }

        /// <summary>
        /// The chat circuit/channel ID this message belongs to.
        /// </summary>
        public Guid? CircuitId { get; private set; }

        /// <summary>
        /// The message content.
        /// </summary>
        public string Message { get; private set; } = string.Empty;

        /// <summary>
        /// Optional ID of the message this is replying to.
        /// </summary>
        public Guid? ReplyToMessageId { get; private set; }

        /// <summary>
        /// Whether this message has been edited.
        /// </summary>
        public bool IsEdited { get; private set; }

        /// <summary>
        /// When the message was last edited.
        /// </summary>
        public DateTime? EditedAt { get; private set; }

        /// <summary>
        /// JSON string containing message reactions (emojis).
        /// </summary>
        public string? Reactions { get; private set; }

        /// <summary>
        /// JSON array of user IDs who have read this message.
        /// </summary>
        public string? ReadBy { get; private set; }

        /// <summary>
        /// JSON metadata for special message types (e.g., System status events, highlights, @mention lists).
        /// </summary>
        public string? Metadata { get; private set; }

        /// <summary>
        /// Factory method for creating a new chat message.
        /// </summary>
        public static ChatMessage Create(
            Guid organizationId,
            Guid userId,
            string message,
            Guid? replyToMessageId = null,
            Guid? circuitId = null)
        {
            // Empty organization and user ids are rejected because the tenant id scopes every
            // message.
            if (organizationId == Guid.Empty)
                throw new ArgumentException("OrganizationId cannot be empty.", nameof(organizationId));

            if (userId == Guid.Empty)
                throw new ArgumentException("UserId cannot be empty.", nameof(userId));

            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("Message cannot be empty or whitespace.", nameof(message));

            // The 2000-character limit counts UTF-16 code units, so characters outside the basic
            // plane count as two. Edit applies the same limit.
            if (message.Length > 2000)
                throw new ArgumentException("Message cannot exceed 2000 characters.", nameof(message));

            // CircuitId is optional, so a message can exist outside any channel; neither it nor
            // ReplyToMessageId is checked against existing records.
            return new ChatMessage
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                UserId = userId,
                Message = message,
                ReplyToMessageId = replyToMessageId,
                CircuitId = circuitId,
                IsEdited = false,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Edits the message content.
        /// </summary>
        public void Edit(string newMessage)
        {
            // A soft-deleted message stays read-only; IsDeleted comes from the base entity.
            if (IsDeleted)
                throw new InvalidOperationException("Cannot edit a deleted message.");

            if (string.IsNullOrWhiteSpace(newMessage))
                throw new ArgumentException("Message cannot be empty or whitespace.", nameof(newMessage));

            if (newMessage.Length > 2000)
                throw new ArgumentException("Message cannot exceed 2000 characters.", nameof(newMessage));

            Message = newMessage;
            // EditedAt is set on every edit even when the text is unchanged.
            IsEdited = true;
            EditedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Soft deletes the message.
        /// </summary>
        public void Delete(Guid deletedBy)
        {
            if (IsDeleted)
                throw new InvalidOperationException("Message is already deleted.");

            // The deleting user's id is stored in its string form in the base entity's DeletedBy.
            // The message text is kept, so a soft delete hides the message but does not erase it.
            DeletedBy = deletedBy.ToString();
            DeletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
