namespace NorraTia.Application.DTOs.Dashboard;

/// <summary>
/// Platform-wide figures for the dashboard; the "Today" counts cover the last 24 hours and
/// ActiveNow the last 15 minutes.
/// </summary>
public class PlatformStatsDto
{
    public int TotalUsers { get; set; }
    public int ActiveToday { get; set; }
    public int ActiveNow { get; set; }
    public long TotalItems { get; set; }
    public long PhotosAnalyzed { get; set; }
    public int ItemsToday { get; set; }
    public int AiScansToday { get; set; }
    public decimal GrowthPercentage { get; set; }
    public int TotalWishlistItems { get; set; }
    public int WishlistItemsToday { get; set; }
}

/// <summary>
/// One hour of a 24-hour trend; Label is the hour as "HH:00".
/// </summary>
public class TrendDataPoint
{
    public int Hour { get; set; }
    public string Label { get; set; } = string.Empty;
    public int Value { get; set; }
}
