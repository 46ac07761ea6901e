/*
 * Represents a direct message from one user to another, and every state property has a private
 * setter, so it changes only through the validating methods. Create and Edit share the same
 * content rules: the text must not be blank and may hold at most 2000 characters. Delete records
 * who deleted the wire and when, and MarkAsRead records the first read. Edit and Delete both
 * refuse to act once IsDeleted reports the wire as deleted.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Direct wire (message) from one user to another user
/// </summary>
public class PrivateWire : BaseEntity
{
    public Guid FromUserId { get; private set; }
    public Guid ToUserId { get; private set; }
    public string Content { get; private set; } = string.Empty;
    public bool IsRead { get; private set; }
    public DateTime? ReadAt { get; private set; }
    public bool IsEdited { get; private set; }
    public DateTime? EditedAt { get; private set; }
    
    // Navigation properties
    public virtual ApplicationUser FromUser { get; set; } = null!;
    public virtual ApplicationUser ToUser { get; set; } = null!;

    public static PrivateWire Create(Guid fromUserId, Guid toUserId, string content)
    {
        if (fromUserId == Guid.Empty)
            throw new ArgumentException("FromUserId is required", nameof(fromUserId));
        
        if (toUserId == Guid.Empty)
            throw new ArgumentException("ToUserId is required", nameof(toUserId));
        
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Content cannot be empty", nameof(content));
        
        // The 2000-character limit is repeated in Edit, so both must change together. Example: a
        // 2000-character message passes and a 2001-character one is rejected, while
        // whitespace-only text is already rejected above.
        if (content.Length > 2000)
            throw new ArgumentException("Content cannot exceed 2000 characters", nameof(content));

        return new PrivateWire
        {
            Id = SequentialGuid.NewGuid(),
            FromUserId = fromUserId,
            ToUserId = toUserId,
            Content = content,
            IsRead = false,
            IsEdited = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void Edit(string newContent)
    {
        if (IsDeleted)
            throw new InvalidOperationException("Cannot edit deleted wire");
        
        if (string.IsNullOrWhiteSpace(newContent))
            throw new ArgumentException("Content cannot be empty");
        
        if (newContent.Length > 2000)
            throw new ArgumentException("Content cannot exceed 2000 characters");

        Content = newContent;
        IsEdited = true;
        EditedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Delete(Guid deletedBy)
    {
        if (IsDeleted)
            throw new InvalidOperationException("Wire already deleted");

        // The deleting user's Guid is stored as text, and the wire is only stamped, not removed;
        // Content stays as it was.
        DeletedBy = deletedBy.ToString();
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsRead()
    {
        // Only the first call records ReadAt, and repeat calls change nothing.
        if (!IsRead)
        {
            IsRead = true;
            ReadAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
