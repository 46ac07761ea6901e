/*
 * Stores one tag on a thread within an organization, for filtering. Create rejects blank tags and
 * saves them trimmed and lowercased, so " CSharp " and "csharp" store the same value.
 */
namespace NorraTia.Domain.Entities;

using NorraTia.SharedKernel;

/// <summary>
/// Tag association on a thread to support filtering.
/// </summary>
public class ForumThreadTag : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public Guid ForumThreadId { get; private set; }
    public virtual ForumThread ForumThread { get; private set; } = null!;

    public string Tag { get; private set; } = string.Empty;

    private ForumThreadTag() { }

    public static ForumThreadTag Create(Guid organizationId, Guid threadId, string tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            throw new ArgumentException("Tag required", nameof(tag));

        // The invariant culture keeps the lowercase form the same whatever the server's locale.
        var normalized = tag.Trim().ToLowerInvariant();

        return new ForumThreadTag
        {
            OrganizationId = organizationId,
            ForumThreadId = threadId,
            Tag = normalized,
            CreatedAt = DateTime.UtcNow
        };
    }
}
