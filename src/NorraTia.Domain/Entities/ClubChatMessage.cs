/*
 * Holds one message in an organization's club chat, built only through Create, which checks the
 * text, the organization and the sender before stamping the send and audit times. Edit replaces
 * the text under the same rules and records when it changed. MarkAsDeletedByModerator keeps the
 * row but records who removed it and when, through the inherited DeletedAt.
 */
using System;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class ClubChatMessage : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; private set; }
        public string MessageText { get; private set; } = string.Empty;
        public DateTime SentAt { get; private set; }
        public DateTime? EditedAt { get; private set; }
        public Guid? DeletedByUserId { get; private set; }
        
        // Navigation
        public Organization Organization { get; private set; } = null!;

        private ClubChatMessage() { } // For EF Core

        public static ClubChatMessage Create(Guid organizationId, Guid userId, string messageText)
        {
            // Checks run in the order text, length, organization, user, so a call with both empty
            // text and an empty organization reports the text error.
            if (string.IsNullOrWhiteSpace(messageText))
                throw new ArgumentException("Message text cannot be empty.", nameof(messageText));
            
            // The 2000-character limit is measured before trimming; e.g. 1999 letters plus two
            // trailing spaces (2001) is rejected, though the stored text would be 1999.
            if (messageText.Length > 2000)
                throw new ArgumentException("Message text cannot exceed 2000 characters.", nameof(messageText));

            if (organizationId == Guid.Empty)
                throw new ArgumentException("Organization ID is required.", nameof(organizationId));

            if (userId == Guid.Empty)
                throw new ArgumentException("User ID is required.", nameof(userId));

            return new ClubChatMessage
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                UserId = userId,
                MessageText = messageText.Trim(),
                SentAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        public void Edit(string newMessageText)
        {
            if (string.IsNullOrWhiteSpace(newMessageText))
                throw new ArgumentException("Message text cannot be empty.", nameof(newMessageText));
            
            if (newMessageText.Length > 2000)
                throw new ArgumentException("Message text cannot exceed 2000 characters.", nameof(newMessageText));

            MessageText = newMessageText.Trim();
            // EditedAt is set only here, so null means the text is still as first sent.
            EditedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void MarkAsDeletedByModerator(Guid moderatorUserId)
        {
            if (moderatorUserId == Guid.Empty)
                throw new ArgumentException("Moderator user ID is required.", nameof(moderatorUserId));

            // The message text stays in place; deletion is recorded only by the moderator id and
            // the timestamps.
            DeletedByUserId = moderatorUserId;
            DeletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
