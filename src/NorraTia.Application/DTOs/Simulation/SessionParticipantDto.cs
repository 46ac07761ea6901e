using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// DTO for a participant in an operating session.
/// </summary>
public class SessionParticipantDto
{
    public int Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public ParticipantRole Role { get; set; }
    public DateTime JoinedAtUtc { get; set; }
    /// <summary>
    /// LeftAtUtc is null while the participant has not left; IsActive is a separate flag and not
    /// derived from it.
    /// </summary>
    public DateTime? LeftAtUtc { get; set; }
    public bool IsActive { get; set; }
    public int Score { get; set; }
    public int ActionsCompleted { get; set; }
}
