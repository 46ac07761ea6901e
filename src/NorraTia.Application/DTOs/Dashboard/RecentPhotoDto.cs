namespace NorraTia.Application.DTOs.Dashboard;

/// <summary>
/// A recently uploaded photo with the name of the item it shows.
/// </summary>
public class RecentPhotoDto
{
    public Guid Id { get; set; }
    public string Url { get; set; } = string.Empty;
    public string? Caption { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? RollingStockName { get; set; }
}
