using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks which positions are assigned to NPC or player control within a game session.
/// Supports the handoff protocol when positions transition between human and NPC control.
/// </summary>
public class NpcSessionAssignment : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    
    /// <summary>
    /// The operations session this assignment belongs to
    /// </summary>
    public Guid OpsSessionId { get; private set; }
    
    /// <summary>
    /// The job/position ID in the session's operational structure
    /// </summary>
    public string JobId { get; private set; } = string.Empty;
    
    /// <summary>
    /// Display name of the job/position
    /// </summary>
    public string JobName { get; private set; } = string.Empty;
    
    /// <summary>
    /// Operational role (Flagger, RTC, Dispatcher, etc.)
    /// </summary>
    public NpcRole Role { get; private set; }
    
    /// <summary>
    /// Traffic level this position should simulate
    /// </summary>
    public TrafficLevel TrafficLevel { get; private set; }
    
    /// <summary>
    /// Current assignment mode (NPC, Player, or Vacant)
    /// </summary>
    public JobAssignmentMode Mode { get; private set; }
    
    /// <summary>
    /// NPC persona ID when in NPC control mode
    /// </summary>
    public Guid? NpcPersonaId { get; private set; }
    
    /// <summary>
    /// When the NPC took control of this position
    /// </summary>
    public DateTime? NpcStartedAt { get; private set; }
    
    /// <summary>
    /// Player ID when in player control mode
    /// </summary>
    public Guid? PlayerId { get; private set; }
    
    /// <summary>
    /// Player's organization ID
    /// </summary>
    public Guid? PlayerOrganizationId { get; private set; }
    
    /// <summary>
    /// When the player claimed this position
    /// </summary>
    public DateTime? PlayerClaimedAt { get; private set; }
    
    /// <summary>
    /// Last activity timestamp from the player (for idle detection)
    /// </summary>
    public DateTime? PlayerLastActivityAt { get; private set; }
    
    /// <summary>
    /// Idle timeout duration before releasing back to NPC
    /// </summary>
    public TimeSpan IdleTimeout { get; private set; } = TimeSpan.FromMinutes(15);
    
    /// <summary>
    /// Handoff context (conversation summary for seamless transitions)
    /// </summary>
    public string? HandoffContext { get; private set; }
    
    /// <summary>
    /// Position location description
    /// </summary>
    public string? Location { get; private set; }
    
    /// <summary>
    /// Priority for automatic assignment (higher = more important)
    /// </summary>
    public int Priority { get; private set; }
    
    /// <summary>
    /// Whether this assignment is active
    /// </summary>
    public bool IsActive { get; private set; } = true;

    // Navigation Properties
    public virtual NpcPersona? NpcPersona { get; private set; }

    private NpcSessionAssignment() { }

    public static NpcSessionAssignment Create(
        Guid organizationId,
        Guid opsSessionId,
        string jobId,
        string jobName,
        NpcRole role,
        TrafficLevel trafficLevel,
        Guid npcPersonaId,
        string? location = null,
        int priority = 0,
        string? createdBy = null)
    {
        // Every new position starts under NPC control with the default 15-minute idle timeout.
        return new NpcSessionAssignment
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            JobId = jobId,
            JobName = jobName,
            Role = role,
            TrafficLevel = trafficLevel,
            Mode = JobAssignmentMode.NpcControlled,
            NpcPersonaId = npcPersonaId,
            NpcStartedAt = DateTime.UtcNow,
            Location = location,
            Priority = priority,
            IsActive = true,
            IdleTimeout = TimeSpan.FromMinutes(15),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Player claims this position
    /// </summary>
    public void ClaimByPlayer(Guid playerId, Guid playerOrganizationId, string? handoffContext = null)
    {
        // Claiming is allowed from NpcControlled, Vacant and both handoff states, so a claim
        // during HandoffToNpc overwrites the player fields and NpcPersonaId stays set until
        // CompletePlayerHandoff clears it.
        if (Mode == JobAssignmentMode.PlayerControlled)
        {
            throw new InvalidOperationException("Position is already player-controlled");
        }
        
        // The claim only enters HandoffToPlayer; RecordPlayerActivity and IsPlayerIdle ignore the
        // position until CompletePlayerHandoff moves it to PlayerControlled.
        Mode = JobAssignmentMode.HandoffToPlayer;
        PlayerId = playerId;
        PlayerOrganizationId = playerOrganizationId;
        PlayerClaimedAt = DateTime.UtcNow;
        // Activity is seeded at claim time so the idle clock starts from the claim rather than
        // from a missing value.
        PlayerLastActivityAt = DateTime.UtcNow;
        HandoffContext = handoffContext;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Complete the player handoff (player has acknowledged the situation)
    /// </summary>
    public void CompletePlayerHandoff()
    {
        // The handoff must be completed in order: only a position that ClaimByPlayer put into
        // HandoffToPlayer can become PlayerControlled.
        if (Mode != JobAssignmentMode.HandoffToPlayer)
        {
            throw new InvalidOperationException("Not in handoff-to-player state");
        }
        
        Mode = JobAssignmentMode.PlayerControlled;
        // NPC fields are cleared only here, not on claim, so the outgoing NPC stays identifiable
        // while the handoff is pending.
        NpcPersonaId = null;
        NpcStartedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Release position back to NPC (player done or idle)
    /// </summary>
    public void ReleaseToNpc(Guid npcPersonaId, string? handoffContext = null)
    {
        // Release is accepted from PlayerControlled, Vacant and either handoff state; player
        // fields are kept until CompleteNpcHandoff so the player is still known during the
        // briefing.
        if (Mode == JobAssignmentMode.NpcControlled)
        {
            throw new InvalidOperationException("Position is already NPC-controlled");
        }
        
        Mode = JobAssignmentMode.HandoffToNpc;
        NpcPersonaId = npcPersonaId;
        HandoffContext = handoffContext;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Complete the NPC handoff (NPC has been briefed on the situation)
    /// </summary>
    public void CompleteNpcHandoff()
    {
        if (Mode != JobAssignmentMode.HandoffToNpc)
        {
            throw new InvalidOperationException("Not in handoff-to-npc state");
        }
        
        Mode = JobAssignmentMode.NpcControlled;
        // NpcStartedAt is reset at completion, not at release, so it marks when the NPC actually
        // took over.
        NpcStartedAt = DateTime.UtcNow;
        PlayerId = null;
        PlayerOrganizationId = null;
        PlayerClaimedAt = null;
        PlayerLastActivityAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record player activity to prevent idle timeout
    /// </summary>
    public void RecordPlayerActivity()
    {
        // Activity outside PlayerControlled is silently ignored rather than thrown, so stray calls
        // during a handoff are harmless.
        if (Mode != JobAssignmentMode.PlayerControlled)
        {
            return;
        }
        
        PlayerLastActivityAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Check if player should be idle-released
    /// </summary>
    public bool IsPlayerIdle()
    {
        if (Mode != JobAssignmentMode.PlayerControlled)
        {
            return false;
        }
        
        // A player-controlled position with no recorded activity counts as idle immediately.
        if (!PlayerLastActivityAt.HasValue)
        {
            return true;
        }
        
        // Strictly greater: with the default 15 minutes, activity at 10:00 makes the player idle
        // only after 10:15:00.
        return DateTime.UtcNow - PlayerLastActivityAt.Value > IdleTimeout;
    }

    /// <summary>
    /// Set the idle timeout
    /// </summary>
    public void SetIdleTimeout(TimeSpan timeout)
    {
        // No range check is applied; a zero or negative timeout makes any player-controlled
        // position idle on the next check.
        IdleTimeout = timeout;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update handoff context with conversation summary
    /// </summary>
    public void SetHandoffContext(string contextJson)
    {
        HandoffContext = contextJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Activate the assignment
    /// </summary>
    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deactivate the assignment
    /// </summary>
    public void Deactivate()
    {
        // Deactivation clears both controllers and sets Vacant, but leaves the timestamps and
        // HandoffContext in place.
        IsActive = false;
        Mode = JobAssignmentMode.Vacant;
        NpcPersonaId = null;
        PlayerId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Assign an NPC persona to this position
    /// </summary>
    public void AssignNpc(Guid npcPersonaId)
    {
        // Only PlayerControlled blocks this; calling it during either handoff jumps straight to
        // NpcControlled and skips the completion step, leaving player fields set.
        if (Mode == JobAssignmentMode.PlayerControlled)
        {
            throw new InvalidOperationException("Cannot assign NPC while player is controlling");
        }
        
        NpcPersonaId = npcPersonaId;
        NpcStartedAt = DateTime.UtcNow;
        Mode = JobAssignmentMode.NpcControlled;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Check if NPC is currently controlling this position
    /// </summary>
    public bool IsNpcControlled() => Mode == JobAssignmentMode.NpcControlled;
    
    /// <summary>
    /// Check if player is currently controlling this position
    /// </summary>
    public bool IsPlayerControlled() => Mode == JobAssignmentMode.PlayerControlled;
    
    /// <summary>
    /// Check if position is in handoff state
    /// </summary>
    public bool IsInHandoff() => Mode == JobAssignmentMode.HandoffToPlayer || Mode == JobAssignmentMode.HandoffToNpc;

    /// <summary>
    /// Soft delete: only the deletion stamp is set, and mode and IsActive are left unchanged.
    /// </summary>
    public void Delete(string? deletedBy = null)
    {
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
