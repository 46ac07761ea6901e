/*
 * Holds one comment on a club forum post, optionally as a reply to another comment, with edit
 * tracking, a like counter and a hidden flag.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a comment on a club forum post
    /// </summary>
    public class ClubPostComment : BaseEntity
    {
        // Post relationship
        public Guid PostId { get; set; }
        public virtual ClubPost Post { get; set; } = null!;
        
        // Author
        public Guid UserId { get; set; }
        public virtual ApplicationUser User { get; set; } = null!;
        
        // Comment content
        public string Content { get; set; } = string.Empty;
        
        // Threading support (for nested replies)
        public Guid? ParentCommentId { get; set; }
        public virtual ClubPostComment? ParentComment { get; set; }
        public virtual ICollection<ClubPostComment> Replies { get; set; } = new List<ClubPostComment>();
        
        // Edit tracking
        public bool IsEdited { get; set; }
        public DateTime? EditedAt { get; set; }
        
        // Engagement
        public int LikeCount { get; set; }
        
        // Moderation
        public bool IsHidden { get; set; }
        
        /// <summary>
        /// Stores the content as given, with no trimming or emptiness check, and leaves LikeCount
        /// at 0.
        /// </summary>
        public static ClubPostComment Create(Guid postId, Guid userId, string content, Guid? parentCommentId = null)
        {
            return new ClubPostComment
            {
                PostId = postId,
                UserId = userId,
                Content = content,
                ParentCommentId = parentCommentId,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        public ClubPostComment() { }
        
        public void Edit(string newContent)
        {
            Content = newContent;
            IsEdited = true;
            EditedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Hiding keeps the row and its replies; only IsHidden and UpdatedAt change.
        /// </summary>
        public void Hide()
        {
            IsHidden = true;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
