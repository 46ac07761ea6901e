/*
 * A user's identity and online state, with optional avatar, last-seen time and current activity
 * for presence displays.
 */
using System;

namespace NorraTia.Application.DTOs;

public class UserPresenceDto
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public string? CurrentActivity { get; set; }
}
