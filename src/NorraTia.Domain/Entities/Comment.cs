/*
 * A general comment attached to any entity through the EntityType string and EntityId pair rather
 * than a foreign key, with threaded replies and edit tracking.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class Comment : BaseEntity
    {
        public Guid UserId { get; set; }
        public virtual ApplicationUser User { get; set; } = null!;
        
        /// <summary>
        /// EntityType is free text that Create stores as given, so lookups depend on callers using
        /// the same spelling.
        /// </summary>
        public string EntityType { get; set; } = string.Empty;
        public Guid EntityId { get; set; }
        
        public string Text { get; set; } = string.Empty;
        
        // Threading support
        public Guid? ParentCommentId { get; set; }
        public virtual Comment? ParentComment { get; set; }
        public virtual ICollection<Comment> Replies { get; set; } = new List<Comment>();
        
        public bool IsEdited { get; set; }
        public DateTime? EditedAt { get; set; }
        
        public static Comment Create(Guid userId, string entityType, Guid entityId, string text, Guid? parentCommentId = null)
        {
            return new Comment
            {
                UserId = userId,
                EntityType = entityType,
                EntityId = entityId,
                Text = text,
                ParentCommentId = parentCommentId,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        public Comment() { }
        
        public void Edit(string text)
        {
            Text = text;
            IsEdited = true;
            EditedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Only DeletedAt and UpdatedAt change; the text and the replies stay stored.
        /// </summary>
        public void SoftDelete()
        {
            DeletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
