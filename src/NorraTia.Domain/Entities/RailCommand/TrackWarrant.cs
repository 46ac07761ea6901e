/*
 * Represents an issued track warrant with a small status lifecycle. Create validates every
 * identifier and the train name and starts the warrant as Active. Cancel and Expire each move it
 * to its final status, and both require Active, so a cancelled warrant cannot later be expired or
 * the other way round. The expiry timestamp is independent of Status: SetExpiresAtOpsTime only
 * records a time and never changes the status, whatever the clock shows.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A paper-ready authorization to occupy a contiguous block route between two blocks — the
/// formal counterpart to the per-block track authority. Always tied to an OpsSession.
/// </summary>
public class TrackWarrant : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid OpsSessionId { get; private set; }

    /// <summary>
    /// Session-unique sequential number ("Warrant Nos. 1, 2, 3...").
    /// </summary>
    public int WarrantNumber { get; private set; }
    /// <summary>
    /// Changed only by Cancel and Expire; no method here returns a warrant to Active.
    /// </summary>
    public TrackWarrantStatus Status { get; private set; }
    public string IssuedToTrainName { get; private set; } = string.Empty;
    public Guid IssuedByParticipantId { get; private set; }
    public Guid FromBlockId { get; private set; }
    public Guid ToBlockId { get; private set; }

    /// <summary>The operations-clock timestamp at which this warrant was issued.</summary>
    public TimeSpan IssuedAtOpsTime { get; private set; }

    /// <summary>The operations-clock timestamp at which this warrant expires; null means
    /// permanent until cancelled.</summary>
    public TimeSpan? ExpiresAtOpsTime { get; private set; }

    private TrackWarrant() { }

    /// <summary>
    /// warrantNumber is stored unchecked, so any uniqueness within the session depends on whoever
    /// supplies the number.
    /// </summary>
    public static TrackWarrant Create(
        Guid organizationId,
        Guid opsSessionId,
        int warrantNumber,
        string trainName,
        Guid issuedByParticipantId,
        Guid fromBlockId,
        Guid toBlockId,
        TimeSpan issuedAtOpsTime)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (opsSessionId == Guid.Empty) throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
        if (string.IsNullOrWhiteSpace(trainName)) throw new ArgumentException("Train name is required", nameof(trainName));
        if (issuedByParticipantId == Guid.Empty) throw new ArgumentException("Issuing participant ID is required", nameof(issuedByParticipantId));
        if (fromBlockId == Guid.Empty) throw new ArgumentException("From block ID is required", nameof(fromBlockId));
        if (toBlockId == Guid.Empty) throw new ArgumentException("To block ID is required", nameof(toBlockId));

        return new TrackWarrant
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            WarrantNumber = warrantNumber,
            // Status goes Active straight from issue.
            Status = TrackWarrantStatus.Active,
            IssuedToTrainName = trainName,
            IssuedByParticipantId = issuedByParticipantId,
            FromBlockId = fromBlockId,
            ToBlockId = toBlockId,
            IssuedAtOpsTime = issuedAtOpsTime,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Passing null clears the expiry; this works in any status, including after Cancel or Expire.
    /// </summary>
    public void SetExpiresAtOpsTime(TimeSpan? opsTime)
    {
        ExpiresAtOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel()
    {
        // For example, calling Expire on a warrant that is already Cancelled throws, and Status
        // stays Cancelled.
        if (Status != TrackWarrantStatus.Active)
            throw new InvalidOperationException("Only active warrants can be cancelled.");
        Status = TrackWarrantStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Expire()
    {
        if (Status != TrackWarrantStatus.Active)
            throw new InvalidOperationException("Only active warrants can be expired.");
        Status = TrackWarrantStatus.Expired;
        UpdatedAt = DateTime.UtcNow;
    }
}
