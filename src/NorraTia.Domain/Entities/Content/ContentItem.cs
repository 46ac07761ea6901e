using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Content;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Content;

/// <summary>
/// One content envelope (handbook, training module, …) imported from a <see cref="ContentBundle"/>.
/// Tenant isolation as for bundles: a null organization means system-wide.
/// </summary>
public sealed class ContentItem : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Null means a system-wide item; this is the value actually stored.
    /// </summary>
    public Guid? OrganizationIdOrNull { get; private set; }

    /// <summary>
    /// Bridge for ITenantEntity: Guid.Empty stands for the system-wide null.
    /// </summary>
    public Guid OrganizationId
    {
        get => OrganizationIdOrNull ?? Guid.Empty;
        set => OrganizationIdOrNull = value == Guid.Empty ? null : value;
    }

    public Guid ContentBundleId { get; private set; }
    public ContentBundle Bundle { get; private set; } = null!;

    /// <summary>The envelope's own id; several versions of one item share it.</summary>
    public Guid ContentId { get; private set; }
    public NorraTia.Domain.Enums.Content.ContentType ContentType { get; private set; }
    public string Slug { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public int Version { get; private set; }
    public ContentAuthorshipMode AuthorshipMode { get; private set; }
    public RailroadEra? PrimaryEra { get; private set; }
    public string EnvelopeJson { get; private set; } = string.Empty;
    public string? ContentHash { get; private set; }

    private ContentItem() { }
}
