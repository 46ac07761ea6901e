/*
 * Represents one forum post in an organization, with its author, content, moderation flags, tags,
 * attachments and stored engagement counters. Create starts the post with LastActivityAt set to
 * its creation time. Edit, Pin, Lock, Hide, RecordView and UpdateActivity each change one aspect
 * and stamp UpdatedAt. Comments and likes are separate entities reached through Comments and
 * Likes.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a discussion post in a club/railfan organization forum
    /// </summary>
    public class ClubPost : BaseEntity, ITenantEntity
    {
        // Organization scoping
        public Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; set; } = null!;
        
        // Author information
        public Guid AuthorId { get; set; }
        public virtual ApplicationUser Author { get; set; } = null!;
        public virtual OrganizationMembership? AuthorMembership { get; set; }
        
        // Post content
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public ClubPostType PostType { get; set; }
        
        // Post status
        public bool IsPinned { get; set; }
        public bool IsLocked { get; set; }
        public bool IsHidden { get; set; }
        
        // Media attachments (JSON array of URLs)
        public string? FeaturedImageUrl { get; set; }
        /// <summary>
        /// Attachments and Tags are kept as raw JSON text; this class neither parses nor checks
        /// them.
        /// </summary>
        public string? Attachments { get; set; } // JSON array
        
        // Post metadata
        public string? Tags { get; set; } // JSON array
        public int ViewCount { get; set; }
        /// <summary>
        /// LikeCount and CommentCount are stored values that nothing here recomputes from Likes or
        /// Comments, unlike ViewCount, which RecordView increments.
        /// </summary>
        public int LikeCount { get; set; }
        public int CommentCount { get; set; }
        
        // Last activity
        public DateTime? LastActivityAt { get; set; }
        
        // Edit tracking
        public bool IsEdited { get; set; }
        /// <summary>
        /// IsEdited and EditedAt are set only by Edit, so a post that was never edited has IsEdited
        /// false and EditedAt null.
        /// </summary>
        public DateTime? EditedAt { get; set; }
        
        // Navigation properties
        public virtual ICollection<ClubPostComment> Comments { get; set; } = new List<ClubPostComment>();
        public virtual ICollection<ClubPostLike> Likes { get; set; } = new List<ClubPostLike>();
        
        public static ClubPost Create(
            Guid organizationId, 
            Guid authorId, 
            string title, 
            string content, 
            ClubPostType type = ClubPostType.Discussion)
        {
            return new ClubPost
            {
                OrganizationId = organizationId,
                AuthorId = authorId,
                Title = title,
                Content = content,
                PostType = type,
                LastActivityAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        public ClubPost() { }
        
        public void Edit(string newTitle, string newContent)
        {
            Title = newTitle;
            Content = newContent;
            IsEdited = true;
            EditedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Pin, Lock and Hide only turn their flags on; no method here turns them off, though the
        /// setters are public.
        /// </summary>
        public void Pin()
        {
            IsPinned = true;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void Lock()
        {
            IsLocked = true;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void Hide()
        {
            IsHidden = true;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void RecordView()
        {
            // Each view also moves UpdatedAt, so UpdatedAt changes with views as well as with
            // content edits.
            ViewCount++;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Unlike Edit, this leaves IsEdited and EditedAt unchanged.
        /// </summary>
        public void UpdateActivity()
        {
            LastActivityAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
