using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A track authority records that an operator has been granted the right to occupy a specific set of
/// blocks (a corridor) at a given time. Always tied to an OpsSession.
/// </summary>
public class TrackAuthority : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Public setter so tenant scoping can assign it; Create still rejects an empty id.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid OpsSessionId { get; private set; }
    public TrackAuthorityType AuthorityType { get; private set; }
    public string GrantedToTrainName { get; private set; } = string.Empty;

    /// <summary>
    /// Comma-separated list of layout block ids (UUIDs), e.g. "uuid1,uuid2,uuid3".
    /// </summary>
    public string BlockIds { get; private set; } = string.Empty;

    /// <summary>
    /// Optionally links this authority to the formal track warrant it came from.
    /// </summary>
    public Guid? TrackWarrantId { get; private set; }
    /// <summary>
    /// Only set true by Create; Revoke and Expire turn it off and nothing turns it back on.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>The operations-clock timestamp at which this authority was granted.</summary>
    public TimeSpan GrantedAtOpsTime { get; private set; }

    /// <summary>
    /// A time-bounded authority expires at this operations-clock timestamp; null means permanent
    /// until explicitly revoked.
    /// </summary>
    public TimeSpan? ExpiresAtOpsTime { get; private set; }

    private TrackAuthority() { }

    public static TrackAuthority Create(
        Guid organizationId,
        Guid opsSessionId,
        TrackAuthorityType authorityType,
        string trainName,
        string blockIds)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (opsSessionId == Guid.Empty) throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
        if (string.IsNullOrWhiteSpace(trainName)) throw new ArgumentException("Train name is required", nameof(trainName));
        // Only presence is checked; the comma-separated ids are not parsed or validated as Guids.
        if (string.IsNullOrWhiteSpace(blockIds)) throw new ArgumentException("Block IDs are required", nameof(blockIds));

        return new TrackAuthority
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            AuthorityType = authorityType,
            GrantedToTrainName = trainName,
            BlockIds = blockIds,
            IsActive = true,
            GrantedAtOpsTime = TimeSpan.Zero,
            CreatedAt = DateTime.UtcNow,
        };
    }

    public void SetTrackWarrant(Guid? warrantId)
    {
        TrackWarrantId = warrantId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetGrantedAtOpsTime(TimeSpan opsTime)
    {
        GrantedAtOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Null makes the authority permanent until revoked; nothing here deactivates it when the time
    /// passes.
    /// </summary>
    public void SetExpiresAtOpsTime(TimeSpan? opsTime)
    {
        ExpiresAtOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Throws on a second call, so an authority can end once, either by Revoke or by Expire.
    /// </summary>
    public void Revoke()
    {
        if (!IsActive) throw new InvalidOperationException("Authority is already inactive.");
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Same transition as Revoke; both leave only IsActive false, so the two endings are not told
    /// apart afterwards.
    /// </summary>
    public void Expire()
    {
        if (!IsActive) throw new InvalidOperationException("Authority is already inactive.");
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
