/*
 * Holds a tenant-scoped forum's display settings alongside running thread and post counters and a
 * pointer to the most recently active thread. Within this class the counters can only go up, one
 * at a time, through the increment methods. Each of the three mutators stamps UpdatedAt, so the
 * row records its last change.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A forum of an organization, holding threads; it counts its threads and posts.
/// </summary>
public class ForumCategory : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string Slug { get; private set; } = string.Empty;
    public int DisplayOrder { get; private set; }
    public bool IsPrivate { get; private set; }
    public bool IsArchived { get; private set; }
    public string? Icon { get; private set; }
    public string? Color { get; private set; }
    public int ThreadCount { get; private set; }
    public int PostCount { get; private set; }
    public DateTime? LastActivityAt { get; private set; }
    public Guid? LastActivityThreadId { get; private set; }

    public virtual ICollection<ForumThread> Threads { get; private set; } = new List<ForumThread>();

    private ForumCategory() { }

    public void IncrementThreadCount()
    {
        ThreadCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementPostCount()
    {
        PostCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The clock is read once, so LastActivityAt and UpdatedAt carry the same instant. The thread
    /// id is stored as given, without checking that it belongs to this category.
    /// </summary>
    public void UpdateLastActivity(Guid threadId)
    {
        var now = DateTime.UtcNow;
        LastActivityAt = now;
        LastActivityThreadId = threadId;
        UpdatedAt = now;
    }
}
