/*
 * Holds a user's chat session with running totals. AddMessage appends a message and updates
 * MessageCount and TotalTokensUsed, while AddCost accumulates cost separately from any message.
 * The totals grow only through these methods, so adding to Messages directly leaves them out of
 * step.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// AI Chat session per organization.
    /// One user can have multiple conversations.
    /// </summary>
    public class AiChatConversation : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; private set; }
        public string? Title { get; private set; }
        /// <summary>
        /// Close is the only method that changes this plain string, and AddMessage does not check
        /// it.
        /// </summary>
        public string Status { get; private set; } = "Active"; // Active, Closed
        public int MessageCount { get; private set; }
        public int TotalTokensUsed { get; private set; }
        public decimal EstimatedCostUsd { get; private set; }

        public virtual ICollection<AiChatMessage> Messages { get; private set; }
            = new List<AiChatMessage>();

        private AiChatConversation() { } // EF Core

        public static AiChatConversation Create(Guid organizationId, Guid userId, string? title = null)
        {
            return new AiChatConversation
            {
                OrganizationId = organizationId,
                UserId = userId,
                Title = title,
                Status = "Active",
                CreatedAt = DateTime.UtcNow
            };
        }

        public void AddMessage(AiChatMessage message)
        {
            Messages.Add(message);
            MessageCount++;
            // A message without a token count adds nothing to the total but still counts towards
            // MessageCount.
            if (message.TokensUsed.HasValue)
                TotalTokensUsed += message.TokensUsed.Value;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetTitle(string title)
        {
            Title = title;
            UpdatedAt = DateTime.UtcNow;
        }

        public void AddCost(decimal costUsd)
        {
            // There is no sign check, so a negative cost lowers the total.
            EstimatedCostUsd += costUsd;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Close()
        {
            Status = "Closed";
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
