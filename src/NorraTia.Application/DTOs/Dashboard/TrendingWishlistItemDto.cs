namespace NorraTia.Application.DTOs.Dashboard;

/// <summary>
/// One of the most wished-for items across the platform, ranked from 1.
/// </summary>
public class TrendingWishlistItemDto
{
    public int Rank { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string? RoadName { get; set; }
    public string? CatalogNumber { get; set; }
    public int WishlistCount { get; set; }
    public decimal? AveragePrice { get; set; }
    public string? ThumbnailUrl { get; set; }
}
