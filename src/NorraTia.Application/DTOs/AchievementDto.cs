/*
 * Carries one achievement's definition, its overall unlock statistics and the viewing user's
 * unlock state in one flat object with no behavior. Its non-nullable strings start empty, so they
 * are never null unless set to null.
 */
namespace NorraTia.Application.DTOs;

/// <summary>
/// Achievement data transfer object with unlock status
/// </summary>
public class AchievementDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string? BadgeIcon { get; set; }
    public int PointsReward { get; set; }
    public bool IsSecret { get; set; }
    public int DisplayOrder { get; set; }

    // Statistics
    public int TotalUnlocks { get; set; }
    public int RarityTier { get; set; }
    public decimal UnlockRate { get; set; }

    // User's unlock status
    public bool IsUnlocked { get; set; }
    /// <summary>
    /// Stays null when no unlock time was assigned, unlike Progress, which falls back to zero.
    /// </summary>
    public DateTime? UnlockedAt { get; set; }
    public int Progress { get; set; }
    public int? PointsEarned { get; set; }
    public bool IsAcknowledged { get; set; }
}
