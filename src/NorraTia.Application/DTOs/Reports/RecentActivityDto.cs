namespace NorraTia.Application.DTOs.Reports;

/// <summary>
/// One entry of the activity feed, with its display icon and badge.
/// </summary>
public class RecentActivityDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string UserInitials { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string TimeAgo { get; set; } = string.Empty;
    public ActivityType ActivityType { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string IconColor { get; set; } = string.Empty;
    public string IconBg { get; set; } = string.Empty;
    public string Badge { get; set; } = string.Empty;
    public string BadgeClass { get; set; } = string.Empty;
    public string? EntityUrl { get; set; }
}

/// <summary>
/// A user ranked by activity count.
/// </summary>
public class ActiveUserDto
{
    public string UserId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Initials { get; set; } = string.Empty;
    public string AvatarGradient { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public int ActivityCount { get; set; }
}

/// <summary>
/// An item ranked by its photos and maintenance entries.
/// </summary>
public class PopularItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int ViewCount { get; set; }
    public int InteractionCount { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
}

/// <summary>
/// Activity counts by weekday (Monday = 0) and time slot (five three-hour bands from 06:00, then night).
/// </summary>
public class ActivityHeatmapDto
{
    public int[,] Data { get; set; } = new int[7, 6];
}
