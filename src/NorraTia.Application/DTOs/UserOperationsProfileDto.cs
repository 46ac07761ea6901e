/*
 * Read model of a user's operations progress (streaks, points, level, sessions, preferred role and
 * last session), built from the domain profile entity by FromEntity.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs;

public class UserOperationsProfileDto
{
    public Guid UserId { get; set; }
    public int CurrentStreak { get; set; }
    public int LongestStreak { get; set; }
    public int TotalPoints { get; set; }
    public int CurrentLevel { get; set; }
    public int TotalSessionsCompleted { get; set; }
    public string PreferredRole { get; set; } = string.Empty;
    public DateTime? LastSessionDate { get; set; }

    /// <summary>
    /// Returns null for a null entity, so callers can pass an optional profile straight through.
    /// Otherwise it copies each field, turning a null PreferredRole into an empty string to fit the
    /// non-nullable property.
    /// </summary>
    public static UserOperationsProfileDto? FromEntity(UserOperationsProfile? profile)
    {
        if (profile == null) return null;
        return new UserOperationsProfileDto
        {
            UserId = profile.UserId,
            CurrentStreak = profile.CurrentStreak,
            LongestStreak = profile.LongestStreak,
            TotalPoints = profile.TotalPoints,
            CurrentLevel = profile.CurrentLevel,
            TotalSessionsCompleted = profile.TotalSessionsCompleted,
            PreferredRole = profile.PreferredRole ?? string.Empty,
            LastSessionDate = profile.LastSessionDate
        };
    }
}
