namespace NorraTia.Application.DTOs.Kits;

/// <summary>
/// A kit in a list: its name, tags and how many of its items are installed.
/// </summary>
public class KitSummaryDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public List<string> Tags { get; set; } = new();
    public int ItemCount { get; set; }
    public int InstalledCount { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
