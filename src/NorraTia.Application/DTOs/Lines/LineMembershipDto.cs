/*
 * Describes one user's membership in a line, with role, status, permission flags, activity counts,
 * and mute and invite details.
 */
using System;

namespace NorraTia.Application.DTOs.Lines;

public class LineMembershipDto
{
    public Guid Id { get; set; }
    public Guid LineId { get; set; }
    public string LineName { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? UserProfileImageUrl { get; set; }
    public string Role { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool CanPost { get; set; }
    public bool CanModerate { get; set; }
    public bool CanInvite { get; set; }
    public DateTime? LastActiveAt { get; set; }
    public int PostCount { get; set; }
    public int ReactionCount { get; set; }
    public string NotificationPreference { get; set; } = string.Empty;
    public DateTime? MutedUntil { get; set; }
    /// <summary>
    /// Evaluated on every read against the current UTC clock: the user is muted only while
    /// MutedUntil is later than now, so a past or null value gives false. The comparison assumes
    /// MutedUntil is stored in UTC.
    /// </summary>
    public bool IsMuted => MutedUntil.HasValue && MutedUntil.Value > DateTime.UtcNow;
    public DateTime JoinedAt { get; set; }
    public Guid? InvitedBy { get; set; }
    public string? InviterName { get; set; }
}
