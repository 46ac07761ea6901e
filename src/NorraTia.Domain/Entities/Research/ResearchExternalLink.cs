/*
 * Holds one outbound link attached to an entity by type and id, with an optional link type, title
 * and description. MarkChecked records each availability check: when it ran and whether the link
 * was found active.
 */
namespace NorraTia.Domain.Entities.Research;

using NorraTia.SharedKernel;

/// <summary>
/// Link to external resource (Wikipedia, Flickr, etc.).
/// </summary>
public class ResearchExternalLink : BaseEntity
{
    public string EntityType { get; private set; } = string.Empty;
    public Guid EntityId { get; private set; }

    public string Url { get; private set; } = string.Empty;
    public string? LinkType { get; private set; } // "wikipedia", "flickr", "archive"
    public string? Title { get; private set; }
    public string? Description { get; private set; }

    public DateTimeOffset? LastCheckedAt { get; private set; }
    /// <summary>
    /// A new link starts active until a check reports otherwise.
    /// </summary>
    public bool IsActive { get; private set; } = true;
    public Guid? ResearchSourceId { get; private set; }
    public virtual ResearchSource? ResearchSource { get; private set; }
    /// <summary>
    /// A second foreign key to ResearchSource, paired with the Source navigation. Create sets
    /// neither this key nor ResearchSourceId.
    /// </summary>
    public Guid? SourceId { get; private set; }
    public virtual ResearchSource? Source { get; private set; }

    private ResearchExternalLink() { }

    public static ResearchExternalLink Create(
        string entityType,
        Guid entityId,
        string url,
        string? linkType = null,
        string? title = null,
        string? description = null)
    {
        // Nothing is validated here, so url and entityType are stored exactly as given.
        return new ResearchExternalLink
        {
            EntityType = entityType,
            EntityId = entityId,
            Url = url,
            LinkType = linkType,
            Title = title,
            Description = description
        };
    }

    public void RepointEntity(string entityType, Guid entityId)
    {
        if (string.IsNullOrWhiteSpace(entityType)) throw new ArgumentException("Entity type cannot be empty", nameof(entityType));
        EntityType = entityType;
        EntityId = entityId;
    }

    /// <summary>
    /// Overwrites the previous check time on each call, so only the latest check is kept.
    /// </summary>
    public void MarkChecked(bool isActive)
    {
        LastCheckedAt = DateTimeOffset.UtcNow;
        IsActive = isActive;
    }

    /// <summary>
    /// Both values are replaced, so passing null clears an existing title or description.
    /// </summary>
    public void SetDescription(string? title, string? description)
    {
        Title = title;
        Description = description;
    }
}
