using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a user's bookmark of a catalog entry.
/// </summary>
public class Bookmark : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    
    /// <summary>
    /// The catalog entry being bookmarked.
    /// </summary>
    public Guid WireId { get; set; }
    public virtual Wire Wire { get; set; } = null!;
    
    /// <summary>
    /// The user who created the bookmark.
    /// </summary>
    public Guid UserId { get; set; }
    public virtual ApplicationUser User { get; set; } = null!;
    
    /// <summary>
    /// Optional personal note about this catalog entry.
    /// </summary>
    public string? Note { get; set; }
    
    /// <summary>
    /// When the bookmark was created.
    /// </summary>
    public DateTime BookmarkedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Creates a new bookmark.
    /// </summary>
    public static Bookmark Create(Guid wireId, Guid userId, Guid organizationId, string? note = null)
    {
        return new Bookmark
        {
            Id = Guid.NewGuid(),
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId,
            Note = note,
            BookmarkedAt = DateTime.UtcNow,
            PublicId = Guid.NewGuid().ToString("N")[..8], // Short public ID for URL-safe sharing
            CreatedAt = DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// Updates the personal note.
    /// </summary>
    public void UpdateNote(string? note)
    {
        Note = note;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Soft deletes the bookmark.
    /// </summary>
    public void SoftDelete(string? deletedBy = null)
    {
        // UpdatedAt is not touched on soft delete; DeletedAt alone marks the removal.
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
