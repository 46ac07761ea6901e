/*
 * Links a stored document to a restoration project as a photo, with a type, an optional caption
 * and phase, and a display position. Create performs no validation and sets only CreatedAt beyond
 * the given values. UpdateMetadata later rewrites the descriptive fields, but the project and
 * document links stay fixed.
 */
using NorraTia.Domain.Enums.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Maintenance;

/// <summary>
/// A photo associated with a restoration project (before/during/after documentation).
/// </summary>
public class RestorationPhoto : BaseEntity, ITenantEntity
{
    // ITenantEntity
    public Guid OrganizationId { get; set; }

    public Guid RestorationProjectId { get; private set; }
    public virtual RestorationProject RestorationProject { get; private set; } = null!;

    public Guid DocumentId { get; private set; }
    public virtual Document Document { get; private set; } = null!;

    public RestorationPhotoType PhotoType { get; private set; }
    public string? Caption { get; private set; }
    /// <summary>
    /// Defaults to 0; nothing here enforces uniqueness, so several photos can share a position.
    /// </summary>
    public int DisplayOrder { get; private set; }
    public RestorationPhase? Phase { get; private set; }

    // EF Core
    private RestorationPhoto() { }

    public static RestorationPhoto Create(
        Guid organizationId,
        Guid restorationProjectId,
        Guid documentId,
        RestorationPhotoType photoType,
        string? caption = null,
        int displayOrder = 0,
        RestorationPhase? phase = null)
    {
        return new RestorationPhoto
        {
            OrganizationId = organizationId,
            RestorationProjectId = restorationProjectId,
            DocumentId = documentId,
            PhotoType = photoType,
            Caption = caption,
            DisplayOrder = displayOrder,
            Phase = phase,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Every field is overwritten, so passing null for caption or phase clears a value already set.
    /// </summary>
    public void UpdateMetadata(RestorationPhotoType photoType, string? caption, int displayOrder, RestorationPhase? phase)
    {
        PhotoType = photoType;
        Caption = caption;
        DisplayOrder = displayOrder;
        Phase = phase;
        UpdatedAt = DateTime.UtcNow;
    }
}
