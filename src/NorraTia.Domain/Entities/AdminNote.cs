/*
 * Stores a note an admin writes about a user, with a category, a pin flag, an internal flag and an
 * optional ticket reference. Create validates its input and stamps both timestamps, while Update,
 * Pin and Unpin change fields afterwards and refresh UpdatedAt.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Domain.Entities
{
    public class AdminNote : BaseEntity
    {
        public Guid UserId { get; private set; }
        public Guid AdminId { get; private set; }
        // BaseEntity provides UpdatedAt; don't redeclare it here.
        public string Category { get; private set; } = "General";
        public string Content { get; private set; } = string.Empty;
        public bool IsPinned { get; private set; }
        /// <summary>
        /// Defaults to true, both here and in Create.
        /// </summary>
        public bool IsInternal { get; private set; } = true;
        public string? TicketId { get; private set; }
        public virtual ApplicationUser User { get; private set; } = null!;
        public virtual ApplicationUser Admin { get; private set; } = null!;
        private AdminNote() { }

        public static AdminNote Create(Guid userId,Guid adminId,string content,string category = "General",bool isPinned = false,bool isInternal = true,string? ticketId = null)
        {
            // Guid.Empty is rejected for both IDs, so every note has a non-empty user ID and admin
            // ID.
            if (userId == Guid.Empty)
                throw new ArgumentException("User ID is required", nameof(userId));

            if (adminId == Guid.Empty)
                throw new ArgumentException("Admin ID is required", nameof(adminId));

            // Blank or whitespace-only content is rejected, and any other content is stored
            // untrimmed.
            if (string.IsNullOrWhiteSpace(content))
                throw new ArgumentException("Content is required", nameof(content));

            return new AdminNote
            {
                UserId = userId,
                AdminId = adminId,
                Content = content,
                Category = category,
                IsPinned = isPinned,
                IsInternal = isInternal,
                TicketId = ticketId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Replaces every editable field at once, so callers must pass the current values of any
        /// fields they don't mean to change. The content check that Create makes is not repeated
        /// here.
        /// </summary>
        public void Update(string content, string category, bool isPinned,bool isInternal, string? ticketId)
        {
            Content = content;
            Category = category;
            IsPinned = isPinned;
            IsInternal = isInternal;
            TicketId = ticketId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Pin()
        {
            IsPinned = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Unpin()
        {
            IsPinned = false;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
