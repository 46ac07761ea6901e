/*
 * Records that one user shared an existing post inside one organization, with an optional comment;
 * Create fills the fields and stamps CreatedAt in UTC.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

public class PostShare : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;
    
    /// <summary>
    /// This is kept as a bare id with no navigation property, unlike UserId, so the shared post is
    /// not reachable through this entity.
    /// </summary>
    public Guid OriginalPostId { get; set; } // The post being shared
    public Guid UserId { get; set; } // User sharing the post
    public virtual ApplicationUser User { get; set; } = null!;
    public string? ShareComment { get; set; } // Optional comment when sharing
    
    // Factory method
    public static PostShare Create(
        Guid organizationId,
        Guid originalPostId, 
        Guid userId, 
        string? shareComment = null)
    {
        return new PostShare
        {
            OrganizationId = organizationId,
            OriginalPostId = originalPostId,
            UserId = userId,
            ShareComment = shareComment,
            CreatedAt = DateTime.UtcNow
        };
    }
}
