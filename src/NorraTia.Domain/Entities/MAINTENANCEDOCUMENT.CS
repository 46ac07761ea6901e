using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Join between a MaintenanceRecord and a Document (Arc A11). Allows a single completed
/// work order to reference N photos in a designated display order with an optional
/// per-photo caption. Schema-inert until any call site writes a row.
/// </summary>
public class MaintenanceDocument : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The owning organization. Required by <see cref="ITenantEntity"/> so the global
    /// tenant-isolation query filter scopes rows to the calling tenant.
    /// </summary>
    public Guid OrganizationId { get; set; }

    public virtual Organization Organization { get; private set; } = null!;

    public Guid MaintenanceRecordId { get; private set; }

    public virtual MaintenanceRecord MaintenanceRecord { get; private set; } = null!;

    public Guid DocumentId { get; private set; }

    public virtual Document Document { get; private set; } = null!;

    /// <summary>Display order in the per-record gallery.</summary>
    public int DisplayOrder { get; private set; }

    /// <summary>Optional per-photo caption rendered alongside the image.</summary>
    public string? Caption { get; private set; }

    /// <summary>True when this photo should be used as the gallery cover / primary image.</summary>
    public bool IsPrimary { get; private set; }

    private MaintenanceDocument() { } // EF Core

    private MaintenanceDocument(
        Guid organizationId,
        Guid maintenanceRecordId,
        Guid documentId,
        int displayOrder,
        string? caption,
        bool isPrimary)
    {
        OrganizationId      = organizationId;
        MaintenanceRecordId = maintenanceRecordId;
        DocumentId          = documentId;
        DisplayOrder        = displayOrder;
        Caption             = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
        IsPrimary           = isPrimary;
        CreatedAt           = DateTime.UtcNow;
    }

    /// <summary>
    /// Factory — enforces that the document belongs to the same organization as the record
    /// being attached to.
    /// </summary>
    public static MaintenanceDocument Create(
        Guid organizationId,
        Guid maintenanceRecordId,
        Document document,
        int displayOrder = 0,
        string? caption = null,
        bool isPrimary = false)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));
        if (document.OrganizationId != organizationId)
            throw new InvalidOperationException(
                "Cannot attach a document that belongs to a different organization.");

        return new MaintenanceDocument(organizationId, maintenanceRecordId, document.Id,
            displayOrder, caption, isPrimary)
        {
            // Wire navigation directly so the type check in the aggregate's internal
            // add path does not hit a null Document reference.
            Document = document
        };
    }

    public void SetDisplayOrder(int order)
    {
        if (DisplayOrder == order) return;
        DisplayOrder = order;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCaption(string? caption)
    {
        Caption = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPrimary(bool isPrimary)
    {
        if (IsPrimary == isPrimary) return;
        IsPrimary = isPrimary;
        UpdatedAt = DateTime.UtcNow;
    }
}
