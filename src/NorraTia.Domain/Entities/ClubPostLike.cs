/*
 * Records that a user liked a club forum post, and when.
 */
using System;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a like/reaction to a club forum post
    /// </summary>
    public class ClubPostLike : BaseEntity
    {
        // Post relationship
        public Guid PostId { get; set; }
        public virtual ClubPost Post { get; set; } = null!;
        
        // User who liked
        public Guid UserId { get; set; }
        public virtual ApplicationUser User { get; set; } = null!;
        
        // Like timestamp
        public DateTime LikedAt { get; set; }
        
        /// <summary>
        /// LikedAt and CreatedAt come from two separate reads of DateTime.UtcNow, so they may
        /// differ slightly; nothing here updates the post's LikeCount.
        /// </summary>
        public static ClubPostLike Create(Guid postId, Guid userId)
        {
            return new ClubPostLike
            {
                PostId = postId,
                UserId = userId,
                LikedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        public ClubPostLike() { }
    }
}
