namespace NorraTia.Application.DTOs.Dashboard;

/// <summary>
/// A recently added marketplace item as shown on the dashboard.
/// </summary>
public class RecentItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string? RoadName { get; set; }
    public string? PrimaryPhotoUrl { get; set; }
    public string AddedByUsername { get; set; } = string.Empty;
    public string? AddedByAvatarUrl { get; set; }
    public DateTime AddedAt { get; set; }
    public string? Scale { get; set; }
    public Guid OrganizationId { get; set; }
}
