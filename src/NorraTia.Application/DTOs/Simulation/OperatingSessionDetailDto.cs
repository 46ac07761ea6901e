/*
 * Carries one operating session's full state together with its participants as settable
 * properties, with text fields starting empty rather than null.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Detailed output DTO for an operating session (includes participants).
/// </summary>
public class OperatingSessionDetailDto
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
    /// These three lifecycle timestamps are nullable, so a session that has not started, paused or
    /// completed can leave them null.
    /// </summary>
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? PausedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public int? CurrentEpisodeId { get; set; }
    public int CurrentShift { get; set; }
    public TimeSpan GameClockTime { get; set; }
    public int TotalGameMinutesElapsed { get; set; }
    public string? Settings { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Starts as an empty list, so a session with no participants enumerates as empty instead of
    /// null.
    /// </summary>
    public List<SessionParticipantDto> Participants { get; set; } = [];
}
