/*
 * Two mutable assignment classes built on domain enums. The detail class adds the session, NPC
 * persona, claim and activity timestamps, idle timeout and handoff context. The summary class
 * keeps only the identifying, mode, tier, player and active fields.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Simulation;

public class JobAssignmentDetailDto
{
    public int Id { get; set; }
    public Guid? OperatingSessionId { get; set; }
    public JobCategory JobCategory { get; set; }
    public string JobCode { get; set; } = string.Empty;
    public string JobTitle { get; set; } = string.Empty;
    public string EraCode { get; set; } = string.Empty;
    public string? RegionCode { get; set; }
    public JobMode Mode { get; set; }
    public Guid? NpcPersonaId { get; set; }
    public NpcTier NpcTier { get; set; }
    public DateTime? NpcStartedAtUtc { get; set; }
    /// <summary>
    /// Null PlayerId means no player is recorded on the assignment.
    /// </summary>
    public string? PlayerId { get; set; }
    public DateTime? PlayerClaimedAtUtc { get; set; }
    public DateTime? PlayerLastActivityAtUtc { get; set; }
    /// <summary>
    /// An int with no initializer, so it is 0 unless a caller sets it.
    /// </summary>
    public int IdleTimeoutMinutes { get; set; }
    public string? HandoffContext { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// A lighter view holding a subset of JobAssignmentDetailDto's fields under the same names.
/// </summary>
public class JobAssignmentDto
{
    public int Id { get; set; }
    public JobCategory JobCategory { get; set; }
    public string JobCode { get; set; } = string.Empty;
    public string JobTitle { get; set; } = string.Empty;
    public string EraCode { get; set; } = string.Empty;
    public string? RegionCode { get; set; }
    public JobMode Mode { get; set; }
    public NpcTier NpcTier { get; set; }
    public string? PlayerId { get; set; }
    public bool IsActive { get; set; }
}
