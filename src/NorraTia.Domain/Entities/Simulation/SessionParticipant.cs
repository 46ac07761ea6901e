/*
 * Records one user's place in an operating session: role, join and leave times, whether they are
 * still active, and running score and action counts. Create starts the participant as active with
 * zero score. This class has no method for rejoining after Leave.
 */
using System;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities.Simulation;

public class SessionParticipant
{
    public int Id { get; private set; }
    public Guid OperatingSessionId { get; private set; }
    public string UserId { get; private set; } = string.Empty;
    public ParticipantRole Role { get; private set; }
    public DateTime JoinedAtUtc { get; private set; }
    public DateTime? LeftAtUtc { get; private set; }
    public bool IsActive { get; private set; }
    public int Score { get; private set; }
    public int ActionsCompleted { get; private set; }

    public virtual OperatingSession OperatingSession { get; private set; }

    private SessionParticipant() { }

    public static SessionParticipant Create(Guid operatingSessionId, string userId, ParticipantRole role)
    {
        return new SessionParticipant
        {
            OperatingSessionId = operatingSessionId,
            UserId = userId,
            Role = role,
            JoinedAtUtc = DateTime.UtcNow,
            IsActive = true,
            Score = 0,
            ActionsCompleted = 0
        };
    }

    /// <summary>
    /// Calling this again overwrites LeftAtUtc with the later time.
    /// </summary>
    public void Leave()
    {
        IsActive = false;
        LeftAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// A negative value throws, and zero leaves the score unchanged.
    /// </summary>
    public void IncrementScore(int points)
    {
        if (points < 0)
            throw new ArgumentOutOfRangeException(nameof(points), "Points must be non-negative");
        Score += points;
    }

    public void RecordAction()
    {
        ActionsCompleted++;
    }

    public void ChangeRole(ParticipantRole newRole)
    {
        Role = newRole;
    }
}
