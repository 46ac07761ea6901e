/*
 * Records a user's membership in an ops session, along with their participant type and authority
 * level. Create rejects an empty session id and a blank user id or display name, then marks the
 * participant active with a join time. Leave marks them inactive with a leave time.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class OpsSessionParticipant : BaseEntity
{
    public Guid OpsSessionId { get; private set; }
    /// <summary>
    /// Stored as a string rather than a Guid, and Create requires it to be non-blank.
    /// </summary>
    public string UserId { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public ParticipantType ParticipantType { get; private set; }
    public AuthorityLevel AuthorityLevel { get; private set; }
    public DateTime JoinedAtUtc { get; private set; }
    public DateTime? LeftAtUtc { get; private set; }
    public bool IsActive { get; private set; }

    private OpsSessionParticipant() { }

    public static OpsSessionParticipant Create(Guid opsSessionId, string userId, string displayName, ParticipantType participantType, AuthorityLevel authorityLevel)
    {
        if (opsSessionId == Guid.Empty)
            throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
        
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("User ID is required", nameof(userId));
        
        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("Display name is required", nameof(displayName));

        return new OpsSessionParticipant
        {
            OpsSessionId = opsSessionId,
            UserId = userId,
            DisplayName = displayName,
            ParticipantType = participantType,
            AuthorityLevel = authorityLevel,
            JoinedAtUtc = DateTime.UtcNow,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Has no guard on IsActive, so a repeat call just moves LeftAtUtc and UpdatedAt to the later
    /// time. Nothing here makes a participant active again.
    /// </summary>
    public void Leave()
    {
        IsActive = false;
        LeftAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
