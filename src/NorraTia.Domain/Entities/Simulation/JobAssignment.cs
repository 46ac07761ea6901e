/*
 * Tracks who runs one simulation job: an NPC persona or a player. Mode moves between
 * NpcControlled, PlayerControlled and HandoffToNpc. Create starts the job active and under NPC
 * control. ClaimByPlayer gives it to a player and clears the NPC fields, while ReleaseToNpc clears
 * the player fields and keeps an optional handoff note. SetNpcPersona attaches a persona.
 * IsPlayerIdle measures the time since the last player activity against IdleTimeoutMinutes, and
 * UpdatePlayerActivity resets that clock.
 */
using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Simulation;

public class JobAssignment
{
    public int Id { get; private set; }
    public Guid? OperatingSessionId { get; private set; }
    public string JobCode { get; private set; } = string.Empty;
    public string JobTitle { get; private set; } = string.Empty;
    public string EraCode { get; private set; } = string.Empty;
    public JobCategory JobCategory { get; private set; }
    public NpcTier NpcTier { get; private set; } = NpcTier.Standard;
    public string? RegionCode { get; private set; }
    /// <summary>
    /// This is the threshold IsPlayerIdle uses. Nothing in this class changes it after
    /// construction.
    /// </summary>
    public int IdleTimeoutMinutes { get; private set; } = 15;
    public bool IsActive { get; private set; } = true;
    public JobMode Mode { get; private set; }

    public Guid? NpcPersonaId { get; private set; }
    public DateTime? NpcStartedAtUtc { get; private set; }

    public string? PlayerId { get; private set; }
    public DateTime? PlayerClaimedAtUtc { get; private set; }
    public DateTime? PlayerLastActivityAtUtc { get; private set; }

    public string? HandoffContext { get; private set; }

    public virtual OperatingSession? OperatingSession { get; private set; }

    private JobAssignment() { }

    public static JobAssignment Create(
        string jobCode, 
        string jobTitle, 
        JobCategory jobCategory, 
        string eraCode, 
        NpcTier npcTier = NpcTier.Standard)
    {
        return new JobAssignment
        {
            JobCode = jobCode,
            JobTitle = jobTitle,
            JobCategory = jobCategory,
            EraCode = eraCode,
            NpcTier = npcTier,
            Mode = JobMode.NpcControlled,
            IsActive = true
        };
    }

    /// <summary>
    /// A null or whitespace id throws. The current Mode or PlayerId is not checked, so a claim
    /// replaces whatever player or persona held the job before.
    /// </summary>
    public void ClaimByPlayer(string playerId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
            throw new ArgumentException("Player ID is required", nameof(playerId));

        Mode = JobMode.PlayerControlled;
        PlayerId = playerId;
        PlayerClaimedAtUtc = DateTime.UtcNow;
        PlayerLastActivityAtUtc = DateTime.UtcNow;
        NpcPersonaId = null;
        NpcStartedAtUtc = null;
    }

    /// <summary>
    /// NpcPersonaId is not restored here. After a player claim it stays null until SetNpcPersona is
    /// called.
    /// </summary>
    public void ReleaseToNpc(string? handoffContext = null)
    {
        Mode = JobMode.NpcControlled;
        HandoffContext = handoffContext;
        PlayerId = null;
        PlayerClaimedAtUtc = null;
        PlayerLastActivityAtUtc = null;
    }

    public void SetNpcPersona(Guid personaId, NpcTier tier)
    {
        NpcPersonaId = personaId;
        NpcTier = tier;
        NpcStartedAtUtc = DateTime.UtcNow;
        Mode = JobMode.NpcControlled;
    }

    /// <summary>
    /// Only Mode changes, and the player fields stay set. From this point IsPlayerIdle returns
    /// false, because Mode is no longer PlayerControlled.
    /// </summary>
    public void MarkIdle()
    {
        Mode = JobMode.HandoffToNpc;
    }

    public void UpdatePlayerActivity()
    {
        PlayerLastActivityAtUtc = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
    }

    public void AssignToSession(Guid sessionId)
    {
        OperatingSessionId = sessionId;
    }

    /// <summary>
    /// Example with a 15-minute timeout: last activity at 10:00 and utcNow at 10:15 gives 15 &gt;=
    /// 15, so the result is true. At 10:14:59 the result is false. An NPC-controlled job, or one
    /// with no activity stamp, is never idle.
    /// </summary>
    public bool IsPlayerIdle(DateTime utcNow)
    {
        if (Mode != JobMode.PlayerControlled || !PlayerLastActivityAtUtc.HasValue)
            return false;

        var idleDuration = utcNow - PlayerLastActivityAtUtc.Value;
        return idleDuration.TotalMinutes >= IdleTimeoutMinutes;
    }
}
