namespace NorraTia.Domain.Entities.RailCommand;

using System;
using NorraTia.SharedKernel;

/// <summary>
/// BlueFlagHold entity — a "don't touch this train; the crew on it is working."
/// One hold per train at a time. The OWNER crew (the one that applied it) is the only one
/// that may reassign / re-link the held train. Other crews GET REJECTED.
/// Lifecycle: Apply() → Release(). Status is derived from ReleasedAt.
/// </summary>
public class BlueFlagHold : BaseEntity, IModelerOverrideEntity
{
    public Guid TrainId { get; private set; }
    public Guid OwnerCrewId { get; private set; }
    public DateTime AppliedAt { get; private set; }
    public DateTime? ReleasedAt { get; private set; }
    public string? Reason { get; private set; }
    public Guid? OrganizationId { get; private set; }

    public bool IsActive => ReleasedAt == null;

    private BlueFlagHold() { } // EF

    public static BlueFlagHold Apply(
        Guid trainId,
        Guid ownerCrewId,
        string? reason = null,
        Guid? organizationId = null,
        DateTime? appliedAt = null,
        string? createdBy = null)
    {
        // Empty Guids are rejected so a hold always names a real train and owner crew.
        if (trainId == Guid.Empty) throw new ArgumentException("TrainId is required", nameof(trainId));
        if (ownerCrewId == Guid.Empty) throw new ArgumentException("OwnerCrewId is required", nameof(ownerCrewId));
        // Length is measured after trimming, and blank text is stored as null.
        if (reason != null && reason.Trim().Length > 500)
            throw new ArgumentException("Reason exceeds 500 characters", nameof(reason));

        var now = DateTime.UtcNow;

        return new BlueFlagHold
        {
            TrainId = trainId,
            OwnerCrewId = ownerCrewId,
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            OrganizationId = organizationId,
            AppliedAt = appliedAt ?? now,
            ReleasedAt = null,
            CreatedAt = now,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Release the hold. Only the owner crew may release.
    /// </summary>
    public void Release(Guid releasingCrewId, string? releasedBy = null)
    {
        if (ReleasedAt != null)
            throw new InvalidOperationException("Blue Flag hold is already released.");

        if (releasingCrewId != OwnerCrewId)
            throw new InvalidOperationException("Only the crew that applied the Blue Flag may release it.");

        // IsActive flips to false through ReleasedAt; there is no separate status field.
        ReleasedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = releasedBy;
    }
}
