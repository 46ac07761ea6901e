/*
 * Groups rolling-stock rows suspected to duplicate one canonical item within an organization,
 * recording how and how confidently the match was found and how review ended. Create starts a
 * group as Pending, and Confirm, Dismiss and MergeInto resolve it using the user and time the
 * caller passes in. Each of the three returns without change when the group already has a status
 * that method skips.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a cluster of potential duplicate records.
/// </summary>
public class DuplicateGroup : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Chosen canonical representative for the cluster.
    /// </summary>
    public Guid ParentItemId { get; private set; }

    public DuplicateDetectionMethod DetectionMethod { get; private set; }
    public DuplicateConfidenceLevel ConfidenceLevel { get; private set; }
    public DuplicateStatus Status { get; private set; }
    public string? ResolutionNotes { get; private set; }

    /// <summary>
    /// Collection of RollingStock rows that belong to this cluster.
    /// </summary>
    public virtual ICollection<RollingStock> Members { get; private set; } = new List<RollingStock>();

    private DuplicateGroup() { }

    private DuplicateGroup(
        Guid organizationId,
        Guid parentItemId,
        DuplicateDetectionMethod method,
        DuplicateConfidenceLevel confidence,
        DateTime createdAtUtc,
        Guid? createdBy)
    {
        OrganizationId = organizationId;
        ParentItemId = parentItemId;
        DetectionMethod = method;
        ConfidenceLevel = confidence;
        Status = DuplicateStatus.Pending;
        // Both timestamps start equal, and both user fields take the creator's Guid as a string,
        // or null when no creator is given.
        CreatedAt = createdAtUtc;
        UpdatedAt = createdAtUtc;
        CreatedBy = createdBy?.ToString();
        UpdatedBy = createdBy?.ToString();
    }

    public static DuplicateGroup Create(
        Guid organizationId,
        Guid parentItemId,
        DuplicateDetectionMethod method,
        DuplicateConfidenceLevel confidence,
        DateTime createdAtUtc,
        Guid? createdBy)
    {
        return new DuplicateGroup(organizationId, parentItemId, method, confidence, createdAtUtc, createdBy);
    }

    public void Confirm(Guid userId, DateTime utcNow, string? notes = null)
    {
        // Repeat calls leave the earlier notes and audit fields as they are, and a merged group
        // cannot fall back to Confirmed, while a Dismissed group can still be confirmed.
        if (Status == DuplicateStatus.Confirmed || Status == DuplicateStatus.Merged)
            return;

        Status = DuplicateStatus.Confirmed;
        ResolutionNotes = notes;
        UpdatedAt = utcNow;
        UpdatedBy = userId.ToString();
    }

    public void Dismiss(Guid userId, DateTime utcNow, string? notes = null)
    {
        // Only a repeat dismissal is skipped, so a Confirmed or Merged group can still be
        // dismissed, which overwrites its notes.
        if (Status == DuplicateStatus.Dismissed)
            return;

        Status = DuplicateStatus.Dismissed;
        ResolutionNotes = notes;
        UpdatedAt = utcNow;
        UpdatedBy = userId.ToString();
    }

    public void MergeInto(Guid targetParentItemId, Guid userId, DateTime utcNow, string? notes = null)
    {
        if (Status == DuplicateStatus.Merged)
            return;

        // After a merge, ParentItemId names the target item passed in rather than the
        // representative chosen at creation.
        ParentItemId = targetParentItemId;
        Status = DuplicateStatus.Merged;
        ResolutionNotes = notes;
        UpdatedAt = utcNow;
        UpdatedBy = userId.ToString();
    }
}
