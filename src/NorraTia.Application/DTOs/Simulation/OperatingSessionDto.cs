using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Output DTO for an operating session.
/// </summary>
public class OperatingSessionDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string HostUserId { get; set; } = string.Empty;
    public OperatingSessionStatus Status { get; set; }
    public SessionType SessionType { get; set; }
    public int MaxParticipants { get; set; }
    /// <summary>
    /// A count only; this DTO carries no participant list, unlike OperatingSessionDetailDto.
    /// </summary>
    public int ActiveParticipantCount { get; set; }
    public int CurrentShift { get; set; }
    /// <summary>The host's role and era as JSON, as CreateSessionCommand stores them; null when neither was chosen.</summary>
    public string? Settings { get; set; }
    public TimeSpan GameClockTime { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime CreatedAt { get; set; }
}
